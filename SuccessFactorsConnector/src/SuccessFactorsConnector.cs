/*
 * Downloads the OData $metadata document over HTTP and turns the properties of each entity set
 * into column rows for ConnectorMetadata.FromRows. GetMetadataDocument makes the request for both
 * the connection test and the metadata read. A test therefore succeeds only when the document
 * downloads with a success status and parses as XML. Entity sets are joined to entity types by
 * namespace-qualified name and filtered by the wildcard patterns in EntityFilter. Each property
 * then becomes one row, with its Edm type mapped to a SQL-style type name and a basis type.
 * Elements are matched by local name only, so their XML namespace is not checked.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Utilities;
using Utilities.Logging;

namespace SuccessFactorsConnector
{
    /// <summary>
    /// Reads the entity sets and their properties from the OData service's $metadata (EDMX) at
    /// BaseUrl, with an API key or basic authentication.
    /// </summary>
    public class SuccessFactorsConnector
    {
        /// <summary>
        /// Read on every call, so changes to the settings object take effect on the next request.
        /// </summary>
        private readonly SuccessFactorsConnectionInfo _info;

        public SuccessFactorsConnector(SuccessFactorsConnectionInfo info)
        {
            _info = info;
        }

        /// <summary>
        /// Any exception is caught, logged at debug level and its message put into error; this
        /// covers non-success status codes, timeouts and bodies that are not XML.
        /// </summary>
        public bool TestConnection(ref string error)
        {
            try
            {
                GetMetadataDocument();
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Debug("SuccessFactors connection failed: " + ex.Message);
                error = ex.Message;
                return false;
            }
        }

        public Dictionary<string, string> GetMetadataAsDictionary(string connName, string connType)
        {
            var edmx = GetMetadataDocument();
            // Keys take the form used by EntitySet's EntityType attribute: Namespace "NS" and Name
            // "User" give "NS.User". ToDictionary throws when two entity types share a qualified
            // name, which fails the whole read.
            var entityTypes = edmx.Descendants().Where(e => e.Name.LocalName == "EntityType")
                .ToDictionary(e => QualifiedName(e), e => e);
            // Each filter becomes an anchored, case-insensitive regex in which '*' turns into '.*'
            // and everything else is literal. For example, "Per*" matches "PerPerson" and
            // "perEmail" but not "EmpPerson". A null or empty EntityFilter gives no filters, so
            // every set passes.
            var filters = (_info.EntityFilter ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(f => new Regex("^" + Regex.Escape(f).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase)).ToList();

            var rows = new List<IReadOnlyDictionary<string, object>>();
            foreach (var set in edmx.Descendants().Where(e => e.Name.LocalName == "EntitySet"))
            {
                var setName = (string)set.Attribute("Name");
                if (filters.Count > 0 && !filters.Any(f => f.IsMatch(setName)))
                    continue;
                // A set whose EntityType attribute is missing, or names no type in the document,
                // is skipped without error.
                if (!entityTypes.TryGetValue((string)set.Attribute("EntityType") ?? "", out var entityType))
                    continue;
                // The Name attributes of Key's child elements; when the type has no Key, the set
                // is empty and every IsPK is 0.
                var keys = entityType.Elements().Where(e => e.Name.LocalName == "Key").Elements()
                    .Select(k => (string)k.Attribute("Name")).ToHashSet();
                // Numbered from 1 for each entity set, in document order; NavigationProperty
                // elements have a different local name and are not counted.
                int ordinal = 1;
                foreach (var property in entityType.Elements().Where(e => e.Name.LocalName == "Property"))
                {
                    // Removes every "Edm." occurrence, so "Edm.String" becomes "String". A missing
                    // Type attribute gives "", which maps to NVARCHAR and ALPHANUMERIC.
                    var edmType = ((string)property.Attribute("Type") ?? "").Replace("Edm.", "");
                    // Length, NumericPrecision and NumericScale are the raw attribute strings, or
                    // null when the attribute is absent. IsNullable is 0 only for the exact text
                    // "false", so a missing Nullable counts as nullable. Every row is reported as
                    // a Table.
                    rows.Add(new Dictionary<string, object>
                    {
                        ["ObjectName"] = setName,
                        ["ObjectType"] = "Table",
                        ["ColumnName"] = (string)property.Attribute("Name"),
                        ["Ordinal"] = ordinal++,
                        ["DataType"] = SqlType(edmType),
                        ["BasisDataType"] = BasisDataType(edmType),
                        ["Length"] = (string)property.Attribute("MaxLength"),
                        ["NumericPrecision"] = (string)property.Attribute("Precision"),
                        ["NumericScale"] = (string)property.Attribute("Scale"),
                        ["IsNullable"] = (string)property.Attribute("Nullable") == "false" ? 0 : 1,
                        ["IsPK"] = keys.Contains((string)property.Attribute("Name")) ? 1 : 0
                    });
                }
            }
            return ConnectorMetadata.FromRows(rows, connName, connType);
        }

        private XDocument GetMetadataDocument()
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // Trailing slashes are trimmed, so a BaseUrl ending in "/v2/" requests
            // ".../v2/$metadata" rather than ".../v2//$metadata".
            using var request = new HttpRequestMessage(HttpMethod.Get, (_info.BaseUrl ?? "").TrimEnd('/') + "/$metadata");
            // Any method other than ApiKey uses basic authentication; a null key is sent as an
            // empty APIKey header.
            if (_info.AuthenticationMethod == SuccessFactorsConnectionInfo.AuthenticationMethodType.ApiKey)
            {
                request.Headers.Add("APIKey", _info.ApiKey ?? "");
            }
            else
            {
                // Username and password are joined with ':', encoded as UTF-8 and then Base64;
                // null parts interpolate as empty text, so both null gives ":".
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_info.Username}:{_info.Password}")));
            }
            // The synchronous Send blocks the calling thread until the response arrives or the 30
            // second timeout ends.
            using var response = client.Send(request);
            // The body is read before the status check so that an error response's text can go
            // into the exception message.
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"SuccessFactors {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
            }
            return XDocument.Parse(body);
        }

        /// <summary>
        /// A type element with no parent gets a name beginning with ".", because the null namespace
        /// concatenates as empty text.
        /// </summary>
        private static string QualifiedName(XElement entityType) =>
            (string)entityType.Parent?.Attribute("Namespace") + "." + (string)entityType.Attribute("Name");

        /// <summary>
        /// Edm types not listed here, including the empty name, fall back to NVARCHAR.
        /// </summary>
        private static string SqlType(string edmType) => edmType switch
        {
            "String" => "NVARCHAR",
            "Int16" => "SMALLINT",
            "Int32" => "INT",
            "Int64" => "BIGINT",
            "Byte" or "SByte" => "TINYINT",
            "Decimal" => "DECIMAL",
            "Double" or "Single" => "FLOAT",
            "Boolean" => "BOOLEAN",
            "DateTime" or "DateTimeOffset" => "DATETIME",
            "Time" => "TIME",
            "Guid" => "UNIQUEIDENTIFIER",
            "Binary" => "VARBINARY",
            _ => "NVARCHAR"
        };

        /// <summary>
        /// Derived from SqlType, so everything that falls back to NVARCHAR is ALPHANUMERIC; only
        /// the integer, decimal and floating types reach NUMERIC.
        /// </summary>
        private static string BasisDataType(string edmType) => SqlType(edmType) switch
        {
            "NVARCHAR" => "ALPHANUMERIC",
            "DATETIME" or "TIME" => "TIME",
            "BOOLEAN" => "BOOLEAN",
            "UNIQUEIDENTIFIER" => "GUID",
            "VARBINARY" => "BINARY",
            _ => "NUMERIC"
        };
    }
}
