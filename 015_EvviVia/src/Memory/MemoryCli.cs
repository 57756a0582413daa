using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace EvviVia.Memory
{
    // `memory-test run <script> <out> <data>` - plays a script against the memory the way the module
    // does, in the data folder given, and writes what came out. Lines:
    //   add <t0> <t1> <kind>|<app>|<title>|<url>|<text>    keep one moment (times YYYYMMDDhhmmss)
    //   day <YYYYMMDD>                                     read one day
    //   days                                               the day list, newest first
    //   search <words> [--from YYYYMMDD] [--to YYYYMMDD]   a question
    //   forget day <YYYYMMDD> | all | app <exe>            forget moments
    //   retain <days> <today YYYYMMDD>                     the retention, as if today were that day
    internal static class MemoryCli
    {
        /// <summary>
        /// Returns 2 when the arguments are too few or the verb is not "run", otherwise 0.
        /// </summary>
        public static int Run(string[] a)
        {
            if (a.Length < 5 || a[1] != "run") return 2;
            string data = a[4];
            Directory.CreateDirectory(data);
            var log = new StringBuilder();
            foreach (string line in File.ReadAllLines(a[2], Encoding.UTF8))
            {
                string l = line.TrimEnd();
                if (l == "" || l.StartsWith("##")) continue;
                string[] p = l.Split(new[] { ' ' }, 4);
                try
                {
                    switch (p[0])
                    {
                        case "add":
                        {
                            // At most 5 parts, so a text keeps its bars.
                            string[] f = p[3].Split(new[] { '|' }, 5);
                            var m = new Moment { T0 = long.Parse(p[1]), T1 = long.Parse(p[2]), Kind = f[0], App = f[1], Title = f[2], Url = f[3], Text = f[4] };
                            MemoryModule.Keep(data, m);
                            log.AppendLine("added " + m.Day);
                            break;
                        }
                        case "day":
                        {
                            int bad;
                            var all = MemStore.ReadDay(MemStore.DayFile(data, p[1]), out bad);
                            log.AppendLine("day " + p[1] + ": " + all.Count + " moment(s), " + bad + " bad");
                            Lines(log, all);
                            break;
                        }
                        case "days":
                        {
                            var days = new List<string>();
                            foreach (string f in MemStore.Days(data)) days.Add(MemStore.DayOf(f));
                            log.AppendLine("days: " + string.Join(" ", days));
                            break;
                        }
                        case "search":
                        {
                            string from = "", to = "";
                            var words = new List<string>();
                            string[] w = l.Substring(6).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < w.Length; i++)
                            {
                                if (w[i] == "--from" && i + 1 < w.Length) from = w[++i];
                                else if (w[i] == "--to" && i + 1 < w.Length) to = w[++i];
                                else words.Add(w[i]);
                            }
                            int bad;
                            var found = MemoryModule.Search(data, string.Join(" ", words), from, to, "", 20, out bad);
                            log.AppendLine("search \"" + string.Join(" ", words) + "\": " + found.Count + " found, " + bad + " bad");
                            Lines(log, found);
                            break;
                        }
                        case "forget":
                        {
                            int n = MemoryModule.Forget(data, p[1] == "day" ? p[2] : "", p[1] == "all", p[1] == "app" ? p[2] : "", 0);
                            log.AppendLine("forget " + l.Substring(7) + ": " + n + " removed");
                            break;
                        }
                        case "retain":
                        {
                            var gone = MemStore.Retain(data, int.Parse(p[1]), DateTime.ParseExact(p[2], "yyyyMMdd", CultureInfo.InvariantCulture));
                            log.AppendLine("retain " + p[1] + " on " + p[2] + ": gone [" + string.Join(" ", gone) + "]");
                            break;
                        }
                        // Unknown commands are logged with "??" and the script goes on.
                        default: log.AppendLine("?? " + l); break;
                    }
                }
                // A line that fails is logged with its exception type and the script goes on.
                catch (Exception e) { log.AppendLine("!! " + l + ": " + e.GetType().Name); }
            }
            File.WriteAllText(a[3], log.ToString(), new UTF8Encoding(false));
            return 0;
        }

        // One moment a line: "  t0-t1 kind app "title" url | text".
        static void Lines(StringBuilder log, List<Moment> list)
        {
            foreach (var m in list)
                log.Append("  ").Append(m.T0).Append('-').Append(m.T1).Append(' ').Append(m.Kind).Append(' ').Append(m.App)
                   .Append(" \"").Append(m.Title).Append("\" ").Append(m.Url).Append(" | ").Append(m.Text.Replace("\n", " ")).Append('\n');
        }
    }
}
