using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PriraRa {
/// <summary>
/// Reads what someone typed or said ("call mum tomorrow at 5pm #family") into a PhraseReading:
/// the words it understood come out as fields, each with its span, and the words left over are
/// the title. Each rule blanks the words it takes, so a later rule never reads them again.
/// </summary>
public static class PimPhrase {
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    const RegexOptions RO = RegexOptions.CultureInvariant;
    const char Gone = '\u0001';   // a character already taken: no word, no space

    const string Num = @"(\d+(?:\.\d+)?|an?|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|fifteen|twenty|thirty|forty|half an?)";
    const string Unit = @"(minutes?|mins?|m|hours?|hrs?|h|days?|d|weeks?|wks?|w|months?|years?|yrs?|y)";
    const string Day = @"(monday|tuesday|wednesday|thursday|friday|saturday|sunday|mon|tues?|wed|thu(?:rs?)?|fri|sat|sun)";
    const string Month = @"(january|february|march|april|may|june|july|august|september|october|november|december|jan|feb|mar|apr|jun|jul|aug|sept?|oct|nov|dec)";
    const string Clock = @"(\d{1,2})(?:[:.](\d{2}))?\s*(am|pm|a\.m\.|p\.m\.)?";

    static readonly Regex Tag = new Regex(@"(?<![^\s\x01])#([\p{L}\p{N}_-]+)", RO);
    static readonly Regex ListAt = new Regex(@"(?<![^\s\x01])@(\p{L}[\p{L}\p{N}_-]*)", RO);
    static readonly Regex ListWords = new Regex(@"\b(?:to|on|in)\s+(?:my|the)\s+([\p{L}\p{N}_-]+(?:\s+[\p{L}\p{N}_-]+)?)\s+list\b", RO);
    static readonly Regex PrioBang = new Regex(@"(?<![^\s\x01])!([1-9]|!{0,2})(?![^\s\x01])", RO);
    static readonly Regex PrioWord = new Regex(@"\b(?:(high|medium|low)\s+priority|priority\s+(high|medium|low|[1-9])|p([1-3])|(urgent|asap))\b", RO);
    static readonly Regex Estimate = new Regex(@"(?:~\s*|\b(?:est(?:imate)?\.?|takes?)\s*:?\s*)" + Num + @"\s*" + Unit + @"\b", RO);
    static readonly Regex AllDayWords = new Regex(@"\b(?:all[ -]day|whole day)\b", RO);
    static readonly Regex EveryUnit = new Regex(@"\bevery\s+(other\s+|\d+\s+)?(day|week|month|year|weekday|days|weeks|months|years)\b", RO);
    static readonly Regex EveryDays = new Regex(@"\b(?:every|each)\s+(" + Day + @"(?:\s*(?:,|and|&)\s*" + Day + @")*)s?\b", RO);
    static readonly Regex EveryPart = new Regex(@"\bevery\s+(morning|afternoon|evening|night)\b", RO);
    static readonly Regex RepeatWord = new Regex(@"\b(?:(?:on\s+)?(weekdays)|(daily)|(weekly)|(monthly)|(yearly|annually)|(fortnightly|biweekly))\b", RO);
    static readonly Regex Range = new Regex(@"\b(from\s+)?" + Clock + @"\s*(?:-|–|to|until|till)\s*" + Clock + @"(?![\w:])", RO);
    static readonly Regex For = new Regex(@"\bfor\s+" + Num + @"\s*" + Unit + @"\b", RO);
    static readonly Regex In = new Regex(@"\bin\s+" + Num + @"\s*" + Unit + @"\b", RO);
    static readonly Regex Iso = new Regex(@"\b(\d{4})-(\d{1,2})-(\d{1,2})\b", RO);
    static readonly Regex Slash = new Regex(@"\b(?:on\s+)?(\d{1,2})(?:/(\d{1,2})(?:/(\d{2}|\d{4}))?|\.(\d{1,2})\.(\d{2}|\d{4}))\b(?![/.:]\d)", RO);
    static readonly Regex DayMonth = new Regex(@"\b(?:on\s+)?(?:the\s+)?(\d{1,2})(?:st|nd|rd|th)?\s+(?:of\s+)?" + Month + @"\b\.?(?:,?\s+(\d{4})\b)?", RO);
    static readonly Regex MonthDay = new Regex(@"\b(?:on\s+)?" + Month + @"\.?\s+(\d{1,2})(?:st|nd|rd|th)?\b(?:,?\s+(\d{4})\b)?", RO);
    static readonly Regex TheNth = new Regex(@"\b(?:on\s+)?the\s+(\d{1,2})(?:st|nd|rd|th)\b", RO);
    static readonly Regex Named = new Regex(@"\b(?:on\s+)?(?:(the\s+day\s+after\s+tomorrow)|(today)|(tonight)|(tomorrow|tmrw|tmr))\b", RO);
    static readonly Regex NextUnit = new Regex(@"\b(this|next)\s+(week|weekend|month|year)\b", RO);
    static readonly Regex Weekday = new Regex(@"\b(?:(this|next|on)\s+)?" + Day + @"\b\.?", RO);
    static readonly Regex ClockTime = new Regex(@"(?:\b(?:at|by)\s+|@\s*)?\b(\d{1,2})(?::|\.(?=\d{2}\s*[ap]))(\d{2})\s*(am|pm|a\.m\.|p\.m\.)?(?![\w:])", RO);
    static readonly Regex MeridiemTime = new Regex(@"(?:\b(?:at|by)\s+|@\s*)?\b(\d{1,2})\s*(am|pm|a\.m\.|p\.m\.)(?!\w)", RO);
    static readonly Regex BareAt = new Regex(@"(?:\bat\s+|@\s*)(\d{1,2})\b(?![/.:]\d)", RO);
    static readonly Regex NoonWords = new Regex(@"\b(?:at\s+)?(noon|midday|midnight)\b", RO);
    static readonly Regex DayPart = new Regex(@"\b(?:in\s+the\s+|this\s+)?(morning|afternoon|evening|night)\b", RO);
    static readonly Regex RemindCue = new Regex(@"^[\s\x01]*(?:please\s+)?(?:remind\s+me(?:\s+(?:to|about|that))?|(?:set\s+an?\s+)?(?:alarm|reminder)(?:\s+(?:to|for))?|(?:don'?t|do\s+not)\s+forget(?:\s+to)?)\b", RO);
    static readonly Regex TaskCue = new Regex(@"^[\s\x01]*(?:todo|to-do|task)\b\s*:?", RO);
    static readonly Regex EventWords = new Regex(@"\b(meeting|meet|appointment|appt|lunch|dinner|breakfast|party|interview|conference|class|lesson|flight|concert|visit|dentist|doctor|wedding|webinar|standup|stand-up)\b", RO);
    static readonly Regex Glue = new Regex(@"^(?:to|and|on|at|by|for|in|from|until|till|due|,|;|:|-|–|@)$", RO);

    static readonly string[] DayNames = { "sun", "mon", "tue", "wed", "thu", "fri", "sat" };
    static readonly string[] Ical = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };
    static readonly string[] MonthNames = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

    /// What one reading gathers before the pieces are put together.
    sealed class Scan {
        public string Text;
        public char[] Low;
        public PhraseReading R = new PhraseReading();
        public DateTime Now;
        public PhraseOpts O;
        public DateTime? Date;
        public string DateWord = "";        // "weekday" when the day came from a bare weekday
        public int Hour = -1, Minute;
        public bool Meridiem;
        public string Part = "";            // morning, afternoon, evening or night
        public TimeSpan? Rel;
        public bool RelTime;
        public List<DayOfWeek> RepeatDays = new List<DayOfWeek>();
        public string Cue = "";             // reminder or task, from words that say so
    }

    /// <summary>
    /// Reads a phrase as of now. KindHint (task, event or reminder; call reads as event and note
    /// as task) decides the kind when given; without it the words do. A reminder with a day and
    /// no time rings at DefaultHour.
    /// </summary>
    public static PhraseReading Parse(string text, DateTime now, PhraseOpts opts) {
        Scan s = new Scan { Text = text ?? "", Now = now, O = opts ?? new PhraseOpts() };
        s.Low = s.Text.ToLowerInvariant().ToCharArray();
        PhraseReading r = s.R;

        Take(s, RemindCue, "kind", m => { s.Cue = "reminder"; return true; });
        Take(s, TaskCue, "kind", m => { s.Cue = "task"; return true; });
        Take(s, Tag, "tag", m => { r.Tags.Add(s.Text.Substring(m.Groups[1].Index, m.Groups[1].Length)); return true; });
        Take(s, ListAt, "list", m => { r.List = s.Text.Substring(m.Groups[1].Index, m.Groups[1].Length); return true; });
        Take(s, ListWords, "list", m => { r.List = s.Text.Substring(m.Groups[1].Index, m.Groups[1].Length); return true; });
        Take(s, PrioBang, "priority", m => {
            string v = m.Groups[1].Value;
            r.Priority = v.Length == 1 && char.IsDigit(v[0]) ? v[0] - '0' : v.Length == 2 ? 1 : v.Length == 1 ? 5 : 9;
            return true;
        });
        Take(s, PrioWord, "priority", m => {
            string v = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? "p" + m.Groups[3].Value : "high";
            int n;
            r.Priority = v == "high" || v == "p1" ? 1 : v == "medium" || v == "p2" ? 5 : v == "low" || v == "p3" ? 9 : int.TryParse(v, out n) ? n : 0;
            return true;
        });
        Take(s, Estimate, "estimate", m => { r.EstimateMinutes = (int)Span(m.Groups[1].Value, m.Groups[2].Value).TotalMinutes; return true; });
        Take(s, AllDayWords, "allday", m => { r.AllDay = true; return true; });

        Take(s, EveryDays, "repeat", m => {
            foreach (Match d in new Regex(Day, RO).Matches(m.Groups[1].Value)) { DayOfWeek w = DayOf(d.Value); if (!s.RepeatDays.Contains(w)) s.RepeatDays.Add(w); }
            s.RepeatDays.Sort();
            List<string> by = new List<string>();
            foreach (DayOfWeek w in s.RepeatDays) by.Add(Ical[(int)w]);
            r.Rrule = "FREQ=WEEKLY;BYDAY=" + string.Join(",", by.ToArray());
            return true;
        });
        Take(s, EveryPart, "repeat", m => { r.Rrule = "FREQ=DAILY"; s.Part = m.Groups[1].Value; return true; });
        Take(s, EveryUnit, "repeat", m => {
            string u = m.Groups[2].Value.TrimEnd('s'), n = m.Groups[1].Value.Trim();
            int every = n == "other" ? 2 : n == "" ? 1 : int.Parse(n, Inv);
            if (every < 1) return false;
            if (u == "weekday") { r.Rrule = "FREQ=WEEKLY;BYDAY=MO,TU,WE,TH,FR"; for (int i = 1; i <= 5; i++) s.RepeatDays.Add((DayOfWeek)i); return true; }
            r.Rrule = "FREQ=" + (u == "day" ? "DAILY" : u == "week" ? "WEEKLY" : u == "month" ? "MONTHLY" : "YEARLY") + (every > 1 ? ";INTERVAL=" + every : "");
            return true;
        });
        Take(s, RepeatWord, "repeat", m => {
            if (m.Groups[1].Success) { r.Rrule = "FREQ=WEEKLY;BYDAY=MO,TU,WE,TH,FR"; for (int i = 1; i <= 5; i++) s.RepeatDays.Add((DayOfWeek)i); }
            else r.Rrule = m.Groups[2].Success ? "FREQ=DAILY" : m.Groups[3].Success ? "FREQ=WEEKLY" : m.Groups[4].Success ? "FREQ=MONTHLY"
                : m.Groups[5].Success ? "FREQ=YEARLY" : "FREQ=WEEKLY;INTERVAL=2";
            return true;
        });

        Take(s, Iso, "date", m => SetDate(s, int.Parse(m.Groups[1].Value, Inv), int.Parse(m.Groups[2].Value, Inv), int.Parse(m.Groups[3].Value, Inv), true));
        Take(s, Range, "time", m => {
            // 2-4pm and 9:30 to 11 are ranges; two bare numbers need "from" before them.
            bool a = m.Groups[4].Success, b = m.Groups[7].Success;
            if (!m.Groups[1].Success && !a && !b && !m.Groups[3].Success && !m.Groups[6].Success) return false;
            int h1 = int.Parse(m.Groups[2].Value, Inv), h2 = int.Parse(m.Groups[5].Value, Inv);
            int m1 = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, Inv) : 0, m2 = m.Groups[6].Success ? int.Parse(m.Groups[6].Value, Inv) : 0;
            if (h1 > 23 || h2 > 23 || m1 > 59 || m2 > 59) return false;
            h2 = Hour24(h2, m.Groups[7].Value, false);
            h1 = a ? Hour24(h1, m.Groups[4].Value, false) : b && h1 < 12 && h1 + 12 <= h2 ? h1 + 12 : Hour24(h1, "", !b);
            if (!b && h2 < 12 && h2 < h1) h2 += 12;
            TimeSpan st = new TimeSpan(h1, m1, 0), en = new TimeSpan(h2, m2, 0);
            if (en <= st) en = en.Add(TimeSpan.FromDays(1));
            s.Hour = h1; s.Minute = m1; s.Meridiem = true;
            r.HasDuration = true; r.Duration = en - st;
            return true;
        });
        Take(s, For, "duration", m => {
            TimeSpan d = Span(m.Groups[1].Value, m.Groups[2].Value);
            if (d <= TimeSpan.Zero) return false;
            r.HasDuration = true; r.Duration = d;
            return true;
        });
        Take(s, In, "relative", m => {
            string u = m.Groups[2].Value;
            TimeSpan d = Span(m.Groups[1].Value, u);
            if (d <= TimeSpan.Zero) return false;
            r.Relative = true;
            s.RelTime = u.StartsWith("m") && !u.StartsWith("mo") || u.StartsWith("h");
            if (u.StartsWith("mo")) s.Date = now.Date.AddMonths((int)Math.Round(d.TotalDays / 30));
            else if (u.StartsWith("y")) s.Date = now.Date.AddYears((int)Math.Round(d.TotalDays / 365));
            else if (!s.RelTime) s.Date = now.Date + TimeSpan.FromDays(Math.Round(d.TotalDays));
            else s.Rel = d;
            return true;
        });

        Take(s, Slash, "date", m => {
            int a = int.Parse(m.Groups[1].Value, Inv), b = int.Parse(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value, Inv);
            string y = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[5].Value;
            // A dotted date (17.11.2026) is always day first, and so is one whose first number is no month.
            bool dayFirst = s.O.DayFirst || m.Groups[4].Success || a > 12;
            return SetDate(s, YearOf(y, now), dayFirst ? b : a, dayFirst ? a : b, y != "");
        });
        Take(s, DayMonth, "date", m => SetDate(s, YearOf(m.Groups[3].Value, now), MonthOf(m.Groups[2].Value), int.Parse(m.Groups[1].Value, Inv), m.Groups[3].Success));
        Take(s, MonthDay, "date", m => SetDate(s, YearOf(m.Groups[3].Value, now), MonthOf(m.Groups[1].Value), int.Parse(m.Groups[2].Value, Inv), m.Groups[3].Success));
        Take(s, TheNth, "date", m => {
            if (s.Date != null) return false;
            int d = int.Parse(m.Groups[1].Value, Inv);
            if (d < 1 || d > 31) return false;
            // The next day of that number: this month's, or a later month that has one.
            for (DateTime mo = new DateTime(now.Year, now.Month, 1); ; mo = mo.AddMonths(1))
                if (d <= DateTime.DaysInMonth(mo.Year, mo.Month) && mo.AddDays(d - 1) >= now.Date) { s.Date = mo.AddDays(d - 1); return true; }
        });
        Take(s, Named, "date", m => {
            if (s.Date != null) return false;
            s.Date = m.Groups[1].Success ? now.Date.AddDays(2) : m.Groups[4].Success ? now.Date.AddDays(1) : now.Date;
            if (m.Groups[3].Success) s.Part = "night";
            return true;
        });
        Take(s, NextUnit, "date", m => {
            if (s.Date != null) return false;
            bool next = m.Groups[1].Value == "next";
            DateTime monday = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
            switch (m.Groups[2].Value) {
                case "week": s.Date = next ? monday.AddDays(7) : now.Date; break;
                case "weekend": s.Date = monday.AddDays(next ? 12 : 5); if (s.Date < now.Date) s.Date = now.Date; break;
                case "month": s.Date = next ? new DateTime(now.Year, now.Month, 1).AddMonths(1) : now.Date; break;
                default: s.Date = next ? new DateTime(now.Year + 1, 1, 1) : now.Date; break;
            }
            return true;
        });
        Take(s, Weekday, "date", m => {
            if (s.Date != null) return false;
            DayOfWeek w = DayOf(m.Groups[2].Value);
            int ahead = ((int)w - (int)now.DayOfWeek + 7) % 7;
            if (m.Groups[1].Value == "next") {
                DateTime monday = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7)).AddDays(7);
                s.Date = monday.AddDays(((int)w + 6) % 7);
            } else {
                s.Date = now.Date.AddDays(ahead);
                // Today's own weekday is today only when a time later today is given (see Put).
                if (ahead == 0 && m.Groups[1].Value != "this") s.DateWord = "weekday";
            }
            return true;
        });

        // 06:15 is a 24-hour clock; only 6:15 and "at 6" may be guessed.
        Take(s, ClockTime, "time", m => SetTime(s, int.Parse(m.Groups[1].Value, Inv), int.Parse(m.Groups[2].Value, Inv), m.Groups[3].Value, m.Groups[1].Length == 1));
        Take(s, MeridiemTime, "time", m => SetTime(s, int.Parse(m.Groups[1].Value, Inv), 0, m.Groups[2].Value, false));
        Take(s, BareAt, "time", m => SetTime(s, int.Parse(m.Groups[1].Value, Inv), 0, "", m.Groups[1].Length == 1));
        Take(s, NoonWords, "time", m => {
            if (s.Hour >= 0) return false;
            s.Hour = m.Groups[1].Value == "midnight" ? 0 : 12; s.Minute = 0; s.Meridiem = true;
            if (m.Groups[1].Value == "midnight" && s.Date == null) s.Date = now.Date.AddDays(1);
            return true;
        });
        Take(s, DayPart, "time", m => { if (s.Part != "") return false; s.Part = m.Groups[1].Value; return true; });

        Kind(s);
        Put(s);
        r.Title = Title(s);
        r.Spans.Sort((x, y) => x.Start.CompareTo(y.Start));
        return r;
    }

    /// <summary>Every match of a rule in the words not yet taken; a handler that answers true takes them.</summary>
    static void Take(Scan s, Regex re, string kind, Func<Match, bool> use) {
        foreach (Match m in re.Matches(new string(s.Low))) {
            if (m.Length == 0 || Array.IndexOf(s.Low, Gone, m.Index, m.Length) >= 0 || !use(m)) continue;
            int at = m.Index, len = m.Length;
            while (len > 0 && char.IsWhiteSpace(s.Low[at])) { at++; len--; }
            while (len > 0 && char.IsWhiteSpace(s.Low[at + len - 1])) len--;
            for (int i = m.Index; i < m.Index + m.Length; i++) s.Low[i] = Gone;
            s.R.Spans.Add(new PhraseSpan { Start = at, Len = len, Kind = kind });
        }
    }

    static DayOfWeek DayOf(string w) { return (DayOfWeek)Array.IndexOf(DayNames, w.Substring(0, 3)); }
    static int MonthOf(string w) { return Array.IndexOf(MonthNames, w.Substring(0, 3)) + 1; }
    static int YearOf(string y, DateTime now) {
        if (y == "") return now.Year;
        int n = int.Parse(y, Inv);
        return n < 100 ? 2000 + n : n;
    }

    static int Hour24(int h, string meridiem, bool guess) {
        if (meridiem.StartsWith("p")) return h % 12 + 12;
        if (meridiem.StartsWith("a")) return h % 12;
        // A bare hour from 1 to 6 is in the afternoon: nobody books 3 in the night.
        return guess && h >= 1 && h <= 6 ? h + 12 : h;
    }

    static bool SetTime(Scan s, int h, int min, string meridiem, bool guess) {
        if (s.Hour >= 0 || h > 23 || min > 59 || (meridiem != "" && (h < 1 || h > 12))) return false;
        s.Hour = Hour24(h, meridiem, guess);
        s.Minute = min;
        s.Meridiem = meridiem != "" || h > 12 || h == 0;
        return true;
    }

    static bool SetDate(Scan s, int y, int mo, int d, bool yearGiven) {
        if (s.Date != null || mo < 1 || mo > 12 || d < 1 || y < 1 || y > 9998) return false;
        if (d > 29 && d > DateTime.DaysInMonth(y, mo)) { s.R.Notes.Add("there is no " + d + " " + Inv.DateTimeFormat.GetMonthName(mo)); return true; }
        int year = y;
        // A day already past this year is next year's (29 February the next that has one).
        while (d > DateTime.DaysInMonth(year, mo) || (!yearGiven && new DateTime(year, mo, d) < s.Now.Date)) {
            if (yearGiven) { s.R.Notes.Add("there is no 29 February in " + y); return true; }
            year++;
        }
        DateTime at = new DateTime(year, mo, d);
        if (year != y) s.R.Notes.Add("that day has passed this year, so " + year);
        s.Date = at;
        return true;
    }

    /// <summary>A number and a unit as a length: "2 h", "half an hour", "1.5 hours"; a month is 30 days.</summary>
    static TimeSpan Span(string num, string unit) {
        string[] words = { "a", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve" };
        double n;
        if (num.StartsWith("half")) n = 0.5;
        else if (num == "an") n = 1;
        else if (num == "fifteen") n = 15;
        else if (num == "twenty") n = 20;
        else if (num == "thirty") n = 30;
        else if (num == "forty") n = 40;
        else if (Array.IndexOf(words, num) >= 0) n = Math.Max(1, Array.IndexOf(words, num));
        else if (!double.TryParse(num, NumberStyles.Float, Inv, out n)) return TimeSpan.Zero;
        switch (unit.StartsWith("mo") ? "mo" : unit.Substring(0, 1)) {
            case "m": return TimeSpan.FromMinutes(n);
            case "h": return TimeSpan.FromHours(n);
            case "d": return TimeSpan.FromDays(n);
            case "w": return TimeSpan.FromDays(7 * n);
            case "mo": return TimeSpan.FromDays(30 * n);
            default: return TimeSpan.FromDays(365 * n);
        }
    }

    /// <summary>The kind: the hint when there is one, else what the words say.</summary>
    static void Kind(Scan s) {
        string hint = (s.O.KindHint ?? "").Trim().ToLowerInvariant();
        if (hint == "call") hint = "event";
        if (hint == "note") hint = "task";
        bool timed = s.Hour >= 0 || s.Part != "" || s.RelTime;
        if (hint == "task" || hint == "event" || hint == "reminder") s.R.Kind = hint;
        else if (s.Cue != "") s.R.Kind = s.Cue;
        else if (EventWords.IsMatch(s.Text.ToLowerInvariant()) || s.R.HasDuration || s.R.AllDay) s.R.Kind = "event";
        else s.R.Kind = timed ? "reminder" : "task";
    }

    /// <summary>Puts the day, the time and the repeat together into the start.</summary>
    static void Put(Scan s) {
        PhraseReading r = s.R;
        DateTime now = s.Now;
        if (s.Rel != null) { r.HasStart = r.HasTime = true; r.Start = Minute(now + s.Rel.Value); return; }
        int hour = s.Hour, min = s.Minute;
        if (s.Part != "") {
            int ph = s.Part == "morning" ? s.O.MorningHour : s.Part == "afternoon" ? s.O.AfternoonHour
                : s.Part == "evening" ? s.O.EveningHour : s.O.TonightHour;
            // "at 7 in the evening" is 19:00; the part alone gives its own hour.
            if (hour < 0) { hour = ph; min = 0; }
            else if (!s.Meridiem && ph >= 12 && hour < 12) hour += 12;
            else if (!s.Meridiem && ph < 12 && hour >= 12 && hour - 12 < 12) hour -= 12;
        }
        if (r.AllDay) hour = -1;
        DateTime? date = s.Date;
        if (date == null && r.Rrule != "" && s.RepeatDays.Count > 0) {
            // A weekly repeat starts on its first day from today on.
            DateTime d = now.Date;
            while (!s.RepeatDays.Contains(d.DayOfWeek) || (hour >= 0 && d == now.Date && d + new TimeSpan(hour, min, 0) <= now)) d = d.AddDays(1);
            date = d;
        }
        if (date == null && r.Rrule != "") date = now.Date;
        if (date == null && hour < 0) return;
        if (hour >= 0) {
            DateTime at;
            if (date == null) {
                at = now.Date + new TimeSpan(hour, min, 0);
                // A time already past today is tomorrow's.
                if (at <= now) { at = at.AddDays(1); r.Notes.Add(at.ToString("HH:mm", Inv) + " has passed today, so tomorrow"); }
            } else {
                at = date.Value + new TimeSpan(hour, min, 0);
                if (s.DateWord == "weekday" && at <= now) at = at.AddDays(7);
                if (r.Rrule != "" && s.RepeatDays.Count == 0 && s.Date == null && at <= now) at = at.AddDays(1);
            }
            r.HasStart = r.HasTime = true; r.Start = at;
        } else {
            if (s.DateWord == "weekday") date = date.Value.AddDays(7);
            r.HasStart = true; r.Start = date.Value;
            // A reminder has to ring at some time of that day.
            if (r.Kind == "reminder" && !r.AllDay) { r.Start = r.Start.AddHours(s.O.DefaultHour); r.HasTime = true; }
        }
    }

    static DateTime Minute(DateTime d) { return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0); }

    /// <summary>The words not taken, with the little words left hanging at either end dropped.</summary>
    static string Title(Scan s) {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < s.Text.Length; i++) sb.Append(s.Low[i] == Gone ? ' ' : s.Text[i]);
        List<string> words = new List<string>(sb.ToString().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        while (words.Count > 0 && Glue.IsMatch(words[0].ToLowerInvariant())) words.RemoveAt(0);
        while (words.Count > 0 && Glue.IsMatch(words[words.Count - 1].ToLowerInvariant())) words.RemoveAt(words.Count - 1);
        return string.Join(" ", words.ToArray()).Trim(' ', ',', ';', ':', '-');
    }

    /// <summary>One line for a reading: kind, title, when, then what else was found.</summary>
    public static string Line(PhraseReading r) {
        StringBuilder sb = new StringBuilder(r.Kind).Append(" | ").Append(r.Title).Append(" | ");
        sb.Append(!r.HasStart ? "no date" : r.HasTime ? r.Start.ToString("ddd yyyy-MM-dd HH:mm", Inv) : r.Start.ToString("ddd yyyy-MM-dd", Inv) + (r.AllDay ? " all day" : ""));
        if (r.Relative) sb.Append(" (from now)");
        if (r.HasDuration) sb.Append(" | for ").Append((int)r.Duration.TotalMinutes).Append(" min");
        if (r.Rrule != "") sb.Append(" | ").Append(r.Rrule);
        if (r.Priority > 0) sb.Append(" | priority ").Append(r.Priority);
        if (r.Tags.Count > 0) sb.Append(" | #").Append(string.Join(" #", r.Tags.ToArray()));
        if (r.List != "") sb.Append(" | list ").Append(r.List);
        if (r.EstimateMinutes > 0) sb.Append(" | estimate ").Append(r.EstimateMinutes).Append(" min");
        foreach (string n in r.Notes) sb.Append(" | note: ").Append(n);
        return sb.ToString();
    }
}
}
