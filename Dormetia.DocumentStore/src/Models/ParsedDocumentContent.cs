namespace Dormetia.DocumentStore.Models;

/// <summary>
/// Parsed textual and tabular content extracted from a document.
/// </summary>
public class ParsedDocumentContent
{
    /// <summary>
    /// Defaults keep these non-null, so an empty document yields "" and an empty table list.
    /// </summary>
    public string DocumentId { get; set; } = string.Empty;
    public string RawText    { get; set; } = string.Empty;
    public List<DocumentTable> Tables { get; set; } = new();
}
