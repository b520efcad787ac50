// Stand-in for the PoorMansTSqlFormatterLib library, which no package registry serves here.
// Only the members Utilities.SQLFormatter calls: a tokenizer, a parser that splits the tokens
// into statements and clauses, and a formatter that writes one clause a line, keywords upper
// case, and the items of a clause indented one level on their own lines.
using System.Text;

namespace PoorMansTSqlFormatterLib.Tokenizers
{
    /// <summary>
    /// Only ten kinds; the real library's token types also include whitespace, national strings and
    /// binary values. So here N'x' is a Word "N" followed by a String, and 0x1F is a Number "0"
    /// followed by a Word "x1F".
    /// </summary>
    public enum SqlTokenType { Word, QuotedName, String, Number, Comment, Symbol, Comma, OpenParen, CloseParen, Semicolon }

    public sealed record SqlToken(SqlTokenType Type, string Value);

    public class TSqlStandardTokenizer
    {
        public List<SqlToken> TokenizeSQL(string sql)
        {
            var tokens = new List<SqlToken>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                // Whitespace is dropped here and leaves no token; the real tokenizer keeps it as
                // whitespace tokens.
                if (char.IsWhiteSpace(c)) { i++; continue; }
                int start = i;
                if (c == '-' && Peek(sql, i + 1) == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    tokens.Add(new SqlToken(SqlTokenType.Comment, sql[start..i].TrimEnd('\r')));
                }
                else if (c == '/' && Peek(sql, i + 1) == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    tokens.Add(new SqlToken(SqlTokenType.Comment, sql[start..i]));
                }
                else if (c == '\'' || c == '"' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == close)
                        {
                            if (Peek(sql, i + 1) == close) { i += 2; continue; }
                            i++;
                            break;
                        }
                        i++;
                    }
                    tokens.Add(new SqlToken(c == '\'' ? SqlTokenType.String : SqlTokenType.QuotedName, sql[start..i]));
                }
                else if (char.IsDigit(c))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    tokens.Add(new SqlToken(SqlTokenType.Number, sql[start..i]));
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '#' or '$')) i++;
                    tokens.Add(new SqlToken(SqlTokenType.Word, sql[start..i]));
                }
                else
                {
                    i++;
                    var type = c switch
                    {
                        ',' => SqlTokenType.Comma,
                        '(' => SqlTokenType.OpenParen,
                        ')' => SqlTokenType.CloseParen,
                        ';' => SqlTokenType.Semicolon,
                        _ => SqlTokenType.Symbol
                    };
                    if (type == SqlTokenType.Symbol && i < sql.Length && "<>=!".Contains(c) && "<>=".Contains(sql[i])) i++;
                    tokens.Add(new SqlToken(type, sql[start..i]));
                }
            }
            return tokens;
        }

        private static char Peek(string s, int i) => i < s.Length ? s[i] : '\0';
    }
}

namespace PoorMansTSqlFormatterLib.Parsers
{
    using PoorMansTSqlFormatterLib.Tokenizers;

    /// <summary>A clause: its leading keywords and the tokens that follow up to the next clause.</summary>
    public sealed class SqlClause
    {
        public string Keyword { get; set; } = "";
        public List<SqlToken> Body { get; } = new();
    }

    public sealed class SqlStatement
    {
        public List<SqlClause> Clauses { get; } = new();
    }

    public sealed class ParseTree
    {
        public List<SqlStatement> Statements { get; } = new();
    }

    public class TSqlStandardParser
    {
        // Keyword runs that open a clause, longest first.
        internal static readonly string[][] ClauseStarts = new[]
        {
            "LEFT OUTER JOIN", "RIGHT OUTER JOIN", "FULL OUTER JOIN", "INSERT INTO", "DELETE FROM",
            "GROUP BY", "ORDER BY", "UNION ALL", "INNER JOIN", "LEFT JOIN", "RIGHT JOIN", "FULL JOIN", "CROSS JOIN",
            "CREATE TABLE", "CREATE VIEW", "ALTER TABLE", "DROP TABLE",
            "SELECT", "FROM", "WHERE", "HAVING", "JOIN", "UNION", "VALUES", "UPDATE", "SET", "ON", "WITH", "AS", "INTO"
        }.Select(k => k.Split(' ')).ToArray();

        /// <summary>
        /// Gives only statements made of flat clause lists. Clause keywords are matched only at
        /// parenthesis depth 0, so a subquery in parentheses stays as body tokens of the enclosing
        /// clause. The real parser builds a full tree with nested statements as their own nodes.
        /// </summary>
        public ParseTree ParseSQL(List<SqlToken> tokens)
        {
            var tree = new ParseTree();
            var statement = new SqlStatement();
            SqlClause? clause = null;
            int depth = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (token.Type == SqlTokenType.Semicolon && depth == 0)
                {
                    if (statement.Clauses.Count > 0) tree.Statements.Add(statement);
                    statement = new SqlStatement();
                    clause = null;
                    continue;
                }
                if (token.Type == SqlTokenType.OpenParen) depth++;
                if (token.Type == SqlTokenType.CloseParen) depth = Math.Max(0, depth - 1);

                var start = depth == 0 ? MatchClause(tokens, i) : null;
                // "AS" opens a clause only right after CREATE VIEW's name; elsewhere it is an alias.
                if (start != null && start.Length == 1 && start[0] == "AS" && clause?.Keyword != "CREATE VIEW") start = null;
                if (start != null)
                {
                    clause = new SqlClause { Keyword = string.Join(" ", start) };
                    statement.Clauses.Add(clause);
                    i += start.Length - 1;
                    continue;
                }
                if (clause == null)
                {
                    clause = new SqlClause();
                    statement.Clauses.Add(clause);
                }
                clause.Body.Add(token);
            }
            if (statement.Clauses.Count > 0) tree.Statements.Add(statement);
            return tree;
        }

        private static string[]? MatchClause(List<SqlToken> tokens, int index)
        {
            foreach (var words in ClauseStarts)
            {
                if (index + words.Length > tokens.Count) continue;
                bool match = true;
                for (int w = 0; w < words.Length && match; w++)
                {
                    var t = tokens[index + w];
                    match = t.Type == SqlTokenType.Word && string.Equals(t.Value, words[w], StringComparison.OrdinalIgnoreCase);
                }
                if (match) return words;
            }
            return null;
        }
    }
}

namespace PoorMansTSqlFormatterLib.Formatters
{
    using PoorMansTSqlFormatterLib.Parsers;
    using PoorMansTSqlFormatterLib.Tokenizers;

    public class TSqlStandardFormatter
    {
        /// <summary>
        /// Only words in this set are upper-cased; keywords outside it, such as DECLARE, BEGIN or
        /// EXEC, stay as written, whereas the real formatter recognises the full T-SQL keyword
        /// list.
        /// </summary>
        private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "select", "from", "where", "and", "or", "not", "null", "is", "in", "as", "on", "join", "inner", "left",
            "right", "full", "outer", "cross", "group", "order", "by", "having", "union", "all", "distinct", "top",
            "insert", "into", "values", "update", "set", "delete", "create", "alter", "drop", "table", "view",
            "primary", "key", "foreign", "references", "constraint", "default", "case", "when", "then", "else",
            "end", "exists", "between", "like", "asc", "desc", "with", "identity", "unique", "check", "int",
            "bigint", "smallint", "tinyint", "varchar", "nvarchar", "char", "nchar", "decimal", "numeric", "date",
            "datetime", "datetime2", "bit", "float", "real", "money", "count", "sum", "min", "max", "avg", "cast"
        };

        /// <summary>
        /// Every statement ends with ";" on its own line, whether or not the input had one, and
        /// statements are separated by a blank line; the real formatter keeps terminators as
        /// written and adds none.
        /// </summary>
        public string FormatSQLTree(ParseTree tree)
        {
            var sb = new StringBuilder();
            foreach (var statement in tree.Statements)
            {
                if (sb.Length > 0) sb.AppendLine();
                foreach (var clause in statement.Clauses)
                {
                    if (clause.Keyword.Length > 0) sb.AppendLine(clause.Keyword.ToUpperInvariant());
                    if (clause.Body.Count > 0) WriteBody(sb, clause.Body);
                }
                sb.AppendLine(";");
            }
            return sb.ToString().TrimEnd() + Environment.NewLine;
        }

        // Items of a clause go one a line, one tab in; a parenthesised list spanning commas opens
        // its own indented block.
        private static void WriteBody(StringBuilder sb, List<SqlToken> body)
        {
            int indent = 1;
            var line = new StringBuilder();
            void Flush()
            {
                if (line.Length == 0) return;
                sb.Append('\t', indent).AppendLine(line.ToString());
                line.Clear();
            }
            for (int i = 0; i < body.Count; i++)
            {
                var token = body[i];
                switch (token.Type)
                {
                    case SqlTokenType.Comma:
                        line.Append(',');
                        Flush();
                        break;
                    case SqlTokenType.OpenParen when HasCommaInside(body, i):
                        line.Append(line.Length > 0 ? " (" : "(");
                        Flush();
                        indent++;
                        break;
                    case SqlTokenType.CloseParen when indent > 1 && IsBlockClose(body, i):
                        Flush();
                        indent--;
                        line.Append(')');
                        break;
                    case SqlTokenType.Comment:
                        Flush();
                        line.Append(token.Value);
                        Flush();
                        break;
                    default:
                        var text = token.Type == SqlTokenType.Word && Keywords.Contains(token.Value) ? token.Value.ToUpperInvariant() : token.Value;
                        bool glue = line.Length == 0 || token.Type == SqlTokenType.CloseParen || line[^1] == '(' || line[^1] == '.'
                            || (token.Type == SqlTokenType.OpenParen && i > 0 && body[i - 1].Type == SqlTokenType.Word)
                            || (token.Type == SqlTokenType.Symbol && token.Value == ".");
                        if (!glue) line.Append(' ');
                        line.Append(text);
                        break;
                }
            }
            Flush();
        }

        private static int MatchingClose(List<SqlToken> body, int open)
        {
            int depth = 0;
            for (int i = open; i < body.Count; i++)
            {
                if (body[i].Type == SqlTokenType.OpenParen) depth++;
                else if (body[i].Type == SqlTokenType.CloseParen && --depth == 0) return i;
            }
            return body.Count;
        }

        private static bool HasCommaInside(List<SqlToken> body, int open)
        {
            int close = MatchingClose(body, open), depth = 0;
            for (int i = open + 1; i < close; i++)
            {
                if (body[i].Type == SqlTokenType.OpenParen) depth++;
                else if (body[i].Type == SqlTokenType.CloseParen) depth--;
                else if (depth == 0 && body[i].Type == SqlTokenType.Comma) return true;
            }
            return false;
        }

        private static bool IsBlockClose(List<SqlToken> body, int close)
        {
            int depth = 0;
            for (int i = close; i >= 0; i--)
            {
                if (body[i].Type == SqlTokenType.CloseParen) depth++;
                else if (body[i].Type == SqlTokenType.OpenParen && --depth == 0) return HasCommaInside(body, i);
            }
            return false;
        }
    }
}
