using System.Globalization;
using System.Text;

namespace brimeVel.Client.Core;

/// <summary>
/// The script variables: one flat store keyed by full path ("gmcp[char][vitals]", "list[0]"),
/// each entry remembering the class it was set in. Timers set variables from other threads, so
/// every access takes the lock.
/// </summary>
public sealed class VariableScope
{
    /// <summary>
    /// Keys compare ordinally, so "HP" and "hp" are two variables; only RemoveByClass ignores case,
    /// and only on the class.
    /// </summary>
    private readonly Dictionary<string, (string Value, string? Class)> _vars = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    /// <summary>Raised after every Set, on the thread that set the value.</summary>
    public event EventHandler<VariableChangedEventArgs>? VariableChanged;

    public string? Get(string name)
    {
        lock (_lock) return _vars.TryGetValue(name, out var v) ? v.Value : null;
    }

    public string? GetClass(string name)
    {
        lock (_lock) return _vars.TryGetValue(name, out var v) ? v.Class : null;
    }

    public void Set(string name, string value, string? className = null)
    {
        string? old;
        lock (_lock)
        {
            old = _vars.TryGetValue(name, out var v) ? v.Value : null;
            // A Set without a class clears any class the entry had, so a later RemoveByClass no
            // longer finds it.
            _vars[name] = (value, className);
        }
        // Raised after the lock is released, so handlers never run while holding it. An unset old
        // value is reported as the empty string, the same as an empty one.
        VariableChanged?.Invoke(this, new VariableChangedEventArgs(name, old ?? string.Empty, value));
    }

    public void Unset(string name)
    {
        lock (_lock) _vars.Remove(name);
    }

    /// <summary>Removes the entries whose path starts with the prefix.</summary>
    public void UnsetWithPrefix(string prefix)
    {
        // The ToList copy is needed because removing from the dictionary while enumerating its
        // keys throws. An empty prefix removes everything.
        lock (_lock)
            foreach (var key in _vars.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                _vars.Remove(key);
    }

    public void Clear()
    {
        lock (_lock) _vars.Clear();
    }

    /// <summary>A snapshot of every variable and its value.</summary>
    public IReadOnlyDictionary<string, string> GetAll()
    {
        // A copy, so callers can enumerate it without the lock while timers keep setting values.
        lock (_lock) return _vars.ToDictionary(kv => kv.Key, kv => kv.Value.Value, StringComparer.Ordinal);
    }

    public int RemoveByClass(string className)
    {
        lock (_lock)
        {
            // A null className matches the entries that were set without a class.
            var keys = _vars.Where(kv => string.Equals(kv.Value.Class, className, StringComparison.OrdinalIgnoreCase))
                            .Select(kv => kv.Key).ToList();
            foreach (var key in keys) _vars.Remove(key);
            return keys.Count;
        }
    }

    /// <summary>
    /// Replaces $name, ${name} and $name[key][key2] with their values. Keys are substituted first.
    /// A variable that is not set is left as written, and nothing else in the text is touched.
    /// </summary>
    public string Substitute(string text)
    {
        // Text without a '$' comes back as the same instance.
        if (string.IsNullOrEmpty(text) || !text.Contains('$')) return text;
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            // A '$' that ends the text is copied as it stands.
            if (text[i] != '$' || i + 1 >= text.Length) { sb.Append(text[i++]); continue; }

            if (text[i + 1] == '{')
            {
                int close = Matching(text, i + 1, '{', '}');
                // Braces nest, and the inner text is substituted before lookup: with b = "x",
                // ${a$b} reads "ax".
                if (close > 0 && Get(Substitute(text[(i + 2)..close])) is { } braced)
                {
                    sb.Append(braced);
                    i = close + 1;
                    continue;
                }
                // Only the '$' is copied; the braces are scanned again, so variables inside an
                // unset ${...} are still replaced.
                sb.Append(text[i++]);
                continue;
            }

            int end = i + 1;
            // A name must start with a letter or '_', so "$5" and "$ " stay as written.
            if (!(char.IsLetter(text[end]) || text[end] == '_')) { sb.Append(text[i++]); continue; }
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;

            // The longest set path wins: $a[b][c] reads a[b][c], else a[b], else a.
            var path = new StringBuilder(text[(i + 1)..end]);
            var candidates = new List<(string Path, int End)> { (path.ToString(), end) };
            while (end < text.Length && text[end] == '[')
            {
                int close = Matching(text, end, '[', ']');
                // An unmatched '[' ends the path; the keys before it are still tried.
                if (close < 0) break;
                // Keys are substituted first: with i = 0, $list[$i] reads list[0].
                path.Append('[').Append(Substitute(text[(end + 1)..close])).Append(']');
                end = close + 1;
                candidates.Add((path.ToString(), end));
            }

            bool found = false;
            for (int c = candidates.Count - 1; c >= 0 && !found; c--)
            {
                if (Get(candidates[c].Path) is not { } value) continue;
                sb.Append(value);
                i = candidates[c].End;
                found = true;
            }
            if (!found) sb.Append(text[i++]);
        }
        return sb.ToString();
    }

    private static int Matching(string text, int open, char openChar, char closeChar)
    {
        int depth = 0;
        for (int i = open; i < text.Length; i++)
        {
            if (text[i] == openChar) depth++;
            else if (text[i] == closeChar && --depth == 0) return i;
        }
        return -1;
    }

    /// <summary>Evaluates the expression and stores the result under the name.</summary>
    public bool TryMath(string name, string expression, out double result)
    {
        try
        {
            // On failure the variable is left untouched and result is 0.
            result = EvalExpr(expression);
        }
        catch (Exception)
        {
            result = 0;
            return false;
        }
        Set(name, FormatNumber(result));
        return true;
    }

    /// <summary>
    /// Whole numbers are written without a decimal point: 6/2 gives "3" and 7/2 gives "3.5". The
    /// 1e15 bound keeps the long cast exact. NaN and infinity fail the % test and keep their double
    /// text.
    /// </summary>
    private static string FormatNumber(double value) =>
        value % 1 == 0 && Math.Abs(value) < 1e15
            ? ((long)value).ToString(CultureInfo.InvariantCulture)
            : value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Evaluates arithmetic: numbers, + - * / % ^ (power), unary signs and parentheses.
    /// Anything else throws a FormatException.
    /// </summary>
    public static double EvalExpr(string expression)
    {
        var parser = new ExpressionReader(expression);
        double value = parser.Sum();
        parser.SkipSpace();
        // Leftover text fails the whole expression: "2 3" throws instead of giving 2.
        if (!parser.AtEnd) throw new FormatException($"Unexpected text in expression: {expression}");
        return value;
    }

    private sealed class ExpressionReader(string text)
    {
        private int _pos;

        public bool AtEnd => _pos >= text.Length;

        public void SkipSpace()
        {
            while (_pos < text.Length && char.IsWhiteSpace(text[_pos])) _pos++;
        }

        private bool Take(char c)
        {
            SkipSpace();
            if (_pos < text.Length && text[_pos] == c) { _pos++; return true; }
            return false;
        }

        public double Sum()
        {
            double value = Product();
            while (true)
            {
                if (Take('+')) value += Product();
                else if (Take('-')) value -= Product();
                else return value;
            }
        }

        private double Product()
        {
            double value = Power();
            while (true)
            {
                if (Take('*')) value *= Power();
                else if (Take('/'))
                {
                    double divisor = Power();
                    // Checked explicitly because double division by zero gives infinity instead of
                    // throwing.
                    if (divisor == 0) throw new DivideByZeroException();
                    value /= divisor;
                }
                else if (Take('%'))
                {
                    double divisor = Power();
                    if (divisor == 0) throw new DivideByZeroException();
                    value %= divisor;
                }
                else return value;
            }
        }

        private double Power()
        {
            double value = Unary();
            // Right-associative: 2^3^2 is 2^9 = 512. The base comes from Unary, so -2^2 is (-2)^2
            // = 4.
            return Take('^') ? Math.Pow(value, Power()) : value;
        }

        private double Unary()
        {
            if (Take('-')) return -Unary();
            if (Take('+')) return Unary();
            if (Take('('))
            {
                double value = Sum();
                if (!Take(')')) throw new FormatException("Missing ')'");
                return value;
            }
            SkipSpace();
            int start = _pos;
            while (_pos < text.Length && (char.IsDigit(text[_pos]) || text[_pos] == '.')) _pos++;
            // Only digits and '.' are read, so exponents are not numbers here. An empty run, or
            // "1.2.3", fails to parse and throws.
            if (!double.TryParse(text.AsSpan(start, _pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                throw new FormatException($"Not a number at {start}: {text}");
            return number;
        }
    }
}
