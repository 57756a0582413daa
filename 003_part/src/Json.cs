using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

// A deliberately small JSON reader and writer.
//
//   - Parsing can run in literal mode, in which true, false and null come back as
//     the JLit values Json.True, Json.False and Json.Null, and are written back out
//     as the same text.
//   - An integer without a fraction or exponent wraps around to 64 bits; every
//     other number is read as a double. See Parser.Number.
//   - Object keys are kept in ordinal order.

// A value that serialises as its own text.
internal sealed class JLit
{
    public readonly string Text;
    public JLit(string text) { this.Text = text; }
}

// A JSON object. Keys are kept in ordinal order.
internal sealed class JObj : SortedDictionary<string, object>
{
    /// <summary>
    /// Ordinal comparison makes the key order, and so the written text, the same under every
    /// culture.
    /// </summary>
    public JObj() : base(StringComparer.Ordinal) { }

    public bool Has(string k) { return ContainsKey(k); }

    /// <summary>
    /// Returns null for a missing key. The parser never stores null, so for a parsed object null
    /// always means the key is absent.
    /// </summary>
    public object Get(string k)
    {
        object v;
        return TryGetValue(k, out v) ? v : null;
    }

    /// <summary>
    /// This is a shallow copy: nested JObj and JArr values are shared with the original.
    /// </summary>
    public JObj Clone()
    {
        JObj o = new JObj();
        foreach (KeyValuePair<string, object> kv in this) o[kv.Key] = kv.Value;
        return o;
    }
}

// A JSON array.
internal sealed class JArr : List<object>
{
    public JArr() { }
    public JArr(IEnumerable<object> items) : base(items) { }
}

internal sealed class JsonError : Exception
{
    public JsonError(string msg) : base(msg) { }
}

internal static class Json
{
    public static readonly JLit True = new JLit("true");
    public static readonly JLit False = new JLit("false");
    public static readonly JLit Null = new JLit("null");

    public static JLit Bool(bool b) { return b ? True : False; }

    // ---------------------------------------------------------------- reading

    // Parses one JSON value.
    //
    // In literal mode a bool and a null come back as Json.True, Json.False and
    // Json.Null. Strings, numbers and arrays are the same in both modes. Outside
    // literal mode a bool is a 0/1 number and a null is "".
    public static object Parse(string text, out string err, bool literal)
    {
        err = "";
        Parser p = new Parser(text, literal);
        try
        {
            // The top-level value starts at depth 0, and the nesting limit in Value counts from
            // there.
            object v = p.Value(0);
            p.Skip();
            // Pos is 1-based, so Pos <= text.Length means characters remain after trailing
            // whitespace. Those are refused rather than ignored.
            if (p.Pos <= text.Length) throw new JsonError("unexpected characters after the JSON value at position " + p.Pos);
            return v;
        }
        catch (JsonError e)
        {
            err = e.Message;
            return null;
        }
    }

    public static object Parse(string text, out string err) { return Parse(text, out err, false); }

    // ---------------------------------------------------------------- writing (literal)

    public static string Write(object v) { StringBuilder sb = new StringBuilder(); W(sb, v); return sb.ToString(); }

    static void W(StringBuilder sb, object v)
    {
        JObj o = v as JObj;
        if (o != null)
        {
            // An object whose only key is "__lit" is written as raw text, not as an object. A
            // string value goes out verbatim, unquoted and unescaped. Any other value goes through
            // Scalar, which throws for a JObj or JArr.
            if (o.Count == 1 && o.ContainsKey("__lit"))
            {
                object l = o["__lit"];
                sb.Append(l is string ? (string)l : Scalar(l));
                return;
            }
            sb.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, object> kv in o)
            {
                if (!first) sb.Append(',');
                sb.Append('"').Append(Esc(kv.Key)).Append("\":");
                W(sb, kv.Value);
                first = false;
            }
            sb.Append('}');
            return;
        }
        JArr a = v as JArr;
        if (a != null)
        {
            sb.Append('[');
            for (int i = 0; i < a.Count; i++)
            {
                if (i > 0) sb.Append(',');
                W(sb, a[i]);
            }
            sb.Append(']');
            return;
        }
        JLit lit = v as JLit;
        if (lit != null) { sb.Append(lit.Text); return; }
        // Only int and long are written as bare integers. Other numeric types fall through to the
        // quoted-string case below.
        if (v is long || v is int) { sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture)); return; }
        if (v is double) { sb.Append(Float((double)v)); return; }
        // Anything unrecognised, null included, is written as a quoted string; null becomes "".
        sb.Append('"').Append(Esc(v == null ? "" : v.ToString())).Append('"');
    }

    // ---------------------------------------------------------------- writing (AHK scalar convention)

    // A scalar as plain text: a null is "", a literal is its own text, and a float
    // goes out at 17 significant digits.
    public static string Scalar(object v)
    {
        if (v == null) return "";
        if (v is string) return (string)v;
        if (v is long || v is int) return Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture);
        if (v is double) return Float((double)v);
        JLit lit = v as JLit;
        if (lit != null) return lit.Text;
        // A JObj or JArr has no scalar text, so asking for one throws.
        throw new InvalidOperationException("This value of type \"" +
            (v is JObj ? "Map" : v is JArr ? "Array" : v.GetType().Name) + "\" has no method named \"ToString\".");
    }

    public static string Float(double d)
    {
        if (double.IsNaN(d)) return "nan";
        if (double.IsPositiveInfinity(d)) return "inf";
        if (double.IsNegativeInfinity(d)) return "-inf";
        // 1.0 / -0.0 is negative infinity, which is how a negative zero keeps its sign: "-0.0".
        if (d == 0.0) return (1.0 / d < 0 ? "-" : "") + "0.0";
        // G17 round-trips any double. The exponent is then normalised to a lower-case "e", an
        // explicit sign and at least two digits, so a mantissa "1" with exponent "5" becomes
        // "1e+05".
        string s = d.ToString("G17", CultureInfo.InvariantCulture).Replace("E", "e");
        int ei = s.IndexOf('e');
        if (ei >= 0)
        {
            string mant = s.Substring(0, ei), exp = s.Substring(ei + 1);
            string sign = exp.StartsWith("-") ? "-" : "+";
            string dg = exp.TrimStart('+', '-').TrimStart('0');
            if (dg.Length < 2) dg = dg.PadLeft(2, '0');
            s = mant + "e" + sign + dg;
        }
        // ".0" is added only when there is neither a point nor an exponent, so 100.0 becomes
        // "100.0" while "1e+25" is left as it is.
        if (s.IndexOf('.') < 0 && s.IndexOf('e') < 0) s += ".0";
        return s;
    }

    public static string Esc(string s)
    {
        StringBuilder sb = new StringBuilder(s.Length + 8);
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c >= 32 && c <= 126) sb.Append(c);
                    else sb.Append("\\u").Append(((int)c).ToString("X4"));
                    break;
            }
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------- parser

    private sealed class Parser
    {
        readonly string s;
        readonly bool literal;
        public int Pos = 1;               // 1-based, as the code is ported from AHK

        public Parser(string text, bool lit) { s = text; literal = lit; }

        /// <summary>
        /// Out-of-range starts give "" instead of throwing, so lookahead checks at the end of the
        /// text simply fail to match.
        /// </summary>
        string Sub(int start, int len)
        {
            if (start < 1 || start > s.Length) return "";
            return s.Substring(start - 1, Math.Min(len, s.Length - start + 1));
        }

        public void Skip()
        {
            while (Pos <= s.Length)
            {
                char c = s[Pos - 1];
                if (c != ' ' && c != '\t' && c != '\n' && c != '\r') break;
                Pos++;
            }
        }

        public object Value(int depth)
        {
            // A value more than 64 levels below the top is refused, which keeps deep input from
            // exhausting the stack.
            if (depth > 64) throw new JsonError("nested too deeply");
            Skip();
            if (Pos > s.Length) throw new JsonError("unexpected end of text");
            char c = s[Pos - 1];
            if (c == '{') return Obj(depth);
            if (c == '[') return Arr(depth);
            if (c == '"') return Str();
            // Only the keyword itself is consumed. Text that follows it, as in "truex", is
            // rejected by whoever reads next.
            if (Sub(Pos, 4) == "true") { Pos += 4; return literal ? (object)True : 1L; }
            if (Sub(Pos, 5) == "false") { Pos += 5; return literal ? (object)False : 0L; }
            if (Sub(Pos, 4) == "null") { Pos += 4; return literal ? (object)Null : (object)""; }
            // Keywords are case-sensitive, so only the exact spellings above are accepted.
            int n = NumberLength(Sub(Pos, 400));
            if (n > 0) { string t = s.Substring(Pos - 1, n); Pos += n; return Number(t); }
            throw new JsonError("unexpected character '" + c + "' at position " + Pos);
        }

        // The length of the number at the start of w, by the JSON grammar proper:
        // an optional "-", an integer part with no leading zero (so "00" is not a
        // number), optionally ".digits", optionally "e±digits".
        static int NumberLength(string w)
        {
            int i = 0, n = w.Length;
            if (i < n && w[i] == '-') i++;
            if (i >= n || !IsDigit(w[i])) return 0;
            // A leading 0 ends the integer part, so in "0123" only "0" is taken and "123" is left
            // for the caller to reject.
            if (w[i] == '0') i++;
            else while (i < n && IsDigit(w[i])) i++;
            // A point must be followed by a digit; for "1." the number ends before the point.
            if (i + 1 < n && w[i] == '.' && IsDigit(w[i + 1]))
            {
                i += 2;
                while (i < n && IsDigit(w[i])) i++;
            }
            if (i < n && (w[i] == 'e' || w[i] == 'E'))
            {
                int j = i + 1;
                if (j < n && (w[j] == '+' || w[j] == '-')) j++;
                // An "e" without digits is not part of the number: "12e" gives length 2.
                if (j >= n || !IsDigit(w[j])) return i;
                while (j < n && IsDigit(w[j])) j++;
                i = j;
            }
            return i;
        }

        static bool IsDigit(char c) { return c >= '0' && c <= '9'; }

        static object Number(string t)
        {
            // Only text with no point and no exponent takes the integer path.
            if (t.IndexOf('.') < 0 && t.IndexOf('e') < 0 && t.IndexOf('E') < 0)
            {
                // An integer wraps around to 64 bits, as AutoHotkey's integers do.
                BigInteger i = BigInteger.Parse(t, CultureInfo.InvariantCulture);
                // Keeping the low 64 bits and reinterpreting them as signed gives the wrap-around:
                // 2^64 reads as 0, 2^63 as long.MinValue, and -1 stays -1.
                BigInteger u = i & new BigInteger(ulong.MaxValue);
                return (long)(ulong)u;
            }
            double d;
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            // A double that does not parse is treated as out of range and becomes the infinity of
            // its sign.
            return t.StartsWith("-") ? double.NegativeInfinity : double.PositiveInfinity;
        }

        object Obj(int depth)
        {
            JObj o = new JObj();
            Pos++;
            Skip();
            if (Sub(Pos, 1) == "}") { Pos++; return o; }
            while (true)
            {
                Skip();
                if (Sub(Pos, 1) != "\"") throw new JsonError("an object key (a string) was expected at position " + Pos);
                string key = Str();
                Skip();
                if (Sub(Pos, 1) != ":") throw new JsonError("':' expected at position " + Pos);
                Pos++;
                // A repeated key overwrites the earlier value, so the last one wins.
                o[key] = Value(depth + 1);
                Skip();
                string c = Sub(Pos, 1);
                // Pos moves past the separator before it is checked, which is why the error
                // reports Pos - 1. At the end of the text c is "", which also lands in the error.
                Pos++;
                if (c == ",") continue;
                if (c == "}") return o;
                throw new JsonError("',' or '}' expected at position " + (Pos - 1));
            }
        }

        object Arr(int depth)
        {
            JArr a = new JArr();
            Pos++;
            Skip();
            if (Sub(Pos, 1) == "]") { Pos++; return a; }
            while (true)
            {
                a.Add(Value(depth + 1));
                Skip();
                string c = Sub(Pos, 1);
                Pos++;
                if (c == ",") continue;
                if (c == "]") return a;
                throw new JsonError("',' or ']' expected at position " + (Pos - 1));
            }
        }

        // The index in seg of the first control character in it, or -1.
        // A string cannot contain one of those, backslash or not.
        static int ControlAt(string seg)
        {
            for (int i = 0; i < seg.Length; i++) if (seg[i] < ' ') return i;
            return -1;
        }

        string Str()
        {
            Pos++;
            StringBuilder sb = new StringBuilder();
            int n = s.Length;
            while (true)
            {
                if (Pos > n) throw new JsonError("unterminated string");
                // IndexOf takes a 0-based index, hence Pos - 1.
                int q = s.IndexOf('"', Pos - 1);
                if (q < 0) throw new JsonError("unterminated string");
                string seg = s.Substring(Pos - 1, q - (Pos - 1));
                int bs = seg.IndexOf('\\');
                if (bs < 0)
                {
                    // A run of characters with no backslash in it, up to the closing
                    // quote. A control character among them is refused.
                    int ctrl = ControlAt(seg);
                    if (ctrl >= 0) throw new JsonError("a control character inside a string at position " + (Pos + ctrl));
                    // q is 0-based and Pos 1-based, so q + 2 is the character just after the
                    // closing quote.
                    Pos = q + 2;
                    sb.Append(seg);
                    return sb.ToString();
                }
                string head = seg.Substring(0, bs);
                int ctlH = ControlAt(head);
                if (ctlH >= 0) throw new JsonError("a control character inside a string at position " + (Pos + ctlH));
                sb.Append(head);
                Pos += bs;                    // at the backslash
                string e = Sub(Pos + 1, 1);
                // Steps past the backslash and the escape letter. At the end of the text e is "",
                // which falls to the default case and is refused.
                Pos += 2;
                switch (e)
                {
                    case "\"": sb.Append('"'); break;
                    case "\\": sb.Append('\\'); break;
                    case "/": sb.Append('/'); break;
                    case "b": sb.Append('\b'); break;
                    case "f": sb.Append('\f'); break;
                    case "n": sb.Append('\n'); break;
                    case "r": sb.Append('\r'); break;
                    case "t": sb.Append('\t'); break;
                    case "u":
                        string h = Sub(Pos, 4);
                        if (h.Length != 4 || !IsHex(h)) throw new JsonError("a bad \\u escape at position " + Pos);
                        sb.Append((char)Convert.ToInt32(h, 16));
                        Pos += 4;
                        break;
                    default:
                        throw new JsonError("a bad escape '\\" + e + "' at position " + (Pos - 2));
                }
            }
        }

        static bool IsHex(string h)
        {
            foreach (char c in h)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F')) return false;
            return true;
        }
    }
}
