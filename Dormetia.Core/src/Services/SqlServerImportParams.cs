namespace Dormetia.Core.Services
{
    /// <summary>
    /// Import parameters for a SQL Server / SSMS connection scan.
    /// </summary>
    public sealed class SqlServerImportParams
    {
        public string Server { get; init; } = string.Empty;
        public string Database { get; init; } = string.Empty;
        /// <summary>
        /// The default SQL Server port.
        /// </summary>
        public int Port { get; init; } = 1433;
        /// <summary>
        /// Encrypt defaults to true, so callers must opt out explicitly.
        /// </summary>
        public bool Encrypt { get; init; } = true;

        /// <summary>Authentication method.</summary>
        public SqlDatabaseConnector.SqlDatabaseConnectionInfo.AuthenticationMethodType AuthenticationMethod { get; init; }

        public string Username { get; init; }
        public string Password { get; init; }
        public bool TrustServerCertificate { get; init; }
        public string ConnectionName { get; init; } = string.Empty;

        /// <summary>Path of the file being edited – skipped during source-name collision check.</summary>
        public string? ExistingConnectionFilePath { get; init; }
        /// <summary>Caller sets <c>true</c> after the user confirms overwriting an existing source file.</summary>
        public bool ConfirmSourceCollision { get; init; }
    }
}
