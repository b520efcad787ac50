/*
 * Compiles DnAML text and reports what the compiler found as LSP diagnostics. It takes the first
 * of three sources that has anything: a thrown exception, then the compiler's structured
 * Diagnostics list, then its plain Error text.
 */
using MetadataCompiler;
using MetadataCompiler.Model;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace Dormetia.LanguageServer;

/// <summary>
/// Compiles DnAML text and turns the compiler's messages into LSP diagnostics.
/// </summary>
public static class DnAmlDiagnosticsService
{
    public static IEnumerable<Diagnostic> Compile(string text)
    {
        var compiler = new global::MetadataCompiler.MetadataCompiler(text, SupportedGrammarType.DnAML, "Metadata");
        try
        {
            // The XML result is not used; only the state this call leaves on the compiler is read
            // below.
            compiler.GetMetadataAsXmlString();
        }
        catch (Exception ex)
        {
            return [ToDiagnostic(compiler.ErrorLine - 1, 0, ex.Message, DiagnosticSeverity.Error)];
        }

        if (compiler.Diagnostics.Count > 0)
        {
            // Irony's lines and columns are zero-based like LSP positions.
            return compiler.Diagnostics.Select(d => ToDiagnostic(d.Line, d.Column, d.Message, Severity(d.Severity))).ToList();
        }

        // Reached only with no exception and an empty Diagnostics list; a blank Error then means
        // no diagnostics at all.
        return string.IsNullOrWhiteSpace(compiler.Error)
            ? []
            : [ToDiagnostic(compiler.ErrorLine - 1, 0, compiler.Error.Trim(), DiagnosticSeverity.Error)];
    }

    // ErrorLine counts from 1, as the compiler's message shows it; LSP lines count from 0.
    private static Diagnostic ToDiagnostic(int line, int column, string message, DiagnosticSeverity severity) => new()
    {
        Range = new OmniSharp.Extensions.LanguageServer.Protocol.Models.Range(Math.Max(0, line), Math.Max(0, column), Math.Max(0, line), Math.Max(0, column) + 1),
        Severity = severity,
        Source = "dnaml",
        Message = message
    };

    /// <summary>
    /// Any severity other than Error or Warning maps to Information.
    /// </summary>
    private static DiagnosticSeverity Severity(CompilerDiagnosticSeverity severity) => severity switch
    {
        CompilerDiagnosticSeverity.Error => DiagnosticSeverity.Error,
        CompilerDiagnosticSeverity.Warning => DiagnosticSeverity.Warning,
        _ => DiagnosticSeverity.Information
    };
}
