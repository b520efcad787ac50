namespace PostgreSQLConnector
{
    /// <summary>
    /// Settings of a PostgreSQL connection as stored in a ".conpostgresql" file.
    /// </summary>
    public class PostgreSQLConnectionInfo
    {
        public string Server { get; set; }
        public int Port { get; set; } = 5432;
        public string Database { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string MetaDataQuery { get; set; }
    }
}
