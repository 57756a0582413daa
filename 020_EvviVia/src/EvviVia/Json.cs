/*
 * Wraps one shared JavaScriptSerializer, limited to 4 MiB of text and 64 levels of nesting, to
 * parse JSON into dictionaries, write objects back out and build dictionaries from key/value
 * pairs. The typed getters read one key and fall back to a default when the dictionary, key or
 * value is missing or can't be used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace EvviVia
{
    // Thin JSON helpers over JavaScriptSerializer.
    internal static class Json
    {
        static readonly JavaScriptSerializer ser = new JavaScriptSerializer
        { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 64 };

        public static Dictionary<string, object> Parse(string text)
        {
            // Any exception thrown by the serializer, such as on malformed text, becomes a null
            // result.
            try { return ser.Deserialize<Dictionary<string, object>>(text); }
            catch { return null; }
        }
        public static string Write(object o) { return ser.Serialize(o); }

        public static Dictionary<string, object> Obj(params object[] kv)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            // Items are read as key, value pairs, so a trailing odd item is ignored: Obj("a", 1,
            // "b") gives {"a": 1}. A repeated key keeps its last value.
            for (int i = 0; i + 1 < kv.Length; i += 2) { d[(string)kv[i]] = kv[i + 1]; }
            return d;
        }

        // Typed getters with defaults.
        public static string Str(Dictionary<string, object> o, string k, string def = "")
        {
            object v; if (o == null || !o.TryGetValue(k, out v) || v == null) { return def; }
            return v.ToString();
        }
        public static long Int(Dictionary<string, object> o, string k, long def = 0)
        {
            object v; if (o == null || !o.TryGetValue(k, out v) || v == null) { return def; }
            // The value goes through its invariant string form and is parsed as a long, so "42"
            // gives 42, while 3.5 or "abc" give def.
            long n; return long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out n) ? n : def;
        }
        public static bool Bool(Dictionary<string, object> o, string k, bool def = false)
        {
            object v; if (o == null || !o.TryGetValue(k, out v) || v == null) { return def; }
            if (v is bool) { return (bool)v; }
            // A number counts as true when nonzero; strings such as "true" return def.
            if (v is int || v is long || v is double || v is decimal) { return Convert.ToDouble(v) != 0; }
            return def;
        }
        public static Dictionary<string, object> Sub(Dictionary<string, object> o, string k)
        {
            object v; if (o == null || !o.TryGetValue(k, out v)) { return null; }
            // A value that is present but isn't an object yields null.
            return v as Dictionary<string, object>;
        }
    }
}
