namespace Dormetia.LanguageServer;

/// <summary>
/// Custom LSP request to write output properties into a document.
/// </summary>
public sealed record XsltEditorWritePropertiesParams(string FilePath, string XPathString, string GrammarType, string OutputEncoding, string FilenameOrXPath, bool FilenameAsXPath, string CopyOutputToExtraFolder, bool ExtraFolderAsXPath)
{
    /// <summary>
    /// File URI of the document to update properties in.
    /// </summary>
    public string FilePath { get; init; } = FilePath;

    /// <summary>
    /// XPath to select a component inside the document.
    /// </summary>
    public string XPathString { get; init; } = XPathString;

    /// <summary>
    /// Grammar type to use for the CSV file.
    /// </summary>
    public string GrammarType { get; init; } = GrammarType;

    /// <summary>
    /// Output encoding to use for the CSV file.
    /// </summary>
    public string OutputEncoding { get; init; } = OutputEncoding;

    /// <summary>
    /// Filename to use for the CSV file.
    /// </summary>
    public string FilenameOrXPath { get; init; } = FilenameOrXPath;

    /// <summary>
    /// Whether the filename is an XPath or a static value.
    /// </summary>
    public bool FilenameAsXPath { get; init; } = FilenameAsXPath;

    /// <summary>
    /// Extra folder to copy the output CSV file to.
    /// </summary>
    public string CopyOutputToExtraFolder { get; init; } = CopyOutputToExtraFolder;

    /// <summary>
    /// Whether the extra folder is an XPath or a static value.
    /// </summary>
    public bool ExtraFolderAsXPath { get; init; } = ExtraFolderAsXPath;
}
