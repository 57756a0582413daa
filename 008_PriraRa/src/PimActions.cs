using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace PriraRa {
  // Per-event scripts for the alarm, start and end of an event, kept in private
  // storage beside the events database.
  //
  // A script is either `join` (the default) or one of the allowed verbs below.
  public static class PimActions {
    public static string[] Whens = { "alarm", "start", "end" };

    static Dictionary<string, string> cache;
    static string File_ { get { return Path.Combine(PimStore.Root, "actions.txt"); } }

    // uid TAB when TAB text, one per line.
    static string Flat(string s) {
      // Tabs and line breaks would split the tab-separated, one-per-line record, so they become
      // spaces.
      return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    static Dictionary<string, string> Load() {
      // The file is read once; later changes to it by anything else are not seen.
      if (cache != null) return cache;
      Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.Ordinal);
      if (File.Exists(File_))
        foreach (string line in File.ReadAllLines(File_, new UTF8Encoding(false))) {
          string[] f = line.Split('\t');
          // Lines with an empty uid or an unknown moment are skipped, and the next Save leaves
          // them out of the file.
          if (f.Length >= 3 && f[0] != "" && Array.IndexOf(Whens, f[1]) >= 0)
            m[f[0] + "\t" + f[1]] = f[2];
        }
      cache = m;
      return m;
    }

    static void Save() {
      StringBuilder sb = new StringBuilder();
      foreach (KeyValuePair<string, string> kv in Load())
        sb.Append(kv.Key).Append('\t').Append(kv.Value).Append("\r\n");
      PimStore.WriteAtomic(File_, sb.ToString());
    }

    public static string Get(string uid, string when) {
      string v; return Load().TryGetValue(uid + "\t" + when, out v) ? v : "";
    }

    // Empty text means `join`, and absence is what stores it.
    public static void Set(string uid, string when, string text) {
      string t = Flat(text);
      Dictionary<string, string> m = Load();
      string key = uid + "\t" + when;
      if (t == "") m.Remove(key); else m[key] = t;
      Save();
    }

    public static void Clear(string uid) {
      Dictionary<string, string> m = Load();
      foreach (string w in Whens) m.Remove(uid + "\t" + w);
      Save();
    }

    public static string Json(string uid) {     // missing means join
      return "{\"alarm\":" + PimCli.J(Get(uid, "alarm")) +
             ",\"start\":" + PimCli.J(Get(uid, "start")) +
             ",\"end\":"   + PimCli.J(Get(uid, "end")) + "}";
    }

    // --- Attachments, kept in their own file beside the actions; no cache is held.
    static string AttFile { get { return Path.Combine(PimStore.Root, "attachments.txt"); } }

    public static List<string> Attachments(string uid) {
      List<string> r = new List<string>();
      if (File.Exists(AttFile))
        foreach (string line in File.ReadAllLines(AttFile, new UTF8Encoding(false))) {
          string[] f = line.Split(new char[] { '\t' }, 2);   // the path itself never holds one
          if (f.Length == 2 && f[0] == uid && !r.Contains(f[1]))
            r.Add(f[1]);
        }
      return r;
    }

    // Up to 20 per event.
    public static void Attach(string uid, string path) {
      const int Max = 20;
      List<string> all = new List<string>();
      if (File.Exists(AttFile))
        all.AddRange(File.ReadAllLines(AttFile, new UTF8Encoding(false)));
      // path must not be null.
      string line = uid + "\t" + path.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
      // An exact repeat is not added again, so it keeps its old place in the drop order.
      if (!all.Contains(line)) all.Add(line);
      // Drop the oldest of this event's once over, rather than refusing the new one.
      int n = 0;
      // Walks from the end so the newest lines are counted first; once an event has more than 20,
      // its earlier ones are removed, e.g. a 21st attachment drops that event's first. Removing
      // backwards keeps the lower indices valid.
      for (int i = all.Count - 1; i >= 0; i--)
        if (all[i].StartsWith(uid + "\t", StringComparison.Ordinal))
          if (++n > Max) all.RemoveAt(i);
      PimStore.WriteAtomic(AttFile, string.Join("\r\n", all.ToArray()) + "\r\n");
    }

    public static string AttachmentsJson(string uid) {
      StringBuilder sb = new StringBuilder("[");
      int i = 0;
      foreach (string p in Attachments(uid))
        sb.Append(i++ > 0 ? "," : "").Append(PimCli.J(p));
      return sb.Append("]").ToString();
    }

    // Empty and `join` are allowed, otherwise only say: and open: scripts.
    public static bool Allowed(string text) {
      string t = (text ?? "").Trim();
      if (t == "" || t == "join") return true;
      // Prefixes are matched case-sensitively after trimming.
      return t.StartsWith("say:", StringComparison.Ordinal) ||
             t.StartsWith("open:", StringComparison.Ordinal);
    }
  }
}
