using Irony.Parsing;

namespace MetadataCompiler.Grammar.SQL
{
  /// <summary>
  /// Azure Synapse dedicated SQL pool DDL: T-SQL identifiers, without the types the pool lacks
  /// (XML, spatial, TEXT/NTEXT/IMAGE, SQL_VARIANT, ROWVERSION, HIERARCHYID).
  /// </summary>
  [Language("sqlsynapsedwh", "1.0", "Azure Synapse SQL pool DDL grammar")]
  public class SqlSynapseDwhGrammar : SqlGrammarBase
  {
    public SqlSynapseDwhGrammar() : base(
      new[] { "BIGINT", "INT", "SMALLINT", "TINYINT", "BIT", "DECIMAL", "NUMERIC", "MONEY", "SMALLMONEY", "FLOAT", "REAL",
              "DATE", "DATETIME", "DATETIME2", "SMALLDATETIME", "DATETIMEOFFSET", "TIME", "CHAR", "VARCHAR", "NCHAR",
              "NVARCHAR", "BINARY", "VARBINARY", "UNIQUEIDENTIFIER" },
      ("[", "]"), ("\"", "\""))
    {
    }
  }
}
