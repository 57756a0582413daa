using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EvviVia.Dictation
{
    //! Tester entries, reachable only through hidden switches. The same folder of clips measures
    //! the decisions, byte for byte, and the sections the recorder would cut, and where.
    internal static class DictCli
    {
        /// <summary>
        /// Only newlines are escaped, so each result stays on one output line; null prints as
        /// empty.
        /// </summary>
        private static string Esc(string s) { return (s ?? "").Replace("\n", "\\n"); }

        //! Drive the engine path as DictationModule.Run does, against a port the caller owns.
        //! Does not touch ProContext or the host event bus.
        public static int EngineTest(string[] a)
        {
            // Fewer than four arguments returns 2: port, audio file and output file come at 1..3.
            if (a.Length < 4) return 2;
            var prompt = ""; var lang = ""; var task = "";
            // Options are read from index 4. A flag in last place, with no value after it, is
            // ignored.
            for (int i = 4; i + 1 < a.Length; i++)
                if (a[i] == "--prompt") prompt = a[i + 1];
                else if (a[i] == "--lang") lang = a[i + 1];
                else if (a[i] == "--task") task = a[i + 1];
            var r = EngineClient.Transcribe(int.Parse(a[1]), File.ReadAllBytes(a[2]),
                prompt, lang, CancellationToken.None, "json", task).GetAwaiter().GetResult();
            File.WriteAllText(a[3], "status=" + r.Status + " err=" + r.Error + "\nbody=" + r.Body + "\n",
                new UTF8Encoding(false));
            // Exit code 0 only for status 200, 1 for any other status, 2 for bad usage.
            return r.Status == 200 ? 0 : 1;
        }

        //! Feed one WAV through the same Vad the recorder runs, in device sized reads, with
        //! arrival times 250 ms apart, and write the sections it would cut.
        //! No microphone is opened and nothing is sent, so this proves the section paths.
        public static int RecorderTest(string[] a)
        {
            if (a.Length < 3) return 2;
            string ini = null;
            int pause = -1, mn = -1, mx = -1;
            for (int i = 3; i + 1 < a.Length; i++)
            {
                if (a[i] == "--ini") ini = a[i + 1];
                else if (a[i] == "--pause") pause = int.Parse(a[i + 1]);
                else if (a[i] == "--min") mn = int.Parse(a[i + 1]);
                else if (a[i] == "--max") mx = int.Parse(a[i + 1]);
            }
            var st = DictSettings.FromIni(ini);
            var bytes = File.ReadAllBytes(a[1]);
            // Audio data is read from byte 44 on. A file shorter than that gives n = 0 and no
            // reads.
            var n = Math.Max(0, bytes.Length - 44);
            var v = new Vad(n + 64000)
            {
                PauseMs = pause > 0 ? pause : st.PauseMs,
                ChunkMinMs = mn > 0 ? mn : st.ChunkMinMs,
                ChunkMaxMs = mx > 0 ? mx : st.ChunkMaxMs,
                Stream = true,
            };
            var sb = new StringBuilder();
            sb.Append("setup pause=").Append(v.PauseMs).Append(" min=").Append(v.ChunkMinMs)
              .Append(" max=").Append(v.ChunkMaxMs).Append('\n');
            int seam = 0, got = 0, off = 0;
            while (off < n)
            {
                // Reads are at most 8000 bytes and trimmed to even length. With 1 byte left the
                // length becomes 0 and the loop stops, so a trailing odd byte is never fed.
                var len = Math.Min(8000, n - off); len -= len % 2;
                if (len <= 0) break;
                got++;
                // The first read is stamped 1,000,250, the second 1,000,500, and so on.
                long at = 1000000 + got * 250L;
                v.Feed(bytes, 44 + off, len, at);
                if (v.Cut != 0)
                {
                    var ck = v.CutChunk(at);
                    // A pending cut may still yield no chunk; only real chunks are numbered.
                    if (ck != null)
                    {
                        seam++;
                        sb.Append("chunk ").Append(seam).Append(" from=").Append(ck.From)
                          .Append(" to=").Append(ck.To).Append(" gap=").Append(ck.GapBefore).Append('\n');
                    }
                }
                off += len;
            }
            sb.Append("end n=").Append(v.N).Append(" peakAll=").Append(v.PeakAll)
              .Append(" noise=").Append(v.Noise).Append(" heard=").Append(v.Heard ? 1 : 0)
              .Append(" commitFrom=").Append(v.CommitFrom).Append('\n');
            File.WriteAllText(a[2], sb.ToString(), new UTF8Encoding(false));
            return 0;
        }

        //! The live path end to end. The input is a script: "n" opens a session, "r seq gap text" is a
        //! transcription for the chunk with that seam gap (-1 for the tail), "f seq gap" a failed one,
        //! "e total peak" stops. "#prof ..." sets the profile the session will record. The output is
        //! every operation Out would have been given, so a test decides by reading.
        public static int SessionRun(string[] a)
        {
            if (a.Length < 4) return 2;
            string ini = null;
            for (int i = 4; i + 1 < a.Length; i++) if (a[i] == "--ini") ini = a[i + 1];
            var st = DictSettings.FromIni(ini);
            var prof = DictProfile.Parse("");
            DictSession s = null;
            var sb = new StringBuilder();
            foreach (var line in File.ReadAllText(a[2], new UTF8Encoding(false)).Split('\n'))
            {
                var l = line.TrimEnd('\r');
                // Blank and "##" lines are neither run nor echoed. "##" is tested first, so
                // "##prof" stays a comment.
                if (Rx.Trim(l) == "" || l.StartsWith("##", StringComparison.Ordinal)) continue;
                // A profile line applies to sessions opened after it and to every later "e" line.
                if (l.StartsWith("#prof", StringComparison.Ordinal)) { prof = DictProfile.Parse(Rx.Trim(l.Substring(5))); continue; }
                sb.Append("> ").Append(l).Append('\n');
                if (l[0] == 'n')
                {
                    //! "live=1" on the line for a live session, "inline=1" to edit in place.
                    s = new DictSession(st, prof, 1, l.Contains("live=1"));
                    // Both switches are found anywhere on the line.
                    s.Inline = l.Contains("inline=1");
                }
                else if (s != null && l[0] == 'r')
                {
                    // Text may contain spaces and gap may be negative: "r 3 -1 two words" gives
                    // seq 3, gap -1, text "two words".
                    var m = Regex.Match(l, @"^r (\d+) (-?\d+) (.*)$");
                    s.Result(int.Parse(m.Groups[1].Value), true, m.Groups[3].Value,
                        long.Parse(m.Groups[2].Value));
                }
                else if (s != null && l[0] == 'f')
                {
                    var p = l.Split(' ');
                    s.Result(int.Parse(p[1]), false, "", long.Parse(p[2]));
                }
                else if (s != null && l[0] == 'e')
                {
                    var p = l.Split(' ');
                    // The total is parsed with the invariant culture; count is always 0 here.
                    s.End(double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
                        int.Parse(p[2]), prof, 0);
                }
                // Operations are printed and cleared after every line, so each appears under the
                // line that caused it.
                if (s != null) { foreach (var o in s.Out) sb.Append(DictSession.OpLine(o)).Append('\n'); s.Out.Clear(); }
            }
            File.WriteAllText(a[3], sb.ToString(), new UTF8Encoding(false));
            return 0;
        }

        public static int Run(string[] a)
        {
            if (a.Length < 4) return 2;
            // "session" is dispatched before the general file and output handling.
            if (a[1] == "session") return SessionRun(a);
            var mode = a[1];
            var file = a[2];
            var outp = a[3];
            string ini = null;
            for (int i = 4; i + 1 < a.Length; i++) if (a[i] == "--ini") ini = a[i + 1];
            var t = new DictText(DictSettings.FromIni(ini));
            var prof = DictProfile.Parse("");
            var sb = new StringBuilder();
            bool endOut; bool did; string gw;
            foreach (var line in File.ReadAllText(file, new UTF8Encoding(false)).Split('\n'))
            {
                var l = line.TrimEnd('\r');
                if (Rx.Trim(l) == "" || l.StartsWith("##", StringComparison.Ordinal)) continue;
                if (l.StartsWith("#prof", StringComparison.Ordinal)) { prof = DictProfile.Parse(Rx.Trim(l.Substring(5))); continue; }
                switch (mode)
                {
                    case "clean":
                        // Fixed level and age values are used, so every line is judged alike;
                        // cleanq sets them per line.
                        var r = t.CleanText(l, 99.0, prof, 99999, out endOut);
                        sb.Append(l).Append(" => ").Append(Esc(r)).Append(endOut ? "   [explicit end]" : "").Append('\n');
                        break;
                    case "cleanq":
                        //! "dB|ageMs|text" lets one pass carry a session state; a scratch or paste
                        //! verdict depends on how loud and how recent the chunk before it was.
                        var q = l.Split(new char[] { '|' }, 3);
                        var rq = t.CleanText(q[2], double.Parse(q[0], System.Globalization.CultureInfo.InvariantCulture),
                            prof, int.Parse(q[1]), out endOut);
                        sb.Append(l).Append(" => ").Append(Esc(rq)).Append(endOut ? "   [explicit end]" : "").Append('\n');
                        break;
                    case "scratch":
                        var sc = t.ApplyScratch(l, out did);
                        sb.Append(l).Append(" => ").Append(Esc(sc)).Append(did ? "   [takes back previous]" : "").Append('\n');
                        break;
                    case "soft":
                        var p = l.Split(new char[] { '|' }, 3);
                        bool soft = t.SoftBoundary(p[0], int.Parse(p[1]));
                        sb.Append(l).Append(" => soft=").Append(soft ? "yes" : "no")
                          .Append(" typed=[").Append(Esc((soft ? DictText.SoftStrip(p[0]) : p[0]) + " " + t.JoinFix(p[0], p[2], soft))).Append("]\n");
                        break;
                    case "join":
                        var j = l.Split(new char[] { '|' }, 2);
                        sb.Append(l).Append(" => ").Append(Esc(t.JoinFix(j[0], j[1], false))).Append('\n');
                        break;
                    case "shape":
                        sb.Append(l).Append(" => [").Append(Esc(DictText.Shape(l, prof) + t.Tail(prof))).Append("]\n");
                        break;
                    case "transform":
                        //! "mode|text", with \n written as the two characters backslash n.
                        var tr = l.Split(new char[] { '|' }, 2);
                        // Esc turns the resulting newlines back into backslash n, so the output
                        // stays on one line.
                        sb.Append(l).Append(" => ").Append(Esc(DictText.Transform(tr[1].Replace("\\n", "\n"), tr[0]))).Append('\n');
                        break;
                    case "guard":
                        var gd = l.Split(new char[] { '|' }, 2);
                        gw = DictText.PolishGuard(gd[0], gd[1]);
                        sb.Append(l).Append(" => ").Append(gw == "" ? "(ok)" : gw).Append('\n');
                        break;
                    case "fuzzy":
                        var fz = l.Split(new char[] { '|' }, 2);
                        var terms = new System.Collections.Generic.List<string>();
                        foreach (var w in fz[1].Split(';')) if (Rx.Trim(w) != "") terms.Add(Rx.Trim(w));
                        sb.Append(l).Append(" => ").Append(Esc(t.FuzzyTerms(fz[0], terms))).Append('\n');
                        break;
                    case "spell":
                        //! One word through the checker. When the two answers disagree the checker
                        //! could not decide, and the output says so with its last error.
                        sb.Append(l).Append(" => ")
                          .Append(WinSpell.Valid(l, true) == WinSpell.Valid(l, false)
                                ? (WinSpell.Valid(l, false) ? "yes" : "no")
                                : "unknown " + WinSpell.LastError)
                          .Append('\n');
                        break;
                    case "phone":
                        sb.Append(l).Append(" => ").Append(DictText.PhoneKey(l)).Append('\n');
                        break;
                    case "polishini":
                        //! "model|input" through the assembler with the configured terms.
                        var pin = l.Split(new char[] { '|' }, 2);
                        sb.Append(l).Append(" => ").Append(t.PolishBody(pin[0], pin[1], t.PolishTerms())).Append('\n');
                        break;
                    case "polishbody":
                        //! "model|input|term;term", one operation with the wording it is followed by.
                        var pb = l.Split(new char[] { '|' }, 3);
                        var preset = new System.Collections.Generic.List<string>();
                        if (pb.Length > 2) foreach (var w in pb[2].Split(';')) if (Rx.Trim(w) != "") preset.Add(Rx.Trim(w));
                        sb.Append(l).Append(" => ").Append(t.PolishBody(pb[0], pb[1], preset)).Append('\n'); break;
                    // An unknown mode returns 2 and no output file is written.
                    default: return 2;
                }
            }
            // Output is written only after every line has run, so a line that throws leaves no
            // file.
            File.WriteAllText(outp, sb.ToString(), new UTF8Encoding(false));
            return 0;
        }
    }
}
