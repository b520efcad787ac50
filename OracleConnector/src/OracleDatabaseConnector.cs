using System.Xml.Linq;
using Oracle.ManagedDataAccess.Client;
using Utilities;
using Utilities.Logging;

namespace OracleConnector
{
    /// <summary>
    /// Reads the tables, views and columns of an Oracle database with the connection's metadata
    /// query, or splits a metadata file holding the rows of that query into the same dictionary.
    /// </summary>
    public class OracleDatabaseConnector
    {
        private readonly OracleDatabaseConnectionInfo _info;

        public OracleDatabaseConnector(OracleDatabaseConnectionInfo info)
        {
            _info = info;
        }

        private string ConnectionString => new OracleConnectionStringBuilder
        {
            UserID = _info.Username,
            Password = _info.Password,
            DataSource = _info.UseTnsDescriptor ? _info.TnsDescriptor : $"//{_info.Server}:{_info.Port}/{_info.Database}",
            ConnectionTimeout = 10
        }.ConnectionString;

        public bool TestConnection(ref string error) =>
            ConnectorMetadata.TryOpen(() => new OracleConnection(ConnectionString), "Oracle", ref error);

        public Dictionary<string, string> GetMetadataAsDictionary(string connName, string connType)
        {
            var query = string.IsNullOrWhiteSpace(_info.MetaDataQuery) ? OracleDatabaseConnectionInfo.DefaultSqlToGetMetadata : _info.MetaDataQuery;
            return ConnectorMetadata.FromQuery(new OracleConnection(ConnectionString), query, connName, connType);
        }

        /// <summary>
        /// Reads the rows of the metadata query from an XML file instead of a database: every
        /// element with an ObjectName child (ROWSET/ROW exports) is one row, its child elements
        /// the fields.
        /// </summary>
        public Dictionary<string, string> GetMetadataAsDictionary(string connName, string connType, string xmlFilePath)
        {
            var doc = XDocument.Load(xmlFilePath);
            var rows = doc.Descendants()
                .Where(e => e.Element("ObjectName") != null)
                .Select(e => (IReadOnlyDictionary<string, object>)e.Elements().Where(c => !c.HasElements)
                    .GroupBy(c => c.Name.LocalName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => (object)g.First().Value, StringComparer.OrdinalIgnoreCase));
            return ConnectorMetadata.FromRows(rows, connName, connType);
        }
    }
}
