/*
 * Imports CSV file metadata as a connection source. Preview tests the path and filter settings
 * with the CSV connector and collects one metadata XML per object. SaveAndMerge checks for a
 * source-name collision, optionally runs Preview, serializes the settings to camel-case JSON in a
 * .concsv file, and hands that file and the objects to ConnectionPersistenceHelper, which writes
 * them and merges them into the repository.
 */
using CsvFileConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Dormetia.Core.Services;

/// <summary>
/// Settings for one CSV import, copied into CsvFileConnectionInfo when saved; ConnectionName also
/// becomes the connection file's base name, e.g. "Sales" gives Sales.concsv.
/// </summary>
public sealed class CsvImportParams
{
    public string FilePath { get; init; } = string.Empty;
    public bool Recursive { get; init; }
    public string FilterExpression { get; init; } = "*.csv";
    public string ColumnDelimiter { get; init; } = ",";
    public string TextQualifier { get; init; } = "\"";
    public bool ArrangedFolders { get; init; }
    public int IdentifyDataType { get; init; } = 200;
    public string ConnectionName { get; init; } = string.Empty;
    /// <summary>Full path of the already persisted connection file when re-editing in place (object browser). Skips the collision guard for its own source.</summary>
    public string? ExistingConnectionFilePath { get; init; }
    /// <summary>
    /// When true, CheckSourceCollision returns null, so a same-named file or repository source is
    /// merged or overwritten without asking.
    /// </summary>
    public bool ConfirmSourceCollision { get; init; }
}

public static class CsvImportService
{
    public static MetadataImportResult Preview(CsvImportParams p)
    {
        var connector = new CsvFileConnector.CsvFileConnector();
        // A failed connection test ends the preview before any metadata is read, with only the
        // fixed error message.
        if (!connector.TestConnection(p.FilePath, p.Recursive, p.FilterExpression, p.ColumnDelimiter, p.TextQualifier, p.IdentifyDataType))
            return new MetadataImportResult { Success = false, Error = "Keine passenden Dateien unter dem angegebenen Pfad gefunden." };

        // The dictionary maps object base names to metadata XML; PersistAndMergeAsync writes each
        // entry as <name>.xml in the .Meta folder.
        var objects = connector.GetMetadataAsDictionary(p.ConnectionName, "CSV", p.FilePath, p.Recursive,
            p.FilterExpression, p.ColumnDelimiter, p.TextQualifier, p.IdentifyDataType);
        return new MetadataImportResult { Success = true, Objects = objects };
    }

    public static async Task<MetadataSaveResult> SaveAndMerge(
        CsvImportParams p,
        string sourcesFolderPath,
        string mainSolutionPath,
        DnAMLRepositoryDataService repo,
        bool fetchAndMergeMetadata = true)
    {
        // Stand-alone source name guard: this flow merges the files source straight into the
        // DnAML model (MergeRepoFromPartialUnsupervisedMetadata) and must not overwrite a
        // pre-existing same-named source (object-browser re-edit with the kept original file
        // name passes ExistingConnectionFilePath and is exempt).
        string csvFileName = p.ConnectionName + ".concsv";
        // The guard runs before Preview, so a collision that needs confirmation returns without
        // reading any CSV files.
        var collision = ConnectionPersistenceHelper.CheckSourceCollision(sourcesFolderPath, csvFileName, p.ExistingConnectionFilePath, repo, p.ConfirmSourceCollision);
        if (collision != null) return collision;

        MetadataImportResult? preview = null;
        // When the flag is false, no preview runs and preview stays null, so the null-forgiving
        // access further down is only reached when the flag is true.
        if (fetchAndMergeMetadata)
        {
            preview = Preview(p);
            if (!preview.Success)
                return new MetadataSaveResult { Success = false, Error = preview.Error };
        }

        var connectionInfo = new CsvFileConnectionInfo
        {
            FilePath = p.FilePath,
            Recursive = p.Recursive,
            FilterExpression = p.FilterExpression,
            ColumnDelimiter = p.ColumnDelimiter,
            TextQualifier = p.TextQualifier,
            ArrangedFolders = p.ArrangedFolders,
            IdentifyDataType = p.IdentifyDataType
        };
        string json = JsonConvert.SerializeObject(connectionInfo, new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });

        string connectionFileName = p.ConnectionName + ".concsv";

        if (!fetchAndMergeMetadata)
            return ConnectionPersistenceHelper.WriteConnectionFileOnly(sourcesFolderPath, connectionFileName, json, p.ExistingConnectionFilePath, repo, p.ConfirmSourceCollision);

        return await ConnectionPersistenceHelper.PersistAndMergeAsync(
            sourcesFolderPath, mainSolutionPath, repo,
            connectionFileName, json, preview!.Objects!,
            p.ExistingConnectionFilePath, p.ConfirmSourceCollision);
    }
}
