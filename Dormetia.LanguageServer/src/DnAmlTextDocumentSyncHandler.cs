/*
 * Keeps an in-memory copy of each open .dnaml document in the shared document store and
 * republishes diagnostics whenever new text arrives. On save it compiles the stored text to
 * metadata XML on the thread pool and hands both to the repository. Open and change first write
 * the store and then call PublishDiagnostics, which reads the text back from the store, so that
 * write must come first. Save uses the stored text rather than anything in the save params, so it
 * depends on an earlier open or change. Close drops the text and sends an empty diagnostics list.
 */
using System.Xml;
using Dormetia.Core.Services;
using MediatR;
using MetadataCompiler;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Window;

namespace Dormetia.LanguageServer;

/// <summary>
/// Text synchronisation for .dnaml files: keeps the document store current,
/// publishes diagnostics and writes compiled metadata back on save.
/// </summary>
public sealed class DnAmlTextDocumentSyncHandler : TextDocumentSyncHandlerBase
{
    /// <summary>
    /// Registration is limited to paths matching this glob, so these handlers receive only .dnaml
    /// documents.
    /// </summary>
    private static readonly TextDocumentSelector DnamlSelector =
        new(new TextDocumentFilter { Pattern = "**/*.dnaml" });

    private readonly DocumentStore _documents;
    private readonly WorkspaceContext _workspace;
    private readonly ILanguageServerFacade _server;

    public DnAmlTextDocumentSyncHandler(DocumentStore documents, WorkspaceContext workspace, ILanguageServerFacade server)
    {
        _documents = documents;
        _workspace = workspace;
        _server = server;
    }

    public override TextDocumentAttributes GetTextDocumentAttributes(DocumentUri uri)
        => new(uri, "dnaml");

    public override Task<Unit> Handle(DidOpenTextDocumentParams request, CancellationToken cancellationToken)
    {
        _documents.Set(request.TextDocument.Uri, request.TextDocument.Text);
        PublishDiagnostics(request.TextDocument.Uri);
        return Unit.Task;
    }

    public override Task<Unit> Handle(DidChangeTextDocumentParams request, CancellationToken cancellationToken)
    {
        // Sync is registered as Full, so each change entry carries the whole document, and only
        // the last entry is kept because it is the newest complete text. An empty change list
        // leaves both the store and the diagnostics untouched.
        var change = request.ContentChanges.LastOrDefault();
        if (change is not null)
        {
            _documents.Set(request.TextDocument.Uri, change.Text);
            PublishDiagnostics(request.TextDocument.Uri);
        }
        return Unit.Task;
    }

    public override async Task<Unit> Handle(DidSaveTextDocumentParams request, CancellationToken cancellationToken)
    {
        var repo = _workspace.Repository;
        // Nothing is written when no repository is loaded or when the document was never stored by
        // an open or change.
        if (repo is null || !_documents.TryGet(request.TextDocument.Uri, out var text))
            return Unit.Value;

        // A URI that gives no file-system path makes the save a no-op.
        var dnamlPath = request.TextDocument.Uri.GetFileSystemPath();
        if (string.IsNullOrWhiteSpace(dnamlPath))
            return Unit.Value;

        var xmlPath = Path.ChangeExtension(dnamlPath, ".xml");
        var parentName = repo.GetParentNameByFileName(dnamlPath);
        // The id is read from the sibling .xml file, so Orders.dnaml is looked up in Orders.xml.
        // When that yields null, the file name without extension ("Orders") is used.
        var oldId = DnamlUtilities.TryExtractIdFromXmlFile(xmlPath) ?? Path.GetFileNameWithoutExtension(dnamlPath);

        // The token given to Task.Run only prevents the compilation from starting. It does not
        // interrupt a compilation that is already running.
        var (metadataXml, error) = await Task.Run(() => CompileMetadata(text, parentName), cancellationToken);

        if (!string.IsNullOrWhiteSpace(error))
        {
            // The message request is not awaited, so the handler returns without waiting for the
            // user's answer. The repository is left unchanged whenever an error is reported.
            _ = _server.Window.ShowMessageRequest(new ShowMessageRequestParams
            {
                Type = MessageType.Error,
                Message = "Dormetia: DnAML-Datei wurde gespeichert, aber die Metadaten (.xml) wurden wegen Syntaxfehlern NICHT aktualisiert: " + error,
                Actions = new Container<MessageActionItem>(new MessageActionItem { Title = "OK" })
            }, cancellationToken);
            return Unit.Value;
        }

        var newId = repo.WriteContentToTreeNode(oldId, text, metadataXml);
        // The index is refreshed only when the repository returns a non-empty id that differs from
        // the old one ignoring case. For example, "orders" versus "Orders" triggers no refresh.
        if (!string.IsNullOrWhiteSpace(newId) && !string.Equals(newId, oldId, StringComparison.OrdinalIgnoreCase))
        {
            repo.RefreshIndex();
        }
        return Unit.Value;
    }

    public override Task<Unit> Handle(DidCloseTextDocumentParams request, CancellationToken cancellationToken)
    {
        _documents.Remove(request.TextDocument.Uri);
        // Sending an empty list clears any markers the client still shows for the closed document.
        _server.TextDocument.PublishDiagnostics(new PublishDiagnosticsParams
        {
            Uri = request.TextDocument.Uri,
            Diagnostics = new Container<Diagnostic>()
        });
        return Unit.Task;
    }

    protected override TextDocumentSyncRegistrationOptions CreateRegistrationOptions(
        TextSynchronizationCapability capability, ClientCapabilities clientCapabilities)
        => new()
        {
            DocumentSelector = DnamlSelector,
            Change = TextDocumentSyncKind.Full
        };

    private void PublishDiagnostics(DocumentUri uri)
    {
        // Documents absent from the store, such as ones already closed, get no diagnostics.
        if (!_documents.TryGet(uri, out var text))
            return;

        var diagnostics = DnAmlDiagnosticsService.Compile(text);
        _server.TextDocument.PublishDiagnostics(new PublishDiagnosticsParams
        {
            Uri = uri,
            Diagnostics = new Container<Diagnostic>(diagnostics)
        });
    }

    private static (string Xml, string? Error) CompileMetadata(string text, string? parentName)
    {
        var compiler = new global::MetadataCompiler.MetadataCompiler(
            text, SupportedGrammarType.DnAML, "Metadata", parentName, (XmlDocument?)null, (XmlDocument?)null);
        // If compilation throws, the result is empty XML with whatever error the compiler
        // recorded, or the exception's message when it recorded none.
        try
        {
            // The compiler's Error is returned even when XML was produced, and the save handler
            // treats any non-blank Error as a failure.
            return (compiler.GetMetadataAsXmlString(), compiler.Error);
        }
        catch (Exception ex)
        {
            return (string.Empty, string.IsNullOrWhiteSpace(compiler.Error) ? ex.Message : compiler.Error);
        }
    }
}
