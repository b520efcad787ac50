namespace Dormetia.LanguageServer;

/// <summary>
/// Custom LSP response from the server to the client containing a metadata XML.
/// </summary>
public sealed record XsltEditorMetadataResult(string? XmlContent, string? Error = null)
{
    /// <summary>
    /// Formatted XML containing the metadata.
    /// </summary>
    public string? XmlContent { get; init; } = XmlContent;

    /// <summary>
    /// If errors happened, user-displayable error messages.
    /// </summary>
    public string? Error { get; init; } = Error;
}
