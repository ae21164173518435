// Stand-in for Windows: parses and evaluates the WQL that the stand-in's WMI answers from the
// machine folder's wmi.json.
using System.Globalization;
using System.Text;

namespace WindowsStandIn;

/// <summary>
/// One parsed <c>SELECT props FROM Class [WHERE condition]</c>. <see cref="Properties"/> is null
/// for <c>SELECT *</c>. The condition is made of <c>Prop op literal</c> (op one of =, &lt;&gt;,
/// !=, &lt;, &lt;=, &gt;, &gt;=; literal a quoted string, a number, TRUE, FALSE or NULL),
/// <c>Prop IS [NOT] NULL</c>, NOT, AND, OR and parentheses.
/// </summary>
internal sealed record Wql(IReadOnlyList<string>? Properties, string ClassName, Func<Func<string, object?>, bool> Where)
{
    /// <summary>Parses <paramref name="text"/>; throws <see cref="FormatException"/> when it is not WQL of that shape.</summary>
    public static Wql Parse(string text) => new Parser(Tokenize(text)).Query();

    private enum Kind { Word, Text, Number, Symbol, End }

    private sealed record Token(Kind Kind, string Value)
    {
        public bool Is(string word) => Kind == Kind.Word && string.Equals(Value, word, StringComparison.OrdinalIgnoreCase);
    }

    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            var start = i;
            if (char.IsLetter(c) || c == '_')
            {
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                tokens.Add(new(Kind.Word, text[start..i]));
            }
            else if (char.IsAsciiDigit(c) || (c is '-' or '+' && i + 1 < text.Length && char.IsAsciiDigit(text[i + 1])))
            {
                i++;
                while (i < text.Length && (char.IsAsciiDigit(text[i]) || text[i] == '.')) i++;
                tokens.Add(new(Kind.Number, text[start..i]));
            }
            else if (c is '\'' or '"')
            {
                // WQL strings escape a backslash or quote with a backslash.
                var sb = new StringBuilder();
                i++;
                while (i < text.Length && text[i] != c)
                {
                    if (text[i] == '\\' && i + 1 < text.Length) i++;
                    sb.Append(text[i++]);
                }
                if (i >= text.Length) throw new FormatException("A string in the query is not closed.");
                i++;
                tokens.Add(new(Kind.Text, sb.ToString()));
            }
            else
            {
                var two = i + 1 < text.Length ? text.Substring(i, 2) : "";
                var symbol = two is "<>" or "!=" or "<=" or ">=" ? two : c is '=' or '<' or '>' or '(' or ')' or ',' or '*' ? c.ToString() : null;
                if (symbol is null) throw new FormatException($"Unexpected '{c}' in the query.");
                i += symbol.Length;
                tokens.Add(new(Kind.Symbol, symbol));
            }
        }
        tokens.Add(new(Kind.End, ""));
        return tokens;
    }

    private sealed class Parser(List<Token> tokens)
    {
        private int _at;

        private Token Next => tokens[_at];

        private Token Take() => tokens[_at++];

        private bool Accept(string wordOrSymbol)
        {
            var t = Next;
            if (!(t.Is(wordOrSymbol) || (t.Kind == Kind.Symbol && t.Value == wordOrSymbol))) return false;
            _at++;
            return true;
        }

        private void Expect(string wordOrSymbol)
        {
            if (!Accept(wordOrSymbol)) throw new FormatException($"Expected {wordOrSymbol} but found '{Next.Value}'.");
        }

        private string Name()
        {
            var t = Take();
            if (t.Kind != Kind.Word) throw new FormatException($"Expected a name but found '{t.Value}'.");
            return t.Value;
        }

        public Wql Query()
        {
            Expect("SELECT");
            List<string>? properties = null;
            if (!Accept("*"))
            {
                properties = [Name()];
                while (Accept(",")) properties.Add(Name());
            }
            Expect("FROM");
            var className = Name();
            Func<Func<string, object?>, bool> where = _ => true;
            if (Accept("WHERE")) where = Or();
            if (Next.Kind != Kind.End) throw new FormatException($"Unexpected '{Next.Value}' after the query.");
            return new(properties, className, where);
        }

        private Func<Func<string, object?>, bool> Or()
        {
            var left = And();
            while (Accept("OR"))
            {
                var (a, b) = (left, And());
                left = row => a(row) || b(row);
            }
            return left;
        }

        private Func<Func<string, object?>, bool> And()
        {
            var left = Not();
            while (Accept("AND"))
            {
                var (a, b) = (left, Not());
                left = row => a(row) && b(row);
            }
            return left;
        }

        private Func<Func<string, object?>, bool> Not()
        {
            if (Accept("NOT"))
            {
                var inner = Not();
                return row => !inner(row);
            }
            if (Accept("("))
            {
                var inner = Or();
                Expect(")");
                return inner;
            }
            var property = Name();
            if (Accept("IS"))
            {
                var negate = Accept("NOT");
                Expect("NULL");
                return row => (row(property) is null) != negate;
            }
            var op = Take();
            if (op.Kind != Kind.Symbol || op.Value is not ("=" or "<>" or "!=" or "<" or "<=" or ">" or ">="))
                throw new FormatException($"Expected a comparison after {property} but found '{op.Value}'.");
            var literal = Literal();
            // "= NULL" and "<> NULL" are WQL's other spelling of IS [NOT] NULL.
            if (literal is null) return op.Value == "=" ? row => row(property) is null : row => row(property) is not null;
            return row => Compare(row(property), literal) is { } order && op.Value switch
            {
                "=" => order == 0,
                "<>" or "!=" => order != 0,
                "<" => order < 0,
                "<=" => order <= 0,
                ">" => order > 0,
                _ => order >= 0,
            };
        }

        private object? Literal()
        {
            var t = Take();
            return t.Kind switch
            {
                Kind.Text => t.Value,
                Kind.Number => decimal.Parse(t.Value, NumberStyles.Float, CultureInfo.InvariantCulture),
                Kind.Word when t.Is("TRUE") => true,
                Kind.Word when t.Is("FALSE") => false,
                Kind.Word when t.Is("NULL") => null,
                _ => throw new FormatException($"Expected a value but found '{t.Value}'."),
            };
        }
    }

    /// <summary>
    /// Orders a property's value against a literal, or null when they cannot be compared (a null or
    /// array value, or a boolean against a non-boolean). Strings compare without regard to case,
    /// as WMI does; a number against a number, or against a string that is one, compares as numbers.
    /// </summary>
    private static int? Compare(object? value, object literal)
    {
        if (value is null or Array) return null;
        if (value is bool || literal is bool)
            return value is bool v && literal is bool l ? v.CompareTo(l) : null;
        if (value is string vs && literal is string ls) return string.Compare(vs, ls, StringComparison.OrdinalIgnoreCase);
        return AsNumber(value) is { } vn && AsNumber(literal) is { } ln ? vn.CompareTo(ln) : null;
    }

    private static decimal? AsNumber(object o) => o switch
    {
        string s => decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null,
        IConvertible c => c.ToDecimal(CultureInfo.InvariantCulture),
        _ => null,
    };
}
