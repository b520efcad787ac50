/*
 * Builds a SQL Server connection string from the settings properties, then either test-opens a
 * connection or passes a new SqlConnection and a catalog query to ConnectorMetadata.FromQuery,
 * together with the connection name and type. The connection string is rebuilt on every call, so
 * settings changed after a test take effect on the next call. IsConnected keeps its old value
 * until TestConnection runs again. The default query gives one row per column of every user table
 * and view, ordered by schema, object and column position.
 */
using Microsoft.Data.SqlClient;
using Utilities;
using Utilities.Logging;

namespace SqlDatabaseConnector
{
    /// <summary>
    /// Reads the tables, views and columns of a SQL Server database, with primary and unique keys,
    /// from its catalog.
    /// </summary>
    public class SqlDatabaseConnector
    {
        /// <summary>
        /// Only user tables ('U') and views ('V') are read; objects shipped with SQL Server are
        /// left out. Precision and scale are reported only for decimal and numeric columns, and are
        /// 0 otherwise. Length is '0' for types other than the character and binary ones, and 'MAX'
        /// when max_length is -1. It is halved for nchar, nvarchar and sysname because max_length
        /// counts bytes and these store two bytes a character: an nvarchar(50) column has
        /// max_length 100 and gives '50'. IsPK and IsBK are 1 when the column belongs to the
        /// primary key or to any unique constraint.
        /// </summary>
        public static string DefaultSqlToGetMetadata = @"SELECT
    DB_NAME() AS CatalogName,
    s.name AS SchemaName,
    o.name AS ObjectName,
    CASE WHEN o.type = 'V' THEN 'View' ELSE 'Table' END AS ObjectType,
    c.name AS ColumnName,
    c.column_id AS Ordinal,
    UPPER(t.name) AS DataType,
    CASE
        WHEN t.name IN ('char', 'varchar', 'nchar', 'nvarchar', 'sysname', 'text', 'ntext', 'xml') THEN 'ALPHANUMERIC'
        WHEN t.name IN ('tinyint', 'smallint', 'int', 'bigint', 'decimal', 'numeric', 'float', 'real', 'money', 'smallmoney') THEN 'NUMERIC'
        WHEN t.name IN ('date', 'time', 'datetime', 'datetime2', 'smalldatetime', 'datetimeoffset') THEN 'TIME'
        WHEN t.name = 'bit' THEN 'BOOLEAN'
        WHEN t.name IN ('binary', 'varbinary', 'image') THEN 'BINARY'
        WHEN t.name = 'uniqueidentifier' THEN 'GUID'
        ELSE 'UNKNOWN'
    END AS BasisDataType,
    CASE WHEN t.name IN ('decimal', 'numeric') THEN c.precision ELSE 0 END AS NumericPrecision,
    CASE WHEN t.name IN ('decimal', 'numeric') THEN c.scale ELSE 0 END AS NumericScale,
    CASE
        WHEN t.name NOT IN ('char', 'varchar', 'nchar', 'nvarchar', 'sysname', 'binary', 'varbinary') THEN '0'
        WHEN c.max_length = -1 THEN 'MAX'
        WHEN t.name IN ('nchar', 'nvarchar', 'sysname') THEN CAST(c.max_length / 2 AS varchar(10))
        ELSE CAST(c.max_length AS varchar(10))
    END AS Length,
    CAST(c.is_nullable AS int) AS IsNullable,
    CASE WHEN EXISTS (SELECT 1 FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
        WHERE i.object_id = o.object_id AND i.is_primary_key = 1 AND ic.column_id = c.column_id) THEN 1 ELSE 0 END AS IsPK,
    CASE WHEN EXISTS (SELECT 1 FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
        WHERE i.object_id = o.object_id AND i.is_unique_constraint = 1 AND ic.column_id = c.column_id) THEN 1 ELSE 0 END AS IsBK
FROM sys.objects o
JOIN sys.schemas s ON s.schema_id = o.schema_id
JOIN sys.columns c ON c.object_id = o.object_id
JOIN sys.types t ON t.user_type_id = c.user_type_id
WHERE o.type IN ('U', 'V') AND o.is_ms_shipped = 0
ORDER BY s.name, o.name, c.column_id";

        public string Server { get; set; }
        public string Database { get; set; }
        /// <summary>
        /// Written after a comma in DataSource, which is the SQL Server form for an explicit port;
        /// 1433 is SQL Server's default port.
        /// </summary>
        public int Port { get; set; } = 1433;
        public SqlDatabaseConnectionInfo.AuthenticationMethodType AuthenticationMethod { get; set; }
        /// <summary>
        /// When true, Windows integrated security is used whatever AuthenticationMethod says, and
        /// Username and Password are not written.
        /// </summary>
        public bool UseIntegratedSecurity { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool Encrypt { get; set; } = true;
        public bool TrustServerCertificate { get; set; }

        /// <summary>
        /// The query whose rows describe the columns; defaults to <see cref="DefaultSqlToGetMetadata"/>.
        /// </summary>
        public string SqlToGetMetadataAsXmlString { get; set; } = DefaultSqlToGetMetadata;

        /// <summary>
        /// True after a successful connection test with the current settings.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Built anew on every read from the current property values, with a fixed 10 second
        /// connect timeout.
        /// </summary>
        private string ConnectionString
        {
            get
            {
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = $"{Server},{Port}",
                    InitialCatalog = Database,
                    Encrypt = Encrypt,
                    TrustServerCertificate = TrustServerCertificate,
                    ConnectTimeout = 10
                };
                if (UseIntegratedSecurity || AuthenticationMethod == SqlDatabaseConnectionInfo.AuthenticationMethodType.WindowsAuthentication)
                {
                    builder.IntegratedSecurity = true;
                }
                else
                {
                    // For any other method the Authentication keyword stays unset, so UserID and
                    // Password act as a SQL Server login.
                    if (AuthenticationMethod == SqlDatabaseConnectionInfo.AuthenticationMethodType.ActiveDirectoryPassword)
                        builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
                    else if (AuthenticationMethod == SqlDatabaseConnectionInfo.AuthenticationMethodType.ActiveDirectoryIntegrated)
                        builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                    // Null or empty values are skipped rather than written as empty keys, so the
                    // builder's defaults stay in place.
                    if (!string.IsNullOrEmpty(Username)) builder.UserID = Username;
                    if (!string.IsNullOrEmpty(Password)) builder.Password = Password;
                }
                return builder.ConnectionString;
            }
        }

        /// <summary>
        /// Records the outcome in IsConnected as well as returning it; error goes by ref to
        /// TryOpen, which may set it.
        /// </summary>
        public bool TestConnection(ref string error)
        {
            // The connection is given as a factory, so it is created only when TryOpen invokes it.
            IsConnected = ConnectorMetadata.TryOpen(() => new SqlConnection(ConnectionString), "SQL Server", ref error);
            return IsConnected;
        }

        public Dictionary<string, string> GetMetadataAsDictionary(string connName, string connType)
        {
            // A null, empty or whitespace-only custom query falls back to the default, so clearing
            // SqlToGetMetadataAsXmlString never sends an empty query.
            return ConnectorMetadata.FromQuery(new SqlConnection(ConnectionString), string.IsNullOrWhiteSpace(SqlToGetMetadataAsXmlString) ? DefaultSqlToGetMetadata : SqlToGetMetadataAsXmlString, connName, connType);
        }
    }
}
