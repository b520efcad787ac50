/*
 * Formats a T-SQL string with PoorMansTSqlFormatterLib by tokenizing it, parsing the tokens into a
 * tree, and rendering that tree with the standard formatter's default settings.
 */
using PoorMansTSqlFormatterLib.Formatters;
using PoorMansTSqlFormatterLib.Parsers;
using PoorMansTSqlFormatterLib.Tokenizers;

namespace Utilities
{
    public class SQLFormatter
    {
        public SQLFormatter() { }

        public string DoFormat(string TsqlCmd)
        {
            var FormattedCmd = string.Empty;
            var tokenizer = new TSqlStandardTokenizer();
            var parser = new TSqlStandardParser();
            var Formatter = new TSqlStandardFormatter();
            var tokenList = tokenizer.TokenizeSQL(TsqlCmd);
            var parsedSql = parser.ParseSQL(tokenList);
            FormattedCmd = Formatter.FormatSQLTree(parsedSql);
            return FormattedCmd;
        }
    }
}
