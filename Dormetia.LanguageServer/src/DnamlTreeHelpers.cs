/*
 * Helpers for walking a DnAML node tree and for locating identifiers in raw text. Flatten yields
 * nodes lazily, depth-first in pre-order, and FindById scans that sequence ignoring case. The
 * occurrence finders split the text on '\n' and report zero-based (line, character) pairs. A match
 * counts only when no ASCII letter, digit, underscore or dot sits directly before or after it.
 */
using Dormetia.Core.Models;

namespace Dormetia.LanguageServer;

/// <summary>
/// Small tree and text utilities for DnAML documents.
/// </summary>
internal static class DnamlTreeHelpers
{
    public static IEnumerable<DnAMLTreeNode> Flatten(IEnumerable<DnAMLTreeNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            // A node with null Children is treated as a leaf.
            if (node.Children is not null)
                foreach (var child in Flatten(node.Children))
                    yield return child;
        }
    }

    public static DnAMLTreeNode? FindById(IEnumerable<DnAMLTreeNode> nodes, string id)
        => Flatten(nodes).FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase));

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '.';

    /// <summary>
    /// First whole-word occurrence of <paramref name="identifier"/> in <paramref name="fileText"/>.
    /// </summary>
    public static (int line, int character)? FindFirstOccurrence(string fileText, string identifier)
    {
        var lines = fileText.Split('\n');
        var pattern = BuildWordBoundaryRegex(identifier);
        for (var i = 0; i < lines.Length; i++)
        {
            var m = pattern.Match(lines[i]);
            // Returns the leftmost match on the earliest line. In "Orders Order", the identifier
            // "Order" is found at index 7, because the lookahead rejects the match inside
            // "Orders".
            if (m.Success) return (i, m.Index);
        }
        return null;
    }

    /// <summary>Every whole-word occurrence of <paramref name="identifier"/> in <paramref name="fileText"/>.</summary>
    public static IEnumerable<(int line, int character)> FindAllOccurrences(string fileText, string identifier)
    {
        var lines = fileText.Split('\n');
        var pattern = BuildWordBoundaryRegex(identifier);
        for (var i = 0; i < lines.Length; i++)
        {
            foreach (System.Text.RegularExpressions.Match m in pattern.Matches(lines[i]))
                yield return (i, m.Index);
        }
    }

    /// <summary>
    /// Escaping makes dots and other regex metacharacters in the identifier match literally. The
    /// lookarounds consume nothing, so matches at the start or end of a line still count.
    /// </summary>
    private static System.Text.RegularExpressions.Regex BuildWordBoundaryRegex(string identifier)
        => new(@"(?<![A-Za-z0-9_\.])" + System.Text.RegularExpressions.Regex.Escape(identifier) + @"(?![A-Za-z0-9_\.])");

    /// <summary>Extracts the identifier-word under (line, character), or null if none.</summary>
    public static string? GetWordAtPosition(string fileText, int line, int character)
    {
        var lines = fileText.Split('\n');
        if (line < 0 || line >= lines.Length) return null;
        // Removing the '\r' of a CRLF ending keeps it out of both the length check and the word.
        var current = lines[line].TrimEnd('\r');
        // character may equal the line length, which is a caret after the last character.
        if (character < 0 || character > current.Length) return null;

        // Scans outward from the caret in both directions. For "a.b c" with character 3, the start
        // moves back over 'b', '.' and 'a' to 0, and the end stops at the space, so the result is
        // "a.b".
        int start = character, end = character;
        while (start > 0 && IsWordChar(current[start - 1])) start--;
        while (end < current.Length && IsWordChar(current[end])) end++;
        // A caret between two non-word characters yields null.
        if (end <= start) return null;
        return current.Substring(start, end - start);
    }
}
