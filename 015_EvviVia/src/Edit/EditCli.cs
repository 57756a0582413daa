/*
 * A test driver that reads an input file line by line and writes each line back followed by " => "
 * and a result. The result comes from the mode named in the second argument. "parse" prints the
 * parsed intent, and "inline" prints yes or no. "sim" splits the line on " || " into a marked
 * source and a command, runs the simulation, and prints the marked result with its match count.
 */
using System;
using System.IO;
using System.Text;

namespace EvviVia.Edit
{
    /// <summary>
    /// Runs parse/inline/sim over the lines of an input file and writes one
    /// result line per input line. Only for tests.
    /// </summary>
    internal static class EditCli
    {
        public static int Run(string[] a)
        {
            // The mode is read from a[1], the input path from a[2] and the output path from a[3],
            // and a[0] is not read. The method returns 2 when arguments are missing and 0
            // otherwise.
            if (a.Length < 4) return 2; // parse|inline|sim <in> <out>
            var sb = new StringBuilder();
            foreach (var raw in File.ReadAllLines(a[2], Encoding.UTF8))
            {
                var line = raw.TrimEnd();
                // Blank lines and lines starting with "##" produce no output line at all.
                if (line == "" || line.StartsWith("##")) continue;
                sb.Append(line).Append(" => ");
                if (a[1] == "parse") sb.Append(EditCommands.Parse(line));
                else if (a[1] == "inline") sb.Append(EditCommands.IsInline(line.Length > 3 ? line.Substring(3) : line) ? "yes" : "no");
                else if (a[1] == "sim")
                {
                    // A sim line reads "source || command". The command starts 4 characters after
                    // the separator's index.
                    int m = line.IndexOf(" || ");
                    // The newline is appended here because continue skips the newline at the end
                    // of the loop.
                    if (m < 0) { sb.Append("err bad line"); sb.Append('\n'); continue; }
                    int s, l;
                    // Unmark yields the plain source text, along with the selection start and
                    // length through the out parameters.
                    var src = EditSim.Unmark(line.Substring(0, m), out s, out l);
                    var intent = EditCommands.Parse(line.Substring(m + 4));
                    var r = EditSim.Run(src, s, l, intent, 0, 0);
                    if (!r.Ok) sb.Append("err ").Append(r.Message);
                    else sb.Append(EditSim.Mark(r.Text, r.SelStart, r.SelLen)).Append("  [").Append(r.Matches).Append(r.Matches == 1 ? " match" : " matches").Append(r.Fuzzy ? ", fuzzy" : "").Append(']');
                }
                else sb.Append("?");
                sb.Append('\n');
            }
            // new UTF8Encoding(false) writes the output without a byte order mark.
            File.WriteAllText(a[3], sb.ToString(), new UTF8Encoding(false));
            return 0;
        }
    }
}
