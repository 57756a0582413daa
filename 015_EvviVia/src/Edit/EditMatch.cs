using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EvviVia.Edit
{
    // Resolves an edit target against the text: the whole text, the
    // selection, what was last typed, a unit at or around the cursor, a
    // phrase, or a range from one phrase to another.
    internal static class EditMatch
    {
        /// <summary>
        /// A token is a run of letters or digits, with letter tails joined by either apostrophe, so
        /// "don't" is one token.
        /// </summary>
        private static readonly Regex RxTok = new Regex(@"[\p{L}\p{N}]+(?:['’][\p{L}]+)*",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// S and E are offsets into the text, E exclusive. N is lowercased with both apostrophes
        /// removed, so "Don’t" and "dont" compare equal.
        /// </summary>
        private static List<Tok> Tokens(string text)
        {
            var r = new List<Tok>();
            foreach (Match m in RxTok.Matches(text))
                r.Add(new Tok { S = m.Index, E = m.Index + m.Length,
                    N = m.Value.ToLowerInvariant().Replace("'", "").Replace("’", "") });
            return r;
        }

        // Spelled numbers become digits, so "fifty four" compares as 54.
        // A tens word followed by a unit word is folded into one number.
        private static List<Tok> Norm(List<Tok> t)
        {
            var r = new List<Tok>();
            for (int i = 0; i < t.Count; i++)
            {
                int v = EditCommands.ParseCount(t[i].N);
                // Tokens already starting with a digit keep their text. "a", "an", "single",
                // "couple" and "few" stay words, so phrases like "a word" still match as written.
                if (v >= 0 && !Regex.IsMatch(t[i].N, @"^\d") && t[i].N != "a" && t[i].N != "an"
                    && t[i].N != "single" && t[i].N != "couple" && t[i].N != "few")
                {
                    int s = t[i].S;
                    int e = t[i].E;
                    // Only a round tens word from twenty up absorbs a spelled unit from one to
                    // nine. "fifty four" becomes one token 54 spanning both words, while "ten
                    // four" and "fifty 4" stay two tokens.
                    if (v >= 20 && v % 10 == 0 && i + 1 < t.Count)
                    {
                        int u = EditCommands.ParseCount(t[i + 1].N);
                        if (u >= 1 && u <= 9 && !Regex.IsMatch(t[i + 1].N, @"^\d"))
                        {
                            v += u;
                            e = t[i + 1].E;
                            i++;
                        }
                    }
                    r.Add(new Tok { S = s, E = e, N = v.ToString() });
                }
                else r.Add(t[i]);
            }
            return r;
        }

        // ---- fuzzy phrase matching: for misheard words ----------------------

        // edit distance between two words
        private static int Lev(string a, string b)
        {
            // Two rows suffice because each row depends only on the one before it.
            var prev = new int[b.Length + 1];
            var cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                    cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1),
                                      prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                // After the swap, prev holds the row just computed, so the result is read from
                // prev.
                var tmp = prev; prev = cur; cur = tmp;
            }
            return prev[b.Length];
        }

        // two spellings of the same word: a shared prefix, a small edit
        // distance, or the same sound key
        private static bool Similar(string a, string b)
        {
            if (a == b) return true;
            // Words under four letters match only exactly, so short words never match one another
            // fuzzily.
            if (a.Length < 4 || b.Length < 4) return false;
            var s = a.Length <= b.Length ? a : b;
            var l = a.Length <= b.Length ? b : a;
            // A prefix counts only when the shorter word has at least five letters and the longer
            // adds at most three, as with "connect" and "connected".
            if (s.Length >= 5 && l.StartsWith(s, StringComparison.Ordinal)
                              && l.Length - s.Length <= 3)
                return true;
            // The allowed distance is a third of the shorter length, at least 1. "colour" and
            // "color" differ by 1 and pass, and words of 6 to 8 letters allow 2.
            if (Lev(a, b) <= Math.Max(1, Math.Min(a.Length, b.Length) / 3)) return true;
            // the shared sound filter, for words starting with the same letter
            return a[0] == b[0]
                && Dictation.DictText.PhoneKey(a) == Dictation.DictText.PhoneKey(b);
        }

        // find a phrase in the text: exact matches first, fuzzy ones otherwise
        private static List<Span> FindPhrase(string text, string phrase, out bool fuzzy)
        {
            fuzzy = false;
            var res = new List<Span>();
            // Both sides are normalised alike, so spelled and written numbers compare equal. An
            // empty phrase or text gives no match, and fuzzy stays false.
            var q = Norm(Tokens(phrase));
            var tt = Norm(Tokens(text));
            if (q.Count == 0 || tt.Count == 0) return res;
            Exact(tt, q, res);
            // "a word" / "the word" is how people speak a single unit; when
            // nothing matched as written, the determiner is part of the
            // reference, not the text to find
            if (res.Count == 0 && q.Count > 1
                && System.Text.RegularExpressions.Regex.IsMatch(q[0].N, @"^(?:the|a|an)$"))
            {
                // Reached only with two or more words, so the shortened phrase is never empty. The
                // fuzzy search below also works on the shortened phrase.
                q.RemoveAt(0);
                Exact(tt, q, res);
            }
            if (res.Count > 0) return res;

            // nothing matched as written: find windows that match it within
            // one token (one dropped or split word), then keep only the match
            // in which the MOST of the phrase's own words still match
            var sims = new List<KeyValuePair<int, Span>>(); // missed, span
            int n = q.Count;
            // Window lengths run from one token fewer to one more than the phrase, never below 1.
            for (int len = Math.Max(1, n - 1); len <= n + 1; len++)
                for (int i = 0; i + len <= tt.Count; i++)
                {
                    int missed = -1;
                    if (len == n)
                    {
                        missed = 0;
                        for (int k = 0; k < n && missed >= 0; k++)
                        {
                            if (tt[i + k].N == q[k].N) continue;
                            // A word that is only similar costs one miss, and a dissimilar word
                            // rejects the window.
                            if (Similar(tt[i + k].N, q[k].N)) missed++; else missed = -1;
                        }
                    }
                    else
                    {
                        // joined or split words: the concatenations are compared
                        string ws = "", pw = "";
                        for (int k = 0; k < len; k++) ws += tt[i + k].N;
                        for (int k = 0; k < n; k++) pw += q[k].N;
                        // A window of another length is compared as one joined string and costs
                        // one miss, so "note book" matches "notebook".
                        if (ws.Length >= 4 && Similar(ws, pw)) missed = 1;
                    }
                    if (missed >= 0 && missed <= n)
                        sims.Add(new KeyValuePair<int, Span>(missed,
                            new Span(tt[i].S, tt[i + len - 1].E - tt[i].S)));
                }
            if (sims.Count == 0) return res;

            int best = int.MaxValue;
            foreach (var kv in sims) best = Math.Min(best, kv.Key);
            // Only windows with the fewest misses survive. Windows were collected shortest first,
            // then left to right, so of two overlapping windows the shorter or earlier one is
            // kept.
            foreach (var kv in sims)
            {
                if (kv.Key != best) continue;
                bool overlaps = false;
                foreach (var r in res)
                    if (kv.Value.Start < r.End && r.Start < kv.Value.End) { overlaps = true; break; }
                if (!overlaps) res.Add(kv.Value);
            }
            res.Sort((x, y) => x.Start.CompareTo(y.Start));
            fuzzy = res.Count > 0;
            return res;
        }

        private static void Exact(List<Tok> tt, List<Tok> q, List<Span> res)
        {
            for (int i = 0; i + q.Count <= tt.Count; i++)
            {
                bool ok = true;
                for (int k = 0; k < q.Count && ok; k++) ok = tt[i + k].N == q[k].N;
                // The span runs from the first token's start to the last token's end, so
                // punctuation between the words is included. Overlapping occurrences are all
                // added.
                if (ok) res.Add(new Span(tt[i].S, tt[i + q.Count - 1].E - tt[i].S));
            }
        }

        // order matches for the scope, nearest first
        private static List<Span> Order(List<Span> all, int selS, int selE, string scope)
        {
            var r = new List<Span>();
            foreach (var s in all)
            {
                // Previous keeps matches ending at or before the selection start, and next keeps
                // those starting at or after its end. Any other scope keeps all.
                if (scope == "previous" && s.End > selS) continue;
                if (scope == "next" && s.Start < selE) continue;
                r.Add(s);
            }
            Func<Span, int> dist = s => s.Start >= selE ? s.Start - selE
                                      : s.End <= selS ? selS - s.End : 0;
            r.Sort((x, y) =>
            {
                int c = dist(x).CompareTo(dist(y));
                // Distance is 0 for a match touching or inside the selection. With the caret at
                // 10, matches 4..8 and 12..16 are both 2 away, and 12..16 comes first.
                return c != 0 ? c : -x.Start.CompareTo(y.Start); // later one wins a tie
            });
            return r;
        }

        // ---- units: segments (paragraph/line/sentence) and words ------------

        // Segments of any unit. "line" is aliased to paragraph by the callers.
        // Paragraphs are the runs between line breaks, trimmed; the breaks
        // themselves belong to no segment.
        private static List<Span> Segments(string text, string unit)
        {
            var r = new List<Span>();
            int i = 0;
            // Both \r and \n count as breaks, so \r\n pairs and blank lines never yield an empty
            // paragraph.
            while (i < text.Length)
            {
                while (i < text.Length && (text[i] == '\n' || text[i] == '\r')) i++;
                int s = i;
                while (i < text.Length && text[i] != '\n' && text[i] != '\r') i++;
                int e = i;
                while (e > s && char.IsWhiteSpace(text[e - 1])) e--;
                while (s < e && char.IsWhiteSpace(text[s])) s++;
                if (e > s) r.Add(new Span(s, e - s));
            }
            if (unit != "sentence") return r;

            // split a paragraph into sentences: ends at . ! or ? followed by
            // space or the segment end. A trailing unfinished fragment counts
            // as a sentence, so every nonblank paragraph has at least one.
            var sentences = new List<Span>();
            foreach (var p in r)
            {
                string seg = text.Substring(p.Start, p.Len);
                int from = 0;
                // A sentence ends at a run of . ! or ?, optionally followed by closing quotes or
                // brackets, and then whitespace or the paragraph end. "3.5" does not split.
                foreach (Match m in Regex.Matches(seg, @"[.!?]+[""')\]]*(?=\s|$)"))
                {
                    int to = m.Index + m.Length;
                    if (to <= from) continue;
                    AddTrim(sentences, seg, p.Start, from, to);
                    from = to;
                }
                if (from < seg.Length) AddTrim(sentences, seg, p.Start, from, seg.Length);
            }
            return sentences;
        }

        private static void AddTrim(List<Span> l, string seg, int baseAt, int from, int to)
        {
            while (from < to && char.IsWhiteSpace(seg[from])) from++;
            while (to > from && char.IsWhiteSpace(seg[to - 1])) to--;
            // baseAt turns offsets within the paragraph into offsets in the whole text.
            if (to > from) l.Add(new Span(baseAt + from, to - from));
        }

        private static MatchResult Err(string why) { return new MatchResult { Error = why }; }
        private static MatchResult One(Span s) { var r = new MatchResult(); r.Spans.Add(s); return r; }

        // "previous two paragraphs", "next character"
        private static MatchResult UnitSpan(string text, int selS, int selE, string scope, int n, string unit)
        {
            // A count below one is taken as one.
            if (n < 1) n = 1;
            if (unit == "character" && scope != "nth")
            {
                if (scope == "previous")
                {
                    // This is clamped at the text start, so five previous characters with the
                    // caret at 2 give two.
                    int a = Math.Max(0, selS - n);
                    if (selS - a <= 0) return Err("there is nothing before the cursor");
                    return One(new Span(a, selS - a));
                }
                if (scope == "next")
                {
                    int b = Math.Min(text.Length, selE + n);
                    if (b - selE <= 0) return Err("there is nothing after the cursor");
                    return One(new Span(selE, b - selE));
                }
                return Err("a character needs previous or next");
            }
            if (scope == "nth" && unit == "character")
            {
                if (n > text.Length) return Err("the text has no character " + n);
                return One(new Span(n - 1, 1));
            }
            if (scope == "nth" && unit == "word")
            {
                // Words are counted from 1 over the raw tokens, without folding spelled numbers.
                var all = Tokens(text);
                if (n > all.Count) return Err("the text has only " + all.Count + " words");
                return One(new Span(all[n - 1].S, all[n - 1].E - all[n - 1].S));
            }
            if (scope == "nth")
            {
                var all = Segments(text, unit == "line" ? "paragraph" : unit);
                if (n > all.Count)
                    return Err("the text has only " + all.Count + " " + unit + (all.Count == 1 ? "" : "s"));
                return One(all[n - 1]);
            }
            // For the current word, only the selection start is used, and a caret at either edge
            // of a word counts as inside it.
            if (unit == "word")
            {
                var all = Tokens(text);
                if (scope == "previous")
                {
                    // Words starting before the selection count, so a word the caret is inside is
                    // taken whole, up to its end.
                    var prev = all.FindAll(x => x.S < selS);
                    if (prev.Count == 0) return Err("there is no word before the cursor");
                    int w0 = Math.Max(0, prev.Count - n);
                    return One(new Span(prev[w0].S, prev[prev.Count - 1].E - prev[w0].S));
                }
                if (scope == "next")
                {
                    var nx = all.FindAll(x => x.E > selE);
                    if (nx.Count == 0) return Err("there is no word after the cursor");
                    int w1 = Math.Min(nx.Count, n) - 1;
                    // If the caret is inside the first following word, only its rest is taken. In
                    // "hello world" with the caret at 2, the next word is "llo".
                    int hi = Math.Max(nx[0].S, selE);
                    return One(new Span(hi, nx[w1].E - hi));
                }
                foreach (var x in all)
                    if (x.S <= selS && selS <= x.E)
                        return One(new Span(x.S, x.E - x.S));
                return Err("the cursor is not in a word");
            }
            var seg = Segments(text, unit == "line" ? "paragraph" : unit);
            if (scope == "previous")
            {
                // Only segments ending at or before the selection start count, so the one holding
                // the caret is not among the previous ones.
                var prev = seg.FindAll(x => x.End <= selS);
                if (prev.Count == 0) return Err("there is no " + unit + " before the cursor");
                int first = Math.Max(0, prev.Count - n);
                return One(new Span(prev[first].Start, prev[prev.Count - 1].End - prev[first].Start));
            }
            if (scope == "next")
            {
                var nx = seg.FindAll(x => x.Start >= selE);
                if (nx.Count == 0) return Err("there is no " + unit + " after the cursor");
                int last = Math.Min(nx.Count, n) - 1;
                return One(new Span(nx[0].Start, nx[last].End - nx[0].Start));
            }
            // the segment the cursor is in
            foreach (var s in seg)
                if (s.Start <= selS && selS < s.End) return One(s);
            // a caret sitting at the end of one paragraph and the start of the
            // next belongs to the earlier one
            foreach (var s in seg)
                if (s.End == selS) return One(s);
            return Err("the cursor is not in a " + unit);
        }

        // ---- the entry point --------------------------------------------------

        // saidLen is the length of what was last typed into the field, used
        // by "delete that" and the like; pass 0 when it is unknown.
        public static MatchResult Resolve(string text, int selStart, int selLen, EditTarget t, int saidLen = 0)
        {
            text = text ?? "";
            // Null text becomes empty and the selection is clamped into the text, so later spans
            // stay in range.
            selStart = Math.Max(0, Math.Min(text.Length, selStart));
            selLen = Math.Max(0, Math.Min(text.Length - selStart, selLen));
            int selE = selStart + selLen;
            switch (t.Kind)
            {
                case TargetKind.All:
                    if (text.Length <= 0) return Err("there is no text");
                    return One(new Span(0, text.Length));
                case TargetKind.That:
                    if (selLen <= 0) return Err("nothing is selected");
                    return One(new Span(selStart, selLen));
                case TargetKind.Said:
                    // With a unit given, what was said is taken as that many units before the
                    // cursor.
                    if (t.Unit != "")
                        return UnitSpan(text, selStart, selE, "previous", t.Count, t.Unit);
                    // the last saidLen characters before the cursor, taken
                    // only when nothing is selected and they fit before it
                    if (saidLen > 0 && selLen == 0 && saidLen <= selStart)
                        return One(new Span(selStart - saidLen, saidLen));
                    return Err("I do not know what you said last in this field");
                case TargetKind.Unit:
                    return UnitSpan(text, selStart, selE, t.Scope, t.Count, t.Unit);
                case TargetKind.Range:
                {
                    bool f1, f2;
                    var starts = Order(FindPhrase(text, t.Phrase, out f1), selStart, selE, "");
                    if (starts.Count == 0) return Err("I could not find \"" + t.Phrase + "\"");
                    var ends = FindPhrase(text, t.To, out f2);
                    foreach (var s in starts)
                    {
                        Span? end = null;
                        // Starts are tried nearest the caret first, each paired with the closest
                        // end phrase starting at or after its end. The first start that has an end
                        // wins, and the span covers both phrases whole.
                        foreach (var e in ends)
                            if (e.Start >= s.End && (end == null || e.Start < end.Value.Start))
                                end = e;
                        if (end != null)
                        {
                            var rr = One(new Span(s.Start, end.Value.End - s.Start));
                            rr.Fuzzy = f1 || f2;
                            return rr;
                        }
                    }
                    return Err("I found \"" + t.Phrase + "\" but not \"" + t.To + "\" after it");
                }
                default:
                {
                    bool fuzzy;
                    var all = FindPhrase(text, t.Phrase, out fuzzy);
                    var ord = Order(all, selStart, selE, t.Scope);
                    // Order drops matches only for previous or next, so the second message arises
                    // only for those scopes.
                    if (ord.Count == 0)
                        return Err(all.Count == 0
                            ? "I could not find \"" + t.Phrase + "\""
                            : "I found \"" + t.Phrase + "\" but not " + (t.Scope == "previous" ? "before" : "after") + " the cursor");
                    var r = new MatchResult { Fuzzy = fuzzy };
                    r.Spans.AddRange(ord);
                    return r;
                }
            }
        }

        /// <summary>
        /// S and E are character offsets, E exclusive. N is the form used for comparison.
        /// </summary>
        private sealed class Tok { public int S, E; public string N; }
    }
}
