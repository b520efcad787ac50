/*
 * Builds a SuccessFactors connector from a base URL and credentials, tests it and reads entity
 * metadata into a dictionary for preview. SaveAndMerge mirrors the SQL Server flow. It checks for
 * a clash with a source file named after the connection with a .consf extension and optionally
 * fetches metadata through Preview. It then stores the settings as camel-case JSON, with the API
 * key and password passed through EncryptIfPresent. The JSON is written alone or merged together
 * with the fetched objects.
 */
using Dormetia.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SuccessFactorsConnector;

namespace Dormetia.Core.Services;

/// <summary>
/// Carries the input for both Preview and SaveAndMerge; all properties are init-only, so a set of
/// parameters stays fixed once built.
/// </summary>
public sealed class SuccessFactorsImportParams
{
    public string BaseUrl { get; init; } = string.Empty;
    public SuccessFactorsConnectionInfo.AuthenticationMethodType AuthenticationMethod { get; init; }
    public string? ApiKey { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
    /// <summary>
    /// Handed unchanged to the connection info and stored in the saved JSON alongside the
    /// credentials.
    /// </summary>
    public string? EntityFilter { get; init; }
    public string ConnectionName { get; init; } = string.Empty;
    /// <summary>
    /// Both this path and ConfirmSourceCollision are passed through to the collision check and the
    /// persistence calls.
    /// </summary>
    public string? ExistingConnectionFilePath { get; init; }
    public bool ConfirmSourceCollision { get; init; }
}

public static class SuccessFactorsImportService
{
    public static MetadataImportResult Preview(SuccessFactorsImportParams p)
    {
        var connectionInfo = new SuccessFactorsConnectionInfo
        {
            BaseUrl = p.BaseUrl,
            AuthenticationMethod = p.AuthenticationMethod,
            ApiKey = p.ApiKey,
            Username = p.Username,
            Password = p.Password,
            EntityFilter = p.EntityFilter
        };

        var connector = new SuccessFactorsConnector.SuccessFactorsConnector(connectionInfo);
        var testResult = string.Empty;
        // TestConnection reports its message through testResult; a blank message falls back to a
        // fixed text.
        if (!connector.TestConnection(ref testResult))
        {
            return new MetadataImportResult
            {
                Success = false,
                Error = string.IsNullOrWhiteSpace(testResult) ? "Verbindung fehlgeschlagen." : testResult
            };
        }

        // The connection name and the string SAPSuccessFactors are passed to the connector, and
        // its dictionary becomes the preview's Objects.
        var metadata = connector.GetMetadataAsDictionary(p.ConnectionName, "SAPSuccessFactors");
        return new MetadataImportResult
        {
            Success = true,
            Objects = metadata
        };
    }

    public static async Task<MetadataSaveResult> SaveAndMerge(SuccessFactorsImportParams p, string sourcesFolderPath, string mainSolutionPath, DnAMLRepositoryDataService repo, bool fetchAndMergeMetadata = true)
    {
        // The collision check comes first, so a clash returns before any request to the service.
        var neededFileName = p.ConnectionName + ".consf";
        var collision = ConnectionPersistenceHelper.CheckSourceCollision(sourcesFolderPath, neededFileName, p.ExistingConnectionFilePath, repo, p.ConfirmSourceCollision);
        if (collision != null) return collision;

        MetadataImportResult? preview = null;
        if (fetchAndMergeMetadata)
        {
            preview = Preview(p);
            if (!preview.Success) return new MetadataSaveResult { Success = false, Error = preview.Error };
        }

        var credential = new SuccessFactorsConnectionInfo
        {
            BaseUrl = p.BaseUrl,
            AuthenticationMethod = p.AuthenticationMethod,
            ApiKey = ConnectionPersistenceHelper.EncryptIfPresent(p.ApiKey),
            Username = p.Username,
            Password = ConnectionPersistenceHelper.EncryptIfPresent(p.Password),
            EntityFilter = p.EntityFilter
        };
        var json = JsonConvert.SerializeObject(credential, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });

        var conFileName = p.ConnectionName + ".consf";
        if (!fetchAndMergeMetadata)
        {
            return ConnectionPersistenceHelper.WriteConnectionFileOnly(sourcesFolderPath, conFileName, json, p.ExistingConnectionFilePath, repo, p.ConfirmSourceCollision);
        }

        // preview is non-null here because this line runs only when fetchAndMergeMetadata was true
        // and Preview succeeded.
        return await ConnectionPersistenceHelper.PersistAndMergeAsync(sourcesFolderPath, mainSolutionPath, repo, conFileName, json, preview!.Objects, p.ExistingConnectionFilePath, p.ConfirmSourceCollision);
    }
}
