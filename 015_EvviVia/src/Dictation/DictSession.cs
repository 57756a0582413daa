/*
 * Gathers transcription results for numbered audio chunks that can arrive out of order and turns
 * them, strictly in sequence, into operations appended to Out. Result cleans and stores a chunk
 * and End records the totals; both call Pump, which consumes ready chunks from the front, joins
 * their text into parts, applies scratch removals and inline edit commands, and in live mode types
 * finished parts. Once ended with every chunk in, Finish emits the closing operations, after which
 * Result and End do nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EvviVia.Dictation
{
    internal sealed class DictSession
    {
        private sealed class Chunk
        {
            public bool Done;
            public string Text = "";
            public long Gap = -1;
            public bool RemovePrev;
            public bool ExplicitEnd;
            public bool Inline;
        }
        public sealed class Op
        {
            public string Kind;
            public string Text;
        }
        private readonly DictText T;
        private readonly DictSettings S;
        private readonly DictProfile prof;
        /// <summary>
        /// Indexed by sequence number minus one; Get pads it with empty, not-done chunks so Pump
        /// waits at a gap.
        /// </summary>
        private readonly List<Chunk> chunks = new List<Chunk>();
        /// <summary>
        /// parts holds each chunk's joined text, pieces the exact strings sent as "I" with their
        /// separators, and soft marks a part whose successor joined across a soft boundary.
        /// </summary>
        private readonly List<string> parts = new List<string>();
        private readonly List<string> pieces = new List<string>();
        private readonly List<bool> soft = new List<bool>();
        private string prev = "";
        private int typed, flushed;
        /// <summary>
        /// undoPrev records a scratch that found no part to remove.
        /// </summary>
        private bool lastExplicit, undoPrev, finished;
        public readonly long Id;
        public readonly bool Live;
        public bool Ended;
        public bool Inline;
        public double Total;
        public int Peak;
        public int Failures;
        private DictProfile endProf;
        public int FailuresAtEnd, FlushedAtEnd;
        public readonly List<Op> Out = new List<Op>();
        public DictSession(DictSettings settings, DictProfile profile, long id, bool live) { S = settings; T = new DictText(settings); prof = profile; Id = id; Live = live; }
        public bool Finished { get { return finished; } }
        public int ChunkCount { get { return chunks.Count; } }
        private void Emit(string kind, string text) { Out.Add(new Op { Kind = kind, Text = text }); }
        private Chunk Get(int seq) { while (chunks.Count < seq) chunks.Add(new Chunk()); return chunks[seq - 1]; }
        /// <summary>
        /// CRLF is folded to LF first so it shows as one escaped \n, e.g. "a\r\nb\tc" renders as
        /// a\nb\tc with literal backslashes.
        /// </summary>
        public static string OpLine(Op o) { return o.Kind + " [" + o.Text.Replace("\r\n", "\n").Replace("\n", "\\n").Replace("\t", "\\t") + "]"; }
        /// <summary>
        /// A failed chunk still counts as done, with empty text, so it never blocks later chunks.
        /// </summary>
        public void Result(int seq, bool ok, string raw, long gap)
        {
            if (finished || seq < 1) return;
            Chunk c = Get(seq);
            c.Gap = gap;
            if (!ok) { c.Text = ""; Failures++; }
            else
            {
                bool ex; c.Text = T.CleanText(raw ?? "", 99, prof, 99999, out ex); c.ExplicitEnd = ex;
                c.RemovePrev = false;
                if (S.Scratch) { bool rp; c.Text = T.ApplyScratch(c.Text, out rp); c.RemovePrev = rp; }
                // A voice edit command counts only on the first chunk or right after a pause.
                c.Inline = Inline && Live && !c.RemovePrev && c.Text != "" && (gap >= 600 || seq == 1) && Edit.EditCommands.IsInline(c.Text);
            }
            c.Done = true; Pump();
        }
        /// <summary>
        /// Padding the list to count makes Pump wait until results for all count chunks have come
        /// in before Finish runs.
        /// </summary>
        public void End(double total, int peak, DictProfile finalProf, int count)
        {
            if (finished) return; Total = total; Peak = peak; Ended = true;
            if (finalProf != null) endProf = finalProf;
            if (count > 0) Get(count); Pump();
        }
        /// <summary>
        /// The output form of 1-based part k: SoftStrip applies when the part joined its successor
        /// softly or the next part starts with , . ; : ! or ?.
        /// </summary>
        private string PartOut(int k) { string x = parts[k - 1]; if ((soft.Count >= k && soft[k - 1]) || (k < parts.Count && Rx.IsMatch(parts[k], @"^[,.;:!?]"))) x = DictText.SoftStrip(x); return x; }
        /// <summary>
        /// No space before the first part, before a part starting with punctuation or a closing
        /// bracket, or after an opening bracket or newline.
        /// </summary>
        private string SepBefore(int k) { if (k <= 1) return ""; if (Rx.IsMatch(parts[k - 1], @"^[,.;:!?)\]]")) return ""; if (Rx.IsMatch(PartOut(k - 1), @"[(\[\n]$")) return ""; return " "; }
        private void LiveFlush()
        {
            while (flushed < parts.Count)
            {
                // While the session runs, the newest part is held back, since the next chunk can
                // still set its soft flag or start with punctuation.
                if (!(Ended) && flushed + 1 >= parts.Count) break;
                flushed++; string piece = SepBefore(flushed) + PartOut(flushed); pieces.Add(piece); Emit("I", piece);
            }
        }
        private void Pump()
        {
            while (typed < chunks.Count && chunks[typed].Done)
            {
                typed++; Chunk c = chunks[typed - 1];
                if (c.Inline)
                {
                    // A voice command between sentences: type everything held back, then apply the command now (the live text is
                    // caught up at this point, so backspaces land where they should).
                    while (flushed < parts.Count) { flushed++; string piece = SepBefore(flushed) + PartOut(flushed); pieces.Add(piece); Emit("I", piece); }
                    Emit("E", c.Text);
                    continue;
                }
                if (c.RemovePrev)
                {
                    if (parts.Count > 0)
                    {
                        string p = parts[parts.Count - 1]; parts.RemoveAt(parts.Count - 1);
                        // Drop the removed part's soft flag and clear the new last part's flag, as
                        // nothing follows it now.
                        if (soft.Count > parts.Count) soft.RemoveAt(soft.Count - 1);
                        if (soft.Count > 0) soft[soft.Count - 1] = false;
                        lastExplicit = false;
                        // The removed part was already typed, so its piece, separator included, is
                        // popped and emitted as "U".
                        if (flushed > parts.Count)
                        {
                            string dn = p; if (pieces.Count > 0) { dn = pieces[pieces.Count - 1]; pieces.RemoveAt(pieces.Count - 1); }
                            flushed = parts.Count; if (dn != "") Emit("U", dn);
                        }
                        prev = parts.Count > 0 ? parts[parts.Count - 1] : "";
                    }
                    else undoPrev = true;
                }
                string t = c.Text;
                if (t != "")
                {
                    // A soft boundary is tried only in English, after an earlier part that didn't
                    // end explicitly.
                    bool sb = parts.Count > 0 && !lastExplicit && S.English && T.SoftBoundary(parts[parts.Count - 1], (int)c.Gap);
                    while (soft.Count < parts.Count) soft.Add(false); if (parts.Count > 0) soft[parts.Count - 1] = sb;
                    t = T.JoinFix(prev, t, sb); prev = t; parts.Add(t); soft.Add(false); lastExplicit = c.ExplicitEnd;
                }
            }
            // Live pieces are typed unless the session ended under 2 seconds; a NaN total still
            // flushes because the test is negated.
            if (Live && (!Ended || !(Total < 2.0))) LiveFlush();
            if (!Ended)
            {
                StringBuilder u = new StringBuilder();
                foreach (string x in parts) { if (u.Length > 0) u.Append(' '); u.Append(x); }
                string all = u.ToString();
                // Over 60 characters, the preview shows an ellipsis plus the last 59 characters.
                if (all != "") Emit("H", "🎙\uFE0F " + (all.Length > 60 ? "…" + all.Substring(all.Length - 59) : all));
            }
            if (Ended && typed >= chunks.Count) Finish();
        }
        private void Finish()
        {
            finished = true;
            StringBuilder fb = new StringBuilder();
            for (int k = 1; k <= parts.Count; k++) fb.Append(SepBefore(k)).Append(PartOut(k));
            string final = fb.ToString();
            // A short (under 2 s), quiet (peak under 2500) recording whose whole text is one of
            // these phrases counts as no speech.
            bool nospeech = Total < 2.0 && Peak < 2500 && Rx.IsMatch(final, @"i)^(?:thank you|thanks|thanks for watching|thank you for watching|bye|you|okay|the end)[.!]*$");
            if (nospeech) final = "";
            string kind = final == "" && undoPrev ? "undoprev" : final == "" ? "empty" : "text";
            if (kind == "undoprev") Emit("X", "");
            else if (kind == "empty")
            {
                // Nothing was typed live, so a status is shown, worded by whether any chunk
                // failed.
                if (flushed == 0) { Emit("B", "fail"); Emit("S", Failures > 0 ? "coral|3000|⚠\uFE0F The AI engines weren't available: couldn't transcribe that" : "coral|1600|🎙\uFE0F Didn't catch that"); }
                else Emit("X", "");
            }
            else { Emit("X", ""); Emit("B", Failures > 0 ? "fail" : "done"); }
            // Held-back parts are typed now, then the tail from the end profile, or the session
            // profile if End gave none.
            if (kind == "text" && Live)
            {
                DictProfile ep = endProf ?? prof;
                while (flushed < parts.Count) { flushed++; string piece = SepBefore(flushed) + PartOut(flushed); pieces.Add(piece); Emit("I", piece); }
                string tail = T.Tail(ep); if (tail != "") Emit("I", tail);
            }
            Emit("F", kind + "|" + (kind == "text" ? final : ""));
            FailuresAtEnd = Failures; FlushedAtEnd = flushed;
        }
    }
}
