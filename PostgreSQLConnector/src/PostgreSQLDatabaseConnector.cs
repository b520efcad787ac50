/*
 * Reads the column metadata of a PostgreSQL database from its information_schema and passes the
 * query and a new connection to ConnectorMetadata, which builds the dictionary for the named
 * connection. The settings are plain properties, and ConnectionString is rebuilt from them on
 * every access, so a changed setting counts from the next call. TestConnection stores its outcome
 * in IsConnected, while GetMetadataAsDictionary does not read that flag and creates a fresh
 * connection each time.
 */
using Npgsql;
using Utilities;
using Utilities.Logging;

namespace PostgreSQLConnector
{
    /// <summary>
    /// Reads the tables, views and columns of a PostgreSQL database, with primary and unique keys,
    /// from its catalog.
    /// </summary>
    public class PostgreSQLDatabaseConnector
    {
        /// <summary>
        /// Yields one row per column of every table or view outside pg_catalog and
        /// information_schema, ordered by schema, table and ordinal. The lateral CASE sorts each
        /// data_type into a basis category. A type in none of its lists gets basis UNKNOWN and
        /// DataType NVARCHAR. For example, uuid gives UUID with basis GUID, and jsonb gives JSONB
        /// with ALPHANUMERIC. Precision and scale are filled only for numeric columns. IsPK and
        /// IsBK are 1 when the column belongs to a PRIMARY KEY or UNIQUE constraint of its own
        /// table.
        /// </summary>
        public static string DefaultSqlToGetMetadata = @"SELECT
    c.table_catalog AS ""CatalogName"",
    c.table_schema AS ""SchemaName"",
    c.table_name AS ""ObjectName"",
    CASE WHEN t.table_type = 'VIEW' THEN 'View' ELSE 'Table' END AS ""ObjectType"",
    c.column_name AS ""ColumnName"",
    c.ordinal_position AS ""Ordinal"",
    CASE WHEN b.basis = 'UNKNOWN' THEN 'NVARCHAR' ELSE upper(c.data_type) END AS ""DataType"",
    b.basis AS ""BasisDataType"",
    CASE WHEN c.data_type = 'numeric' THEN c.numeric_precision END AS ""NumericPrecision"",
    CASE WHEN c.data_type = 'numeric' THEN c.numeric_scale END AS ""NumericScale"",
    c.character_maximum_length AS ""Length"",
    CASE WHEN c.is_nullable = 'YES' THEN 1 ELSE 0 END AS ""IsNullable"",
    CASE WHEN EXISTS (
        SELECT 1 FROM information_schema.table_constraints tc
        JOIN information_schema.key_column_usage k
            ON k.constraint_schema = tc.constraint_schema AND k.constraint_name = tc.constraint_name
        WHERE tc.constraint_type = 'PRIMARY KEY' AND k.table_schema = c.table_schema
            AND k.table_name = c.table_name AND k.column_name = c.column_name) THEN 1 ELSE 0 END AS ""IsPK"",
    CASE WHEN EXISTS (
        SELECT 1 FROM information_schema.table_constraints tc
        JOIN information_schema.key_column_usage k
            ON k.constraint_schema = tc.constraint_schema AND k.constraint_name = tc.constraint_name
        WHERE tc.constraint_type = 'UNIQUE' AND k.table_schema = c.table_schema
            AND k.table_name = c.table_name AND k.column_name = c.column_name) THEN 1 ELSE 0 END AS ""IsBK""
FROM information_schema.columns c
JOIN information_schema.tables t
    ON t.table_schema = c.table_schema AND t.table_name = c.table_name
CROSS JOIN LATERAL (SELECT CASE
        WHEN c.data_type IN ('character varying', 'character', 'text', 'json', 'jsonb', 'xml') THEN 'ALPHANUMERIC'
        WHEN c.data_type IN ('smallint', 'integer', 'bigint', 'numeric', 'real', 'double precision', 'money') THEN 'NUMERIC'
        WHEN c.data_type IN ('date', 'time without time zone', 'time with time zone', 'timestamp without time zone', 'timestamp with time zone', 'interval') THEN 'TIME'
        WHEN c.data_type = 'boolean' THEN 'BOOLEAN'
        WHEN c.data_type = 'bytea' THEN 'BINARY'
        WHEN c.data_type = 'uuid' THEN 'GUID'
        ELSE 'UNKNOWN'
    END AS basis) b
WHERE c.table_schema NOT IN ('pg_catalog', 'information_schema')
ORDER BY c.table_schema, c.table_name, c.ordinal_position";

        public string Server { get; set; }
        /// <summary>
        /// 5432 is PostgreSQL's standard port.
        /// </summary>
        public int Port { get; set; } = 5432;
        public string Database { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// The query whose rows describe the columns; defaults to <see cref="DefaultSqlToGetMetadata"/>.
        /// </summary>
        public string SqlToGetMetadataAsXmlString { get; set; } = DefaultSqlToGetMetadata;

        /// <summary>
        /// True after a successful connection test with the current settings.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Timeout is the connect timeout in seconds, so an unreachable host fails after about ten
        /// seconds.
        /// </summary>
        private string ConnectionString => new NpgsqlConnectionStringBuilder
        {
            Host = Server,
            Port = Port,
            Database = Database,
            Username = Username,
            Password = Password,
            Timeout = 10
        }.ConnectionString;

        public bool TestConnection(ref string error)
        {
            // Every test overwrites the flag, so a failed retest clears an earlier success.
            IsConnected = ConnectorMetadata.TryOpen(() => new NpgsqlConnection(ConnectionString), "PostgreSQL", ref error);
            return IsConnected;
        }

        public Dictionary<string, string> GetMetadataAsDictionary(string connName, string connType)
        {
            // A blank or whitespace query falls back to the default, so clearing the setting still
            // reads the catalog.
            return ConnectorMetadata.FromQuery(new NpgsqlConnection(ConnectionString), string.IsNullOrWhiteSpace(SqlToGetMetadataAsXmlString) ? DefaultSqlToGetMetadata : SqlToGetMetadataAsXmlString, connName, connType);
        }
    }
}
