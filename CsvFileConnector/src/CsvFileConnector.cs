using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using Utilities;

namespace CsvFileConnector
{
    /// <summary>
    /// Describes the CSV files under a folder as tables: one object per file (schema = the file's
    /// subfolder, dotted), one column per header field, the column types guessed from the first
    /// rows.
    /// </summary>
    public class CsvFileConnector
    {
        /// <summary>
        /// True when the path holds at least one file that the filter matches.
        /// </summary>
        public bool TestConnection(string path, bool recursive, string filter, string delimiter, string qualifier, int identifyDataType)
        {
            // This only looks for files. No file is opened, so delimiter, qualifier and
            // identifyDataType have no effect here.
            return FindFiles(path, recursive, filter).Any();
        }

        public Dictionary<string, string> GetMetadataAsDictionary(string connName, string connType, string path, bool recursive,
            string filter, string delimiter, string qualifier, int identifyDataType)
        {
            var rows = new List<IReadOnlyDictionary<string, object>>();
            foreach (var file in FindFiles(path, recursive, filter))
            {
                string folder = Path.GetRelativePath(path, Path.GetDirectoryName(file)!);
                // For example, root/a/b/x.csv gives schema "a.b" and object "x". Files directly
                // under path get an empty schema.
                string schema = folder == "." ? "" : folder.Replace(Path.DirectorySeparatorChar, '.');
                // identifyDataType is the number of rows sampled for type guessing.
                var (header, samples) = ReadSample(file, delimiter, qualifier, identifyDataType);
                for (int i = 0; i < header.Length; i++)
                {
                    // The lambda captures the loop variable i. This only works because GuessType
                    // enumerates the values at once, within this iteration. Rows shorter than the
                    // header give "" for the missing fields.
                    var (dataType, basis, length, precision, scale) = GuessType(samples.Select(r => i < r.Length ? r[i] : ""));
                    rows.Add(new Dictionary<string, object>
                    {
                        ["SchemaName"] = schema,
                        ["ObjectName"] = Path.GetFileNameWithoutExtension(file),
                        ["ObjectType"] = "Table",
                        ["ColumnName"] = header[i],
                        ["Ordinal"] = i + 1,
                        ["DataType"] = dataType,
                        ["BasisDataType"] = basis,
                        ["Length"] = length,
                        ["NumericPrecision"] = precision,
                        ["NumericScale"] = scale,
                        ["IsNullable"] = 1
                    });
                }
            }
            return ConnectorMetadata.FromRows(rows, connName, connType);
        }

        private static IEnumerable<string> FindFiles(string path, bool recursive, string filter)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return [];
            }
            // The default filter is *.csv. The files are sorted because Directory.GetFiles
            // guarantees no order, and sorting keeps the rows stable between runs.
            return Directory.GetFiles(path, string.IsNullOrWhiteSpace(filter) ? "*.csv" : filter,
                recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Order();
        }

        private static (string[] Header, List<string[]> Rows) ReadSample(string file, string delimiter, string qualifier, int maxRows)
        {
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = string.IsNullOrEmpty(delimiter) ? "," : delimiter,
                Quote = string.IsNullOrEmpty(qualifier) ? '"' : qualifier[0],
                Mode = string.IsNullOrEmpty(qualifier) ? CsvMode.NoEscape : CsvMode.RFC4180,
                BadDataFound = null,
                MissingFieldFound = null
            };
            using var reader = new StreamReader(file, FileHelper.GetEncodingFromFile(file));
            using var csv = new CsvReader(reader, config);
            var rows = new List<string[]>();
            // An empty file gives no header, so it contributes no columns.
            if (!csv.Read())
            {
                return ([], rows);
            }
            csv.ReadHeader();
            var header = csv.HeaderRecord ?? [];
            // A maxRows of zero or less still samples one row.
            while (rows.Count < Math.Max(1, maxRows) && csv.Read())
            {
                rows.Add(csv.Parser.Record ?? []);
            }
            return (header, rows);
        }

        /// <summary>
        /// The narrowest type that every non-empty sample value fits: BIGINT, DECIMAL, DATETIME,
        /// BOOLEAN, else NVARCHAR with the longest value as length.
        /// </summary>
        private static (string DataType, string Basis, int Length, int Precision, int Scale) GuessType(IEnumerable<string> values)
        {
            var filled = values.Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
            // Length 255 applies only when every sample is empty.
            int length = filled.Count == 0 ? 255 : filled.Max(v => v.Length);
            if (filled.Count == 0)
                return ("NVARCHAR", "ALPHANUMERIC", length, 0, 0);
            // The order matters: integers also parse as decimal, so long is tried first. "1" and
            // "0" end up BIGINT, not BOOLEAN.
            if (filled.All(v => long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
                return ("BIGINT", "NUMERIC", 0, 19, 0);
            if (filled.All(v => decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out _)))
            {
                // For example, "12.345" and "1234.5" give scale max(3,1)=3 and integer digits
                // max(2,4)=4, so precision is 7. Precision is capped at 38.
                int scale = filled.Max(v => v.Contains('.') ? v.Length - v.IndexOf('.') - 1 : 0);
                int digits = filled.Max(v => v.Count(char.IsDigit) - (v.Contains('.') ? v.Length - v.IndexOf('.') - 1 : 0));
                return ("DECIMAL", "NUMERIC", 0, Math.Min(38, digits + scale), scale);
            }
            if (filled.All(v => DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
                return ("DATETIME", "TIME", 0, 0, 0);
            // bool.TryParse accepts only true and false, in any case and with surrounding spaces.
            if (filled.All(v => bool.TryParse(v, out _)))
                return ("BOOLEAN", "BOOLEAN", 0, 0, 0);
            return ("NVARCHAR", "ALPHANUMERIC", length, 0, 0);
        }
    }
}
