/*
 * A command-line entry point for the word finder and the document reader. a[1] picks "extract" or
 * "read", a[2] is the input file and a[3] is the output file, while flags are looked up by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EvviVia.Vocab
{
    internal static class VocabCli
    {
        /// <summary>
        /// Returns the value after the first matching flag, or empty if the flag is absent or comes
        /// last.
        /// </summary>
        static string Arg(string[] a, string n)
        {
            for (int i = 0; i + 1 < a.Length; i++) if (a[i] == n) return a[i + 1];
            return "";
        }

        static HashSet<string> Set(string s) =>
            new HashSet<string>(s.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().ToLowerInvariant()));

        internal static int Run(string[] a)
        {
            // Fewer than four arguments, or an unknown command, gives exit code 2.
            if (a.Length < 4) return 2;
            if (a[1] == "extract")
            {
                var dict = new HashSet<string>(File.ReadAllLines(Arg(a, "--dict"), Encoding.UTF8)
                    .Select(x => x.Trim().ToLowerInvariant()).Where(x => x != ""));
                string text = File.ReadAllText(a[2], Encoding.UTF8);
                var found = VocabBuilder.Extract(new[] { text }, w => dict.Contains(w), Set(Arg(a, "--known")), Set(Arg(a, "--ignore")), 200);
                var o = new StringBuilder();
                foreach (var c in found) o.Append(c.Word).Append(" | ").Append(c.Kind).Append(" | ").Append(c.Count).Append('\n');
                File.WriteAllText(a[3], o.ToString(), new UTF8Encoding(false));
                return 0;
            }
            if (a[1] == "read")
            {
                string why;
                string t = DocReader.Read(a[2], out why);
                // On failure the output file still gets a note with the reason, and the exit code
                // is 1.
                File.WriteAllText(a[3], t == null ? "(not read: " + why + ")\n" : t, new UTF8Encoding(false));
                return t == null ? 1 : 0;
            }
            return 2;
        }
    }
}
