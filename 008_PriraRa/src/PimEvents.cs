/*
 * Reads, expands, creates, edits, deletes, searches, imports and exports calendar events kept as
 * iCalendar files, one event file per UID inside each calendar's folder, with a feed calendar
 * holding a single feed.ics. Reads go through Files and Range, which parse the files, expand
 * recurrences over a window and tag each occurrence with its calendar; Search and AlarmLines build
 * on Range. Writes build or change an IcsComp tree and pass the serialised text to PimStore.Put,
 * with multi-file changes wrapped in PimStore.Grouped and PimStore.Refresh called afterwards.
 * Recurring edits and deletes pick an occurrence by its start wall time and act on the whole
 * series, on one override, or on the part from that occurrence on. Alarm state lives in two
 * pipe-separated text files under the store root, which AlarmLines reads to leave out alarms
 * already marked fired.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PriraRa
{
    // One calendar is one folder, one event per file.

    public static class PimEvents
    {
        /// <summary>
        /// All stamps and numbers are formatted and parsed with the invariant culture, so digits
        /// and calendar do not depend on the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>This calendar's files and the events in each. A feed calendar has
        /// a single file of its own.</summary>
        public static List<KeyValuePair<string, List<IcsComp>>> Files(PimCalendar c)
        {
            // A calendar whose folder is missing gives an empty list rather than throwing.
            var files = new List<KeyValuePair<string, List<IcsComp>>>();
            if (!Directory.Exists(c.Dir)) return files;
            // A feed calendar reads only feed.ics in its folder; any other calendar reads every
            // .ics file there.
            var names = c.Source == "feed"
                ? new[] { Path.Combine(c.Dir, "feed.ics") }
                : Directory.GetFiles(c.Dir, "*.ics");
            foreach (var f in names)
            {
                // The feed file may not exist yet, so a missing path is passed over instead of
                // failing the read.
                if (!File.Exists(f)) continue;
                // Each pair is the file path and the VEVENTs PimCal.Events finds in the parsed
                // text, read as UTF-8 without a byte order mark; the path is kept so callers know
                // which file to write back.
                try { files.Add(new KeyValuePair<string, List<IcsComp>>(f, PimCal.Events(Ics.Parse(File.ReadAllText(f, new UTF8Encoding(false)))))); }
                catch (Exception) { /* one bad file must not blank the month */ }
            }
            return files;
        }

        /// <summary>The events from every calendar that shows, expanded over
        /// from..to, earliest first. onlyCal, when not "", means one calendar's.</summary>
        public static List<PimOcc> Range(DateTime from, DateTime to, bool visibleOnly, string onlyCal)
        {
            var all = new List<PimOcc>();
            foreach (var c in PimStore.Calendars())
            {
                // Calendars that hold no events are passed over unless they are feeds, whose
                // events are included regardless of HoldsEvents.
                if (!c.HoldsEvents && c.Source != "feed") continue;
                if (visibleOnly && !c.Visible) continue;
                if (onlyCal != "" && c.Id != onlyCal) continue;
                // All events of one calendar are pooled into one list and expanded in a single
                // PimCal.Expand call over from..to, in the machine's local zone.
                var fs = Files(c);
                var evs = new List<IcsComp>();
                foreach (var pr in fs) evs.AddRange(pr.Value);
                foreach (var o in PimCal.Expand(evs, from, to, TimeZoneInfo.Local))
                {
                    // Expand is not given the calendar, so each occurrence is stamped with its
                    // calendar Id here; AppendLine writes this Id into alarm lines.
                    o.Cal = c.Id;
                    all.Add(o);
                }
            }
            // Ties on start are broken by ordinal UID comparison, so two events at the same moment
            // come out in the same order on every call with the same data.
            all.Sort(delegate(PimOcc a, PimOcc b)
            {
                var d = a.Start.CompareTo(b.Start);
                return d != 0 ? d : string.CompareOrdinal(a.Uid, b.Uid);
            });
            return all;
        }

        /// <summary>The file of this event, whichever calendar it is in.</summary>
        public static string Find(string uid, out PimCalendar cal)
        {
            // Only calendars that hold events and are not feeds are searched, since a feed's
            // single file is not named after an event.
            cal = null;
            foreach (var c in PimStore.Calendars())
            {
                if (!c.HoldsEvents || c.Source == "feed") continue;
                foreach (var f in Directory.GetFiles(c.Dir, "*.ics"))
                {
                    var label = Path.GetFileNameWithoutExtension(f);
                    // A file matches when its name is the UID itself, the UID made filename-safe
                    // as Import names files, or the UID followed by '@' and more, so abc finds a
                    // file named abc@host. The first match in calendar order wins; null with cal
                    // null means no file matched.
                    if (label == uid || label == SafeName(uid) || label.StartsWith(uid + "@", StringComparison.Ordinal))
                    { cal = c; return f; }
                }
            }
            return null;
        }

        /// <summary>yyyyMMdd for a date, else yyyyMMddTHHmmss, from the wall fields.</summary>
        private static string Stamp(DateTime d, bool dateOnly)
        { return d.ToString(dateOnly ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss", Inv); }

        /// <summary>The current time as a UTC iCalendar stamp, with the trailing Z.</summary>
        private static string Now()
        {
            // PimStore.Clock gives the current time, converted to UTC so DTSTAMP, CREATED and
            // LAST-MODIFIED carry a Z stamp whatever the machine's zone.
            var n = PimStore.Clock();
            return n.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", Inv);
        }

        /// <summary>A local wall time in the frame of the given start's style: its
        /// zone, UTC, or unchanged for a floating one.</summary>
        public static DateTime LocalToMaster(DateTime local, PimWhen style)
        {
            // Without a style the local wall time is kept as it is, as floating time.
            if (style == null) return local;
            // A zoned series gets the wall time of the same instant in its own zone: 10:00 in a
            // local zone at UTC+1 is 09:00 UTC, which is 04:00 in a series zone at UTC-5. The kind
            // is set to Unspecified because the result is a wall time in that zone, not in the
            // machine's.
            if (style.Kind == TKind.Zoned)
                return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(PimTime.WallToUtc(local, TimeZoneInfo.Local), style.Tz), DateTimeKind.Unspecified);
            // A UTC-style series stores the UTC instant of the local wall time.
            if (style.Kind == TKind.Utc) return PimTime.WallToUtc(local, TimeZoneInfo.Local);
            return local;
        }

        /// <summary>
        /// Writes a wall time into a DTSTART, DTEND, EXDATE or RECURRENCE-ID in the same form as
        /// the series start. VALUE and TZID are both set on every call, null in the cases that do
        /// not need them, so a property reused for a different kind of time has both parameters
        /// rewritten.
        /// </summary>
        private static void SetWhen(IcsProp p, DateTime wall, PimWhen style, bool allDay)
        {
            // Only a timed UTC-style value gets the trailing Z; a zoned one gets a TZID instead
            // and a floating one neither. For example 09:00 in a UTC series is written as
            // yyyyMMddT090000Z, and an all-day value keeps only yyyyMMdd.
            p.SetValue(Stamp(wall, allDay) + (!allDay && style != null && style.Kind == TKind.Utc ? "Z" : ""));
            p.SetParam("VALUE", allDay ? "DATE" : null);
            p.SetParam("TZID", !allDay && style != null && style.Kind == TKind.Zoned ? style.TzId : null);
        }

        /// <summary>How long before the event each of its alarms rings, in
        /// minutes, sorted. Absolute and end-related triggers are skipped.</summary>
        public static List<int> AlarmMinutes(IcsComp ev)
        {
            var m = new List<int>();
            foreach (var a in ev.Comps("VALARM"))
            {
                var t = a.Get("TRIGGER");
                if (t == null) continue;
                var s = t.Value.Trim();
                // VALUE=DATE-TIME marks an absolute trigger, which has no fixed distance before
                // the start and so yields no minute count.
                if (t.Param("VALUE") != null && t.Param("VALUE").Equals("DATE-TIME", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(t.Param("RELATED"), "END", StringComparison.OrdinalIgnoreCase)) continue;
                var d = PimTime.Duration(s);
                // The duration is negated so that before the start is positive: -PT15M, minus
                // fifteen minutes, gives 15, and PT5M, after the start, gives -5. Seconds are
                // rounded to the nearest minute.
                var minutes = (int)Math.Round(-d.TotalMinutes);
                // Two alarms at the same distance count once, so the sorted list holds each minute
                // value a single time.
                if (!m.Contains(minutes)) m.Add(minutes);
            }
            m.Sort();
            return m;
        }

        /// <summary>
        /// Writes the largest unit that divides the minutes exactly, days before hours: 2880 gives
        /// -P2D, 1440 gives -P1D rather than -PT24H, 120 gives -PT2H, 90 gives -PT90M and 0 gives
        /// -PT0S.
        /// </summary>
        private static string TriggerOf(int minutes)
        {
            if (minutes == 0) return "-PT0S";
            if (minutes % 1440 == 0) return "-P" + (minutes / 1440).ToString(Inv) + "D";
            if (minutes % 60 == 0) return "-PT" + (minutes / 60).ToString(Inv) + "H";
            return "-PT" + minutes.ToString(Inv) + "M";
        }

        /// <summary>
        /// Replaces every VALARM of ev with DISPLAY alarms built from a comma-separated minute list
        /// such as "15,60"; null or "" leaves the event with no alarms.
        /// </summary>
        private static void SetAlarms(IcsComp ev, string minutes, string title)
        {
            // Existing alarms are removed first, so passing an alarm list sets the full list
            // rather than adding to it.
            foreach (var a in ev.Comps("VALARM")) ev.Items.Remove(a);
            foreach (var item in (minutes ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int m;
                // Entries that are not whole numbers, are negative, or exceed 86400 minutes (sixty
                // days) are dropped one by one instead of failing the whole edit.
                if (!int.TryParse(item.Trim(), out m) || m < 0 || m > 86400) continue;
                var a = new IcsComp("VALARM");
                a.Items.Add(new IcsProp("ACTION", "DISPLAY"));
                // The description carries the escaped title, the same value ApplyFields writes
                // into each alarm when the title changes.
                a.Items.Add(new IcsProp("DESCRIPTION", Ics.Escape(title)));
                a.Items.Add(new IcsProp("TRIGGER", TriggerOf(m)));
                ev.Items.Add(a);
            }
        }

        // ---- creating an event ----------------------------------------------

        public sealed class NewEvent
        {
            /// <summary>
            /// Start and End are written from their wall fields; Add replaces an End that is not
            /// after Start.
            /// </summary>
            public DateTime Start, End;
            public bool AllDay;
            /// <summary>
            /// Id of the target calendar, as PimStore.Calendar looks it up in Add.
            /// </summary>
            public string Cal = "calendar";
            public string Title = "", Loc = "", Notes = "", Url = "";
            /// <summary>
            /// Rrule and Categories are written verbatim; Tz becomes the TZID of both times when
            /// the event is not all-day, and the times are then read as walls in that zone.
            /// </summary>
            public string Rrule = "", Tz = "", Categories = "";
            /// <summary>
            /// Origin is written as X-SLY-ORIGIN when not empty; Color goes through CleanColor
            /// first.
            /// </summary>
            public string Color = "", Origin = "you";
            public string Alarms = "";       // "15,60" minutes before the start, "" for none
            /// <summary>
            /// Attendees, with Me and MeName, are handed to PimPeople.SetAttendees only when
            /// Attendees is not empty.
            /// </summary>
            public string Attendees = "";
            public string Me = "", MeName = "";
        }

        /// <summary>Build a whole fresh VCALENDAR (VEVENT plus its VALARMs) for one new
        /// event with the given UID.</summary>
        public static string Build(string uid, NewEvent n)
        {
            var ev = new IcsComp("VEVENT");
            // One stamp is taken once and reused, so DTSTAMP, CREATED and LAST-MODIFIED are
            // identical.
            var now = Now();
            ev.Items.Add(new IcsProp("UID", uid));
            ev.Items.Add(new IcsProp("DTSTAMP", now));
            ev.Items.Add(new IcsProp("CREATED", now));
            ev.Items.Add(new IcsProp("LAST-MODIFIED", now));
            ev.Items.Add(new IcsProp("SUMMARY", Ics.Escape(n.Title)));
            // Start and End are written from their wall fields regardless of DateTimeKind; an
            // all-day value keeps only its date.
            var ds = new IcsProp("DTSTART", Stamp(n.Start, n.AllDay));
            var de = new IcsProp("DTEND", Stamp(n.End, n.AllDay));
            // All-day takes precedence over Tz, and with neither the times are floating. No
            // conversion is done here: Start and End are taken to be walls already in n.Tz.
            if (n.AllDay) { ds.SetParam("VALUE", "DATE"); de.SetParam("VALUE", "DATE"); }
            else if (n.Tz != "") { ds.SetParam("TZID", n.Tz); de.SetParam("TZID", n.Tz); }
            ev.Items.Add(ds);
            ev.Items.Add(de);
            if (n.Loc != "") ev.Items.Add(new IcsProp("LOCATION", Ics.Escape(n.Loc)));
            if (n.Notes != "") ev.Items.Add(new IcsProp("DESCRIPTION", Ics.Escape(n.Notes)));
            if (n.Url != "") ev.Items.Add(new IcsProp("URL", n.Url));
            if (n.Rrule != "") ev.Items.Add(new IcsProp("RRULE", n.Rrule));
            if (n.Categories != "") ev.Items.Add(new IcsProp("CATEGORIES", n.Categories));
            // An unusable colour leaves no COLOR property rather than storing raw input.
            if (CleanColor(n.Color) != "") ev.Items.Add(new IcsProp("COLOR", CleanColor(n.Color)));
            ev.Items.Add(new IcsProp("STATUS", "CONFIRMED"));
            if (n.Attendees != "") PimPeople.SetAttendees(ev, n.Attendees, n.Me, n.MeName);
            if (n.Origin != "") ev.Items.Add(new IcsProp("X-SLY-ORIGIN", Ics.Escape(n.Origin)));
            // Alarms are added after the properties, so the VALARM blocks follow them inside the
            // VEVENT.
            SetAlarms(ev, n.Alarms, n.Title);
            var cal = new IcsComp("VCALENDAR");
            cal.Items.Add(new IcsProp("VERSION", "2.0"));
            cal.Items.Add(new IcsProp("PRODID", "-//BelvaRia//PriraRa 1//EN"));
            cal.Items.Add(ev);
            // The nameless root only wraps the VCALENDAR, giving Ics.Write the same shape of tree
            // that the parsed documents elsewhere here have, with VCALENDARs as children of a
            // root.
            var doc = new IcsComp(""); doc.Items.Add(cal);
            return Ics.Write(doc);
        }

        /// <summary>Create the new event in its calendar's folder and return its UID.</summary>
        public static string Add(NewEvent n)
        {
            var c = PimStore.Calendar(n.Cal);
            // Unknown ids, task-only calendars, feeds and read-only calendars are all refused with
            // the same message, before any UID is made or file written.
            if (c == null || !c.HoldsEvents || c.Source == "feed" || c.ReadOnly)
                throw new ArgumentException("no calendar called " + n.Cal + " that takes events");
            // The new UID also names the file, so Find matches it by the plain label.
            var uid = PimStore.NewUid();
            // An end not after the start gets a default length: an all-day event ends one day
            // after its start date, and a timed one starting at 09:00 ends at 10:00.
            if (n.End <= n.Start) n.End = n.AllDay ? n.Start.AddDays(1) : n.Start.AddHours(1);
            PimStore.Put(Path.Combine(c.Dir, uid + ".ics"), Build(uid, n));
            // Refresh follows the Put so later reads through PimStore see the new event.
            PimStore.Refresh();
            return uid;
        }

        // ---- editing an event ------------------------------------------------

        private static IcsComp Master(IcsComp doc)
        {
            // The first VEVENT without a RECURRENCE-ID is the series master; null means the file
            // holds no such event.
            foreach (var ev in PimCal.Events(doc))
                if (ev.Get("RECURRENCE-ID") == null) return ev;   // overrides carry one
            return null;
        }

        /// <summary>The override, if any, whose RECURRENCE-ID is that occurrence.</summary>
        private static IcsComp OverrideOf(IcsComp doc, DateTime ridMaster, PimWhen style)
        {
            // Each RECURRENCE-ID is compared with the occurrence through SameMoment in the
            // master's frame; one that cannot be parsed is passed over.
            foreach (var ev in PimCal.Events(doc))
            {
                var rid = ev.Get("RECURRENCE-ID");
                if (rid == null) continue;
                var p = PimTime.Parse(rid);
                if (p != null && SameMoment(p, ridMaster, style)) return ev;
            }
            return null;
        }

        /// <summary>
        /// Brings w into the frame of the master start before comparing: a UTC RECURRENCE-ID
        /// against a zoned series becomes that zone's wall time, and a zoned one against a UTC
        /// series becomes UTC. Any other mix, such as floating against zoned, is compared as
        /// written.
        /// </summary>
        private static bool SameMoment(PimWhen w, DateTime ridMaster, PimWhen style)
        {
            var wm = w.Wall;
            if (style != null && w.Kind != style.Kind)
            {
                if (w.Kind == TKind.Utc && style.Kind == TKind.Zoned)
                    wm = PimTime.ToTarget(w, style.Tz);
                else if (w.Kind == TKind.Zoned && style.Kind == TKind.Utc)
                    wm = PimTime.ToUtc(w, null);
            }
            // A difference under one minute counts as the same moment, absorbing seconds lost in
            // the UI's yyyyMMddTHHmm form: 09:00:30 matches 09:00, while 09:01 does not.
            return Math.Abs((wm - ridMaster).TotalMinutes) < 1;
        }

        /// <summary>A date from the UI: yyyyMMdd for an all-day occurrence, else
        /// yyyyMMddTHHmm or yyyyMMddTHHmmss.</summary>
        public static DateTime ParseRid(string rid)
        {
            DateTime d;
            // Exact parsing means a 13-character value matches the first format, a 15-character
            // one the second and an 8-character date the last. The result has Unspecified kind and
            // is used as a wall time in the master's frame.
            foreach (var fmt in new[] { "yyyyMMdd'T'HHmm", "yyyyMMdd'T'HHmmss", "yyyyMMdd" })
                if (DateTime.TryParseExact(rid, fmt, Inv, DateTimeStyles.None, out d)) return d;
            // Update and Delete call this before writing anything, so a bad value makes them throw
            // with no file changed.
            throw new ArgumentException("bad occurrence: " + rid);
        }

        /// <summary>A copy of VEVENT <paramref name="c"/> safe to change.</summary>
        private static IcsComp Clone(IcsComp c)
        {
            // Writing c out under a temporary root and parsing the text again gives a separate
            // tree, so changing the copy does not touch c or its document.
            return Ics.Parse(Ics.Write(new IcsComp("") { Items = { c } })).Comps("VEVENT")[0];
        }

        /// <summary>
        /// The length of one occurrence, used to place the end of every occurrence that Update
        /// edits.
        /// </summary>
        private static TimeSpan LengthOf(IcsComp master, PimWhen s)
        {
            var e = master.Get("DTEND");
            if (e != null)
            {
                var ew = PimTime.Parse(e);
                // DTEND wins over DURATION. An all-day event with neither lasts one day, any other
                // event zero. The end is read as the calendar shows it, in its own zone.
                bool hasEnd;
                // PimCal.EndOf gives the end wall time, from which the start wall is subtracted:
                // DTSTART 09:00 with DTEND 10:30 gives 90 minutes.
                if (ew != null && s != null) return PimCal.EndOf(master, s, out hasEnd) - s.Wall;
            }
            var du = master.Get("DURATION");
            // DURATION is read only when DTEND is missing or unparsable.
            if (du != null) return PimTime.Duration(du.Value);
            if (s != null && s.AllDay) return TimeSpan.FromDays(1);
            return TimeSpan.Zero;
        }

        /// <summary>A colour the store can keep: a CSS name (letters only) or a
        /// #rrggbb value, lower cased. Anything else gives "".</summary>
        public static string CleanColor(string v)
        {
            // Input is trimmed and lower-cased before the check: "Red" gives "red" and "#FFAA00"
            // gives "#ffaa00", while "#fa0" or "navy blue" give "".
            v = (v ?? "").Trim().ToLowerInvariant();
            return Regex.IsMatch(v, @"^([a-z]{3,20}|#[0-9a-f]{6})$") ? v : "";
        }

        /// <summary>Change the fields named in ch (title, loc, notes, url, rrule,
        /// tags, color, alarm, attendees). setRrule false for an override — a
        /// recurrence belongs to the whole series.</summary>
        private static void ApplyFields(IcsComp ev, Dictionary<string, string> ch, bool setRrule)
        {
            string v;
            if (ch.TryGetValue("title", out v))
            {
                // A new title is also copied into every alarm's description, so the alarm text
                // follows the rename.
                ev.Set("SUMMARY", Ics.Escape(v));
                foreach (var a in ev.Comps("VALARM")) a.Set("DESCRIPTION", Ics.Escape(v));
            }
            // For location, notes, url, rrule and tags an empty value removes the property instead
            // of leaving it blank.
            if (ch.TryGetValue("loc", out v)) { if (v == "") ev.Remove("LOCATION"); else ev.Set("LOCATION", Ics.Escape(v)); }
            if (ch.TryGetValue("notes", out v)) { if (v == "") ev.Remove("DESCRIPTION"); else ev.Set("DESCRIPTION", Ics.Escape(v)); }
            if (ch.TryGetValue("url", out v)) { if (v == "") ev.Remove("URL"); else ev.Set("URL", v); }
            if (setRrule && ch.TryGetValue("rrule", out v)) { if (v == "") ev.Remove("RRULE"); else ev.Set("RRULE", v); }
            if (ch.TryGetValue("tags", out v)) { if (v == "") ev.Remove("CATEGORIES"); else ev.Set("CATEGORIES", v); }
            // An invalid colour removes COLOR, the same as an empty one.
            if (ch.TryGetValue("color", out v)) { if (CleanColor(v) == "") ev.Remove("COLOR"); else ev.Set("COLOR", CleanColor(v)); }
            // Alarms are rebuilt after the title step, so they take the new SUMMARY; it is
            // unescaped because SetAlarms escapes it again.
            if (ch.TryGetValue("alarm", out v)) SetAlarms(ev, v, Ics.Unescape(ev.Text("SUMMARY")));
            string me = "", meName = "";
            // me and mename are passed on to PimPeople both for the attendee list and for the
            // sequence bump below.
            ch.TryGetValue("me", out me); ch.TryGetValue("mename", out meName);
            if (ch.TryGetValue("attendees", out v)) PimPeople.SetAttendees(ev, v, me, meName);
            // SEQUENCE and LAST-MODIFIED are updated on every call, even when ch changes nothing
            // else.
            PimPeople.BumpSequence(ev, me);
            ev.Set("LAST-MODIFIED", Now());
        }

        /// <summary>Shift and/or reset the times of ev from baseStart..baseEnd as ch
        /// says. Throws on a bad start or end.</summary>
        private static void ApplyTimes(IcsComp ev, Dictionary<string, string> ch,
                                       PimWhen style, DateTime baseStart, DateTime baseEnd, ref bool allDay)
        {
            string v;
            // allday counts as a timing change, so flipping it alone rewrites DTSTART and DTEND in
            // the new form.
            var timing = ch.ContainsKey("start") || ch.ContainsKey("end") || ch.ContainsKey("shift") || ch.ContainsKey("endshift") || ch.ContainsKey("allday");
            // The flag is updated before the early return, and through ref it reaches the caller's
            // variable.
            if (ch.TryGetValue("allday", out v)) allDay = v == "1";
            if (!timing) return;
            var start = baseStart; var end = baseEnd;
            int shift;
            // shift moves both ends by whole minutes and endshift then moves only the end: from
            // 09:00 to 10:00, shift=30 and endshift=15 give 09:30 to 10:45. Values that are not
            // integers are ignored.
            if (ch.TryGetValue("shift", out v) && int.TryParse(v, out shift))
            { start = start.AddMinutes(shift); end = end.AddMinutes(shift); }
            if (ch.TryGetValue("endshift", out v) && int.TryParse(v, out shift))
                end = end.AddMinutes(shift);
            PimWhen p;
            if (ch.TryGetValue("start", out v))
            {
                // An explicit start replaces the shifted one and keeps the current length unless
                // an end is also given: from 09:00 to 10:00, a start of 14:00 gives 14:00 to
                // 15:00. A timed value from the UI is a local wall time and is turned into the
                // master's frame.
                p = PimTime.ParseValue(v, null, null);
                if (p == null) throw new ArgumentException("bad start: " + v);
                var len = end - start;
                start = allDay ? p.Wall.Date : LocalToMaster(p.Wall, style);
                if (!ch.ContainsKey("end")) end = start + len;
            }
            if (ch.TryGetValue("end", out v))
            {
                p = PimTime.ParseValue(v, null, null);
                if (p == null) throw new ArgumentException("bad end: " + v);
                // An explicit end is taken as given, after any shift, and is converted the same
                // way as the start.
                end = allDay ? p.Wall.Date : LocalToMaster(p.Wall, style);
            }
            // Afterwards an all-day span covers whole days, at least one, and a timed span ends
            // after its start, one hour after it when it did not.
            if (allDay) { start = start.Date; end = end.Date; if (end <= start) end = start.AddDays(1); }
            else if (end <= start) end = start.AddHours(1);
            // Missing DTSTART or DTEND properties are created, and DURATION is dropped because
            // DTEND now holds the end, so the event does not carry two ends.
            var ds = ev.Get("DTSTART") ?? ev.Set("DTSTART", "");
            var de = ev.Get("DTEND") ?? ev.Set("DTEND", "");
            ev.Remove("DURATION");
            // Both ends are written in the master's style, so an override or a split series keeps
            // the same zone form as the series it came from.
            SetWhen(ds, start, style, allDay);
            SetWhen(de, end, style, allDay);
        }
        
        /// <summary>The master's rule cut so it stops before that occurrence. Any
        /// COUNT or UNTIL is dropped and an UNTIL just before it is added: a date
        /// for an all-day series, UTC for a zoned or UTC start, else floating.</summary>
        private static string RuleCut(string rrule, DateTime beforeMaster, PimWhen style, bool allDay)
        {
            var keep = new List<string>();
            foreach (var p in rrule.Split(';'))
            { if (!p.StartsWith("COUNT=", StringComparison.OrdinalIgnoreCase) && !p.StartsWith("UNTIL=", StringComparison.OrdinalIgnoreCase) && p != "") keep.Add(p); }
            string until;
            // An all-day series ends on the day before the fork.
            if (allDay) until = beforeMaster.Date.AddDays(-1).ToString("yyyyMMdd", Inv);
            else if (style != null && (style.Kind == TKind.Zoned || style.Kind == TKind.Utc))
                until = PimTime.ToUtc(new PimWhen { Wall = beforeMaster, Kind = style.Kind, Tz = style.Tz, TzId = style.TzId }, null).AddSeconds(-1).ToString("yyyyMMdd'T'HHmmss'Z'", Inv);
            else until = beforeMaster.AddSeconds(-1).ToString("yyyyMMdd'T'HHmmss", Inv);
            keep.Add("UNTIL=" + until);
            return string.Join(";", keep.ToArray());
        }

        /// <summary>
        /// The EXDATE is written in the start's style, with a DATE value for an all-day series, so
        /// it has the same form as the occurrence it hides.
        /// </summary>
        private static void AddExdate(IcsComp master, DateTime ridMaster, PimWhen style, bool allDay)
        {
            var ex = new IcsProp("EXDATE", "");
            SetWhen(ex, ridMaster, style, allDay);
            master.Items.Add(ex);
        }

        /// <summary>Change an event. For a recurring one, rid and scope pick what
        /// changes: "all" (the series), "this" (one occurrence, as an override) or
        /// "following" (from that occurrence on, as a new series; the old one stops
        /// before it). A "cal" entry moves the event to that calendar. Returns the
        /// new series' UID when split, else "".</summary>
        public static string Update(string path, string rid, string scope, Dictionary<string, string> ch)
        {
            // The file is read as UTF-8 without a byte order mark, the same way Files reads it.
            var doc = Ics.Parse(File.ReadAllText(path, new UTF8Encoding(false)));
            var master = Master(doc);
            if (master == null) throw new IOException("not an event");
            // An event without a readable DTSTART cannot be measured, so Update throws before
            // anything is written.
            var start0 = PimTime.Parse(master.Get("DTSTART"));
            if (start0 == null) throw new IOException("an event without a start");
            var allDay = start0.AllDay;
            // The length of one occurrence is taken from the master and reused for each occurrence
            // edited here.
            var len = LengthOf(master, start0);
            // RDATEs alone make an event recurring too.
            var recurring = master.Get("RRULE") != null || master.All("RDATE").Count > 0;

            string newUid = "";
            // No rid, scope all, or an event that does not recur: the master is edited directly.
            if (!recurring || scope == "all" || rid == "")
            {
                // The whole set, measured from the master's own times.
                var oldStart = start0.Wall; var oldEnd = start0.Wall + len;
                ApplyFields(master, ch, true);
                ApplyTimes(master, ch, start0, oldStart, oldEnd, ref allDay);
            }
            else
            {
                // ridMaster is the occurrence's original start wall time in the master's frame,
                // which is also the value of its RECURRENCE-ID.
                var ridMaster = ParseRid(rid);
                var oldStart = ridMaster; var oldEnd = ridMaster + len;
                if (scope == "this")
                {
                    // An existing override is edited in place, so earlier changes to that
                    // occurrence are kept.
                    var ov = OverrideOf(doc, ridMaster, start0);
                    if (ov == null)
                    {
                        // A new override starts as a copy of the master without its recurrence
                        // properties and DURATION, so it describes one occurrence whose DTEND
                        // carries the end.
                        ov = Clone(master);
                        ov.Remove("RRULE"); ov.Remove("RDATE"); ov.Remove("EXDATE");
                        ov.Remove("DURATION");
                        // RECURRENCE-ID is put first and written in the start's style, so
                        // OverrideOf can find this override again on a later edit.
                        var rp = new IcsProp("RECURRENCE-ID", ""); SetWhen(rp, ridMaster, start0, allDay);
                        ov.Items.Insert(0, rp);
                        SetWhen(ov.Get("DTSTART"), oldStart, start0, allDay);
                        if (ov.Get("DTEND") != null) SetWhen(ov.Get("DTEND"), oldEnd, start0, allDay);
                        else ov.Items.Add(new IcsProp("DTEND", ""));
                        SetWhen(ov.Get("DTEND"), oldEnd, start0, allDay);
                        // The override is added beside the master in the VCALENDAR that holds it,
                        // or in the first VCALENDAR when none does.
                        IcsComp cal = null;
                        foreach (var hc in doc.Comps("VCALENDAR"))
                            if (hc.Comps("VEVENT").Contains(master)) { cal = hc; break; }
                        if (cal == null) cal = doc.Comps("VCALENDAR")[0];
                        cal.Items.Add(ov);
                    }
                    else
                    {
                        // For an existing override, edits are measured from its own start and end,
                        // which may already differ from the series; without a DTEND its end is one
                        // series length after its start.
                        var os = PimTime.Parse(ov.Get("DTSTART")) ?? start0;
                        oldStart = os.Wall;
                        oldEnd = ov.Get("DTEND") != null ? PimTime.Parse(ov.Get("DTEND")).Wall : oldStart + len;
                    }
                    // ad is a copy, so an allday entry in ch changes only the override and leaves
                    // allDay as the series' value.
                    var ad = allDay; ApplyFields(ov, ch, false); ApplyTimes(ov, ch, start0, oldStart, oldEnd, ref ad);
                }
                else if (scope == "following")
                {
                    // Editing from the first occurrence on means editing the whole series, so the
                    // master is changed in place and no split happens.
                    if (Math.Abs((ridMaster - start0.Wall).TotalMinutes) < 1)
                    { ApplyFields(master, ch, true); ApplyTimes(master, ch, start0, start0.Wall, start0.Wall + len, ref allDay); }
                    else
                    {
                        var r = master.Text("RRULE");
                        // A COUNT covers the whole series: the later one keeps
                        // what the earlier one has not used before ridMaster.
                        var rule0 = Rrule.Parse(r); var newCount = 0;
                        if (rule0.Count > 0)
                        {
                            var noExdates = new List<DateTime>(); var noRdates = new List<DateTime>();
                            bool trunc;
                            var earlier = PimRecur.Starts(rule0, start0.Wall, len, start0.Wall, ridMaster, noExdates, noRdates, out trunc);
                            // With COUNT=10 and three starts before ridMaster, the later series
                            // gets COUNT=7; Math.Max keeps at least one. The empty lists passed in
                            // mean EXDATEs and RDATEs do not enter this count.
                            newCount = Math.Max(1, rule0.Count - earlier.Count);
                        }
                        // The clone is taken before RuleCut changes the master's RRULE below, so
                        // the later series starts from the uncut rule held in r.
                        var later = Clone(master);
                        // The later series gets a fresh UID and fresh DTSTAMP and CREATED stamps,
                        // making it a separate event in its own file.
                        newUid = PimStore.NewUid(); later.Set("UID", newUid);
                        later.Set("DTSTAMP", Now()); later.Set("CREATED", Now());
                        // All EXDATEs are dropped from the copy; only those on or after the fork
                        // are added back below. The master then loses those same ones below.
                        later.Remove("EXDATE");
                        // The copy starts at the fork, in the master's style, and ends one series
                        // length later.
                        SetWhen(later.Get("DTSTART"), ridMaster, start0, allDay);
                        if (later.Get("DTEND") == null) later.Items.Add(new IcsProp("DTEND", ""));
                        SetWhen(later.Get("DTEND"), ridMaster + len, start0, allDay);
                        // Only a COUNT rule is rewritten for the later series; any other rule,
                        // UNTIL included, stays as it was in r.
                        if (rule0.Count > 0)
                        {
                            var p2 = new List<string>();
                            foreach (var x in r.Split(';'))
                                if (!x.StartsWith("COUNT=", StringComparison.OrdinalIgnoreCase) && x != "") p2.Add(x);
                            p2.Add("COUNT=" + newCount.ToString(Inv));
                            later.Set("RRULE", string.Join(";", p2.ToArray()));
                        }
                        // EXDATE property objects on or after the fork are added to later while
                        // master still holds them; the loop further down removes them from master.
                        foreach (var a in master.All("EXDATE"))
                        {
                            var pp = PimTime.Parse(a);
                            if (pp != null && pp.Wall >= ridMaster) later.Items.Add(a);
                        }
                        // RDATEs before the fork stay with the earlier series only.
                        foreach (var a in later.All("RDATE"))
                        {
                            var pp = PimTime.Parse(a);
                            if (pp != null && pp.Wall < ridMaster) later.Items.Remove(a);
                        }
                        // Overrides on or after the fork belong to the later
                        // set (they were edits of specific occurrences).
                        var carry = new List<IcsComp>();
                        // Overrides are collected before the master's file is changed. They leave
                        // the old file and are given the new UID below, so they attach to the
                        // later series.
                        foreach (var hc in PimCal.Events(doc))
                        {
                            var ri = hc.Get("RECURRENCE-ID");
                            if (ri != null) { var rp2 = PimTime.Parse(ri); if (rp2 != null && rp2.Wall >= ridMaster) carry.Add(hc); }
                        }
                        // The earlier series stops just before the fork; a master recurring only
                        // by RDATE has no RRULE to cut.
                        if (master.Get("RRULE") != null) master.Set("RRULE", RuleCut(r, ridMaster, start0, allDay));
                        // EXDATEs and RDATEs on or after the fork are removed, since the later
                        // series now holds them.
                        foreach (var a in master.All("EXDATE").Concat(master.All("RDATE")))
                        {
                            var pp = PimTime.Parse(a);
                            if (pp != null && pp.Wall >= ridMaster) master.Items.Remove(a);
                        }
                        IcsComp cal = null;
                        foreach (var hc in doc.Comps("VCALENDAR"))
                            if (hc.Comps("VEVENT").Contains(master)) { cal = hc; break; }
                        // Carried overrides leave the old file; if no VCALENDAR holds the master
                        // they are left in place.
                        foreach (var hc in carry) if (cal != null) cal.Items.Remove(hc);
                        // The changes in ch go to the later series only, measured from the fork
                        // occurrence's times.
                        var ad = allDay; ApplyFields(later, ch, true); ApplyTimes(later, ch, start0, ridMaster, ridMaster + len, ref ad);
                        var laterDoc = new IcsComp("VCALENDAR");
                        laterDoc.Items.Add(new IcsProp("VERSION", "2.0"));
                        laterDoc.Items.Add(new IcsProp("PRODID", "-//BelvaRia//PriraRa 1//EN"));
                        laterDoc.Items.Add(later);
                        foreach (var hc in carry) { hc.Set("UID", newUid); laterDoc.Items.Add(hc); }
                        var newText2 = Ics.Write(new IcsComp("") { Items = { laterDoc } });
                        // The new file sits in the same calendar folder, named by the new UID so
                        // Find matches it.
                        var np = Path.Combine(Path.GetDirectoryName(path), newUid + ".ics");
                        var old2 = Ics.Write(doc);
                        // Both writes go in one group, so the new series and the cut old one are
                        // stored together. A cal entry in ch is not acted on in this branch, which
                        // returns before the move handling below.
                        PimStore.Grouped(delegate { PimStore.Put(np, newText2); PimStore.Put(path, old2); });
                        PimStore.Refresh();
                        return newUid;
                    }
                }
            }

            // Every other path ends here: the whole parsed document, with all its events, is
            // written back.
            var text = Ics.Write(doc);
            string moveTo = null;
            // Moving to another calendar: the change and the move in one group.
            string cal2;
            // A cal entry moves the file; the destination is checked the same way Add checks a
            // calendar, and a refusal throws before any write.
            if (ch.TryGetValue("cal", out cal2))
            {
                var dest = PimStore.Calendar(cal2);
                if (dest == null || !dest.HoldsEvents || dest.Source == "feed" || dest.ReadOnly)
                    throw new ArgumentException("no calendar called " + cal2 + " that takes events");
                // The file keeps its name in the new folder, so Find still matches it by the same
                // label.
                moveTo = Path.Combine(dest.Dir, Path.GetFileName(path));
                // A destination path equal to the current one, compared without regard to case,
                // means no move.
                if (string.Equals(moveTo, path, StringComparison.OrdinalIgnoreCase)) moveTo = null; // no move
            }
            PimStore.Grouped(delegate
            {
                // For a move the new copy is written first and the old path is then given null
                // text, both inside the same group.
                if (moveTo != null) { PimStore.Put(moveTo, text); PimStore.Put(path, null); }
                else PimStore.Put(path, text);
            });
            PimStore.Refresh();
            return newUid;
        }

        /// <summary>Change the whole event.</summary>
        public static void Update(string path, Dictionary<string, string> ch)
        { Update(path, "", "all", ch); }

        /// <summary>Delete an event. For a recurring one, scope "this" removes one
        /// occurrence, "following" that occurrence and the rest; "all" or no rid
        /// removes the file.</summary>
        public static void Delete(string path, string rid, string scope)
        {
            var doc = Ics.Parse(File.ReadAllText(path, new UTF8Encoding(false)));
            var master = Master(doc);
            // Without a master or rid, with scope all, or for an event that does not recur, the
            // whole file goes, overrides included.
            if (master == null || rid == "" || scope == "all" || (master.Get("RRULE") == null && master.All("RDATE").Count == 0))
            { PimStore.Put(path, null); PimStore.Refresh(); return; }
            var start0 = PimTime.Parse(master.Get("DTSTART"));
            var ridMaster = ParseRid(rid);
            bool allDay = start0.AllDay;
            if (scope == "this")
            {
                // For one occurrence, any override of it is removed from every VCALENDAR and an
                // EXDATE hides the occurrence itself, so the series skips it.
                var ov = OverrideOf(doc, ridMaster, start0);
                if (ov != null) foreach (var hc in doc.Comps("VCALENDAR")) hc.Items.Remove(ov);
                AddExdate(master, ridMaster, start0, allDay);
            }
            else
            {
                // Deleting from the first occurrence on removes the whole series.
                if (Math.Abs((ridMaster - start0.Wall).TotalMinutes) < 1)
                { PimStore.Put(path, null); PimStore.Refresh(); return; }
                // Otherwise the series stops before the fork and everything on or after it goes:
                // later EXDATEs and RDATEs, and overrides whose RECURRENCE-ID is at or after
                // ridMaster.
                if (master.Get("RRULE") != null) master.Set("RRULE", RuleCut(master.Text("RRULE"), ridMaster, start0, allDay));
                foreach (var a in master.All("EXDATE").Concat(master.All("RDATE")))
                {
                    var p = PimTime.Parse(a);
                    if (p != null && p.Wall >= ridMaster) master.Items.Remove(a);
                }
                foreach (var hc in PimCal.Events(doc))
                {
                    var ri = hc.Get("RECURRENCE-ID"); if (ri == null) continue;
                    var p = PimTime.Parse(ri); if (p == null) continue;
                    if (p.Wall >= ridMaster) foreach (var d in doc.Comps("VCALENDAR")) d.Items.Remove(hc);
                }
            }
            PimStore.Put(path, Ics.Write(doc));
            PimStore.Refresh();
        }

        public static void Delete(string path) { Delete(path, "", "all"); }

        // ---- alarms ------------------------------------------------------------

        private static string FiredFile { get { return Path.Combine(PimStore.Root, "fired.txt"); } }
        /// <summary>
        /// Both alarm files sit at the store root and hold one entry per line in the form
        /// uid|rid|yyyyMMddTHHmmss.
        /// </summary>
        private static string SnoozeFile { get { return Path.Combine(PimStore.Root, "snooze.txt"); } }

        private static List<string> ReadLines(string f)
        {
            // A missing file reads as no lines.
            if (!File.Exists(f)) return new List<string>();
            return new List<string>(File.ReadAllLines(f, Encoding.UTF8));
        }

        /// <summary>Keep the lines whose moment is no more than three days old (and
        /// any that cannot be read).</summary>
        private static void WriteKept(string f, List<string> lines, DateTime now)
        {
            var keep = new List<string>();
            foreach (var ln in lines)
            {
                var p = ln.Split('|');
                DateTime d;
                // With now at noon, a line stamped three days earlier at noon is kept and one
                // stamped an hour before that is dropped; a line with fewer than three fields or
                // an unreadable stamp is always kept.
                if (p.Length < 3 || !DateTime.TryParseExact(p[2], "yyyyMMdd'T'HHmmss", Inv, DateTimeStyles.None, out d) || d >= now.AddDays(-3))
                    keep.Add(ln);
            }
            // Kept lines are joined with CRLF and end with one when any remain, so an empty list
            // writes an empty file.
            PimStore.WriteAtomic(f, string.Join("\r\n", keep.ToArray()) + (keep.Count > 0 ? "\r\n" : ""));
        }

        public static void MarkFired(string uid, string rid, string moment)
        {
            var f = FiredFile;
            var lines = ReadLines(f);
            // The tag has the same shape as the keys AlarmLines builds, so a marked alarm is left
            // out of later lines; a repeated mark is not added twice.
            var tag = uid + "|" + rid + "|" + moment;
            if (!lines.Contains(tag)) lines.Add(tag);
            WriteKept(f, lines, PimStore.Clock());
            PimStore.WriteAlarms();
        }

        public static void Snooze(string uid, string rid, DateTime until)
        {
            var f = SnoozeFile;
            var lines = ReadLines(f);
            // A new snooze replaces any earlier one for the same occurrence, so only the latest
            // until stands.
            lines.RemoveAll(delegate(string x) { return x.StartsWith(uid + "|" + rid + "|", StringComparison.Ordinal); });
            lines.Add(uid + "|" + rid + "|" + until.ToString("yyyyMMdd'T'HHmmss", Inv));
            WriteKept(f, lines, PimStore.Clock());
            PimStore.WriteAlarms();
        }

        /// <summary>Append a line for every alarm, start/end action and snooze that
        /// is due from twelve hours ago to the horizon and has not fired.</summary>
        public static void AlarmLines(DateTime now, int horizonHours, StringBuilder sb)
        {
            var fired = new HashSet<string>(ReadLines(FiredFile));
            var to = now.AddHours(horizonHours);
            var from = now.AddHours(-12);   // a late alarm can still matter
            // Occurrences are fetched up to two days past the horizon, so an alarm for an
            // occurrence that starts after the horizon can still fall inside it; only visible
            // calendars count.
            var occs = Range(from, to.AddDays(2), true, "");
            var seen = new HashSet<string>();
            foreach (var o in occs)
            {
                if (o.Source == null) continue;
                foreach (var mins in AlarmMinutes(o.Source))
                {
                    // An alarm of 15 minutes on an occurrence at 10:00 rings at 09:45, and is
                    // listed only when that moment lies within from..to.
                    var moment = o.Start.AddMinutes(-mins);
                    if (moment < from || moment > to) continue;
                    var key = o.Uid + "|" + o.Rid + "|" + moment.ToString("yyyyMMdd'T'HHmmss", Inv);
                    // fired drops moments already marked by MarkFired, and seen stops a repeated
                    // occurrence and alarm moment from giving a second line.
                    if (fired.Contains(key) || !seen.Add(key)) continue;
                    AppendLine(sb, moment, o, "alarm", now);
                }
                foreach (var k in new[] { "start", "end" })
                {
                    // Only an event with an action bound to its start or end.
                    if (PimActions.Get(o.Uid, k) == "") continue;
                    var moment = k == "start" ? o.Start : o.End;
                    if (moment < from || moment > to) continue;
                    var key = o.Uid + "|" + o.Rid + "|" + moment.ToString("yyyyMMdd'T'HHmmss", Inv);
                    // fired is checked on the bare key, so a fired mark at that moment also covers
                    // the start or end line, while seen is keyed with the kind, so an alarm and a
                    // start at the same moment both get a line.
                    if (fired.Contains(key) || !seen.Add(k + key)) continue;
                    AppendLine(sb, moment, o, k, now);
                }
            }
            // A snooze is listed when its until lies in the window and the line itself, which has
            // the fired-tag shape, is not marked fired. Its title and calendar come from the first
            // matching occurrence in occs, and without one no line is written.
            foreach (var ln in ReadLines(SnoozeFile))
            {
                var p = ln.Split('|');
                if (p.Length < 3) continue;
                DateTime until;
                if (!DateTime.TryParseExact(p[2], "yyyyMMdd'T'HHmmss", Inv, DateTimeStyles.None, out until)) continue;
                if (until < from || until > to || fired.Contains(ln)) continue;
                foreach (var o in occs)
                    if (o.Uid == p[0] && o.Rid == p[1]) { AppendLine(sb, until, o, "snooze", now); break; }
            }
        }

        /// <summary>The action bound to this event for the kind of line (start, end,
        /// else alarm), with tab, cr and lf taken out. "-" is none.</summary>
        private static string ActionText(string uid, string kind)
        {
            // Start and end lines use the action bound to that moment; alarm and snooze lines both
            // use the alarm action.
            var a = PimActions.Get(uid, kind == "start" ? "start" : (kind == "end" ? "end" : "alarm"));
            // Tabs and line breaks become spaces so the action cannot split the tab-separated
            // line.
            return a == "" ? "-" : a.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        private static void AppendLine(StringBuilder sb, DateTime moment, PimOcc o, string kind, DateTime now)
        {
            // Writes one tab-separated line ending in CRLF: the moment as Unix time, UID,
            // calendar, the word event, a kind code (0 alarm, 1 snooze, 2 start, 3 end), the
            // action, the title, the start as Unix time, the value PimMeet.Find returns for the
            // source, the rid, and the moment stamp that MarkFired takes back.
            var host = o.Source != null ? PimMeet.Find(o.Source) : "";
            sb.Append(PimStore.ToUnix(moment)).Append('\t').Append(o.Uid).Append('\t')
              .Append(o.Cal).Append("\tevent\t")
              .Append(kind == "snooze" ? 1 : (kind == "start" ? 2 : (kind == "end" ? 3 : 0))).Append('\t')
              .Append(ActionText(o.Uid, kind)).Append('\t')
              .Append(o.Title.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')).Append('\t')
              .Append(PimStore.ToUnix(o.Start)).Append('\t').Append(host).Append('\t')
              .Append(o.Rid).Append('\t').Append(moment.ToString("yyyyMMdd'T'HHmmss", Inv)).Append("\r\n");
        }

        // ---- search ----------------------------------------------------------

        /// <summary>Every word of q, as a substring of the title, place, notes or
        /// tags, within from..to. The limit keeps those nearest the present; the
        /// result is chronological.</summary>
        public static List<PimOcc> Search(string q, DateTime from, DateTime to, int limit)
        {
            var words = new List<string>();
            // Words are split on spaces and tabs, lower-cased and matched as ordinal substrings,
            // so "lunch par" matches "Lunch at the park".
            foreach (var w in q.ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                words.Add(w);
            var res = new List<PimOcc>();
            // An empty query gives no results rather than every occurrence.
            if (words.Count == 0) return res;
            foreach (var o in Range(from, to, true, ""))
            {
                // The text searched joins title, location, unescaped notes and raw categories, all
                // lower-cased; an occurrence without a source is searched by title and location
                // only.
                var hay = (o.Title + " " + o.Location + " " +
                    (o.Source != null ? Ics.Unescape(o.Source.Text("DESCRIPTION")) + " " + o.Source.Text("CATEGORIES") : "")).ToLowerInvariant();
                bool all = true;
                foreach (var w in words) if (hay.IndexOf(w, StringComparison.Ordinal) < 0) { all = false; break; }
                if (all) res.Add(o);
            }
            var now = PimStore.Clock();
            // Matches are first ranked by distance from now: with limit 2 and matches ten days
            // ago, one day ago and three days ahead, the last two are kept, then put back in start
            // order.
            res.Sort(delegate(PimOcc a, PimOcc b) { return Math.Abs((a.Start - now).TotalMinutes).CompareTo(Math.Abs((b.Start - now).TotalMinutes)); });
            if (res.Count > limit) res = res.GetRange(0, limit);
            res.Sort(delegate(PimOcc a, PimOcc b) { return a.Start.CompareTo(b.Start); });
            return res;
        }

        // ---- import and export -------------------------------------------------------

        /// <summary>Write one calendar out as one .ics.</summary>
        public static string Export(PimCalendar c)
        {
            var cal = new IcsComp("VCALENDAR");
            cal.Items.Add(new IcsProp("VERSION", "2.0"));
            cal.Items.Add(new IcsProp("PRODID", "-//BelvaRia//PriraRa 1//EN"));
            cal.Items.Add(new IcsProp("X-WR-CALNAME", Ics.Escape(c.Name)));
            // A feed is exported from its single file; other calendars from every file in ordinal
            // name order, so the output order is the same each time.
            if (c.Source == "feed")
            {
                var p = Path.Combine(c.Dir, "feed.ics");
                if (File.Exists(p))
                    foreach (var ev in PimCal.Events(Ics.Parse(File.ReadAllText(p, new UTF8Encoding(false))))) cal.Items.Add(ev);
            }
            else if (Directory.Exists(c.Dir))
            {
                var fs = Directory.GetFiles(c.Dir, "*.ics");
                Array.Sort(fs, StringComparer.Ordinal);
                foreach (var f in fs)
                {
                    try
                    {
                        var d = Ics.Parse(File.ReadAllText(f, new UTF8Encoding(false)));
                        // Only events, tasks and time zones are copied, not the properties of each
                        // file's own VCALENDAR; a file that fails to read or parse is left out.
                        foreach (var v in d.Comps("VCALENDAR"))
                            foreach (var x in v.Comps(null))
                                if (x.Name == "VEVENT" || x.Name == "VTODO" || x.Name == "VTIMEZONE") cal.Items.Add(x);
                    }
                    catch (Exception) { /* an unreadable file is skipped */ }
                }
            }
            var doc = new IcsComp(""); doc.Items.Add(cal);
            return Ics.Write(doc);
        }

        /// <summary>Read an .ics text into calendar c, one file per UID; an existing
        /// one is replaced only when replace is set. Returns added, replaced and
        /// skipped. Every VTIMEZONE is copied into each file.</summary>
        public static int[] Import(string text, PimCalendar c, bool replace)
        {
            var doc = Ics.Parse(text);
            var byUid = new Dictionary<string, List<IcsComp>>();
            var order = new List<string>();
            var zones = new List<IcsComp>();
            foreach (var cal in doc.Comps("VCALENDAR"))
            {
                foreach (var x in cal.Comps(null))
                {
                    // Time zones are collected from every VCALENDAR in the text and later copied
                    // into each written file.
                    if (x.Name == "VTIMEZONE") { zones.Add(x); continue; }
                    // VTODOs enter only a calendar that holds tasks and VEVENTs only one that
                    // holds events; every other component is dropped.
                    if (x.Name != "VEVENT" && !(x.Name == "VTODO" && c.HoldsTasks)) continue;
                    if (x.Name == "VEVENT" && !c.HoldsEvents) continue;
                    var uid = x.Text("UID");
                    // A component without a UID gets a new one written into it, so it still gets
                    // its own file.
                    if (uid == "") { uid = PimStore.NewUid(); x.Set("UID", uid); }
                    List<IcsComp> list;
                    // Components sharing a UID, such as a master and its overrides, go into one
                    // file; order keeps the UIDs in the order first seen.
                    if (!byUid.TryGetValue(uid, out list)) { list = new List<IcsComp>(); byUid[uid] = list; order.Add(uid); }
                    list.Add(x);
                }
            }
            int added = 0, replaced = 0, skipped = 0;
            // All writes go in one group, followed by a single Refresh.
            PimStore.Grouped(delegate
            {
                foreach (var uid in order)
                {
                    // Files are named by SafeName, one of the labels Find matches.
                    var label = SafeName(uid);
                    var path = Path.Combine(c.Dir, label + ".ics");
                    var exists = File.Exists(path);
                    // An existing file is left as it is and counted as skipped unless replace is
                    // set.
                    if (exists && !replace) { skipped++; continue; }
                    var one = new IcsComp("VCALENDAR");
                    one.Items.Add(new IcsProp("VERSION", "2.0"));
                    one.Items.Add(new IcsProp("PRODID", "-//BelvaRia//PriraRa 1//EN"));
                    foreach (var z in zones) one.Items.Add(z);
                    foreach (var x in byUid[uid]) one.Items.Add(x);
                    var d = new IcsComp(""); d.Items.Add(one);
                    PimStore.Put(path, Ics.Write(d));
                    if (exists) replaced++; else added++;
                }
            });
            PimStore.Refresh();
            return new[] { added, replaced, skipped };
        }

        /// <summary>A UID that can be a filename, at most 100 characters, unchanged
        /// when it already is one.</summary>
        public static string SafeName(string uid)
        {
            var sb = new StringBuilder();
            foreach (var c in uid)
                sb.Append(char.IsLetterOrDigit(c) || c == '@' || c == '.' || c == '-' || c == '_' ? c : '-');
            var s = sb.ToString();
            return s.Length > 100 ? s.Substring(0, 100) : s;
        }
    }
}
