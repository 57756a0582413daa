/*
 * A command-line tool for iCalendar text: the first argument picks a command, and any command not
 * handled here is passed on to PimCli.Run. The expand command reads a file with Ics.Parse,
 * collects its events with PimCal.Events, expands them over a window with PimCal.Expand in a
 * chosen zone, and prints one PimCal.Line per occurrence. The roundtrip command parses a file and
 * writes it back out with Ics.Write. The bench command builds a synthetic calendar and times the
 * same parse, find and expand path. The test command runs a self-test built on Check, which counts
 * checks and failures in two static fields shared by the whole run.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace PriraRa {
    public static class Program {
        /// <summary>
        /// Every stamp is parsed and formatted in the invariant culture, so the machine's regional
        /// settings cannot change how "yyyyMMdd" text is read or written.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The calendar the tests expand, in Europe/London: a weekly event with one date left out
        // and one moved, an all-day event of two days, and a cancelled event.
        const string Standup =
            "BEGIN:VCALENDAR\r\n" +
            "VERSION:2.0\r\n" +
            "BEGIN:VTIMEZONE\r\nTZID:Europe/London\r\n" +
            "BEGIN:STANDARD\r\nDTSTART:19701025T020000\r\nEND:STANDARD\r\n" +
            "END:VTIMEZONE\r\n" +
            "BEGIN:VEVENT\r\n" +
            "UID:standup\r\n" +
            "DTSTART;TZID=Europe/London:20261102T093000\r\n" +
            "DTEND;TZID=Europe/London:20261102T094500\r\n" +
            "RRULE:FREQ=WEEKLY;BYDAY=MO,WE,FR\r\n" +
            "EXDATE;TZID=Europe/London:20261104T093000\r\n" +
            "SUMMARY:Stand-up\r\n" +
            "BEGIN:VALARM\r\nACTION:DISPLAY\r\nSUMMARY:not the title\r\nEND:VALARM\r\n" +
            "END:VEVENT\r\n" +
            "BEGIN:VEVENT\r\n" +
            "UID:standup\r\n" +
            "RECURRENCE-ID;TZID=Europe/London:20261106T093000\r\n" +
            "DTSTART;TZID=Europe/London:20261106T110000\r\nDURATION:PT15M\r\n" +
            "SUMMARY:Stand-up (moved)\r\nEND:VEVENT\r\n" +
            "BEGIN:VEVENT\r\nUID:holiday\r\nDTSTART;VALUE=DATE:20261126\r\n" +
            "DTEND;VALUE=DATE:20261128\r\n" +
            "SUMMARY:Thanksgiving\\, family\r\nEND:VEVENT\r\n" +
            "BEGIN:VEVENT\r\nUID:gone\r\nDTSTART:20261110T120000Z\r\n" +
            "STATUS:CANCELLED\r\nSUMMARY:Lunch\r\nEND:VEVENT\r\n" +
            "END:VCALENDAR\r\n";

        /// <summary>
        /// Returns the word after the first exact match of key, or dflt. A key given as the last
        /// argument has no value and is ignored: ["expand","--file"] gives dflt, while
        /// ["expand","--file","a.ics"] gives "a.ics".
        /// </summary>
        static string Arg(string[] a, string key, string dflt) {
            for (int i = 0; i + 1 < a.Length; i++) if (a[i] == key) return a[i + 1];
            return dflt;
        }
        // A date on the command line: yyyyMMdd, with an optional T and the time.
        static DateTime ParseStamp(string s) {
            DateTime d;
            // Minutes, seconds and date-only forms are accepted, and a date alone gives midnight.
            // The result is of unspecified kind. An empty string matches no format, so a missing
            // --from or --to reaches the throw below.
            if (DateTime.TryParseExact(s, new[] { "yyyyMMdd'T'HHmm", "yyyyMMdd'T'HHmmss", "yyyyMMdd" },
                    Inv, DateTimeStyles.None, out d)) return d;
            throw new ArgumentException("not a date: " + s);
        }
        // The zone the expansion is done on: "event" (no zone: floating)", "local", "utc" or a name.
        static TimeZoneInfo ZoneArg(string z) {
            // Null stands for "no target zone": each occurrence keeps its event's own clock, which
            // is the floating mode. An empty string is treated the same way.
            if (z == "" || z == "event") return null;
            if (z == "local") return TimeZoneInfo.Local;
            if (z == "utc") return TimeZoneInfo.Utc;
            // PimTime.Zone is given whatever name was typed; the self-test finds zones by both
            // IANA and Windows names through it.
            TimeZoneInfo t = PimTime.Zone(z);
            if (t == null) throw new ArgumentException("unknown zone: " + z);
            return t;
        }

        /// <summary>
        /// Returns 0 on success and 2 on any error. It writes a single "ERR ..." line on standard
        /// output rather than throwing.
        /// </summary>
        static int Expand(string[] a) {
            string file = Arg(a, "--file", "");
            // This is checked before the try, so a missing file gives "ERR no file" rather than an
            // exception message.
            if (file == "" || !File.Exists(file)) { Console.WriteLine("ERR no file"); return 2; }
            try {
                IcsComp root = Ics.Parse(File.ReadAllText(file, new UTF8Encoding(false)));
                var occ = PimCal.Expand(PimCal.Events(root),
                    ParseStamp(Arg(a, "--from", "")), ParseStamp(Arg(a, "--to", "")),
                    ZoneArg(Arg(a, "--zone", "event")));
                StringBuilder o = new StringBuilder();
                // Lines end in '\n', not in the CRLF that iCalendar uses. The whole output is
                // built first and then written in one call.
                foreach (PimOcc k in occ) o.Append(PimCal.Line(k)).Append('\n');
                Console.Out.Write(o.ToString());
                return 0;
            } catch (Exception e) { Console.WriteLine("ERR " + e.Message); return 2; }
        }

        // Parse a file and write it again, to check that the writer keeps up with the reader.
        static int RoundTrip(string[] a) {
            // Both paths are required. The paths are not checked for existence and there is no
            // try, so read or parse errors leave through Main as exceptions.
            string inPath = Arg(a, "--file", ""), outPath = Arg(a, "--out", "");
            if (inPath == "" || outPath == "") { Console.WriteLine("ERR usage"); return 2; }
            IcsComp root = Ics.Parse(File.ReadAllText(inPath, new UTF8Encoding(false)));
            string s = Ics.Write(root);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(outPath, s, new UTF8Encoding(false));
            return 0;
        }

        // Time how long it takes to read and expand a file of a number of events.
        static int Bench(string[] a) {
            // Defaults to 5000 events. Because int.TryParse sets n to 0 on text that is not a
            // number, "bench abc" builds an empty calendar.
            int n = 5000;
            if (a.Length >= 2) int.TryParse(a[1], out n);
            StringBuilder sb = new StringBuilder("BEGIN:VCALENDAR\r\nVERSION:2.0\r\n");
            // The fixed seed gives the same calendar on every run, so timings from different runs
            // can be compared.
            Random r = new Random(7);
            string[] rules = {
                "", "FREQ=DAILY", "FREQ=WEEKLY;BYDAY=MO,WE,FR", "FREQ=MONTHLY;BYDAY=2TU",
                "FREQ=YEARLY", "FREQ=WEEKLY;INTERVAL=2;COUNT=40", "FREQ=MONTHLY;BYMONTHDAY=1,15" };
            for (int i = 0; i < n; i++) {
                // Start days fall within 1000 days of 1 January 2024, at a whole hour from 0 to
                // 23. Each event lasts 45 minutes.
                DateTime d = new DateTime(2024, 1, 1).AddDays(r.Next(0, 1000));
                DateTime st = d.AddMinutes(r.Next(0, 24) * 60);
                sb.Append("BEGIN:VEVENT\r\nUID:b").Append(i).Append("\r\n");
                sb.Append("DTSTART;TZID=Europe/London:").Append(st.ToString("yyyyMMdd'T'HHmmss", Inv)).Append("\r\n");
                sb.Append("DTEND;TZID=Europe/London:").Append(st.AddMinutes(45).ToString("yyyyMMdd'T'HHmmss", Inv)).Append("\r\n");
                sb.Append("SUMMARY:Event ").Append(i).Append("\r\n");
                // Rules are assigned in turn by index, so every seventh event (i % 7 == 0) has no
                // RRULE and occurs only once.
                string rule = rules[i % rules.Length];
                if (rule != "") sb.Append("RRULE:").Append(rule).Append("\r\n");
                sb.Append("END:VEVENT\r\n");
            }
            sb.Append("END:VCALENDAR\r\n");
            // Parse, event lookup and the two expansions are each timed separately, restarting the
            // same stopwatch between them.
            Stopwatch w = Stopwatch.StartNew();
            IcsComp root = Ics.Parse(sb.ToString());
            long tParse = w.ElapsedMilliseconds;
            w.Restart();
            var ev = PimCal.Events(root);
            long tFind = w.ElapsedMilliseconds;
            w.Restart();
            // Two months, on the event's own zone ("floating"): no time zone does any work here.
            PimCal.Expand(ev, new DateTime(2026, 11, 1), new DateTime(2026, 12, 31), null);
            long tExp = w.ElapsedMilliseconds;
            w.Restart();
            // The same window is expanded again with conversion into the machine's zone. Its count
            // is the one reported.
            var occ = PimCal.Expand(ev, new DateTime(2026, 11, 1), new DateTime(2026, 12, 31), TimeZoneInfo.Local);
            long tZone = w.ElapsedMilliseconds;
            // The window from 1 November to 31 December is 30 + 30 = 60 days, which is what the
            // label says.
            Console.WriteLine("bench: " + n + " events, parse " + tParse + " ms, find " + tFind
                + " ms, expand 60 days on the event's clock " + tExp
                + " ms, in this PC's zone " + tZone + " ms, " + occ.Count + " occurrences");
            return 0;
        }

        // ---------------------------------------------------------------- test
        static int fails = 0, checks = 0;
        /// <summary>
        /// Every call adds to checks, and a failure also adds to fails and prints its description.
        /// Nothing stops, so one run reports every failing check.
        /// </summary>
        static void Check(bool ok, string what) { checks++; if (!ok) { fails++; Console.WriteLine("FAIL: " + what); } }

        // The occurrences of a calendar in a window, one per line.
        static string Lines(IcsComp root, string from, string to, string zone) {
            // The expected strings in the tests show the fields of each line: UID, start, end, a
            // flag that is 1 for the all-day event and 0 otherwise, and the unescaped summary.
            StringBuilder o = new StringBuilder();
            foreach (PimOcc k in PimCal.Expand(PimCal.Events(root), ParseStamp(from), ParseStamp(to), ZoneArg(zone)))
                o.Append(PimCal.Line(k)).Append('\n');
            return o.ToString();
        }
        static List<string> Rule(string start, string rule, string from, string to, int durMin) {
            // The truncation flag from PimRecur.Starts is not used in these tests.
            bool trunc;
            Rrule r = Rrule.Parse(rule);
            List<string> o = new List<string>();
            // Both exception lists are empty, so the result is the bare rule output. Each start is
            // cut to minutes, for example "20261126T1800".
            foreach (DateTime s in PimRecur.Starts(r, ParseStamp(start), TimeSpan.FromMinutes(durMin),
                     ParseStamp(from), ParseStamp(to),
                     new List<DateTime>(), new List<DateTime>(), out trunc))
                o.Add(s.ToString("yyyyMMdd'T'HHmm", Inv));
            return o;
        }
        /// <summary>
        /// Joins the starts with commas so that a whole sequence can be compared as one string.
        /// </summary>
        static string J(List<string> l) { return string.Join(",", l.ToArray()); }

        static int SelfTest() {
            // ---- lines
            IcsProp p = IcsProp.Parse("DTSTART;TZID=\"Europe/London\";X=a:b:20261117T090000");
            // Quotes around a parameter value are removed. Only the first colon outside quotes
            // ends the parameters, so the value keeps its own colon: "b:20261117T090000".
            Check(p != null && p.Name == "DTSTART" && p.Params.Count == 2 && p.Params[0][0] == "TZID"
                && p.Params[0][1] == "Europe/London" && p.Params[1][1] == "a" && p.Value == "b:20261117T090000",
                  "a property with a quoted parameter and a colon in its value");
            Check(Ics.Unescape("a\\, b\\; c\\nd\\\\") == "a, b; c\nd\\", "unescape");
            // The continuation line begins with two spaces. Unfolding removes the CRLF and one
            // space, which leaves "Long title" with a single space.
            List<string> u = Ics.Unfold("SUMMARY:Long\r\n  title\r\nUID:1\r\n");
            Check(u.Count == 2 && u[0] == "SUMMARY:Long title" && u[1] == "UID:1", "unfold");
            // Days and hours add up: P1DT2H is 24 + 2 = 26 hours. A leading minus makes the whole
            // duration negative.
            Check(PimTime.Duration("PT1H30M") == TimeSpan.FromMinutes(90) && PimTime.Duration("P1DT2H") == TimeSpan.FromHours(26)
                && PimTime.Duration("P1W") == TimeSpan.FromDays(7) && PimTime.Duration("-PT15M") == -TimeSpan.FromMinutes(15),
                "durations");
            // Times
            PimWhen t = PimTime.ParseValue("20261117T093000Z", null, null);
            // The Z suffix gives kind Utc, and Wall keeps the clock time exactly as written.
            Check(t != null && t.Kind == TKind.Utc && t.Wall == new DateTime(2026, 11, 17, 9, 30, 0), "a UTC time");
            t = PimTime.ParseValue("20261117", null, null);
            Check(t != null && t.Kind == TKind.Date && t.Wall == new DateTime(2026, 11, 17), "a date");
            // A day that does not exist, 31 November, gives null rather than rolling over into
            // December.
            Check(PimTime.ParseValue("20261131", null, null) == null, "a day that is not there");

            // ---- the first week: Monday at 09:30, the Wednesday is out, the Friday is moved to 11:00.
            IcsComp root = Ics.Parse(Standup);
            // Traced: Monday 2 Nov runs 09:30 to 09:45. Wednesday 4 Nov matches the EXDATE. The
            // override whose RECURRENCE-ID is Friday 09:30 replaces that occurrence with 11:00
            // plus PT15M, ending 11:15. The VALARM's SUMMARY is not used as the title. Monday 9
            // Nov at 09:30 falls after the window's midnight end.
            Check(Lines(root, "20261102", "20261109", "event") ==
                  "standup|20261102T0930|20261102T0945|0|Stand-up\n" +
                  "standup|20261106T1100|20261106T1115|0|Stand-up (moved)\n",
                  "the week: Monday stays, Wednesday is left out (EXDATE), Friday is moved to its own time");
            string wk2 = Lines(root, "20261109", "20261116", "event");
            // Split leaves an empty string after the final '\n', hence the minus one. The three
            // lines are Monday 9, Wednesday 11 and Friday 13; the CANCELLED lunch at 12:00Z on 10
            // November is not among them.
            Check(wk2.Split('\n').Length - 1 == 3, "the next week has three");
            // The holiday of two days among the weekly events
            Check(Lines(root, "20261125", "20261201", "event") ==
                  "standup|20261125T0930|20261125T0945|0|Stand-up\n" +
                  "holiday|20261126|20261128|1|Thanksgiving, family\n" +
                  "standup|20261127T0930|20261127T0945|0|Stand-up\n" +
                  "standup|20261130T0930|20261130T0945|0|Stand-up\n",
                  "an all-day event of two days, the cancelled one is gone");

            // ---- the rules
            Check(J(Rule("20201126T180000", "FREQ=YEARLY;BYMONTH=11;BYDAY=4TH", "20260101", "20270101", 30)) == "20261126T1800",
                  "the fourth Thursday of November");
            // Fridays in November 2026 are 6, 13, 20 and 27, so BYDAY=-1FR gives the 27th.
            Check(J(Rule("20260130T160000", "FREQ=MONTHLY;BYDAY=-1FR", "20261101", "20261201", 30)) == "20261127T1600",
                  "the last Friday of the month");
            // 3 November 2026 is a Tuesday. Two-week steps give 3 Nov, 17 Nov and 1 Dec, and
            // COUNT=3 ends the series there even though the window runs to June.
            Check(J(Rule("20261103T100000", "FREQ=WEEKLY;INTERVAL=2;COUNT=3", "20260101", "20270601", 30))
                  == "20261103T1000,20261117T1000,20261201T1000", "every other week, three times");
            // The 16th, 17th and 18th at 08:00 make three, so a date-only UNTIL still admits the
            // 08:00 occurrence on the 18th.
            Check(Rule("20261116T080000", "FREQ=DAILY;UNTIL=20261118", "20261101", "20261201", 30).Count == 3,
                  "daily until a date");
            // In 2026 only January, March, May, July, August, October and December have a 31st,
            // which makes 7. Shorter months are skipped rather than moved to their last day.
            Check(Rule("20260131T090000", "FREQ=MONTHLY", "20260101", "20270101", 30).Count == 7,
                  "the 31st only in months that have one");
            // Only 2028 is a leap year within 2025 to 2028, so one occurrence is expected.
            Check(J(Rule("20240229T000000", "FREQ=YEARLY", "20250101", "20290101", 30)) == "20280229T0000",
                  "29 February");
            // The series starts in 2001 and the window is one day in 2026, so the expansion has to
            // reach far past its start.
            Check(J(Rule("20010101T070000", "FREQ=DAILY", "20261117", "20261118", 30)) == "20261117T0700",
                  "an old daily event still shows today");
            // The rule parses, but it is flagged as unsupported instead of being expanded.
            Check(Rrule.Parse("FREQ=HOURLY").Unsupported, "an hourly rule is not expanded");
            // More rules
            Check(J(Rule("20260130T090000", "FREQ=MONTHLY;BYDAY=MO,TU,WE,TH,FR;BYSETPOS=-1", "20261101", "20261201", 30)) == "20261130T0900",
                  "the last weekday of the month (BYSETPOS)");
            // 1 January 2026 is a Thursday, so the first Monday is 5 January. The 20th Monday is 5
            // + 19 × 7 = day 138 of the year, which is 18 May.
            Check(J(Rule("20250519T090000", "FREQ=YEARLY;BYDAY=20MO", "20260101", "20270101", 30)) == "20260518T0900",
                  "the 20th Monday of the year");
            // A negative BYMONTHDAY counts from the end: -1 in November is the 30th.
            Check(J(Rule("20260131T090000", "FREQ=MONTHLY;BYMONTHDAY=-1", "20261101", "20261201", 30)) == "20261130T0900",
                  "the last day of the month");
            // Tuesday 3 November is not in MO,WE, but as DTSTART it is still listed first. It is
            // followed by Wednesday 4 and Monday 9; Wednesday 11 lies past the window.
            Check(J(Rule("20261103T090000", "FREQ=WEEKLY;BYDAY=MO,WE", "20261103", "20261110", 30))
                  == "20261103T0900,20261104T0900,20261109T0900", "DTSTART is the first instance even when the rule would not give it");
            // 1 November 2026 is a Sunday. With weeks starting on Sunday, every other week gives
            // 1, 15 and 29 November.
            Check(J(Rule("20261101T090000", "FREQ=WEEKLY;INTERVAL=2;BYDAY=SU;WKST=SU", "20261101", "20261201", 30))
                  == "20261101T0900,20261115T0900,20261129T0900", "every other Sunday, weeks starting on Sunday");
            // Day 100 is 31 + 28 + 31 + 10, so it falls on 10 April in both 2026 and 2027. DTSTART
            // on 1 January is listed as well.
            Check(J(Rule("20260101T090000", "FREQ=YEARLY;BYYEARDAY=100", "20260101", "20280101", 30))
                  == "20260101T0900,20260410T0900,20270410T0900", "a day of the year");
            // COUNT=5 covers 1 to 5 January. The window opens on the 3rd, so only 3, 4 and 5
            // January remain.
            Check(Rule("20260101T090000", "FREQ=DAILY;COUNT=5", "20260103", "20260110", 30).Count == 3,
                  "COUNT counts from the start, not from the window");
            // An event with its own exceptions.
            IcsComp c2 = Ics.Parse("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:x\r\nDTSTART:20261102T090000\r\nRRULE:FREQ=DAILY;COUNT=4\r\n" +
                "EXDATE:20261103T090000\r\nRDATE:20261110T090000\r\nSUMMARY:x\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
            // COUNT=4 gives 2 to 5 November, and the EXDATE removes the 3rd, so the rule yields
            // three dates; the RDATE adds the 10th. With no DTEND or DURATION, each end equals its
            // start.
            Check(Lines(c2, "20261101", "20261201", "event") ==
                  "x|20261102T0900|20261102T0900|0|x\nx|20261104T0900|20261104T0900|0|x\n" +
                  "x|20261105T0900|20261105T0900|0|x\nx|20261110T0900|20261110T0900|0|x\n",
                  "EXDATE leaves one out, RDATE adds one");

            // ---- the time zones, by IANA and by Windows names
            TimeZoneInfo ldn = PimTime.Zone("Europe/London"), ny = PimTime.Zone("America/New_York"), gb = PimTime.Zone("GMT Standard Time");
            // The same lookup must resolve both an IANA name and a Windows name.
            Check(ldn != null && ny != null && gb != null, "IANA and Windows zone names are found");
            // When either zone is missing, the zone checks below are skipped, and the total count
            // of checks is lower.
            if (ldn != null && ny != null) {
                // A London skip day (clock from 1am to 2am, 29 March 2026): 01:30 does not exist then,
                // 02:30 is on the summer clock and is 01:30 UTC.
                Check(PimTime.WallToUtc(new DateTime(2026, 3, 29, 1, 30, 0), ldn) == new DateTime(2026, 3, 29, 1, 30, 0, DateTimeKind.Utc),
                      "a London time the clock skips moves forward (01:30 does not exist, 02:30 BST is 01:30 UTC)");
                // On 25 October 2026 the clock goes back from 02:00 BST to 01:00 GMT, so 01:30
                // happens twice. The earlier one, on BST (UTC+1), is 00:30 UTC.
                Check(PimTime.WallToUtc(new DateTime(2026, 10, 25, 1, 30, 0), ldn) == new DateTime(2026, 10, 25, 0, 30, 0, DateTimeKind.Utc),
                      "a London time the clock has twice is the first one (summer time)");
                // 9am on 17 Nov in London is on the winter (GMT) clock, and 4am in New York — UTC 09:00.
                string asked = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:z\r\nDTSTART;TZID=Europe/London:20261117T090000\r\nDTEND;TZID=Europe/London:20261117T100000\r\nSUMMARY:Call\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
                // In mid-November London is on GMT, so 09:00 there is 09:00 UTC. New York is on
                // EST (UTC−5), which makes it 04:00.
                Check(Lines(Ics.Parse(asked), "20261117", "20261118", "America/New_York") == "z|20261117T0400|20261117T0500|0|Call\n",
                      "9:00 in London is 4:00 in New York in November");
                Check(Lines(Ics.Parse(asked), "20261117", "20261118", "utc") == "z|20261117T0900|20261117T1000|0|Call\n",
                      "and 9:00 UTC (winter)");
                string zjun = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:u\r\nDTSTART:20260701T120000Z\r\nDTEND:20260701T130000Z\r\nSUMMARY:Utc\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
                // 1 July is in British Summer Time (UTC+1), so 12:00Z shows as 13:00.
                Check(Lines(Ics.Parse(zjun), "20260701", "20260702", "Europe/London") == "u|20260701T1300|20260701T1400|0|Utc\n",
                      "a UTC event in London in summer");
                // The window is on the target's clock, so an event's own offsets do not decide it
                Check(Lines(Ics.Parse(asked), "20261116T2300", "20261117T0430", "America/New_York") == "z|20261117T0400|20261117T0500|0|Call\n", "the window is on the target's clock");
                // The event ends at 05:00 New York time, exactly when the window opens, and it is
                // still left out.
                Check(Lines(Ics.Parse(asked), "20261117T0500", "20261117T1200", "America/New_York") == "", "an event that ended before the window is not in it");
            }
            // Floating and all-day: no time zone, same everywhere
            string f = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:f\r\nDTSTART:20261117T090000\r\nSUMMARY:Float\r\nEND:VEVENT\r\n" +
                       "BEGIN:VEVENT\r\nUID:d\r\nDTSTART;VALUE=DATE:20261117\r\nSUMMARY:Day\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
            // Neither value is converted into New York time. A date with no DTEND ends the next
            // day, and its midnight start sorts it ahead of the 09:00 floating event.
            Check(Lines(Ics.Parse(f), "20261117", "20261118", "America/New_York") == "d|20261117|20261118|1|Day\nf|20261117T0900|20261117T0900|0|Float\n",
                  "floating times and dates are the same clock everywhere");

            // ---- writing: the file as it was, with one field changed
            string file = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//Someone Else//EN\r\nX-WR-CALNAME:Mine\r\n" +
                "BEGIN:VEVENT\r\nUID:r1\r\nDTSTART:20261117T090000Z\r\nSUMMARY:Round trip\r\n" +
                "X-APPLE-STRUCTURED-LOCATION;VALUE=URI;X-TITLE=\"Home, sweet\":geo:51.5,-0.1\r\n" +
                "DESCRIPTION:Line one\\nLine two with a very long tail that has to be folded over\r\n" +
                "  more than one physical line, for sure, and an é here and there éééééééééééé\r\n" +
                "X-UNKNOWN;FOO=bar:baz\r\nBEGIN:VALARM\r\nACTION:DISPLAY\r\nTRIGGER:-PT15M\r\nEND:VALARM\r\n" +
                "END:VEVENT\r\nEND:VCALENDAR\r\n";
            IcsComp r0 = Ics.Parse(file);
            string again = Ics.Write(r0);
            // The comparison is made on unfolded lines, so the writer may fold in different places
            // as long as every logical line comes back the same.
            Check(string.Join("\n", Ics.Unfold(again).ToArray()) == string.Join("\n", Ics.Unfold(file).ToArray()),
                  "a document written again has the same lines (unknown properties, parameters, nested components)");
            // Line lengths are counted in UTF-8 bytes, not characters, because é takes two bytes.
            bool short1 = true; foreach (string l in again.Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries))
                if (Encoding.UTF8.GetByteCount(l) > 75) short1 = false;
            Check(short1, "no written line is longer than 75 octets");
            // Writing the written text again must give exactly the same text, byte for byte.
            Check(Ics.Write(Ics.Parse(again)) == again, "writing twice gives the same text");
            // an edit touches exactly its own line
            IcsComp ev = r0.Comps("VCALENDAR")[0].Comps("VEVENT")[0];
            ev.Set("SUMMARY", "Changed");
            ev.Get("DTSTART").SetValue("20261118T090000Z");
            string out2 = Ics.Write(r0);
            // Besides the two edited lines, the unknown property, the quoted parameter with its
            // quotes, and the alarm nested in the event must all come through as they were.
            Check(out2.Contains("SUMMARY:Changed\r\n") && out2.Contains("DTSTART:20261118T090000Z\r\n")
                && out2.Contains("X-UNKNOWN;FOO=bar:baz\r\n") && out2.Contains("X-TITLE=\"Home, sweet\"")
                && out2.Contains("TRIGGER:-PT15M\r\n"), "an edit changes its lines and keeps everything else");
            // a long line with accented letters and an emoji folds and unfolds to itself
            string deep = "SUMMARY:" + new string('é', 80) + "😀" + new string('x', 70);
            string folded = Ics.Fold(deep);
            // The line holds many two-byte é characters and a four-byte emoji, stored as a
            // surrogate pair. Getting the text back after unfolding checks that folding did not
            // break any of them.
            Check(string.Join("\n", Ics.Unfold(folded).ToArray()) == deep, "a folded line with accents and an emoji unfolds to itself");

            Console.WriteLine(fails == 0 ? "PriraRa test: all " + checks + " passed" : "PriraRa test: " + fails + " of " + checks + " failed");
            // Failed checks give exit code 1, which keeps them apart from the code 2 that the
            // commands use for usage and input errors.
            return fails == 0 ? 0 : 1;
        }

        /// <summary>
        /// The first matching command wins. No arguments, or a word that is not recognised, prints
        /// the usage line and returns 2.
        /// </summary>
        public static int Main(string[] a) {
            if (a.Length >= 1 && a[0] == "test") return SelfTest();
            if (a.Length >= 1 && a[0] == "expand") return Expand(a);
            if (a.Length >= 1 && a[0] == "roundtrip") return RoundTrip(a);
            if (a.Length >= 1 && a[0] == "bench") return Bench(a);
            if (a.Length >= 1) {
                string c = a[0];
                // the commands handed on to PimCli
                if (c=="parse" || c=="parse-batch" || c=="remind" || c=="alarms" || c=="undo" || c=="cal" || c=="task" || c=="event" || c=="action" || c=="quick" || c=="zone" || c=="backup" || c=="restore" || c=="snapshot" || c=="sync" || c=="migrate") {
                    // Console output is switched to UTF-8 without a byte-order mark before control
                    // passes to PimCli.
                    Console.OutputEncoding = new UTF8Encoding(false);
                    return PimCli.Run(a);
                }
            }
            Console.WriteLine("PriraRa.exe test | parse --text <t> | parse-batch --file <f> | remind add|list|get|set|snooze|done|fired|delete|clear --data <dir> | alarms --data <dir> | undo --data <dir> | expand --file <ics> --from <date> --to <date> [--zone event|local|utc|<id>] | roundtrip --file <ics> --out <file> | bench [events]");
            return 2;
        }
    }

    /// <summary>
    /// The kind of time value read from the calendar. The self-test shows a Z suffix giving Utc and
    /// a bare date giving Date, while ZoneArg calls a time with no zone floating.
    /// </summary>
    public enum TKind {
        Floating = 0,
        Utc = 1,
        Zoned = 2,
        Date = 3,
    }
}
