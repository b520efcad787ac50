using Dormetia.DocumentStore.Models;
namespace Dormetia.DocumentStore;

/// <summary>
/// Contract for parsing document content into text and tables.
/// </summary>
public interface IDocumentParser
{
    /// <summary>Extracts text and table data from a document path.</summary>
    Task<ParsedDocumentContent> ParseAsync(string filePath);

    /// <summary>Returns true when the parser can handle the given file extension.</summary>
    bool CanParse(string fileExtension);
}
