/*
 * Enumerates grammar kinds; None is first, so it is the zero default.
 */
namespace MetadataCompiler
{
    public enum SupportedGrammarType
    {
        None,
        Sql89,
        SqlDatabase,
        SqlDatabricks,
        SqlFabricDwh,
        SqlSynapseDwh,
        DnAML
    }
}
