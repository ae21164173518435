// Stand-in for Windows: evaluates the XPath filters of event log queries against events.json in
// the machine folder.
using System.Globalization;

namespace WindowsStandIn;

/// <summary>
/// Parses the event-query XPath forms this program sends and turns them into a test on an event:
/// <c>*</c>, or <c>*[System[condition]]</c> where a condition joins with <c>and</c>, <c>or</c> and
/// parentheses the tests <c>Provider[@Name='X']</c>, <c>EventID op N</c>,
/// <c>TimeCreated[timediff(@SystemTime) op N]</c> (the event's age in milliseconds) and
/// <c>TimeCreated[@SystemTime op '2026-12-01T10:00:00Z']</c>, with op one of =, !=, &lt;, &lt;=,
/// &gt;, &gt;=. Element names are case-sensitive, as on Windows; provider names are not.
/// </summary>
internal static class EventFilter
{
    /// <summary>The test for <paramref name="xpath"/>; no query (null, empty, <c>*</c>) passes every event. Bad XPath throws <see cref="FormatException"/>.</summary>
    public static Func<StoredEvent, bool> Parse(string? xpath)
    {
        if (string.IsNullOrWhiteSpace(xpath)) return _ => true;
        var p = new Parser(Tokenize(xpath));
        p.Expect("*");
        Func<StoredEvent, bool> test = _ => true;
        if (p.Accept("["))
        {
            p.Expect("System");
            p.Expect("[");
            test = p.Or();
            p.Expect("]");
            p.Expect("]");
        }
        p.ExpectEnd();
        return test;
    }

    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            var start = i;
            if (char.IsLetter(c) || c is '_' or '@')
            {
                i++;
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '_' or '-' or '.')) i++;
            }
            else if (char.IsAsciiDigit(c))
            {
                while (i < text.Length && (char.IsAsciiDigit(text[i]) || text[i] == '.')) i++;
            }
            else if (c is '\'' or '"')
            {
                var end = text.IndexOf(c, i + 1);
                if (end < 0) throw new FormatException("A string in the query is not closed.");
                i = end + 1;
            }
            else if (i + 1 < text.Length && text.Substring(i, 2) is "!=" or "<=" or ">=") i += 2;
            else if (c is '*' or '[' or ']' or '(' or ')' or '=' or '<' or '>') i++;
            else throw new FormatException($"Unexpected '{c}' in the query.");
            tokens.Add(text[start..i]);
        }
        return tokens;
    }

    private sealed class Parser(List<string> tokens)
    {
        private int _at;

        private string Next => _at < tokens.Count ? tokens[_at] : "end of query";

        public bool Accept(string token)
        {
            if (_at >= tokens.Count || tokens[_at] != token) return false;
            _at++;
            return true;
        }

        public void Expect(string token)
        {
            if (!Accept(token)) throw new FormatException($"Expected '{token}' but found '{Next}'.");
        }

        public void ExpectEnd()
        {
            if (_at < tokens.Count) throw new FormatException($"Unexpected '{Next}' after the query.");
        }

        public Func<StoredEvent, bool> Or()
        {
            var left = And();
            while (Accept("or"))
            {
                var (a, b) = (left, And());
                left = e => a(e) || b(e);
            }
            return left;
        }

        private Func<StoredEvent, bool> And()
        {
            var left = Test();
            while (Accept("and"))
            {
                var (a, b) = (left, Test());
                left = e => a(e) && b(e);
            }
            return left;
        }

        private Func<StoredEvent, bool> Test()
        {
            if (Accept("("))
            {
                var inner = Or();
                Expect(")");
                return inner;
            }
            if (Accept("Provider"))
            {
                Expect("[");
                Expect("@Name");
                Expect("=");
                var name = Text();
                Expect("]");
                return e => string.Equals(e.Provider, name, StringComparison.OrdinalIgnoreCase);
            }
            if (Accept("EventID"))
            {
                var op = Operator();
                var id = Number();
                return e => Holds(((decimal)e.Id).CompareTo(id), op);
            }
            if (Accept("TimeCreated"))
            {
                Expect("[");
                Func<StoredEvent, bool> test;
                if (Accept("timediff"))
                {
                    Expect("(");
                    Expect("@SystemTime");
                    Expect(")");
                    var op = Operator();
                    var ms = Number();
                    // Each event's age is taken when it is tested, as Windows does while reading.
                    test = e => e.Time is { } t && Holds(((decimal)(DateTimeOffset.UtcNow - t).TotalMilliseconds).CompareTo(ms), op);
                }
                else
                {
                    Expect("@SystemTime");
                    var op = Operator();
                    var text = Text();
                    if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when))
                        throw new FormatException($"'{text}' is not a time.");
                    test = e => e.Time is { } t && Holds(t.CompareTo(when), op);
                }
                Expect("]");
                return test;
            }
            throw new FormatException($"Expected Provider, EventID, TimeCreated or '(' but found '{Next}'.");
        }

        private string Operator()
        {
            var op = Next;
            if (op is not ("=" or "!=" or "<" or "<=" or ">" or ">=")) throw new FormatException($"Expected a comparison but found '{op}'.");
            _at++;
            return op;
        }

        private decimal Number()
        {
            if (!decimal.TryParse(Next, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                throw new FormatException($"Expected a number but found '{Next}'.");
            _at++;
            return n;
        }

        private string Text()
        {
            var t = Next;
            if (t.Length < 2 || t[0] is not ('\'' or '"')) throw new FormatException($"Expected a quoted string but found '{t}'.");
            _at++;
            return t[1..^1];
        }

        private static bool Holds(int order, string op) => op switch
        {
            "=" => order == 0,
            "!=" => order != 0,
            "<" => order < 0,
            "<=" => order <= 0,
            ">" => order > 0,
            _ => order >= 0,
        };
    }
}
