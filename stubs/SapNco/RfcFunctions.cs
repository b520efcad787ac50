// Stand-in for SAP's .NET Connector: the function module RFC_READ_TABLE over tables kept as
// files, with the WHERE text of OPTIONS (EQ NE LT GT LE GE = <> < > <= >=, LIKE, IN, AND, OR,
// NOT, parentheses) applied to the rows.
using System.Text.RegularExpressions;

namespace SAP.Middleware.Connector
{
    public interface IRfcStructure
    {
        string GetString(string name);
    }

    public interface IRfcTable : IEnumerable<IRfcStructure>
    {
        void Append();
        void SetValue(string name, object value);
    }

    public interface IRfcFunction
    {
        void SetValue(string name, object value);
        IRfcTable GetTable(string name);
        void Invoke(RfcDestination destination);
    }

    internal class RfcStructure : IRfcStructure
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
        public string GetString(string name) => _values.TryGetValue(name, out var v) ? v : "";
        public void SetValue(string name, object value) => _values[name] = Convert.ToString(value) ?? "";
    }

    internal class RfcTable : List<IRfcStructure>, IRfcTable
    {
        public void Append() => Add(new RfcStructure());
        public void SetValue(string name, object value) => ((RfcStructure)this[^1]).SetValue(name, value);
    }

    internal class ReadTableFunction : IRfcFunction
    {
        private readonly Dictionary<string, string> _imports = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RfcTable> _tables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["OPTIONS"] = new(), ["FIELDS"] = new(), ["DATA"] = new()
        };

        public void SetValue(string name, object value) => _imports[name] = Convert.ToString(value) ?? "";

        public IRfcTable GetTable(string name) => _tables[name];

        public void Invoke(RfcDestination destination)
        {
            var folder = destination.Parameters.GetValueOrDefault(RfcConfigParameters.AppServerHost) ?? "";
            if (!Directory.Exists(folder))
                throw new RfcCommunicationException($"Partner '{folder}' not reached");

            var tableName = _imports.GetValueOrDefault("QUERY_TABLE", "").Trim().ToUpperInvariant();
            var file = Path.Combine(folder, tableName + ".csv");
            if (tableName.Length == 0 || !File.Exists(file))
                throw new RfcAbapException("TABLE_NOT_AVAILABLE", tableName);

            var lines = File.ReadAllLines(file).Where(l => l.Length > 0).ToList();
            var header = lines.Count > 0 ? lines[0].Split(';').Select(h => h.Trim().ToUpperInvariant()).ToList() : [];
            var rows = lines.Skip(1).Select(l => l.Split(';')).Select(v => header.Select((h, i) => (h, i < v.Length ? v[i] : ""))
                .ToDictionary(p => p.h, p => p.Item2)).ToList();

            // FIELDS is only read here, and an empty FIELDS returns every header column. SAP's
            // RFC_READ_TABLE also fills FIELDS with each field's offset, length and type; this
            // stub leaves the table as passed.
            var fields = _tables["FIELDS"].Select(f => f.GetString("FIELDNAME").Trim().ToUpperInvariant()).ToList();
            if (fields.Count == 0) fields = header;
            var unknown = fields.FirstOrDefault(f => !header.Contains(f));
            if (unknown != null)
                throw new RfcAbapException("FIELD_NOT_VALID", unknown);

            var where = string.Join(" ", _tables["OPTIONS"].Select(o => o.GetString("TEXT")));
            var condition = new WhereClause(where, header);
            int.TryParse(_imports.GetValueOrDefault("ROWCOUNT", "0"), out var rowCount);
            var delimiter = _imports.GetValueOrDefault("DELIMITER", "");
            var data = _tables["DATA"];
            foreach (var row in rows.Where(condition.Matches))
            {
                if (rowCount > 0 && data.Count >= rowCount) break;
                data.Append();
                // Each WA is the chosen raw values joined by DELIMITER, with no padding. SAP's
                // RFC_READ_TABLE places every field at its fixed width.
                data.SetValue("WA", string.Join(delimiter, fields.Select(f => row[f])));
            }
        }
    }

    /// <summary>
    /// The WHERE text of RFC_READ_TABLE's OPTIONS, parsed once and applied to each row.
    /// </summary>
    internal class WhereClause
    {
        private readonly List<string> _tokens;
        private readonly HashSet<string> _fields;
        private int _pos;
        private Dictionary<string, string> _row = new();

        public WhereClause(string text, IEnumerable<string> fields)
        {
            _fields = fields.ToHashSet(StringComparer.OrdinalIgnoreCase);
            _tokens = Regex.Matches(text, @"'(?:[^']|'')*'|<>|<=|>=|[()=<>,]|[^\s()=<>,']+").Select(m => m.Value).ToList();
        }

        public bool Matches(Dictionary<string, string> row)
        {
            if (_tokens.Count == 0) return true;
            _row = row;
            _pos = 0;
            var result = Or();
            if (_pos < _tokens.Count)
                throw new RfcAbapException("OPTION_NOT_VALID", _tokens[_pos]);
            return result;
        }

        private string Peek => _pos < _tokens.Count ? _tokens[_pos] : "";
        private string Next() => _pos < _tokens.Count ? _tokens[_pos++] : throw new RfcAbapException("OPTION_NOT_VALID", "unexpected end");
        private bool Accept(string word)
        {
            if (!Peek.Equals(word, StringComparison.OrdinalIgnoreCase)) return false;
            _pos++;
            return true;
        }

        private bool Or()
        {
            var value = And();
            while (Accept("OR")) value = And() | value;
            return value;
        }

        private bool And()
        {
            var value = Not();
            while (Accept("AND")) value = Not() & value;
            return value;
        }

        private bool Not()
        {
            if (Accept("NOT")) return !Not();
            if (Accept("("))
            {
                var value = Or();
                if (!Accept(")")) throw new RfcAbapException("OPTION_NOT_VALID", "missing )");
                return value;
            }
            return Comparison();
        }

        private bool Comparison()
        {
            var field = Next().ToUpperInvariant();
            if (!_fields.Contains(field)) throw new RfcAbapException("OPTION_NOT_VALID", field);
            var actual = _row.GetValueOrDefault(field, "").Trim();
            bool negate = Accept("NOT");
            bool result;
            if (Accept("LIKE"))
            {
                var pattern = "^" + Regex.Escape(Literal(Next())).Replace("%", ".*").Replace("_", ".") + "$";
                result = Regex.IsMatch(actual, pattern, RegexOptions.IgnoreCase);
            }
            else if (Accept("IN"))
            {
                if (!Accept("(")) throw new RfcAbapException("OPTION_NOT_VALID", "IN");
                var values = new List<string> { Literal(Next()) };
                while (Accept(",")) values.Add(Literal(Next()));
                if (!Accept(")")) throw new RfcAbapException("OPTION_NOT_VALID", "missing )");
                result = values.Contains(actual, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                var op = Next().ToUpperInvariant();
                // Every comparison here is ordinal on text and ignores case, and LIKE ignores case
                // too. SAP's Open SQL compares numeric fields as numbers and character fields
                // case-sensitively.
                var cmp = string.Compare(actual, Literal(Next()), StringComparison.OrdinalIgnoreCase);
                result = op switch
                {
                    "EQ" or "=" => cmp == 0,
                    "NE" or "<>" => cmp != 0,
                    "LT" or "<" => cmp < 0,
                    "GT" or ">" => cmp > 0,
                    "LE" or "<=" => cmp <= 0,
                    "GE" or ">=" => cmp >= 0,
                    _ => throw new RfcAbapException("OPTION_NOT_VALID", op)
                };
            }
            return negate ? !result : result;
        }

        private static string Literal(string token) =>
            token.Length >= 2 && token[0] == '\'' && token[^1] == '\'' ? token[1..^1].Replace("''", "'") : token;
    }
}
