/*
 * Thin helpers over JavaScriptSerializer. Parse turns text into a tree of string-keyed
 * dictionaries, and the typed getters read one key with a fallback, so a missing key, null or
 * wrong type gives the default instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace EvviVia
{
    internal static class Json
    {
        /// <summary>
        /// Caps input at 4 MiB of JSON and 64 levels of nesting.
        /// </summary>
        static readonly JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 64 };

        public static Dictionary<string, object> Parse(string text)
        {
            // Any parse failure returns null rather than throwing.
            try { return ser.Deserialize<Dictionary<string, object>>(text); }
            catch { return null; }
        }

        public static string Write(object o) { return ser.Serialize(o); }

        public static Dictionary<string, object> Obj(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Arguments come as key, value pairs. A trailing odd element is ignored, and a
            // repeated key keeps its last value.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static string Str(Dictionary<string, object> o, string k, string def = "")
        {
            object v; return o != null && o.TryGetValue(k, out v) && v != null ? v.ToString() : def;
        }

        public static long Int(Dictionary<string, object> o, string k, long def = 0)
        {
            object v;
            long n;
            // Parses the value's invariant text, so 12.5 or "abc" fall back to def, while a
            // numeric string such as "42" is accepted.
            return o != null && o.TryGetValue(k, out v) && v != null
                && long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out n) ? n : def;
        }

        public static bool Bool(Dictionary<string, object> o, string k, bool def = false)
        {
            object v;
            if (o != null && o.TryGetValue(k, out v) && v != null)
            {
                if (v is bool) return (bool)v;
                // A number counts as true when non-zero. A string, even "true", falls back to def.
                if (v is int || v is long || v is double || v is decimal)
                    return Convert.ToDouble(v) != 0;
            }
            return def;
        }

        public static Dictionary<string, object> Sub(Dictionary<string, object> o, string k)
        {
            // Returns null when the key is missing or its value is not an object.
            object v; return o != null && o.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }
    }
}
