using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvviVia.Memory
{
    /// <summary>
    /// Memory on the Pro. The core hands over what was on screen, copied or heard as moments; they
    /// are kept sealed, one file per day (MemStore), and the days past the retention go. A
    /// question is answered by loading the days it covers into a throwaway SQLite database
    /// (MemSqlite) and querying them there, so no index of the text outlives the answer.
    ///
    /// Host to module:  mem.add{t0,t1,kind,app,title,url,text}  mem.day{id,day}  mem.days{id}
    ///                  mem.search{id,q,from,to,kind,max}  mem.forget{id,day|all|app|mid}
    /// Module to host:  mem.dayr{id,ok,err,day,bad,items}  mem.daysr{id,days}
    ///                  mem.searchr{id,ok,err,bad,items}  mem.forgetr{id,ok,err,removed}
    /// </summary>
    internal sealed class MemoryModule : IProModule, IProEvents
    {
        private ProContext ctx;
        private readonly object gate = new object();
        /// <summary>
        /// The day, YYYYMMDD, the retention last ran on; a moment of a later day runs it again.
        /// </summary>
        private string retainedOn = "";

        public string Id { get { return "memory"; } }

        public void Start(ProContext c)
        {
            ctx = c;
            Retain();
            Log.Line("memory module started");
        }

        public void Stop() { }

        /// <summary>
        /// Days kept: today and the days before it, from [Memory] KeepDays in SlyPilot's settings.
        /// 0 keeps everything.
        /// </summary>
        private int KeepDays()
        {
            int d;
            return int.TryParse(DevGate.Ini(ctx.DataDir, "Memory", "KeepDays", "30").Trim(), out d) ? d : 30;
        }

        private void Retain()
        {
            lock (gate) retainedOn = DateTime.Now.ToString("yyyyMMdd");
            try
            {
                var gone = MemStore.Retain(ctx.DataDir, KeepDays(), DateTime.Now);
                if (gone.Count > 0) Log.Line("memory: " + gone.Count + " day(s) past the retention removed");
            }
            catch (Exception e) { Log.Line("memory retention failed: " + e.GetType().Name); }
        }

        public bool OnEvent(string name, Dictionary<string, object> v)
        {
            // Events outside "mem." return false so other modules can take them.
            if (!name.StartsWith("mem.")) return false;
            long id = Json.Int(v, "id", 0);
            switch (name)
            {
                case "mem.add":
                    try
                    {
                        var m = new Moment
                        {
                            T0 = Json.Int(v, "t0"), T1 = Json.Int(v, "t1"),
                            Kind = Json.Str(v, "kind"), App = Json.Str(v, "app"),
                            Title = Json.Str(v, "title"), Url = Json.Str(v, "url"), Text = Json.Str(v, "text")
                        };
                        Keep(ctx.DataDir, m);
                        bool newDay;
                        lock (gate) newDay = String.CompareOrdinal(m.Day, retainedOn) > 0;
                        if (newDay) Retain();
                    }
                    // A moment that cannot be kept is lost alone; only the type is logged, never
                    // the text.
                    catch (Exception e) { Log.Line("mem.add failed: " + e.GetType().Name); }
                    return true;
                case "mem.days":
                {
                    var days = new List<object>();
                    foreach (string f in MemStore.Days(ctx.DataDir)) days.Add(MemStore.DayOf(f));
                    ctx.Core.Post("mem.daysr", Json.Obj("id", id, "days", days.ToArray()));
                    return true;
                }
                case "mem.day":
                case "mem.search":
                case "mem.forget":
                    // Reading and searching decrypt whole days: off the event thread, and every
                    // request gets an answer with its id.
                    Task.Run(() =>
                    {
                        try { Answer(name, id, v); }
                        catch (Exception e)
                        {
                            Log.Line(name + " failed: " + e.GetType().Name);
                            ctx.Core.Post(name + "r", Json.Obj("id", id, "ok", 0, "err", "the memory could not be read (" + e.GetType().Name + ")"));
                        }
                    });
                    return true;
            }
            return false;
        }

        private void Answer(string name, long id, Dictionary<string, object> v)
        {
            if (name == "mem.day")
            {
                string day = Json.Str(v, "day", "");
                if (day.Length != 8) { ctx.Core.Post("mem.dayr", Json.Obj("id", id, "ok", 0, "err", "no day (YYYYMMDD) was given")); return; }
                int bad;
                var all = MemStore.ReadDay(MemStore.DayFile(ctx.DataDir, day), out bad);
                ctx.Core.Post("mem.dayr", Json.Obj("id", id, "ok", 1, "err", "", "day", day, "bad", bad, "items", Items(all)));
            }
            else if (name == "mem.search")
            {
                int bad;
                var found = Search(ctx.DataDir, Json.Str(v, "q", ""), Json.Str(v, "from", ""), Json.Str(v, "to", ""),
                    Json.Str(v, "kind", ""), (int)Json.Int(v, "max", 20), out bad);
                Log.Line("memory search " + id + ": " + found.Count + " found" + (bad > 0 ? ", " + bad + " unreadable" : ""));
                ctx.Core.Post("mem.searchr", Json.Obj("id", id, "ok", 1, "err", "", "bad", bad, "items", Items(found)));
            }
            else
            {
                int removed = Forget(ctx.DataDir, Json.Str(v, "day", ""), Json.Bool(v, "all", false),
                    Json.Str(v, "app", ""), Json.Int(v, "mid", 0));
                Log.Line("memory forget " + id + ": " + removed + " removed");
                ctx.Core.Post("mem.forgetr", Json.Obj("id", id, "ok", 1, "err", "", "removed", removed));
            }
        }

        private static object[] Items(List<Moment> list)
        {
            var items = new List<object>();
            foreach (var m in list)
                items.Add(Json.Obj("mid", m.Id, "t0", m.T0, "t1", m.T1, "kind", m.Kind, "app", m.App,
                    "title", m.Title, "url", m.Url, "text", m.Text));
            return items.ToArray();
        }

        private static readonly object idGate = new object();
        private static long lastId;

        /// <summary>
        /// Keeps one moment in its day's file under a new id: the UTC clock in ticks, one more than
        /// the last when two come within the same tick.
        /// </summary>
        public static void Keep(string data, Moment m)
        {
            lock (idGate) m.Id = lastId = Math.Max(DateTime.UtcNow.Ticks, lastId + 1);
            MemStore.Append(data, m);
        }

        /// <summary>
        /// The moments of the days from..to (YYYYMMDD, either may be empty) whose app, title,
        /// link or text holds every word of q (case is ignored for A to Z), newest first, at most
        /// max. bad counts the records that could not be opened.
        /// </summary>
        public static List<Moment> Search(string data, string q, string from, string to, string kind, int max, out int bad)
        {
            bad = 0;
            var found = new List<Moment>();
            if (max <= 0) max = 20;
            using (var db = new MemSqlite())
            {
                db.Run("CREATE TABLE m(id INTEGER, t0 INTEGER, t1 INTEGER, kind TEXT, app TEXT, title TEXT, url TEXT, text TEXT)", null);
                foreach (string f in MemStore.Days(data))
                {
                    string day = MemStore.DayOf(f);
                    if ((from != "" && String.CompareOrdinal(day, from) < 0) || (to != "" && String.CompareOrdinal(day, to) > 0)) continue;
                    int b;
                    foreach (var m in MemStore.ReadDay(f, out b))
                        db.Run("INSERT INTO m VALUES(?,?,?,?,?,?,?,?)", new object[] { m.Id, m.T0, m.T1, m.Kind, m.App, m.Title, m.Url, m.Text });
                    bad += b;
                }
                // One LIKE per word, the word a parameter with its wildcards escaped.
                var sql = new System.Text.StringBuilder("SELECT id, t0, t1, kind, app, title, url, text FROM m WHERE (? = '' OR kind = ?)");
                var args = new List<object> { kind, kind };
                foreach (string w in (q ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    sql.Append(" AND (app || ' ' || title || ' ' || url || ' ' || text) LIKE ? ESCAPE '\\'");
                    args.Add("%" + w.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
                }
                sql.Append(" ORDER BY t0 DESC, id DESC LIMIT ?");
                args.Add(max);
                db.Run(sql.ToString(), args.ToArray(), r =>
                {
                    found.Add(new Moment { Id = r.Long(0), T0 = r.Long(1), T1 = r.Long(2), Kind = r.Text(3), App = r.Text(4),
                        Title = r.Text(5), Url = r.Text(6), Text = r.Text(7) });
                    return true;
                });
            }
            return found;
        }

        /// <summary>
        /// Forgets everything, one day, or across the days the moments of one app or the one
        /// moment with id mid. Returns how many moments went (a whole day counts its readable
        /// ones).
        /// </summary>
        public static int Forget(string data, string day, bool all, string app, long mid)
        {
            int removed = 0, bad;
            if (all || day != "")
            {
                foreach (string f in MemStore.Days(data))
                    if (all || MemStore.DayOf(f) == day) removed += MemStore.ReadDay(f, out bad).Count;
                if (all) MemStore.DeleteAll(data); else MemStore.DeleteDay(data, day);
                return removed;
            }
            if (app == "" && mid == 0) return 0;
            foreach (string f in MemStore.Days(data))
                removed += MemStore.Rewrite(f, m => !(app != "" && String.Equals(m.App, app, StringComparison.OrdinalIgnoreCase)) && !(mid != 0 && m.Id == mid));
            return removed;
        }
    }
}
