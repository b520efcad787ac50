/*
 * Re-indents brace-structured text by rebuilding it character by character in one StringBuilder.
 * The quote flag, quote character, bracket flag and indent depth carry across input lines, so a
 * string or bracket region opened on one line stays verbatim on the next. Outside them, '{' is
 * pulled onto the preceding content's line and opens a tab level, '}' goes on its own line one
 * level out, and ',' breaks the line. A final pass trims line ends and keeps only tabs in each
 * indent.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Utilities
{
    public static class DnAMLFormatter
    {
        public static string Format(string input)
        {
            var sb = new StringBuilder();
            int indentLevel = 0;
            var inBrackets = false;
            var inQuotes = false;
            char quoteChar = '\0';

            // Blank lines vanish here and each remaining line is trimmed below, so the input's own
            // indentation never reaches the output.
            var lines = input.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

            foreach (var originalLine in lines)
            {
                var trimmedLine = originalLine.Trim();

                for (var i = 0; i < trimmedLine.Length; i++)
                {
                    var currentChar = trimmedLine[i];

                    // Verarbeitung von Anführungszeichen
                    if ((currentChar == '"' || currentChar == '\'') && !inQuotes)
                    {
                        inQuotes = true;
                        quoteChar = currentChar;
                        sb.Append(currentChar);
                        continue;
                    }
                    // Only the character that opened the string closes it, so an apostrophe inside
                    // a double-quoted string stays literal.
                    if (currentChar == quoteChar && inQuotes)
                    {
                        inQuotes = false;
                        sb.Append(currentChar);
                        continue;
                    }
                    if (inQuotes)
                    {
                        sb.Append(currentChar);
                        continue;
                    }

                    // Verarbeitung von Klammern
                    if (currentChar == '[')
                    {
                        // Bracket contents pass through untouched, so commas and braces inside
                        // them cause no line break or indent change.
                        inBrackets = true;
                        sb.Append(currentChar);
                        continue;
                    }
                    if (currentChar == ']')
                    {
                        inBrackets = false;
                        sb.Append(currentChar);
                        continue;
                    }
                    if (inBrackets)
                    {
                        sb.Append(currentChar);
                        continue;
                    }

                    // Splitlogik außerhalb von Anführungszeichen und eckigen Klammern verarbeiten
                    switch (currentChar)
                    {
                        case '{':
                            {
                                var lines1 = sb.ToString().Split('\n');
                                if (lines1.Length > 1 && string.IsNullOrWhiteSpace(lines1[^1]))
                                {
                                    // Removes a trailing whitespace-only line and its '\n'. The
                                    // loop below then strips leftovers such as the '\r' of a
                                    // Windows line break, so the brace lands at the end of the
                                    // last content line.
                                    sb.Length -= lines1[^1].Length + 1;
                                }
                                while (sb.Length > 0 && (sb[^1] == ' ' || sb[^1] == '\t' || sb[^1] == '\n' || sb[^1] == '\r'))
                                {
                                    sb.Length--;
                                }
                                sb.Append(" {");
                                sb.AppendLine();
                                indentLevel++;
                                sb.Append(new string('\t', indentLevel));
                                break;
                            }
                        case '}':
                            {
                                var lines2 = sb.ToString().Split('\n');
                                if (lines2.Length > 1 && string.IsNullOrWhiteSpace(lines2[^1]))
                                {
                                    // With sb holding "a {\n\tb\n\t", the indent-only last line is
                                    // cut. The brace is then written on a fresh line one level
                                    // out, giving "a {\n\tb\n}".
                                    sb.Length -= lines2[^1].Length + 1;
                                }
                                // An unmatched '}' keeps the depth at zero; a negative count would
                                // make new string throw.
                                indentLevel = Math.Max(0, indentLevel - 1);
                                sb.AppendLine();
                                sb.Append(new string('\t', indentLevel));
                                sb.Append("}");
                                break;
                            }
                        case ',':
                            sb.Append(",");
                            sb.AppendLine();
                            sb.Append(new string('\t', indentLevel));
                            break;
                        default:
                            sb.Append(currentChar);
                            break;
                    }
                }

                // Other lines get a newline and the current indent here. '{' and ',' have already
                // written both, and '}' gets none.
                if (!(trimmedLine.EndsWith("{") || trimmedLine.EndsWith("}") || trimmedLine.EndsWith(",")))
                {
                    sb.AppendLine();
                    sb.Append(new string('\t', indentLevel));
                }
            }

            // AppendLine may have written "\r\n". Splitting on '\n' and calling TrimEnd removes
            // each '\r' and any trailing space, and the regex rebuilds leading whitespace from its
            // tabs alone, so spaces in an indent are dropped.
            var lines3 = sb.ToString()
                .Split('\n')
                .Select(l => l.TrimEnd())
                .Select(l => Regex.Replace(l, @"^\s*", match =>
                {
                    var tabs = match.Value.Count(c => c == '\t');
                    return new string('\t', tabs);
                }));

            return string.Join("\n", lines3).TrimEnd();

        }
    }
}
