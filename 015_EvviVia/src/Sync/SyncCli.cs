/*
 * Replays a text script in which several simulated computers, each with its own section values,
 * state file and workspace folder, run sync passes against one common folder, and writes a log of
 * what each command showed. Every script line is a command, a computer name and up to two more
 * fields, and a computer comes into being the first time a line names it. Time is simulated: each
 * RUN moves a minute counter that stamps the pushes, and workspace files are dated relative to it
 * so the newer-copy rule can be exercised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EvviVia;

namespace EvviVia.Sync {
  // `sync run <script> <out> <folder>` - replays a script of several computers against the engine
  // the way the module does and writes what came out.
  internal static class SyncCli {
    public static int Run(string[] a) {
      // Needs the verb and three paths; with fewer it returns 2 without touching the disk, and it
      // returns 0 once the log is written.
      if (a.Length < 5 || a[1] != "run") return 2;
      string script = a[2], outFile = a[3], folder = a[4];
      Directory.CreateDirectory(folder);
      // Every simulated computer syncs against this one folder, so it plays the part of the folder
      // the real copies share.
      string wsSrc = Path.Combine(folder, "shared");
      Directory.CreateDirectory(wsSrc);
      // Section values per computer, keyed by computer name without regard to case.
      var sec = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
      // The prefixes the script has switched on.
      var pre = new List<string>();
      var log = new StringBuilder();
      int minute = 0;
      DateTime t0 = new DateTime(2026, 10, 29, 12, 0, 0, DateTimeKind.Utc);
      foreach (string line in File.ReadAllLines(script, Encoding.UTF8)) {
        string l = line.TrimEnd();
        if (l == "" || l.StartsWith("##")) continue;
        // At most four parts: command, computer, name, and the rest with its spaces kept, so a
        // value such as "a=1 b=2" stays whole.
        string[] pr = l.Split(new char[] { ' ' }, 4);
        string pc = pr.Length > 1 ? pr[1] : "";
        Func<Dictionary<string, string>> env = () => {
          Dictionary<string, string> d;
          if (!sec.TryGetValue(pc, out d)) d = sec[pc] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
          return d;
        };
        string wsHere = Path.Combine(folder, "pc_" + pc, "Workspaces");
        switch (pr[0]) {
          // Prefixes apply to all computers: PREFIX takes its argument from the computer slot, and
          // every later RUN of any computer passes the whole list.
          case "PREFIX": pre.Add(pr[1]); break;
          case "SET":
            // A missing value or "-" clears the section to empty, and a literal backslash-n in the
            // script becomes a line break.
            env()[pr[2]] = pr.Length > 3 && pr[3] != "-" ? pr[3].Replace("\\n", "\n") : ""; break;
          case "SHOW": {
            string v;
            env().TryGetValue(pr[2], out v);
            log.AppendLine(pc + " " + pr[2] + " = " + SyncEngine.Normalize(v ?? "").Replace("\n", " | "));
            break;
          }
          case "WS": {
            // The copy of a workspace on that PC - stamped half a minute after the last run.
            Directory.CreateDirectory(wsHere);
            string f = Path.Combine(wsHere, pr[2]);
            File.WriteAllText(f, pr.Length > 3 ? pr[3] : "", new UTF8Encoding(false));
            // Example: after a RUN at minute 3 the file is dated minute 3.5, which is newer than
            // that run and older than a default next run at minute 4.
            File.SetLastWriteTimeUtc(Path.Combine(wsHere, pr[2]), t0.AddMinutes(minute + 0.5));
            break;
          }
          case "WSSHOW": {
            string f = Path.Combine(wsHere, pr[2]);
            log.AppendLine(pc + " ws " + pr[2] + " = " + (File.Exists(f) ? File.ReadAllText(f, Encoding.UTF8) : "-"));
            break;
          }
          case "RUN": {
            bool ack = true;
            // Without a number the run happens one minute after the previous one.
            int at = minute + 1, i = 2;
            // "noack" leaves the pulled texts unapplied, a number sets the minute of the run.
            while (i < pr.Length) {
              // The fourth part can hold several words, so "RUN A 5 noack" gives minute 5 and no
              // acknowledgement.
              foreach (string w in pr[i].Split(' ')) {
                if (w == "noack") { ack = false; continue; }
                int k;
                if (int.TryParse(w, out k)) at = k;
              }
              i++;
            }
            minute = at;
            string file = Path.Combine(folder, "pc_" + pc, "state.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Directory.CreateDirectory(wsHere);
            SyncState st = SyncState.Load(file);
            // The engine gets a copy, so a pulled text reaches this computer's sections only
            // through the ack step below.
            SyncResult r = SyncEngine.Run(wsSrc, pc, st, new Dictionary<string, string>(env(), StringComparer.OrdinalIgnoreCase),
                                          pre, wsHere, "_", t0.AddMinutes(at));
            // Ack takes each pulled text in and then commits its hash as the basis. With noack
            // both stay as they were, so the next run pulls the same text again.
            if (ack) {
              foreach (SyncPull p in r.Pulled) env()[p.Name] = p.Text;
              SyncEngine.Applied(st, r.Pulled);
            }
            st.Save(file);
            var names2 = new List<string>();
            foreach (SyncPull p in r.Pulled) names2.Add(p.Name + "<" + p.From);
            log.AppendLine(pc + ": out=[" + string.Join(",", r.Pushed) + "] in=[" + string.Join(",", names2) +
              "] conflicts=[" + string.Join(",", r.Conflicts) + "] ws=" + r.WsOut + "/" + r.WsIn +
              (r.Skipped.Count > 0 ? " skipped=[" + string.Join(",", r.Skipped) + "]" : "") +
              (r.Err != "" ? " err=" + r.Err : ""));
            break;
          }
          // An unknown command is logged with "??" and the replay goes on.
          default: log.AppendLine("?? " + l); break;
        }
      }
      File.WriteAllText(a[3], log.ToString(), new UTF8Encoding(false));
      return 0;
    }
  }
}
