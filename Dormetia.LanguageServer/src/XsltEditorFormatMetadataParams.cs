namespace Dormetia.LanguageServer;

/// <summary>
/// Custom LSP request to convert generated metadata to formatted XML string in the editor.
/// </summary>
public sealed record XsltEditorFormatMetadataParams(string XmlContent)
{
    /// <summary>
    /// XML Content to format.
    /// </summary>
    public string XmlContent { get; init; } = XmlContent;
}
