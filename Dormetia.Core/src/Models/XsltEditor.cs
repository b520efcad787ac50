/*
 * Plain settings holder for an XSLT transform: XPath, stylesheet text, grammar, output encoding
 * and output naming options.
 */
namespace Dormetia.Core.Models;

public class XsltEditor
{
    public string? XPathString { get; set; }
    public string? XsltString { get; set; }
    public string? GrammarType { get; set; }
    public string? OutputEncoding { get; set; }
    public bool FilenameAsXPath { get; set; }
    public string? FilenameOrXPath { get; set; }
    public string? CopyOutputToExtraFolder { get; set; }
    public bool ExtraFolderAsXPath { get; set; }
}
