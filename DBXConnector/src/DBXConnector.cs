/*
 * Lists every column of the tables and views in the configured Unity Catalog catalogs as flat rows
 * of named values, and hands all the rows to ConnectorMetadata.FromRows. The walk goes catalog,
 * then schema, then table, with one GET per schema list and one per table list. Columns and
 * primary-key constraints are read from the table entries themselves. Get is the only network call
 * and throws on any non-success status, while the JSON helpers return empty results for missing
 * properties.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Utilities;
using Utilities.Logging;

namespace DBXConnector
{
    /// <summary>
    /// Reads the tables, views and columns of Unity Catalog catalogs over the Databricks REST API
    /// (api/2.1/unity-catalog), with the personal access token as bearer token.
    /// </summary>
    public class DBXConnector
    {
        /// <summary>
        /// Stored without a trailing slash, so Get joins it to the API path with exactly one slash.
        /// </summary>
        private readonly string _baseUrl;
        private readonly string _pat;
        private readonly List<string> _unityCatalogs;

        public DBXConnector(string baseUrl, string pat, List<string> unityCatalogs)
        {
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
            _pat = pat;
            _unityCatalogs = unityCatalogs ?? [];
        }

        /// <summary>
        /// Lists the catalogs as a probe. On failure it logs, sets error to the exception's message
        /// and returns false; on success error is left as it was.
        /// </summary>
        public bool TestConnection(ref string error)
        {
            try
            {
                Get("catalogs");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Debug("Databricks connection failed: " + ex.Message);
                error = ex.Message;
                return false;
            }
        }

        public Dictionary<string, string> GetMetadataAsDictionary(string connName, string connType)
        {
            var rows = new List<IReadOnlyDictionary<string, object>>();
            foreach (var catalog in _unityCatalogs)
            {
                foreach (var schema in Items(Get("schemas?catalog_name=" + Uri.EscapeDataString(catalog)), "schemas"))
                {
                    var schemaName = schema.GetProperty("name").GetString();
                    var tables = Get($"tables?catalog_name={Uri.EscapeDataString(catalog)}&schema_name={Uri.EscapeDataString(schemaName)}");
                    foreach (var table in Items(tables, "tables"))
                    {
                        var keys = PrimaryKeyColumns(table);
                        // Only VIEW and MATERIALIZED_VIEW count as views; any other or missing
                        // table_type gives Table.
                        var objectType = Text(table, "table_type") is "VIEW" or "MATERIALIZED_VIEW" ? "View" : "Table";
                        foreach (var column in Items(table, "columns"))
                        {
                            // type_text holds the SQL spelling (bigint, decimal(10,2)); type_name the API's enum (LONG).
                            var typeText = Text(column, "type_text");
                            // Keeps the part before the first '(' or '<' and upper-cases it, so
                            // "decimal(10,2)" gives DECIMAL with basis NUMERIC and "array<string>"
                            // gives ARRAY with basis UNKNOWN. Only when type_text is missing or
                            // empty is type_name used, so "LONG" stays LONG.
                            var typeName = (typeText.Length > 0 ? typeText.Split('(', '<')[0] : Text(column, "type_name")).Trim().ToUpperInvariant();
                            var columnName = Text(column, "name");
                            // Ordinal adds one to position, so position 0 becomes 1. A column
                            // without nullable counts as nullable, and IsPK matches the column
                            // name against the key set without regard to case. A missing position,
                            // precision or scale leaves null.
                            rows.Add(new Dictionary<string, object>
                            {
                                ["CatalogName"] = catalog,
                                ["SchemaName"] = schemaName,
                                ["ObjectName"] = Text(table, "name"),
                                ["ObjectType"] = objectType,
                                ["ColumnName"] = columnName,
                                ["Ordinal"] = column.TryGetProperty("position", out var p) ? p.GetInt32() + 1 : null,
                                ["DataType"] = typeName,
                                ["BasisDataType"] = BasisDataType(typeName),
                                ["NumericPrecision"] = column.TryGetProperty("type_precision", out var pr) ? pr.GetInt32() : null,
                                ["NumericScale"] = column.TryGetProperty("type_scale", out var sc) ? sc.GetInt32() : null,
                                ["IsNullable"] = !column.TryGetProperty("nullable", out var n) || n.GetBoolean() ? 1 : 0,
                                ["IsPK"] = keys.Contains(columnName) ? 1 : 0
                            });
                        }
                    }
                }
            }
            return ConnectorMetadata.FromRows(rows, connName, connType);
        }

        /// <summary>
        /// Each call opens its own client with a 30-second timeout and blocks until the whole body
        /// is read. The exception text carries the status code, the reason and the body.
        /// </summary>
        private JsonElement Get(string path)
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/api/2.1/unity-catalog/{path}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _pat);
            using var response = client.Send(request);
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Databricks API {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
            }
            return JsonDocument.Parse(body).RootElement;
        }

        /// <summary>
        /// Missing or non-array properties yield nothing, so a table without columns adds no rows.
        /// </summary>
        private static IEnumerable<JsonElement> Items(JsonElement element, string name) =>
            element.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array ? items.EnumerateArray() : [];

        private static string Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : "";

        /// <summary>
        /// Gathers the child_columns of every constraint that has a primary_key_constraint. A table
        /// with no such constraint gets an empty set, so every one of its columns has IsPK 0.
        /// </summary>
        private static HashSet<string> PrimaryKeyColumns(JsonElement table) =>
            Items(table, "table_constraints")
                .Where(c => c.TryGetProperty("primary_key_constraint", out _))
                .SelectMany(c => Items(c.GetProperty("primary_key_constraint"), "child_columns"))
                .Select(c => c.GetString())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps the upper-cased type names built in GetMetadataAsDictionary to a coarse class;
        /// anything not listed, including composite types, is UNKNOWN.
        /// </summary>
        private static string BasisDataType(string typeName) => typeName switch
        {
            "STRING" or "CHAR" or "VARCHAR" => "ALPHANUMERIC",
            "TINYINT" or "SMALLINT" or "INT" or "BIGINT" or "FLOAT" or "DOUBLE" or "DECIMAL" => "NUMERIC",
            "DATE" or "TIMESTAMP" or "TIMESTAMP_NTZ" or "INTERVAL" => "TIME",
            "BOOLEAN" => "BOOLEAN",
            "BINARY" => "BINARY",
            _ => "UNKNOWN"
        };
    }
}
