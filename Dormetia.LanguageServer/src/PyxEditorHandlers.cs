using Dormetia.Core.Services;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Server;

namespace Dormetia.LanguageServer;

/// <summary>
/// Registers the pyxEditor/* messages of the Python (.pyx) editor, the way XsltEditorHandlers does
/// for the XSLT editor, on PyxFormEditorService.
/// </summary>
internal static class PyxEditorHandlers
{
    /// <summary>
    /// The workspace is captured, but its Repository and SolutionPath are read on each request, so
    /// a solution opened after registration is seen.
    /// </summary>
    public static void Register(LanguageServerOptions options, WorkspaceContext workspace)
    {
        // getContent is a notification; the editor's content (a default one for an empty file)
        // goes back as the getContentResult notification.
        options.OnNotification<PyxEditorContentParams>("pyxEditor/getContent", (request, _) =>
        {
            // Whitespace-only content counts as empty. The default editor takes the first
            // supported encoding and grammar type, or an empty string when none is listed.
            var editor = string.IsNullOrWhiteSpace(request.Content)
                ? PyxFormEditorService.CreateDefault(
                    PyxFormEditorService.GetSupportedEncodings().FirstOrDefault() ?? string.Empty,
                    PyxFormEditorService.GetSupportedGrammarTypes().FirstOrDefault() ?? string.Empty)
                : PyxFormEditorService.ReadEditor(request.Content);
            // Nothing is sent while Server is still null, so a getContent that arrives before the
            // server is started gets no answer.
            Server?.SendNotification("pyxEditor/getContentResult", new PyxEditorContentResult(PyxFormEditorService.WriteEditor(editor)));
            return Task.CompletedTask;
        });

        // Works only on the text passed in and returns the rewritten text; no file is touched.
        // Unlike writeProperties, it also replaces PyString.
        options.OnRequest<PyxEditorApplyPropertiesParams, PyxEditorContentResult>("pyxEditor/applyProperties", (request, _) =>
        {
            var editor = PyxFormEditorService.ReadEditor(request.Content);
            editor.XPathString = request.XPathString;
            editor.PyString = request.PyString;
            editor.GrammarType = request.GrammarType;
            editor.OutputEncoding = request.OutputEncoding;
            editor.FilenameOrXPath = request.FilenameOrXPath;
            editor.FilenameAsXPath = request.FilenameAsXPath;
            editor.CopyOutputToExtraFolder = request.CopyOutputToExtraFolder;
            editor.ExtraFolderAsXPath = request.ExtraFolderAsXPath;
            editor.PyFilename = request.PyFilename;
            return Task.FromResult(new PyxEditorContentResult(PyxFormEditorService.WriteEditor(editor)));
        });

        // Changes only the script in the file, formatted by FormatPython before it is stored; the
        // file's other properties stay as read.
        options.OnRequest<PyxEditorWriteScriptParams, EditResultDto>("pyxEditor/writeScript", (request, _) =>
            Task.FromResult(Edit(request.FilePath, editor => editor.PyString = PyxFormEditorService.FormatPython(request.PyString))));

        // Writes every property except PyString, so the script kept in the file is left as it was.
        options.OnRequest<PyxEditorWritePropertiesParams, EditResultDto>("pyxEditor/writeProperties", (request, _) =>
            Task.FromResult(Edit(request.FilePath, editor =>
            {
                editor.XPathString = request.XPathString;
                editor.GrammarType = request.GrammarType;
                editor.OutputEncoding = request.OutputEncoding;
                editor.FilenameOrXPath = request.FilenameOrXPath;
                editor.FilenameAsXPath = request.FilenameAsXPath;
                editor.CopyOutputToExtraFolder = request.CopyOutputToExtraFolder;
                editor.ExtraFolderAsXPath = request.ExtraFolderAsXPath;
                editor.PyFilename = request.PyFilename;
            })));

        options.OnRequest<PyxEditorUpdateMetadataParams, PyxEditorMetadataResult>("pyxEditor/updateMetadata", async (request, _) =>
        {
            var repository = workspace.Repository;
            // Without a repository, the empty XML and the message are returned as a normal result
            // rather than as an error.
            if (repository is null)
                return new PyxEditorMetadataResult(string.Empty, "No solution is open (DORMETIA_SOLUTION_PATH not set).");
            // ForceRegenerate is passed through, so the repository decides whether to rebuild or
            // reuse its metadata; a null XML is sent back as empty.
            var (fullXml, error) = await repository.ComposeMetadataXmlAsync(forceRegenerate: request.ForceRegenerate);
            return new PyxEditorMetadataResult(fullXml ?? string.Empty, error);
        });

        options.OnRequest<PyxEditorFilterMetadataParams, PyxEditorMetadataResult>("pyxEditor/filterMetadata", (request, _) =>
        {
            try
            {
                // Any failure, such as malformed XML or an invalid XPath, comes back as an empty
                // result carrying the exception's message.
                return Task.FromResult(new PyxEditorMetadataResult(PyxFormEditorService.FilterMetadata(request.MetadataXml, request.XPathString), null));
            }
            catch (Exception ex)
            {
                return Task.FromResult(new PyxEditorMetadataResult(string.Empty, ex.Message));
            }
        });

        options.OnRequest<PyxEditorFormatMetadataParams, PyxEditorMetadataResult>("pyxEditor/formatMetadataForDisplay", (request, _) =>
        {
            try
            {
                return Task.FromResult(new PyxEditorMetadataResult(PyxFormEditorService.FormatMetadataForDisplay(request.XmlContent), null));
            }
            catch (Exception ex)
            {
                // On failure the original text is returned unchanged along with the message, so
                // the client can still show the unformatted XML.
                return Task.FromResult(new PyxEditorMetadataResult(request.XmlContent ?? string.Empty, ex.Message));
            }
        });

        options.OnRequest<PyxEditorComputePreviewParams, PyxEditorPreviewResult>("pyxEditor/computePreview", (request, _) =>
        {
            try
            {
                // The solution path comes from the workspace; all other inputs come from the
                // request.
                var result = PyxFormEditorService.ComputePreview(
                    request.FilteredMetadataXml, request.FullMetadataXml, request.PyString, request.PyFilename,
                    request.GrammarType, request.FileSourcePath, workspace.SolutionPath, request.PythonExecutablePath,
                    request.EmptyWorkFolder, request.MaxElements);
                return Task.FromResult(new PyxEditorPreviewResult(result.PreviewContent, result.ErrorContent, result.PreviewMetadataContent, null));
            }
            catch (Exception ex)
            {
                // The exception's message fills both the error content and the error field, and
                // the preview and its metadata are empty.
                return Task.FromResult(new PyxEditorPreviewResult(string.Empty, ex.Message, string.Empty, ex.Message));
            }
        });
    }

    /// <summary>
    /// The server, once started; getContent answers through it.
    /// </summary>
    internal static ILanguageServerFacade? Server { get; set; }

    /// <summary>
    /// Every failure in reading, changing or writing the file becomes a false result with its
    /// message; nothing is thrown to the client.
    /// </summary>
    private static EditResultDto Edit(string filePath, Action<Core.Models.PyxEditor> change)
    {
        try
        {
            var editor = PyxFormEditorService.ReadEditorFromFile(filePath);
            change(editor);
            PyxFormEditorService.WriteEditorToFile(filePath, editor);
            return new EditResultDto(true);
        }
        catch (Exception ex)
        {
            return new EditResultDto(false, ex.Message);
        }
    }
}
