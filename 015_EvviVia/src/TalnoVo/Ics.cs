using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EvviVia.TalnoVo
{
    // The calendar connector: reads a normal 'address' link - the .ics that Outlook.com, Google, iCloud and every other calendar publishes - with no sign-in and no permission screen, because anyone holding the link may read it.

    // 'When is it on, and does it clash?' relies on the whole year for that, so the year must be understood rather than merely stored.

    internal static class Ics
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>gets the place's own name for that place, which is a single call to a library the computer already has rather than a table that has to be kept up to date by hand.</summary>
        [System.Runtime.InteropServices.DllImport("icu.dll", EntryPoint = "ucal_getWindowsTimeZoneID", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int ucal_getWindowsTimeZoneID(string id, int len, StringBuilder winid, int winidCapacity, ref int status);

        // ================= unfolding: the rule that catches people out =================

        /// <summary>Brings together first. A single line may have been split across several in the file, because the file was kept narrow, so the break is not real and must not be treated as a record.</summary>
        private static List<string> Unfold(string text)
        {
            List<string> outLines = new List<string>();
            // Line endings are normalised first so CRLF, CR and LF all split the same way.
            foreach (string raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                // A continuation line loses exactly one leading space or tab before joining the
                // previous line.
                if (raw.StartsWith(" ") || raw.StartsWith("\t"))
                {
                    // A continuation with no earlier line is kept as a line of its own.
                    if (outLines.Count > 0) { outLines[outLines.Count - 1] += raw.Substring(1); continue; }
                }
                outLines.Add(raw);
            }
            return outLines;
        }

        private sealed class Prop
        {
            public string Name = "";
            public string Value = "";
            public Dictionary<string, string> P = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private static Prop ParseLine(string line)
        {
            // It is the first colon that separates name from value, but not one inside quotes.
            int cut = -1; bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                // A colon inside a quoted parameter value does not end the name.
                if (line[i] == '"') { q = !q; continue; }
                if (line[i] == ':' && !q) { cut = i; break; }
            }
            // Lines without a colon are not properties and are filtered out by the caller.
            if (cut < 0) return null;
            string[] head = line.Substring(0, cut).Split(';');
            // Names are upper-cased because lookups compare against upper-case constants.
            Prop p = new Prop { Name = head[0].Trim().ToUpperInvariant(), Value = line.Substring(cut + 1) };
            for (int i = 1; i < head.Length; i++)
            {
                int eq = head[i].IndexOf('=');
                // A later duplicate parameter overwrites the earlier one, and surrounding quotes
                // are removed.
                if (eq > 0) p.P[head[i].Substring(0, eq).Trim()] = head[i].Substring(eq + 1).Trim().Trim('"');
            }
            return p;
        }

        private sealed class Ev
        {
            public List<Prop> Props = new List<Prop>();
            /// <summary>
            /// When a property repeats, the first one wins.
            /// </summary>
            public Prop Get(string n) { return Props.FirstOrDefault(p => p.Name == n); }
            public IEnumerable<Prop> All(string n) { return Props.Where(p => p.Name == n); }
        }

        /// <summary>Every first-level entry, with anything inside an entry thrown away.</summary>
        private static List<Ev> Events(string text)
        {
            List<Ev> list = new List<Ev>();
            Ev cur = null; int nest = 0;
            foreach (Prop p in Unfold(text)
                .Where(l => l.Length > 0)
                .Select(ParseLine)
                .Where(p => p != null))
            {
                if (p.Name == "BEGIN")
                {
                    // Any BEGIN inside an entry, including another VEVENT, only raises the depth,
                    // so nested blocks such as alarms add no properties.
                    if (p.Value.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase) && cur == null) { cur = new Ev(); nest = 0; }
                    else if (cur != null) nest++;
                }
                else if (p.Name == "END")
                {
                    if (cur != null && nest == 0 && p.Value.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase)) { list.Add(cur); cur = null; }
                    else if (cur != null && nest > 0) nest--;
                }
                else if (cur != null && nest == 0) cur.Props.Add(p);
            }
            return list;
        }

        /// <summary>Fields in this language escape a comma, a semicolon, a backslash and a line break. Showing the raw escapes would look like the application is broken.</summary>
        public static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    // An escaped line break becomes a space so the summary stays on one line.
                    if (c == 'n' || c == 'N') b.Append(' ');
                    else b.Append(c);
                }
                else b.Append(s[i]);
            }
            return b.ToString().Trim();
        }

        // ================= time zones =================

        private static readonly Dictionary<string, TimeZoneInfo> zones = new Dictionary<string, TimeZoneInfo>(StringComparer.OrdinalIgnoreCase);

        public static TimeZoneInfo Zone(string tzid)
        {
            if (string.IsNullOrEmpty(tzid)) return null;
            tzid = tzid.Trim().Trim('"');
            // C# lock is re-entrant, so the recursive call below does not deadlock on the same
            // thread.
            lock (zones)
            {
                TimeZoneInfo got;
                if (zones.TryGetValue(tzid, out got)) return got;
                TimeZoneInfo found = null;
                try { found = TimeZoneInfo.FindSystemTimeZoneById(tzid); } catch { }
                if (found == null)
                {
                    // A calendar publishing America/New_York is publishing IANA, because the same file is used from phones which work that way. It is Windows' list that holds what a PC will accept, and ICU holds both an IANA name and its Windows counterpart, so asking ICU covers the whole world rather than only the places a handmade table remembered.
                    try
                    {
                        StringBuilder wc = new StringBuilder(128); int status = 0;
                        int n = ucal_getWindowsTimeZoneID(tzid, tzid.Length, wc, wc.Capacity, ref status);
                        // ICU reports success as a status of zero and warnings as negative values,
                        // and n is the length written.
                        if (status <= 0 && n > 0) found = TimeZoneInfo.FindSystemTimeZoneById(wc.ToString(0, n));
                    }
                    catch { }
                }
                if (found == null)
                {
                    // A leading slash is stripped and the lookup tried again under the bare name.
                    string want = tzid.StartsWith("/") ? tzid.Substring(1) : tzid;
                    foreach (TimeZoneInfo z in TimeZoneInfo.GetSystemTimeZones())
                        if (z.DisplayName.Equals(want, StringComparison.OrdinalIgnoreCase) ||
                            z.StandardName.Equals(want, StringComparison.OrdinalIgnoreCase)) { found = z; break; }
                    if (found == null && want != tzid) found = Zone(want);
                }
                // Failed lookups are cached as null too, so an unknown name is resolved only once.
                zones[tzid] = found;
                return found;
            }
        }

        private sealed class Dt
        {
            public DateTime Wall;     // y/m/d h:m:s as written in the file
            public bool AllDay;
            public bool Utc;          // ended in Z
            public TimeZoneInfo Tz;
        }

        private static Dt ParseDt(Prop p)
        {
            if (p == null) return null;
            string v = p.Value.Trim();
            int c = v.IndexOf(',');
            // Only the first of several comma-separated values is used.
            if (c > 0) v = v.Substring(0, c); // several of one, taken as one
            Dt d = new Dt();
            string vt;
            // Eight characters, or VALUE=DATE, means a date with no time.
            if (v.Length == 8 || (p.P.TryGetValue("VALUE", out vt) && vt.Equals("DATE", StringComparison.OrdinalIgnoreCase) && v.Length >= 8))
            {
                if (!DateTime.TryParseExact(v.Substring(0, 8), "yyyyMMdd", Inv, DateTimeStyles.None, out d.Wall)) return null;
                d.AllDay = true; return d;
            }
            d.Utc = v.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            string core = d.Utc ? v.Substring(0, v.Length - 1) : v;
            // Seconds are optional in the accepted forms.
            if (!DateTime.TryParseExact(core, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" }, Inv, DateTimeStyles.None, out d.Wall)) return null;
            string tz;
            // TZID is ignored when the value ends in Z.
            if (!d.Utc && p.P.TryGetValue("TZID", out tz)) d.Tz = Zone(tz);
            return d;
        }

        private static DateTime ToLocal(DateTime wall, Dt how, TimeZoneInfo target)
        {
            // All-day values are dates, not instants, so they are never shifted between zones.
            if (how.AllDay) return wall; // a day the response may have taken earlier or later is still the same day here
            try
            {
                if (how.Utc) return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(wall, DateTimeKind.Utc), target);
                if (how.Tz != null)
                {
                    DateTime dt = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
                    // For example, 02:30 on a spring-forward night becomes 03:30.
                    if (how.Tz.IsInvalidTime(dt)) dt = dt.AddHours(1); // the hour the clocks skipped simply does not exist - take the first instant after the change
                    return TimeZoneInfo.ConvertTime(dt, how.Tz, target);
                }
            }
            catch { }
            // Floating times, unknown zones and failed conversions all keep the written wall time
            // unchanged.
            return wall;
        }

        // ================= durations and day lists =================

        /// <summary>A period of time in this language: how long a meeting lasts when the end is recorded as a length rather than an end.</summary>
        private static TimeSpan Duration(string v)
        {
            v = (v ?? "").Trim().ToUpperInvariant();
            bool neg = v.StartsWith("-"); v = v.TrimStart('+', '-');
            if (!v.StartsWith("P")) return TimeSpan.Zero;
            TimeSpan t = TimeSpan.Zero; string num = ""; bool time = false;
            for (int i = 1; i < v.Length; i++)
            {
                char c = v[i];
                if (char.IsDigit(c)) { num += c; continue; }
                // For example, "P1DT2H" gives 26 hours and "PT15M" 15 minutes. 'M' before 'T' is
                // skipped, since months have no fixed length here.
                int n = num == "" ? 0 : int.Parse(num, Inv); num = "";
                if (c == 'T') time = true;
                else if (c == 'W') t += TimeSpan.FromDays(7 * n);
                else if (c == 'D') t += TimeSpan.FromDays(n);
                else if (c == 'H' && time) t += TimeSpan.FromHours(n);
                else if (c == 'M' && time) t += TimeSpan.FromMinutes(n);
                else if (c == 'S' && time) t += TimeSpan.FromSeconds(n);
            }
            return neg ? -t : t;
        }

        /// <summary>
        /// The order matches the DayOfWeek enum, where Sunday is 0, so the index casts straight to
        /// a day.
        /// </summary>
        private static readonly string[] DayCodes = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

        private sealed class ByDay { public int Ord; public DayOfWeek Day; }

        private static List<ByDay> ParseByDay(string s)
        {
            List<ByDay> list = new List<ByDay>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string part in s.Split(','))
            {
                string p = part.Trim().ToUpperInvariant();
                if (p.Length < 2) continue;
                string code = p.Substring(p.Length - 2);
                int di = Array.IndexOf(DayCodes, code);
                if (di < 0) continue;
                int ord = 0;
                // For example, "-1SU" gives -1 and "2MO" gives 2. A prefix that fails to parse
                // leaves ord at 0, which means every such weekday.
                if (p.Length > 2) int.TryParse(p.Substring(0, p.Length - 2), NumberStyles.AllowLeadingSign, Inv, out ord);
                list.Add(new ByDay { Ord = ord, Day = (DayOfWeek)di });
            }
            return list;
        }

        private static List<int> Ints(string s)
        {
            List<int> list = new List<int>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string p in s.Split(','))
            {
                int n;
                if (int.TryParse(p.Trim(), NumberStyles.AllowLeadingSign, Inv, out n)) list.Add(n);
            }
            return list;
        }

        private static List<DateTime> MonthDays(int y, int m, List<ByDay> byDay, List<int> byMonthDay, int defDay)
        {
            List<DateTime> res = new List<DateTime>();
            int dim = DateTime.DaysInMonth(y, m);
            if (byDay.Count > 0)
            {
                foreach (ByDay bd in byDay)
                {
                    List<DateTime> inThe = new List<DateTime>();
                    for (int d = 1; d <= dim; d++) { DateTime dd = new DateTime(y, m, d); if (dd.DayOfWeek == bd.Day) inThe.Add(dd); }
                    // Ordinal 0, meaning no number before the day code, takes every such weekday
                    // in the month.
                    if (bd.Ord == 0) res.AddRange(inThe);
                    else if (bd.Ord > 0 && bd.Ord <= inThe.Count) res.Add(inThe[bd.Ord - 1]);
                    else if (bd.Ord < 0 && -bd.Ord <= inThe.Count) res.Add(inThe[inThe.Count + bd.Ord]);
                }
                // The second test matches negative BYMONTHDAY values. With dim = 30, day 30 gives
                // 30 - 30 - 1 = -1.
                if (byMonthDay.Count > 0) res = res.Where(d => byMonthDay.Contains(d.Day) || byMonthDay.Contains(d.Day - dim - 1)).ToList();
            }
            else if (byMonthDay.Count > 0)
            {
                foreach (int v in byMonthDay)
                {
                    // Negative values count from the end: -1 becomes dim, the last day.
                    int d = v > 0 ? v : dim + v + 1;
                    if (d >= 1 && d <= dim) res.Add(new DateTime(y, m, d));
                }
            }
            else if (defDay <= dim) res.Add(new DateTime(y, m, defDay));
            return res.Distinct().OrderBy(d => d).ToList();
        }

        /// <summary>Every occurrence a rule gives, as calendar times. The end of every span happens for this to mean anything: an unbounded rule is cut where the application asks, because the file itself may have promised to repeat for ever.</summary>
        private struct RuleWalk { public DateTime start, until; public int n, count; public DateTime wallEnd; public List<DateTime> res; }

        private static List<DateTime> Expand(DateTime start, string rrule, DateTime wallEnd, Dt how, TimeZoneInfo target)
        {
            RuleWalk m = default(RuleWalk);
            m.start = start; m.wallEnd = wallEnd;
            m.res = new List<DateTime>();
            Dictionary<string, string> r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in rrule.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) r[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            string freq = r.TryGetValue("FREQ", out string freqRaw) ? freqRaw.ToUpperInvariant() : "";
            // INTERVAL falls back to 1 when it is missing, not a number, or not positive.
            int interval = r.TryGetValue("INTERVAL", out string intervalRaw) && int.TryParse(intervalRaw, out int intervalValue) && intervalValue > 0 ? intervalValue : 1;
            // With no usable COUNT the limit is effectively unbounded, and only UNTIL or the
            // window ends the walk.
            m.count = r.TryGetValue("COUNT", out string countRaw) && int.TryParse(countRaw, out int countValue) && countValue > 0 ? countValue : int.MaxValue;
            m.until = DateTime.MaxValue;
            if (r.TryGetValue("UNTIL", out string untilRaw))
            {
                Dt u = ParseDt(new Prop { Value = untilRaw });
                if (u != null)
                {
                    // A date-only UNTIL covers the whole of that day. For example, 20240131
                    // becomes 31 Jan 23:59:59.9999999.
                    if (u.AllDay) m.until = u.Wall.AddDays(1).AddTicks(-1);
                    else if (u.Utc && how.Tz != null)
                    {
                        // UNTIL is compared with wall times in the event's own zone, so a UTC
                        // UNTIL is moved into that zone first.
                        try { m.until = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(u.Wall, DateTimeKind.Utc), how.Tz); }
                        catch { m.until = u.Wall; }
                    }
                    else if (u.Utc && !how.AllDay && !how.Utc) m.until = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(u.Wall, DateTimeKind.Utc), target);
                    else m.until = u.Wall;
                }
            }
            List<ByDay> byDay = ParseByDay(r.TryGetValue("BYDAY", out string byDayRaw) ? byDayRaw : "");
            List<int> byMonthDay = Ints(r.TryGetValue("BYMONTHDAY", out string byMonthDayRaw) ? byMonthDayRaw : "");
            List<int> byMonth = Ints(r.TryGetValue("BYMONTH", out string byMonthRaw) ? byMonthRaw : "");
            TimeSpan tod = m.start.TimeOfDay;

            m.n = 0;
            // The step cap bounds the work for rules with no end, or with filters that never
            // match.
            for (int step = 0; step < 20000; step++)
            {
                if (freq == "DAILY")
                {
                    DateTime d = m.start.AddDays(step * (double)interval);
                    // A filtered-out day still checks the end conditions, so a filter that never
                    // matches stops once it is past the window or UNTIL.
                    if (byDay.Count > 0 && !byDay.Any(b => b.Day == d.DayOfWeek)) { if (d > m.wallEnd || d > m.until) break; continue; }
                    if (byMonth.Count > 0 && !byMonth.Contains(d.Month)) { if (d > m.wallEnd || d > m.until) break; continue; }
                    if (!Add(d, ref m)) break;
                }
                else if (freq == "WEEKLY")
                {
                    // Weeks are anchored on Monday. A Wednesday start gives (3 + 6) % 7 = 2, which
                    // is the Monday two days earlier.
                    int back = ((int)m.start.DayOfWeek + 6) % 7;
                    DateTime monday = m.start.Date.AddDays(-back).AddDays(7d * step * interval);
                    List<DayOfWeek> wanted = byDay.Count > 0 ? byDay.Select(b => b.Day).Distinct().ToList() : new List<DayOfWeek> { m.start.DayOfWeek };
                    bool go = true;
                    // Days are sorted Monday first so each week's occurrences are added in time
                    // order and a false from Add stops at the right one.
                    foreach (DayOfWeek d in wanted.OrderBy(x => ((int)x + 6) % 7))
                        if (!Add(monday.AddDays(((int)d + 6) % 7) + tod, ref m)) { go = false; break; }
                    if (!go) break;
                }
                else if (freq == "MONTHLY")
                {
                    // Stepping from the 1st of the month avoids AddMonths clamping. Jan 31 plus
                    // one month would become Feb 28 or 29 and every later month would drift.
                    DateTime first = new DateTime(m.start.Year, m.start.Month, 1);
                    DateTime cm = first.AddMonths(step * interval);
                    if (byMonth.Count > 0 && !byMonth.Contains(cm.Month)) { if (cm > m.wallEnd || cm > m.until) break; continue; }
                    bool go = true;
                    foreach (DateTime d in MonthDays(cm.Year, cm.Month, byDay, byMonthDay, m.start.Day))
                        if (!Add(d + tod, ref m)) { go = false; break; }
                    // The walk stops once a whole period begins after the window.
                    if (!go || cm > m.wallEnd) break;
                }
                else if (freq == "YEARLY")
                {
                    int year = m.start.Year + step * interval;
                    // DateTime ends at year 9999, and MonthDays would throw beyond it.
                    if (year > 9998) break;
                    List<int> months = byMonth.Count > 0 ? byMonth : new List<int> { m.start.Month };
                    bool go = true;
                    foreach (int mo in months.Where(x => x >= 1 && x <= 12).OrderBy(x => x))
                    {
                        foreach (DateTime d in MonthDays(year, mo, byDay, byMonthDay, m.start.Day))
                            if (!Add(d + tod, ref m)) { go = false; break; }
                        if (!go) break;
                    }
                    if (!go || new DateTime(year, 1, 1) > m.wallEnd) break;
                }
                else { Add(m.start, ref m); break; }
            }
            return m.res;
        }

        private static bool Add(DateTime d, ref RuleWalk m)
        {
            // Occurrences earlier than DTSTART are skipped without counting toward COUNT, and
            // returning true keeps the walk going past them.
            if (d < m.start) return true;
            // Returning false ends the walk. The counter goes up before the window check, so an
            // occurrence beyond wallEnd still counts toward COUNT, and that is harmless because
            // the walk stops there.
            if (d > m.until || m.n >= m.count) return false;
            m.n++;
            if (d <= m.wallEnd) m.res.Add(d);
            return d <= m.wallEnd;
        }

        // ================= the answer =================

        /// <summary>Every occurrence between the two times, expanded and held in the zone the computer is in, with anything the owner moved or deleted taken out.</summary>
        public static List<IcsOccurrence> Occurrences(string text, DateTime from, DateTime to, TimeZoneInfo target)
        {
            List<Ev> evs = Events(text);
            List<IcsOccurrence> res = new List<IcsOccurrence>();
            // Pass one notes which occurrences have been moved or taken off, so that the expansion in pass two can leave them out.
            HashSet<string> overridden = new HashSet<string>();
            foreach (Ev e in evs)
            {
                Prop rid = e.Get("RECURRENCE-ID");
                if (rid == null) continue;
                Dt r = ParseDt(rid);
                // This key is built the same way as the keys for the expanded occurrences, using
                // UID and local start, so the original slot the moved copy replaces is skipped
                // when its series is expanded.
                if (r != null) overridden.Add(Key(e.Get("UID")?.Value, ToLocal(r.Wall, r, target), r.AllDay));
            }
            foreach (Ev e in evs)
            {
                if ((e.Get("STATUS")?.Value.Trim() ?? "").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase)) continue;
                Dt st = ParseDt(e.Get("DTSTART"));
                if (st == null) continue;
                Dt en = ParseDt(e.Get("DTEND"));
                TimeSpan len;
                // A DTEND of a different kind from DTSTART, date against date-time, gives zero
                // length.
                if (en != null) len = en.AllDay == st.AllDay ? en.Wall - st.Wall : TimeSpan.Zero;
                else if (e.Get("DURATION") != null) len = Duration(e.Get("DURATION").Value);
                else len = st.AllDay ? TimeSpan.FromDays(1) : TimeSpan.Zero;
                // A negative length from a reversed end or a "-P" duration is treated as zero.
                if (len < TimeSpan.Zero) len = TimeSpan.Zero;
                string uid = e.Get("UID")?.Value;
                bool isMoved = e.Get("RECURRENCE-ID") != null;
                // A moved occurrence is in the file by itself; expanding it would appear in two places.
                Prop rrule = e.Get("RRULE");
                // Expansion runs in the file's own wall time, which can differ from the target
                // zone by about a day, so the walk goes two days past the window to keep late
                // occurrences whose local start still falls inside it.
                List<DateTime> walls = rrule != null && !isMoved ? Expand(st.Wall, rrule.Value, to.AddDays(2), st, target) : new List<DateTime> { st.Wall };
                HashSet<string> excluded = new HashSet<string>();
                foreach (Prop x in e.All("EXDATE"))
                    foreach (string v in x.Value.Split(','))
                    {
                        // Each comma-separated value keeps the line's parameters, so TZID and
                        // VALUE apply to all of them.
                        Dt d = ParseDt(new Prop { Name = "EXDATE", Value = v, P = x.P });
                        if (d != null) excluded.Add(Key(uid, ToLocal(d.Wall, d, target), st.AllDay || d.AllDay));
                    }
                foreach (DateTime wall in walls)
                {
                    DateTime s = ToLocal(wall, st, target);
                    // All-day ends stay unconverted, like their starts.
                    DateTime f = st.AllDay ? wall + len : ToLocal(wall + len, st, target);
                    string k = Key(uid, s, st.AllDay);
                    if (excluded.Contains(k)) continue;
                    // The moved copy itself carries a RECURRENCE-ID, so it is never dropped by its
                    // own key.
                    if (!isMoved && overridden.Contains(k)) continue;
                    // The second clause keeps zero-length entries that start inside the window.
                    // For example, with s = f = from, the overlap test fails on f > from but s >=
                    // from holds.
                    if (!((s < to && f > from) || (s >= from && s < to))) continue;
                    res.Add(new IcsOccurrence { Summary = Unescape(e.Get("SUMMARY")?.Value ?? ""), Location = Unescape(e.Get("LOCATION")?.Value ?? ""), Start = s, End = f, AllDay = st.AllDay });
                }
            }
            // At equal start times, all-day entries come before timed ones, then entries are
            // ordered by title in ordinal order.
            return res.OrderBy(o => o.Start).ThenBy(o => o.AllDay ? 0 : 1).ThenBy(o => o.Summary, StringComparer.Ordinal).ToList();
        }

        private static string Key(string uid, DateTime local, bool allDay)
        {
            // Keys have minute resolution, so seconds never prevent a match. All-day keys use the
            // date alone.
            return (uid ?? "") + "|" + (allDay ? local.ToString("yyyyMMdd", Inv) : local.ToString("yyyyMMddHHmm", Inv));
        }

        /// <summary>One line for one occurrence, in the form the model is told to use: so it can write the times themselves.</summary>
        public static string Line(IcsOccurrence o, DateTime now)
        {
            string when;
            if (o.AllDay)
            {
                // End is exclusive. For example, Mon to Wed is 2 days and reads "Mon ... to Tue
                // ...".
                int days = (int)Math.Round((o.End - o.Start).TotalDays);
                when = o.Start.ToString("ddd d MMM", Inv) + (days > 1 ? " to " + o.Start.AddDays(days - 1).ToString("ddd d MMM", Inv) : "") + ", all day";
            }
            else
            {
                when = o.Start.ToString("ddd d MMM HH:mm", Inv);
                // An end on the same date shows only the time.
                if (o.End > o.Start) when += "-" + (o.End.Date == o.Start.Date ? o.End.ToString("HH:mm", Inv) : o.End.ToString("ddd d MMM HH:mm", Inv));
                if (o.Start <= now && o.End > now) when += " (now)";
            }
            string title = o.Summary != "" ? o.Summary : "(no title)";
            if (title.Length > 200) title = title.Substring(0, 200) + "...";
            string place = o.Location.Length > 120 ? o.Location.Substring(0, 120) + "..." : o.Location;
            return when + "  " + title + (place != "" ? "  (" + place + ")" : "");
        }

        // ================= fetching =================

        /// <summary>The whole calendar file from its address, or from a local copy of it kept within the last few minutes so that a busy reply does not ask the provider twice.</summary>
        public static string Fetch(string source, string cacheFile, out string note)
        {
            note = "";
            source = (source ?? "").Trim();
            // Apple hands out webcal://, which is the same document with another scheme.
            if (source.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase)) source = "https://" + source.Substring(9);
            if (!source.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !source.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return File.ReadAllText(source.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(source).LocalPath : source, Encoding.UTF8);

            try
            {
                // A copy less than five minutes old is returned as is. Any error here falls
                // through to the network.
                if (cacheFile != "" && File.Exists(cacheFile) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(cacheFile)).TotalMinutes < 5)
                    return File.ReadAllText(cacheFile, Encoding.UTF8);
            }
            catch { }
            try
            {
                // The OR adds TLS 1.2 to the protocols already enabled instead of replacing them.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(source);
                req.Timeout = 20000; req.ReadWriteTimeout = 20000;
                req.UserAgent = "SlyPilot calendar connector";
                req.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buf = new byte[65536]; int n;
                    // The size is checked after each chunk, so at most one extra 64 KB buffer is
                    // read past the limit.
                    while ((n = rs.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); if (ms.Length > 20L * 1024 * 1024) throw new Exception("the calendar is larger than 20 MB"); }
                    string body = Encoding.UTF8.GetString(ms.ToArray());
                    // This check keeps a non-calendar page, such as an HTML error page, from being
                    // returned or cached.
                    if (!body.Contains("BEGIN:VCALENDAR")) throw new Exception("the address did not return a calendar (.ics)");
                    // The copy is written without a BOM, and a failed write does not stop the
                    // reply.
                    try { if (cacheFile != "") { Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)); File.WriteAllText(cacheFile, body, new UTF8Encoding(false)); } } catch { }
                    return body;
                }
            }
            catch (Exception ex)
            {
                // A calendar that could not be reached stops the morning brief mid-sentence, which is when it matters least that a connector failed; a stale copy may as well be used and said so about.
                if (cacheFile != "" && File.Exists(cacheFile))
                {
                    // The copy's age is shown in local time from its last write.
                    note = "The calendar could not be read just now (" + Short(ex.Message) + "); this is the copy from " + File.GetLastWriteTime(cacheFile).ToString("ddd d MMM HH:mm", Inv) + ".";
                    return File.ReadAllText(cacheFile, Encoding.UTF8);
                }
                throw new Exception(Short(ex.Message));
            }
        }

        /// <summary>
        /// Newlines are flattened and the text is capped at 160 characters so a message fits inside
        /// one sentence.
        /// </summary>
        private static string Short(string s) { s = (s ?? "").Replace("\r", " ").Replace("\n", " "); return s.Length > 160 ? s.Substring(0, 160) : s; }
    }
}
