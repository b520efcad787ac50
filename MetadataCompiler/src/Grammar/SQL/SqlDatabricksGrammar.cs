using Irony.Parsing;

namespace MetadataCompiler.Grammar.SQL
{
  /// <summary>
  /// Databricks SQL DDL: `backquoted` identifiers and the Spark SQL types. A bare DECIMAL gets its
  /// default precision from MetadataCompiler.
  /// </summary>
  [Language("sqldatabricks", "1.0", "Databricks SQL DDL grammar")]
  public class SqlDatabricksGrammar : SqlGrammarBase
  {
    public SqlDatabricksGrammar() : base(
      new[] { "BIGINT", "INT", "INTEGER", "SMALLINT", "TINYINT", "BOOLEAN", "DECIMAL", "NUMERIC",
              "DOUBLE", "FLOAT", "REAL", "DATE", "TIMESTAMP_NTZ", "TIMESTAMP", "INTERVAL", "STRING", "CHAR", "VARCHAR", "BINARY",
              "VARIANT" },
      ("`", "`"))
    {
    }
  }
}
