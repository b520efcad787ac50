/*
 * Starts the language server. It sets up file logging, builds the server over the process's
 * standard streams with a shared DocumentStore and WorkspaceContext, registers the handler groups,
 * then waits until the session ends.
 */
using Microsoft.Extensions.DependencyInjection;
using NLog;
using NLog.Targets;
using OmniSharp.Extensions.LanguageServer.Server;

namespace Dormetia.LanguageServer;

/// <summary>
/// The language server an editor starts for .dnaml files: LSP over stdin/stdout, the solution
/// from DORMETIA_SOLUTION_PATH. Logs go to a file, never to stdout.
/// </summary>
public static class Program
{
    public static async Task Main()
    {
        var logFile = Path.Combine(Path.GetTempPath(), "Dormetia", "languageserver.log");
        // Only Info and above is written; Debug and Trace messages are dropped.
        LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(NLog.LogLevel.Info).WriteTo(new FileTarget("file") { FileName = logFile }));

        // This single WorkspaceContext is both registered as a service and passed to each handler
        // group, so all of them see the same repository.
        var workspace = new WorkspaceContext();
        var server = await OmniSharp.Extensions.LanguageServer.Server.LanguageServer.From(options =>
        {
            options
                .WithInput(Console.OpenStandardInput())
                .WithOutput(Console.OpenStandardOutput())
                .WithServices(services => services.AddSingleton(new DocumentStore()).AddSingleton(workspace))
                .WithHandler<DnAmlTextDocumentSyncHandler>();
            TreeOpsHandlers.Register(options, workspace);
            DocumentationHandlers.Register(options, workspace);
            ImportHandlers.Register(options, workspace);
            XsltEditorHandlers.Register(options, workspace);
            PyxEditorHandlers.Register(options, workspace);
        });
        // Assigned only after From has returned the built server instance.
        PyxEditorHandlers.Server = server;
        await server.WaitForExit;
    }
}
