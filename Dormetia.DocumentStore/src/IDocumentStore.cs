using Dormetia.DocumentStore.Models;

namespace Dormetia.DocumentStore;

/// <summary>
/// Contract for a file system–backed document store that parses PDF, DOCX, CSV,
/// Markdown, Plain Text, XML, and DNAML files and exposes their content for querying.
/// </summary>
public interface IDocumentStore
{
    /// <summary>
    /// Uploads a new document (base64 or plain text) and parses its content.
    /// </summary>
    /// <param name="fileName">Original input file name including extension.</param>
    /// <param name="content">Plain text content, or base64-encoded bytes when <paramref name="contentIsBase64"/> is true.</param>
    /// <param name="fileType">File type: <c>pdf</c>, <c>docx</c>, <c>csv</c>, <c>md</c>, <c>txt</c>, <c>xml</c>, <c>dnaml</c>.</param>
    /// <param name="contentIsBase64">When true, <paramref name="content"/> is interpreted as base64.</param>
    Task<DocumentMetadata> UploadDocumentAsync(
        string fileName,
        string content,
        DocumentFileType fileType,
        bool contentIsBase64 = false);

    /// <summary>
    /// Deletes a document and its index entry.
    /// </summary>
    /// <returns><c>true</c> if found and removed; <c>false</c> otherwise.</returns>
    Task<bool> DeleteDocumentAsync(string documentId);

    /// <summary>Lists all known document metadata.</summary>
    Task<IEnumerable<DocumentMetadata>> ListDocumentsAsync();

    /// <summary>
    /// Returns parsed content (text + tables) for a document.
    /// </summary>
    Task<ParsedDocumentContent> ReadDocumentAsync(string documentId);

    /// <summary>
    /// Searches across all document contents and returns the best matches.
    /// </summary>
    Task<IEnumerable<DocumentSearchResult>> SearchDocumentsAsync(string query, int topK = 5);
}
