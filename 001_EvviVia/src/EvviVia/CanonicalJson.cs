// Canonical JSON: object keys sorted as ordinal strings, no whitespace,
// non-ASCII characters written as they are.

using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace EvviVia
{
    /// <summary>
    /// Produces one fixed text form of a value tree, so that signer and verifier hash the same
    /// string. Serialize creates a single StringBuilder, and WriteValue recurses into it.
    /// </summary>
    public static class CanonicalJson
    {
        public static string Serialize(object obj)
        {
            var sb = new StringBuilder();
            WriteValue(sb, obj);
            return sb.ToString();
        }

        /// <summary>
        /// The type checks run in an order that matters. Strings are caught before IEnumerable,
        /// because a string enumerates its chars. Dictionaries are caught before IEnumerable too,
        /// because every IDictionary is also enumerable.
        /// </summary>
        static void WriteValue(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }

            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }

            string s = v as string;
            if (s != null) { WriteString(sb, s); return; }

            var dict = v as IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                var keys = new System.Collections.Generic.List<string>();
                // Non-string keys are written and looked up by their ToString text.
                foreach (var k in dict.Keys) keys.Add(k.ToString());
                // An ordinal sort compares UTF-16 code units, so "B" (0x42) comes before "a"
                // (0x61). A culture-aware sort could order them differently and change the signed
                // bytes.
                keys.Sort(StringComparer.Ordinal);
                bool first = true;
                foreach (var k in keys)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, k);
                    sb.Append(':');
                    WriteValue(sb, dict[k]);
                }
                sb.Append('}');
                return;
            }

            var arr = v as IEnumerable;
            if (arr != null && !(v is string))
            {
                sb.Append('[');
                bool first = true;
                foreach (var item in arr)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, item);
                }
                sb.Append(']');
                return;
            }

            // Integers are printed with the invariant culture, so no group separators or
            // locale-specific minus sign reach the output.
            if (v is int || v is long || v is short || v is byte || v is sbyte || v is uint || v is ulong || v is ushort)
            { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }

            // The "R" format gives text that parses back to the same double, and the invariant
            // culture keeps '.' as the decimal point.
            if (v is double) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (v is float) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (v is decimal) { sb.Append(((decimal)v).ToString(CultureInfo.InvariantCulture)); return; }

            // Any other type, such as a DateTime or an enum, is written as a JSON string of its
            // ToString text.
            WriteString(sb, v.ToString());
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
