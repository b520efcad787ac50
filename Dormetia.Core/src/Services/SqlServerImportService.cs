/*
 * Builds a SQL Server connector from the import parameters, tests the connection and reads the
 * database's metadata into a dictionary for preview. SaveAndMerge first checks for a clashing
 * source file named after the connection and optionally reruns that preview. It then serializes
 * the connection settings as camel-case JSON, with the password passed through EncryptIfPresent.
 * ConnectionPersistenceHelper receives that JSON either alone or together with the fetched
 * metadata objects.
 */
using Dormetia.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SqlDatabaseConnector;

namespace Dormetia.Core.Services;

public static class SqlServerImportService
{
    /// <summary>
    /// A failed connection test returns an error result without reading metadata; otherwise Objects
    /// holds what GetMetadataAsDictionary returns for the connection name and the string SqlServer.
    /// </summary>
    public static MetadataImportResult Preview(SqlServerImportParams p)
    {
        var connector = new SqlDatabaseConnector.SqlDatabaseConnector
        {
            Server = p.Server,
            Database = p.Database,
            Port = p.Port,
            AuthenticationMethod = p.AuthenticationMethod,
            UseIntegratedSecurity = p.AuthenticationMethod == SqlDatabaseConnectionInfo.AuthenticationMethodType.WindowsAuthentication,
            Username = p.Username,
            Password = p.Password,
            Encrypt = p.Encrypt,
            TrustServerCertificate = p.TrustServerCertificate
        };

        var testResult = string.Empty;
        // TestConnection fills testResult by ref, and an empty or whitespace message is replaced
        // with a fixed fallback text.
        if (!connector.TestConnection(ref testResult))
        {
            return new MetadataImportResult
            {
                Success = false,
                Error = string.IsNullOrWhiteSpace(testResult) ? "Verbindung fehlgeschlagen." : testResult
            };
        }

        var metadata = connector.GetMetadataAsDictionary(p.ConnectionName, "SqlServer");
        return new MetadataImportResult
        {
            Success = true,
            Objects = metadata
        };
    }

    /// <summary>
    /// The collision check runs before any connection attempt, so a clash returns without
    /// contacting the server, and a failed preview returns its error before anything is written.
    /// </summary>
    public static async Task<MetadataSaveResult> SaveAndMerge(SqlServerImportParams p, string sourcesFolderPath, string mainSolutionPath, DnAMLRepositoryDataService repo, bool fetchAndMergeMetadata = true)
    {
        var neededFileName = p.ConnectionName + ".consql";
        var collision = ConnectionPersistenceHelper.CheckSourceCollision(sourcesFolderPath, neededFileName, p.ExistingConnectionFilePath, repo, p.ConfirmSourceCollision);
        if (collision != null) return collision;

        MetadataImportResult? preview = null;
        // When fetchAndMergeMetadata is false, no connection is made, so the settings are saved
        // without a connection test.
        if (fetchAndMergeMetadata)
        {
            preview = Preview(p);
            if (!preview.Success) return new MetadataSaveResult { Success = false, Error = preview.Error };
        }

        var credential = new SqlDatabaseConnectionInfo
        {
            Server = p.Server,
            Database = p.Database,
            Port = p.Port,
            UseIntegratedSecurity = p.AuthenticationMethod == SqlDatabaseConnectionInfo.AuthenticationMethodType.WindowsAuthentication,
            Username = p.Username,
            Password = ConnectionPersistenceHelper.EncryptIfPresent(p.Password),
            AuthenticationMethod = p.AuthenticationMethod,
            Encrypt = p.Encrypt,
            TrustServerCertificate = p.TrustServerCertificate
        };
        var json = JsonConvert.SerializeObject(credential, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });

        var conFileName = p.ConnectionName + ".consql";
        if (!fetchAndMergeMetadata)
        {
            return ConnectionPersistenceHelper.WriteConnectionFileOnly(sourcesFolderPath, conFileName, json, p.ExistingConnectionFilePath, repo, p.ConfirmSourceCollision);
        }

        // preview is non-null here because the false case returned above and the true case
        // assigned it.
        return await ConnectionPersistenceHelper.PersistAndMergeAsync(sourcesFolderPath, mainSolutionPath, repo, conFileName, json, preview!.Objects, p.ExistingConnectionFilePath, p.ConfirmSourceCollision);
    }
}
