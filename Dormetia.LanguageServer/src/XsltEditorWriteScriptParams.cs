namespace Dormetia.LanguageServer;

/// <summary>
/// Custom LSP request to write an XSLT script into a document.
/// </summary>
public sealed record XsltEditorWriteScriptParams(string FilePath, string XsltString)
{
    /// <summary>
    /// File URI of the document to update.
    /// </summary>
    public string FilePath { get; init; } = FilePath;

    /// <summary>
    /// XSLT string used to update the document.
    /// </summary>
    public string XsltString { get; init; } = XsltString;
}
