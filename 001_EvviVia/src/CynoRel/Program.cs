/*
 * Reads its first argument as a command and always prints one JSON object on standard output;
 * failures print ok:false with an error text. Accounts and calendar folders live under the Pim
 * folder of the data directory as key=value ini files, and each password is kept encrypted for the
 * current Windows user. connect finds a server's calendars and makes a folder for each, sync
 * reconciles each folder's .ics files with the server through DavClient and a per-folder
 * sync.state file, and disconnect unlinks them. freebusy, findtime and plan run the separate
 * engine program, parse its JSON, and build free time from one shared merge of busy intervals.
 * invite writes a request or reply .ics into an outbox folder and returns a mailto link. Serve
 * sets the static DataDir and Root once before any command runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using EvviVia;

namespace CynoRel
{
    /// <summary>
    /// The online half of calendars.  It opens CalDAV calendars and keeps
    /// them as ordinary .ics files in the Pim folder, syncing them both ways.
    ///
    /// Everything about what a calendar holds is asked of the calendar
    /// engine; this program does the conversation with the server, finds
    /// free time, plans tasks and writes invitations.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Every stamp is formatted and parsed with the invariant culture, so month names, digits
        /// and separators do not change with the user's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Empty until Serve sets it from ProGate.DataArg. Engine passes it to every engine call as
        /// --data, and Root is its Pim subfolder, so Account.Dir, CalendarDirs and StoreLock all
        /// depend on Serve having run first.
        /// </summary>
        private static string DataDir = "";
        private static string Root = "";
        private static string[] Args;

        // ------------------------------------------------------------------
        // The calendar engine is a separate program; events and tasks are
        // asked of it.
        // ------------------------------------------------------------------

        private static string EngineExe(string[] a)
        {
            // An explicit --engine path wins. Otherwise the engine is looked for in the parent of
            // this program's own folder.
            var e = Arg(a, "--engine", "");
            if (e != "") return e;
            // BaseDirectory ends with a separator, and GetParent of a path with a trailing
            // separator returns that same folder, so the separator is trimmed first to really step
            // one folder up.
            var parent = Directory.GetParent(
                AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'));
            if (parent != null) return Path.Combine(parent.FullName, "PriraRa.exe");
            // Only reached when the base directory has no parent, as on a drive root. The bare
            // name is then resolved against the current directory by File.Exists and
            // Process.Start.
            return "PriraRa.exe";
        }

        /// <summary>
        /// Wraps one argument in double quotes for a Windows command line, following the usual
        /// parsing rule that backslashes are literal except in a run directly before a quote. A
        /// null string gives an empty quoted argument.
        /// </summary>
        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (var c in s ?? "")
            {
                // Backslashes are counted instead of copied, because only the next character shows
                // whether they stand before a quote and must be doubled.
                if (c == '\\') { slashes++; continue; }
                // Before a quote, n backslashes become 2n+1: each one is doubled and one more
                // escapes the quote. Before anything else they stay n. For example, a\"b gives
                // a\\\"b inside the quotes, and say "hi" gives say \"hi\".
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                sb.Append(c);
            }
            // A trailing run is doubled because the closing quote comes next. C:\dir\ becomes
            // "C:\dir\\", which the receiving program reads back as C:\dir\.
            sb.Append('\\', slashes * 2);
            return sb.Append('"').ToString();
        }

        /// <summary>Runs the engine and returns the JSON it printed.</summary>
        private static string Engine(string[] a, params string[] args)
        {
            // Each call starts a fresh engine process. A missing executable raises DavException,
            // so Serve prints its message as the error.
            var exe = EngineExe(a);
            if (!File.Exists(exe)) throw new DavException("PriraRa.exe is not next to the program", 0);
            var sb = new StringBuilder();
            // Every argument is quoted separately and followed by --data. When the caller gave
            // --now, it is forwarded too, so the engine and this program agree on what "now" and
            // "today" are.
            foreach (var x in args) sb.Append(Quote(x)).Append(' ');
            sb.Append("--data ").Append(Quote(DataDir));
            var now = Arg(a, "--now", "");
            if (now != "") sb.Append(" --now ").Append(Quote(now));
            var psi = new ProcessStartInfo(exe, sb.ToString());
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            psi.StandardOutputEncoding = new UTF8Encoding(false);
            using (var p = Process.Start(psi))
            {
                // Standard output is read to the end before waiting, so the child cannot stall on
                // a full pipe. The 30-second wait therefore only starts once the engine has closed
                // its output.
                var output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(30000))
                {
                    try { p.Kill(); } catch (Exception) { }
                    throw new DavException("the calendar engine did not answer", 0);
                }
                // The trimmed text is what callers hand to Json.Parse.
                return output.Trim();
            }
        }

        // ------------------------------------------------------------------
        // Finding a time.
        // ------------------------------------------------------------------

        private sealed class Span
        {
            /// <summary>
            /// S is the start and E the end, both as local wall-clock times. Merge widens E in
            /// place on the spans it keeps.
            /// </summary>
            public DateTime S, E;
            public Span(DateTime s, DateTime e) { S = s; E = e; }
        }

        /// <summary>
        /// Accepts basic-format stamps with seconds, with minutes only, date only, or with a
        /// trailing Z. No time-zone conversion happens here. Any other text, including an empty
        /// string from a missing argument, throws DavException("bad date ..."), which ends the
        /// whole command with that message.
        /// </summary>
        private static DateTime ParseStamp(string s)
        {
            DateTime d;
            string[] fmts = { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm", "yyyyMMdd", "yyyyMMdd'T'HHmmss'Z'" };
            if (DateTime.TryParseExact(s, fmts, Inv, DateTimeStyles.None, out d)) return d;
            throw new DavException("bad date " + s, 0);
        }

        private static string Stamp(DateTime d)
        {
            // The local stamp with seconds and no zone suffix. Every start and end in this
            // program's JSON output uses this form.
            return d.ToString("yyyyMMdd'T'HHmmss", Inv);
        }

        /// <summary>
        /// Reads the value as local wall time on this machine and converts it to UTC in the Z form
        /// that freebusy files use.
        /// </summary>
        private static string Utc(DateTime local)
        {
            return TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(local, DateTimeKind.Unspecified),
                TimeZoneInfo.Local).ToString("yyyyMMdd'T'HHmmss'Z'", Inv);
        }

        /// <summary>
        /// The reverse of Utc: a UTC reading becomes local wall time, so spans from other people's
        /// files line up with this calendar's local spans.
        /// </summary>
        private static DateTime FromUtc(DateTime utc)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.Local);
        }

        /// <summary>
        /// Sorts the given list in place by start, then folds each span into the last one kept
        /// whenever it begins no later than that span's end. For example, 9-10, 9:30-11 and 11-12
        /// become a single 9-12. The spans returned are new objects, sorted and non-overlapping.
        /// </summary>
        private static List<Span> Merge(List<Span> l)
        {
            l.Sort(delegate(Span a, Span b) { return a.S.CompareTo(b.S); });
            var r = new List<Span>();
            foreach (var s in l)
            {
                // Spans with no length, or ending before they start, are dropped. One example is a
                // freebusy period whose duration Dur could not read.
                if (s.E <= s.S) continue;
                // The <= makes spans that merely touch join as well, so 9-10 followed by 10-11
                // gives 9-11.
                if (r.Count > 0 && s.S <= r[r.Count - 1].E)
                {
                    if (s.E > r[r.Count - 1].E) r[r.Count - 1].E = s.E;
                }
                else r.Add(new Span(s.S, s.E));
            }
            return r;
        }

        /// <summary>Busy time comes out of the calendar itself, so it can
        /// never disagree with what the rest of SlyPilot believes about that
        /// calendar.</summary>
        private static List<Span> BusyOf(string[] a, DateTime from, DateTime to)
        {
            // The engine is asked by day only, so whole days from the date of from through the
            // date of to are covered, whatever times the caller gave.
            var j = Json.Parse(Engine(a, "event", "list",
                "--from", from.ToString("yyyyMMdd", Inv), "--to", to.ToString("yyyyMMdd", Inv)));
            var l = new List<Span>();
            if (j == null || !j.ContainsKey("events")) return l;
            foreach (var o in (System.Collections.IEnumerable)j["events"])
            {
                var e = o as Dictionary<string, object>;
                // All-day events never block time, so a day-long marker does not make the whole
                // day look taken.
                if (e == null || Json.Int(e, "allDay", 0) == 1) continue;
                // "Free" on an event is a statement that you remain bookable.
                if (e.ContainsKey("busy") && Json.Int(e, "busy", 0) == 0) continue;
                // An event that lacks start or end makes ParseStamp throw, and the command fails
                // rather than guessing its length.
                l.Add(new Span(ParseStamp(Json.Str(e, "start", "")),
                               ParseStamp(Json.Str(e, "end", ""))));
            }
            // The sorted, non-overlapping result is what the block walk in FindTime depends on.
            return Merge(l);
        }

        /// <summary>
        /// Time somebody else has marked off, from a published free / busy
        /// file.  Only the spans are needed, so a plain scan of the unfolded
        /// FREEBUSY lines is enough.
        /// </summary>
        private static List<Span> ReadFreeBusy(string file)
        {
            // A missing file raises DavException, so findtime fails with that message rather than
            // ignoring the person.
            var l = new List<Span>();
            if (!File.Exists(file)) throw new DavException("no such free / busy file", 0);
            // Folded continuation lines begin with a space. Removing each line break together with
            // that space joins every property back onto one line before the regex runs.
            var text = File.ReadAllText(file, new UTF8Encoding(false))
                .Replace("\r\n ", "").Replace("\n ", "");
            // Multiline and case-insensitive. Group 1 holds any parameters between FREEBUSY and
            // the colon, and group 2 holds the comma-separated periods.
            foreach (Match m in Regex.Matches(text, @"(?mi)^FREEBUSY([^:\r\n]*):([^\r\n]+)"))
            {
                // Periods marked FBTYPE=FREE are skipped. Every other type, and a line with no
                // type at all, counts as busy.
                if (m.Groups[1].Value.ToUpperInvariant().Contains("FBTYPE=FREE")) continue;
                foreach (var span in m.Groups[2].Value.Split(','))
                {
                    // A period is either start/end or start/duration. Text without exactly one
                    // slash, or with an unreadable start, is skipped quietly.
                    var parts = span.Trim().Split('/');
                    if (parts.Length != 2) continue;
                    DateTime start;
                    if (!TryStamp(parts[0], out start)) continue;
                    DateTime end;
                    if (parts[1].StartsWith("P", StringComparison.OrdinalIgnoreCase))
                    {
                        end = start + Dur(parts[1]);
                    }
                    else if (!TryStamp(parts[1], out end)) continue;
                    // The Z on the start alone decides whether both ends are converted from UTC to
                    // local time.
                    bool utc = parts[0].EndsWith("Z", StringComparison.OrdinalIgnoreCase);
                    l.Add(new Span(utc ? FromUtc(start) : start, utc ? FromUtc(end) : end));
                }
            }
            // Not merged here: FindTime adds these spans to the calendar's own and merges them all
            // at once.
            return l;
        }

        /// <summary>
        /// Only full date-times are accepted: seconds with or without Z, or minutes with Z. A
        /// date-only stamp fails, and its period is skipped.
        /// </summary>
        private static bool TryStamp(string s, out DateTime d)
        {
            return DateTime.TryParseExact(s.Trim(),
                new[] { "yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm'Z'" },
                Inv, DateTimeStyles.None, out d);
        }

        /// <summary>
        /// Reads day and time parts of an ISO 8601 duration. For example, P1DT2H30M gives one day,
        /// two hours and thirty minutes. A duration with weeks, or any other form the pattern does
        /// not match, gives zero.
        /// </summary>
        private static TimeSpan Dur(string iso)
        {
            var m = Regex.Match(iso.ToUpperInvariant(),
                @"^P(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$");
            if (!m.Success) return TimeSpan.Zero;
            Func<int, int> g = delegate(int i)
            {
                int n;
                return int.TryParse(m.Groups[i].Value, out n) ? n : 0;
            };
            // Parts that are absent read as 0. The TimeSpan constructor carries overflow, so PT90M
            // comes out as one hour thirty minutes.
            return new TimeSpan(g(1), g(2), g(3), g(4));
        }

        /// <summary>
        /// The busy time of this calendar between two moments, as JSON, and
        /// with --ics also as a published VFREEBUSY file that gives away
        /// nothing but the busy blocks.
        /// </summary>
        private static int FreeBusy(string[] a)
        {
            // Both --from and --to are required: without them ParseStamp throws and the command
            // prints "bad date".
            var from = ParseStamp(Arg(a, "--from", ""));
            var to = ParseStamp(Arg(a, "--to", ""));
            var busy = BusyOf(a, from, to);
            var ics = Arg(a, "--ics", "");
            if (ics != "")
            {
                var sb = new StringBuilder("BEGIN:VCALENDAR\r\nVERSION:2.0\r\n"
                    + "PRODID:-//SlyPilot//FreeBusy//EN\r\nMETHOD:PUBLISH\r\nBEGIN:VFREEBUSY\r\n");
                var me = Arg(a, "--me", "");
                // An ORGANIZER is written only when --me has at least one character before its @.
                if (me.IndexOf('@') > 0) sb.Append("ORGANIZER:mailto:").Append(me).Append("\r\n");
                sb.Append("DTSTAMP:").Append(DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", Inv)).Append("\r\n");
                // The published file gives every time in UTC with Z, so a reader in another zone
                // places it correctly. The JSON below uses local stamps instead.
                sb.Append("DTSTART:").Append(Utc(from)).Append("\r\nDTEND:").Append(Utc(to)).Append("\r\n");
                foreach (var s in busy)
                    sb.Append("FREEBUSY;FBTYPE=BUSY:").Append(Utc(s.S)).Append('/').Append(Utc(s.E)).Append("\r\n");
                sb.Append("END:VFREEBUSY\r\nEND:VCALENDAR\r\n");
                File.WriteAllText(ics, sb.ToString(), new UTF8Encoding(false));
            }
            var o = new StringBuilder("{\"ok\":true,\"busy\":[");
            int n = 0;
            foreach (var s in busy)
                o.Append(n++ > 0 ? "," : "").Append("{\"start\":").Append(J(Stamp(s.S)))
                 .Append(",\"end\":").Append(J(Stamp(s.E))).Append("}");
            Console.WriteLine(o.Append("]}").ToString());
            return 0;
        }

        /// <summary>
        /// Working hours default to 9-17 and stay that way when the text does not match. A match
        /// becomes fractional hours: "8:30-17" gives from 8.5 and to 17.
        /// </summary>
        private static void ParseHours(string h, out double from, out double to)
        {
            from = 9; to = 17;
            var m = Regex.Match(h ?? "", @"^\s*(\d{1,2})(?::(\d{2}))?\s*-\s*(\d{1,2})(?::(\d{2}))?\s*$");
            if (!m.Success) return;
            from = int.Parse(m.Groups[1].Value) + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) / 60.0 : 0);
            to = int.Parse(m.Groups[3].Value) + (m.Groups[4].Success ? int.Parse(m.Groups[4].Value) / 60.0 : 0);
        }

        /// <summary>
        /// Suggests meeting times between --from and --to, either as fixed-length slots or, with
        /// --blocks 1, as whole free stretches per day.
        /// </summary>
        private static int FindTime(string[] a)
        {
            var from = ParseStamp(Arg(a, "--from", ""));
            var to = ParseStamp(Arg(a, "--to", ""));
            int minutes, step, perday, limit;
            // Unreadable values, and values below the minimum, fall back to the default rather
            // than failing. A --minutes of 3, for example, becomes 60.
            if (!int.TryParse(Arg(a, "--minutes", "60"), out minutes) || minutes < 5) minutes = 60;
            if (!int.TryParse(Arg(a, "--step", "30"), out step) || step < 5) step = 30;
            if (!int.TryParse(Arg(a, "--perday", "3"), out perday) || perday < 1) perday = 3;
            if (!int.TryParse(Arg(a, "--limit", "12"), out limit) || limit < 1) limit = 12;
            double ds, de;
            ParseHours(Arg(a, "--hours", "9-17"), out ds, out de);
            // A string of weekday digits. The default 12345 allows Monday through Friday.
            var days = Arg(a, "--days", "12345");
            var now = DateTime.Now;
            var nowArg = Arg(a, "--now", "");
            if (nowArg != "") now = ParseStamp(nowArg);

            var busy = BusyOf(a, from, to);
            // Unlike Arg, which returns only the first match, this scans for every --other, so any
            // number of other people's freebusy files can be combined.
            for (int i = 0; i + 1 < a.Length; i++)
                if (a[i] == "--other") busy.AddRange(ReadFreeBusy(a[i + 1]));
            // Merged again because the added spans are neither sorted nor free of overlaps.
            busy = Merge(busy);

            var found = new List<Span>();
            var wantBlocks = Arg(a, "--blocks", "0") == "1";

            // The day of --to itself is never examined, and the walk stops as soon as limit
            // suggestions exist.
            for (var day = from.Date; day < to.Date && found.Count < limit; day = day.AddDays(1))
            {
                int wd = (int)day.DayOfWeek;
                // DayOfWeek counts Sunday as 0. Sunday therefore matches either 0 or 7 in --days,
                // so both weekday conventions work.
                string dn = wd.ToString(Inv), iso = wd == 0 ? "7" : dn;
                if (days.IndexOf(dn, StringComparison.Ordinal) < 0 && days.IndexOf(iso, StringComparison.Ordinal) < 0) continue;

                // ds and de are fractional hours, so 8.5 lands at 8:30.
                var dayStart = day.AddHours(ds);
                var dayEnd = day.AddHours(de);

                if (wantBlocks)
                {
                    // Consecutive free stretches of this day - "with whom is
                    // the largest block free for me?"
                    var cur = dayStart;
                    // When the working day has already begun, the start moves to the next step
                    // boundary counted from midnight. For example, now at 10:07 with step 30 gives
                    // 607 minutes, rounded up to 630, which is 10:30.
                    if (cur < now)
                    {
                        var wasted = now - day;
                        cur = day.AddMinutes(Math.Ceiling(wasted.TotalMinutes / step) * step);
                    }
                    // Walks the sorted busy spans. The gap from cur to the start of each span
                    // reaching into the day is a free stretch, kept when it is at least --minutes
                    // long.
                    foreach (var b in busy)
                    {
                        if (cur >= dayEnd) break;
                        if (b.E <= cur || b.S >= dayEnd) continue;
                        var stretchEnd = b.S < dayEnd ? b.S : dayEnd;
                        var len = stretchEnd - cur;
                        if (len.TotalMinutes >= minutes && found.Count < limit)
                            found.Add(new Span(cur, stretchEnd));
                        // The free stretch resumes where the busy span ends. Spans that ended
                        // before cur leave cur where it is.
                        if (b.E > cur) cur = b.E;
                    }
                    // What remains after the last busy span, up to the end of working hours, is
                    // the final candidate stretch.
                    if (cur < dayEnd)
                    {
                        var len = dayEnd - cur;
                        if (len.TotalMinutes >= minutes && found.Count < limit) found.Add(new Span(cur, dayEnd));
                    }
                    continue;
                }

                // Slot mode: at most perday suggestions per day, each exactly --minutes long.
                int inDay = 0;
                // Nothing before "now": a suggestion that has already
                // happened is not a suggestion.
                DateTime prevPick = DateTime.MinValue;
                // Candidate starts step through the working hours in step-minute increments for as
                // long as a whole slot still fits before dayEnd.
                for (var cur = dayStart;
                     cur.AddMinutes(minutes) <= dayEnd && inDay < perday && found.Count < limit;
                     cur = cur.AddMinutes(step))
                {
                    // A start earlier than the end of the last pick on this day is skipped, so
                    // slots on the same day never overlap.
                    if (cur < now || cur < prevPick) continue;
                    var curEnd = cur.AddMinutes(minutes);
                    bool clash = false;
                    // The test is half-open, so a slot that ends exactly when a busy span begins
                    // still counts as free.
                    foreach (var b in busy) if (cur < b.E && curEnd > b.S) { clash = true; break; }
                    if (clash) continue;
                    found.Add(new Span(cur, curEnd));
                    inDay++;
                    prevPick = curEnd;  // back-to-back, never two that overlap
                }
            }

            // Output lists suggestions in the order found: by day, then by time within the day.
            var o = new StringBuilder("{\"ok\":true,\"slots\":[");
            int n = 0;
            foreach (var s in found)
                o.Append(n++ > 0 ? "," : "").Append("{\"start\":").Append(J(Stamp(s.S)))
                 .Append(",\"end\":").Append(J(Stamp(s.E))).Append("}");
            Console.WriteLine(o.Append("]}").ToString());
            return 0;
        }

        /// <summary>
        /// The day's open tasks, laid into the open time of the coming days
        /// in priority order.
        ///
        /// The time that is already taken comes out of the ordinary engine by
        /// asking for it, so it can never disagree with what Calendar shows.
        /// For every task the caller gets back where it will go, or finds it
        /// in the left-over list.
        /// </summary>
        private static int Plan(string[] a)
        {
            // --now overrides the clock. Engine forwards the same value, so the engine's "today"
            // list agrees with the times planned here.
            var now = DateTime.Now;
            var nowArg = Arg(a, "--now", "");
            if (nowArg != "") now = ParseStamp(nowArg);
            // --day chooses the first day to plan, with its time of day dropped. Without it,
            // planning starts today.
            var day = Arg(a, "--day", "") == "" ? now.Date : ParseStamp(Arg(a, "--day", "")).Date;
            int span, step, sessions, defaultEst;
            // --span counts working days to search, default 2, and --step is the grid in minutes
            // that slots start on and estimates are rounded to.
            if (!int.TryParse(Arg(a, "--span", "2"), out span) || span < 1) span = 2;
            if (!int.TryParse(Arg(a, "--step", "15"), out step) || step < 5) step = 15;
            if (!int.TryParse(Arg(a, "--default", "30"), out defaultEst) || defaultEst < 5) defaultEst = 30;
            double ds, de;
            ParseHours(Arg(a, "--hours", "9-17"), out ds, out de);
            var days = Arg(a, "--days", "12345");

            // Everything already in the way, and the titles of the events
            // that already reserve time for a task.
            var from = day;
            // The window runs span plus seven days, so that busy time also covers the days added
            // when non-working days stretch a task's reach.
            var to = from.AddDays(span + 7);
            var busy = BusyOf(a, from, to);
            var busyEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A second engine call for the same window keeps every event's title, including
            // all-day and free events, which BusyOf leaves out.
            var raw = Json.Parse(Engine(a, "event", "list",
                "--from", from.ToString("yyyyMMdd", Inv), "--to", to.ToString("yyyyMMdd", Inv)));
            if (raw != null && raw.ContainsKey("events"))
                foreach (var o in (System.Collections.IEnumerable)raw["events"])
                {
                    var e = o as Dictionary<string, object>;
                    if (e != null) busyEvents.Add(Json.Str(e, "title", ""));
                }

            var jobs = new List<Dictionary<string, object>>();
            // Only the engine's "today" smart list is planned.
            var listed = Json.Parse(Engine(a, "task", "list", "--smart", "today"));
            if (listed != null && listed.ContainsKey("items"))
                foreach (var o in (System.Collections.IEnumerable)listed["items"])
                {
                    var t = o as Dictionary<string, object>;
                    if (t == null) continue;
                    // Subtasks, meaning items with a parent, and anything not open are not
                    // planned.
                    if (Json.Str(t, "parent", "") != "" || Json.Str(t, "status", "") != "open") continue;
                    // The title match is case-insensitive, so a task whose title equals any
                    // event's title in the window is taken as already booked.
                    if (busyEvents.Contains(Json.Str(t, "title", ""))) continue; // already reserved once
                    jobs.Add(t);
                }
            // Overdue first, then priority, then the earliest deadline.
            jobs.Sort(delegate(Dictionary<string, object> x, Dictionary<string, object> y)
            {
                string dx = Json.Str(x, "due", ""), dy = Json.Str(y, "due", "");
                // Rank 0 means overdue: the first eight characters of the due stamp, read as
                // yyyyMMdd, are before today. Ordinal comparison of such strings orders them like
                // dates.
                int rx = dx != "" && string.CompareOrdinal(dx.Substring(0, 8), now.ToString("yyyyMMdd", Inv)) < 0 ? 0 : 1;
                int ry = dy != "" && string.CompareOrdinal(dy.Substring(0, 8), now.ToString("yyyyMMdd", Inv)) < 0 ? 0 : 1;
                if (rx != ry) return rx.CompareTo(ry);
                long px = Json.Int(x, "prio", 0), py = Json.Int(y, "prio", 0);
                // A priority of 0 means none and is treated as 99, so it sorts after every set
                // priority.
                if (px == 0) px = 99; if (py == 0) py = 99;
                if (px != py) return px.CompareTo(py);
                // Ties fall to the due text compared ordinally, so a task with no due date sorts
                // before one with a date.
                return string.CompareOrdinal(dx, dy);
            });

            // Each placed task is added to this list, so tasks planned later cannot take the same
            // time.
            busy = new List<Span>(busy);  // grows as the day fills up
            var plans = new StringBuilder("{\"ok\":true,\"plans\":[");
            var left = new StringBuilder();
            int np = 0, nl = 0;

            foreach (var t in jobs)
            {
                // A missing estimate, or one under 5 minutes, uses --default. The result is
                // rounded up to the step: 40 minutes with step 15 becomes 45.
                int est = (int)Json.Int(t, "estimate", 0);
                if (est < 5) est = defaultEst;
                est = (int)(Math.Ceiling(est / (double)step) * step);

                Span pick = null;
                // reach starts at --span for each task and grows only inside this search, so one
                // task's skipped weekends do not change the next task's search.
                for (int k = 0, reach = span; k < reach && pick == null; k++)
                {
                    var candidateDay = day.AddDays(k);
                    int wd = (int)candidateDay.DayOfWeek;
                    string dn = wd.ToString(Inv), iso = wd == 0 ? "7" : dn;
                    // A non-working day does not count toward --span: this task's reach grows by
                    // one, and the search stops once it passes 10.
                    if (days.IndexOf(dn, StringComparison.Ordinal) < 0 && days.IndexOf(iso, StringComparison.Ordinal) < 0) { reach++; if (reach > 10) break; continue; }

                    var dayStart = candidateDay.AddHours(ds);
                    var dayEnd = candidateDay.AddHours(de);
                    var cur = dayStart;
                    // Only on today's date does the search start at the next step boundary after
                    // now. Other days start at the beginning of working hours.
                    if (now > cur && candidateDay == now.Date)
                    {
                        double wasted = (now - candidateDay).TotalMinutes;
                        cur = candidateDay.AddMinutes(Math.Ceiling(wasted / step) * step);
                    }
                    // The first slot that fits without a clash wins, so each task lands as early
                    // as possible.
                    for (var slotStart = cur; slotStart.AddMinutes(est) <= dayEnd; slotStart = slotStart.AddMinutes(step))
                    {
                        var slotEnd = slotStart.AddMinutes(est);
                        bool clash = false;
                        foreach (var b in busy) if (slotStart < b.E && slotEnd > b.S) { clash = true; break; }
                        if (!clash) { pick = new Span(slotStart, slotEnd); break; }
                    }
                }

                var dueText = Json.Str(t, "due", "");
                if (pick == null)
                {
                    // Nowhere big enough - it belongs in the left-over list,
                    // not on a line of its own with nothing against it.
                    left.Append(nl++ > 0 ? "," : "").Append("{\"id\":").Append(J(Json.Str(t, "id", "")))
                        .Append(",\"title\":").Append(J(Json.Str(t, "title", ""))).Append("}");
                    continue;
                }

                busy.Add(pick);

                // Did it land after it was due?
                // Due stamps are either a day ("yyyyMMdd") or a moment
                // ("yyyyMMddThhmmss") - told apart by their length.
                bool late = false;
                // A due stamp with a time is late when the slot ends after it. A date-only due is
                // late when the slot starts on a later date, so any time on the due day itself
                // counts as on time.
                if (dueText.Length >= 15)
                {
                    DateTime due;
                    if (DateTime.TryParseExact(dueText, "yyyyMMdd'T'HHmmss", Inv, DateTimeStyles.None, out due))
                        late = pick.E > due;
                }
                else if (dueText.Length == 8)
                {
                    // For example, due on a Monday and placed on the Tuesday gives late 1.
                    late = pick.S.Date > ParseStamp(dueText).Date;
                }
                plans.Append(np++ > 0 ? "," : "").Append("{\"id\":").Append(J(Json.Str(t, "id", "")))
                     .Append(",\"title\":").Append(J(Json.Str(t, "title", "")))
                     .Append(",\"start\":").Append(J(Stamp(pick.S)))
                     .Append(",\"end\":").Append(J(Stamp(pick.E)))
                     .Append(",\"late\":").Append(late ? 1 : 0).Append("}");
            }

            // Every task on the list appears exactly once: in plans with its slot, or in left with
            // its id and title.
            Console.WriteLine(plans.Append("],\"left\":[").Append(left).Append("]}").ToString());
            return 0;
        }

        // ------------------------------------------------------------------
        // Asking a meeting - without opening a second mail program.
        //
        // A calendar file only persuades people once it arrives *as* an
        // invitation, so an invitation has to carry METHOD:REQUEST, and the
        // reply METHOD:REPLY.
        //
        // The file is left in the outbox folder, and a mailto address with
        // the subject and text is handed back for the mail client.
        // ------------------------------------------------------------------

        private static string FindEventFile(string uid)
        {
            // Looks through every calendar folder for the first .ics whose name is the uid itself
            // or its SafeName form, which is the name sync gives a downloaded item. Returns null
            // when there is no calendars folder or no match.
            var calsDir = Path.Combine(Root, "calendars");
            if (!Directory.Exists(calsDir)) return null;
            foreach (var dir in Directory.GetDirectories(calsDir))
                foreach (var f in Directory.GetFiles(dir, "*.ics"))
                {
                    var n = Path.GetFileNameWithoutExtension(f);
                    if (n == uid || n == SafeName(uid)) return f;
                }
            return null;
        }

        /// <summary>
        /// An all-day event shows its weekday, day, month and year followed by "(all day)". A timed
        /// event shows the start date and time, then the end time alone when it is the same day, or
        /// the end date and time otherwise.
        /// </summary>
        private static string Pretty(string startStamp, string endStamp, bool allDay)
        {
            var s = ParseStamp(startStamp);
            var e = ParseStamp(endStamp);
            if (allDay) return s.ToString("ddd d MMM yyyy", Inv) + " (all day)";
            return s.ToString("ddd d MMM yyyy HH:mm", Inv)
                + "-" + (e.Date == s.Date ? e.ToString("HH:mm", Inv) : e.ToString("ddd d MMM HH:mm", Inv));
        }

        private static int Invite(string[] a)
        {
            var kind = Arg(a, "--kind", "request");
            var uid = Arg(a, "--id", "");
            // The address is trimmed and lower-cased. It excludes the sender from the recipients
            // and becomes the ATTENDEE in a reply.
            var me = Arg(a, "--me", "").Trim().ToLowerInvariant();
            var myName = Arg(a, "--name", "");
            var comment = Arg(a, "--comment", "");
            var status = Arg(a, "--status", "accepted").ToLowerInvariant();
            // Missing input returns exit code 2. An event that cannot be found returns 1.
            if (uid == "" || me.IndexOf('@') <= 0)
                { Console.WriteLine("{\"ok\":false,\"error\":\"the event and your e-mail address are needed\"}"); return 2; }

            var file = FindEventFile(uid);
            if (file == null)
                { Console.WriteLine("{\"ok\":false,\"error\":\"no event with that id\"}"); return 1; }

            // Title, place, link, times and attendees come from the engine, while the raw file
            // text supplies the .ics that is rewritten or quoted.
            var ev = Json.Parse(Engine(a, "event", "get", "--id", uid));
            var item = ev == null ? null : Json.Sub(ev, "item");
            if (item == null)
                { Console.WriteLine("{\"ok\":false,\"error\":\"the calendar engine did not find that event\"}"); return 1; }

            var title = Json.Str(item, "title", "");
            var loc = Json.Str(item, "loc", "");
            var link = Json.Str(item, "link", "");
            var when = Pretty(Json.Str(item, "start", ""), Json.Str(item, "end", ""), Json.Int(item, "allDay", 0) == 1);

            var ics = File.ReadAllText(file, new UTF8Encoding(false));
            var attDir = Path.Combine(Root, "outbox");
            Directory.CreateDirectory(attDir);

            var body = new StringBuilder();
            string subject, to, file2;
            var organizer = "";
            var organizerInfo = Json.Sub(item, "organizer");
            if (organizerInfo != null) organizer = Json.Str(organizerInfo, "email", "");

            var people = new List<string>();
            var named = new List<string>();
            // named lists every attendee, the sender included, for the mail text. people holds
            // only the addresses the invitation is sent to.
            if (item.ContainsKey("attendees"))
                foreach (var o in (System.Collections.IEnumerable)item["attendees"])
                {
                    var k = o as Dictionary<string, object>;
                    if (k == null) continue;
                    var em = Json.Str(k, "email", "");
                    var nm = Json.Str(k, "name", "");
                    named.Add(nm != "" ? nm + " <" + em + ">" : em);
                    if (!string.Equals(em, me, StringComparison.OrdinalIgnoreCase)) people.Add(em);   // the people it is sent *to*
                }

            if (kind == "request")
            {
                if (people.Count == 0)
                    { Console.WriteLine("{\"ok\":false,\"error\":\"the event has no attendees to invite\"}"); return 1; }
                subject = "Invitation: " + title;
                to = string.Join(",", people.ToArray());
                // It is a request to be answered, not a statement of fact.
                var changed = Regex.Replace(ics, @"(?im)^METHOD:[^\r\n]*\r?\n", "");
                changed = Regex.Replace(changed, @"(?im)^(VERSION:2\.0\r?\n)", "$1METHOD:REQUEST\r\n");
                body.Append(title).Append("\r\n\r\nWhen: ").Append(when);
                if (loc != "") body.Append("\r\nWhere: ").Append(loc);
                if (link != "") body.Append("\r\nJoin: ").Append(link);
                if (named.Count > 0) body.Append("\r\nWith: ").Append(string.Join(", ", named.ToArray()));
                body.Append("\r\n\r\nThe invitation file is attached, so that your calendar can answer by itself.");
                // Overwrites any earlier attempt at this invitation.
                file2 = Path.Combine(attDir, SafeName(uid) + "-request.ics");
                File.WriteAllText(file2, changed, new UTF8Encoding(false));
            }
            else
            {
                // An answer goes to the organiser and to nobody else.
                if (organizer == "")
                    { Console.WriteLine("{\"ok\":false,\"error\":\"that event has no organiser to answer\"}"); return 1; }
                // The status is matched by prefix: anything starting "acc" accepts, "dec"
                // declines, and every other value answers tentatively.
                var part = status.StartsWith("acc") ? "ACCEPTED" : status.StartsWith("dec") ? "DECLINED" : "TENTATIVE";
                subject = (part == "ACCEPTED" ? "Accepted" : part == "DECLINED" ? "Declined" : "Tentative") + ": " + title;
                to = organizer;
                var reply = new StringBuilder();
                reply.Append("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//SlyPilot//CynoRel 1//EN\r\nMETHOD:REPLY\r\nBEGIN:VEVENT\r\n");
                // The UID and the engine's sequence number tie this reply to the organiser's
                // current version of the event.
                reply.Append("UID:").Append(uid).Append("\r\nDTSTAMP:").Append(DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", Inv)).Append("\r\n");
                reply.Append("SEQUENCE:").Append(Json.Int(item, "sequence", 0)).Append("\r\n");
                reply.Append("ORGANIZER:mailto:").Append(organizer).Append("\r\n");
                // Semicolons and colons in the name become spaces and quotes are dropped, so the
                // CN parameter cannot break the ATTENDEE line's syntax.
                reply.Append("ATTENDEE;").Append(myName != "" ? "CN=" + myName.Replace(";", " ").Replace(":", " ").Replace("\"", "") + ";" : "")
                     .Append("PARTSTAT=").Append(part).Append(":mailto:").Append(me).Append("\r\n");
                // The first DTSTART line in the stored file is copied whole, parameters such as
                // TZID included.
                var dts = Regex.Match(ics, @"(?m)^DTSTART[^\r\n]*");
                if (dts.Success) reply.Append(dts.Value.TrimEnd('\r')).Append("\r\n");
                // Line breaks in the title and comment become spaces, so each property stays on a
                // single line.
                reply.Append("SUMMARY:").Append(Regex.Replace(title, @"[\r\n]", " ")).Append("\r\n");
                if (comment != "") reply.Append("COMMENT:").Append(comment.Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
                reply.Append("END:VEVENT\r\nEND:VCALENDAR\r\n");
                body.Append(myName != "" ? myName : me).Append(" has ")
                    .Append(part == "ACCEPTED" ? "accepted" : part == "DECLINED" ? "declined" : "answered maybe to")
                    .Append(": ").Append(title).Append(" (").Append(when).Append(")");
                if (comment != "") body.Append("\r\n\r\n").Append(comment);
                body.Append("\r\n\r\nThe answer file is attached, so that your calendar can take it in by itself.");
                file2 = Path.Combine(attDir, SafeName(uid) + "-reply.ics");
                File.WriteAllText(file2, reply.ToString(), new UTF8Encoding(false));
            }

            // The caller hands this to the mail client; the file stays in the
            // outbox to be attached.
            var mailto = "mailto:" + Uri.EscapeDataString(to).Replace("%2C", ",").Replace("%40", "@")
                + "?subject=" + Uri.EscapeDataString(subject)
                + "&body=" + Uri.EscapeDataString(body.ToString());

            // The mailto address built above escapes the recipients, subject and body as URI data,
            // but turns %2C and %40 back into commas and @ so that several recipients stay
            // readable.
            Console.WriteLine("{\"ok\":true,\"file\":" + J(file2) + ",\"mailto\":" + J(mailto)
                + ",\"to\":" + J(to) + ",\"subject\":" + J(subject) + "}");
            return 0;
        }

        /// <summary>
        /// Produces a quoted JSON string. Quotes, backslashes, newlines, carriage returns and tabs
        /// are escaped, any other control character below 32 becomes a space, and null becomes "".
        /// </summary>
        private static string J(string s)
        {
            var sb = new StringBuilder("\"");
            var t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < 32) sb.Append(' '); else sb.Append(c); break;
                }
            }
            return sb.Append('"').ToString();
        }

        private static string Arg(string[] a, string name, string dflt)
        {
            // The first exact, case-sensitive match wins. A name that is the last argument, with
            // no value after it, yields the default.
            for (int i = 0; i + 1 < a.Length; i++) if (a[i] == name) return a[i + 1];
            return dflt;
        }

        static int Main(string[] args)
        {
            // UTF-8 without a byte-order mark, so the first character a reader sees is the JSON's
            // opening brace.
            Console.OutputEncoding = new UTF8Encoding(false);
            // ProGate.Pass decides whether anything runs at all; when it refuses, the exit code is
            // 9 and nothing is printed here.
            if (!ProGate.Pass(ProGate.DataArg(args), "CynoRel")) return 9;
            return Serve(args);
        }

        static int Serve(string[] args)
        {
            // Both static paths are set before any command runs.
            DataDir = ProGate.DataArg(args);
            Root = Path.Combine(DataDir, "Pim");
            var cmd = args.Length > 0 ? args[0] : "";
            try
            {
                // Each command prints its own JSON. An unknown or missing command prints the usage
                // text with exit code 2.
                if (cmd == "connect") return Connect(args);
                if (cmd == "sync") return Sync(args);
                if (cmd == "disconnect") return Disconnect(args);
                if (cmd == "accounts") return Accounts();
                if (cmd == "invite") return Invite(args);
                if (cmd == "freebusy") return FreeBusy(args);
                if (cmd == "findtime") return FindTime(args);
                if (cmd == "plan") return Plan(args);
                Console.WriteLine("{\"ok\":false,\"error\":\"usage: CynoRel.exe connect|sync|disconnect|accounts|invite|freebusy|findtime|plan --data <dir>\"}");
                return 2;
            }
            catch (DavException e)
            {
                // DavException messages are written for the user and pass through unchanged.
                Console.WriteLine("{\"ok\":false,\"error\":" + J(e.Message) + "}");
                return 1;
            }
            catch (Exception e)
            {
                // Any other exception shows only its type name, never its message.
                Console.WriteLine("{\"ok\":false,\"error\":" + J("something went wrong (" + e.GetType().Name + ")") + "}");
                return 1;
            }
        }

        // ------------------------------------------------------------------
        // Accounts.  Each one is a line of address and user name, with the
        // password kept encrypted for this windows account - never in a file
        // anyone could read over a shoulder.
        // ------------------------------------------------------------------

        private sealed class Account
        {
            /// <summary>
            /// Id is the folder name under accounts. Pass holds the decrypted password in memory
            /// only.
            /// </summary>
            public string Id = "";
            public string Name = "";
            public string Server = "";
            public string User = "";
            public string Home = "";
            public string Pass = "";
            public string Dir { get { return Path.Combine(Program.Root, "accounts", Id); } }
        }

        private static Dictionary<string, string> ReadIni(string path)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return d;
            foreach (var line in File.ReadAllLines(path, new UTF8Encoding(false)))
            {
                int eq = line.IndexOf('=');
                // Lines are split at the first '=', so a value may itself contain '='. Keys are
                // case-insensitive, a later duplicate replaces an earlier one, and lines with no
                // '=' or starting with one are ignored.
                if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return d;
        }

        private static void WriteIni(string path, Dictionary<string, string> d)
        {
            var sb = new StringBuilder();
            // Line breaks in values become spaces, so a value can never start a new key on a line
            // of its own.
            foreach (var kv in d) sb.Append(kv.Key).Append('=').Append((kv.Value ?? "").Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
            WriteAtomic(path, sb.ToString());
        }

        /// <summary>
        /// The full text is written to a .tmp file first. File.Move will not overwrite an existing
        /// file, which is why the old one is deleted before the move.
        /// </summary>
        private static void WriteAtomic(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        private static string Slug(string s)
        {
            var sb = new StringBuilder();
            // Keeps ASCII letters and digits in lower case and turns each run of anything else
            // into one '-'. For example, "Work Calendar (2)" becomes work-calendar-2.
            foreach (var c in s.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c) && c < 128) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            var r = sb.ToString().Trim('-');
            // A name with no usable characters becomes "list". A longer result is cut to 32
            // characters, and any '-' left at the cut is trimmed.
            return r == "" ? "list" : (r.Length > 32 ? r.Substring(0, 32).TrimEnd('-') : r);
        }

        private static List<Account> LoadAccounts()
        {
            var l = new List<Account>();
            var root = Path.Combine(Root, "accounts");
            if (!Directory.Exists(root)) return l;
            foreach (var dir in Directory.GetDirectories(root))
            {
                var d = ReadIni(Path.Combine(dir, "account.ini"));
                var passFile = Path.Combine(dir, "password.dat");
                // A folder without a server entry or without password.dat is passed over without
                // any message.
                if (!d.ContainsKey("server") || !File.Exists(passFile)) continue;
                var a = new Account { Id = Path.GetFileName(dir) };
                a.Name = d.ContainsKey("name") ? d["name"] : a.Id;
                a.Server = d["server"];
                a.User = d.ContainsKey("user") ? d["user"] : "";
                a.Home = d.ContainsKey("home") ? d["home"] : "";
                try
                {
                    // Windows DPAPI in current-user scope, with the same fixed entropy bytes
                    // SaveAccount uses. A password that will not decrypt, such as one saved under
                    // another Windows account, drops the account from the list.
                    a.Pass = Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                        Convert.FromBase64String(File.ReadAllText(passFile).Trim()),
                        Encoding.UTF8.GetBytes("SlyPilot CalDAV"),
                        System.Security.Cryptography.DataProtectionScope.CurrentUser));
                }
                catch (Exception) { continue; }
                l.Add(a);
            }
            return l;
        }

        private static void SaveAccount(Account a)
        {
            // account.ini holds everything except the password, which goes to password.dat as
            // base64 of the encrypted bytes.
            Directory.CreateDirectory(a.Dir);
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            d["name"] = a.Name;
            d["server"] = a.Server;
            d["user"] = a.User;
            d["home"] = a.Home;
            WriteIni(Path.Combine(a.Dir, "account.ini"), d);
            var cipher = System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(a.Pass), Encoding.UTF8.GetBytes("SlyPilot CalDAV"),
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            WriteAtomic(Path.Combine(a.Dir, "password.dat"), Convert.ToBase64String(cipher));
        }

        private static int Accounts()
        {
            // Only id, name and user are listed; neither the server address nor the password
            // appears.
            var sb = new StringBuilder("{\"ok\":true,\"accounts\":[");
            int n = 0;
            foreach (var a in LoadAccounts())
                sb.Append(n++ > 0 ? "," : "").Append("{\"id\":").Append(J(a.Id)).Append(",\"name\":").Append(J(a.Name)).Append(",\"user\":").Append(J(a.User)).Append("}");
            Console.WriteLine(sb.Append("]}").ToString());
            return 0;
        }

        /// <summary>Cuts an account off; the calendars stay where they are,
        /// on this machine, as the copies they already are.</summary>
        private static int Disconnect(string[] a)
        {
            var id = Arg(a, "--account", "");
            // An id holding a slash, backslash or dot is refused before it is joined into a path
            // that is then deleted recursively.
            if (id == "" || id.IndexOfAny(new[] { '\\', '/', '.' }) >= 0)
            { Console.WriteLine("{\"ok\":false,\"error\":\"no account\"}"); return 2; }
            var dir = Path.Combine(Root, "accounts", id);
            // The account folder, password file included, is removed before its calendars are
            // unlinked.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // The calendars that came from it become what they were in
            // themselves: the last copy that was fetched, with nothing left
            // pointing at a server that no longer has the password.
            foreach (var d in CalendarDirs())
            {
                var ini = ReadIni(Path.Combine(d, "calendar.ini"));
                // Only calendars whose calendar.ini names this account are changed. Their .ics
                // files are left where they are.
                if (!ini.ContainsKey("account") || ini["account"] != id) continue;
                ini["source"] = "local";
                ini.Remove("account");
                ini.Remove("href");
                ini.Remove("url");
                ini.Remove("lasterror");
                ini.Remove("lastsync");
                ini.Remove("readonly");
                WriteIni(Path.Combine(d, "calendar.ini"), ini);
                // The sync record goes as well, so nothing remains that pairs a local file with an
                // href or etag.
                try { File.Delete(Path.Combine(d, "sync.state")); } catch (Exception) { }
            }
            Console.WriteLine("{\"ok\":true}");
            return 0;
        }

        /// <summary>
        /// Yields calendar folders lazily, and only those that contain a calendar.ini.
        /// </summary>
        private static IEnumerable<string> CalendarDirs()
        {
            var root = Path.Combine(Root, "calendars");
            if (!Directory.Exists(root)) yield break;
            foreach (var d in Directory.GetDirectories(root))
                if (File.Exists(Path.Combine(d, "calendar.ini"))) yield return d;
        }

        /// <summary>Makes a calendar folder for one remote calendar and
        /// records where it came from.</summary>
        private static string MakeCalendar(Account a, DavCalendar c)
        {
            // The folder name is the slugged calendar name, made unique with -2, -3 and so on. A
            // second "Work" becomes work-2.
            var did = Slug(c.Name);
            var d = did;
            var calsDir = Path.Combine(Root, "calendars");
            int n = 2;
            while (Directory.Exists(Path.Combine(calsDir, did))) { did = d + "-" + n; n++; }
            var dir = Path.Combine(calsDir, did);
            Directory.CreateDirectory(dir);

            // A colour from the palette when the server gives none.
            var palette = new[] { "#3FB68B", "#9B6BDF", "#D9534F", "#2FB5C9", "#E5A53B", "#4C8DF6" };
            int existing = 0;
            // Counted before this folder has its calendar.ini, so the new calendar is not in the
            // count. The first calendar gets the first palette colour and order 50.
            foreach (var x in CalendarDirs()) existing++;

            var ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ini["name"] = c.Name;
            ini["kind"] = c.Kind;
            ini["source"] = "caldav";
            // A server colour wins. Otherwise colours cycle through the six palette entries by the
            // number of existing calendars.
            ini["color"] = c.Color != "" ? c.Color : palette[existing % palette.Length];
            ini["visible"] = "1";
            ini["order"] = (50 + existing).ToString();
            ini["url"] = a.Server;
            ini["account"] = a.Id;
            ini["href"] = c.Href;
            if (c.ReadOnly) ini["readonly"] = "1";
            // Calendars that are not task lists get an alarm entry of 10.
            if (c.Kind != "tasks") ini["alarm"] = "10";
            WriteIni(Path.Combine(dir, "calendar.ini"), ini);
            return dir;
        }

        // ------------------------------------------------------------------
        // Connecting - find the calendars and make a folder for each.
        // ------------------------------------------------------------------

        private static List<string> Skipped(Account a)
        {
            var l = new List<string>();
            var f = Path.Combine(a.Dir, "skip.txt");
            if (File.Exists(f))
                foreach (var line in File.ReadAllLines(f, new UTF8Encoding(false)))
                    if (line.Trim() != "") l.Add(DavClient.Key(a.Server, line.Trim()));
            return l;
        }

        private static int Connect(string[] args)
        {
            var server = Arg(args, "--server", "").Trim();
            var user = Arg(args, "--user", "").Trim();
            var passFile = Arg(args, "--passfile", "");
            var name = Arg(args, "--name", "").Trim();
            string pass = "";
            if (passFile != "" && File.Exists(passFile))
            {
                // The password file is deleted after reading, even when reading fails. Only
                // trailing line breaks are trimmed, so spaces inside the password survive.
                try { pass = File.ReadAllText(passFile, new UTF8Encoding(false)).TrimEnd('\r', '\n'); }
                finally { try { File.Delete(passFile); } catch (Exception) { } }
            }
            if (server == "" || user == "") { Console.WriteLine("{\"ok\":false,\"error\":\"the address and the user name are needed\"}"); return 2; }
            // An address given without a scheme is taken to be https.
            if (!server.Contains("://")) server = "https://" + server;

            var dav = new DavClient(server, user, pass);
            // Discovery runs before anything is saved, so a failing server or an account with no
            // calendars leaves no account folder behind.
            var home = dav.FindHome(server);
            var cals = dav.ListCalendars(home);
            if (cals.Count == 0) throw new DavException("that account has no calendars", 0);

            if (name == "")
            {
                try { name = new Uri(server).Host; } catch (Exception) { name = "Account"; }
            }
            var acct = new Account { Name = name, Server = server, User = user, Home = home, Pass = pass };
            acct.Id = Slug(name);
            var accountsRoot = Path.Combine(Root, "accounts");
            int n = 2;
            // Two accounts with the same name get ids such as name and name-2.
            while (Directory.Exists(Path.Combine(accountsRoot, acct.Id))) { acct.Id = Slug(name) + "-" + n; n++; }
            SaveAccount(acct);

            var made = new StringBuilder();
            int m = 0;
            foreach (var c in cals)
            {
                var dir = MakeCalendar(acct, c);
                made.Append(m++ > 0 ? "," : "").Append("{\"id\":").Append(J(Path.GetFileName(dir)))
                    .Append(",\"name\":").Append(J(c.Name)).Append(",\"kind\":").Append(J(c.Kind)).Append("}");
            }
            Console.WriteLine("{\"ok\":true,\"account\":" + J(acct.Id) + ",\"calendars\":[" + made + "]}");
            return 0;
        }

        // ------------------------------------------------------------------
        // Syncing.
        // ------------------------------------------------------------------

        private sealed class Item
        {
            /// <summary>
            /// File is the file name within the calendar folder and also the state key. Etag and
            /// Hash record the server tag and the text fingerprint as of the last successful
            /// exchange.
            /// </summary>
            public string File = "";
            public string Href = "";
            public string Etag = "";
            public string Hash = "";
        }

        private sealed class State
        {
            public string Ctag = "";
            public Dictionary<string, Item> Items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// sync.state starts with a ctag= line, followed by one tab-separated line per item:
            /// file, href, etag and hash. A missing file gives empty state, so every local file
            /// counts as new.
            /// </summary>
            public static State Load(string dir)
            {
                var s = new State();
                var f = Path.Combine(dir, "sync.state");
                if (!File.Exists(f)) return s;
                foreach (var line in File.ReadAllLines(f, new UTF8Encoding(false)))
                {
                    if (line.StartsWith("ctag=")) { s.Ctag = line.Substring(5); continue; }
                    var p = line.Split('\t');
                    // Lines with fewer than four fields are ignored, and a repeated file name
                    // replaces the earlier entry.
                    if (p.Length >= 4) s.Items[p[0]] = new Item { File = p[0], Href = p[1], Etag = p[2], Hash = p[3] };
                }
                return s;
            }
            /// <summary>
            /// The whole record is rewritten on each save through WriteAtomic.
            /// </summary>
            public void Save(string dir)
            {
                var sb = new StringBuilder("ctag=" + Ctag + "\r\n");
                foreach (var it in Items.Values)
                    sb.Append(it.File).Append('\t').Append(it.Href).Append('\t').Append(it.Etag).Append('\t').Append(it.Hash).Append("\r\n");
                WriteAtomic(Path.Combine(dir, "sync.state"), sb.ToString());
            }
        }

        /// <summary>Fingerprint of an item's text, line endings aside.</summary>
        private static string Hash(string text)
        {
            // Carriage returns are removed before hashing, so a file that differs only in CRLF
            // versus LF line endings is not counted as a change.
            using (var sha = System.Security.Cryptography.SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.Replace("\r", "")))).Replace("-", "");
        }

        /// <summary>The mutex the engine also takes for this data folder, so
        /// the two never touch its files at the same time.</summary>
        private static System.Threading.Mutex StoreLock()
        {
            // The name comes from the hash of the lower-cased Root in the Local namespace, so the
            // same data folder always maps to the same mutex name.
            return new System.Threading.Mutex(
                false, @"Local\PriraRaStore_" + Math.Abs(Root.ToLowerInvariant().GetHashCode()).ToString(Inv));
        }

        /// <summary>
        /// Keeps letters, digits, @, dot, '-' and '_', replaces every other character with '-', and
        /// caps the result at 100 characters. For example, abc/def:1 becomes abc-def-1.
        /// </summary>
        private static string SafeName(string uid)
        {
            var sb = new StringBuilder();
            foreach (var c in uid)
                sb.Append(char.IsLetterOrDigit(c) || c == '@' || c == '.' || c == '-' || c == '_' ? c : '-');
            var r = sb.ToString();
            return r.Length > 100 ? r.Substring(0, 100) : r;
        }

        /// <summary>UID of an item, but only its own - never a UID nested
        /// inside ATTENDEE or RELATED-TO, which is exactly the kind of mistake
        /// that loses data.</summary>
        private static string UidOf(string text)
        {
            // The match must begin the text or follow a line break, so only a property line named
            // UID counts. Parameters between UID and the colon are allowed.
            var m = Regex.Match(text, @"(?:^|\n)UID[^:\r\n]*:([^\r\n]+)");
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }

        private static string Stamp()
        {
            // Local time to the second, with no separators. It is written as lastsync after each
            // calendar's sync.
            return DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>A local edit that the server's copy is about to replace.
        /// It is never simply thrown away: it is filed as its own event (same
        /// times and place, new identity), which uploads like anything new.
        /// The UID is only ever replaced in the property that is the item's
        /// own.</summary>
        private static void KeepMine(string dir, string file, string text, Report rep)
        {
            // Text with no UID cannot be given a new identity, so it is not parked.
            var old = UidOf(text);
            if (old == "") return;
            // The new UID is the old one with -mine- and the time of day added.
            var fresh = old + "-mine-" + DateTime.Now.ToString("HHmmss");
            var edited = Regex.Replace(text,
                @"(?m)^(UID[^:\r\n]*:)" + Regex.Escape(old) + @"[ \t]*\r?$", "${1}" + fresh);
            // Tagged, so it is obvious at a glance which of the two is which,
            // whichever client ended up holding them:
            edited = Regex.Replace(edited, @"(\r?\nSUMMARY[^:\r\n]*:)([^\r\n]*)", "$1$2 (your change)");
            // The parked file is not in sync.state, so the next SyncCalendar treats it as new and
            // uploads it under its own href. Sync runs that second pass at once whenever conflicts
            // were counted.
            var name = SafeName(fresh) + ".ics";
            File.WriteAllText(Path.Combine(dir, name), edited, new UTF8Encoding(false));
            rep.Conflicts++;
        }

        private sealed class Report
        {
            /// <summary>
            /// Counts for one calendar, reported back through Sync's JSON.
            /// </summary>
            public int Pulled, Pushed, Deleted, Conflicts;
            public string Error = "";
        }

        private static Report Merge(Report a, Report b)
        {
            // The counts add up. A non-empty error from the second report replaces the first
            // one's.
            a.Pulled += b.Pulled; a.Pushed += b.Pushed; a.Deleted += b.Deleted; a.Conflicts += b.Conflicts;
            if (b.Error != "") a.Error = b.Error;
            return a;
        }

        /// <summary>
        /// Two-way sync of one calendar folder against its server.
        /// </summary>
        private static Report SyncCalendar(DavClient dav, string dir, string calUrl)
        {
            var rep = new Report();
            // The steps run in a fixed order: local deletes, local edits, local additions, then
            // downloads, then server deletions. This way the server map and the state already
            // reflect this run's uploads when steps 4 and 5 compare them.
            var st = State.Load(dir);

            // What is here now; feed.ics is not an item of the calendar and
            // stays out of the sync.
            var local = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The files are read under the same mutex the engine writes
            // under, so none of them is seen half written.  The mutex guards
            // the files only, never the network.
            using (var mutex = StoreLock())
            {
                bool owned = false;
                // Waits up to eight seconds. An abandoned mutex counts as held. When the wait
                // times out, the files are read anyway and nothing is released afterwards.
                try { owned = mutex.WaitOne(8000); }
                catch (System.Threading.AbandonedMutexException) { owned = true; }
                try
                {
                    foreach (var f in Directory.GetFiles(dir, "*.ics"))
                    {
                        var n = Path.GetFileName(f);
                        if (n.Equals("feed.ics", StringComparison.OrdinalIgnoreCase)) continue;
                        // A file that vanished between listing and reading is skipped, and
                        // therefore counts as removed locally.
                        try { local[n] = File.ReadAllText(f, new UTF8Encoding(false)); }
                        catch (IOException) { /* gone already */ }
                    }
                }
                finally
                {
                    if (owned) { try { mutex.ReleaseMutex(); } catch (Exception) { } }
                }
            }
            var changedLocal = new List<string>();
            var newLocal = new List<string>();
            var removedLocal = new List<string>();
            // New means no state entry. Changed means the text hash differs from the one recorded.
            // Removed means a state entry whose file is no longer here.
            foreach (var kv in local)
            {
                Item known;
                if (!st.Items.TryGetValue(kv.Key, out known)) { newLocal.Add(kv.Key); continue; }
                if (known.Hash != Hash(kv.Value)) changedLocal.Add(kv.Key);
            }
            // The keys are copied first, so building the removed list does not walk a collection
            // that is changed later.
            foreach (var k in new List<string>(st.Items.Keys)) if (!local.ContainsKey(k)) removedLocal.Add(k);

            var ctag = dav.Ctag(calUrl);
            // With nothing changed locally and an unchanged, non-empty ctag, the calendar returns
            // without contacting the server further and without saving state. An empty ctag always
            // forces a full pass.
            if (changedLocal.Count + newLocal.Count + removedLocal.Count == 0
                && ctag != "" && ctag == st.Ctag) return rep;   // nothing moved at all

            // Each entry maps a DavClient.Key to a pair of href and etag. Steps 1 to 3 update it,
            // so step 4 does not download this run's own uploads again.
            var server = dav.Items(calUrl);              // href -> etag
            // Index of server items already known, by href.
            var known2 = new Dictionary<string, Item>();
            foreach (var it in st.Items.Values) known2[DavClient.Key(calUrl, it.Href)] = it;

            string error = "";

            // 1. Things removed here: take them off the server, unless the
            //    server changed them too, in which case theirs wins and the
            //    local file is restored on the next round.
            foreach (var f in removedLocal)
            {
                Item it = st.Items[f];
                var hk = DavClient.Key(calUrl, it.Href);
                // Already gone from the server, so only the local record of it is dropped.
                if (!server.ContainsKey(hk)) { st.Items.Remove(f); continue; }
                // The stored etag goes with the delete. A 412 answer means the server's copy
                // changed since the last sync.
                var r = dav.Send("DELETE", it.Href, null, -1, it.Etag != "" ? it.Etag : null, null);
                // A 404 counts as deleted too. On 412 the state entry is dropped but the item
                // stays in the server map, so step 4 downloads the server's copy as a new item in
                // this same run.
                if (r.Status >= 200 && r.Status < 300 || r.Status == 404) { st.Items.Remove(f); server.Remove(hk); rep.Deleted++; }
                else if (r.Status == 412) { st.Items.Remove(f); rep.Conflicts++; }
                else
                {
                    // A 401 aborts this calendar before any state is saved. Sync catches it and
                    // reports the message.
                    if (r.Status == 401) throw new DavException("wrong user name or password", 401);
                    // Any other status keeps the state entry, so the delete is tried again on the
                    // next run.
                    error = "the server did not accept a delete (" + r.Status + ")";
                }
            }

            // 2. Things changed here: put them back up.  If somebody else
            //    got there first, their copy is fetched and ours parked.
            foreach (var f in changedLocal)
            {
                Item it = st.Items[f];
                var text = local[f];
                // The stored etag goes with the upload, so a 412 means both sides changed the
                // item.
                var r = dav.Send("PUT", it.Href, text, -1, it.Etag != "" ? it.Etag : null, null);
                if (r.Status >= 200 && r.Status < 300)
                {
                    // When the response carries no etag, a separate request fetches it, so the
                    // next comparison has something to match.
                    it.Etag = r.Etag != "" ? r.Etag : dav.EtagOf(it.Href);
                    it.Hash = Hash(text);
                    rep.Pushed++; var hk = DavClient.Key(calUrl, it.Href);
                    // The server map gets the new etag as well, so step 4 sees the item as
                    // unchanged.
                    string[] sv2; if (server.TryGetValue(hk, out sv2)) sv2[1] = r.Etag != "" ? r.Etag : it.Etag;
                    continue;
                }
                if (r.Status == 412)
                {
                    // Changed on both sides.  The server's copy is fetched and
                    // it keeps the address; ours is parked under its own UID
                    // rather than overwritten or discarded - it uploads on the
                    // next round and lands as a second, separate event.
                    Conflict(dav, dir, calUrl, st, it, text, server, rep);
                    continue;
                }
                if (r.Status == 401) throw new DavException("wrong user name or password", 401);
                // The hash is not updated on failure, so the file stays "changed" and is uploaded
                // again next run.
                error = "the server did not accept a change (" + r.Status + ")";
            }

            // 3. New things from here: the server allocates no name, so the
            //    file's own UID serves.  An item without a UID is left alone.
            foreach (var f in newLocal)
            {
                var text = local[f];
                var uid = UidOf(text);
                // A file without a UID stays outside the sync and is counted as new again on every
                // run.
                if (uid == "") continue;
                // The href is built from the UID. For example, UID a b@x becomes a-b@x through
                // SafeName, then a-b%40x.ics once escaped.
                var href = calUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(SafeName(uid)) + ".ics";
                var r = dav.Send("PUT", href, text, -1, null, "*");
                if (r.Status >= 200 && r.Status < 300)
                {
                    st.Items[f] = new Item { File = f, Href = href,
                        Etag = r.Etag != "" ? r.Etag : dav.EtagOf(href), Hash = Hash(text) };
                    rep.Pushed++;
                    // Entered into the server map, so step 4 does not download it and step 5 does
                    // not treat it as gone.
                    server[DavClient.Key(calUrl, href)] = new[] { href, st.Items[f].Etag };
                    continue;
                }
                if (r.Status == 401) throw new DavException("wrong user name or password", 401);
                error = "the server did not accept a new item (" + r.Status + ")";
            }

            // What the server now holds is put down under the same mutex the
            // engine writes under.
            known2.Clear();
            // The href index is rebuilt because steps 1 to 3 added, removed and changed state
            // entries.
            foreach (var it in st.Items.Values) known2[DavClient.Key(calUrl, it.Href)] = it;
            using (var mutex = StoreLock())
            {
                bool owned = false;
                try { owned = mutex.WaitOne(8000); }
                catch (System.Threading.AbandonedMutexException) { owned = true; }
                try
                {
                    // 4. Downloads, and anything that now differs: rewrite locally.
                    foreach (var kv in server)
                    {
                        var href = kv.Value[0];
                        var eTag = kv.Value[1];
                        Item it;
                        bool have = known2.TryGetValue(kv.Key, out it);
                        // Skipped when the etag matches the one recorded, or when the server gave
                        // no etag at all.
                        if (have && (eTag == it.Etag || eTag == "")) continue;   // unchanged
                        var r = dav.Send("GET", href, null, -1, null, null);
                        // A failed fetch, or a body without BEGIN:VCALENDAR, records an error and
                        // leaves the state as it was, so the item is tried again next run.
                        if (r.Status != 200 || r.Body.IndexOf("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase) < 0)
                        { error = "an item could not be read (" + r.Status + ")"; continue; }
                        string newEtag = r.Etag != "" ? r.Etag : eTag;
                        if (!have)
                        {
                            var uid = UidOf(r.Body);
                            // A new file is named after its UID, or after the href's base name
                            // when the UID is missing. Clashing names get -2, -3 and so on, as
                            // when two server items share a UID.
                            var f = SafeName(uid != "" ? uid : Path.GetFileNameWithoutExtension(kv.Key)) + ".ics";
                            int n = 2;
                            while (File.Exists(Path.Combine(dir, f))) { f = SafeName(uid) + "-" + n + ".ics"; n++; }
                            File.WriteAllText(Path.Combine(dir, f), r.Body, new UTF8Encoding(false));
                            st.Items[f] = new Item { File = f, Href = href, Etag = newEtag, Hash = Hash(r.Body) };
                            rep.Pulled++;
                        }
                        else
                        {
                            // Two changes after the last round could both be here -
                            // an edit on this machine and the one from the server.
                            // The edit is kept first, under its own event, so
                            // replacing the file with the server's copy can never be
                            // what costs it.
                            string path = Path.Combine(dir, it.File), mine = File.Exists(path) ? File.ReadAllText(path, new UTF8Encoding(false)) : "";
                            // A file whose hash no longer matches the state was edited here after
                            // the last sync. It is parked through KeepMine before the server's
                            // copy overwrites it.
                            if (mine != "" && Hash(mine) != it.Hash) KeepMine(dir, it.File, mine, rep);
                            File.WriteAllText(path, r.Body, new UTF8Encoding(false));
                            it.Etag = newEtag; it.Hash = Hash(r.Body);
                            rep.Pulled++;
                        }
                    }

                    // 5. Gone from the server: only when nothing here was edited.
                    foreach (var f in new List<string>(st.Items.Keys))
                    {
                        // Items still in the server map are kept.
                        var it = st.Items[f];
                        if (server.ContainsKey(DavClient.Key(calUrl, it.Href))) continue;
                        string path = Path.Combine(dir, f);
                        string text = File.Exists(path) ? File.ReadAllText(path, new UTF8Encoding(false)) : "";
                        // A file edited since the last sync is kept on disk and only dropped from
                        // the state, so the next run sees it as new and uploads it again.
                        if (text != "" && Hash(text) == it.Hash) { try { File.Delete(path); } catch (Exception) { } rep.Deleted++; }
                        st.Items.Remove(f);
                    }
                }
                finally
                {
                    if (owned) { try { mutex.ReleaseMutex(); } catch (Exception) { } }
                }
            }

            // The ctag is read again after this run's own changes, so they alone do not trigger
            // another full pass next time.
            st.Ctag = dav.Ctag(calUrl);
            st.Save(dir);
            rep.Error = error;
            return rep;
        }

        /// <summary>Changed both on this machine and on the server.</summary>
        private static void Conflict(DavClient dav, string dir, string calUrl, State st, Item it, string mine, Dictionary<string, string[]> server, Report rep)
        {
            // The server's copy wins - it is what the other person has.
            var r = dav.Send("GET", it.Href, null, -1, null, null);
            // The state entry is dropped, so any copy the server still lists comes down as a new
            // item in step 4.
            if (r.Status != 200) { st.Items.Remove(it.File); return; }   // going; next round re-creates
            KeepMine(dir, it.File, mine, rep);
            File.WriteAllText(Path.Combine(dir, it.File), r.Body, new UTF8Encoding(false));
            // The state now matches the copy just fetched and written, so step 4 leaves it alone
            // unless the server lists a different etag.
            it.Etag = r.Etag; it.Hash = Hash(r.Body);
            var key = DavClient.Key(calUrl, it.Href);
            // The server map takes the fetched etag only when the response carried one.
            string[] sv; if (server.TryGetValue(key, out sv)) sv[1] = r.Etag != "" ? r.Etag : sv[1];
        }

        // ------------------------------------------------------------------
        // Sync everything.
        // ------------------------------------------------------------------

        private static int Sync(string[] args)
        {
            // --cal limits the run to one calendar folder, by folder name, and also turns off
            // discovery of new calendars.
            var only = Arg(args, "--cal", "");
            var sb = new StringBuilder();
            int n = 0, failed = 0;
            string overall = "";
            // Only accounts that load are synced. Calendars tied to an account whose password
            // cannot be read are not touched.
            foreach (var a in LoadAccounts())
            {
                var dav = new DavClient(a.Server, a.User, a.Pass);
                var skip = Skipped(a);
                string accountError = "";
                var liveDirs = new List<string>();
                var byHref = new Dictionary<string, string>();
                foreach (var d in CalendarDirs())
                {
                    var ini = ReadIni(Path.Combine(d, "calendar.ini"));
                    // Only this account's calendars that have a server href take part. byHref lets
                    // discovery recognise ones that already have a folder.
                    if (!ini.ContainsKey("account") || ini["account"] != a.Id || !ini.ContainsKey("href")) continue;
                    liveDirs.Add(d);
                    byHref[DavClient.Key(a.Server, ini["href"])] = d;
                }
                // Any DavException here, not only a bad password, lands in accountError. Every
                // calendar of this account then reports it and none is synced this run.
                try
                {
                    // New calendars found while already connected - so a
                    // calendar somebody adds later is not forgotten.  Only in a
                    // full sync: one calendar's sync must never sweep the whole
                    // server for calendars that are not its own.
                    if (only == "")
                    {
                        // The home address stored at connect is reused. It is discovered again
                        // only when none was stored.
                        var home = a.Home != "" ? a.Home : dav.FindHome(a.Server);
                        foreach (var c in dav.ListCalendars(home))
                        {
                            var key2 = DavClient.Key(a.Server, c.Href);
                            // Calendars that already have a folder, or that appear in skip.txt,
                            // are not created again.
                            if (byHref.ContainsKey(key2) || skip.Contains(key2)) continue;
                            var dir = MakeCalendar(a, c);
                            liveDirs.Add(dir);
                            byHref[key2] = dir;
                        }
                    }
                }
                catch (DavException e) { accountError = e.Message; }

                foreach (var dir in liveDirs)
                {
                    var ini = ReadIni(Path.Combine(dir, "calendar.ini"));
                    // The folder-name filter is checked here, so with --cal every other calendar
                    // is left out entirely and gets no lastsync.
                    if (only != "" && Path.GetFileName(dir) != only) continue;
                    var rep = new Report();
                    string err = accountError;
                    if (err == "")
                    {
                        try
                        {
                            rep = SyncCalendar(dav, dir, ini["href"]);
                            // A second pass after conflicts uploads the parked copies in the same
                            // run. Both passes' counts are combined in one report.
                            if (rep.Conflicts > 0) rep = Merge(rep, SyncCalendar(dav, dir, ini["href"]));
                            err = rep.Error;
                        }
                        catch (DavException e) { err = e.Message; }
                        catch (Exception e) { err = "could not sync (" + e.GetType().Name + ")"; }
                    }
                    // lastsync is written even when the sync failed. lasterror is set on failure
                    // and removed on success.
                    ini["lastsync"] = Stamp();
                    if (err != "") ini["lasterror"] = err; else ini.Remove("lasterror");
                    WriteIni(Path.Combine(dir, "calendar.ini"), ini);
                    sb.Append(n++ > 0 ? "," : "").Append("{\"id\":").Append(J(Path.GetFileName(dir)))
                      .Append(",\"pulled\":").Append(rep.Pulled).Append(",\"pushed\":").Append(rep.Pushed)
                      .Append(",\"deleted\":").Append(rep.Deleted).Append(",\"conflicts\":").Append(rep.Conflicts)
                      .Append(",\"error\":").Append(J(err)).Append("}");
                    // failed counts calendars with an error, and the first error seen becomes the
                    // overall message.
                    if (err != "") { failed++; if (overall == "") overall = err; }
                }
            }
            // The exit code is 0 and ok is true even when calendars failed; callers read errors
            // and each calendar's error field.
            Console.WriteLine("{\"ok\":true,\"calendars\":[" + sb + "],\"errors\":" + failed
                + ",\"error\":" + J(overall) + "}");
            return 0;
        }
    }
}
