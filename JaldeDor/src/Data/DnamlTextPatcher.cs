/*
 * Renames identifiers in table or view definition text by regex substitution: one method rewrites
 * the first TABLE or VIEW name, the other replaces every delimited occurrence of an id. Blank
 * arguments return the input unchanged.
 */
using System.Text.RegularExpressions;

namespace JaldeDor.Data;

public static class DnamlTextPatcher
{
    public static string UpdateObjectId(string content, string newId)
    {
        if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(newId))
        {
            return content;
        }

        // The name is either double-quoted or a bare run of letters, digits, dots, underscores and
        // hyphens, so `VIEW "Old"` becomes `VIEW newId`.
        var block = new Regex(@"\b(TABLE|VIEW)\s+(""[^""]+""|[A-Za-z0-9._-]+)", RegexOptions.Multiline);
        var match = block.Match(content);
        if (!match.Success)
        {
            return content;
        }

        var replacement = $"{match.Groups[1].Value} {newId}";
        // A count of 1 rewrites only the first match, the one found above.
        return block.Replace(content, replacement, 1);
    }

    public static string ReplaceReference(string content, string oldId, string newId)
    {
        if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(oldId) || string.IsNullOrWhiteSpace(newId))
        {
            return content;
        }

        var escaped = Regex.Escape(oldId);
        // The lookarounds require a delimiter or the text's edge on both sides, so oldId "ab"
        // leaves "abc" intact.
        var pattern = "(?<=^|[\\s=\"'(),;])" + escaped + "(?=$|[\\s=\"'(),;])";
        return Regex.Replace(content, pattern, newId);
    }
}
