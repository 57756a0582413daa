/*
 * Keeps a file-based store of calendars and to-dos under one data folder: each calendar is a
 * directory holding a calendar.ini of key=value settings, and each to-do is one .ics file in it,
 * named after its UID. Init must run first, because every path is built from root; it also creates
 * three default calendars and purges old trash. Reads go through All, which parses every .ics file
 * in the task calendars and sorts the results. Writes go through Edit, which re-parses the file,
 * changes the first VTODO and restamps LAST-MODIFIED, and then through Put, which writes
 * atomically and journals the before and after text so Undo can restore it. After each user
 * change, Refresh rebuilds the alarm file and a snapshot, and Clock supplies every notion of
 * "now".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace PriraRa
{
    public static class PimStore
    {
        /// <summary>
        /// Stays "" until Init runs, so every path property resolves relative to the working
        /// directory before that.
        /// </summary>
        static string root = "";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// All time decisions go through this delegate: trash cut-off, journal stamps, completion
        /// times, next-occurrence and alarm windows. Replacing it moves the whole store's clock,
        /// and it returns local wall time.
        /// </summary>
        public static Func<DateTime> Clock = delegate { return DateTime.Now; };

        public static string Root { get { return root; } }
        public static string CalRoot { get { return Path.Combine(root, "calendars"); } }
        /// <summary>
        /// Resolves to the folder of the "reminders" calendar that Init creates, not to a separate
        /// tree.
        /// </summary>
        public static string RemDir { get { return Path.Combine(CalRoot, "reminders"); } }
        public static string AlarmFile { get { return Path.Combine(root, "alarms.txt"); } }
        public static string AgendaFile { get { return Path.Combine(root, "agenda.json"); } }
        static string JournalFile { get { return Path.Combine(root, "journal.log"); } }

        /// <summary>
        /// Sets root to &lt;dataDir&gt;/Pim, makes sure the calendars folder and the three default
        /// calendars exist, then deletes expired trash.
        /// </summary>
        public static void Init(string dataDir)
        {
            if (string.IsNullOrEmpty(dataDir)) throw new ArgumentException("--data <folder> is needed");
            root = Path.Combine(dataDir, "Pim");
            Directory.CreateDirectory(CalRoot);
            // EnsureCalendar returns early when calendar.ini already exists, so user edits to
            // these calendars survive restarts. Orders 0 to 2 keep them ahead of added calendars,
            // which start at 50.
            EnsureCalendar("reminders", "Reminders", "tasks", "#E5A53B", 0);
            EnsureCalendar("tasks", "Tasks", "tasks", "#4C8DF6", 1);
            EnsureCalendar("calendar", "Calendar", "events", "#3FB68B", 2);
            PurgeTrash();
        }

        /// <summary>
        /// Deletes trashed calendar folders whose name ends in the _yyyyMMddHHmmss suffix that
        /// RemoveCalendar adds, once that stamp is more than 30 days before Clock. Any error is
        /// swallowed, so a locked or odd folder never stops Init.
        /// </summary>
        static void PurgeTrash()
        {
            try
            {
                string trash = Path.Combine(root, "trash");
                if (!Directory.Exists(trash)) return;
                DateTime cut = Clock().AddDays(-30);
                foreach (string d in Directory.GetDirectories(trash))
                {
                    string n = Path.GetFileName(d);
                    // The character 15 from the end must be '_' and the last 14 must form the
                    // stamp. For example, "work_" plus 14 digits is 19 characters long and index 4
                    // is '_'. Names of 15 characters or fewer, or folders not named this way, are
                    // left alone.
                    if (n.Length <= 15 || n[n.Length - 15] != '_') continue;
                    DateTime when;
                    if (DateTime.TryParseExact(n.Substring(n.Length - 14), "yyyyMMddHHmmss", Inv, DateTimeStyles.None, out when)
                        && when < cut) Directory.Delete(d, true);
                }
            }
            catch (Exception) { }
        }

        /// <summary>one store, many processes. lock when you write files</summary>
        public static T Locked<T>(Func<T> f)
        {
            // The mutex name comes from the hash of the lower-cased root, so processes using the
            // same folder, whatever its casing, contend for one lock. Nothing in this class calls
            // Locked itself, so callers must wrap their writes in it.
            string name = "Local\\PriraRaStore_" + Math.Abs(root.ToLowerInvariant().GetHashCode()).ToString(Inv);
            using (Mutex m = new Mutex(false, name))
            {
                bool got = false;
                // Waits at most 8 seconds. An abandoned mutex, whose holder exited without
                // releasing it, is treated as acquired.
                try { got = m.WaitOne(8000); }
                catch (AbandonedMutexException) { got = true; }
                if (!got) throw new IOException("the store is busy");
                try { return f(); }
                finally { try { m.ReleaseMutex(); } catch (Exception) { } }
            }
        }

        // ---------------- calendar.ini ----------------

        static IDictionary<string, string> ReadIni(string path)
        {
            // Keys compare case-insensitively. A line splits at its first '=' only, so values may
            // contain '='. Lines with no '=' or a leading '=' are skipped, and a repeated key
            // keeps its last value. A missing file yields an empty map, so ReadCalendar falls back
            // to all its defaults.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return d;
            foreach (string raw in File.ReadAllLines(path, new UTF8Encoding(false)))
            {
                int e = raw.IndexOf('=');
                if (e <= 0) continue;
                d[raw.Substring(0, e).Trim()] = raw.Substring(e + 1).Trim();
            }
            return d;
        }
        static void WriteIni(string path, IDictionary<string, string> d)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> p in d)
                sb.Append(p.Key).Append('=').Append(p.Value.Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
            WriteAtomic(path, sb.ToString());
        }
        static string Get(IDictionary<string, string> d, string k, string dflt) { string v; return d.TryGetValue(k, out v) ? v : dflt; }

        /// <summary>
        /// Builds a calendar from its folder: Id is the folder name, and every setting missing from
        /// calendar.ini takes the default given here.
        /// </summary>
        public static PimCalendar ReadCalendar(string dir)
        {
            IDictionary<string, string> d = ReadIni(Path.Combine(dir, "calendar.ini"));
            PimCalendar c = new PimCalendar();
            c.Dir = dir; c.Id = Path.GetFileName(dir);
            c.Name = Get(d, "name", c.Id);
            c.Kind = Get(d, "kind", "tasks");
            c.Source = Get(d, "source", "local");
            c.Url = Get(d, "url", "");
            c.Color = Get(d, "color", "#4C8DF6");
            c.Visible = Get(d, "visible", "1") != "0";
            // Feed calendars default to read-only. An explicit readonly key overrides that, and
            // only the value "1" counts as true.
            c.ReadOnly = Get(d, "readonly", c.Source == "feed" ? "1" : "0") == "1";
            // A missing key gives 50, but an unparsable value gives 0, because TryParse sets the
            // out value to 0 on failure.
            int order; int.TryParse(Get(d, "order", "50"), out order); c.Order = order;
            // Clamped to at least 5, and falls back to 30 when unparsable. For example, "2"
            // becomes 5 and "abc" becomes 30.
            int refresh; c.Refresh = int.TryParse(Get(d, "refresh", "30"), out refresh) ? Math.Max(5, refresh) : 30;
            // Non-feed calendars whose HoldsEvents is true default to an alarm of "10"; all others
            // default to empty.
            c.Alarm = Get(d, "alarm", c.Source != "feed" && c.HoldsEvents ? "10" : "");
            c.LastSync = Get(d, "lastsync", ""); c.LastError = Get(d, "lasterror", "");
            c.Etag = Get(d, "etag", ""); c.Modified = Get(d, "lastmodified", "");
            c.Sound = Get(d, "sound", "");
            // Kept in the range 0 to 60: "90" becomes 60, "-3" becomes 0, and text that does not
            // parse becomes 0.
            int again; c.Again = int.TryParse(Get(d, "again", "0"), out again) ? Math.Max(0, Math.Min(again, 60)) : 0;
            c.Account = Get(d, "account", ""); c.Href = Get(d, "href", "");
            return c;
        }

        /// <summary>
        /// Rebuilds calendar.ini from the object alone, so keys that ReadCalendar does not model
        /// are dropped. Optional keys are written only when they differ from empty or zero, and
        /// ReadCalendar's defaults fill them back in on read. Alarm is written only for non-feed
        /// event calendars, and refresh only for feeds.
        /// </summary>
        public static void SaveCalendar(PimCalendar c)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            d["name"] = c.Name; d["kind"] = c.Kind; d["source"] = c.Source; d["color"] = c.Color;
            d["visible"] = c.Visible ? "1" : "0";
            d["order"] = c.Order.ToString(Inv);
            if (c.Url != "") d["url"] = c.Url;
            if (c.ReadOnly) d["readonly"] = "1";
            if (c.Source != "feed" && c.HoldsEvents) d["alarm"] = c.Alarm;
            if (c.Source == "feed") d["refresh"] = c.Refresh.ToString(Inv);
            if (c.LastSync != "") d["lastsync"] = c.LastSync;
            if (c.LastError != "") d["lasterror"] = c.LastError;
            if (c.Etag != "") d["etag"] = c.Etag;
            if (c.Modified != "") d["lastmodified"] = c.Modified;
            if (c.Sound != "") d["sound"] = c.Sound;
            if (c.Again > 0) d["again"] = c.Again.ToString(Inv);
            if (c.Account != "") d["account"] = c.Account;
            if (c.Href != "") d["href"] = c.Href;
            Directory.CreateDirectory(c.Dir);
            WriteIni(Path.Combine(c.Dir, "calendar.ini"), d);
        }

        /// <summary>
        /// Creates a default calendar only if its calendar.ini does not exist yet.
        /// </summary>
        static void EnsureCalendar(string id, string name, string kind, string color, int order)
        {
            string dir = Path.Combine(CalRoot, id);
            if (File.Exists(Path.Combine(dir, "calendar.ini"))) return;
            Directory.CreateDirectory(dir);
            SaveCalendar(new PimCalendar { Dir = dir, Id = id, Name = name, Kind = kind, Color = color, Order = order });
        }

        /// <summary>
        /// Lists only folders that hold a calendar.ini, sorted by Order and then by Name ignoring
        /// case.
        /// </summary>
        public static List<PimCalendar> Calendars()
        {
            List<PimCalendar> all = new List<PimCalendar>();
            if (Directory.Exists(CalRoot))
                foreach (string d in Directory.GetDirectories(CalRoot))
                    if (File.Exists(Path.Combine(d, "calendar.ini"))) all.Add(ReadCalendar(d));

            all.Sort(delegate(PimCalendar a, PimCalendar b)
            {
                int c = a.Order.CompareTo(b.Order);
                if (c != 0) return c;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return all;
        }
        /// <summary>
        /// Returns null for a null or empty id, or when the folder has no calendar.ini.
        /// </summary>
        public static PimCalendar Calendar(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            string d = Path.Combine(CalRoot, id);
            return File.Exists(Path.Combine(d, "calendar.ini")) ? ReadCalendar(d) : null;
        }

        /// <summary>
        /// Turns a name into a folder id. It keeps lower-case ASCII letters and digits, collapses
        /// each run of other characters into a single '-', and trims dashes from the ends. The
        /// result is cut to 32 characters, and an empty result becomes "list". For example, "My
        /// Work List!" gives "my-work-list", and "Café" gives "caf".
        /// </summary>
        static string Slug(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in s.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(ch) && ch < 128) sb.Append(ch);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            string slug = sb.ToString().Trim('-');
            if (slug == "") return "list";
            return slug.Length <= 32 ? slug : slug.Substring(0, 32).TrimEnd('-');
        }

        public static PimCalendar AddCalendar(string name, string kind, string color, string source, string url)
        {
            string id = Slug(name);
            string stem = id;
            int n = 2;
            // On a clash it appends a counter starting at 2: if "work" exists it tries "work-2",
            // then "work-3", and so on.
            while (Directory.Exists(Path.Combine(CalRoot, id))) { id = stem + "-" + n; n++; }
            PimCalendar c = new PimCalendar();
            c.Dir = Path.Combine(CalRoot, id);
            c.Id = id;
            c.Name = name;
            c.Kind = kind;
            c.Source = source;
            c.Url = url;
            c.ReadOnly = source == "feed";
            if (color != "") c.Color = color;
            // Places the new calendar after the existing ones. With only the three defaults
            // present, it gets order 53.
            c.Order = 50 + Calendars().Count;
            SaveCalendar(c);
            return c;
        }

        /// <summary>
        /// For CalDAV calendars that have both an account and an href, the href is appended to
        /// accounts/&lt;account&gt;/skip.txt, and failures there are ignored. The folder is then
        /// moved, not deleted, into trash with a timestamp suffix that PurgeTrash later reads.
        /// Finally the alarm file is rebuilt so the calendar's reminders stop ringing.
        /// </summary>
        public static void RemoveCalendar(PimCalendar c)
        {
            if (c.Source == "caldav" && c.Account != "" && c.Href != "")
            {
                try
                {
                    string acc = Path.Combine(root, "accounts", c.Account);
                    Directory.CreateDirectory(acc);
                    File.AppendAllText(Path.Combine(acc, "skip.txt"), c.Href + "\r\n", new UTF8Encoding(false));
                }
                catch (Exception) { }
            }

            string trash = Path.Combine(root, "trash");
            Directory.CreateDirectory(trash);
            string dest = Path.Combine(trash, c.Id + "_" + Clock().ToString("yyyyMMddHHmmss", Inv));
            Directory.Move(c.Dir, dest);
            WriteAlarms();
        }

        // ---------------- .ics read/write ----------------

        static string Stamp(DateTime d, bool dateOnly) { return d.ToString(dateOnly ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss", Inv); }
        /// <summary>
        /// An 8-character value is read as a date and sets dateOnly. Otherwise a trailing Z is
        /// dropped and the digits are taken as they stand, with or without seconds. Any failure
        /// returns DateTime.MinValue, which callers treat as "no value".
        /// </summary>
        static DateTime ParseStamp(string v, out bool dateOnly)
        {
            dateOnly = false;
            DateTime d;
            if (v.Length == 8 && DateTime.TryParseExact(v, "yyyyMMdd", Inv, DateTimeStyles.None, out d)) { dateOnly = true; return d; }
            v = v.TrimEnd('Z');
            if (DateTime.TryParseExact(v, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" }, Inv, DateTimeStyles.None, out d)) return d;
            return DateTime.MinValue;
        }

        /// <summary>
        /// Uses only the first VTODO of the first VCALENDAR that has one, and returns null if there
        /// is none. Calendar is the name of the parent folder.
        /// </summary>
        public static Reminder Read(string path)
        {
            IcsComp root = Ics.Parse(File.ReadAllText(path, new UTF8Encoding(false)));
            IcsComp todo = null;
            foreach (IcsComp c in root.Comps("VCALENDAR"))
            {
                List<IcsComp> ts = c.Comps("VTODO");
                if (ts.Count > 0) { todo = ts[0]; break; }
            }
            if (todo == null) return null;
            Reminder r = new Reminder();
            r.Path = path;
            r.Calendar = Path.GetFileName(Path.GetDirectoryName(path));
            r.Uid = todo.Text("UID");
            r.Title = Ics.Unescape(todo.Text("SUMMARY"));
            r.Notes = Ics.Unescape(todo.Text("DESCRIPTION"));
            // A missing STATUS counts as NEEDS-ACTION; any other value is upper-cased.
            r.Status = todo.Text("STATUS") == "" ? "NEEDS-ACTION" : todo.Text("STATUS").ToUpperInvariant();
            IcsProp due = todo.Get("DUE");
            if (due != null)
            {
                bool dOnly;
                r.Due = ParseStamp(due.Value.Trim(), out dOnly);
                r.DueDateOnly = dOnly;
                // HasDue is true only when DUE parses, so a malformed DUE makes the to-do undated.
                r.HasDue = r.Due != DateTime.MinValue;
            }
            IcsProp ds = todo.Get("DTSTART");
            if (ds != null) { bool dOnly; r.Dtstart = ParseStamp(ds.Value.Trim(), out dOnly); }
            else r.Dtstart = r.Due;
            r.Rrule = todo.Text("RRULE");
            r.Origin = todo.Text("X-SLY-ORIGIN");
            r.Action = Ics.Unescape(todo.Text("X-SLY-ACTION"));
            r.Link = Ics.Unescape(todo.Text("X-SLY-LINK"));
            r.Fired = todo.Text("X-SLY-FIRED");
            r.Snooze = todo.Text("X-SLY-SNOOZE");
            // Missing or unparsable numbers become 0 through TryParse, and writers treat 0 as
            // absent.
            int sn; int.TryParse(todo.Text("X-SLY-SNOOZES"), out sn); r.Snoozes = sn;
            int pr; int.TryParse(todo.Text("PRIORITY"), out pr); r.Priority = pr;
            int pc; int.TryParse(todo.Text("PERCENT-COMPLETE"), out pc); r.Pct = pc;
            int es; int.TryParse(todo.Text("X-SLY-ESTIMATE"), out es); r.Estimate = es;
            r.Categories = todo.Text("CATEGORIES");
            r.Parent = todo.Text("RELATED-TO");
            r.HasAlarm = todo.Comps("VALARM").Count > 0;
            IcsProp cp = todo.Get("COMPLETED");
            if (cp != null)
            {
                bool dOnly;
                r.Completed = ParseStamp(cp.Value.Trim(), out dOnly);
            }
            IcsProp cr = todo.Get("CREATED");
            if (cr != null) { bool dOnly; r.Created = ParseStamp(cr.Value.Trim(), out dOnly); }
            return r;
        }

        /// <summary>
        /// Reads every .ics file in the calendars whose HoldsTasks is true. Files that throw while
        /// being read, or that have no VTODO, are silently skipped.
        /// </summary>
        public static List<Reminder> All()
        {
            List<Reminder> r = new List<Reminder>();
            foreach (PimCalendar k in Calendars())
            {
                if (!k.HoldsTasks) continue;
                foreach (string f in Directory.GetFiles(k.Dir, "*.ics"))
                {
                    try
                    {
                        Reminder x = Read(f);
                        if (x != null) r.Add(x);
                    }
                    catch (Exception) { }
                }
            }
            // Open items come first, then items by Moment, so undated ones sort last at MaxValue.
            // Next comes priority, where 0 is treated as 10 so unset ranks after 1 to 9; for
            // example, priorities 0 and 5 compare as 10 and 5, so 5 comes first. UID breaks any
            // remaining tie.
            r.Sort(delegate(Reminder a, Reminder b)
            {
                int c; // open before done, then when it comes due, then priority
                int ai = a.Open ? 0 : 1, bi = b.Open ? 0 : 1;
                c = ai.CompareTo(bi);
                if (c != 0) return c;
                c = Moment(a).CompareTo(Moment(b));
                if (c != 0) return c;
                int ap = a.Priority == 0 ? 10 : a.Priority, bp = b.Priority == 0 ? 10 : b.Priority;
                c = ap.CompareTo(bp);
                return c != 0 ? c : string.CompareOrdinal(a.Uid, b.Uid);
            });
            return r;
        }

        /// <summary>
        /// Matches either the whole UID or the part before '@'; for example, "abc" finds
        /// "abc@host". Each call reparses the whole store, and the first match in All's order wins.
        /// </summary>
        public static Reminder Find(string id)
        {
            foreach (Reminder r in All())
                if (r.Uid == id || r.Uid.StartsWith(id + "@", StringComparison.Ordinal))
                    return r;
            return null;
        }

        /// <summary>
        /// The time a to-do should ring. A valid snooze wins. With no due date it returns MaxValue,
        /// and a date-only due counts as 09:00 on that day.
        /// </summary>
        public static DateTime Moment(Reminder r)
        {
            if (r.Snooze != "")
            {
                bool dOnly;
                DateTime s = ParseStamp(r.Snooze, out dOnly);
                if (s != DateTime.MinValue) return s;
            }
            if (!r.HasDue) return DateTime.MaxValue;
            if (r.DueDateOnly) return r.Due.Date.AddHours(9);
            return r.Due;
        }

        // ---------------- writing ----------------

        public static void WriteAtomic(string path, string text)
        {
            // The text goes to path+".tmp" first, so a failed write leaves the old file untouched.
            // The old file is deleted before the move because File.Move will not overwrite an
            // existing file.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        // one user thing = one journal entry, however many files it touches
        static readonly ThreadLocal<string> group = new ThreadLocal<string>();

        /// <summary>
        /// Appends one tab-separated line: stamp, path relative to root, base64 of the old text or
        /// "-", base64 of the new text or "-", and group id. Base64 keeps tabs and newlines in file
        /// contents from breaking the line. A write outside Grouped gets a fresh id and becomes its
        /// own undo step.
        /// </summary>
        static void Journal(string path, string before, string after)
        {
            try
            {
                string rel = path.Substring(root.Length).TrimStart('\\', Path.DirectorySeparatorChar);
                string tx = group.Value ?? Guid.NewGuid().ToString("N");
                string line = Clock().ToString("yyyyMMddHHmmss", Inv) + "\t" + rel + "\t"
                    + (before == null ? "-" : Convert.ToBase64String(Encoding.UTF8.GetBytes(before))) + "\t"
                    + (after == null ? "-" : Convert.ToBase64String(Encoding.UTF8.GetBytes(after))) + "\t" + tx;
                List<string> all = new List<string>();
                if (File.Exists(JournalFile)) all.AddRange(File.ReadAllLines(JournalFile, Encoding.UTF8));
                all.Add(line);
                while (all.Count > 400) all.RemoveAt(0);
                File.WriteAllLines(JournalFile, all.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        /// <summary>null text deletes the file</summary>
        public static void Put(string path, string text)
        {
            // The old text is captured before the change so Undo can put it back. When the file
            // did not exist, null is journaled, and undoing that deletes the file.
            string before = File.Exists(path) ? File.ReadAllText(path, new UTF8Encoding(false)) : null;
            if (text == null) { if (File.Exists(path)) File.Delete(path); }
            else { Directory.CreateDirectory(Path.GetDirectoryName(path)); WriteAtomic(path, text); }
            Journal(path, before, text);
        }

        /// <summary>
        /// Gives every Put inside the action one shared journal group id and restores the previous
        /// id afterwards, even if the action throws. A nested Grouped call gets its own new id, so
        /// it becomes a separate undo step.
        /// </summary>
        public static void Grouped(Action a)
        {
            string before = group.Value;
            group.Value = Guid.NewGuid().ToString("N");
            try { a(); } finally { group.Value = before; }
        }

        /// <summary>alarm file and snapshot, after the change, not per write</summary>
        public static void Refresh()
        {
            WriteAlarms();
            try { PimSnap.Write(); } catch (Exception) { }
        }

        /// <summary>
        /// Builds a complete new VTODO from a Reminder. DTSTAMP, CREATED and LAST-MODIFIED all get
        /// the current UTC time, so any earlier Created value is not carried over.
        /// </summary>
        static IcsComp Todo(Reminder r)
        {
            IcsComp t = new IcsComp("VTODO");
            t.Items.Add(new IcsProp("UID", r.Uid));
            string now = Clock().ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", Inv);
            t.Items.Add(new IcsProp("DTSTAMP", now));
            t.Items.Add(new IcsProp("CREATED", now));
            t.Items.Add(new IcsProp("LAST-MODIFIED", now));
            t.Items.Add(new IcsProp("SUMMARY", Ics.Escape(r.Title)));
            if (r.Notes != "") t.Items.Add(new IcsProp("DESCRIPTION", Ics.Escape(r.Notes)));
            if (r.HasDue)
            {
                IcsProp due = new IcsProp("DUE", Stamp(r.Due, r.DueDateOnly));
                if (r.DueDateOnly) due.SetParam("VALUE", "DATE");
                t.Items.Add(due);
                // DTSTART is written only together with DUE, takes Dtstart or else Due, and uses
                // the date-only form whenever DUE does.
                IcsProp start = new IcsProp("DTSTART", Stamp(r.Dtstart == DateTime.MinValue ? r.Due : r.Dtstart, r.DueDateOnly));
                if (r.DueDateOnly) start.SetParam("VALUE", "DATE");
                t.Items.Add(start);
            }
            t.Items.Add(new IcsProp("STATUS", r.Status));
            if (r.Priority > 0) t.Items.Add(new IcsProp("PRIORITY", r.Priority.ToString(Inv)));
            if (r.Pct > 0) t.Items.Add(new IcsProp("PERCENT-COMPLETE", r.Pct.ToString(Inv)));
            if (r.Rrule != "") t.Items.Add(new IcsProp("RRULE", r.Rrule));
            if (r.Categories != "") t.Items.Add(new IcsProp("CATEGORIES", r.Categories));
            if (r.Parent != "") { IcsProp rp = new IcsProp("RELATED-TO", r.Parent); rp.SetParam("RELTYPE", "PARENT"); t.Items.Add(rp); }
            if (r.Origin != "") t.Items.Add(new IcsProp("X-SLY-ORIGIN", Ics.Escape(r.Origin)));
            if (r.Action != "") t.Items.Add(new IcsProp("X-SLY-ACTION", Ics.Escape(r.Action)));
            if (r.Link != "") t.Items.Add(new IcsProp("X-SLY-LINK", Ics.Escape(r.Link)));
            if (r.Estimate > 0) t.Items.Add(new IcsProp("X-SLY-ESTIMATE", r.Estimate.ToString(Inv)));
            if (r.Fired != "") t.Items.Add(new IcsProp("X-SLY-FIRED", r.Fired));
            if (r.Snooze != "") t.Items.Add(new IcsProp("X-SLY-SNOOZE", r.Snooze));
            if (r.Snoozes > 0) t.Items.Add(new IcsProp("X-SLY-SNOOZES", r.Snoozes.ToString(Inv)));
            // A completion time is written only when one was set, since MinValue is also the
            // default value.
            if (r.Completed != DateTime.MinValue && r.Completed != default(DateTime))
                t.Items.Add(new IcsProp("COMPLETED", r.Completed.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", Inv)));
            if (r.HasAlarm)
            {
                IcsComp v = new IcsComp("VALARM");
                v.Items.Add(new IcsProp("ACTION", "DISPLAY"));
                v.Items.Add(new IcsProp("DESCRIPTION", Ics.Escape(r.Title)));
                // PT0S with RELATED=END sets the alarm to fire exactly at the to-do's DUE time, as
                // iCalendar defines it.
                IcsProp trig = new IcsProp("TRIGGER", "PT0S"); trig.SetParam("RELATED", "END");
                v.Items.Add(trig);
                t.Items.Add(v);
            }
            return t;
        }

        /// <summary>
        /// Rereads the file rather than rebuilding it from r, so properties the Reminder does not
        /// model survive the edit. Changes the first VTODO, stamps LAST-MODIFIED after the change,
        /// and returns the new text without writing it; callers pass it to Put. Throws IOException
        /// when the file has no VTODO.
        /// </summary>
        static string Edit(Reminder r, Action<IcsComp> change)
        {
            IcsComp root = Ics.Parse(File.ReadAllText(r.Path, new UTF8Encoding(false)));
            IcsComp todo = null;
            foreach (IcsComp c in root.Comps("VCALENDAR")) { var ts = c.Comps("VTODO"); if (ts.Count > 0) { todo = ts[0]; break; } }
            if (todo == null) throw new IOException("not a to-do");
            change(todo);
            string now = Clock().ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", Inv);
            todo.Set("LAST-MODIFIED", now);
            return Ics.Write(root);
        }

        static void SetOrRemove(IcsComp t, string name, string value)
        {
            // Both null and "" remove the property.
            if (value == "" || value == null) t.Remove(name); else t.Set(name, value);
        }

        public static string NewUid()
        {
            return Guid.NewGuid().ToString("N") + "@belvaria";
        }

        /// <summary>
        /// Fills in an empty UID and title, and copies Due into an unset Dtstart. Throws before
        /// writing anything unless the target calendar exists and holds tasks. The file is named
        /// &lt;uid&gt;.ics, and its journal entry has no old text, so Undo deletes it.
        /// </summary>
        public static Reminder Add(Reminder r)
        {
            if (r.Uid == "") r.Uid = NewUid();
            if (r.Title == "") r.Title = "Reminder";
            if (r.Dtstart == DateTime.MinValue) r.Dtstart = r.Due;
            PimCalendar c = Calendar(r.Calendar);
            if (c == null || !c.HoldsTasks) throw new ArgumentException("no list called " + r.Calendar);
            IcsComp v = new IcsComp("VCALENDAR");
            v.Items.Add(new IcsProp("VERSION", "2.0"));
            v.Items.Add(new IcsProp("PRODID", "-//BelvaRia//PriraRa 1//EN"));
            v.Items.Add(Todo(r));
            // The unnamed root wraps the VCALENDAR, matching the tree that Read gets back from
            // Ics.Parse.
            IcsComp root = new IcsComp("");
            root.Items.Add(v);
            r.Path = Path.Combine(c.Dir, r.Uid + ".ics");
            Put(r.Path, Ics.Write(root));
            Refresh();
            return r;
        }

        /// <summary>
        /// Always creates a dated to-do, with start equal to due.
        /// </summary>
        public static Reminder Add(string title, DateTime due, bool dateOnly, string rrule, string origin, string action, string link, int priority, string categories)
        {
            return Add(new Reminder
            {
                Title = title, Due = due, Dtstart = due, DueDateOnly = dateOnly, HasDue = true, Rrule = rrule,
                Origin = origin, Action = action, Link = link, Priority = priority, Categories = categories
            });
        }

        public static void SetTitle(Reminder r, string title)
        {
            // The alarm descriptions are renamed along with the summary so the alarm shows the new
            // title.
            Put(r.Path, Edit(r, delegate(IcsComp t)
            {
                t.Set("SUMMARY", Ics.Escape(title));
                foreach (IcsComp a in t.Comps("VALARM")) a.Set("DESCRIPTION", Ics.Escape(title));
            }));
            Refresh();
        }

        /// <summary>change a to-do due date and make sure it rings again at the new time</summary>
        public static void SetDue(Reminder r, DateTime due, bool dateOnly, string rrule)
        {
            // DUE and DTSTART both get the same new stamp. It clears the snooze, its counter and
            // the fired mark so the new time can ring, and reopens a completed to-do.
            Put(r.Path, Edit(r, delegate(IcsComp t)
            {
                IcsProp d = t.Set("DUE", Stamp(due, dateOnly)); d.SetParam("VALUE", dateOnly ? "DATE" : null);
                IcsProp s = t.Set("DTSTART", Stamp(due, dateOnly)); s.SetParam("VALUE", dateOnly ? "DATE" : null);
                SetOrRemove(t, "RRULE", rrule);
                t.Remove("X-SLY-SNOOZE"); t.Remove("X-SLY-SNOOZES"); t.Remove("X-SLY-FIRED");
                t.Set("STATUS", "NEEDS-ACTION"); t.Remove("COMPLETED");
            }));
            Refresh();
        }

        /// <summary>everything the app knows about one to-do</summary>
        public static void Update(Reminder r, Dictionary<string, string> ch)
        {
            string target = null;
            // The target list is checked before any file is touched, so a bad list name writes
            // nothing.
            if (ch.ContainsKey("list") && ch["list"] != r.Calendar)
            {
                PimCalendar c = Calendar(ch["list"]);
                if (c == null || !c.HoldsTasks) throw new ArgumentException("no list called " + ch["list"]);
                target = Path.Combine(c.Dir, Path.GetFileName(r.Path));
            }

            Grouped(delegate
            {
                string text = Edit(r, delegate(IcsComp t)
                {
                    string v;
                    if (ch.TryGetValue("title", out v))
                    {
                        t.Set("SUMMARY", Ics.Escape(v));
                        foreach (IcsComp a in t.Comps("VALARM")) a.Set("DESCRIPTION", Ics.Escape(v));
                    }
                    if (ch.TryGetValue("notes", out v)) SetOrRemove(t, "DESCRIPTION", v == "" ? "" : Ics.Escape(v));
                    if (ch.TryGetValue("due", out v))
                    {
                        // The value is treated as date-only if dateonly is "1" or the value itself
                        // has 8 digits.
                        bool dateOnly = ch.ContainsKey("dateonly") && ch["dateonly"] == "1";
                        if (v == "") { t.Remove("DUE"); t.Remove("DTSTART"); }
                        else
                        {
                            bool parsedDateOnly;
                            DateTime due = ParseStamp(v, out parsedDateOnly);
                            // Throwing inside the edit happens before Put, so an invalid due
                            // leaves the file unchanged.
                            if (due == DateTime.MinValue) throw new ArgumentException("bad due: " + v);
                            IcsProp dueP = t.Set("DUE", Stamp(due, dateOnly || parsedDateOnly));
                            dueP.SetParam("VALUE", dateOnly || parsedDateOnly ? "DATE" : null);
                            IcsProp startP = t.Set("DTSTART", Stamp(due, dateOnly || parsedDateOnly));
                            startP.SetParam("VALUE", dateOnly || parsedDateOnly ? "DATE" : null);
                            t.Remove("X-SLY-SNOOZE"); t.Remove("X-SLY-SNOOZES"); t.Remove("X-SLY-FIRED");
                        }
                    }
                    if (ch.TryGetValue("rrule", out v)) SetOrRemove(t, "RRULE", v);
                    // For priority, pct and estimate, the value "0" removes the property, matching
                    // Read, which maps absent to 0.
                    if (ch.TryGetValue("priority", out v)) SetOrRemove(t, "PRIORITY", v == "0" ? "" : v);
                    if (ch.TryGetValue("pct", out v)) SetOrRemove(t, "PERCENT-COMPLETE", v == "0" ? "" : v);
                    if (ch.TryGetValue("tags", out v)) SetOrRemove(t, "CATEGORIES", v);
                    if (ch.TryGetValue("estimate", out v)) SetOrRemove(t, "X-SLY-ESTIMATE", v == "0" ? "" : v);
                    if (ch.TryGetValue("parent", out v))
                    {
                        t.Remove("RELATED-TO");
                        if (v != "") { IcsProp rp = t.Set("RELATED-TO", v); rp.SetParam("RELTYPE", "PARENT"); }
                    }
                    if (ch.TryGetValue("alarm", out v))
                    {
                        foreach (IcsComp a in t.Comps("VALARM")) t.Items.Remove(a);
                        if (v == "1")
                        {
                            IcsComp a = new IcsComp("VALARM");
                            a.Items.Add(new IcsProp("ACTION", "DISPLAY"));
                            // The title is handled above this point, so a rebuilt alarm picks up
                            // the new, already escaped SUMMARY.
                            a.Items.Add(new IcsProp("DESCRIPTION", t.Text("SUMMARY")));
                            IcsProp trig = new IcsProp("TRIGGER", "PT0S"); trig.SetParam("RELATED", "END");
                            a.Items.Add(trig);
                            t.Items.Add(a);
                        }
                    }
                });
                // A move writes the same file name into the new list first and then deletes the
                // old file, so a failure between the two leaves a copy rather than losing the
                // to-do.
                if (target != null) { Put(target, text); Put(r.Path, null); }
                else Put(r.Path, text);
            });
            Refresh();
        }

        /// <summary>postpone a firing alarm</summary>
        public static void SnoozeTo(Reminder r, DateTime to)
        {
            // The snooze is stored as a floating local stamp that Moment reads before DUE. The
            // counter is taken from r.Snoozes, so r must be freshly read. The to-do is also
            // reopened.
            Put(r.Path, Edit(r, delegate(IcsComp t)
            {
                t.Set("X-SLY-SNOOZE", Stamp(to, false));
                t.Set("X-SLY-SNOOZES", (r.Snoozes + 1).ToString(Inv));
                t.Set("STATUS", "NEEDS-ACTION");
                t.Remove("COMPLETED");
            }));
            Refresh();
        }

        /// <summary>the next due time after `after`, or MinValue</summary>
        public static DateTime NextOf(Reminder r, DateTime after)
        {
            // An empty or unsupported rule gives MinValue, which callers treat as "does not
            // repeat".
            if (r.Rrule == "") return DateTime.MinValue;
            Rrule rr = Rrule.Parse(r.Rrule);
            if (rr.Unsupported) return DateTime.MinValue;
            bool truncated;
            DateTime start = r.Dtstart == DateTime.MinValue ? r.Due : r.Dtstart;
            // Date-only to-dos anchor at midnight so their occurrences fall on whole days.
            if (r.DueDateOnly) start = start.Date;
            // Searches occurrences from after to three years later, with no exception dates, and
            // returns the first one strictly later than after.
            foreach (DateTime d in PimRecur.Starts(rr, start, TimeSpan.Zero, after, after.AddYears(3), new List<DateTime>(), new List<DateTime>(), out truncated))
                if (d > after) return d;
            return DateTime.MinValue;
        }

        /// <summary>completing a repeating to-do moves it to its next date instead</summary>
        public static DateTime Done(Reminder r)
        {
            // past-due: step from now not the missed date, or a daily started months ago on first open completes the whole backlog
            DateTime next = DateTime.MinValue;
            // When the due time is still ahead, the next date is counted from it; otherwise it is
            // counted from now. For example, a daily 09:00 to-do done at 08:00 moves to 09:00
            // tomorrow, and done three days late at 15:00 it also moves to 09:00 tomorrow. A rule
            // without a due date completes instead.
            DateTime after = r.HasDue && Clock() < r.Due ? r.Due : Clock();
            if (r.Rrule != "" && r.HasDue) next = NextOf(r, after);
            string now = Clock().ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", Inv);
            Put(r.Path, Edit(r, delegate(IcsComp t)
            {
                t.Remove("X-SLY-SNOOZE"); t.Remove("X-SLY-SNOOZES");
                // A repeating to-do stays open: only DUE moves, the fired mark is cleared, and
                // X-SLY-LASTDONE records the time. DTSTART keeps anchoring the series.
                if (next != DateTime.MinValue)
                {
                    IcsProp due = t.Set("DUE", Stamp(next, r.DueDateOnly)); due.SetParam("VALUE", r.DueDateOnly ? "DATE" : null);
                    t.Remove("X-SLY-FIRED");
                    t.Set("X-SLY-LASTDONE", now);
                    return;
                }
                // Without a next date, the to-do is completed at the current UTC time at 100%. The
                // return value is the next date, or MinValue if it was completed.
                t.Set("STATUS", "COMPLETED");
                t.Set("COMPLETED", now);
                t.Set("PERCENT-COMPLETE", "100");
            }));
            Refresh();
            return next;
        }

        /// <summary>put a done to-do back in the open</summary>
        public static void Undone(Reminder r)
        {
            Put(r.Path, Edit(r, delegate(IcsComp t)
            {
                t.Set("STATUS", "NEEDS-ACTION");
                t.Remove("COMPLETED");
                t.Remove("PERCENT-COMPLETE");
            }));
            Refresh();
        }

        /// <summary>mark an alarm as rung, so it does not ring on every refresh</summary>
        public static DateTime Fired(Reminder r)
        {
            // m is when the alarm rang, meaning the snooze time or the due time.
            DateTime m = Moment(r);
            DateTime next = DateTime.MinValue;
            // A repeating, unsnoozed to-do moves on to its next occurrence after the later of now
            // and m. A snoozed one only gets marked as fired.
            if (r.Rrule != "" && r.Snooze == "") next = NextOf(r, Clock() > m ? Clock() : m);
            Put(r.Path, Edit(r, delegate(IcsComp t)
            {
                t.Remove("X-SLY-SNOOZES");
                if (next != DateTime.MinValue)
                {
                    IcsProp due = t.Set("DUE", Stamp(next, r.DueDateOnly)); due.SetParam("VALUE", r.DueDateOnly ? "DATE" : null);
                    t.Remove("X-SLY-FIRED");
                    t.Remove("X-SLY-SNOOZE");
                    return;
                }
                // AlarmText compares this stamp with Moment and skips a to-do that has already
                // rung at that exact time.
                t.Set("X-SLY-FIRED", Stamp(m, false));
            }));
            Refresh();
            return next;
        }

        /// <summary>the to-dos which say they belong to one</summary>
        public static List<Reminder> ChildrenOf(string uid)
        {
            List<Reminder> r = new List<Reminder>();
            foreach (Reminder x in All())
                if (x.Parent == uid) r.Add(x);
            return r;
        }

        /// <summary>delete a to-do</summary>
        public static void Delete(Reminder r, bool deleteChildren = true)
        {
            // Only direct children are handled. They are either deleted or moved up to the deleted
            // item's parent, losing their parent link if it had none. All the writes form one undo
            // group.
            Grouped(delegate
            {
                foreach (Reminder c in ChildrenOf(r.Uid))
                {
                    if (deleteChildren) Put(c.Path, null);
                    else Put(c.Path, Edit(c, delegate(IcsComp t)
                    {
                        t.Remove("RELATED-TO"); if (r.Parent != "") { IcsProp rp = t.Set("RELATED-TO", r.Parent); rp.SetParam("RELTYPE", "PARENT"); }
                    }));
                }
                Put(r.Path, null);
            });
            Refresh();
        }

        /// <summary>
        /// Deletes open to-dos in one list, or in all lists when cal is "", and returns how many it
        /// deleted. Completed ones stay, and the deletions form one undo group.
        /// </summary>
        public static int ClearOpen(string cal)
        {
            int n = 0;
            Grouped(delegate
            {
                foreach (Reminder r in All())
                    if (r.Open && (cal == "" || r.Calendar == cal))
                    {
                        Put(r.Path, null);
                        n++;
                    }
            });
            Refresh();
            return n;
        }

        // ---------------- alarms ----------------

        public static string AlarmText(int horizonHours)
        {
            DateTime now = Clock();
            List<KeyValuePair<long, string>> all = new List<KeyValuePair<long, string>>();
            foreach (Reminder r in All())
            {
                if (!r.Open || !r.HasDue || !r.HasAlarm) continue;
                DateTime m = Moment(r);
                if (m == DateTime.MaxValue || m > now.AddHours(horizonHours)) continue;
                // a snoozed reminder fires again at its new time – an earlier firing at a different time
                // is no reason to stay silent; fired dedupes the same trigger
                if (r.Fired == Stamp(m, false)) continue;
                long u = ToUnix(m);
                all.Add(new KeyValuePair<long, string>(u,
                    u + "\t" + r.Uid + "\t" + r.Calendar + "\t" + (r.Snooze != "" || m <= now ? "alarm" : "due")
                    + "\t" + r.Snoozes + "\t" + (PimActions.Get(r.Uid, "alarm") == "" ? "-" : Flat(PimActions.Get(r.Uid, "alarm")))
                    + "\t" + Flat(r.Title)));
            }

            try
            {
                StringBuilder sb = new StringBuilder();
                PimEvents.AlarmLines(now, horizonHours, sb);
                string[] lines = sb.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string l in lines)
                {
                    long u;
                    // Each event line is keyed by the number before its first tab; lines whose key
                    // does not parse are dropped.
                    if (!long.TryParse(l.Substring(0, l.IndexOf('\t')), out u)) continue;
                    all.Add(new KeyValuePair<long, string>(u, l));
                }
            }
            catch (Exception) { }

            // List.Sort is not stable, so entries with the same second may come out in any order.
            all.Sort(delegate(KeyValuePair<long, string> x, KeyValuePair<long, string> y) { return x.Key.CompareTo(y.Key); });
            StringBuilder outp = new StringBuilder();
            outp.Append("#PRIRARA 1 ").Append(ToUnix(now)).Append(' ').Append(horizonHours).Append("\r\n");
            foreach (KeyValuePair<long, string> p in all) outp.Append(p.Value).Append("\r\n");
            return outp.ToString();
        }

        /// <summary>
        /// Tabs and line breaks become spaces so a field cannot split the tab-separated line.
        /// </summary>
        static string Flat(string s) { return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        public static long ToUnix(DateTime local)
        {
            // Converts the wall time through the local zone, then counts whole seconds since the
            // Unix epoch; the cast drops any fraction.
            DateTime utc = PimTime.WallToUtc(local, TimeZoneInfo.Local);
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static void WriteAlarms()
        {
            // Uses a fixed 48-hour horizon and replaces the file atomically.
            WriteAtomic(AlarmFile, AlarmText(48));
        }

        // ---------------- undo ----------------

        /// <summary>puts the last change back</summary>
        public static string Undo()
        {
            // Returns "" when there is no journal or it is empty.
            if (!File.Exists(JournalFile)) return "";
            List<string> lines = new List<string>(File.ReadAllLines(JournalFile, Encoding.UTF8));
            if (lines.Count == 0) return "";
            // a multi-file change carries one group id; undo them together
            string grp = null;
            string touched = "";
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                string[] f = lines[i].Split('\t');
                // Lines without a fifth field get "single"+i, so each of them is undone on its
                // own.
                string g = f.Length >= 5 ? f[4] : "single" + i;
                if (grp == null) grp = g;
                if (g != grp) break;
                lines.RemoveAt(i);
                // A line with fewer than four fields is removed without restoring anything.
                if (f.Length < 4) continue;
                string path = Path.Combine(root, f[1]);
                // "-" means the file did not exist before that write, so undoing it deletes the
                // file.
                string restore = f[2] == "-" ? null : Encoding.UTF8.GetString(Convert.FromBase64String(f[2]));
                if (restore == null) { if (File.Exists(path)) File.Delete(path); }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    WriteAtomic(path, restore);
                }
                // Walking backwards, the value left here is the group's earliest entry, and its
                // path is returned.
                touched = f[1];
            }
            // Only the lines that were undone are dropped. Undo itself is not journaled, so it
            // cannot be redone.
            File.WriteAllLines(JournalFile, lines.ToArray(), new UTF8Encoding(false));
            Refresh();
            return touched;
        }
    }
}
