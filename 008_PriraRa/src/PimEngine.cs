using System;
using System.Collections.Generic;

namespace PriraRa
{
    /// <summary>
    /// One occurrence of an event inside a requested window.
    /// </summary>
    public sealed class PimOcc
    {
        /// <summary>
        /// Rid is "" for a single event with no RDATE. Generated occurrences and overrides carry
        /// one.
        /// </summary>
        public string Uid = "", Rid = "", Title = "", Location = "", Status = "";
        public DateTime Start, End;
        /// <summary>
        /// Changed is set only for occurrences built from an override or an orphaned override.
        /// </summary>
        public bool AllDay, Changed, Unsupported;
        public IcsComp Source;
        public string Cal = "";
    }

    public static class PimCal
    {
        /// <summary>
        /// VEVENTs are collected from direct children and nested VCALENDARs only. Events inside
        /// other components are not collected.
        /// </summary>
        public static List<IcsComp> Events(IcsComp root)
        {
            List<IcsComp> l = new List<IcsComp>();
            Collect(root, l);
            return l;
        }
        static void Collect(IcsComp c, List<IcsComp> l)
        {
            foreach (IcsComp s in c.Comps(null))
            {
                if (s.Name == "VEVENT") { l.Add(s); }
                else if (s.Name == "VCALENDAR") { Collect(s, l); }
            }
        }

        // A missing end falls back to DURATION, and without that to a day
        // for a date and to zero length for anything else.
        internal static DateTime EndOf(IcsComp e, PimWhen start, out bool hasEnd)
        {
            hasEnd = true;
            IcsProp de = e.Get("DTEND");
            if (de != null)
            {
                PimWhen end = PimTime.Parse(de);
                if (end != null)
                {
                    // Walls in the same clock are compared directly. An end before the start
                    // collapses to zero length.
                    if ((end.Kind == start.Kind && (end.Kind != TKind.Zoned || end.Tz == start.Tz)) || start.Kind == TKind.Floating || end.Kind == TKind.Floating)
                    {
                        return end.Wall < start.Wall ? start.Wall : end.Wall;
                    }
                    // Different bases means different clocks, so the length
                    // is taken between the two UTC instants.
                    TimeSpan dif = PimTime.ToUtc(end, null) - PimTime.ToUtc(start, null);
                    return start.Wall + (dif < TimeSpan.Zero ? TimeSpan.Zero : dif);
                }
            }
            IcsProp du = e.Get("DURATION");
            if (du != null) { return start.Wall + PimTime.Duration(du.Value); }
            hasEnd = false;
            // For a date start on day D, the end is D+1 at 00:00.
            return start.Kind == TKind.Date ? start.Wall.AddDays(1) : start.Wall;
        }

        static List<DateTime> DateList(IcsComp e, string prop, PimWhen master)
        {
            List<DateTime> l = new List<DateTime>();
            foreach (IcsProp p in e.All(prop))
            {
                string tz = p.Param("TZID"), ty = p.Param("VALUE");
                // VALUE=PERIOD gives start/end or start/duration; only the start is kept.
                foreach (string raw in p.Value.Split(','))
                {
                    string one = raw.Trim();
                    int slash = one.IndexOf('/');
                    if (slash > 0) { one = one.Substring(0, slash); }
                    PimWhen w = PimTime.ParseValue(one, ty, tz);
                    // Values that fail to parse are dropped.
                    if (w != null) { l.Add(InMasterClock(w, master)); }
                }
            }
            return l;
        }

        /// <summary>
        /// A UTC or zoned recurrence value has to be moved into whatever
        /// clock the master lives in before anything is compared or added.
        /// </summary>
        static DateTime InMasterClock(PimWhen w, PimWhen master)
        {
            if (w.Kind == TKind.Date || master.Kind == TKind.Date) { return w.Wall; }
            if (w.Kind == TKind.Utc && master.Kind == TKind.Zoned) { return PimTime.ToTarget(w, master.Tz); }
            if (w.Kind == TKind.Zoned && master.Kind == TKind.Zoned && w.Tz != master.Tz) { return PimTime.ToTarget(w, master.Tz); }
            // A floating master has no zone, so a UTC value is read in the machine's local zone.
            if (w.Kind == TKind.Utc && master.Kind == TKind.Floating) { return PimTime.ToTarget(w, TimeZoneInfo.Local); }
            // Every other pairing keeps its wall time unchanged.
            return w.Wall;
        }

        static string Title(IcsComp e)
        {
            // Newlines become spaces so Line output stays on one line.
            return Ics.Unescape(e.Text("SUMMARY")).Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// from and to are in the target clock. The result is sorted by start, then UID, then Rid.
        /// </summary>
        public static List<PimOcc> Expand(List<IcsComp> events, DateTime from, DateTime to, TimeZoneInfo target)
        {
            // Group by uid so overrides can find their master.
            Dictionary<string, Group> by = new Dictionary<string, Group>();
            List<Group> order = new List<Group>();
            List<IcsComp> unsupported = new List<IcsComp>();
            foreach (IcsComp e in events)
            {
                string uid = e.Text("UID");
                // Events without a UID can never be matched to overrides, so each becomes its own
                // group.
                if (uid == "") { unsupported.Add(e); continue; }
                Group g;
                if (!by.TryGetValue(uid, out g)) { g = new Group(); by[uid] = g; order.Add(g); }
                // Only the first non-override event per UID becomes the master; later ones are
                // ignored.
                if (e.Get("RECURRENCE-ID") != null) { g.Overrides.Add(e); }
                else if (g.Master == null) { g.Master = e; }
            }
            foreach (IcsComp e in unsupported) { Group g = new Group(); g.Master = e; order.Add(g); }
            List<PimOcc> res = new List<PimOcc>();
            // An event reaches from before its own start to after its own
            // end, and a window opening mid-event must still see it, so
            // the expansion runs two days wider than the window on each side.
            TimeSpan pad = TimeSpan.FromDays(2);
            foreach (Group g in order)
            {
                if (g.Master == null)
                {
                    // Overrides whose master is missing are still shown, each on its own.
                    foreach (IcsComp e in g.Overrides) { AddSingle(e, from, to, target, res, true); }
                    continue;
                }
                IcsComp m = g.Master;
                // A cancelled master drops the whole series, its overrides included.
                if (m.Text("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase)) { continue; }
                PimWhen ds = PimTime.Parse(m.Get("DTSTART"));
                if (ds == null) { continue; }
                bool hasEnd;
                DateTime endw = EndOf(m, ds, out hasEnd);
                TimeSpan dur = endw - ds.Wall;
                string rule = m.Text("RRULE");
                Rrule r = rule == "" ? null : Rrule.Parse(rule);
                // A UTC UNTIL is moved into DTSTART's zone so it compares against wall times in
                // the same clock.
                if (r != null && r.HasUntil && r.UntilUtc && ds.Kind == TKind.Zoned)
                {
                    r.Until = PimTime.ToTarget(new PimWhen { Kind = TKind.Utc, Wall = r.Until }, ds.Tz);
                }
                List<DateTime> exd = DateList(m, "EXDATE", ds);
                List<DateTime> rdate = DateList(m, "RDATE", ds);
                // The start bound is pulled back by the duration as well. With from on day 10 and
                // a 3-day event, a is day 5 at 00:00.
                DateTime a = from - pad - dur, b = to + pad;
                // Rules are walls in their own clock, so the window has to
                // be asked in that clock or an event far from local would
                // be generated for the wrong month.
                if (target != null && ds.Kind != TKind.Date && ds.Kind != TKind.Floating)
                {
                    TimeZoneInfo tz = ds.Kind == TKind.Zoned ? ds.Tz : TimeZoneInfo.Utc;
                    a = ConvertWall(from, target, tz) - pad - dur;
                    b = ConvertWall(to, target, tz) + pad;
                }
                bool trunc;
                List<DateTime> starts = PimRecur.Starts(r, ds.Wall, dur, a, b, exd, rdate, out trunc);
                Dictionary<DateTime, IcsComp> ov = new Dictionary<DateTime, IcsComp>();
                foreach (IcsComp e in g.Overrides)
                {
                    PimWhen rid = PimTime.Parse(e.Get("RECURRENCE-ID"));
                    // The key is moved into the master's clock so it equals the generated start
                    // exactly. With duplicate keys, the last override wins.
                    if (rid != null) { ov[InMasterClock(rid, ds)] = e; }
                }
                foreach (DateTime s in starts)
                {
                    IcsComp o;
                    if (ov.TryGetValue(s, out o)) { continue; } // the override is emitted below
                    PimOcc oc = new PimOcc();
                    oc.Uid = g.Master.Text("UID"); oc.Source = m;
                    oc.Title = Title(m);
                    oc.Location = Ics.Unescape(m.Text("LOCATION")).Replace('\n', ' ');
                    oc.Status = m.Text("STATUS");
                    oc.AllDay = ds.Kind == TKind.Date;
                    oc.Unsupported = r != null && r.Unsupported;
                    // An RDATE on a non-repeating event still needs an id to
                    // tell its occurrences apart from the master's.
                    if (r != null || rdate.Count > 0) { oc.Rid = PimTime.Fmt(s, oc.AllDay); }
                    // The end is start plus the wall duration, so the length holds in wall time
                    // even across an offset change.
                    PimWhen ws = ds.Copy(s), we = ds.Copy(s + dur);
                    oc.Start = PimTime.ToTarget(ws, target);
                    oc.End = PimTime.ToTarget(we, target);
                    if (Touches(oc, from, to)) { res.Add(oc); }
                }
                foreach (IcsComp e in g.Overrides) { AddSingle(e, from, to, target, res, true); }
            }
            res.Sort(delegate(PimOcc a, PimOcc b)
            {
                int c = a.Start.CompareTo(b.Start);
                if (c != 0) { return c; }
                c = string.CompareOrdinal(a.Uid, b.Uid);
                return c != 0 ? c : string.CompareOrdinal(a.Rid, b.Rid);
            });
            return res;
        }

        static bool Touches(PimOcc o, DateTime from, DateTime to)
        {
            // Zero-length occurrences are kept only when from <= Start < to. One starting exactly
            // at to is excluded.
            return o.Start < to && (o.End > from || (o.End <= o.Start && o.Start >= from));
        }

        /// <summary>
        /// Moves a wall time from one zone to another through UTC, so the
        /// historical offset of each zone is applied.
        /// </summary>
        static DateTime ConvertWall(DateTime wall, TimeZoneInfo from, TimeZoneInfo to)
        {
            if (from == to) { return wall; }
            // Unspecified marks the result as a plain wall time, not a UTC or local instant.
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(PimTime.WallToUtc(wall, from), to), DateTimeKind.Unspecified);
        }

        static void AddSingle(IcsComp e, DateTime from, DateTime to, TimeZoneInfo target, List<PimOcc> res, bool changed)
        {
            if (e.Text("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase)) { return; }
            PimWhen s = PimTime.Parse(e.Get("DTSTART"));
            if (s == null) { return; }
            bool hasEnd;
            DateTime endw = EndOf(e, s, out hasEnd);
            PimOcc oc = new PimOcc();
            oc.Uid = e.Text("UID");
            oc.Source = e;
            oc.Title = Title(e);
            oc.Location = Ics.Unescape(e.Text("LOCATION")).Replace('\n', ' ');
            oc.Status = e.Text("STATUS");
            oc.AllDay = s.Kind == TKind.Date;
            oc.Changed = changed;
            IcsProp rid = e.Get("RECURRENCE-ID");
            // Uses the RECURRENCE-ID wall time as written, without moving it into the master's
            // clock.
            if (rid != null) { PimWhen rw = PimTime.Parse(rid); if (rw != null) { oc.Rid = PimTime.Fmt(rw.Wall, oc.AllDay); } }
            oc.Start = PimTime.ToTarget(s, target);
            oc.End = PimTime.ToTarget(s.Copy(endw), target);
            if (Touches(oc, from, to)) { res.Add(oc); }
        }

        public static string Line(PimOcc o)
        {
            // Fields are uid|start|end|all-day flag|title.
            return o.Uid + "|" + PimTime.Fmt(o.Start, o.AllDay) + "|" + PimTime.Fmt(o.End, o.AllDay) + "|" + (o.AllDay ? "1" : "0") + "|" + o.Title;
        }

        sealed class Group { public IcsComp Master; public List<IcsComp> Overrides = new List<IcsComp>(); }
    }
}
