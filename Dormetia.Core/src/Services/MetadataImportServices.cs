using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MetadataCompiler.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using OracleConnector;
using PostgreSQLConnector;

namespace Dormetia.Core.Services
{
    /// <summary>Result of fetching/assembling a reverse-engineered metadata model from a connection (not merged into the repository yet).</summary>
    public sealed class MetadataImportResult
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        public IReadOnlyDictionary<string, string> Objects { get; init; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Result of persisting a connection and merging its reverse-engineered metadata into the
    /// repository. When <see cref="NeedsConfirmation"/> is <c>true</c> the caller must set
    /// <c>ConfirmSourceCollision = true</c> in the connection params and call
    /// <c>SaveAndMerge</c> again.
    /// </summary>
    public sealed class MetadataSaveResult
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        public int ObjectCount { get; init; }
        public string? ConnectionFilePath { get; init; }
        public string? CompilationErrorFilePath { get; init; }
        /// <summary>Source file found with the same name – caller must confirm before overwriting.</summary>
        public bool NeedsConfirmation { get; init; }
    }

    /// <summary>
    /// Result of re-synchronizing the local metadata repository against the full merged
    /// in-memory state.
    /// </summary>
    public sealed class MetadataSynchronizeResult
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        public string? CompilationErrorFilePath { get; init; }
    }

    /// <summary>
    /// Service handling simple metadata synchronization operations.
    /// Wraps core logic for UI-layer abstraction.
    /// </summary>
    public static class MetadataSynchronizeService
    {
        /// <summary>
        /// Re-synchronizes the solution metadata by collecting the unsupervised metadata
        /// of the solution and merging it into the repository.
        /// Returns Success=false when no metadata is found or compilation fails.
        /// </summary>
        public static async Task<MetadataSynchronizeResult> Synchronize(
            string mainSolutionPath,
            string targetPath,
            bool syncSingleFile,
            DnAMLRepositoryDataService repo)
        {
            // Build partial XML from the solution's unsupervised metadata,
            // then merge it into the repo.
            var xml = UnsupervisedMetadataFileService.GetSolutionUnsupervisedMetadataAsXmlString(mainSolutionPath, targetPath);
            // Sync proceeds only when the root element has at least one child element; an empty
            // root counts as no metadata.
            bool hasNodes = false;
            // A parse failure is swallowed on purpose, so malformed or empty output becomes the
            // "nothing found" result rather than an exception.
            try { hasNodes = System.Xml.Linq.XDocument.Parse(xml).Root?.HasElements == true; }
            catch { /* empty or invalid XML – treat as no nodes */ }

            if (!hasNodes)
            {
                return new MetadataSynchronizeResult
                {
                    Success = false,
                    Error = "Keine lokalen Metadaten gefunden, die synchronisiert werden könnten."
                };
            }

            try
            {
                // Only compilation exceptions are turned into a result; any other exception
                // propagates to the caller.
                repo.MergeRepoFromPartialUnsupervisedMetadata(xml, syncSingleFile);
                return new MetadataSynchronizeResult { Success = true };
            }
            catch (DnamlCompilationException dnaex)
            {
                // The error file is written through the repository, and its path (Item2) is
                // returned so the UI can open it.
                var errFile = await repo.WriteDnAMLCompilationErrorFile(dnaex);
                return new MetadataSynchronizeResult
                {
                    Success = false,
                    Error = dnaex.Message,
                    CompilationErrorFilePath = errFile.Item2
                };
            }
        }
    }

    /// <summary>
    /// Import parameters for an Oracle reverse-engineering connection.
    /// Credentials are passed in plain text; they are encrypted before the
    /// <c>.conora</c> file is persisted.
    /// </summary>
    public sealed class OracleImportParams
    {
        public string Server { get; init; } = string.Empty;
        public string Database { get; init; } = string.Empty;
        /// <summary>
        /// The default Oracle listener port.
        /// </summary>
        public int Port { get; init; } = 1521;
        public string Username { get; init; }
        public string Password { get; init; }
        public string ConnectionName { get; init; } = string.Empty;
        public string TnsDescriptor { get; init; }
        public string MetaDataQuery { get; init; }

        /// <summary>Path of the file being edited – skipped during source-name collision check.</summary>
        public string? ExistingConnectionFilePath { get; init; }
        /// <summary>Caller sets <c>true</c> after the user confirms overwriting an existing source file.</summary>
        public bool ConfirmSourceCollision { get; init; }
    }

    /// <summary>
    /// Import parameters for a PostgreSQL reverse-engineering connection.
    /// </summary>
    public sealed class PostgreSqlImportParams
    {
        public string Server { get; init; } = string.Empty;
        public string Database { get; init; } = string.Empty;
        /// <summary>
        /// The default PostgreSQL port.
        /// </summary>
        public int Port { get; init; } = 5432;
        public string Username { get; init; }
        public string Password { get; init; }
        public string ConnectionName { get; init; } = string.Empty;

        /// <summary>Path of the file being edited – skipped during source-name collision check.</summary>
        public string? ExistingConnectionFilePath { get; init; }
        /// <summary>Caller sets <c>true</c> after the user confirms overwriting an existing source file.</summary>
        public bool ConfirmSourceCollision { get; init; }
    }

    /// <summary>
    /// UI-agnostic service that drives the full reverse-engineering pipeline for the Oracle
    /// database connector: preview (just project metadata from the database) or
    /// build-and-merge (persist a <c>.conora</c> file then merge its objects into
    /// <c>MetaRepo</c> and sync the solution folder tree).
    /// </summary>
    public static class OracleImportService
    {
        public static MetadataImportResult Preview(OracleImportParams p)
        {
            // Preview uses the plain-text password to connect; only the persisted copy is
            // encrypted.
            var info = ToConnectionInfo(p, password: p.Password);
            var connector = new OracleDatabaseConnector(info);
            string error = string.Empty;
            // TestConnection fills error by ref; a blank message falls back to a generic German
            // text.
            if (!connector.TestConnection(ref error))
            {
                return new MetadataImportResult
                {
                    Success = false,
                    Error = string.IsNullOrWhiteSpace(error) ? "Verbindung fehlgeschlagen." : error
                };
            }

            // The connection name and the platform label are passed on to the connector together
            // with each object it returns.
            var objects = connector.GetMetadataAsDictionary(p.ConnectionName, "Oracle");
            return new MetadataImportResult { Success = true, Objects = objects };
        }

        /// <summary>
        /// Persists the connection as a connection file, fetches its metadata,
        /// merges the objects into <c>MetaRepo</c> and synchronizes the solution
        /// folder tree. Use <c>ConfirmSourceCollision = true</c> to force overwrite.
        /// </summary>
        /// <param name="fetchAndMergeMetadata">
        /// When <c>false</c> only the connection file is saved: the database is not
        /// connected and the repository is not updated. The caller can then open the
        /// properties editor so the user can edit the info first.
        /// After editing, call again with <c>fetchAndMergeMetadata = true</c> to merge.
        /// </param>
        public static async Task<MetadataSaveResult> SaveAndMerge(
            OracleImportParams p,
            string sourcesFolderPath,
            string mainSolutionPath,
            DnAMLRepositoryDataService repo,
            bool fetchAndMergeMetadata = true)
        {
            // The collision check runs before any database access, so a needed confirmation is
            // returned without connecting.
            string newFileName = p.ConnectionName + ".conora";
            var collision = ConnectionPersistenceHelper.CheckSourceCollision(
                sourcesFolderPath, newFileName, p.ExistingConnectionFilePath, repo, p.ConfirmSourceCollision);
            // A non-null result ends the call early, either as an error or with NeedsConfirmation
            // set.
            if (collision != null) return collision;

            MetadataImportResult? preview = null;
            if (fetchAndMergeMetadata)
            {
                // Metadata is fetched before anything is written, so a failed connection leaves no
                // connection file behind.
                preview = Preview(p);
                if (!preview.Success)
                {
                    return new MetadataSaveResult { Success = false, Error = preview.Error };
                }
            }

            // The password is encrypted only for the file that is written; the plain value is
            // never serialized here.
            var info = ToConnectionInfo(p, ConnectionPersistenceHelper.EncryptIfPresent(p.Password));
            // Property names are written in camelCase, so readers of .conora files must expect
            // that casing.
            string conoraJson = JsonConvert.SerializeObject(info, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
            // This must match newFileName above, or the collision check would examine a different
            // file than the one written.
            string connectionFileName = p.ConnectionName + ".conora";

            if (!fetchAndMergeMetadata)
            {
                // No preview exists on this path, which is why preview is dereferenced only after
                // this return.
                return ConnectionPersistenceHelper.WriteConnectionFileOnly(
                    sourcesFolderPath, connectionFileName, conoraJson,
                    p.ExistingConnectionFilePath, repo, p.ConfirmSourceCollision);
            }

            // preview is non-null here because fetchAndMergeMetadata is true on this path.
            return await ConnectionPersistenceHelper.PersistAndMergeAsync(
                sourcesFolderPath, mainSolutionPath, repo,
                connectionFileName, conoraJson, preview!.Objects,
                p.ExistingConnectionFilePath, p.ConfirmSourceCollision);
        }

        // ── helpers ──────────────────────────────────────────────

        private static OracleConnector.OracleDatabaseConnectionInfo ToConnectionInfo(OracleImportParams p, string password)
            => new OracleConnector.OracleDatabaseConnectionInfo
            {
                Server = p.Server,
                Database = p.Database,
                Port = p.Port,
                Username = p.Username,
                Password = password,
                TnsDescriptor = p.TnsDescriptor,
                MetaDataQuery = p.MetaDataQuery
            };
    }

    /// <summary>
    /// UI-agnostic service that drives the reverse-engineering pipeline for the PostgreSQL connector.
    /// </summary>
    public static class PostgreSqlImportService
    {
        public static MetadataImportResult Preview(PostgreSqlImportParams p)
        {
            // Unlike Oracle, the connector here takes its settings as properties rather than a
            // connection-info object.
            var connector = new PostgreSQLDatabaseConnector
            {
                Server = p.Server,
                Database = p.Database,
                Port = p.Port,
                Username = p.Username,
                Password = p.Password,
            };

            string error = string.Empty;
            if (!connector.TestConnection(ref error))
            {
                return new MetadataImportResult
                {
                    Success = false,
                    Error = string.IsNullOrWhiteSpace(error) ? "Verbindung fehlgeschlagen." : error
                };
            }

            var objects = connector.GetMetadataAsDictionary(p.ConnectionName, "PostgreSQL");
            return new MetadataImportResult { Success = true, Objects = objects };
        }

        /// <param name="fetchAndMergeMetadata">
        /// When <c>false</c> only the connection file is saved: no database connection and
        /// no repository merge. The caller can then open the properties editor so the user
        /// can inspect/edit the info first.
        /// </param>
        public static async Task<MetadataSaveResult> SaveAndMerge(
            PostgreSqlImportParams p,
            string sourcesFolderPath,
            string mainSolutionPath,
            DnAMLRepositoryDataService repo,
            bool fetchAndMergeMetadata = true)
        {
            // This must match connectionFileName below so the collision check examines the file
            // that will be written.
            string newFileName = p.ConnectionName + ".conpostgresql";
            var collision = ConnectionPersistenceHelper.CheckSourceCollision(
                sourcesFolderPath, newFileName, p.ExistingConnectionFilePath, repo, p.ConfirmSourceCollision);
            if (collision != null) return collision;

            MetadataImportResult? preview = null;
            if (fetchAndMergeMetadata)
            {
                preview = Preview(p);
                if (!preview.Success)
                {
                    return new MetadataSaveResult { Success = false, Error = preview.Error };
                }
            }

            // The persisted info carries only the encrypted password; Preview above used the plain
            // one.
            var info = new PostgreSQLConnector.PostgreSQLConnectionInfo
            {
                Server = p.Server,
                Database = p.Database,
                Port = p.Port,
                Username = p.Username,
                Password = ConnectionPersistenceHelper.EncryptIfPresent(p.Password),
            };
            string conpstJson = JsonConvert.SerializeObject(info, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
            string connectionFileName = p.ConnectionName + ".conpostgresql";

            if (!fetchAndMergeMetadata)
            {
                return ConnectionPersistenceHelper.WriteConnectionFileOnly(
                    sourcesFolderPath, connectionFileName, conpstJson,
                    p.ExistingConnectionFilePath, repo, p.ConfirmSourceCollision);
            }

            return await ConnectionPersistenceHelper.PersistAndMergeAsync(
                sourcesFolderPath, mainSolutionPath, repo,
                connectionFileName, conpstJson, preview!.Objects,
                p.ExistingConnectionFilePath, p.ConfirmSourceCollision);
        }
    }
}
