using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EvviVia.TalnoVo
{
    /// <summary>
    /// A calendar feed (.ics link or file) as a connector: its tools are answered here, from the
    /// file read through Ics, with the copy in cacheFile reused for five minutes as cal.next does.
    /// </summary>
    internal sealed class IcsConn : McpConn
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly string[] Forms = { "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd" };

        private readonly string title;
        private readonly string source;
        private readonly string cacheFile;

        public IcsConn(string name, string title, string source, string cacheFile) : base(name)
        {
            this.title = title;
            this.source = source;
            this.cacheFile = cacheFile;
        }

        /// <summary>
        /// A tool's answer: one text, marked as an error or not.
        /// </summary>
        public static Dictionary<string, object> Result(string text, bool isError)
        {
            return Json.Obj("content", new object[] { Json.Obj("type", "text", "text", text) }, "isError", isError);
        }

        private static Dictionary<string, object> Tool(string name, string description, Dictionary<string, object> props, params string[] required)
        {
            var schema = Json.Obj("type", "object", "properties", props);
            if (required.Length > 0) schema["required"] = required;
            return Json.Obj("name", name, "description", description, "inputSchema", schema,
                "annotations", Json.Obj("readOnlyHint", true, "openWorldHint", true));
        }

        /// <summary>
        /// The calendar is read once, so a link that does not answer shows here and not at the
        /// first question.
        /// </summary>
        public override bool Start(int ms)
        {
            string note;
            try { Ics.Fetch(source, cacheFile, out note); }
            catch (Exception e) { Error = "the calendar cannot be read: " + e.Message; return false; }
            var time = Json.Obj("type", "string", "description", "local time, yyyy-MM-dd or yyyy-MM-ddTHH:mm");
            Tools = new List<Dictionary<string, object>>
            {
                Tool("events", "The appointments in the calendar " + title + " between two local times (from defaults to now, to to 7 days after from), one a line with its times, title and place.",
                    Json.Obj("from", time, "to", time)),
                Tool("find", "The appointments in the calendar " + title + " whose title or place holds the text, from now on (days ahead, 365 when not given).",
                    Json.Obj("text", Json.Obj("type", "string"), "days", Json.Obj("type", "integer", "minimum", 1, "maximum", 3660)), "text"),
            };
            Error = "";
            Ready = true;
            return true;
        }

        public override Dictionary<string, object> Call(string tool, Dictionary<string, object> args, int ms, out string err)
        {
            err = "";
            DateTime now = DateTime.Now, from, to;
            string text = "";
            if (tool == "events")
            {
                if (!When(Json.Str(args, "from", ""), now, out from)) return Result("from is not a time of the form yyyy-MM-dd or yyyy-MM-ddTHH:mm.", true);
                if (!When(Json.Str(args, "to", ""), from.AddDays(7), out to)) return Result("to is not a time of the form yyyy-MM-dd or yyyy-MM-ddTHH:mm.", true);
                if (to <= from) return Result("to must come after from.", true);
            }
            else if (tool == "find")
            {
                text = Json.Str(args, "text", "").Trim();
                if (text == "") return Result("text is needed.", true);
                from = now;
                to = now.AddDays(Math.Max(1, Math.Min(3660, Json.Int(args, "days", 365))));
            }
            else return Result("The calendar " + title + " has no tool " + tool + ".", true);

            string note, body;
            try { body = Ics.Fetch(source, cacheFile, out note); }
            catch (Exception e) { return Result("The calendar " + title + " cannot be read: " + e.Message, true); }
            List<IcsOccurrence> occ = Ics.Occurrences(body, from, to, TimeZoneInfo.Local);
            if (text != "")
                occ = occ.Where(o => o.Summary.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 || o.Location.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            var b = new StringBuilder();
            b.Append("Calendar " + title + ", " + from.ToString("ddd d MMM yyyy HH:mm", Inv) + " to " + to.ToString("ddd d MMM yyyy HH:mm", Inv)
                + " (local time; now " + now.ToString("ddd d MMM HH:mm", Inv) + ")" + (text != "" ? ", holding \"" + text + "\"" : "") + ":\n");
            if (note != "") b.Append(note + "\n");
            if (occ.Count == 0) b.Append("No appointments.");
            foreach (IcsOccurrence o in occ) b.Append(Ics.Line(o, now) + "\n");
            return Result(b.ToString().TrimEnd('\n'), false);
        }

        private static bool When(string s, DateTime def, out DateTime t)
        {
            t = def;
            return s.Trim() == "" || DateTime.TryParseExact(s.Trim(), Forms, Inv, DateTimeStyles.None, out t);
        }
    }
}
