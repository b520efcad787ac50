/*
 * Renames the first TABLE or VIEW declaration in text to a new id, and swaps every standalone
 * occurrence of one id for another; both return the input unchanged when any argument is null or
 * whitespace.
 */
using System;
using System.Text.RegularExpressions;

namespace Dormetia.Core.Services;

public static class DnamlTextPatcher
{
    public static string UpdateObjectId(string content, string newId)
    {
        if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(newId))
        {
            return content;
        }

        var samplesRegex = new Regex(@"\b(TABLE|VIEW)\s+(""[^""]+""|[A-Za-z0-9._-]+)", RegexOptions.Multiline);
        var match = samplesRegex.Match(content);

        if (!match.Success)
        {
            return content;
        }

        var prefix = match.Groups[1].Value;
        var replacementString = $"{prefix} {newId}";
        // Only the first match is rewritten, keeping its keyword: "VIEW a; TABLE b" becomes "VIEW
        // newId; TABLE b".
        return samplesRegex.Replace(content, replacementString, count: 1);
    }

    public static string ReplaceReference(string content, string oldId, string newId)
    {
        if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(oldId) || string.IsNullOrWhiteSpace(newId))
        {
            return content;
        }

        var escapedOld = Regex.Escape(oldId);
        // The lookarounds require a line edge, whitespace, quote, '=', parenthesis, comma or
        // semicolon on each side, so oldId "a.b" matches in "x=a.b;" but not inside "a.bc".
        var pattern = @"(?<=^|[\s=""'(),;])" + escapedOld + @"(?=$|[\s=""'(),;])";

        return Regex.Replace(content, pattern, newId);
    }
}
