/*
 * Maps the wizard's JSON-RPC requests onto the connector import services. The six test methods
 * call each service's Preview and return its objects sorted by id. The six save methods call
 * SaveAndMerge with paths taken from the open workspace. Two more methods synchronize metadata or
 * read a stored connection file. Every handler turns a null payload into a failure response
 * instead of throwing, and a ToParams overload converts each request into its service's params
 * type, filling any blank secret from the existing connection file. Save and synchronize requests
 * need both a repository and a solution path, which TryGetRepo checks.
 */
using Dormetia.Core.Services;
using OmniSharp.Extensions.LanguageServer.Server;
using SqlDatabaseConnector;
using SuccessFactorsConnector;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dormetia.LanguageServer;

/// <summary>
/// JSON-RPC handlers for the wizard's data-access panel. Each request runs the full
/// configured connector against its selected source and returns one metadata object per
/// imported source/table as raw XML.
/// </summary>
internal static class ImportHandlers
{
    /// <summary>
    /// The workspace is captured by the save and synchronize closures, and its properties are read
    /// again on each request, not copied at registration.
    /// </summary>
    public static void Register(LanguageServerOptions options, WorkspaceContext workspace)
    {
        // Test handlers call Preview synchronously and wrap the result in a completed task, so the
        // whole connector run finishes before the response is built.
        options
            .OnRequest<SqlServerImportRequest, MetadataImportResponse>("dormetia/testSqlServerConnection",
                (request, _) => Task.FromResult(request is null
                    ? EmptyImportResponse()
                    : ToResponse(SqlServerImportService.Preview(ToParams(request)))))
            .OnRequest<PostgreSqlImportRequest, MetadataImportResponse>("dormetia/testPostgreSqlConnection",
                (request, _) => Task.FromResult(request is null
                    ? EmptyImportResponse()
                    : ToResponse(PostgreSqlImportService.Preview(ToParams(request)))))
            .OnRequest<DatabricksImportRequest, MetadataImportResponse>("dormetia/testDatabricksConnection",
                (request, _) => Task.FromResult(request is null
                    ? EmptyImportResponse()
                    : ToResponse(DatabricksImportService.Preview(ToParams(request)))))
            .OnRequest<SuccessFactorsImportRequest, MetadataImportResponse>("dormetia/testSuccessFactorsConnection",
                (request, _) => Task.FromResult(request is null
                    ? EmptyImportResponse()
                    : ToResponse(SuccessFactorsImportService.Preview(ToParams(request)))))
            .OnRequest<CsvImportRequest, MetadataImportResponse>("dormetia/testCsvConnection",
                (request, _) => Task.FromResult(request is null
                    ? EmptyImportResponse()
                    : ToResponse(CsvImportService.Preview(ToParams(request)))))
            .OnRequest<OracleImportRequest, MetadataImportResponse>("dormetia/testOracleConnection",
                (request, _) => Task.FromResult(request is null
                    ? EmptyImportResponse()
                    : ToResponse(OracleImportService.Preview(ToParams(request)))))
            .OnRequest<SqlServerImportRequest, MetadataSaveResponse>("dormetia/saveSqlServerConnection",
                async (request, _) =>
                {
                    // A missing payload gets the default message; the repository check follows
                    // because SaveAndMerge needs both the repository and the derived paths.
                    if (request is null) return EmptySaveResponse(null);
                    if (!TryGetRepo(workspace, out var repo, out var sourcesFolderPath, out var mainSolutionPath, out var error))
                        return EmptySaveResponse(error);
                    // The sources folder and solution root both come from TryGetRepo, and the
                    // service's result is copied field by field into the response.
                    return ToResponse(await SqlServerImportService.SaveAndMerge(ToParams(request), sourcesFolderPath, mainSolutionPath, repo, true));
                })
            .OnRequest<PostgreSqlImportRequest, MetadataSaveResponse>("dormetia/savePostgreSqlConnection",
                async (request, _) =>
                {
                    // Same flow as the save handler above, with only the request type and service
                    // changed.
                    if (request is null) return EmptySaveResponse(null);
                    if (!TryGetRepo(workspace, out var repo, out var sourcesFolderPath, out var mainSolutionPath, out var error))
                        return EmptySaveResponse(error);
                    return ToResponse(await PostgreSqlImportService.SaveAndMerge(ToParams(request), sourcesFolderPath, mainSolutionPath, repo, true));
                })
            .OnRequest<DatabricksImportRequest, MetadataSaveResponse>("dormetia/saveDatabricksConnection",
                async (request, _) =>
                {
                    if (request is null) return EmptySaveResponse(null);
                    if (!TryGetRepo(workspace, out var repo, out var sourcesFolderPath, out var mainSolutionPath, out var error))
                        return EmptySaveResponse(error);
                    return ToResponse(await DatabricksImportService.SaveAndMerge(ToParams(request), sourcesFolderPath, mainSolutionPath, repo, true));
                })
            .OnRequest<SuccessFactorsImportRequest, MetadataSaveResponse>("dormetia/saveSuccessFactorsConnection",
                async (request, _) =>
                {
                    if (request is null) return EmptySaveResponse(null);
                    if (!TryGetRepo(workspace, out var repo, out var sourcesFolderPath, out var mainSolutionPath, out var error))
                        return EmptySaveResponse(error);
                    return ToResponse(await SuccessFactorsImportService.SaveAndMerge(ToParams(request), sourcesFolderPath, mainSolutionPath, repo, true));
                })
            .OnRequest<CsvImportRequest, MetadataSaveResponse>("dormetia/saveCsvConnection",
                async (request, _) =>
                {
                    if (request is null) return EmptySaveResponse(null);
                    if (!TryGetRepo(workspace, out var repo, out var sourcesFolderPath, out var mainSolutionPath, out var error))
                        return EmptySaveResponse(error);
                    return ToResponse(await CsvImportService.SaveAndMerge(ToParams(request), sourcesFolderPath, mainSolutionPath, repo, true));
                })
            .OnRequest<OracleImportRequest, MetadataSaveResponse>("dormetia/saveOracleConnection",
                async (request, _) =>
                {
                    if (request is null) return EmptySaveResponse(null);
                    if (!TryGetRepo(workspace, out var repo, out var sourcesFolderPath, out var mainSolutionPath, out var error))
                        return EmptySaveResponse(error);
                    return ToResponse(await OracleImportService.SaveAndMerge(ToParams(request), sourcesFolderPath, mainSolutionPath, repo, true));
                })
            .OnRequest<SynchronizeConnectionMetadataRequest, MetadataSynchronizeResponse>("dormetia/synchronizeConnectionMetadata",
                async (request, _) =>
                {
                    // Synchronize has its own response shape, so failures here build it directly
                    // instead of using EmptySaveResponse.
                    if (request is null) return new MetadataSynchronizeResponse(false, "No request payload.", null);
                    // Only the repository and solution path are used; the sources folder path is
                    // discarded.
                    if (!TryGetRepo(workspace, out var repo, out var _, out var mainSolutionPath, out var repoError))
                        return new MetadataSynchronizeResponse(false, repoError, null);
                    var result = await MetadataSynchronizeService.Synchronize(
                        mainSolutionPath, request.TargetPath, request.SyncSingleFile, repo);
                    // Success, error and the compilation error path are passed through unchanged
                    // from the service result.
                    return new MetadataSynchronizeResponse(result.Success, result.Error, result.CompilationErrorFilePath);
                })
            .OnRequest<ReadConnectionFileRequest, ReadConnectionFileResponse>("dormetia/readConnectionFile",
                (request, _) =>
                {
                    // Unlike the save handlers, this one never checks for an open solution and
                    // works only from the file path in the request.
                    if (request is null)
                        return Task.FromResult(new ReadConnectionFileResponse(false, "No request payload.", null));

                    // The secret list depends on the file's extension and names the fields the
                    // reader is told to leave out of FieldsJson.
                    var secretFields = GetSecretFieldNames(request.FilePath);
                    var result = ConnectionFileReader.ReadNonSecretFields(request.FilePath, secretFields);
                    return Task.FromResult(new ReadConnectionFileResponse(result.Success, result.Error, result.FieldsJson));
                });
    }

    /// <summary>
    /// Example: "C:\x\Main.ConSF" gives ".ConSF", which is trimmed and lowered to "consf" and
    /// yields apiKey and password. A file with no extension or an unknown one yields an empty list,
    /// so no field is excluded.
    /// </summary>
    private static string[] GetSecretFieldNames(string filePath)
    {
        var extension = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        // Matching uses the lowered extension, so every casing of a suffix selects the same list.
        return extension switch
        {
            "consql" => ["password"],
            "conpostgresql" => ["password"],
            "condbx" => ["personalAccessToken"],
            "consf" => ["apiKey", "password"],
            "conora" => ["password"],
            _ => []
        };
    }

    /// <summary>
    /// All out values are assigned on every path, but after a false return only the error message
    /// is meaningful.
    /// </summary>
    private static bool TryGetRepo(
        WorkspaceContext workspace,
        out DnAMLRepositoryDataService repo,
        out string sourcesFolderPath,
        out string mainSolutionPath,
        out string error)
    {
        repo = workspace.Repository;
        sourcesFolderPath = string.Empty;
        mainSolutionPath = string.Empty;
        error = null;

        // A missing repository or an empty solution path fails the whole save or synchronize
        // request before any service is called.
        if (workspace.Repository is null || string.IsNullOrEmpty(workspace.SolutionPath))
        {
            error = "No solution is open (DORMETIA_SOLUTION_PATH not set).";
            return false;
        }

        mainSolutionPath = workspace.SolutionPath;
        // Example: a solution path of "D:\Sol" gives a sources folder of "D:\Sol\Sources".
        sourcesFolderPath = Path.Combine(workspace.SolutionPath, "Sources");
        return true;
    }

    /// <summary>
    /// Returns an empty object array instead of null, so a failed test response still carries a
    /// list.
    /// </summary>
    private static MetadataImportResponse EmptyImportResponse()
        => new(false, "No request payload.", []);

    /// <summary>
    /// A null error means the payload itself was missing. The count is zero, both paths are null
    /// and NeedsConfirmation is false.
    /// </summary>
    private static MetadataSaveResponse EmptySaveResponse(string? error)
        => new(false, error ?? "No request payload.", 0, null, null, false);

    /// <summary>
    /// Each key/value pair of the result becomes one DTO, with the key as Id and the XML as the
    /// value. Example: keys "b", "A", "c" come back as "A", "b", "c".
    /// </summary>
    private static MetadataImportResponse ToResponse(MetadataImportResult result)
    {
        // Sorted by id (case-insensitive) so the returned order is deterministic.
        var objects = result.Objects
            .Select(kv => new MetadataImportObjectDto(kv.Key, kv.Value))
            .OrderBy(o => o.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new MetadataImportResponse(result.Success, result.Error, objects);
    }

    /// <summary>
    /// Copies every field of the save result unchanged, NeedsConfirmation included.
    /// </summary>
    private static MetadataSaveResponse ToResponse(MetadataSaveResult result)
        => new(result.Success, result.Error, result.ObjectCount, result.ConnectionFilePath, result.CompilationErrorFilePath, result.NeedsConfirmation);

    /// <summary>
    /// A blank secret paired with an existing connection file means the stored value is decrypted
    /// from that file. Example: Password "" with ExistingConnectionFilePath set returns the stored
    /// password, while Password "" with no file returns "" unchanged. A non-empty value always
    /// takes priority over the file.
    /// </summary>
    private static string? ResolveSecret(string? provided, string? existingConnectionFilePath, string fieldName)
    {
        if (string.IsNullOrEmpty(provided) && !string.IsNullOrEmpty(existingConnectionFilePath))
            return ConnectionFileReader.DecryptField(existingConnectionFilePath, fieldName);

        return provided;
    }

    /// <summary>
    /// Every ToParams overload copies fields one to one; only secrets go through ResolveSecret, and
    /// only authentication methods go through the enum parsers.
    /// </summary>
    private static SqlServerImportParams ToParams(SqlServerImportRequest r) => new()
    {
        Server = r.Server,
        Database = r.Database,
        Port = r.Port,
        AuthenticationMethod = ParseSqlServerAuthMethod(r.AuthenticationMethod),
        Username = r.Username,
        Password = ResolveSecret(r.Password, r.ExistingConnectionFilePath, "password"),
        Encrypt = r.Encrypt,
        TrustServerCertificate = r.TrustServerCertificate,
        ConnectionName = r.ConnectionName,
        ExistingConnectionFilePath = r.ExistingConnectionFilePath,
        ConfirmSourceCollision = r.ConfirmSourceCollision
    };

    private static PostgreSqlImportParams ToParams(PostgreSqlImportRequest r) => new()
    {
        Server = r.Server,
        Database = r.Database,
        Port = r.Port,
        Username = r.Username,
        Password = ResolveSecret(r.Password, r.ExistingConnectionFilePath, "password"),
        ConnectionName = r.ConnectionName,
        ExistingConnectionFilePath = r.ExistingConnectionFilePath,
        ConfirmSourceCollision = r.ConfirmSourceCollision
    };

    /// <summary>
    /// A null token from ResolveSecret becomes an empty string, so PersonalAccessToken is never
    /// null here, unlike the password fields of the other params.
    /// </summary>
    private static DatabricksImportParams ToParams(DatabricksImportRequest r) => new()
    {
        BaseUrl = r.BaseUrl,
        PersonalAccessToken = ResolveSecret(r.PersonalAccessToken, r.ExistingConnectionFilePath, "personalAccessToken") ?? string.Empty,
        UnityCatalogs = r.UnityCatalogs,
        ConnectionName = r.ConnectionName,
        ExistingConnectionFilePath = r.ExistingConnectionFilePath,
        ConfirmSourceCollision = r.ConfirmSourceCollision
    };

    /// <summary>
    /// apiKey and password are resolved independently, so either one can be kept from the stored
    /// file while the other is supplied.
    /// </summary>
    private static SuccessFactorsImportParams ToParams(SuccessFactorsImportRequest r) => new()
    {
        BaseUrl = r.BaseUrl,
        AuthenticationMethod = ParseSuccessFactorsAuthMethod(r.AuthenticationMethod),
        ApiKey = ResolveSecret(r.ApiKey, r.ExistingConnectionFilePath, "apiKey"),
        Username = r.Username,
        Password = ResolveSecret(r.Password, r.ExistingConnectionFilePath, "password"),
        EntityFilter = r.EntityFilter,
        ConnectionName = r.ConnectionName,
        ExistingConnectionFilePath = r.ExistingConnectionFilePath,
        ConfirmSourceCollision = r.ConfirmSourceCollision
    };

    /// <summary>
    /// Has no secret field, so nothing is read from an existing connection file.
    /// </summary>
    private static CsvImportParams ToParams(CsvImportRequest r) => new()
    {
        FilePath = r.FilePath,
        Recursive = r.Recursive,
        FilterExpression = r.FilterExpression,
        ColumnDelimiter = r.ColumnDelimiter,
        TextQualifier = r.TextQualifier,
        ArrangedFolders = r.ArrangedFolders,
        IdentifyDataType = r.IdentifyDataType,
        ConnectionName = r.ConnectionName,
        ExistingConnectionFilePath = r.ExistingConnectionFilePath,
        ConfirmSourceCollision = r.ConfirmSourceCollision
    };
    
    /// <summary>
    /// Only the password is resolved; TnsDescriptor and MetaDataQuery are passed through unchanged.
    /// </summary>
    private static OracleImportParams ToParams(OracleImportRequest r) => new()
    {
        Server = r.Server,
        Database = r.Database,
        Port = r.Port,
        Username = r.Username,
        Password = ResolveSecret(r.Password, r.ExistingConnectionFilePath, "password"),
        TnsDescriptor = r.TnsDescriptor,
        MetaDataQuery = r.MetaDataQuery,
        ConnectionName = r.ConnectionName,
        ExistingConnectionFilePath = r.ExistingConnectionFilePath,
        ConfirmSourceCollision = r.ConfirmSourceCollision
    };

    /// <summary>
    /// Parsing is case-sensitive and also accepts numeric strings. An unknown, empty or null value
    /// falls back to the enum's zero value instead of failing the request.
    /// </summary>
    private static SqlDatabaseConnector.SqlDatabaseConnectionInfo.AuthenticationMethodType ParseSqlServerAuthMethod(string value) =>
        Enum.TryParse<SqlDatabaseConnector.SqlDatabaseConnectionInfo.AuthenticationMethodType>(value, out var parsed)
            ? parsed
            : default;

    /// <summary>
    /// Uses the same fallback as the parser above, applied to the other authentication enum.
    /// </summary>
    private static SuccessFactorsConnector.SuccessFactorsConnectionInfo.AuthenticationMethodType ParseSuccessFactorsAuthMethod(string value) =>
        Enum.TryParse<SuccessFactorsConnector.SuccessFactorsConnectionInfo.AuthenticationMethodType>(value, out var parsed)
            ? parsed
            : default;
}
