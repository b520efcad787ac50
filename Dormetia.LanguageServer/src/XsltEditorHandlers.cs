/*
 * Registers custom JSON-RPC request handlers so a client-side XSLT form editor can get defaults,
 * parse and rewrite editor documents on disk or as in-memory text, fetch and filter solution
 * metadata, and compute transform previews. Each handler is a thin adapter that turns a request
 * record into calls on the static XsltFormEditorService and wraps what comes back in a response
 * record. Handlers that write to disk read the file, change some fields and write it back to the
 * same path, so fields the request does not carry are kept. Only updateMetadata uses the captured
 * workspace, reading its repository anew on each request.
 */
using Dormetia.Core.Services;
using OmniSharp.Extensions.LanguageServer.Server;

namespace Dormetia.LanguageServer;

/// <summary>
/// Registers LSP requests for the XSLT editor.
/// </summary>
internal static class XsltEditorHandlers
{
    public static void Register(LanguageServerOptions options, WorkspaceContext workspace)
    {
        // Lists the grammar types and encodings the form can offer in its choices.
        options.OnRequest<EmptyParams, XsltEditorFormDefaultsResult>(
            "dormetia/xsltEditor/getFormDefaults",
            (_, _) => Task.FromResult(new XsltEditorFormDefaultsResult(
                XsltFormEditorService.GetSupportedGrammarTypes(),
                XsltFormEditorService.GetSupportedEncodings())));

        options.OnRequest<EmptyParams, XsltEditorStateResult>(
            "dormetia/xsltEditor/defaultContent",
            (_, _) =>
            {
                var grammars = XsltFormEditorService.GetSupportedGrammarTypes();
                var encodings = XsltFormEditorService.GetSupportedEncodings();
                // Builds a new editor from the first supported encoding and the first grammar
                // type, falling back to an empty string when a list is empty; encoding is passed
                // first and grammar second.
                var editor = XsltFormEditorService.CreateDefault(
                    encodings.FirstOrDefault() ?? string.Empty,
                    grammars.FirstOrDefault() ?? string.Empty);
                return Task.FromResult(ToStateResult(editor));
            });

        options.OnRequest<XsltEditorWriteScriptParams, EditResultDto>(
            "dormetia/xsltEditor/writeScript",
            (request, _) =>
            {
                try
                {
                    // Reads the whole editor before replacing only the XSLT, so the XPath,
                    // grammar, encoding and output settings stored in the file stay as they were.
                    var editor = XsltFormEditorService.ReadEditorFromFile(request.FilePath);
                    editor.XsltString = XsltFormEditorService.FormatXslt(request.XsltString);
                    XsltFormEditorService.WriteEditorToFile(request.FilePath, editor);
                    // Any exception from reading, formatting or writing is turned into a failed
                    // result carrying its message rather than a request error.
                    return Task.FromResult(new EditResultDto(true));
                }
                catch (Exception ex)
                {
                    return Task.FromResult(new EditResultDto(false, ex.Message));
                }
            });

        options.OnRequest<XsltEditorWritePropertiesParams, EditResultDto>(
            "dormetia/xsltEditor/writeProperties",
            (request, _) =>
            {
                try
                {
                    var editor = XsltFormEditorService.ReadEditorFromFile(request.FilePath);
                    // Sets every editable property except the XSLT, which writeScript handles;
                    // together the two handlers cover all fields of the file.
                    editor.XPathString = request.XPathString;
                    editor.GrammarType = request.GrammarType;
                    editor.OutputEncoding = request.OutputEncoding;
                    editor.FilenameOrXPath = request.FilenameOrXPath;
                    editor.FilenameAsXPath = request.FilenameAsXPath;
                    editor.CopyOutputToExtraFolder = request.CopyOutputToExtraFolder;
                    editor.ExtraFolderAsXPath = request.ExtraFolderAsXPath;
                    XsltFormEditorService.WriteEditorToFile(request.FilePath, editor);
                    return Task.FromResult(new EditResultDto(true));
                }
                catch (Exception ex)
                {
                    return Task.FromResult(new EditResultDto(false, ex.Message));
                }
            });

        // Works on text the client sends rather than a path, so unsaved editor buffers can be
        // parsed.
        options.OnRequest<XsltEditorContentParams, XsltEditorStateResult>(
            "dormetia/xsltEditor/parseContent",
            (request, _) => Task.FromResult(ToStateResult(XsltFormEditorService.ReadEditor(request.Content))));

        options.OnRequest<XsltEditorApplyPropertiesParams, XsltEditorContentResult>(
            "dormetia/xsltEditor/applyPropertiesToContent",
            (request, _) =>
            {
                // Has no catch, unlike the file-based handlers, so a parse or format failure
                // propagates out of the handler instead of coming back as a result with a message.
                var editor = XsltFormEditorService.ReadEditor(request.Content);
                editor.XPathString = request.XPathString;
                editor.XsltString = XsltFormEditorService.FormatXslt(request.XsltString);
                editor.GrammarType = request.GrammarType;
                editor.OutputEncoding = request.OutputEncoding;
                editor.FilenameOrXPath = request.FilenameOrXPath;
                editor.FilenameAsXPath = request.FilenameAsXPath;
                editor.CopyOutputToExtraFolder = request.CopyOutputToExtraFolder;
                editor.ExtraFolderAsXPath = request.ExtraFolderAsXPath;
                // Returns the serialized text for the client to place in its buffer; nothing is
                // written to disk.
                return Task.FromResult(new XsltEditorContentResult(XsltFormEditorService.WriteEditor(editor)));
            });

        options.OnRequest<XsltEditorUpdateMetadataParams, XsltEditorMetadataResult>(
            "dormetia/xsltEditor/updateMetadata",
            async (request, _) =>
            {
                var repository = workspace.Repository;
                // Without an open solution there is no repository, so the reply is empty XML plus
                // an explanatory error.
                if (repository is null)
                    return new XsltEditorMetadataResult(string.Empty, "No solution is open (DORMETIA_SOLUTION_PATH not set).");

                // ForceRegenerate is passed through to the repository; the returned error is
                // forwarded even when XML is also present.
                var (fullXml, error) = await repository.ComposeMetadataXmlAsync(
                    forceRegenerate: request.ForceRegenerate);

                return new XsltEditorMetadataResult(fullXml ?? string.Empty, error);
            });

        options.OnRequest<XsltEditorFilterMetadataParams, XsltEditorMetadataResult>(
            "dormetia/xsltEditor/filterMetadata",
            (request, _) =>
            {
                try
                {
                    // Narrows the metadata XML with the given XPath; a bad expression or malformed
                    // XML becomes an empty result with the message.
                    var filtered = XsltFormEditorService.FilterMetadata(request.MetadataXml, request.XPathString);
                    return Task.FromResult(new XsltEditorMetadataResult(filtered));
                }
                catch (Exception ex)
                {
                    return Task.FromResult(new XsltEditorMetadataResult(string.Empty, ex.Message));
                }
            });

        options.OnRequest<XsltEditorFormatMetadataParams, XsltEditorMetadataResult>(
            "dormetia/xsltEditor/formatMetadataForDisplay",
            (request, _) =>
            {
                try
                {
                    var formatted = XsltFormEditorService.FormatMetadataForDisplay(request.XmlContent);
                    return Task.FromResult(new XsltEditorMetadataResult(formatted));
                }
                catch (Exception ex)
                {
                    // On failure the original XML is returned unchanged, so the client still has
                    // something to show next to the error.
                    return Task.FromResult(new XsltEditorMetadataResult(request.XmlContent ?? string.Empty, ex.Message));
                }
            });

        options.OnRequest<XsltEditorComputePreviewParams, XsltEditorPreviewResult>(
            "dormetia/xsltEditor/computePreview",
            (request, _) =>
            {
                try
                {
                    // Uses both the filtered and the full metadata, with MaxElements passed on to
                    // the service to bound the preview.
                    var result = XsltFormEditorService.ComputePreview(
                        request.FilteredMetadataXml,
                        request.FullMetadataXml,
                        request.XsltString,
                        request.GrammarType,
                        request.FileSourcePath,
                        request.MaxElements);
                    return Task.FromResult(new XsltEditorPreviewResult(
                        result.PreviewContent,
                        result.ErrorContent,
                        result.PreviewMetadataContent));
                }
                catch (Exception ex)
                {
                    // On failure the preview and preview metadata are empty and the exception
                    // message fills the error slots.
                    return Task.FromResult(new XsltEditorPreviewResult(string.Empty, ex.Message, string.Empty, ex.Message));
                }
            });
    }

    /// <summary>
    /// Maps null strings to empty strings so the client never gets nulls; the two XPath flags are
    /// passed through as they are.
    /// </summary>
    private static XsltEditorStateResult ToStateResult(Core.Models.XsltEditor editor) =>
        new(
            editor.XPathString ?? string.Empty,
            editor.XsltString ?? string.Empty,
            editor.GrammarType ?? string.Empty,
            editor.OutputEncoding ?? string.Empty,
            editor.FilenameOrXPath ?? string.Empty,
            editor.FilenameAsXPath,
            editor.CopyOutputToExtraFolder ?? string.Empty,
            editor.ExtraFolderAsXPath);
}

/// <summary>
/// Request type for methods that take no parameters.
/// </summary>
public sealed record EmptyParams;

public sealed record XsltEditorFormDefaultsResult(
    List<string> SupportedGrammarTypes,
    List<string> SupportedEncodings);

/// <summary>
/// Flat, client-facing copy of the editor's fields; when built by ToStateResult every string in it
/// is non-null.
/// </summary>
public sealed record XsltEditorStateResult(
    string XPathString,
    string XsltString,
    string GrammarType,
    string OutputEncoding,
    string FilenameOrXPath,
    bool FilenameAsXPath,
    string CopyOutputToExtraFolder,
    bool ExtraFolderAsXPath);

public sealed record XsltEditorContentParams(string Content);

public sealed record XsltEditorContentResult(string Content);
