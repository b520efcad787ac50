namespace Dormetia.LanguageServer;

/// <summary>
/// Custom LSP request to update metadata in search-XPath-enabled trees in the editor.
/// </summary>
public sealed record XsltEditorFilterMetadataParams(string MetadataXml, string? XPathString)
{
    /// <summary>
    /// Metadata XML that was previously selected.
    /// </summary>
    public string MetadataXml { get; init; } = MetadataXml;

    /// <summary>
    /// Search-XPath to filter by.
    /// </summary>
    public string? XPathString { get; init; } = XPathString;
}
