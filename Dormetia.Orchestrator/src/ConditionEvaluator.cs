/*
 * Turns a condition text into a boolean in two passes. A regex tokenizer splits the text, and a
 * recursive-descent Parser evaluates the tokens directly without building a tree. Or calls And,
 * And calls Unary, and Unary handles !, parentheses and a single comparison between two operands.
 * Operands resolve against the step results dictionary as they are read, so evaluation depends on
 * which steps have already produced a StepResult. Truthy is the shared rule that turns any operand
 * value into a boolean.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dormetia.Orchestrator.Models;

namespace Dormetia.Orchestrator.Engine;

/// <summary>
/// Evaluates a condition step's Check against the results so far. Operands are paths into a
/// step's result — &lt;stepId&gt;.success, &lt;stepId&gt;.display, &lt;stepId&gt;.error,
/// &lt;stepId&gt;.payload[.field...] — or literals (true, false, null, numbers, 'text');
/// comparisons == != &lt; &gt; &lt;= &gt;=, combined with !, &amp;&amp;, || and parentheses. A path
/// alone is true when its value is true, a non-zero number or a non-empty text. A path into a step
/// without result is null.
/// </summary>
public static class ConditionEvaluator
{
    public static bool Evaluate(string? check, IReadOnlyDictionary<string, StepResult> results)
    {
        if (string.IsNullOrWhiteSpace(check))
            throw new InvalidOperationException("Condition has no check expression.");
        // The parser consumes tokens left to right through its _pos cursor; ExpectEnd then refuses
        // leftover tokens, so "a.success b.success" throws instead of evaluating just the first
        // path.
        var parser = new Parser(Tokenize(check), results);
        var value = parser.Or();
        parser.ExpectEnd();
        return Truthy(value);
    }

    /// <summary>
    /// Group 1 holds a single-quoted text ('' for a quote inside), a double-quoted text, a
    /// two-character operator, a one-character operator, or a run without spaces or operator
    /// characters. For example, "build.payload.count &gt;= 3" gives [build.payload.count, &gt;=,
    /// 3].
    /// </summary>
    private static List<string> Tokenize(string text) =>
        Regex.Matches(text, @"\s*('(?:[^']|'')*'|""[^""]*""|&&|\|\||==|!=|<=|>=|[<>!()]|[^\s<>!=()&|]+)")
            .Select(m => m.Groups[1].Value).ToList();

    /// <summary>
    /// Any other value is true; this covers the raw JSON text that Resolve returns for payload
    /// arrays and objects, since that text is never empty.
    /// </summary>
    private static bool Truthy(object? value) => value switch
    {
        null => false,
        bool b => b,
        double d => d != 0,
        string s => s.Length > 0,
        _ => true
    };

    private sealed class Parser(List<string> tokens, IReadOnlyDictionary<string, StepResult> results)
    {
        private int _pos;

        /// <summary>
        /// An empty string at the end lets the operator checks fail without bounds checks.
        /// </summary>
        private string Peek => _pos < tokens.Count ? tokens[_pos] : string.Empty;

        public void ExpectEnd()
        {
            if (_pos < tokens.Count)
                throw new InvalidOperationException($"Unexpected '{tokens[_pos]}' in condition.");
        }

        public object? Or()
        {
            var left = And();
            // Both sides are always parsed, so a path on the right is resolved even when the left
            // is already true; each result is reduced to a bool.
            while (Peek == "||") { _pos++; var right = And(); left = Truthy(left) || Truthy(right); }
            return left;
        }

        private object? And()
        {
            var left = Unary();
            while (Peek == "&&") { _pos++; var right = Unary(); left = Truthy(left) && Truthy(right); }
            return left;
        }

        private object? Unary()
        {
            // ! takes a whole Unary, comparison included. For example, "!a.display == 'x'"
            // evaluates as !(a.display == 'x').
            if (Peek == "!") { _pos++; return !Truthy(Unary()); }
            if (Peek == "(")
            {
                _pos++;
                // Parentheses restart at Or, so "||" inside them binds before an outer "&&".
                var inner = Or();
                if (Peek != ")") throw new InvalidOperationException("Missing ')' in condition.");
                _pos++;
                return inner;
            }
            var left = Operand();
            // At most one comparison per operand pair: in "a == b == c" the second "==" is left
            // over and ExpectEnd throws.
            if (Peek is "==" or "!=" or "<" or ">" or "<=" or ">=")
            {
                var op = tokens[_pos++];
                return Compare(left, op, Operand());
            }
            return left;
        }

        private object? Operand()
        {
            if (_pos >= tokens.Count)
                throw new InvalidOperationException("Condition ends too early.");
            var token = tokens[_pos++];
            // Quotes are stripped and doubled single quotes collapse, so 'it''s' becomes it's;
            // this applies to double-quoted texts too.
            if (token.Length >= 2 && (token[0] == '\'' || token[0] == '"'))
                return token[1..^1].Replace("''", "'");
            // Only lowercase true, false and null are literals; "True" is treated as a step path
            // and throws because it has no dot.
            if (token is "true" or "false")
                return token == "true";
            if (token == "null")
                return null;
            // Numbers use the invariant culture, so "1.5" and "2e3" parse the same everywhere and
            // become doubles like payload numbers do.
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return number;
            return Resolve(token);
        }

        private object? Resolve(string path)
        {
            var parts = path.Split('.');
            if (parts.Length < 2)
                throw new InvalidOperationException($"'{path}' is no step path (<stepId>.success|display|error|payload...).");
            // A step without a result yields null before its field is checked, so even
            // "missing.bogus" evaluates to null rather than throwing.
            if (!results.TryGetValue(parts[0], out var result))
                return null;
            // The field after the step id ignores case, so "Build.SUCCESS" works.
            switch (parts[1].ToLowerInvariant())
            {
                case "success": return result.Success;
                case "display": return result.Display;
                case "error": return result.ErrorMessage;
                case "payload":
                    if (result.Payload is not { } element) return null;
                    foreach (var field in parts.Skip(2))
                    {
                        // Each further segment must step into an object by its exact property
                        // name; a missing property or a non-object on the way yields null. For
                        // example, with payload {"a":{"b":2}}, "s.payload.a.b" gives 2.
                        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(field, out element))
                            return null;
                    }
                    // JSON kinds are mapped to the same types that literals produce, so payload
                    // values compare with literals directly.
                    return element.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Number => element.GetDouble(),
                        JsonValueKind.String => element.GetString(),
                        JsonValueKind.Null => null,
                        _ => element.GetRawText()
                    };
                default:
                    throw new InvalidOperationException($"Unknown field '{parts[1]}' in '{path}'.");
            }
        }

        private static bool Compare(object? left, string op, object? right)
        {
            if (op is "==" or "!=")
            {
                // Two numbers compare numerically; two texts compare ignoring case, so 'OK' ==
                // 'ok' is true. Values of different types are unequal, as in true == 'true', while
                // null == null is true.
                bool equal = left is double l && right is double r ? l == r : Equals(left, right) || (left is string ls && right is string rs && string.Equals(ls, rs, StringComparison.OrdinalIgnoreCase));
                return op == "==" ? equal : !equal;
            }
            // Ordering needs two numbers; any other pair, such as a text against a number, gives
            // false for every ordering operator.
            if (left is not double a || right is not double b)
                return false;
            return op switch { "<" => a < b, ">" => a > b, "<=" => a <= b, _ => a >= b };
        }
    }
}
