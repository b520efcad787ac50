/*
 * Exposes document upload as an MCP tool. It validates the three string arguments, parses the type
 * name into DocumentFileType, derives from that type whether the content is base64, and hands
 * everything to the store. The returned metadata decides between a parse-failure report and a
 * success summary. Each exception type the store may throw is mapped to its own text reply:
 * format, rejection and unsupported-format errors are logged as warnings, and anything else as an
 * error.
 */
using System.ComponentModel;
using Dormetia.DocumentStore;
using Dormetia.DocumentStore.Models;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace Dormetia.DocumentStore.Mcp.Tools;

[McpServerToolType]
public class UploadDocumentTool
{
    private readonly IDocumentStore _store;
    private readonly ILogger<UploadDocumentTool> _logger;

    public UploadDocumentTool(IDocumentStore store, ILogger<UploadDocumentTool> logger)
    {
        _store  = store;
        _logger = logger;
    }

    [McpServerTool]
    [Description("Upload a document to the solution's DocumentStore. " +
                 "Text formats (md, txt, csv, xml, dnaml) accept plain text content. " +
                 "Binary formats (pdf, docx) accept base64-encoded content. " +
                 "After upload the document is parsed and indexed for read_document and search_documents. " +
                 "Returns the assigned documentId and parse statistics.")]
    public async Task<string> upload_document(
        [Description("File name without path, e.g. 'source-schema.pdf' or 'mapping-rules.md'. The name (without extension) becomes the documentId.")]
        string filename,
        [Description("File content as a UTF-8 string for text formats (md, txt, csv, xml, dnaml). For binary formats (pdf, docx), provide the base64-encoded file bytes.")]
        string content,
        [Description("File type: pdf, docx, csv, md, txt, xml, or dnaml.")]
        string fileType)
    {
        // The three checks run in argument order and return on the first blank value, so only one
        // problem is reported per call.
        if (string.IsNullOrWhiteSpace(filename))
            return "filename is required.";
        if (string.IsNullOrWhiteSpace(content))
            return "content is required.";
        if (string.IsNullOrWhiteSpace(fileType))
            return "fileType is required. Valid values: pdf, docx, csv, md, txt, xml, dnaml.";

        // Parsing happens before the try block, so an unknown type name never reaches the store
        // and the reply lists the accepted values.
        if (!DocumentFileTypeExtensions.TryParse(fileType, out DocumentFileType dft))
            return $"Unknown fileType '{fileType}'. Valid values: pdf, docx, csv, md, txt, xml, dnaml.";

        // The caller cannot choose the encoding; whether content is treated as base64 follows
        // solely from the parsed type.
        bool isBase64 = dft.IsBinary();

        try
        {
            var meta = await _store.UploadDocumentAsync(filename, content, dft, isBase64);

            // A failed parse comes back through the metadata rather than as an exception, and the
            // reply still carries the assigned documentId alongside the parse error.
            if (!meta.ParseSucceeded)
                return $"File uploaded but parsing failed for '{meta.FileName}'.\n" +
                       $"Error: {meta.ParseError}\n" +
                       $"DocumentId: {meta.DocumentId}";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Uploaded: {meta.FileName}");
            sb.AppendLine($"DocumentId: {meta.DocumentId}");
            sb.AppendLine($"Type: {meta.FileType.ToUpper()} | Size: {meta.FileSizeBytes / 1024.0:F1} KB");
            if (meta.RowCount > 0)   sb.AppendLine($"Rows: {meta.RowCount}");
            if (meta.TableCount > 0) sb.AppendLine($"Tables extracted: {meta.TableCount}");
            sb.Append($"Ready for read_document(documentId: \"{meta.DocumentId}\")");

            return sb.ToString();
        }
        catch (FormatException fex)
        {
            // A FormatException is answered with a request for base64 content and is logged as a
            // warning rather than an error.
            _logger.LogWarning(fex, "upload_document: base64 decode failed for {Filename}", filename);
            return $"Content for '{fileType}' files must be base64-encoded. Provide the raw file bytes encoded as base64.";
        }
        catch (InvalidOperationException ioe)
        {
            _logger.LogWarning(ioe, "upload_document: rejected for {Filename}", filename);
            return $"Upload rejected: {ioe.Message}";
        }
        catch (NotSupportedException nse)
        {
            _logger.LogWarning(nse, "upload_document: unsupported format {FileType}", fileType);
            return $"Unsupported format: {nse.Message}";
        }
        catch (Exception ex)
        {
            // This general handler must stay last, because a catch for Exception placed before the
            // specific clauses would not compile.
            _logger.LogError(ex, "upload_document: unexpected error for {Filename}", filename);
            return $"Unexpected error during upload: {ex.Message}";
        }
    }
}
