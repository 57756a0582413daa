/*
 * Turns a tree of dictionaries, lists, strings, booleans and numbers into one JSON string whose
 * text depends only on the content, so the same data always yields the same bytes to sign.
 * Serialize creates a StringBuilder and WriteValue recurses through the value, testing types in a
 * fixed order: null, bool, string, dictionary, other enumerables, integer types, floating and
 * decimal numbers, and finally ToString. Dictionary keys are sorted ordinally before output, and
 * WriteString escapes every key and string value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvviVia
{
    // Deterministic JSON serializer for licence token signing.
    // Keys are sorted ordinally at every level, no whitespace.
    public static class CanonicalJson
    {
        public static string Serialize(object obj)
        {
            StringBuilder sb = new StringBuilder();
            WriteValue(sb, obj);
            return sb.ToString();
        }

        static void WriteValue(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }

            if (v is bool) { bool b = (bool)v; sb.Append(b ? "true" : "false"); return; }

            string s;
            // Strings are matched before the IEnumerable test, because a string is also an
            // enumerable of chars and would otherwise come out as an array.
            if ((s = v as string) != null) { WriteString(sb, s); return; }

            IDictionary d = v as IDictionary;
            if (d != null)
            {
                sb.Append("{");
                List<string> keys = new List<string>();
                // Each key is turned into a string with ToString and sorted ordinally, so the
                // order ignores culture; for example "B" (0x42) sorts before "a" (0x61).
                foreach (object k in d.Keys) { keys.Add(k.ToString()); }
                keys.Sort(StringComparer.Ordinal);
                bool first = true;
                foreach (string k in keys)
                {
                    if (!first) { sb.Append(","); }
                    first = false;
                    WriteString(sb, k);
                    sb.Append(":");
                    // The value is looked up with the string form of the key.
                    WriteValue(sb, d[k]);
                }
                sb.Append("}");
                return;
            }

            IEnumerable arr = v as IEnumerable;
            if (arr != null && !(v is string))
            {
                sb.Append("[");
                bool first = true;
                foreach (object item in arr)
                {
                    if (!first) { sb.Append(","); }
                    first = false;
                    WriteValue(sb, item);
                }
                sb.Append("]");
                return;
            }

            // Number types (JavaScriptSerializer may give us int or long)
            if (v is int || v is long || v is short || v is byte || v is sbyte
                || v is uint || v is ulong || v is ushort)
            {
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            // The "R" round-trip format with invariant culture gives text that parses back to the
            // same double and always uses '.' as the decimal separator.
            if (v is double) { double d2 = (double)v; sb.Append(d2.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (v is float) { float f = (float)v; sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (v is decimal) { decimal m = (decimal)v; sb.Append(m.ToString(CultureInfo.InvariantCulture)); return; }

            // Anything else becomes a string
            WriteString(sb, v.ToString());
        }

        // JSON string escaping.
        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) { sb.AppendFormat("\\u{0:x4}", (int)c); }
                        else { sb.Append(c); }
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
