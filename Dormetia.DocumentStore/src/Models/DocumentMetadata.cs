namespace Dormetia.DocumentStore.Models;

/// <summary>
/// One stored document as the manifest lists it.
/// </summary>
public class DocumentMetadata
{
    public string DocumentId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    /// <summary>The extension without its dot, e.g. "pdf".</summary>
    public string FileType { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public DateTime UploadedAt { get; set; }
    public bool ParseSucceeded { get; set; }
    public string? ParseError { get; set; }
    public int PageCount { get; set; }
    public int RowCount { get; set; }
    public int TableCount { get; set; }
}

/// <summary>
/// A document found by a search, with its relevance from 0 to 1.
/// </summary>
public class DocumentSearchResult : DocumentMetadata
{
    public double Score { get; set; }
}

/// <summary>
/// A table extracted from a document.
/// </summary>
public class DocumentTable
{
    public string? Title { get; set; }
    public List<string> Headers { get; set; } = new();
    public List<List<string>> Rows { get; set; } = new();
}
