using Irony.Parsing;

namespace MetadataCompiler.Grammar.SQL
{
  /// <summary>
  /// Microsoft Fabric Warehouse DDL: T-SQL identifiers and the smaller type set of the warehouse
  /// (no NCHAR/NVARCHAR, MONEY, TINYINT, DATETIME or DATETIMEOFFSET).
  /// </summary>
  [Language("sqlfabricdwh", "1.0", "Fabric Warehouse DDL grammar")]
  public class SqlFabricDwhGrammar : SqlGrammarBase
  {
    public SqlFabricDwhGrammar() : base(
      new[] { "BIGINT", "INT", "SMALLINT", "BIT", "DECIMAL", "NUMERIC", "FLOAT", "REAL", "DATE", "TIME", "DATETIME2",
              "CHAR", "VARCHAR", "BINARY", "VARBINARY", "UNIQUEIDENTIFIER" },
      ("[", "]"), ("\"", "\""))
    {
    }
  }
}
