/*
 * Turns one argument array into one answer on standard output and an exit code. The first argument
 * names a verb; "parse" and "parse-batch" only read phrases, and every other verb first needs
 * --data so the store can be initialised. Run fixes a single moment for the whole run in
 * PimStore.Clock before anything else, then sends most verbs into PimStore.Locked. Inside the
 * lock, RunLocked and Remind fan out to one handler per verb. The handlers share Arg for flags, J
 * for quoting and Err or Fail for error objects. Init must come before any lock or store call, and
 * the handlers refresh the store after changes that affect derived files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PriraRa {
/// Run with arguments; the answer is JSON on standard output.
/// Everything is done through PimStore, so the files stay consistent
/// with the app.
public static class PimCli {
    /// <summary>
    /// Every stamp is parsed and printed with the invariant culture, so digits and separators stay
    /// the same whatever the machine's regional settings are.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// Returns the exit code: 0 on success, 1 or 2 on failure.
    public static int Run(string[] a) {
        try {
            // An empty argument array makes this index throw; the catch at the end of Run turns
            // that into an "error" object with exit code 2.
            var verb = a[0];
            // Now is read once here and passed down, so every handler in this run compares against
            // the same instant.
            var now = Now(a);
            // Every store call in this run reads this one moment, so --now or PRIRARA_NOW governs
            // due checks, snoozes, defaults and the holiday year alike.
            PimStore.Clock = () => now;

            // These need no store, so they work before anything exists.
            if (verb == "parse") {
                // Phrase parsing alone: the text comes from --textfile or --text, and the reading
                // is printed as JSON without touching any store.
                Console.WriteLine(ReadingJson(PimPhrase.Parse(TextArg(a), now, Opts(a))));
                return 0;
            }
            // Each useful line of the batch file is "<yyyyMMddTHHmm>|<words>". The stamp becomes
            // that line's own reference moment in place of the run's now, so relative words
            // resolve the same way on every run.
            if (verb == "parse-batch") {
                var file = Arg(a, "--file", "");
                if (file == "" || !File.Exists(file)) { Console.WriteLine("ERR no file"); return 2; }
                var sb = new StringBuilder();
                // The lines are read as UTF-8, so non-ASCII phrases reach the parser intact.
                foreach (var raw in File.ReadAllLines(file, new UTF8Encoding(false))) {
                    // Trailing whitespace is dropped, so a blank-looking line is skipped and stray
                    // spaces never reach the parser.
                    var line = raw.TrimEnd();
                    if (line == "" || line.StartsWith("#")) continue;
                    // Only the first bar splits the line; any later bars stay inside the phrase.
                    var bar = line.IndexOf('|');
                    DateTime rd;
                    // A missing bar, or a stamp not in exactly yyyyMMddTHHmm form (seconds are not
                    // accepted here), marks the line as bad, and the batch goes on.
                    if (bar < 0 || !DateTime.TryParseExact(line.Substring(0, bar), "yyyyMMdd'T'HHmm",
                            Inv, DateTimeStyles.None, out rd)) {
                        sb.Append("BAD LINE: ").Append(line).Append('\n');
                        continue;
                    }
                    // The text after the bar is echoed as given, followed by the parser's one-line
                    // summary.
                    var said = line.Substring(bar + 1);
                    var rr = PimPhrase.Parse(said, rd, Opts(a));
                    sb.Append(said).Append("  =>  ")
                      .Append(PimPhrase.Line(rr)).Append('\n');
                }
                // The batch answer is plain text, not JSON, and is written in one go. It exits
                // with 0 even when some lines were bad.
                Console.Out.Write(sb.ToString());
                return 0;
            }

            // Every verb from here on needs a data folder. Without one the answer is a usage error
            // with exit 2.
            var data = Arg(a, "--data", "");
            if (data == "") { Console.WriteLine(Err("no_data", "--data <folder> is needed")); return 2; }
            // Init must run before Locked or any other store call below.
            PimStore.Init(data);
            if (verb == "alarms") {
                // The alarm file is refreshed under the lock and then printed as it is, so this
                // answer has that file's format and not a JSON object.
                return PimStore.Locked(() => {
                    PimStore.Refresh();
                    Console.Write(File.ReadAllText(PimStore.AlarmFile));
                    return 0;
                });
            }
            if (verb == "undo") {
                // Undo returns an empty string when there is nothing to undo; that case exits with
                // 1, and anything else is reported as the undone item.
                string u = PimStore.Locked(() => PimStore.Undo());
                Console.WriteLine(u == "" ? Err("nothing", "nothing to undo")
                    : "{\"ok\":true,\"undone\":" + J(u) + "}");
                return u == "" ? 1 : 0;
            }

            // Each of these verbs runs entirely inside the store lock through RunLocked. Each is
            // one store-wide request with its own second word.
            if (verb == "cal" || verb == "task" || verb == "event" || verb == "action" || verb == "quick" ||
                verb == "zone" || verb == "backup" || verb == "restore" || verb == "snapshot" || verb == "sync" ||
                verb == "migrate") {
                return PimStore.Locked(() => RunLocked(verb, a, now));
            }

            // Reminder requests:
            //   remind add        --text <words> [--at <stamp>] [--when <words>]
            //   remind list       [--all 1]
            //   remind get        --id <id>
            //   remind done       --id <id>
            //   remind fired      --id <id>
            //   remind snooze     --id <id> --minutes <n>|--until <words>|--to <stamp>
            //   remind set        --id <id> [--title ...] [--when <words>]
            //   remind delete     --id <id>
            //   remind clear
            if (verb != "remind" || a.Length < 2) {
                Console.WriteLine(Err("usage", "unknown request"));
                return 2;
            }
            var sub = a[1];
            var id = Arg(a, "--id", "");
            // The id is read outside the lock, but the lookup and every change happen inside it.
            return PimStore.Locked(() => Remind(sub, id, a, now));
        }
        catch (Exception ex) {
            // Any exception that escapes a handler ends here. The answer is the exception's type
            // name and message with exit 2.
            Console.WriteLine(Err("error", ex.GetType().Name + ": " + ex.Message));
            return 2;
        }
    }

    /// <summary>
    /// Handles each remind sub-request. add, list and clear need no id; every other sub-request
    /// looks up one item by --id first and exits with 1 when it is missing.
    /// </summary>
    static int Remind(string sub, string id, string[] a, DateTime now) {
        if (sub == "add") {
            var text = TextArg(a);
            // The text comes from --textfile or --text. Text that is blank after trimming is
            // refused with exit 1.
            if (text.Trim() == "") { Console.WriteLine(Err("empty", "nothing to remind")); return 1; }
            var atText = Arg(a, "--at", "");
            // With --at the phrase is not parsed at all. The trimmed text is the title, the due is
            // the exact stamp, and there is no repeat, no priority and no tags, so the answer's
            // dateOnly, rrule and notes are fixed values.
            if (atText != "") {
                DateTime at;
                // Both second and minute precision are accepted, for example a value ending T0930
                // or T093015. Anything else is a usage error with exit 2.
                if (!DateTime.TryParseExact(atText, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" },
                        Inv, DateTimeStyles.None, out at)) {
                    Console.WriteLine(Err("bad_at", "--at <yyyyMMddTHHmmss>")); return 2;
                }
                var exact = PimStore.Add(text.Trim(), at, false, "", Arg(a, "--origin", "you"),
                    Arg(a, "--action", ""), Arg(a, "--link", ""), 0, "");
                Console.WriteLine("{\"ok\":true,\"id\":" + J(exact.Uid) + ",\"title\":" + J(exact.Title) +
                    ",\"due\":" + J(StampJ(exact.Due, false)) + ",\"dateOnly\":0,\"rrule\":\"\",\"notes\":[]}");
                return 0;
            }
            var opts = Opts(a);
            // Words are read as a reminder unless --kind asks for another reading.
            if (opts.KindHint == "") opts.KindHint = "reminder";
            var r = PimPhrase.Parse(text, now, opts);
            var whenText = Arg(a, "--when", "");
            // --when only fills in what the text itself left out. It supplies the start, the time
            // flag and all-day, plus the repeat only when the text gave none. The title still
            // comes from the text.
            if (!r.HasStart && whenText != "") {
                var w = PimPhrase.Parse(whenText, now, opts);
                if (w.HasStart) {
                    r.HasStart = true; r.Start = w.Start; r.HasTime = w.HasTime;
                    r.AllDay = w.AllDay; if (r.Rrule == "") r.Rrule = w.Rrule;
                }
            }
            // With no start the reminder is not created, and the parsed title is returned so the
            // caller can ask for a time.
            if (!r.HasStart) {
                Console.WriteLine("{\"ok\":false,\"error\":\"no_when\",\"message\":\"say when\",\"title\":" + J(r.Title) + "}");
                return 1;
            }
            // If the parser took every word as date words, the whole trimmed text becomes the
            // title.
            var title = r.Title == "" ? text.Trim() : r.Title;
            // A due counts as date-only only when the reading is all-day and has no time. Tags
            // from the phrase are stored as one comma-joined string.
            var created = PimStore.Add(title, r.Start, r.AllDay && !r.HasTime, r.Rrule,
                Arg(a, "--origin", "you"), Arg(a, "--action", ""), Arg(a, "--link", ""), r.Priority, string.Join(",", r.Tags.ToArray()));
            // Only the notes of the main text's reading are reported; notes from the --when
            // reading are not.
            var notesJson = new StringBuilder("[");
            for (int i = 0; i < r.Notes.Count; i++) notesJson.Append(i > 0 ? "," : "").Append(J(r.Notes[i]));
            Console.WriteLine("{\"ok\":true,\"id\":" + J(created.Uid) + ",\"title\":" + J(created.Title) +
                ",\"due\":" + J(StampJ(created.Due, created.DueDateOnly)) +
                ",\"dateOnly\":" + (created.DueDateOnly ? 1 : 0) +
                ",\"rrule\":" + J(created.Rrule) + ",\"notes\":" + notesJson.Append("]}").ToString());
            return 0;
        }
        if (sub == "list") {
            // By default only open reminders are listed; --all 1 includes done ones too.
            var all = Arg(a, "--all", "0") == "1";
            var sb = new StringBuilder("{\"ok\":true,\"items\":[");
            int n = 0;
            foreach (var r in PimStore.All()) {
                if (r.Calendar != "reminders") continue;       // a task is a task, not one we remind of
                if (!r.Open && !all) continue;
                sb.Append(n++ > 0 ? "," : "").Append(ItemJson(r));
            }
            Console.WriteLine(sb.Append("]}").ToString());
            return 0;
        }
        if (sub == "clear") {
            // The number printed is whatever ClearOpen returns for the reminders calendar.
            Console.WriteLine("{\"ok\":true,\"cleared\":" + PimStore.ClearOpen("reminders") + "}");
            return 0;
        }
        // An empty id skips the lookup. Find is not limited to the reminders calendar, so the
        // sub-requests below act on any item with that id.
        var item = id == "" ? null : PimStore.Find(id);
        if (item == null) { Console.WriteLine(Err("no_item", "no reminder with that id")); return 1; }
        switch (sub) {
            case "get":
                Console.WriteLine("{\"ok\":true,\"item\":" + ItemJson(item) + "}");
                return 0;
            case "delete":
                // The true argument has the same meaning as in the task delete below: items under
                // this one are deleted with it.
                PimStore.Delete(item, true);
                Console.WriteLine("{\"ok\":true}");
                return 0;
            case "done": {
                // Done returns the next occurrence of a repeating item, or DateTime.MinValue when
                // there is none; the latter is sent as an empty "next".
                var next = PimStore.Done(item);
                Console.WriteLine("{\"ok\":true,\"next\":" +
                    J(next == DateTime.MinValue ? "" : StampJ(next, item.DueDateOnly)) + "}");
                return 0;
            }
            case "fired": {
                // Fired has the same return contract as Done, and "next" is printed in the same
                // way.
                var next = PimStore.Fired(item);
                Console.WriteLine("{\"ok\":true,\"next\":" +
                    J(next == DateTime.MinValue ? "" : StampJ(next, item.DueDateOnly)) + "}");
                return 0;
            }
            case "snooze": {
                var minutes = Arg(a, "--minutes", "");
                var until   = Arg(a, "--until", "");
                var toText  = Arg(a, "--to", "");
                DateTime to;
                // Minutes are clamped to between 1 and 43200 (30 days): --minutes 0 snoozes for 1
                // minute, and --minutes 100000 snoozes for 30 days. A non-numeric value falls
                // through to --to and then --until.
                if (minutes != "" && int.TryParse(minutes, out var m)) {
                    to = now.AddMinutes(Math.Max(1, Math.Min(m, 30 * 24 * 60)));
                } else if (toText != "" && DateTime.TryParseExact(toText, new[] { "yyyyMMdd'T'HHmm", "yyyyMMdd'T'HHmmss" },
                        Inv, DateTimeStyles.None, out to)) {
                } else if (until != "") {
                    var w = PimPhrase.Parse(until, now, Opts(a));
                    if (!w.HasStart) { Console.WriteLine(Err("no_when", "did not understand when")); return 1; }
                    // A phrase with a day but no time snoozes to 09:00 on that day.
                    to = w.HasTime ? w.Start : w.Start.AddHours(9);
                } else {
                    Console.WriteLine(Err("usage", "--minutes, --until or --to")); return 2;
                }
                // A target that is not after now becomes one minute from now, so a past --to still
                // snoozes briefly.
                if (to <= now) to = now.AddMinutes(1);
                PimStore.SnoozeTo(item, to);
                Console.WriteLine("{\"ok\":true,\"until\":" + J(StampJ(to, false)) + "}");
                return 0;
            }
            case "set": {
                // --titlefile wins over --title. Only line breaks at its ends are trimmed, so
                // inner text survives as written.
                string newTitle = Arg(a, "--title", ""), titleFile = Arg(a, "--titlefile", "");
                if (titleFile != "" && File.Exists(titleFile))
                    newTitle = File.ReadAllText(titleFile, new UTF8Encoding(false)).Trim('\r', '\n');
                var newWhen = Arg(a, "--when", "");
                // Title and due change independently. With neither flag the answer is still ok and
                // nothing changes.
                if (newTitle != "") PimStore.SetTitle(item, newTitle);
                if (newWhen != "") {
                    // The kind hint is forced to reminder here, whatever --kind says.
                    var o2 = Opts(a); o2.KindHint = "reminder";
                    var rr = PimPhrase.Parse(newWhen, now, o2);
                    if (!rr.HasStart) { Console.WriteLine(Err("no_when", "did not understand when")); return 1; }
                    // The repeat is taken from the phrase, so a phrase that names none passes an
                    // empty rule.
                    PimStore.SetDue(item, rr.Start, rr.AllDay && !rr.HasTime, rr.Rrule);
                }
                Console.WriteLine("{\"ok\":true}");
                return 0;
            }
            default:
                Console.WriteLine(Err("usage", "unknown remind request " + sub));
                return 2;
        }
    }

    /// <summary>
    /// For reminder answers: date-only items print as yyyyMMdd, and all others print to the minute
    /// as yyyyMMddTHHmm.
    /// </summary>
    static string StampJ(DateTime d, bool dateOnly) =>
        dateOnly ? d.ToString("yyyyMMdd", Inv) : d.ToString("yyyyMMdd'T'HHmm", Inv);

    // ---- arguments and JSON ----

    static string Arg(string[] a, string key, string dflt) {
        // Returns the element after the first exact match of the key. A key that is the last
        // element is ignored, and the default is used. The next element is taken as it is, even if
        // it is another flag: "--title --when" yields "--when".
        for (int i = 0; i + 1 < a.Length; i++)
            if (a[i] == key) return a[i + 1];
        return dflt;
    }

    public static string J(string s) {
        var sb = new StringBuilder("\"");
        foreach (var ch in s) {
            if (ch == '"') sb.Append("\\\"");
            else if (ch == '\\') sb.Append("\\\\");
            else if (ch == '\n') sb.Append("\\n");
            else if (ch == '\r') sb.Append("\\r");
            else if (ch == '\t') sb.Append("\\t");
            else if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4", Inv));
            else sb.Append(ch);
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Every failure object has this shape: ok false, a short machine code and a readable message.
    /// </summary>
    static string Err(string code, string msg) =>
        "{\"ok\":false,\"error\":" + J(code) + ",\"message\":" + J(msg) + "}";

    /// <summary>
    /// An existing --textfile wins, with line breaks at its ends trimmed. A path that does not
    /// exist silently falls back to --text, and then to "".
    /// </summary>
    static string TextArg(string[] a) {
        var file = Arg(a, "--textfile", "");
        if (file != "" && File.Exists(file))
            return File.ReadAllText(file, new UTF8Encoding(false)).Trim('\r', '\n');
        return Arg(a, "--text", "");
    }

    static DateTime Now(string[] a) {
        // The order is --now, then PRIRARA_NOW, then the real clock. A value that fails to parse
        // falls back to the real clock without any error.
        var t = Arg(a, "--now", Environment.GetEnvironmentVariable("PRIRARA_NOW") ?? "");
        DateTime d;
        // An eight-digit yyyyMMdd value gives midnight at the start of that day.
        if (t != "" && DateTime.TryParseExact(t, new[] { "yyyyMMdd'T'HHmm", "yyyyMMdd'T'HHmmss", "yyyyMMdd" },
                Inv, DateTimeStyles.None, out d))
            return d;
        return DateTime.Now;
    }

    /// <summary>
    /// A new options object is built on each call, so a handler can change KindHint without
    /// affecting any other reading. --dayfirst is on only for the exact value 1.
    /// </summary>
    static PhraseOpts Opts(string[] a) =>
        new PhraseOpts { KindHint = Arg(a, "--kind", ""), DayFirst = Arg(a, "--dayfirst", "0") == "1" };

    static string ReadingJson(PhraseReading r) {
        // The reading is shown field by field so callers can see what the parser understood.
        var sb = new StringBuilder("{\"ok\":true,\"kind\":" + J(r.Kind) + ",\"title\":" + J(r.Title));
        // A missing start is sent as an empty string. An all-day start prints as date-only, and
        // any other start is printed to the minute.
        sb.Append(",\"start\":").Append(r.HasStart ? J(StampJ(r.Start, r.AllDay)) : "\"\"")
          .Append(",\"hasTime\":").Append(r.HasTime ? 1 : 0)
          .Append(",\"allDay\":").Append(r.AllDay ? 1 : 0);
        // A duration that was not found reports 0. Fractional minutes are cut off by the integer
        // cast, so 90.5 minutes shows as 90.
        sb.Append(",\"minutes\":").Append(r.HasDuration ? (int)r.Duration.TotalMinutes : 0)
          .Append(",\"rrule\":").Append(J(r.Rrule))
          .Append(",\"priority\":").Append(r.Priority);
        sb.Append(",\"tags\":[");
        for (int i = 0; i < r.Tags.Count; i++) sb.Append(i > 0 ? "," : "").Append(J(r.Tags[i]));
        sb.Append("],\"list\":").Append(J(r.List)).Append(",\"notes\":[");
        for (int i = 0; i < r.Notes.Count; i++) sb.Append(i > 0 ? "," : "").Append(J(r.Notes[i]));
        sb.Append("],\"spans\":[");
        // Each span is sent as a three-element array: start offset, length and kind.
        for (int i = 0; i < r.Spans.Count; i++)
            sb.Append(i > 0 ? "," : "").Append("[").Append(r.Spans[i].Start).Append(",")
              .Append(r.Spans[i].Len).Append(",").Append(J(r.Spans[i].Kind)).Append("]");
        return sb.Append("]}").ToString();
    }

    static string ItemJson(Reminder r) {
        // The moment comes from the store. DateTime.MaxValue means there is none, and then both
        // moment fields are empty.
        var moment = PimStore.Moment(r);
        var momentS = moment.ToString("yyyyMMdd'T'HHmmss", Inv);
        return "{\"id\":" + J(r.Uid) + ",\"title\":" + J(r.Title) +
            ",\"due\":" + J(r.HasDue ? StampJ(r.Due, r.DueDateOnly) : "") +
            ",\"dateOnly\":" + (r.DueDateOnly ? 1 : 0) +
            ",\"moment\":" + J(moment == DateTime.MaxValue ? "" : StampJ(moment, false)) +
            ",\"momentS\":" + J(moment == DateTime.MaxValue ? "" : momentS) +
            ",\"rrule\":" + J(r.Rrule) + ",\"status\":" + J(r.Open ? "open" : "done") +
            ",\"fired\":" + (r.Fired != "" && r.Fired == momentS ? 1 : 0) +
            ",\"snooze\":" + J(r.Snooze) + ",\"snoozes\":" + r.Snoozes +
            ",\"origin\":" + J(r.Origin) + ",\"action\":" + J(r.Action) +
            ",\"link\":" + J(r.Link) + ",\"priority\":" + r.Priority + "}";
    }

    // ---- CLI mode for the task and calendar panels ----
    //
    // Same exit style as remind: 0 and {"ok":true,...} or 1/2 and {"ok":false,...}.

    static string StampS(DateTime d, bool dateOnly) =>
        d.ToString(dateOnly ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss", Inv);

    static string TagsJson(string cats) {
        // Splits the comma list and trims each entry, so "work, home" becomes ["work","home"].
        // Empty entries between two adjacent commas are dropped.
        var sb = new StringBuilder("[");
        int n = 0;
        foreach (var t in cats.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            sb.Append(n++ > 0 ? "," : "").Append(J(t.Trim()));
        return sb.Append("]").ToString();
    }

    static string TaskJson(Reminder r) {
        // Task answers use second precision for timed stamps, unlike the reminder answers above.
        var moment = PimStore.Moment(r);
        return "{\"id\":" + J(r.Uid) + ",\"title\":" + J(r.Title) + ",\"notes\":" + J(r.Notes) +
            ",\"cal\":" + J(r.Calendar) +
            ",\"due\":" + J(r.HasDue ? StampS(r.Due, r.DueDateOnly) : "") +
            ",\"dateOnly\":" + (r.DueDateOnly ? 1 : 0) + ",\"prio\":" + r.Priority +
            ",\"pct\":" + r.Pct + ",\"status\":" + J(r.Open ? "open" : "done") +
            ",\"parent\":" + J(r.Parent) + ",\"tags\":" + TagsJson(r.Categories) +
            ",\"rrule\":" + J(r.Rrule) + ",\"estimate\":" + r.Estimate +
            ",\"blocks\":" + PimLinks.Blocks(r.Uid) +
            ",\"alarm\":" + (r.HasAlarm ? 1 : 0) +
            ",\"fired\":" + (r.Fired != "" && moment != DateTime.MaxValue && r.Fired == StampS(moment, false) ? 1 : 0) +
            ",\"moment\":" + J(moment == DateTime.MaxValue ? "" : StampS(moment, false)) +
            ",\"origin\":" + J(r.Origin) +
            ",\"action\":" + J(r.Action) + ",\"link\":" + J(r.Link) + "}";
    }

    /// <summary>
    /// The host is filled in only for feed and caldav calendars and is empty otherwise.
    /// </summary>
    static string CalJson(PimCalendar c) =>
        "{\"id\":" + J(c.Id) + ",\"name\":" + J(c.Name) + ",\"kind\":" + J(c.Kind) +
        ",\"source\":" + J(c.Source) + ",\"color\":" + J(c.Color) +
        ",\"visible\":" + (c.Visible ? 1 : 0) + ",\"readonly\":" + (c.ReadOnly ? 1 : 0) +
        ",\"alarm\":" + J(c.Alarm) + ",\"order\":" + c.Order +
        ",\"host\":" + J(c.Source == "feed" || c.Source == "caldav" ? PimFeed.Host(c.Url) : "") +
        ",\"account\":" + J(c.Account) + ",\"refresh\":" + c.Refresh +
        ",\"sound\":" + J(c.Sound) + ",\"again\":" + c.Again +
        ",\"lastsync\":" + J(c.LastSync) + ",\"error\":" + J(c.LastError) + "}";

    static PimCalendar TaskList(string idOrName) {
        // Finds a calendar that holds tasks by id or name, ignoring case. The first match in
        // Calendars order wins, and an empty name or no match gives null.
        if (idOrName == "") return null;
        foreach (var l in PimStore.Calendars())
            if (l.HoldsTasks && (string.Equals(l.Id, idOrName, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(l.Name, idOrName, StringComparison.OrdinalIgnoreCase)))
                return l;
        return null;
    }

    /// <summary>
    /// Prints the failure object and hands back the exit code, so handlers can return in one line.
    /// </summary>
    static int Fail(string code, string msg, int exit) { Console.WriteLine(Err(code, msg)); return exit; }

    // ---- smart lists ----

    static bool Smart(Reminder r, string smart, DateTime now) {
        // Smart lists compare against the run's own now. "done" covers closed items completed
        // within the last 30 days; every other name needs an open item. For example, at 10:00 a
        // timed item due at 09:00 today is both "today" and "overdue", while a date-only item due
        // today is "today" but not yet "overdue". An unknown name lets every open item through.
        var today = now.Date;
        if (smart == "done") return !r.Open && r.Completed != DateTime.MinValue &&
            r.Completed.ToLocalTime() >= now.AddDays(-30);
        if (!r.Open) return false;
        switch (smart) {
            case "open":     return true;
            case "today":    return r.HasDue && r.Due.Date <= today;
            case "overdue":  return r.HasDue && (r.DueDateOnly ? r.Due.Date < today : r.Due < now);
            case "upcoming": return r.HasDue && r.Due.Date > today && r.Due.Date <= today.AddDays(7);
            case "nodate":   return !r.HasDue;
        }
        return true;
    }

    static int RunLocked(string verb, string[] a, DateTime now) {
        // Sub is empty when only the verb was given, which each handler then reports as a usage
        // error.
        string sub = a.Length > 1 ? a[1] : "";
        switch (verb) {
            case "cal":    return CalVerb(sub, a);
            case "task":   return TaskVerb(sub, a, now);
            case "event":  return EventVerb(sub, a, now);
            case "zone":   return ZoneVerb(sub, a, now);
            case "backup": case "restore": return BackupVerb(verb, a);
            case "action": return ActionVerb(sub, a);
            case "quick":  return QuickVerb(a, now);
            case "snapshot":
                // The agenda file is rebuilt first. --print 1 outputs its contents; otherwise the
                // answer gives its path and size in bytes.
                PimStore.Refresh();
                if (Arg(a, "--print", "0") == "1") { Console.WriteLine(File.ReadAllText(PimStore.AgendaFile, new UTF8Encoding(false))); return 0; }
                Console.WriteLine("{\"ok\":true,\"file\":" + J(PimStore.AgendaFile) + ",\"bytes\":" + new FileInfo(PimStore.AgendaFile).Length + "}");
                return 0;
            case "sync": {
                // --force 1 and an optional --cal are passed on to SyncAll, and each string it
                // returns is listed.
                var done = PimFeed.SyncAll(Arg(a, "--force", "0") == "1", Arg(a, "--cal", ""));
                var sb = new StringBuilder("{\"ok\":true,\"feeds\":[");
                for (int i = 0; i < done.Count; i++) sb.Append(i > 0 ? "," : "").Append(J(done[i]));
                Console.WriteLine(sb.Append("]}").ToString());
                return 0;
            }
            case "migrate": {
                // Links are separated by bars. An existing --linksfile replaces --links entirely,
                // and empty pieces between bars are dropped.
                string links = Arg(a, "--links", "");
                var lf = Arg(a, "--linksfile", "");
                if (lf != "" && File.Exists(lf)) links = File.ReadAllText(lf, new UTF8Encoding(false)).Trim();
                var made = PimFeed.Migrate(links.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                // The store is refreshed after migration so derived files include whatever Migrate
                // made.
                PimStore.Refresh();
                var sb = new StringBuilder("{\"ok\":true,\"made\":[");
                for (int i = 0; i < made.Count; i++) sb.Append(i > 0 ? "," : "").Append(J(made[i]));
                Console.WriteLine(sb.Append("]}").ToString());
                return 0;
            }
        }
        return Fail("usage", "unknown request " + verb, 2);
    }

    // ---- actions ----

    static int ActionVerb(string sub, string[] a) {
        // The "list" sub-request reads actions.txt in the store root and needs no id. Each line
        // has tab-separated id, when and text, and lines with fewer than three fields are skipped.
        // A missing file gives an empty list.
        var id = Arg(a, "--id", "");
        if (sub == "list") {
            var sb = new StringBuilder("{\"ok\":true,\"actions\":[");
            int n = 0;
            var file = Path.Combine(PimStore.Root, "actions.txt");
            if (File.Exists(file)) {
                foreach (var line in File.ReadAllLines(file, new UTF8Encoding(false))) {
                    var parts = line.Split('\t');
                    if (parts.Length < 3) continue;
                    sb.Append(n++ > 0 ? "," : "").Append("{\"id\":").Append(J(parts[0]))
                      .Append(",\"when\":").Append(J(parts[1]))
                      .Append(",\"text\":").Append(J(parts[2])).Append("}");
                }
            }
            Console.WriteLine(sb.Append("]}").ToString());
            return 0;
        }
        // Every other sub-request needs --id. This handler does not check that the id exists.
        if (id == "") return Fail("usage", "--id <event or reminder id>", 2);
        if (sub == "attach") {
            var path = Arg(a, "--path", "");
            if (path == "") return Fail("usage", "--path <file>", 2);
            PimActions.Attach(id, path);
            Console.WriteLine("{\"ok\":true,\"attachments\":" + PimActions.AttachmentsJson(id) + "}");
            return 0;
        }
        if (sub == "get") {
            Console.WriteLine("{\"ok\":true,\"actions\":" + PimActions.Json(id) + "}");
            return 0;
        }
        if (sub == "clear") {
            PimActions.Clear(id);
            PimStore.Refresh();
            Console.WriteLine("{\"ok\":true}");
            return 0;
        }
        if (sub == "set") {
            var when = Arg(a, "--when", "start");
            // --when defaults to "start" and must be one of PimActions.Whens, otherwise the
            // request exits with 2.
            if (Array.IndexOf(PimActions.Whens, when) < 0) return Fail("bad_when", "--when alarm|start|end", 2);
            var text = Arg(a, "--text", "");
            var textFile = Arg(a, "--textfile", "");
            // --textfile replaces --text when the file exists, with line breaks at its ends
            // trimmed.
            if (textFile != "" && File.Exists(textFile))
                text = File.ReadAllText(textFile, new UTF8Encoding(false)).Trim('\r', '\n');
            // The text is checked by Allowed before anything is stored, so a refused action
            // changes nothing.
            if (!PimActions.Allowed(text))
                return Fail("bad_action", "an action is say:<voice command>, join or open:<file or link>", 2);
            PimActions.Set(id, when, text);
            // A refresh follows the change so the derived files take in the new action.
            PimStore.Refresh();
            Console.WriteLine("{\"ok\":true,\"actions\":" + PimActions.Json(id) + "}");
            return 0;
        }
        return Fail("usage", "action get|set|clear|list", 2);
    }

    // ---- backup and restore ----

    static int BackupVerb(string verb, string[] a) {
        // Both backup and restore need --file; without it they fail with exit 2.
        var file = Arg(a, "--file", "");
        if (file == "") return Fail("usage", "--file <zip file>", 2);
        if (verb == "backup") {
            try {
                var made = PimBackup.Make(file);
                // The file path is spliced into InfoJson's answer by replacing its opening
                // `{"ok":true,`. If the answer does not start with that exact text, it is printed
                // unchanged.
                Console.WriteLine(PimBackup.InfoJson(made).Replace("{\"ok\":true,", "{\"ok\":true,\"file\":" + J(file) + ","));
                return 0;
            } catch (Exception ex) {
                return Fail("backup_failed", ex.Message, 1);
            }
        }
        // The remaining paths restore, so the zip must already exist.
        if (!File.Exists(file)) return Fail("no_file", "no such file", 1);
        // --info 1 only reads the backup and reports it, with exit 1 when it is not valid.
        if (Arg(a, "--info", "0") == "1") {
            var info = PimBackup.Read(file);
            Console.WriteLine(PimBackup.InfoJson(info));
            return info.Valid ? 0 : 1;
        }
        // The mode defaults to merge; "replace" is passed on as true.
        var mode = Arg(a, "--mode", "merge");
        if (mode != "merge" && mode != "replace") return Fail("bad_mode", "--mode merge|replace", 2);
        int added, newCalendars;
        string trash, problem;
        try {
            // Restore returns an empty string on success, or a problem description; the counts and
            // the trash value come back through out parameters.
            problem = PimBackup.Restore(file, mode == "replace", out added, out newCalendars, out trash);
        } catch (Exception ex) {
            return Fail("restore_failed", ex.Message, 1);
        }
        if (problem != "") return Fail("not_a_backup", problem, 1);
        Console.WriteLine("{\"ok\":true,\"mode\":" + J(mode) + ",\"added\":" + added +
            ",\"newCalendars\":" + newCalendars + ",\"trash\":" + J(trash) + "}");
        return 0;
    }

    // ---- calendars ----

    static int CalVerb(string sub, string[] a) {
        // Export and import are handled by CalIo before any --id lookup, because import picks its
        // target with --cal.
        if (sub == "export" || sub == "import") return CalIo(sub, a);
        var id = Arg(a, "--id", "");
        if (sub == "birthdays") return BirthdaysVerb(a);
        if (sub == "holidays") {
            // With --country, that country's holidays for --year are listed. The code is
            // uppercased first, and each entry is "yyyyMMdd name".
            if (Arg(a, "--country", "") != "") {
                // A missing or non-numeric --year falls back to the year of the run's clock, so
                // --now also moves the holiday year.
                int year; if (!int.TryParse(Arg(a, "--year", ""), out year)) year = PimStore.Clock().Year;
                var days = new StringBuilder("{\"ok\":true,\"days\":[");
                int c = 0;
                foreach (var d in PimHoliday.For(Arg(a, "--country", "").ToUpperInvariant(), year)) {
                    days.Append(c++ > 0 ? "," : "").Append(J(d.Key.ToString("yyyyMMdd") + " " + d.Value));
                }
                Console.WriteLine(days.Append("]}").ToString()); return 0;
            }
            // Without --country the answer lists the known countries as code and name pairs.
            var cs = new StringBuilder("{\"ok\":true,\"countries\":[");
            for (int i = 0; i < PimHoliday.Countries.Length; i++)
                cs.Append(i > 0 ? "," : "").Append("{\"code\":").Append(J(PimHoliday.Countries[i][0]))
                  .Append(",\"name\":").Append(J(PimHoliday.Countries[i][1])).Append("}");
            Console.WriteLine(cs.Append("]}").ToString()); return 0;
        }

        if (sub == "list") {
            var sb = new StringBuilder("{\"ok\":true,\"calendars\":[");
            int n = 0;
            foreach (var c in PimStore.Calendars()) sb.Append(n++ > 0 ? "," : "").Append(CalJson(c));
            Console.WriteLine(sb.Append("]}").ToString());
            return 0;
        }
        if (sub == "add") {
            // The name is trimmed and required. --kind defaults to tasks and must be tasks, events
            // or both.
            var name = Arg(a, "--name", "").Trim();
            var kind = Arg(a, "--kind", "tasks");
            var url  = Arg(a, "--url", "");
            if (name == "") return Fail("empty", "a name is needed", 1);
            if (kind != "tasks" && kind != "events" && kind != "both") return Fail("bad_kind", "kind is tasks, events or both", 2);
            // Any --url makes the calendar a feed, and a feed is always stored with kind "events".
            var src = url != "" ? "feed" : "local";
            if (src == "feed") kind = "events";   // a feed holds events only
            var c = PimStore.AddCalendar(name, kind, Arg(a, "--color", ""), src, url);
            // A holiday address gets a refresh value of 1440 and is saved a second time.
            if (PimHoliday.IsUrl(url)) { c.Refresh = 1440; PimStore.SaveCalendar(c); }
            PimStore.Refresh();
            Console.WriteLine("{\"ok\":true,\"calendar\":" + CalJson(c) + "}");
            return 0;
        }
        // Every remaining sub-request acts on an existing calendar named by --id, and an unknown
        // id exits with 1.
        var cal = PimStore.Calendar(id);
        if (cal == null) return Fail("no_calendar", "no calendar with that id", 1);
        switch (sub) {
            case "set": {
                string v;
                // Each setting changes only when its flag has a non-empty value. For --visible,
                // any value except "0" means visible, and --order is used only when it is an
                // integer.
                if ((v = Arg(a, "--name", ""))    != "") cal.Name  = v;
                if ((v = Arg(a, "--color", ""))   != "") cal.Color = v;
                if ((v = Arg(a, "--visible", "")) != "") cal.Visible = v != "0";
                if ((v = Arg(a, "--order", ""))   != "" && int.TryParse(v, out var o)) cal.Order = o;
                // Empty allowed: it means no alarm for this calendar.
                if (Array.IndexOf(a, "--alarm") >= 0) cal.Alarm = Arg(a, "--alarm", "");
                // The "-" default tells a missing flag apart from a given one. A value other than
                // gentle, loud or silent clears the sound, so --sound beep stores "".
                if ((v = Arg(a, "--sound", "-")) != "-") cal.Sound = (v == "gentle" || v == "loud" || v == "silent") ? v : "";
                // Repeat counts are clamped to 0..60, so --again 99 stores 60. The refresh value
                // is raised to at least 5.
                if ((v = Arg(a, "--again", "")) != "" && int.TryParse(v, out var ag)) cal.Again = Math.Max(0, Math.Min(ag, 60));
                if ((v = Arg(a, "--refresh", "")) != "" && int.TryParse(v, out var rf)) cal.Refresh = Math.Max(5, rf);
                // The calendar is saved and the store is refreshed before the new settings are
                // reported.
                PimStore.SaveCalendar(cal);
                PimStore.Refresh();
                Console.WriteLine("{\"ok\":true,\"calendar\":" + CalJson(cal) + "}");
                return 0;
            }
            case "remove":
                // The three built-in ids cannot be removed; the request exits with 1.
                if (cal.Id == "reminders" || cal.Id == "tasks" || cal.Id == "calendar")
                    return Fail("builtin", "the built-in lists stay", 1);
                PimStore.RemoveCalendar(cal);
                PimStore.Refresh();
                Console.WriteLine("{\"ok\":true}");
                return 0;
        }
        return Fail("usage", "unknown cal request " + sub, 2);
    }

    // ---- tasks ----

    static Reminder FromReading(PhraseReading r, string[] a, string text, DateTime now, List<string> notes) {
        // Builds an unsaved item from a reading, which is null when only --title was given, and
        // from the flags. Problems that do not stop the build are added to notes for the caller to
        // report.
        var rem = new Reminder();
        rem.Origin   = Arg(a, "--origin", "you");
        // --title wins, then the reading's title, then the raw text. The result may still be
        // empty, and callers check for that.
        rem.Title    = Arg(a, "--title", "") != "" ? Arg(a, "--title", "") : (r != null ? r.Title : text);
        rem.Notes    = Arg(a, "--notes", "");
        // A task always has a list. The reading can ask for one; otherwise the
        // main one does.
        string wantedList = Arg(a, "--list", r != null ? r.List : "");
        // An unknown or empty list name falls back to the list with id or name "tasks". The next
        // line records a note only when a name was actually asked for.
        var l = TaskList(wantedList) ?? TaskList("tasks");
        if (wantedList != "" && TaskList(wantedList) == null) notes.Add("no list called " + wantedList);
        rem.Calendar = l.Id;
        // Due date or time, either as words or as stamps.
        string dueText = Arg(a, "--due", "");
        DateTime d;
        // A --due stamp wins over the reading. An eight-character yyyyMMdd value makes the due
        // date-only; longer stamps carry a time.
        if (dueText != "" && DateTime.TryParseExact(dueText, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm", "yyyyMMdd" }, Inv, DateTimeStyles.None, out d)) {
            rem.HasDue = true; rem.Due = d; rem.DueDateOnly = dueText.Length == 8;
        } else if (r != null && r.HasStart) {
            rem.HasDue = true; rem.Due = r.Start; rem.DueDateOnly = !r.HasTime;
        }
        // Dtstart always mirrors the due, and stays at the default DateTime when there is none.
        rem.Dtstart = rem.Due;
        // A numeric --priority wins, then the reading's priority, then 0.
        int prio; rem.Priority = int.TryParse(Arg(a, "--priority", ""), out prio) ? prio
                                : (r != null ? r.Priority : 0);
        var tagsText = Arg(a, "--tags", "");
        // Flag tags come first, then the reading's tags, comma-joined: --tags work with a reading
        // tag home gives "work,home".
        if (r != null && r.Tags.Count > 0) tagsText = (tagsText == "" ? "" : tagsText + ",") + string.Join(",", r.Tags.ToArray());
        rem.Categories = tagsText;
        rem.Rrule      = r != null ? r.Rrule : "";
        // A repeat needs a due date to count from, so it is dropped with a note when there is
        // none.
        if (rem.Rrule != "" && !rem.HasDue) { rem.Rrule = ""; notes.Add("a repeat needs a day"); }
        rem.Estimate   = r != null ? r.EstimateMinutes : 0;
        // Reminders ring by default; other lists stay silent unless asked.
        rem.HasAlarm   = Arg(a, "--alarm", l.Id == "reminders" ? "1" : "0") == "1";
        // Sub-tasks: --parent names a task that exists.
        string parent = Arg(a, "--parent", "");
        // A parent is set only when Find knows it, and the stored value is the found item's uid;
        // otherwise a note is added and no parent is set.
        if (parent != "") {
            var p0 = PimStore.Find(parent);
            if (p0 != null) rem.Parent = p0.Uid;
            else notes.Add("no parent with that id");
        }
        return rem;
    }

    static string NotesJson(List<string> n) {
        var sb = new StringBuilder("[");
        for (int i = 0; i < n.Count; i++) sb.Append(i > 0 ? "," : "").Append(J(n[i]));
        return sb.Append("]").ToString();
    }

    static int TaskVerb(string sub, string[] a, DateTime now) {
        var id = Arg(a, "--id", "");
        if (sub == "add") {
            var text = TextArg(a);
            // Either words or a --title is enough to add a task.
            if (text.Trim() == "" && Arg(a, "--title", "") == "") return Fail("empty", "nothing to add", 1);
            var opts = Opts(a);
            if (opts.KindHint == "") opts.KindHint = "task";
            // Without words the reading is null, and FromReading builds the task from flags alone.
            var r = text.Trim() == "" ? null : PimPhrase.Parse(text, now, opts);
            var notes = new List<string>();
            // Parser notes come first, then the ones FromReading adds.
            if (r != null) notes.AddRange(r.Notes);
            var made = FromReading(r, a, text.Trim(), now, notes);
            // The title is checked only after FromReading, because it may come from the reading or
            // the flags.
            if (made.Title.Trim() == "") return Fail("empty", "a task needs words", 1);
            // The item returned by Add is the one reported, so the answer carries its stored uid.
            made = PimStore.Add(made);
            Console.WriteLine("{\"ok\":true,\"id\":" + J(made.Uid) + ",\"item\":" + TaskJson(made) +
                ",\"notes\":" + NotesJson(notes) + "}");
            return 0;
        }
        if (sub == "list") {
            var listName = Arg(a, "--list", "");
            var smart    = Arg(a, "--smart", "");
            var tagWord  = Arg(a, "--tag", "").ToLowerInvariant();
            bool all     = Arg(a, "--all", "0") == "1";
            // A --list that names no task list fails with exit 1 rather than listing everything.
            PimCalendar only = listName != "" ? TaskList(listName) : null;
            if (listName != "" && only == null) return Fail("no_list", "no list called " + listName, 1);
            var sb = new StringBuilder("{\"ok\":true,\"items\":[");
            int n = 0;
            foreach (var r in PimStore.All()) {
                if (only != null && r.Calendar != only.Id) continue;
                // --smart decides on its own and ignores --all. Without it, closed items appear
                // only with --all 1.
                if (smart != "" ? !Smart(r, smart, now) : (!all && !r.Open)) continue;
                // Tags match whole comma entries, ignoring case. Wrapping both sides in commas
                // keeps --tag home from matching "homework", while "Work,Home" does match.
                if (tagWord != "" && ("," + r.Categories.ToLowerInvariant() + ",").IndexOf("," + tagWord + ",", StringComparison.Ordinal) < 0) continue;
                sb.Append(n++ > 0 ? "," : "").Append(TaskJson(r));
            }
            Console.WriteLine(sb.Append("]}").ToString());
            return 0;
        }
        var task = id == "" ? null : PimStore.Find(id);
        if (task == null) return Fail("no_item", "no task with that id", 1);
        switch (sub) {
            case "get":
                Console.WriteLine("{\"ok\":true,\"item\":" + TaskJson(task) + "}");
                return 0;
            case "done": {
                // Done returns the next occurrence, or DateTime.MinValue when the task does not
                // repeat; the answer prints the next due with second precision.
                var next = PimStore.Done(task);
                Console.WriteLine("{\"ok\":true,\"next\":" +
                    J(next == DateTime.MinValue ? "" : StampS(next, task.DueDateOnly)) + "}");
                return 0;
            }
            case "undone":
                PimStore.Undone(task);
                Console.WriteLine("{\"ok\":true}");
                return 0;
            case "delete":
                // Sub-tasks go with the task unless --children keep is given.
                PimStore.Delete(task, Arg(a, "--children", "delete") != "keep");
                Console.WriteLine("{\"ok\":true}");
                return 0;
            case "set":
            case "move": {
                // Only the keys put in this dictionary are changed by Update; flags that are
                // absent leave their fields alone.
                var changes = new Dictionary<string, string>();
                string v;
                if ((v = Arg(a, "--title", ""))      != "") changes["title"] = v;
                var titleFile = Arg(a, "--titlefile", "");
                if (titleFile != "" && File.Exists(titleFile))
                    changes["title"] = File.ReadAllText(titleFile, new UTF8Encoding(false)).Trim('\r', '\n');
                // A long note is passed through a file so line breaks and
                // quotes survive the trip.
                var notesFile = Arg(a, "--notesfile", "");
                // An existing notes file wins. Otherwise --notes counts whenever it appears, so an
                // empty value clears the notes.
                if (notesFile != "" && File.Exists(notesFile))
                    changes["notes"] = File.ReadAllText(notesFile, new UTF8Encoding(false)).Trim('\r', '\n');
                else if (a.Length > 0 && Array.IndexOf(a, "--notes") >= 0)
                    changes["notes"] = Arg(a, "--notes", "");
                // --nodue clears the due, but a later --due or --when below overwrites that key.
                if (Array.IndexOf(a, "--nodue") >= 0) changes["due"] = "";
                // An eight-character due also sets dateonly; a timed stamp adds no dateonly key.
                if ((v = Arg(a, "--due", "")) != "") { changes["due"] = v; if (v.Length == 8) changes["dateonly"] = "1"; }
                // A --when phrase sets the due in StampS form and always sets the repeat, even to
                // "" when the phrase names none. A later --rrule flag still overwrites that.
                if ((v = Arg(a, "--when", "")) != "") {
                    var o = Opts(a); o.KindHint = "task";
                    var rr = PimPhrase.Parse(v, now, o);
                    if (!rr.HasStart) return Fail("no_when", "did not understand when", 1);
                    changes["due"]     = StampS(rr.Start, !rr.HasTime);
                    if (!rr.HasTime) changes["dateonly"] = "1";
                    changes["rrule"]   = rr.Rrule;
                }
                if (Array.IndexOf(a, "--rrule") >= 0) changes["rrule"] = Arg(a, "--rrule", "");
                if ((v = Arg(a, "--priority", ""))  != "") changes["priority"] = v;
                if ((v = Arg(a, "--pct", ""))       != "") changes["pct"]  = v;
                if (Array.IndexOf(a, "--tags") >= 0)     changes["tags"] = Arg(a, "--tags", "");
                if (Array.IndexOf(a, "--estimate") >= 0) changes["estimate"] = Arg(a, "--estimate", "0");
                if (Array.IndexOf(a, "--alarm") >= 0)    changes["alarm"] = Arg(a, "--alarm", "0");
                // "" or "none" detaches the task. Any other value must name an existing item other
                // than the task itself.
                if (Array.IndexOf(a, "--parent") >= 0) {
                    v = Arg(a, "--parent", "");
                    if (v == "" || v == "none") changes["parent"] = "";
                    else { var par = PimStore.Find(v); if (par == null || par.Uid == task.Uid) return Fail("no_parent", "no such parent", 1); changes["parent"] = par.Uid; }
                }
                // The target must be a calendar that holds tasks, found by id or name.
                if ((v = Arg(a, "--list", "")) != "") {
                    var l2 = TaskList(v); if (l2 == null) return Fail("no_list", "no list called " + v, 1);
                    changes["list"] = l2.Id;
                }
                PimStore.Update(task, changes);
                // The task is looked up again so the answer shows its state after the update,
                // falling back to the old object if it is no longer found.
                var updated = PimStore.Find(task.Uid);
                Console.WriteLine("{\"ok\":true,\"item\":" + TaskJson(updated ?? task) + "}");
                return 0;
            }
        }
        return Fail("usage", "unknown task request " + sub, 2);
    }

    // ---- events ----

    static string OccJson(PimOcc o) {
        // The meeting link is read from the event's source component, and is empty when there is
        // none.
        var meetLink = o.Source != null ? PimMeet.Find(o.Source) : "";
        return "{\"cal\":" + J(o.Cal) + ",\"id\":" + J(o.Uid) + ",\"rid\":" + J(o.Rid) +
            ",\"title\":" + J(o.Title) + ",\"start\":" + J(StampS(o.Start, o.AllDay)) +
            ",\"end\":" + J(StampS(o.End, o.AllDay)) + ",\"allDay\":" + (o.AllDay ? 1 : 0) +
            ",\"loc\":" + J(o.Location) + ",\"link\":" + J(meetLink) + ",\"status\":" + J(o.Status) + "}";
    }

    /// The shared core behind 'event add' and 'quick'.
    static int AddEventFrom(PhraseReading r, string[] a, string text, DateTime now, string kindWord) {
        // Without a start nothing is created; the parsed title is returned so the caller can ask
        // for a time.
        if (!r.HasStart) {
            Console.WriteLine("{\"ok\":false,\"error\":\"no_when\",\"message\":\"say when\",\"title\":" + J(r.Title) + "}");
            return 1;
        }
        var ne = new PimEvents.NewEvent();
        // --title wins over the reading's title, and an empty result is refused with exit 1.
        ne.Title = Arg(a, "--title", "") != "" ? Arg(a, "--title", "") : r.Title;
        if (ne.Title == "") return Fail("empty", "an event needs words", 1);
        // The target defaults to the calendar with id "calendar". It is not checked here, and an
        // unknown one only loses the default alarm below.
        ne.Cal      = Arg(a, "--cal", "calendar");
        ne.Start    = r.Start;
        // A reading with no time is stored as all-day, running from that date to the next day. A
        // timed event runs for the parsed duration or one hour: 14:30 with no duration ends at
        // 15:30, and with 90 minutes at 16:00.
        ne.AllDay   = r.AllDay || !r.HasTime;
        if (ne.AllDay) { ne.Start = r.Start.Date; ne.End = ne.Start.AddDays(1); }
        else           { ne.End = r.HasDuration ? r.Start + r.Duration : r.Start.AddHours(1); }
        ne.Rrule    = r.Rrule;
        // Tags from the reading are replaced whenever --tags appears, even with an empty value.
        ne.Categories = string.Join(",", r.Tags.ToArray());
        if (Array.IndexOf(a, "--tags") >= 0) ne.Categories = Arg(a, "--tags", "");
        ne.Color      = Arg(a, "--color", "");
        ne.Attendees  = Arg(a, "--attendees", "");
        ne.Me         = Arg(a, "--me", "");
        ne.MeName     = Arg(a, "--mename", "");
        // With --tz the times are wall times in that zone.
        var zoneName  = Arg(a, "--tz", "");
        // --tz applies only to timed events. Start and end are taken as wall times in that zone
        // and turned into master times through a zoned PimWhen, and an unknown zone exits with 2.
        if (zoneName != "" && !ne.AllDay) {
            var zone = PimTime.Zone(zoneName);
            if (zone == null) return Fail("bad_tz", "no time zone called " + zoneName, 2);
            var local = new PimWhen();
            local.Kind = TKind.Zoned; local.Tz = zone; local.TzId = zoneName;
            ne.Start = PimEvents.LocalToMaster(ne.Start, local);
            ne.End   = PimEvents.LocalToMaster(ne.End, local);
        }
        var target   = PimStore.Calendar(ne.Cal);
        // --alarm wins, otherwise the target calendar's default alarm is used.
        ne.Alarms    = Arg(a, "--alarm", target != null ? target.Alarm : "");
        ne.Loc   = Arg(a, "--loc", "");
        var noteFile = Arg(a, "--notesfile", "");
        if (noteFile != "" && File.Exists(noteFile)) ne.Notes = File.ReadAllText(noteFile, new UTF8Encoding(false)).Trim('\r', '\n');
        else ne.Notes = Arg(a, "--notes", "");
        ne.Url    = Arg(a, "--url", "");
        ne.Tz     = Arg(a, "--tz", "");
        ne.Origin = Arg(a, "--origin", "you");
        // The uid comes back from Add. A --task that Find does not know is skipped without a note.
        var uid = PimEvents.Add(ne);
        var tid = Arg(a, "--task", "");
        if (tid != "" && PimStore.Find(tid) != null) PimLinks.Set(uid, PimStore.Find(tid).Uid);
        // Start and end are reported after any zone conversion; the notes come from the reading.
        Console.WriteLine("{\"ok\":true,\"kind\":" + J(kindWord) + ",\"id\":" + J(uid) +
            ",\"title\":" + J(ne.Title) + ",\"start\":" + J(StampS(ne.Start, ne.AllDay)) +
            ",\"end\":" + J(StampS(ne.End, ne.AllDay)) + ",\"allDay\":" + (ne.AllDay ? 1 : 0) +
            ",\"rrule\":" + J(ne.Rrule) + ",\"notes\":" + NotesJson(r.Notes) + "}");
        return 0;
    }

    /// Adds a reminder, an event or a task by reading the words the way the
    /// box does. The answer says what it made, so the agent need not guess
    /// whether 'tomorrow' meant a nine o'clock alarm, an all-day event or a
    /// task that did not appear at all.
    static int QuickVerb(string[] a, DateTime now) {
        // The words alone decide the kind, because no kind hint is added unless --kind gives one.
        var text = TextArg(a);
        if (text.Trim() == "") return Fail("empty", "nothing to add", 1);
        var opts = Opts(a);               // --kind still forces, and --dayfirst is obeyed
        var r = PimPhrase.Parse(text, now, opts);
        // Events go through the same path as "event add", with the same flags.
        if (r.Kind == "event") return AddEventFrom(r, a, text, now, "event");
        var notes = new List<string>(r.Notes);

        // A reminder always goes to the reminders calendar with its alarm on. From the flags only
        // --origin is used; the title, due, repeat, priority and tags all come from the reading.
        if (r.Kind == "reminder") {
            if (!r.HasStart) {
                Console.WriteLine("{\"ok\":false,\"error\":\"no_when\",\"message\":\"say when\",\"title\":" + J(r.Title) + "}");
                return 1;
            }
            var rem = new Reminder();
            // If the parser used every word as date words, the whole trimmed text becomes the
            // title.
            rem.Title = r.Title == "" ? text.Trim() : r.Title;
            rem.Calendar = "reminders"; rem.HasDue = true; rem.Due = r.Start; rem.Dtstart = r.Start;
            rem.DueDateOnly = r.AllDay && !r.HasTime; rem.Rrule = r.Rrule;
            rem.Origin = Arg(a, "--origin", "you"); rem.Priority = r.Priority;
            rem.Categories = string.Join(",", r.Tags.ToArray());
            rem.HasAlarm = true;
            rem = PimStore.Add(rem);
            Console.WriteLine("{\"ok\":true,\"kind\":\"reminder\",\"id\":" + J(rem.Uid) + ",\"title\":" + J(rem.Title) +
                ",\"due\":" + J(StampS(rem.Due, rem.DueDateOnly)) + ",\"notes\":" + NotesJson(notes) + "}");
            return 0;
        }

        // Any other kind becomes a task through FromReading, so --list, --due, --parent and the
        // other task flags apply.
        var made = FromReading(r, a, text.Trim(), now, notes);
        if (made.Title.Trim() == "") return Fail("empty", "a task needs words", 1);
        made = PimStore.Add(made);
        Console.WriteLine("{\"ok\":true,\"kind\":\"task\",\"id\":" + J(made.Uid) + ",\"title\":" + J(made.Title) +
            ",\"due\":" + J(made.HasDue ? StampS(made.Due, made.DueDateOnly) : "") +
            ",\"item\":" + TaskJson(made) + ",\"notes\":" + NotesJson(notes) + "}");
        return 0;
    }

    static DateTime? StampArg(string[] a, string key, DateTime dflt) {
        // A missing flag gives the default. A value that fails to parse gives null, so the caller
        // can report which flag was bad. Date, minute and second precision are all accepted.
        var t = Arg(a, key, "");
        if (t == "") return dflt;
        DateTime d;
        if (!DateTime.TryParseExact(t, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm", "yyyyMMdd" },
                Inv, DateTimeStyles.None, out d)) return null;
        return d;
    }

    static string MinutesJson(List<int> l) {
        var sb = new StringBuilder("[");
        for (int i = 0; i < l.Count; i++) sb.Append(i > 0 ? "," : "").Append(l[i]);
        return sb.Append("]").ToString();
    }

    static int CalIo(string sub, string[] a) {
        // Export writes the calendar as text from PimEvents.Export, without a byte-order mark.
        if (sub == "export") {
            var c = PimStore.Calendar(Arg(a, "--id", ""));
            if (c == null) return Fail("no_calendar", "no calendar with that id", 1);
            var file = Arg(a, "--file", "");
            if (file == "") return Fail("usage", "--file <path>", 2);
            File.WriteAllText(file, PimEvents.Export(c), new UTF8Encoding(false));
            Console.WriteLine("{\"ok\":true,\"file\":" + J(file) + "}");
            return 0;
        }
        // Import targets --cal, which defaults to "calendar". The target must exist and must not
        // be a feed or read-only.
        var into = PimStore.Calendar(Arg(a, "--cal", "calendar"));
        var iFile = Arg(a, "--file", "");
        if (into == null || into.Source == "feed" || into.ReadOnly) return Fail("no_calendar", "no calendar that takes items", 1);
        if (iFile == "" || !File.Exists(iFile)) return Fail("no_file", "no such file", 1);
        // Import returns three counts in order: added, replaced and skipped. --replace 1 is passed
        // on as true.
        var counts = PimEvents.Import(File.ReadAllText(iFile, new UTF8Encoding(false)), into, Arg(a, "--replace", "0") == "1");
        Console.WriteLine("{\"ok\":true,\"added\":" + counts[0] + ",\"replaced\":" + counts[1] + ",\"skipped\":" + counts[2] + "}");
        return 0;
    }

    static string TaskPart(string eventUid) {
        // Returns either "" or a fragment that starts with a comma, so it can be appended straight
        // into an open object.
        var puid = PimLinks.TaskOf(eventUid);
        return puid == "" ? "" : ",\"task\":" + J(puid) + ",\"taskDone\":" + (PimLinks.TaskDone(puid) ? 1 : 0);
    }

    static string OccJson2(PimOcc o) {
        var meetLink = o.Source != null ? PimMeet.Find(o.Source) : "";
        // The alarm flag is 1 when the source has at least one alarm offset.
        bool hasAlarm = o.Source != null && PimEvents.AlarmMinutes(o.Source).Count > 0;
        // Whether the item takes time in anyone's way.
        bool busy = (o.Source == null || o.Source.Text("TRANSP").ToUpperInvariant() != "TRANSPARENT")
                    && (o.Status ?? "").ToUpperInvariant() != "CANCELLED";
        return "{\"cal\":" + J(o.Cal) + ",\"id\":" + J(o.Uid) + ",\"rid\":" + J(o.Rid) +
            ",\"title\":" + J(o.Title) + ",\"start\":" + J(StampS(o.Start, o.AllDay)) +
            ",\"end\":" + J(StampS(o.End, o.AllDay)) + ",\"allDay\":" + (o.AllDay ? 1 : 0) +
            ",\"loc\":" + J(o.Location) + ",\"link\":" + J(meetLink) + ",\"status\":" + J(o.Status) +
            ",\"alarm\":" + (hasAlarm ? 1 : 0) + ",\"repeats\":" + (o.Rid != "" ? 1 : 0) +
            ",\"changed\":" + (o.Changed ? 1 : 0) +
            ",\"busy\":" + (busy ? 1 : 0) + TaskPart(o.Uid) +
            (o.Source != null && PimEvents.CleanColor(o.Source.Text("COLOR")) != "" ? ",\"color\":" + J(PimEvents.CleanColor(o.Source.Text("COLOR"))) : "") +
            (o.AllDay || o.Source == null ? "" : PimZones.OwnPart(PimTime.Parse(o.Source.Get("DTSTART")), o.Start, o.End)) + "}";
    }

    static int AddEventFromReading(PhraseReading r, string[] a) =>
        AddEventFrom(r, a, "", PimStore.Clock(), "event");

    static int EventVerb(string sub, string[] a, DateTime now) {
        var id  = Arg(a, "--id", "");
        var rid = Arg(a, "--rid", "");
        var scope = Arg(a, "--scope", "all");
        // The scope is checked for every sub-request, so even "list" with --scope bogus fails with
        // exit 2.
        if (scope != "all" && scope != "this" && scope != "following")
            return Fail("bad_scope", "--scope this|following|all", 2);

        switch (sub) {
            case "add": {
                var text = TextArg(a);
                if (text.Trim() == "") return Fail("empty", "nothing to add", 1);
                var opts = Opts(a);
                if (opts.KindHint == "") opts.KindHint = "event";
                var r = PimPhrase.Parse(text, now, opts);
                // --literal throws the parse away: the whole trimmed text becomes the title with
                // no start, so --start is then needed or the request ends with no_when.
                if (Arg(a, "--literal", "0") == "1") { r = new PhraseReading(); r.Title = text.Trim(); r.Kind = "event"; }
                // Explicit stamps override the parsed words.
                var startText = Arg(a, "--start", "");
                // --start overrides any parsed start. An eight-character stamp is all-day, and a
                // longer one carries a time.
                if (startText != "") {
                    DateTime s;
                    if (!DateTime.TryParseExact(startText, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm", "yyyyMMdd" },
                            Inv, DateTimeStyles.None, out s))
                        return Fail("bad_start", "--start <yyyyMMddTHHmm>", 2);
                    r.HasStart = true; r.Start = s;
                    r.HasTime  = startText.Length > 8;
                    r.AllDay   = startText.Length == 8;
                    var endText = Arg(a, "--end", "");
                    // --end is read only together with --start and sets the duration. A start at
                    // 10:00 and end at 11:30 gives 90 minutes; an end that is not after the start
                    // is ignored, leaving the one-hour default.
                    if (endText != "") {
                        DateTime e;
                        if (DateTime.TryParseExact(endText, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm", "yyyyMMdd" },
                                Inv, DateTimeStyles.None, out e)) { r.Duration = e - s;
                            r.HasDuration = r.Duration > TimeSpan.Zero; }
                    }
                }
                // --allday 1 comes after the stamps, so it wins over a timed --start.
                if (Arg(a, "--allday", "") == "1") { r.AllDay = true; r.HasTime = false; }
                var rule = Arg(a, "--rrule", "");
                if (rule != "") r.Rrule = rule;
                return AddEventFrom(r, a, text, now, "event");
            }
            case "list": {
                // The window defaults to today at midnight through seven days later. An explicit
                // --from moves the default end with it.
                var from = StampArg(a, "--from", now.Date);
                if (from == null) return Fail("bad_from", "--from <yyyyMMdd>", 2);
                var to   = StampArg(a, "--to",   from.Value.AddDays(7));
                if (to == null)   return Fail("bad_to",   "--to <yyyyMMdd>", 2);
                var sb = new StringBuilder("{\"ok\":true,\"events\":[");
                int n = 0;
                // The third argument is true unless --hidden 1 is given.
                foreach (var o in PimEvents.Range(from.Value, to.Value,
                        Arg(a, "--hidden", "0") != "1", Arg(a, "--cal", "")))
                    sb.Append(n++ > 0 ? "," : "").Append(OccJson2(o));
                sb.Append("]");
                // With --tasks 1 the answer also lists open, dated tasks whose due falls in [from,
                // to). Tasks on calendars marked not visible are left out, and calendars not in
                // the list are not treated as hidden.
                if (Arg(a, "--tasks", "0") == "1") {
                    // Undated and done work is not in the agenda.
                    sb.Append(",\"tasks\":[");
                    n = 0;
                    var hidden = new Dictionary<string, bool>();
                    // Despite its name, the dictionary holds each calendar's Visible flag, and a
                    // false value skips that calendar's tasks.
                    foreach (var c in PimStore.Calendars()) hidden[c.Id] = c.Visible;
                    foreach (var r in PimStore.All()) {
                        bool v; if (hidden.TryGetValue(r.Calendar, out v) && !v) continue;
                        if (!r.Open || !r.HasDue || r.Due < from.Value || r.Due >= to.Value) continue;
                        sb.Append(n++ > 0 ? "," : "").Append(TaskJson(r));
                    }
                    sb.Append("]");
                }
                Console.WriteLine(sb.Append("}").ToString());
                return 0;
            }
            case "search": {
                // The search window defaults to one year back through one year ahead.
                var from = StampArg(a, "--from", now.Date.AddYears(-1));
                var to   = StampArg(a, "--to",   now.Date.AddYears(1));
                if (from == null || to == null) return Fail("bad_date", "--from / --to <yyyyMMdd>", 2);
                // The limit defaults to 100 and is clamped to 1..500 when passed on.
                int limit; if (!int.TryParse(Arg(a, "--limit", "100"), out limit)) limit = 100;
                // The query comes from --q, then the text flags, and an existing --qfile overrides
                // both.
                var text = Arg(a, "--q", "");
                if (text == "") text = TextArg(a);
                var qfile = Arg(a, "--qfile", "");
                if (qfile != "" && File.Exists(qfile)) text = File.ReadAllText(qfile, new UTF8Encoding(false)).Trim('\r', '\n');
                var sb = new StringBuilder("{\"ok\":true,\"events\":[");
                int n = 0;
                foreach (var o in PimEvents.Search(text, from.Value, to.Value, Math.Max(1, Math.Min(limit, 500))))
                    sb.Append(n++ > 0 ? "," : "").Append(OccJson2(o));
                Console.WriteLine(sb.Append("]}").ToString());
                return 0;
            }
            case "link":
                return LinkVerb(a);
            case "peek":
                return PeekVerb(a);
            case "itip":
                return ItipVerb(a);
        }

        // Everything below acts on one event.
        PimCalendar cal;
        // Find gives the path of the event's file, or null when the id is unknown.
        var path = id == "" ? null : PimEvents.Find(id, out cal);
        if (path == null) return Fail("no_item", "no event with that id", 1);

        // partstat reads and writes the file itself, so it runs before the document is parsed
        // here.
        if (sub == "partstat") return PartstatVerb(path, a);

        var doc = Ics.Parse(File.ReadAllText(path, new UTF8Encoding(false)));
        // The calendar id is the name of the folder that holds the event file.
        string calId = Path.GetFileName(Path.GetDirectoryName(path));

        switch (sub) {
            case "get": {
                IcsComp master = null;
                // The master is the first event without a RECURRENCE-ID; edited occurrences are
                // skipped.
                foreach (var c in PimCal.Events(doc))
                    if (c.Get("RECURRENCE-ID") == null) { master = c; break; }
                if (master == null) return Fail("no_item", "no such event", 1);
                var when = PimTime.Parse(master.Get("DTSTART"));
                var over = master;
                // A date-only start stays as it is; a timed start is converted to local time. The
                // end adds the DTEND minus DTSTART wall-clock gap, or nothing when there is no
                // DTEND.
                var at   = when.Kind == TKind.Date ? when.Wall : PimTime.ToTarget(when, TimeZoneInfo.Local);
                var end  = at + (PimTime.Parse(master.Get("DTEND")) != null ? PimTime.Parse(master.Get("DTEND")).Wall - when.Wall : TimeSpan.Zero);
                bool changed = false;
                // With --rid the series is expanded over a window from two days before to three
                // days after that occurrence. A matching occurrence supplies its own start, end,
                // changed flag and edited component. Without a match the master's values stay.
                if (rid != "") {
                    var anchor = PimEvents.ParseRid(rid);
                    foreach (var o in PimCal.Expand(PimCal.Events(doc), anchor.AddDays(-2), anchor.AddDays(3), TimeZoneInfo.Local))
                        if (o.Rid == rid) { at = o.Start; end = o.End; changed = o.Changed; if (o.Source != null) over = o.Source; break; }
                }
                // Summary, location and description are unescaped, while the URL is passed on as
                // stored.
                Console.WriteLine("{\"ok\":true,\"item\":{\"id\":" + J(master.Text("UID")) +
                    ",\"rid\":" + J(rid) + ",\"title\":" + J(Ics.Unescape(over.Text("SUMMARY"))) +
                    ",\"start\":" + J(StampS(at, when.AllDay)) + ",\"end\":" + J(StampS(end, when.AllDay)) +
                    ",\"allDay\":" + (when.AllDay ? 1 : 0) +
                    ",\"loc\":" + J(Ics.Unescape(over.Text("LOCATION"))) +
                    ",\"notes\":" + J(Ics.Unescape(over.Text("DESCRIPTION"))) +
                    ",\"url\":" + J(over.Text("URL")) + ",\"rrule\":" + J(master.Text("RRULE")) +
                    ",\"repeats\":" + (master.Get("RRULE") != null ? 1 : 0) +
                    ",\"changed\":" + (changed ? 1 : 0) + ",\"tags\":" + TagsJson(over.Text("CATEGORIES")) +
                    ",\"color\":" + J(PimEvents.CleanColor(over.Text("COLOR"))) +
                    ",\"cal\":" + J(calId) + ",\"link\":" + J(PimMeet.Find(over)) +
                    ",\"alarms\":" + MinutesJson(PimEvents.AlarmMinutes(over)) +
                    ",\"organizer\":" + PimPeople.PersonJson(PimPeople.Organizer(master)) +
                    ",\"attendees\":" + PimPeople.AttendeesJson(master) +
                    ",\"sequence\":" + PimPeople.Sequence(master) +
                    ",\"actions\":" + PimActions.Json(master.Text("UID")) +
                    ",\"attachments\":" + PimActions.AttachmentsJson(master.Text("UID")) +
                    (when.AllDay ? "" : PimZones.OwnPart(when, at, end)) + "}}");
                return 0;
            }
            case "delete":
                PimEvents.Delete(path, rid, scope);
                Console.WriteLine("{\"ok\":true}");
                return 0;
            case "fired": {
                var moment = Arg(a, "--moment", "");
                if (moment == "") return Fail("usage", "--moment <yyyyMMddTHHmmss>", 2);
                // The fired moment is recorded against the file's first event uid plus --rid.
                PimEvents.MarkFired(FirstUid(doc), rid, moment);
                Console.WriteLine("{\"ok\":true}");
                return 0;
            }
            case "snooze": {
                DateTime to;
                int mins;
                // Minutes are clamped to 1..20160 (14 days). Otherwise --to must be a stamp with
                // minutes or seconds.
                if (int.TryParse(Arg(a, "--minutes", ""), out mins))
                    to = now.AddMinutes(Math.Max(1, Math.Min(mins, 14 * 24 * 60)));
                else {
                    var toText = Arg(a, "--to", "");
                    if (!DateTime.TryParseExact(toText, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" },
                            Inv, DateTimeStyles.None, out to))
                        return Fail("usage", "--minutes <n> or --to <stamp>", 2);
                }
                var moment = Arg(a, "--moment", "");
                // An optional --moment marks that alarm as fired before the snooze is stored.
                if (moment != "") PimEvents.MarkFired(FirstUid(doc), rid, moment);
                PimEvents.Snooze(FirstUid(doc), rid, to);
                Console.WriteLine("{\"ok\":true,\"until\":" + J(to.ToString("yyyyMMdd'T'HHmmss", Inv)) + "}");
                return 0;
            }
            case "export": {
                var file = Arg(a, "--file", "");
                if (file == "") return Fail("usage", "--file <path>", 2);
                // The whole stored document is written, including any edited occurrences.
                File.WriteAllText(file, Ics.Write(doc), new UTF8Encoding(false));
                Console.WriteLine("{\"ok\":true,\"file\":" + J(file) + "}");
                return 0;
            }
            case "set": {
                var ch = new Dictionary<string, string>();
                // A key is collected whenever its flag appears, even with an empty value, so a
                // flag given as "" can clear a field.
                foreach (var key in new[] { "title", "start", "end", "allday", "loc", "url",
                                            "rrule", "tags", "cal", "alarm", "shift", "endshift",
                                            "attendees", "me", "mename", "color" })
                    if (Array.IndexOf(a, "--" + key) >= 0) ch[key] = Arg(a, "--" + key, "");
                var notesFile = Arg(a, "--notesfile", "");
                // An existing notes file wins over --notes, and an existing title file wins over
                // --title.
                if (notesFile != "" && File.Exists(notesFile))
                    ch["notes"] = File.ReadAllText(notesFile, new UTF8Encoding(false)).Trim('\r', '\n');
                else if (Array.IndexOf(a, "--notes") >= 0) ch["notes"] = Arg(a, "--notes", "");
                var titleFile = Arg(a, "--titlefile", "");
                if (titleFile != "" && File.Exists(titleFile))
                    ch["title"] = File.ReadAllText(titleFile, new UTF8Encoding(false)).Trim('\r', '\n');
                var whenText = Arg(a, "--when", "");
                // A --when phrase overwrites start and allday. It sets the end only when the
                // phrase has a duration, and the repeat only when the phrase names one.
                if (whenText != "") {
                    var o2 = Opts(a); o2.KindHint = "event";
                    var rr = PimPhrase.Parse(whenText, now, o2);
                    if (!rr.HasStart) return Fail("no_when", "did not understand when", 1);
                    ch["start"] = StampS(rr.Start, !rr.HasTime);
                    ch["allday"] = rr.HasTime ? "0" : "1";
                    if (rr.HasDuration) ch["end"] = StampS(rr.Start + rr.Duration, false);
                    if (rr.Rrule != "") ch["rrule"] = rr.Rrule;
                }
                // The scope and --rid are passed to Update, and whatever uid it returns is
                // reported as "new".
                var newUid = PimEvents.Update(path, rid, scope, ch);
                Console.WriteLine("{\"ok\":true,\"new\":" + J(newUid) + "}");
                return 0;
            }
        }
        return Fail("usage", "unknown event request " + sub, 2);
    }

    /// The uid of the first event in the document, or "".
    static string FirstUid(IcsComp doc) {
        // This is simply the first event PimCal.Events yields, whether or not it is an edited
        // occurrence.
        foreach (var c in PimCal.Events(doc)) return c.Text("UID");
        return "";
    }

    /// Ties an event to a task, or clears the tie.
    static int LinkVerb(string[] a) {
        var eid = Arg(a, "--id", "");
        if (eid == "") return Fail("usage", "--id <event id>", 2);
        PimCalendar cal;
        // The event must exist before the tie is made or cleared.
        if (PimEvents.Find(eid, out cal) == null) return Fail("no_item", "no event with that id", 1);
        // --unlink 1 clears the tie and ignores --task.
        if (Arg(a, "--unlink", "0") == "1") { PimLinks.Unlink(eid); Console.WriteLine("{\"ok\":true}"); return 0; }
        var tid = Arg(a, "--task", "");
        var task = tid == "" ? null : PimStore.Find(tid);
        // The task must exist, and its stored uid is what gets linked.
        if (task == null) return Fail("no_task", "no task with that id", 1);
        PimLinks.Set(eid, task.Uid);
        Console.WriteLine("{\"ok\":true,\"task\":" + J(task.Uid) + "}");
        return 0;
    }

    static IcsComp FirstEvent(IcsComp doc, out IcsComp vcal) {
        // vcal ends up as the VCALENDAR holding the returned event. When there is no event it
        // stays the first VCALENDAR seen, so the caller can still read METHOD.
        vcal = null;
        foreach (var cal in doc.Comps("VCALENDAR")) {
            if (vcal == null) vcal = cal;
            foreach (var e in cal.Comps("VEVENT")) {
                if (e.Get("RECURRENCE-ID") != null) continue;     // an edited occurrence, not the event
                vcal = cal; return e;
            }
        }
        return null;
    }

    /// Describes someone else's calendar file without taking it in.
    static int PeekVerb(string[] a) {
        var file = Arg(a, "--file", "");
        if (file == "" || !File.Exists(file)) return Fail("no_file", "no such file", 1);
        IcsComp doc;
        // Any parse failure is reported as a file that is not a calendar, with exit 1.
        try { doc = Ics.Parse(File.ReadAllText(file, new UTF8Encoding(false))); }
        catch (Exception) { return Fail("bad_file", "that is not a calendar file", 1); }
        IcsComp vcal;
        var ev = FirstEvent(doc, out vcal);
        if (ev == null) return Fail("no_event", "there is no event in that file", 1);
        var me = Arg(a, "--me", "").Trim().ToLowerInvariant();
        var startWhen = PimTime.Parse(ev.Get("DTSTART"));
        if (startWhen == null) return Fail("no_start", "the event has no start", 1);
        // A date-only start is kept as it is; a timed one is shown in local time.
        var at  = startWhen.Kind == TKind.Date ? startWhen.Wall : PimTime.ToTarget(startWhen, TimeZoneInfo.Local);
        var endWhen = ev.Get("DTEND") != null ? PimTime.Parse(ev.Get("DTEND")) : null;
        // Without DTEND an all-day event lasts one day and a timed one has zero length.
        var end = at + (endWhen != null ? endWhen.Wall - startWhen.Wall : (startWhen.AllDay ? TimeSpan.FromDays(1) : TimeSpan.Zero));
        var uid = ev.Text("UID");
        PimCalendar cal;
        // If an event with the same uid is already stored, its folder name and sequence are
        // reported, so the caller can compare versions.
        var held = uid == "" ? null : PimEvents.Find(uid, out cal);
        string heldCal = "", heldSeq = "0";
        if (held != null) {
            heldCal = Path.GetFileName(Path.GetDirectoryName(held));
            var heldDoc = Ics.Parse(File.ReadAllText(held, new UTF8Encoding(false)));
            IcsComp heldVcal;
            var heldEv = FirstEvent(heldDoc, out heldVcal);
            if (heldEv != null) heldSeq = PimPeople.Sequence(heldEv).ToString(Inv);
        }
        string mine = "";
        // "mine" is the participation status of the attendee whose address equals the lowercased
        // --me; if several match, the last one wins.
        foreach (var p in PimPeople.Attendees(ev)) if (me != "" && p.Email == me) mine = p.PartStat;
        var method = vcal != null ? vcal.Text("METHOD") : "";
        Console.WriteLine("{\"ok\":true,\"method\":" + J((method ?? "").ToUpperInvariant()) +
            ",\"uid\":" + J(uid) + ",\"sequence\":" + PimPeople.Sequence(ev) +
            ",\"title\":" + J(Ics.Unescape(ev.Text("SUMMARY"))) +
            ",\"start\":" + J(StampS(at, startWhen.AllDay)) + ",\"end\":" + J(StampS(end, startWhen.AllDay)) +
            ",\"allDay\":" + (startWhen.AllDay ? 1 : 0) +
            ",\"loc\":" + J(Ics.Unescape(ev.Text("LOCATION"))) +
            ",\"notes\":" + J(Ics.Unescape(ev.Text("DESCRIPTION"))) +
            ",\"link\":" + J(PimMeet.Find(ev)) +
            ",\"repeats\":" + (ev.Get("RRULE") != null ? 1 : 0) +
            ",\"organizer\":" + PimPeople.PersonJson(PimPeople.Organizer(ev)) +
            ",\"attendees\":" + PimPeople.AttendeesJson(ev) +
            ",\"mine\":" + J(mine) +
            ",\"existing\":" + (held != null ? "{\"cal\":" + J(heldCal) + ",\"sequence\":" + heldSeq + "}" : "null") + "}");
        return 0;
    }

    /// Acts on a file handed over in standard calendar format: a request puts it
    /// in, a cancellation takes it out, an answer fills in the host's own copy.
    static int ItipVerb(string[] a) {
        var file = Arg(a, "--file", "");
        if (file == "" || !File.Exists(file)) return Fail("no_file", "no such file", 1);
        var text = File.ReadAllText(file, new UTF8Encoding(false));
        IcsComp doc;
        try { doc = Ics.Parse(text); } catch (Exception) { return Fail("bad_file", "that is not a calendar file", 1); }
        IcsComp vcal, ev = FirstEvent(doc, out vcal);
        if (ev == null || ev.Text("UID") == "") return Fail("no_event", "there is no event in that file", 1);
        // METHOD is uppercased and decides the branch below; a missing value leads to the request
        // branch.
        var method = (vcal != null ? vcal.Text("METHOD") : "").ToUpperInvariant();
        var me     = Arg(a, "--me", "").Trim().ToLowerInvariant();
        // The status is normalised by PimPeople.Status and is empty when none is given.
        var status = PimPeople.Status(Arg(a, "--status", ""));
        var uid    = ev.Text("UID");
        PimCalendar ecal;
        var existing = PimEvents.Find(uid, out ecal);
        string action = "ignored", why = "", resultCal = "";

        // All changes run in one Grouped call. A return inside the lambda only leaves it, so an
        // ignored case still prints ok with action "ignored" and a reason.
        try { PimStore.Grouped(() => {
            if (method == "CANCEL") {
                if (existing == null) { why = "that event is not here"; return; }
                // A cancellation deletes the whole series it names.
                PimEvents.Delete(existing, "", "all");
                action = "cancelled";
            } else if (method == "REPLY") {
                if (existing == null) { why = "that event is not here"; return; }
                // The host's copy: fill in the answer of whoever wrote them back.
                var doc2 = Ics.Parse(File.ReadAllText(existing, new UTF8Encoding(false)));
                IcsComp v2; var ev2 = FirstEvent(doc2, out v2);
                if (ev2 == null) { why = "that event is not here"; return; }
                int changed = 0;
                // Each attendee's answer in the reply is copied onto the stored copy; nothing is
                // written unless at least one attendee matched.
                foreach (var p in PimPeople.Attendees(ev)) if (PimPeople.SetPartStat(ev2, p.Email, p.PartStat, false)) changed++;
                if (changed == 0) { why = "that answer is from nobody on the list"; return; }
                PimStore.Put(existing, Ics.Write(doc2)); PimStore.Refresh();
                action = "replied";
            } else {
                // A request, or plain sharing: both mean 'here is an event'.
                var cal = existing != null ? ecal : PimStore.Calendar(Arg(a, "--cal", "calendar"));
                if (cal == null || !cal.HoldsEvents || cal.Source == "feed" || cal.ReadOnly) { why = "no calendar that takes events"; return; }
                resultCal = cal.Id;
                bool had = existing != null;
                if (had) {
                    // An older copy of something already held is not news.
                    var doc2 = Ics.Parse(File.ReadAllText(existing, new UTF8Encoding(false)));
                    IcsComp v2; var ev2 = FirstEvent(doc2, out v2);
                    // A REQUEST whose sequence is not newer than the stored one is ignored unless
                    // a --status is being given. With a stored sequence of 2, an incoming 2 is
                    // ignored and an incoming 3 updates. Other methods are imported again whatever
                    // their sequence.
                    if (ev2 != null && PimPeople.Sequence(ev) <= PimPeople.Sequence(ev2) && method == "REQUEST" && status == "") {
                        why = "this version or a newer one is here already"; return;
                    }
                }
                // The file is imported with replace set, so a held copy is overwritten.
                PimEvents.Import(text, cal, true);
                action = had ? "updated" : "added";
                if (status != "") {
                    // After the import the event is found again, and the user's own answer is
                    // written into it. This needs --me.
                    var put = PimEvents.Find(uid, out ecal);
                    if (put != null) {
                        var d2 = Ics.Parse(File.ReadAllText(put, new UTF8Encoding(false)));
                        IcsComp v3; var e3 = FirstEvent(d2, out v3);
                        if (e3 != null && me != "") { PimPeople.SetPartStat(e3, me, status, true); PimStore.Put(put, Ics.Write(d2)); PimStore.Refresh(); }
                    }
                }
            }
        }); } catch (Exception e) { return Fail("failed", e.Message, 1); }
        Console.WriteLine("{\"ok\":true,\"action\":" + J(action) + ",\"id\":" + J(uid) + ",\"cal\":" + J(resultCal) + ",\"why\":" + J(why) + "}");
        return 0;
    }

    /// The host setting who is coming.
    static int PartstatVerb(string path, string[] a) {
        var status = PimPeople.Status(Arg(a, "--status", ""));
        var mail   = Arg(a, "--email", "").Trim().ToLowerInvariant();
        // Both an address and a recognised status are required, otherwise the request exits with
        // 2.
        if (status == "" || mail == "") return Fail("usage", "--email <address> --status accepted|declined|tentative|needs-action", 2);
        var doc = Ics.Parse(File.ReadAllText(path, new UTF8Encoding(false)));
        IcsComp unusedVc;
        var ev = FirstEvent(doc, out unusedVc);
        if (ev == null) return Fail("no_item", "no such event", 1);
        // The answer goes onto the file's first non-occurrence event, and the file is written back
        // before the store is refreshed.
        PimPeople.SetPartStat(ev, mail, status, true);
        PimStore.Put(path, Ics.Write(doc)); PimStore.Refresh();
        Console.WriteLine("{\"ok\":true}");
        return 0;
    }

    /// Reads birthdays from a contacts file into a calendar.
    static int BirthdaysVerb(string[] a) {
        var file = Arg(a, "--file", "");
        if (file == "" || !File.Exists(file)) return Fail("no_file", "no such file", 1);
        // The target calendar defaults to "calendar" and must be one that takes events: not a feed
        // and not read-only.
        var cal = PimStore.Calendar(Arg(a, "--cal", "calendar"));
        if (cal == null || !cal.HoldsEvents || cal.Source == "feed" || cal.ReadOnly) return Fail("no_calendar", "no calendar that takes events", 1);
        // Birthdays returns two counts, added and skipped.
        var counts = PimPeople.Birthdays(File.ReadAllText(file, new UTF8Encoding(false)), cal);
        Console.WriteLine("{\"ok\":true,\"added\":" + counts[0] + ",\"skipped\":" + counts[1] + "}");
        return 0;
    }

    // ---- time zones ----

    static int ZoneVerb(string sub, string[] a, DateTime now) {
        if (sub == "list") {
            var all = new List<TimeZoneInfo>(TimeZoneInfo.GetSystemTimeZones());
            // Zones are sorted by their base offset, and by display name when offsets are equal.
            all.Sort(delegate(TimeZoneInfo x, TimeZoneInfo y) {
                int b = x.BaseUtcOffset.CompareTo(y.BaseUtcOffset);
                return b != 0 ? b : string.CompareOrdinal(x.DisplayName, y.DisplayName);
            });
            var sb = new StringBuilder("{\"ok\":true,\"zones\":[");
            int n = 0;
            foreach (var z in all)
                sb.Append(n++ > 0 ? "," : "").Append("{\"id\":").Append(J(z.Id)).Append(",\"name\":")
                  .Append(J(PimZones.Short(z))).Append(",\"label\":").Append(J(z.DisplayName)).Append("}");
            Console.WriteLine(sb.Append("]}").ToString());
            return 0;
        }
        if (sub == "info") {
            var z = PimTime.Zone(Arg(a, "--zone", ""));
            if (z == null) return Fail("bad_zone", "no time zone called " + Arg(a, "--zone", ""), 2);
            // The day defaults to today from the run's clock, and --day must be yyyyMMdd.
            var day = now.Date;
            var on = Arg(a, "--day", "");
            if (on != "" && !DateTime.TryParseExact(on, "yyyyMMdd", Inv, DateTimeStyles.None, out day))
                return Fail("bad_day", "--day <yyyyMMdd>", 2);
            int days; if (!int.TryParse(Arg(a, "--days", "1"), out days)) days = 1;
            // The day count defaults to 1 and is clamped to 1..62, so --days 100 covers 62 days.
            days = Math.Max(1, Math.Min(days, 62));
            var sb = new StringBuilder("{\"ok\":true,\"id\":" + J(z.Id) + ",\"name\":" + J(PimZones.Short(z)) + ",\"diffs\":[");
            for (int i = 0; i < days; i++)
                sb.Append(i > 0 ? "," : "").Append(PimZones.Diff(z, day.AddDays(i)));
            Console.WriteLine(sb.Append("]}").ToString());
            return 0;
        }
        return Fail("usage", "zone list | zone info --zone <id> [--day <yyyyMMdd>] [--days <n>]", 2);
    }
}
}
