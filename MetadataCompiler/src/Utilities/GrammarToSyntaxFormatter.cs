/*
 * Turns an Irony LanguageData into text that lists each nonterminal of its grammar as a "Name ::=
 * rule" line, followed by a blank line.
 */
using Irony.Parsing;

namespace MetadataCompiler.Utilities;

/// <summary>
/// コンパイルされた Irony の LanguageData から、可読な構文定義のテキストを生成します。
/// </summary>
public class GrammarToSyntaxFormatter
{
    private LanguageData _language;

    /// <summary>
    /// 指定された LanguageData を使用してフォーマッターを初期化します。
    /// </summary>
    /// <param name="languageData">構文定義を含む言語データ。</param>
    public GrammarToSyntaxFormatter(LanguageData languageData)
    {
        _language = languageData;
    }

    /// <summary>
    /// 言語定義を整形された構文定義の文字列として出力します。
    /// </summary>
    /// <returns>整形された構文定義の文字列。</returns>
    public string GenerateSyntaxDescription()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var nonTerminal in _language.GrammarData.NonTerminals)
        {
            sb.AppendLine($"{nonTerminal.Name} ::= {FormatRule(nonTerminal.Rule)}");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>BnfExpression を人間が読める文字列に変換する</summary>
    /// <param name="rule">BnfExpression</param>
    /// <returns>構文定義文字列</returns>
    private string FormatRule(BnfExpression rule)
    {
        // A null rule prints as an empty right-hand side.
        if (rule == null) return string.Empty;

        // For a BnfTerm, its Name is returned whenever it is not null. The spaced-out ToString
        // text is used only when Name is null. Any other expression falls back to its own
        // ToString.
        if (rule is BnfTerm term)
        {
            var text = term.ToString();
            text = text.Replace("+", " + ");
            text = text.Replace("|", " | ");
            return term.Name ?? text;
        }
        return rule.ToString();
    }
}
