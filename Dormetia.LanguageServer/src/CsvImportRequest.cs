namespace Dormetia.LanguageServer
{
    /// <summary>
    /// Request payload for importing from a CSV file into a .connection.
    /// </summary>
    public sealed record CsvImportRequest(
        string FilePath,
        bool Recursive,
        string FilterExpression,
        string ColumnDelimiter,
        string TextQualifier,
        bool ArrangedFolders,
        int IdentifyDataType,
        string ConnectionName,
        string? ExistingConnectionFilePath = null,
        bool ConfirmSourceCollision = false);
}
