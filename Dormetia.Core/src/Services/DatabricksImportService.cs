/*
 * Imports Databricks metadata as a connection source. Preview opens a DBXConnector with the base
 * URL, token and optional Unity Catalog list, tests the connection and collects per-object
 * metadata XML. SaveAndMerge guards the source name, optionally previews, and writes a .condbx
 * file with the token encrypted. It then merges the objects into the repository through
 * ConnectionPersistenceHelper.
 */
using DBXConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Dormetia.Core.Services;

public sealed class DatabricksImportParams
{
    public string BaseUrl { get; init; } = string.Empty;
    public string PersonalAccessToken { get; init; } = string.Empty;
    /// <summary>
    /// Null reaches the connector and the saved connection info as null; a non-null list is copied
    /// with ToList.
    /// </summary>
    public IReadOnlyList<string>? UnityCatalogs { get; init; }
    public string ConnectionName { get; init; } = string.Empty;
    /// <summary>Full path of the already persisted connection file when re-editing in place (object browser). Skips the collision guard for its own source.</summary>
    public string? ExistingConnectionFilePath { get; init; }
    public bool ConfirmSourceCollision { get; init; }
}

public static class DatabricksImportService
{
    public static MetadataImportResult Preview(DatabricksImportParams p)
    {
        var connector = new DBXConnector.DBXConnector(p.BaseUrl, p.PersonalAccessToken, p.UnityCatalogs?.ToList());

        string errorMessage = string.Empty;
        // TestConnection fills errorMessage by reference; a blank message is replaced by a generic
        // text, so a failed result always carries an Error.
        if (!connector.TestConnection(ref errorMessage))
            return new MetadataImportResult { Success = false, Error = string.IsNullOrWhiteSpace(errorMessage) ? "Verbindung fehlgeschlagen." : errorMessage };

        // Metadata retrieval may throw; its message becomes the preview error instead of
        // propagating to the caller.
        try
        {
            var objects = connector.GetMetadataAsDictionary(p.ConnectionName, "Databricks");
            return new MetadataImportResult { Success = true, Objects = objects };
        }
        catch (Exception ex)
        {
            return new MetadataImportResult { Success = false, Error = ex.Message };
        }
    }

    public static async Task<MetadataSaveResult> SaveAndMerge(
        DatabricksImportParams p,
        string sourcesFolderPath,
        string mainSolutionPath,
        DnAMLRepositoryDataService repo,
        bool fetchAndMergeMetadata = true)
    {
        // Stand-alone source name guard: this flow merges the assembled source straight into
        // the DnAML model and must not overwrite a pre-existing same-named source.
        string connectionFileName = p.ConnectionName + ".condbx";
        var collision = ConnectionPersistenceHelper.CheckSourceCollision(sourcesFolderPath, connectionFileName, p.ExistingConnectionFilePath, repo, p.ConfirmSourceCollision);
        if (collision != null) return collision;

        MetadataImportResult? preview = null;
        if (fetchAndMergeMetadata)
        {
            preview = Preview(p);
            if (!preview.Success)
                return new MetadataSaveResult { Success = false, Error = preview.Error };
        }

        // Only the token is encrypted before it is written; Preview used the plain token. An empty
        // token is stored as an empty string.
        var connectionInfo = new DBXConnectionInfo
        {
            BaseUrl = p.BaseUrl,
            PersonalAccessToken = ConnectionPersistenceHelper.EncryptIfPresent(p.PersonalAccessToken),
            UnityCatalogs = p.UnityCatalogs?.ToList()
        };
        string json = JsonConvert.SerializeObject(connectionInfo, new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });

        // Without a metadata fetch, the connection file is written on its own and the repository
        // is left untouched.
        if (!fetchAndMergeMetadata)
            return ConnectionPersistenceHelper.WriteConnectionFileOnly(sourcesFolderPath, connectionFileName, json, p.ExistingConnectionFilePath, repo, p.ConfirmSourceCollision);

        // preview is non-null here because fetchAndMergeMetadata is true; PersistAndMergeAsync
        // repeats the collision check with the same arguments.
        return await ConnectionPersistenceHelper.PersistAndMergeAsync(
            sourcesFolderPath, mainSolutionPath, repo,
            connectionFileName, json, preview!.Objects!,
            p.ExistingConnectionFilePath, p.ConfirmSourceCollision);
    }
}
