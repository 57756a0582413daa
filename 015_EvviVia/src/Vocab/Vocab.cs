/*
 * Finds names and unusual words in plain text and ranks them as candidates. Extract first removes
 * links and mail addresses, then splits the rest into tokens. For each word it keeps a Stat
 * counting capitalised uses at and away from sentence starts, lower-case uses and each spelling.
 * In the same pass it joins neighbouring capitalised words into runs and records runs of two or
 * three as name groups. Groups are then filtered and their part counts gathered, so single words
 * can have those uses taken off before they are judged by kind, dictionary and counts. All
 * candidates are sorted by score and cut to max.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvviVia.Vocab
{
    //  WHAT COUNTS AS A WANTED WORD (two ways)
    //	  1. A capital letter that is not at the start of a sentence.
    //	     A capital right after a full stop is not proof of anything,
    //	     so "Good morning" does not add Good.
    //	  2. A word that is not in the dictionary but is all
    //	     lower case and shows up more than once.

    //	WHAT ONE WORD ADDS
    internal sealed class Candidate
    {
        public string Word = "";
        public string Kind = "";
        public int Count;
        public string Example = "";
        /// <summary>
        /// Used only to order the final list; a higher score comes first.
        /// </summary>
        public double Score;
    }

    //	LOOKS THROUGH FINISHED TEXT FOR THE NAMES AND ODD WORDS.
    //	THE DICTIONARY IS PASSED IN, SO IT CAN BE TESTED BY ITSELF.
    internal static class VocabBuilder
    {
        //	A LINK OR A MAIL ADDRESS -- STRIP THEM FIRST SO THE CAPITALS
        //	ARE NOT COUNTED.
        static readonly Regex RxUrl = new Regex(@"(?:https?://|www\.)\S+|\b[\w.+-]+@[\w-]+(?:\.[\w-]+)+\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(5));

        //	A RUN OF LETTERS, WITH THE MARKS INSIDE A WORD KEPT TOGETHER
        //	(Pro'Total, Heather-Ann).
        static readonly Regex RxTok = new Regex(@"[\p{L}\p{N}](?:[\p{L}\p{N}'’._\-]*[\p{L}\p{N}])?",
            RegexOptions.Compiled, TimeSpan.FromSeconds(5));

        //	CAPITALS THAT ARE NOT NAMES: ORDINARY WORDS, CODES AND DAYS.
        static readonly HashSet<string> Stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "I", "I'm", "I'll", "I've", "I'd", "Mr", "Mrs", "Ms", "Dr", "Prof", "Sir",
            "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun", "AM", "PM", "OK", "Ok",
            "TV", "US", "UK", "EU", "AND", "THE", "FOR", "NOT", "BUT", "YOU", "ARE",
            "WAS", "ALL", "NEW", "ONE", "TWO", "CEO", "FAQ", "PDF", "USA", "ASAP",
            "FYI", "RSVP", "etc", "eg", "ie", "Monday", "Tuesday", "Wednesday",
            "Thursday", "Friday", "Saturday", "Sunday", "January", "February", "March",
            "April", "May", "June", "July", "August", "September", "October",
            "November", "December", "Hello", "Hi", "Dear", "Thanks", "Thank",
            "Regards", "Best", "Cheers", "Yes", "No", "Please", "Sorry",
            "Sincerely", "Yours",
        };

        //	WHAT IS COUNTED FOR ONE WORD OR ONE GROUP OF NAME WORDS.
        sealed class Stat
        {
            /// <summary>
            /// Capitalised uses away from a sentence start; Initial counts the ones at a start.
            /// </summary>
            public int Mid;
            public int Initial;
            /// <summary>
            /// Uses spelled wholly in lower case.
            /// </summary>
            public int Lower;
            public int Total;
            /// <summary>
            /// For each position in a name group, up to three parts: how often that part stood away
            /// from or at a sentence start.
            /// </summary>
            public int[] PartMid = new int[3];
            public int[] PartInit = new int[3];
            public string Kind = "";
            public string Example = "";
            /// <summary>
            /// How often each exact spelling was seen; the most frequent one becomes the
            /// candidate's form.
            /// </summary>
            public readonly Dictionary<string, int> Forms = new Dictionary<string, int>();
        }

        /// <summary>
        /// Drops a trailing possessive, so Sarah's and Sarah’s both count as Sarah, then trims any
        /// marks left at the end.
        /// </summary>
        static string Strip(string t)
        {
            if (t.EndsWith("'s") || t.EndsWith("’s")) t = t.Substring(0, t.Length - 2);
            return t.TrimEnd('.', '\'', '’', '-', '_');
        }

        /// <summary>
        /// True only if there is at least one letter and every letter is upper case: 42 gives
        /// false, A1B gives true.
        /// </summary>
        static bool AllUpper(string w)
        {
            bool letter = false;
            foreach (char c in w) if (char.IsLetter(c)) { letter = true; if (!char.IsUpper(c)) return false; }
            return letter;
        }

        //	ONLY THE FIRST LETTER IS A CAPITAL.
        static bool IsCapitalized(string w) =>
            w.Length >= 2 && char.IsUpper(w[0])
            && w.Skip(1).All(c => !char.IsLetter(c) || char.IsLower(c))
            && w.Any(char.IsLower);

        /// <summary>
        /// isWord says whether a lower-case word is in the dictionary. Words and groups found in
        /// known or ignore, compared in lower case, are never returned. max caps the length of the
        /// list.
        /// </summary>
        public static List<Candidate> Extract(IEnumerable<string> texts, Func<string, bool> isWord, ISet<string> known, ISet<string> ignore, int max = 200)
        {
            // Words are keyed in lower case; groups are keyed by the joined name, ignoring case.
            var words = new Dictionary<string, Stat>(StringComparer.OrdinalIgnoreCase);
            var groups = new Dictionary<string, Stat>(StringComparer.OrdinalIgnoreCase);
            foreach (string text in texts)
            {
                if (string.IsNullOrEmpty(text)) continue;
                // A link becomes a space, so its pieces do not join the words on either side.
                string clean = RxUrl.Replace(text, " ");
                MatchCollection toks = RxTok.Matches(clean);
                // The current run of capitalised words, whether each one stood at a sentence
                // start, and where the run began in clean. A new run is made for each text, so a
                // run never crosses from one text to the next.
                var runStarts = new List<bool>();
                var run = new List<string>();
                int runAt = -1;
                for (int n = 0; n < toks.Count; n++)
                {
                    Match m = toks[n];
                    string w = Strip(m.Value);
                    //	A NUMBER, A VERSION CODE OR A HASH BREAKS A NAME AND IS NOT COUNTED.
                    if (w.Length < 2 || w.Length > 30 || Regex.IsMatch(w, @"^[\d.,_\-]+$") || Regex.IsMatch(w, "^[0-9a-fA-F]{8,}$"))
                    {
                        run.Clear();
                        continue;
                    }
                    bool atStart = IsSentenceStart(clean, m.Index);
                    string key = w.ToLowerInvariant();
                    if (!words.TryGetValue(key, out Stat st))
                    {
                        st = new Stat();
                        words[key] = st;
                    }
                    st.Total++;
                    st.Forms.TryGetValue(w, out int seen);
                    st.Forms[w] = seen + 1;
                    // Only the first sighting supplies the example.
                    if (st.Example == "") st.Example = Snip(clean, m.Index, m.Length);
                    string kind = KindOf(w);
                    // A later non-empty kind replaces an earlier one.
                    if (kind != "") st.Kind = kind;
                    // Acronyms and camel-case words fall into neither branch: NASA and iPhone add
                    // to Total but not to Mid, Initial or Lower.
                    if (IsCapitalized(w) || kind == "" && char.IsUpper(w[0]))
                    {
                        if (atStart) st.Initial++; else st.Mid++;
                    }
                    else if (w == key) st.Lower++;

                    // Stop words never start or extend a run, so Dr Jane Smith gives the run Jane
                    // Smith.
                    if (IsCapitalized(w) && !Stop.Contains(w))
                    {
                        if (run.Count == 0)
                        {
                            runAt = m.Index;
                            runStarts.Clear();
                        }
                        run.Add(w);
                        runStarts.Add(atStart);
                        // more is true when the next token is also a capitalised non-stop word
                        // with no punctuation or line break in between. While it holds, the run
                        // grows and nothing is recorded.
                        bool more = n + 1 < toks.Count && IsCapitalized(Strip(toks[n + 1].Value)) && !Stop.Contains(Strip(toks[n + 1].Value))
                            && !Regex.IsMatch(clean.Substring(m.Index + m.Length, Math.Max(0, toks[n + 1].Index - m.Index - m.Length)), @"[.!?,;:\n]");
                        var parts = new List<string>(run);
                        var partStarts = new List<bool>(runStarts);
                        //	A DICTIONARY WORD THAT ONLY STARTS THE SENTENCE IS NOT PART OF THE NAME.
                        while (parts.Count > 0 && partStarts[0] && isWord(parts[0].ToLowerInvariant()))
                        {
                            parts.RemoveAt(0);
                            partStarts.RemoveAt(0);
                        }
                        // A run is recorded once, at its last word, and only if two or three parts
                        // remain. Yesterday Heather Smith at a sentence start becomes Heather
                        // Smith when yesterday is a dictionary word; a run of four is not
                        // recorded.
                        if (!more && parts.Count >= 2 && parts.Count <= 3)
                        {
                            string name = string.Join(" ", parts.ToArray());
                            if (!groups.TryGetValue(name, out Stat gs))
                            {
                                gs = new Stat { Kind = "name" };
                                groups[name] = gs;
                            }
                            gs.Total++;
                            gs.Mid++;
                            for (int p = 0; p < parts.Count && p < 3; p++)
                                if (partStarts[p]) gs.PartInit[p]++; else gs.PartMid[p]++;
                            // The example spans from the first word of the run, including any
                            // dropped leading words, to the last word.
                            if (gs.Example == "") gs.Example = Snip(clean, runAt, m.Index + m.Length - runAt);
                        }
                        if (!more) run.Clear();
                    }
                    else run.Clear();
                }
            }

            var found = new List<Candidate>();
            var partUse = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Stat> g in groups)
            {
                if (g.Value.Total < 1) continue;
                string lower = g.Key.ToLowerInvariant();
                bool listed = known.Contains(lower) || ignore.Contains(lower);
                string[] parts = g.Key.Split(' ');
                bool unknownPart = parts.Any(p => !isWord(p.ToLowerInvariant()));
                // A group is kept if it is in known or ignore, has a part missing from the
                // dictionary, or was seen three or more times. Grand Hotel seen twice, with both
                // parts dictionary words, is dropped.
                if (!(listed || unknownPart || g.Value.Total >= 3)) continue;
                // Each kept group, listed ones too, adds its uses per part under keys such as
                // Smith|t, Smith|m and Smith|i, so the single-word pass can take them off.
                for (int p = 0; p < parts.Length && p < 3; p++)
                {
                    string k = parts[p] + "|";
                    partUse.TryGetValue(k + "t", out int v);
                    partUse[k + "t"] = v + g.Value.Total;
                    partUse.TryGetValue(k + "m", out v);
                    partUse[k + "m"] = v + g.Value.PartMid[p];
                    partUse.TryGetValue(k + "i", out v);
                    partUse[k + "i"] = v + g.Value.PartInit[p];
                }
                // Listed groups feed partUse but are not returned. Heather Smith seen twice scores
                // 2 × 4 + 13 / 12 ≈ 9.08.
                if (!listed)
                    found.Add(new Candidate { Word = g.Key, Kind = "name", Count = g.Value.Total, Example = g.Value.Example, Score = g.Value.Total * 4.0 + g.Key.Length / 12.0 });
            }

            foreach (KeyValuePair<string, Stat> pair in words)
            {
                string key = pair.Key;
                Stat st = pair.Value;
                if (known.Contains(key) || ignore.Contains(key)) continue;
                // The most used spelling wins, and ties go to the one that comes first in ordinal
                // order, so Acme beats acme.
                string form = st.Forms.OrderByDescending(f => f.Value).ThenBy(f => f.Key, StringComparer.Ordinal).First().Key;
                if (Stop.Contains(form) || Stop.Contains(key)) continue;
                int total = st.Total, mid = st.Mid;
                //	USES ALREADY COUNTED INSIDE A NAME GROUP ARE NOT COUNTED AGAIN.
                if (partUse.TryGetValue(form + "|t", out int inGroups))
                {
                    partUse.TryGetValue(form + "|m", out int midInGroups);
                    total -= inGroups;
                    mid -= midInGroups;
                    // A word seen only inside kept groups is dropped here.
                    if (total < 1) continue;
                }
                string kind = st.Kind;
                double weight = 0;
                bool keep = false;
                bool inDict = isWord(key);
                // From here on, total and mid are the counts left after group uses are taken off.
                if (kind == "acronym")
                {
                    keep = !inDict || total >= 2;
                    weight = 3;
                }
                else if (kind == "camel")
                {
                    keep = true;
                    weight = 3.5;
                }
                else if (kind == "code")
                {
                    // Drops ordinals, sizes and times such as 21st, 5k and 10am, and letter-digit
                    // pairs such as a1. Also drops hyphenated words whose every part is a
                    // dictionary word or a number.
                    keep = !Regex.IsMatch(key, @"^(?:\d+(?:st|nd|rd|th|s|k|m|x|mb|gb|kb|am|pm)|[a-z]\d)$")
                        && (!key.Contains("-") || !key.Split('-').All(p => p.Length > 0 && (isWord(p) || Regex.IsMatch(p, @"^\d+$"))));
                    weight = 2.5;
                }
                else if (IsCapitalized(form) || char.IsUpper(form[0]))
                {
                    // A capitalised word not in the dictionary is kept once it is seen away from a
                    // sentence start, or twice anywhere.
                    if (!inDict && !form.Contains(" "))
                    {
                        keep = mid >= 1 || total >= 2;
                        weight = 3;
                        kind = "name";
                    }
                    else if (inDict && mid >= 3 && mid >= st.Lower * 2)
                    {
                        // A dictionary word counts as a name only when it is capitalised
                        // mid-sentence at least three times and at least twice as often as it
                        // appears in lower case. Rose with mid 4 and lower 2 passes; with lower 3
                        // it does not.
                        keep = true;
                        weight = 1;
                        kind = "name";
                    }
                }
                else if (!inDict && total >= 2 && key.Length >= 4 && Regex.IsMatch(key, "^[a-z]+$"))
                {
                    // A word of four or more plain letters, not in the dictionary, seen at least
                    // twice.
                    keep = true;
                    weight = 2;
                    kind = "rare";
                }
                // The score is uses times the kind's weight, plus up to 1 for length. Zorblat seen
                // twice as a name scores 2 × 3 + 7 / 12 ≈ 6.58.
                if (keep)
                    found.Add(new Candidate { Word = form, Kind = kind, Count = Math.Max(1, total), Example = st.Example, Score = Math.Max(1, total) * weight + Math.Min(form.Length, 12) / 12.0 });
            }
            // Equal scores are ordered by word, ignoring case.
            return found.OrderByDescending(r => r.Score).ThenBy(r => r.Word, StringComparer.OrdinalIgnoreCase).Take(max).ToList();
        }

        /// <summary>
        /// Checked in order. Two to six ASCII capitals is an acronym. A lower-case letter followed
        /// by a capital is camel (iPhone). Letters mixed with a digit, underscore, hyphen or dot is
        /// code, which takes in Heather-Ann.
        /// </summary>
        static string KindOf(string w)
        {
            if (Regex.IsMatch(w, "^[A-Z]{2,6}$")) return "acronym";
            if (Regex.IsMatch(w, "[a-z][A-Z]")) return "camel";
            if (Regex.IsMatch(w, @"\p{L}") && Regex.IsMatch(w, @"[\d_\-.]") && !Regex.IsMatch(w, @"^\p{L}+$")) return "code";
            return "";
        }

        /// <summary>
        /// Steps back over spaces, tabs, opening quotes, brackets and list marks. It then says yes
        /// at the very start of the text, or after . ! ? a line break, a colon or a bullet, so the
        /// word after "note: " counts as a sentence start.
        /// </summary>
        static bool IsSentenceStart(string text, int idx)
        {
            int i = idx - 1;
            while (i >= 0 && (text[i] == ' ' || text[i] == '\t' || text[i] == '"' || text[i] == '(' || text[i] == '\u201C'
                              || text[i] == '*' || text[i] == '#' || text[i] == '-' || text[i] == '>')) i--;
            if (i < 0) return true;
            char c = text[i];
            return c == '.' || c == '!' || c == '?' || c == '\n' || c == '\r' || c == ':' || c == '\u2022';
        }

        /// <summary>
        /// Takes 30 characters before the word and 35 after it, folds each run of whitespace into
        /// one space and adds ... where the text was cut.
        /// </summary>
        static string Snip(string text, int idx, int len)
        {
            int from = Math.Max(0, idx - 30);
            int to = Math.Min(text.Length, idx + len + 35);
            string s = Regex.Replace(text.Substring(from, to - from), @"\s+", " ").Trim();
            return (from > 0 ? "..." : "") + s + (to < text.Length ? "..." : "");
        }
    }
}
