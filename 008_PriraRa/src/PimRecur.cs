using System;
using System.Collections.Generic;
using System.Globalization;

namespace PriraRa
{
    /// <summary>
    /// A recurrence rule (RFC 5545 3.3.10) as read from RRULE. Parse never fails: parts it does not
    /// know are left out, and a rule it cannot expand (HOURLY and finer, BYWEEKNO, BYHOUR …) says
    /// Unsupported, which leaves only the first instance.
    /// </summary>
    public sealed class Rrule
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] Days = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

        public string Freq = "";
        public int Interval = 1, Count;
        public bool HasUntil, UntilUtc, Unsupported;
        /// <summary>The last moment an instance may start; a date-only UNTIL takes its whole day.</summary>
        public DateTime Until;
        public DayOfWeek Wkst = DayOfWeek.Monday;
        /// <summary>BYDAY as (ordinal, day); ordinal 0 means every such day.</summary>
        public List<KeyValuePair<int, DayOfWeek>> ByDay = new List<KeyValuePair<int, DayOfWeek>>();
        public List<int> ByMonthDay = new List<int>(), ByMonth = new List<int>(), BySetPos = new List<int>(), ByYearDay = new List<int>();

        public static Rrule Parse(string text)
        {
            Rrule r = new Rrule();
            foreach (string part in (text ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string k = part.Substring(0, eq).Trim().ToUpperInvariant(), v = part.Substring(eq + 1).Trim().ToUpperInvariant();
                switch (k)
                {
                    case "FREQ": r.Freq = v; break;
                    case "INTERVAL": int.TryParse(v, NumberStyles.Integer, Inv, out r.Interval); if (r.Interval < 1) r.Interval = 1; break;
                    case "COUNT": int.TryParse(v, NumberStyles.Integer, Inv, out r.Count); if (r.Count < 0) r.Count = 0; break;
                    case "UNTIL":
                        r.UntilUtc = v.EndsWith("Z");
                        PimWhen u = PimTime.ParseValue(v, null, null);
                        if (u == null) break;
                        r.HasUntil = true;
                        r.Until = u.Kind == TKind.Date ? u.Wall.AddDays(1).AddTicks(-1) : u.Wall;
                        break;
                    case "WKST": { int i = Array.IndexOf(Days, v); if (i >= 0) r.Wkst = (DayOfWeek)i; break; }
                    case "BYDAY":
                        foreach (string d in v.Split(','))
                        {
                            string t = d.Trim();
                            int i = t.Length >= 2 ? Array.IndexOf(Days, t.Substring(t.Length - 2)) : -1, n = 0;
                            if (i < 0 || (t.Length > 2 && !int.TryParse(t.Substring(0, t.Length - 2), NumberStyles.AllowLeadingSign, Inv, out n))) continue;
                            r.ByDay.Add(new KeyValuePair<int, DayOfWeek>(n, (DayOfWeek)i));
                        }
                        break;
                    case "BYMONTHDAY": Ints(v, r.ByMonthDay); break;
                    case "BYMONTH": Ints(v, r.ByMonth); break;
                    case "BYSETPOS": Ints(v, r.BySetPos); break;
                    case "BYYEARDAY": Ints(v, r.ByYearDay); break;
                    case "BYWEEKNO": case "BYHOUR": case "BYMINUTE": case "BYSECOND": r.Unsupported = true; break;
                }
            }
            if (r.Freq != "DAILY" && r.Freq != "WEEKLY" && r.Freq != "MONTHLY" && r.Freq != "YEARLY") r.Unsupported = true;
            return r;
        }

        static void Ints(string v, List<int> to)
        {
            foreach (string s in v.Split(','))
            {
                int n;
                if (int.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, Inv, out n) && n != 0) to.Add(n);
            }
        }
    }

    /// <summary>The starts of a recurring item within a window.</summary>
    public static class PimRecur
    {
        const int MaxStarts = 5000;

        /// <summary>
        /// The starts (walls on DTSTART's clock) of the instances that touch from..to: starting
        /// before to and either starting at or after from or still running then. DTSTART is the
        /// first instance whatever the rule says and COUNT counts from it; EXDATE takes starts
        /// out, RDATE adds them. A null or unsupported rule gives DTSTART alone. A rule with no
        /// COUNT steps straight to the window, so a series begun long ago is still quick.
        /// truncated is set when the window held more than 5000 starts.
        /// </summary>
        public static List<DateTime> Starts(Rrule rule, DateTime dtstart, TimeSpan duration, DateTime from, DateTime to,
            List<DateTime> exdates, List<DateTime> rdates, out bool truncated)
        {
            truncated = false;
            SortedSet<DateTime> set = new SortedSet<DateTime>();
            Func<DateTime, bool> inWindow = delegate(DateTime s) { return s < to && (s >= from || s + duration > from); };
            if (inWindow(dtstart)) set.Add(dtstart);
            if (rule != null && !rule.Unsupported)
            {
                int seen = 1;
                DateTime lowest = from - duration;
                bool stop = false;
                long p = rule.Count > 0 ? 0 : Math.Max(0, PeriodsBefore(rule, dtstart, lowest) - 1);
                for (; !stop; p++)
                {
                    DateTime first;
                    List<DateTime> c = Period(rule, dtstart, p, out first);
                    if (first >= to || (rule.HasUntil && first > rule.Until) || first.Year >= 9999) break;
                    foreach (DateTime s in c)
                    {
                        if (s <= dtstart) continue;
                        if ((rule.HasUntil && s > rule.Until) || s >= to) { stop = true; break; }
                        if (rule.Count > 0 && ++seen > rule.Count) { stop = true; break; }
                        if (!inWindow(s)) continue;
                        if (set.Count >= MaxStarts) { truncated = true; stop = true; break; }
                        set.Add(s);
                    }
                }
            }
            foreach (DateTime d in rdates) if (inWindow(d)) set.Add(d);
            foreach (DateTime d in exdates) set.Remove(d);
            return new List<DateTime>(set);
        }

        /// <summary>How many whole periods of the rule lie between DTSTART and a moment.</summary>
        static long PeriodsBefore(Rrule r, DateTime dtstart, DateTime at)
        {
            if (at <= dtstart) return 0;
            switch (r.Freq)
            {
                case "DAILY": return (long)(at.Date - dtstart.Date).TotalDays / r.Interval;
                case "WEEKLY": return (long)(WeekStart(at, r.Wkst) - WeekStart(dtstart, r.Wkst)).TotalDays / 7 / r.Interval;
                case "MONTHLY": return ((at.Year - dtstart.Year) * 12 + at.Month - dtstart.Month) / r.Interval;
                default: return (at.Year - dtstart.Year) / r.Interval;
            }
        }

        static DateTime WeekStart(DateTime d, DayOfWeek wkst)
        {
            return d.Date.AddDays(-(((int)d.DayOfWeek - (int)wkst + 7) % 7));
        }

        /// <summary>
        /// The candidate starts of period p (the p-th day, week, month or year from DTSTART's),
        /// sorted, with BYSETPOS applied; first is the period's first midnight.
        /// </summary>
        static List<DateTime> Period(Rrule r, DateTime dtstart, long p, out DateTime first)
        {
            List<DateTime> days = new List<DateTime>();
            long step = p * r.Interval;
            first = DateTime.MaxValue.Date;
            switch (r.Freq)
            {
                case "DAILY":
                    if (step > 3000000) return days;
                    first = dtstart.Date.AddDays(step);
                    if (Fits(r, first, true)) days.Add(first);
                    break;
                case "WEEKLY":
                    if (step > 500000) return days;
                    first = WeekStart(dtstart, r.Wkst).AddDays(step * 7);
                    for (int i = 0; i < 7; i++)
                    {
                        DateTime d = first.AddDays(i);
                        bool day = r.ByDay.Count == 0 ? d.DayOfWeek == dtstart.DayOfWeek : r.ByDay.Exists(x => x.Value == d.DayOfWeek);
                        if (day && (r.ByMonth.Count == 0 || r.ByMonth.Contains(d.Month))) days.Add(d);
                    }
                    break;
                case "MONTHLY":
                {
                    long m = dtstart.Year * 12L + dtstart.Month - 1 + step;
                    if (m / 12 > 9998) return days;
                    first = new DateTime((int)(m / 12), (int)(m % 12) + 1, 1);
                    if (r.ByMonth.Count == 0 || r.ByMonth.Contains(first.Month)) InMonth(r, dtstart, first, days);
                    break;
                }
                default:
                {
                    long y = dtstart.Year + step;
                    if (y > 9998) return days;
                    first = new DateTime((int)y, 1, 1);
                    if (r.ByYearDay.Count > 0)
                    {
                        int len = DateTime.IsLeapYear((int)y) ? 366 : 365;
                        foreach (int n in r.ByYearDay)
                        {
                            int i = n > 0 ? n - 1 : len + n;
                            if (i >= 0 && i < len && Fits(r, first.AddDays(i), false)) days.Add(first.AddDays(i));
                        }
                    }
                    else if (r.ByMonth.Count == 0 && r.ByMonthDay.Count == 0 && r.ByDay.Count > 0)
                        Weekdays(r.ByDay, first, first.AddYears(1), days);
                    else
                        for (int mo = 1; mo <= 12; mo++)
                        {
                            bool month = r.ByMonth.Count > 0 ? r.ByMonth.Contains(mo)
                                : r.ByMonthDay.Count > 0 || mo == dtstart.Month;
                            if (month) InMonth(r, dtstart, new DateTime((int)y, mo, 1), days);
                        }
                    break;
                }
            }
            days.Sort();
            days = SetPos(r, days);
            List<DateTime> res = new List<DateTime>(days.Count);
            foreach (DateTime d in days) res.Add(d + dtstart.TimeOfDay);
            return res;
        }

        /// <summary>The days of one month: BYMONTHDAY (limited by BYDAY), else BYDAY, else DTSTART's day.</summary>
        static void InMonth(Rrule r, DateTime dtstart, DateTime month, List<DateTime> days)
        {
            int dim = DateTime.DaysInMonth(month.Year, month.Month);
            if (r.ByMonthDay.Count > 0)
            {
                foreach (int n in r.ByMonthDay)
                {
                    int d = n > 0 ? n : dim + n + 1;
                    if (d < 1 || d > dim) continue;
                    DateTime x = month.AddDays(d - 1);
                    if ((r.ByDay.Count == 0 || r.ByDay.Exists(b => b.Value == x.DayOfWeek)) && !days.Contains(x)) days.Add(x);
                }
            }
            else if (r.ByDay.Count > 0) Weekdays(r.ByDay, month, month.AddMonths(1), days);
            else if (dtstart.Day <= dim) days.Add(month.AddDays(dtstart.Day - 1));
        }

        /// <summary>The BYDAY days in [start, end): every one, or the n-th (from the end when negative).</summary>
        static void Weekdays(List<KeyValuePair<int, DayOfWeek>> byDay, DateTime start, DateTime end, List<DateTime> days)
        {
            foreach (KeyValuePair<int, DayOfWeek> b in byDay)
            {
                List<DateTime> all = new List<DateTime>();
                for (DateTime d = start.AddDays(((int)b.Value - (int)start.DayOfWeek + 7) % 7); d < end; d = d.AddDays(7)) all.Add(d);
                if (b.Key == 0) { foreach (DateTime d in all) if (!days.Contains(d)) days.Add(d); continue; }
                int i = b.Key > 0 ? b.Key - 1 : all.Count + b.Key;
                if (i >= 0 && i < all.Count && !days.Contains(all[i])) days.Add(all[i]);
            }
        }

        /// <summary>Whether a day passes the rule's BY parts that limit a daily (or year-day) rule.</summary>
        static bool Fits(Rrule r, DateTime d, bool daily)
        {
            if (r.ByMonth.Count > 0 && !r.ByMonth.Contains(d.Month)) return false;
            if (r.ByDay.Count > 0 && !r.ByDay.Exists(b => b.Value == d.DayOfWeek)) return false;
            int dim = DateTime.DaysInMonth(d.Year, d.Month);
            if (r.ByMonthDay.Count > 0 && !r.ByMonthDay.Exists(n => n == d.Day || dim + n + 1 == d.Day)) return false;
            if (daily && r.ByYearDay.Count > 0)
            {
                int len = DateTime.IsLeapYear(d.Year) ? 366 : 365;
                if (!r.ByYearDay.Exists(n => n == d.DayOfYear || len + n + 1 == d.DayOfYear)) return false;
            }
            return true;
        }

        static List<DateTime> SetPos(Rrule r, List<DateTime> days)
        {
            if (r.BySetPos.Count == 0 || days.Count == 0) return days;
            List<DateTime> res = new List<DateTime>();
            foreach (int n in r.BySetPos)
            {
                int i = n > 0 ? n - 1 : days.Count + n;
                if (i >= 0 && i < days.Count && !res.Contains(days[i])) res.Add(days[i]);
            }
            res.Sort();
            return res;
        }
    }
}
