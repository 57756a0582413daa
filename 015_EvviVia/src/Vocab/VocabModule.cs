/*
 * Runs a vocabulary scan on request. OnEvent answers only "vocab.scan", hands the event's values
 * to Scan on a new background thread and returns at once. Scan gathers the typed text and the text
 * of the listed files, up to a character cap. It runs VocabBuilder.Extract with
 * EvviVia.Dictation.WinSpell.Valid as its dictionary test and posts a "vocab.result" carrying the
 * request id. Failures are caught and posted as a result with ok 0 and an error message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EvviVia.Vocab
{
    //	THE MODULE THAT ANSWERS "vocab.scan": IT READS THE GIVEN TEXT AND
    //	FILES ON A BACKGROUND THREAD AND POSTS THE CANDIDATES BACK.
    internal sealed class VocabModule : IProModule, IProEvents
    {
        /// <summary>
        /// The cap counts characters of string length, 8,388,608 of them, not bytes on disk.
        /// </summary>
        const long MaxChars = 8L * 1024 * 1024;

        /// <summary>
        /// Set by Start. Scan posts through it, so Start has to run before any event arrives.
        /// </summary>
        ProContext ctx;

        public string Id => "vocab";

        public void Start(ProContext c)
        {
            ctx = c;
            Log.Line("vocab module started");
        }

        public void Stop()
        {
        }

        public bool OnEvent(string name, Dictionary<string, object> v)
        {
            if (name != "vocab.scan") return false;
            var t = new Thread(() => Scan(v)) { IsBackground = true, Name = "vocab scan" };
            // The apartment state can only be set before the thread starts.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return true;
        }

        static HashSet<string> Set(string s) =>
            new HashSet<string>((s ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().ToLowerInvariant()).Where(x => x != ""));

        void Scan(Dictionary<string, object> v)
        {
            // Read before the try, so every failure result still carries the request id.
            long id = Json.Int(v, "id", 0L);
            try
            {
                var skipped = new List<string>();
                var texts = new List<string>();
                long total = 0;
                int files = 0;
                string typed = Json.Str(v, "text", "");
                if (typed != "") texts.Add(typed);
                foreach (string path in DocReader.Expand(Json.Str(v, "paths", "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries), 500, skipped))
                {
                    // Checked before each file: once the cap is reached, the remaining files are
                    // not read and one note says so.
                    if (total >= MaxChars)
                    {
                        skipped.Add("(more files were left out: about 8 MB of text per scan)");
                        break;
                    }
                    string why;
                    string body = DocReader.Read(path, out why);
                    if (body == null)
                    {
                        skipped.Add(Path.GetFileName(path) + ": " + why);
                        continue;
                    }
                    // A file that would pass the cap is cut to fit. With 8,000,000 characters
                    // already read, a 1,000,000-character file keeps its first 388,608.
                    long room = MaxChars - total;
                    if (body.Length > room)
                    {
                        body = body.Substring(0, (int)Math.Max(0L, room));
                        skipped.Add(Path.GetFileName(path) + ": only the first part was read (about 8 MB of text per scan)");
                    }
                    texts.Add(body);
                    total += body.Length;
                    files++;
                }
                HashSet<string> known = Set(Json.Str(v, "known", ""));
                HashSet<string> ignore = Set(Json.Str(v, "ignore", ""));
                List<Candidate> found = VocabBuilder.Extract(texts, w => EvviVia.Dictation.WinSpell.Valid(w, true), known, ignore, 200);
                var items = new StringBuilder();
                // Each item is one line of word, kind, count and example, separated by tabs. Tabs
                // and line breaks in the example become spaces so the fields stay apart.
                foreach (Candidate c in found)
                    items.Append(c.Word).Append('\t').Append(c.Kind).Append('\t').Append(c.Count).Append('\t')
                         .Append(c.Example.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ')).Append('\n');
                Log.Line("vocab scan " + id + ": " + files + " file(s), " + found.Count + " candidate(s)");
                // files counts the typed text as one more source. Only the first eight skipped
                // notes are sent, one per line.
                ctx.Core.Post("vocab.result", Json.Obj(new object[]
                {
                    "id", id, "ok", 1, "err", "", "files", files + (typed != "" ? 1 : 0),
                    "skipped", string.Join("\n", skipped.Take(8).ToArray()), "items", items.ToString()
                }));
            }
            catch (RegexMatchTimeoutException)
            {
                // The VocabBuilder patterns have five-second match timeouts, and a timeout ends
                // the scan here.
                Log.Line("vocab scan " + id + " failed: a document took too long");
                ctx.Core.Post("vocab.result", Json.Obj(new object[]
                {
                    "id", id, "ok", 0, "err", "a document is too complex to read (it took too long)", "files", 0, "skipped", "", "items", ""
                }));
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged and sent back.
                Log.Line("vocab scan " + id + " failed: " + ex.GetType().Name);
                ctx.Core.Post("vocab.result", Json.Obj(new object[]
                {
                    "id", id, "ok", 0, "err", "the scan failed (" + ex.GetType().Name + ")", "files", 0, "skipped", "", "items", ""
                }));
            }
        }
    }
}
