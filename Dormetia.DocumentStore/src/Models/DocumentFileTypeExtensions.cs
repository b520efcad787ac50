/*
 * Maps DocumentFileType values to and from file extensions and marks which types hold binary
 * content.
 */
namespace Dormetia.DocumentStore.Models;

public static class DocumentFileTypeExtensions
{
    /// <summary>Gets the canonical file extension for a type.</summary>
    public static string ToExtension(this DocumentFileType type) => type switch
    {
        DocumentFileType.Pdf   => ".pdf",
        DocumentFileType.Docx  => ".docx",
        DocumentFileType.Csv   => ".csv",
        DocumentFileType.Md    => ".md",
        DocumentFileType.Txt   => ".txt",
        DocumentFileType.Xml   => ".xml",
        DocumentFileType.DnAml => ".dnaml",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };

    /// <summary>
    /// Only Pdf and Docx count as binary; every other type, including Xml and DnAml, counts as
    /// text.
    /// </summary>
    public static bool IsBinary(this DocumentFileType type)
        => type is DocumentFileType.Pdf or DocumentFileType.Docx;

    /// <summary>Determines type from extension string.</summary>
    public static bool TryParse(string extension, out DocumentFileType result)
    {
        // Matching strips all leading dots and ignores case, so ".PDF", "pdf" and "..Pdf" all
        // yield Pdf.
        result = extension.TrimStart('.').ToLowerInvariant() switch
        {
            "pdf"   => DocumentFileType.Pdf,
            "docx"  => DocumentFileType.Docx,
            "csv"   => DocumentFileType.Csv,
            "md"    => DocumentFileType.Md,
            "txt"   => DocumentFileType.Txt,
            "xml"   => DocumentFileType.Xml,
            "dnaml" => DocumentFileType.DnAml,
            _       => DocumentFileType.Pdf
        };
        // The return value comes from a second check of the same normalized name. For an unknown
        // extension such as "exe", result is still set to Pdf but the method returns false, so
        // result is meaningful only when this returns true.
        return extension.TrimStart('.').ToLowerInvariant()
            is "pdf" or "csv" or "txt" or "xml" or "docx" or "md" or "dnaml";
    }
}
