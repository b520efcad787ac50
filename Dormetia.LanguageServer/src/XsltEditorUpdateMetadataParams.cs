namespace Dormetia.LanguageServer;

/// <summary>
/// Custom LSP request to update metadata in the editor.
/// </summary>
public sealed record XsltEditorUpdateMetadataParams(bool ForceRegenerate = false)
{
    /// <summary>
    /// Whether to force regeneration of metadata.
    /// </summary>
    public bool ForceRegenerate { get; init; } = ForceRegenerate;
}
