/*
 * Builds one XML element per database object from per-column rows and returns each one serialized.
 * FromQuery reads every result row into a dictionary of field name to value and passes the list to
 * FromRows. TryOpen only checks that a connection can be opened. FromRows keeps a case-insensitive
 * map from object id to element, so rows of one object add columns to the same element whatever
 * their order. Text, Flag and NonEmpty normalize raw field values and supply defaults for missing
 * ones.
 */
using System.Data.Common;
using Utilities.Logging;
using System.Xml.Linq;

namespace Utilities
{
    /// <summary>
    /// Turns the rows of a connector's metadata query (one row per column, with the fields
    /// SchemaName, ObjectName, ObjectType, ColumnName, Ordinal, DataType, BasisDataType,
    /// NumericPrecision, NumericScale, Length, IsNullable, IsPK, IsBK and optionally CatalogName,
    /// TableName, ViewName) into the unsupervised metadata of each object: key
    /// "Source.&lt;connName&gt;.&lt;schema&gt;.&lt;object&gt;", value the object's &lt;Object&gt; element with
    /// its &lt;Column&gt; elements.
    /// </summary>
    public static class ConnectorMetadata
    {
        public static Dictionary<string, string> FromRows(IEnumerable<IReadOnlyDictionary<string, object>> rows, string connName, string connType)
        {
            // Ids that differ only by case share one element, and that element's attributes come
            // from the first row seen for the object.
            var objects = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                string schema = Text(row, "SchemaName");
                string objectName = Text(row, "ObjectName");
                // A row without an object name adds nothing, not even a column.
                if (string.IsNullOrEmpty(objectName))
                {
                    continue;
                }

                // With connName "Src" and object "T" the id is "Source.Src.T", and with schema
                // "dbo" it is "Source.Src.dbo.T".
                string id = string.IsNullOrEmpty(schema)
                    ? $"Source.{connName}.{objectName}"
                    : $"Source.{connName}.{schema}.{objectName}";
                if (!objects.TryGetValue(id, out var obj))
                {
                    // Only "View" or "VIEW" makes a view, so "view", an empty value or any other
                    // text yields Table. For a table without its own TableName, the qualified
                    // name, e.g. "dbo.T", is used.
                    string objectType = Text(row, "ObjectType") is "View" or "VIEW" ? "View" : "Table";
                    string qualified = string.IsNullOrEmpty(schema) ? objectName : schema + "." + objectName;
                    // Empty names are left out: the merge into DnAML would read an empty option
                    // as a flag and set it to 1.
                    obj = new XElement("Object",
                        new[]
                        {
                            new XAttribute("Id", id),
                            new XAttribute("SourceName", connName ?? ""),
                            new XAttribute("SourceType", connType ?? ""),
                            new XAttribute("CatalogName", Text(row, "CatalogName")),
                            new XAttribute("SchemaName", schema),
                            new XAttribute("ObjectName", objectName),
                            new XAttribute("ObjectType", objectType),
                            new XAttribute("TableName", objectType == "Table" ? NonEmpty(Text(row, "TableName"), qualified) : ""),
                            new XAttribute("ViewName", objectType == "View" ? NonEmpty(Text(row, "ViewName"), qualified) : "")
                        }.Where(a => a.Value.Length > 0));
                    objects[id] = obj;
                }

                // A row with an object but no column name still creates the object, which can then
                // end up with no Column children.
                string columnName = Text(row, "ColumnName");
                if (string.IsNullOrEmpty(columnName))
                {
                    continue;
                }

                // IsPK defaults to "0". A primary-key column always gets IsBK "0" whatever the row
                // says, and IsKey is "1" when either flag is "1".
                string isPk = NonEmpty(Flag(row, "IsPK"), "0");
                string isBk = isPk == "1" ? "0" : NonEmpty(Flag(row, "IsBK"), "0");
                // A missing Ordinal is the count of columns already added plus one, so the third
                // column gets "3". DataType is upper-cased, and IsNullable defaults to "1" when
                // absent.
                obj.Add(new XElement("Column",
                    new XAttribute("Id", id + "." + columnName),
                    new XAttribute("ColumnName", columnName),
                    new XAttribute("Ordinal", NonEmpty(Text(row, "Ordinal"), (obj.Elements("Column").Count() + 1).ToString())),
                    new XAttribute("BasisDataType", NonEmpty(Text(row, "BasisDataType"), "UNKNOWN")),
                    new XAttribute("DataType", Text(row, "DataType").ToUpperInvariant()),
                    new XAttribute("NumericPrecision", NonEmpty(Text(row, "NumericPrecision"), "0")),
                    new XAttribute("NumericScale", NonEmpty(Text(row, "NumericScale"), "0")),
                    new XAttribute("Length", NonEmpty(Text(row, "Length"), "0")),
                    new XAttribute("IsNullable", NonEmpty(Flag(row, "IsNullable"), "1")),
                    new XAttribute("IsPK", isPk),
                    new XAttribute("IsBK", isBk),
                    new XAttribute("IsKey", isPk == "1" || isBk == "1" ? "1" : "0")));
            }

            // Each value is the object's element serialized as XML text.
            return objects.ToDictionary(o => o.Key, o => o.Value.ToString());
        }

        /// <summary>
        /// Opens the connection and closes it again: false, with the message in error and logged
        /// under the source's name, when it fails.
        /// </summary>
        public static bool TryOpen(Func<DbConnection> createConnection, string source, ref string error)
        {
            try
            {
                // Disposing right after Open means a successful test leaves no connection open.
                using var connection = createConnection();
                connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Debug(source + " connection failed: " + ex.Message);
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs the metadata query on the connection and turns all its rows (field name to value)
        /// into the objects' metadata, as FromRows.
        /// </summary>
        public static Dictionary<string, string> FromQuery(DbConnection connection, string sql, string connName, string connType)
        {
            // The passed connection is disposed when this method returns or throws, so callers
            // hand over a new one each time.
            using (connection)
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                using var reader = command.ExecuteReader();
                var rows = new List<IReadOnlyDictionary<string, object>>();
                while (reader.Read())
                {
                    // Field names are case-insensitive, so a result column "schemaname" still
                    // matches "SchemaName".
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Database nulls become null, which Text later turns into "".
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
                return FromRows(rows, connName, connType);
            }
        }

        private static string Text(IReadOnlyDictionary<string, object> row, string field)
        {
            // A missing or null field gives "". Other values are converted with the invariant
            // culture and trimmed, so a decimal 10.5 becomes "10.5" under any locale.
            return row.TryGetValue(field, out var value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Trim() : "";
        }

        private static string Flag(IReadOnlyDictionary<string, object> row, string field)
        {
            string value = Text(row, field);
            // An empty value stays empty so callers can apply their own default. Only these exact
            // spellings mean "1", so "yes", "N" or "2" all give "0".
            return value switch
            {
                "" => "",
                "1" or "Y" or "YES" or "True" or "true" => "1",
                _ => "0"
            };
        }

        /// <summary>
        /// Only null or empty falls back, and whitespace-only input has already been trimmed to
        /// empty by Text.
        /// </summary>
        private static string NonEmpty(string value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;
    }
}
