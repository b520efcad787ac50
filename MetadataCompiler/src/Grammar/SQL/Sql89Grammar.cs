using Irony.Parsing;

namespace MetadataCompiler.Grammar.SQL
{
  /// <summary>
  /// ANSI SQL-89 DDL: double-quoted identifiers and the standard's types.
  /// </summary>
  [Language("sql89", "1.0", "SQL-89 DDL grammar")]
  public class Sql89Grammar : SqlGrammarBase
  {
    public Sql89Grammar() : base(
      new[] { "CHARACTER VARYING", "CHARACTER", "CHAR", "VARCHAR", "NCHAR", "NATIONAL CHARACTER", "INTEGER", "INT", "SMALLINT",
              "DECIMAL", "NUMERIC", "FLOAT", "REAL", "DOUBLE PRECISION", "DATE", "TIME", "TIMESTAMP" },
      ("\"", "\""))
    {
    }
  }
}
