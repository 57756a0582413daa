using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PriraRa {

/// Pairs between calendar events (event uid) and reminders (task uid).
/// Stored in tasklinks.txt under the store root, a sidecar file beside the
/// calendars. A link whose task has vanished links nothing.
public static class PimLinks {
    /// <summary>
    /// Filled on first use and never cleared, so the file is read once per process.
    /// </summary>
    static Dictionary<string, string> cache;  // event uid -> task uid
    static string File_ { get { return Path.Combine(PimStore.Root, "tasklinks.txt"); } }
    static Dictionary<string, string> Load() {
        if (cache != null) return cache;
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        if (File.Exists(File_)) foreach (var ln in File.ReadAllLines(File_, new UTF8Encoding(false))) {
            var t = ln.Split(new[] { '\t' });
            // Lines without two non-empty tab fields are skipped. A repeated event uid keeps its
            // last task.
            if (t.Length >= 2 && t[0] != "" && t[1] != "") d[t[0]] = t[1];
        }
        cache = d; return d;
    }
    static void Save() {
        var sb = new StringBuilder();
        foreach (var kv in Load()) sb.Append(kv.Key).Append('\t').Append(kv.Value).Append("\r\n");
        // Each change rewrites the whole file from the cache.
        PimStore.WriteAtomic(File_, sb.ToString());
    }
    public static string TaskOf(string eventUid) {       // "" when none or orphaned
        if (eventUid == null) return "";
        string t; if (!Load().TryGetValue(eventUid, out t)) return "";
        return PimStore.Find(t) != null ? t : "";        // a dangling uid links nothing
    }
    /// <summary>
    /// An empty or unknown task uid counts as not done.
    /// </summary>
    public static bool TaskDone(string taskUid) { var r = taskUid == "" ? null : PimStore.Find(taskUid); return r != null && !r.Open; }
    public static void Set(string eventUid, string taskUid) { Load()[eventUid] = taskUid; Save(); }
    public static void Unlink(string eventUid) { if (Load().Remove(eventUid)) Save(); }
    public static int Blocks(string taskUid) {           // events a reminder will put on the calendar
        int n = 0; PimCalendar ec;
        // Counts only links whose event still exists.
        foreach (var kv in Load()) if (kv.Value == taskUid && PimEvents.Find(kv.Key, out ec) != null) n++;
        return n;
    }
}
}
