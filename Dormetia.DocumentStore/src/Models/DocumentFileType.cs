namespace Dormetia.DocumentStore.Models;

/// <summary>
/// Document file types: pdf, docx, csv, md, txt, xml, dnaml.
/// </summary>
public enum DocumentFileType
{
    /// <summary>
    /// Values are implicit from 0, so default(DocumentFileType) is Pdf.
    /// </summary>
    Pdf,
    Docx,
    Csv,
    Md,
    Txt,
    Xml,
    DnAml
}
