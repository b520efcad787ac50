using Irony.Parsing;

namespace MetadataCompiler.Grammar.SQL
{
  /// <summary>
  /// SQL Server and Azure SQL Database DDL: [bracketed] and "double-quoted" identifiers and the
  /// T-SQL types.
  /// </summary>
  [Language("sqldatabase", "1.0", "SQL Server / Azure SQL Database DDL grammar")]
  public class SqlDatabaseGrammar : SqlGrammarBase
  {
    public SqlDatabaseGrammar() : base(
      new[] { "BIGINT", "INT", "INTEGER", "SMALLINT", "TINYINT", "BIT", "DECIMAL", "NUMERIC", "MONEY", "SMALLMONEY", "FLOAT", "REAL",
              "DATE", "DATETIME", "DATETIME2", "SMALLDATETIME", "DATETIMEOFFSET", "TIME", "CHAR", "VARCHAR", "TEXT", "NCHAR",
              "NVARCHAR", "NTEXT", "BINARY", "VARBINARY", "IMAGE", "UNIQUEIDENTIFIER", "XML", "GEOMETRY", "GEOGRAPHY",
              "SQL_VARIANT", "ROWVERSION", "HIERARCHYID" },
      ("[", "]"), ("\"", "\""))
    {
    }
  }
}
