/*
 * Turns an object graph into compact JSON text, writing dictionary keys in ordinal order so that
 * equal content always gives the same string. Serialize owns one StringBuilder, and WriteValue
 * fills it by recursing on the runtime type of each value. WriteString quotes and escapes both
 * keys and text. The order of the type checks matters: a string is itself IEnumerable, and a
 * dictionary enumerates its entries, so both are tested before the generic list case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvviVia
{
    public static class CanonicalJson
    {
        /// <summary>
        /// Nested values share the one builder through the recursion, so nothing is allocated per
        /// level. For example, a dictionary holding b=1 and a=true comes out as {"a":true,"b":1}.
        /// </summary>
        public static string Serialize(object obj)
        {
            var sb = new StringBuilder();
            WriteValue(sb, obj);
            return sb.ToString();
        }

        private static void WriteValue(StringBuilder sb, object v)
        {
            if (v == null)
            {
                sb.Append("null");
                return;
            }

            if (v is bool)
            {
                bool b = (bool)v;
                sb.Append(b ? "true" : "false");
                return;
            }

            if (v is string)
            {
                WriteString(sb, (string)v);
                return;
            }

            if (v is IDictionary)
            {
                var d = (IDictionary)v;
                sb.Append("{");
                var keys = new List<string>();
                foreach (var k in d.Keys)
                    keys.Add(k.ToString());
                // Ordinal comparison sorts by UTF-16 code unit and ignores culture, so "B" comes
                // before "a". The output is then the same on every machine.
                keys.Sort(StringComparer.Ordinal);

                bool first = true;
                foreach (var k in keys)
                {
                    if (!first) sb.Append(",");
                    first = false;
                    WriteString(sb, k);
                    sb.Append(":");
                    // The sorted string form of the key is what is used for the lookup.
                    WriteValue(sb, d[k]);
                }
                sb.Append("}");
                return;
            }

            if (v is IEnumerable && !(v is string))
            {
                var list = (IEnumerable)v;
                sb.Append("[");
                bool first = true;
                foreach (var item in list)
                {
                    if (!first) sb.Append(",");
                    first = false;
                    WriteValue(sb, item);
                }
                sb.Append("]");
                return;
            }

            // The invariant culture keeps these digits free of group separators and
            // locale-specific signs.
            if (v is int || v is long || v is short || v is byte || v is sbyte || v is uint || v is ulong || v is ushort)
            {
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }

            if (v is double)
            {
                double d = (double)v;
                // The "R" format gives a string that parses back to the same double.
                sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }

            if (v is float)
            {
                float f = (float)v;
                sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
                return;
            }

            if (v is decimal)
            {
                decimal dec = (decimal)v;
                sb.Append(dec.ToString(CultureInfo.InvariantCulture));
                return;
            }

            // Any other type, such as an enum or a DateTime, falls back to its ToString() text
            // written as a JSON string.
            WriteString(sb, v.ToString());
        }

        private static void WriteString(StringBuilder sb, string s)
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
                        if (c < ' ')
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
