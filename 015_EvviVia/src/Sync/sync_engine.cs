using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvviVia;

namespace EvviVia.Sync {
  // What one sync pass did - the module reports this back after the pass.
  internal sealed class SyncResult {
    public List<string> Pushed = new List<string>();
    public List<SyncPull> Pulled = new List<SyncPull>();
    public List<string> Conflicts = new List<string>();
    public List<string> Skipped = new List<string>();
    public int WsIn, WsOut;
    public string Err = "";
  }

  // One section that was given back to the user this time.
  internal sealed class SyncPull {
    public string Name, Text, From, T, Hash;
  }

  // What this machine knows: the folder the bases belong to, and the hash every section had
  // when it was last agreed on.
  internal sealed class SyncState {
    public string Folder = "";
    public Dictionary<string, string> Base = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing or unreadable file gives an empty state, and its empty Folder never equals a real
    /// folder, so the next pass clears the bases and treats every section as never synced here.
    /// </summary>
    public static SyncState Load(string path) {
      var st = new SyncState();
      try {
        if (!File.Exists(path)) return st;
        Dictionary<string, object> j = Json.Parse(File.ReadAllText(path, Encoding.UTF8));
        st.Folder = Json.Str(j, "folder", "");
        Dictionary<string, object> b = Json.Sub(j, "base");
        if (b != null)
          foreach (KeyValuePair<string, object> kv in b) st.Base[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
      } catch { }
      return st;
    }

    public void Save(string path) {
      var b = new Dictionary<string, object>();
      foreach (KeyValuePair<string, string> kv in Base) b[kv.Key] = kv.Value;
      SyncEngine.WriteAtomic(path, Json.Write(Json.Obj("folder", Folder, "base", b)));
    }
  }
}

namespace EvviVia.Sync
{
  internal static class SyncEngine
  {
    // The text a section may hold at most.
    public const int MaxText = 60000;

    // ----- comparing -----

    // The hash side of a section's text. Lines are sorted and trimmed so that a file that came
    // out of the folder with different line endings or a different order of keys is not taken
    // for a text that was changed.
    public static string Normalize(string text) {
      var lines = new List<string>();
      foreach (string line in (text ?? "").Replace("\r", "").Split('\n')) {
        string l = line.Trim();
        // Blank lines and lines starting with ';' are dropped, so an edit that only touches such a
        // line keeps the same hash.
        if (l == "" || l.StartsWith(";")) continue;
        int eq = l.IndexOf('=');
        // "a = 1" and "a=1" normalize alike. A line starting with '=' (eq 0) is kept as it is.
        if (eq > 0) l = l.Substring(0, eq).Trim() + "=" + l.Substring(eq + 1).Trim();
        lines.Add(l);
      }
      // Ordinal sorting gives the same order on every machine, whatever its culture, so equal
      // texts hash equally everywhere.
      lines.Sort(StringComparer.Ordinal);
      return string.Join("\n", lines);
    }

    public static string Hash(string text) {
      using (var sha = System.Security.Cryptography.SHA256.Create()) {
        byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Normalize(text)));
        var sb = new StringBuilder();
        // Only the first 10 of the 32 SHA-256 bytes are used, giving 20 hex characters. Stored
        // bases and file hashes are compared as strings, so every side must keep this length.
        for (int i = 0; i < 10; i++) sb.Append(h[i].ToString("x2"));
        return sb.ToString();
      }
    }

    // The folder tree under the user's folder that all copies of the program share.
    public static string Root(string folder) {
      return Path.Combine(folder, "SlyPilot Sync");
    }

    // A folder or file name - nothing that does not belong to the file system takes its place,
    // so a name out of another PC cannot reach outside the folder.
    public static bool SafeName(string n) {
      // Only letters, digits, '_', '-', '@' and '.' pass, at most 120 characters. Without
      // separators, and with a leading '.' refused (which rules out ".."), the name stays a single
      // entry inside the folder.
      if (string.IsNullOrEmpty(n) || n.Length > 120) return false;
      foreach (char c in n)
        if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '@' || c == '.')) return false;
      return !n.StartsWith(".");
    }

    private sealed class Remote {
      public string Machine, T, Hash, Text;
    }

    /// <summary>
    /// Null stands both for "no file" and for "could not be read", and the caller treats each as no
    /// remote. The hash is recomputed from the text, never taken from the file's "hash" field.
    /// </summary>
    private static Remote ReadRemote(string file) {
      try {
        if (!File.Exists(file)) return null;
        Dictionary<string, object> j = Json.Parse(ReadShared(file));
        if (j == null) return null;
        string text = Json.Str(j, "text", "");
        return new Remote { Machine = Json.Str(j, "machine", ""), T = Json.Str(j, "t", ""), Text = text, Hash = Hash(text) };
      } catch { return null; }
    }

    // The other machines write over the file with a replace, so a read can be caught in the
    // middle - it is tried again a few times before giving up.
    private static string ReadShared(string file) {
      // Up to 6 attempts, 300 ms apart, then the IOException goes up and ReadRemote turns it into
      // null.
      for (int tries = 0; ; tries++) {
        try {
          // ReadWrite and Delete sharing keep this read from blocking a writer's replace.
          using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                                         FileShare.ReadWrite | FileShare.Delete))
          using (var sr = new StreamReader(fs, Encoding.UTF8))
            return sr.ReadToEnd();
        } catch (IOException) {
          if (tries >= 5) throw;
          Thread.Sleep(300);
        }
      }
    }

    // A replace instead of a plain create, so a reader never catches the file half-written and a
    // crash in the middle leaves the old file behind instead of an empty one.
    public static void WriteAtomic(string path, string text) {
      // The temporary file sits next to the target, on the same volume, as File.Replace needs.
      // File.Replace also needs an existing target, hence the Move for a new file.
      string tmp = path + ".tmp";
      for (int tries = 0; ; tries++) {
        try {
          File.WriteAllText(tmp, text, new UTF8Encoding(false));
          if (File.Exists(path)) File.Replace(tmp, path, null);
          else File.Move(tmp, path);
          return;
        } catch (IOException) {
          // 6 attempts, 400 ms apart. A locked target can surface as either exception type.
          if (tries >= 5) throw;
          Thread.Sleep(400);
        } catch (UnauthorizedAccessException) {
          if (tries >= 5) throw;
          Thread.Sleep(400);
        }
      }
    }

    // ----- the pass -----

    // One sync pass over the folder.
    //   sections     name=value lines of the sections this machine offers
    //   prefixes     the extra sections the user switched on, like "agent_"
    //   wsDir/wsSkip the per-machine copy of the workspaces and the name prefix it never carries
    //   st           the bases this machine has agreed on
    public static SyncResult Run(string folder, string machine, SyncState st,
                                 Dictionary<string, string> sections, IEnumerable<string> prefixes,
                                 string wsDir, string wsSkip, DateTime nowUtc) {
      var r = new SyncResult();
      string root = Root(folder);
      string secDir = Path.Combine(root, "sections");
      Directory.CreateDirectory(secDir);
      if (!string.Equals(st.Folder, folder, StringComparison.OrdinalIgnoreCase)) {
        // A different folder than the one these bases were worked out for - everything that
        // exists is taken in again.
        st.Folder = folder;
        st.Base.Clear();
      }
      string stamp = nowUtc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

      // Which sections get looked at: our own ones, and of the rest only those whose prefix is
      // switched on.
      var names = new List<string>(sections.Keys);
      // An empty prefix would match every file, so it is dropped.
      var pre = prefixes == null ? new List<string>() : new List<string>(prefixes.Where(p => p != ""));
      foreach (string file in Directory.GetFiles(secDir, "*.json")) {
        string n = Path.GetFileNameWithoutExtension(file);
        // Files that fail SafeName are not even listed, so they never show up as skipped. Our own
        // sections go through the check at the loop below and are reported.
        if (!sections.ContainsKey(n) && pre.Any(p => n.StartsWith(p, StringComparison.OrdinalIgnoreCase)) && SafeName(n)) names.Add(n);
      }

      foreach (string name in names) {
        if (!SafeName(name)) { r.Skipped.Add(name); continue; }
        string text;
        // A folder section this machine does not offer counts as empty text here.
        if (!sections.TryGetValue(name, out text)) text = "";
        // An oversized text is neither pushed nor pulled, and its basis stays as it was.
        if (text.Length > MaxText) { r.Skipped.Add(name); continue; }
        string local = Hash(text);
        string file = Path.Combine(secDir, name + ".json");
        Remote rem = ReadRemote(file);
        string basis;
        if (!st.Base.TryGetValue(name, out basis)) {
          // Never synced here. With no remote it becomes the shared file, with one it is taken
          // in - whatever stands here now has not been agreed on with anyone.
          if (rem == null) {
            // An empty text writes nothing but still records the empty hash as basis, so a remote
            // that shows up later gets pulled.
            if (Normalize(text) != "") Push(file, name, machine, stamp, text, r);
            st.Base[name] = local;
          } else if (rem.Hash == local) st.Base[name] = local;
          else Pull(name, rem, r);
        } else if (local != basis) {
          // A pulled text counts only once applied. Until then the basis stays, so a still-pending
          // pull also goes through the branch below.
          if (rem != null && rem.Hash == local) st.Base[name] = local;   // Another PC wrote the same text
          else {
            // Both sides changed the text. The local one is written (last write wins), the other
            // one is reported so that it is noticed instead of disappearing without a word.
            if (rem != null && rem.Hash != basis && !string.Equals(rem.Machine, machine, StringComparison.OrdinalIgnoreCase))
              r.Conflicts.Add(name + " (" + rem.Machine + ")");
            Push(file, name, machine, stamp, text, r);
            st.Base[name] = local;
          }
        } else if (rem != null && rem.Hash != local) Pull(name, rem, r);
      }

      if (!string.IsNullOrEmpty(wsDir)) SyncFiles(wsDir, Path.Combine(root, "workspaces"), wsSkip, r);
      return r;
    }

    private static void Push(string file, string name, string machine, string t, string text, SyncResult r) {
      // The "hash" field is written for readers of the file. ReadRemote ignores it and hashes the
      // text again.
      WriteAtomic(file, Json.Write(Json.Obj("name", name, "machine", machine, "t", t,
                                            "hash", Hash(text), "text", text)));
      r.Pushed.Add(name);
    }

    private static void Pull(string name, Remote rem, SyncResult r) {
      r.Pulled.Add(new SyncPull { Name = name, Text = rem.Text, From = rem.Machine, T = rem.T, Hash = rem.Hash });
    }

    // Takes the hashes of the applied texts down as the basis.
    public static void Applied(SyncState st, IEnumerable<SyncPull> pulls) {
      // The hash is the one the remote text had when it was pulled, not a hash of what the core
      // stored.
      foreach (SyncPull p in pulls) st.Base[p.Name] = p.Hash;
    }

    // ----- the files of the program -----

    private static void SyncFiles(string local, string remote, string skip, SyncResult r) {
      Directory.CreateDirectory(remote);
      if (!Directory.Exists(local)) Directory.CreateDirectory(local);
      // The copies are compared in both directions and the newer one of every file stands.
      var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (string f in Directory.GetFiles(local)) names.Add(Path.GetFileName(f));
      foreach (string f in Directory.GetFiles(remote)) names.Add(Path.GetFileName(f));
      foreach (string n in names) {
        // Leftovers of WriteAtomic or CopyKeepTime are not copied.
        if (n.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
        if (!string.IsNullOrEmpty(skip) && n.StartsWith(skip, StringComparison.OrdinalIgnoreCase)) continue;
        string lf = Path.Combine(local, n), rf = Path.Combine(remote, n);
        bool le = File.Exists(lf), re = File.Exists(rf);
        try {
          // A file found on one side only is copied across. Deletions therefore never spread, and
          // a file removed on one side comes back from the other.
          if (le && !re) { CopyKeepTime(lf, rf); r.WsOut++; }
          else if (re && !le) { CopyKeepTime(rf, lf); r.WsIn++; }
          else if (!SameBytes(lf, rf)) {
            DateTime ltm = File.GetLastWriteTimeUtc(lf), rtm = File.GetLastWriteTimeUtc(rf);
            // A gap of 2 s or less decides nothing, and both differing copies stay as they are. A
            // file 1.5 s newer is not copied.
            if (ltm > rtm.AddSeconds(2)) { CopyKeepTime(lf, rf); r.WsOut++; }
            else if (rtm > ltm.AddSeconds(2)) { CopyKeepTime(rf, lf); r.WsIn++; }
          }
        } catch (Exception e) { r.Err = "workspace " + n + ": " + e.GetType().Name; }
      }
    }

    private static bool SameBytes(string a, string b) {
      // Both files are read whole into memory.
      byte[] ba = File.ReadAllBytes(a), bb = File.ReadAllBytes(b);
      return ba.SequenceEqual(bb);
    }

    // The copy carries the file's own time along - the comparison of the two copies is done on
    // the time, and a copy stamped with the time it was made would look newer than its source.
    private static void CopyKeepTime(string from, string to) {
      DateTime tm = File.GetLastWriteTimeUtc(from);
      string tmp = to + ".tmp";
      // Overwrite is on, so a temporary file left by an interrupted copy does not block this one.
      File.Copy(from, tmp, true);
      if (File.Exists(to)) File.Replace(tmp, to, null);
      else File.Move(tmp, to);
      // The time is set on the final file, which is the one the next comparison reads.
      File.SetLastWriteTimeUtc(to, tm);
    }
  }

  // The module one copy of the program runs: it collects the sections from the core, does one
  // pass over the folder, and posts the result back - with every pull held until the core says
  // it is applied.
  internal sealed class SyncModule : IProModule, IProEvents
  {
    public string Id { get { return "sync"; } }

    private readonly object gate = new object();
    // The sections sent by the core for every pending pass.
    private readonly Dictionary<long, Dictionary<string, string>> incoming = new Dictionary<long, Dictionary<string, string>>();
    // The texts handed back of a pass, kept until the core has applied them - committing the
    // basis first would write the old text straight back over the change next time.
    private readonly Dictionary<long, List<SyncPull>> waiting = new Dictionary<long, List<SyncPull>>();
    private ProContext ctx;
    private bool busy;

    private string StatePath { get { return Path.Combine(ctx.DataDir, "sync_state.json"); } }

    public void Start(ProContext c) { ctx = c; Log.Line("sync module started"); }
    public void Stop() { lock (gate) { incoming.Clear(); waiting.Clear(); } }

    public bool OnEvent(string name, Dictionary<string, object> v)
    {
      // Events outside "sync." return false so other modules can take them.
      if (!name.StartsWith("sync.")) return false;
      long id = Json.Int(v, "id", 0);
      try {
        switch (name) {
          case "sync.section": {
            lock (gate) {
              Dictionary<string, string> m;
              if (!incoming.TryGetValue(id, out m)) {
                // With more than 4 passes pending, all their collected sections are dropped before
                // the new id is added.
                if (incoming.Count > 4) incoming.Clear();     // A pass that never ran does not keep memory
                m = incoming[id] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
              }
              // A repeated name replaces the earlier text. Names match ignoring case.
              m[Json.Str(v, "name", "")] = Json.Str(v, "text", "");
            }
            break;
          }
          case "sync.run":
            Run(id, v); break;
          case "sync.applied":
            Applied(id, v); break;
          default: return false;
        }
      } catch (Exception e) {
        Log.Line(name + " failed: " + e.GetType().Name);
        // Only a failed run is answered. Failures of section or applied events are just logged.
        if (name == "sync.run") ctx.Core.Post("sync.runr", Json.Obj("id", id, "ok", 0,
          "err", "the sync could not run (" + e.GetType().Name + ")"));
      }
      return true;
    }

    private void Run(long id, Dictionary<string, object> v)
    {
      Dictionary<string, string> secs;
      lock (gate) {
        // One pass at a time. A refused run's sections stay in incoming under its id.
        if (busy) { ctx.Core.Post("sync.runr", Json.Obj("id", id, "ok", 0, "err", "busy")); return; }
        if (!incoming.TryGetValue(id, out secs)) secs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Taken out before the pass, so a later run with the same id starts with no sections.
        incoming.Remove(id);
        busy = true;
      }
      string folder = Json.Str(v, "folder", ""), machine = Json.Str(v, "machine", "");
      string ws = Json.Str(v, "ws", ""), wsSkip = Json.Str(v, "wsSkip", "");
      var prefixes = new List<string>();
      object pv;
      // A string is itself IEnumerable, so it is excluded and not split into characters.
      if (v.TryGetValue("prefixes", out pv) && pv is System.Collections.IEnumerable && !(pv is string))
        foreach (object o in (System.Collections.IEnumerable)pv) prefixes.Add(Convert.ToString(o));
      Task.Run(() => {
        try {
          if (folder == "" || !Directory.Exists(folder)) {
            ctx.Core.Post("sync.runr", Json.Obj("id", id, "ok", 0, "err", "the folder is not there"));
            return;
          }
          if (machine == "") { ctx.Core.Post("sync.runr", Json.Obj("id", id, "ok", 0, "err", "no computer name")); return; }
          SyncState st;
          SyncResult r;
          // Holding the gate across load, run and save keeps Applied from loading and saving the
          // state in between, which would lose one of the two writes.
          lock (gate) {
            st = SyncState.Load(StatePath);
            r = SyncEngine.Run(folder, machine, st, secs, prefixes, ws, wsSkip, DateTime.UtcNow);
            st.Save(StatePath);
            waiting[id] = r.Pulled;       // Committed only once the core says they are in
          }
          // The pulls are posted before sync.runr, so the core has every text by the time the
          // summary arrives.
          foreach (SyncPull p in r.Pulled) ctx.Core.Post("sync.pull", Json.Obj("id", id,
            "name", p.Name, "text", p.Text, "from", p.From, "t", p.T));
          var names = new List<object>();
          foreach (SyncPull p in r.Pulled) names.Add(p.Name);
          ctx.Core.Post("sync.runr", Json.Obj("id", id, "ok", 1,
            "pushed", r.Pushed.ToArray(), "pulled", names.ToArray(), "conflicts", r.Conflicts.ToArray(),
            "skipped", r.Skipped.ToArray(), "wsIn", r.WsIn, "wsOut", r.WsOut, "err", r.Err));
          Log.Line("sync: " + r.Pushed.Count + " out, " + r.Pulled.Count + " in, " + r.Conflicts.Count +
            " conflicts, workspaces " + r.WsOut + " out / " + r.WsIn + " in" + (r.Err != "" ? ", " + r.Err : ""));
        } catch (Exception e) {
          Log.Line("sync failed: " + e.GetType().Name);
          ctx.Core.Post("sync.runr", Json.Obj("id", id, "ok", 0,
            "err", "the folder could not be read or written (" + e.GetType().Name + ")"));
        } finally { lock (gate) busy = false; }
      });
    }

    private void Applied(long id, Dictionary<string, object> v)
    {
      // Only the names the core has taken in stand as the basis - a section it did not take is
      // still different and gets pulled again next time.
      var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      object nv;
      if (v.TryGetValue("names", out nv) && nv is System.Collections.IEnumerable && !(nv is string))
        foreach (object o in (System.Collections.IEnumerable)nv) names.Add(Convert.ToString(o));
      lock (gate) {
        List<SyncPull> pulls;
        // Unknown ids are ignored. Each pass's pulls can be applied once, because the entry is
        // removed here.
        if (!waiting.TryGetValue(id, out pulls)) return;
        waiting.Remove(id);
        List<SyncPull> got = pulls.FindAll(p => names.Contains(p.Name));
        // The state is reloaded from disk, because the pass saved it after its own changes.
        SyncState st = SyncState.Load(StatePath);
        SyncEngine.Applied(st, got);
        st.Save(StatePath);
      }
    }
  }
}
