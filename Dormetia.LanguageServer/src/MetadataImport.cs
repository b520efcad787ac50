namespace Dormetia.LanguageServer;

/// <summary>Parameters of a SQL Server import — the SQL Server connection to import metadata from.</summary>
public sealed record SqlServerImportRequest(
    string Server, string Database, int Port, string AuthenticationMethod,
    string Username, string Password, bool Encrypt, bool TrustServerCertificate,
    string ConnectionName, string? ExistingConnectionFilePath = null, bool ConfirmSourceCollision = false);

/// <summary>Parameters of a PostgreSQL import — the PostgreSQL connection to import metadata from.</summary>
public sealed record PostgreSqlImportRequest(
    string Server, string Database, int Port, string Username, string Password,
    string ConnectionName, string? ExistingConnectionFilePath = null, bool ConfirmSourceCollision = false);
