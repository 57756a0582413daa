/*
 * Finds likely secrets in OCR'ed text lines and returns padded rectangles around the words that
 * hold them. Each line's words are joined with single spaces while their character ranges are
 * recorded. The pattern list runs over the joined text, and each match is mapped back to the words
 * it overlaps, whose boxes are united. Words claimed by an earlier hit block any later overlapping
 * hit, so pattern order sets priority and the user's own words come last. Card matches must pass
 * Luhn, phone matches need 7–15 digits and must not read as a date or time, and key matches may
 * absorb following OCR fragments.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;

namespace SlyShot
{
    // Secret-detection hit: a secret found in OCR'ed screenshot text,
    // with its box around just the secret itself.
    internal sealed class SecretHit
    {
        /// <summary>
        /// Union of the matched words' OCR boxes, padded by Add.
        /// </summary>
        public RectangleF R;
        public string Kind; // email|key|card|iban|ip|phone|word
    }

    internal static class Secrets
    {
        private static KeyValuePair<string, Regex> P(string kind, string rx, bool ci = false)
        { return new KeyValuePair<string, Regex>(kind, new Regex(rx, ci ? RegexOptions.IgnoreCase : RegexOptions.None)); }
        /// <summary>
        /// Order matters: a word claimed by an earlier pattern blocks every later one on the same
        /// line. The card pattern takes 13–19 digits, each separator a single space or hyphen, with
        /// no digit directly before or after.
        /// </summary>
        private static readonly KeyValuePair<string, Regex>[] Pats = new[]
        {
            P("email", @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", true),
            P("key", @"(?:sk-[A-Za-z0-9_\-]{16,}|ghp_[A-Za-z0-9]{20,}|gh[ousr]_[A-Za-z0-9]{20,}|xox[abprs]-[A-Za-z0-9\-]{10,}|AKIA[0-9A-Z]{16}|AIza[0-9A-Za-z_\-]{30,})"),
            P("card", @"(?<!\d)(?:\d[ \-]?){12,18}\d(?!\d)"),
            P("iban", @"\b[A-Z]{2}\d{2}(?:[ ]?[A-Z0-9]){11,30}\b", true),
            P("ip", @"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b"),
            P("ip", @"\b(?:[0-9a-f]{1,4}:){3,7}[0-9a-f]{1,4}\b", true),
            P("phone", @"(?<![\w+])\+?\d[\d ().\-]{5,18}\d(?!\w)"),
            // Long hex run.
            P("key", @"\b[0-9a-fA-F]{32,}\b"),
            // Mixed [A-Za-z0-9+/=_-] token holding at least one digit and one letter
            // (hex keys, base64 material, long mixed IDs); lookarounds keep the run
            // and any '+'/'-'-joined neighbours out, so "1234567890" and plain words
            // never hit.
            P("key", @"(?<![A-Za-z0-9+/=_\-])(?=[A-Za-z0-9+/=_\-]*\d)(?=[A-Za-z0-9+/=_\-]*[A-Za-z])[A-Za-z0-9+/=_\-]{24,}"),
        };
        // Dates, times and clock readings look exactly like phone numbers;
        // numeric starts are rejected (letter months like "12 May" stay in).
        private static readonly Regex DateTime = new Regex(
            @"^\d{4}[-./]\d{1,2}[-./]\d{1,2}|^\d{1,2}[-./]\d{1,2}[-./]\d{2,4}(?:\D|$)|^\d{1,2}[:.]\d{2}(?:[:.]\d{2})?$");

        public static List<SecretHit> Find(List<OcrLine> lines, IEnumerable<string> ownWords)
        {
            var hits = new List<SecretHit>();
            // Own words are trimmed and blank ones dropped; a null list counts as empty.
            var own = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(ownWords ?? new string[0], delegate(string w) { return w.Trim(); }), delegate(string w) { return w.Length > 0; }));
            foreach (var L in lines)
            {
                var sb = new System.Text.StringBuilder();
                // Each word's inclusive char range in the joined string.
                var spans = new List<System.Tuple<int, int, OcrWord>>();
                foreach (var w in L.Words)
                {
                    // With single-space joins and inclusive ranges, words "ab" and "cde" become
                    // "ab cde" with spans (0,1) and (3,5).
                    if (sb.Length > 0) sb.Append(' ');
                    spans.Add(System.Tuple.Create(sb.Length, sb.Length + w.T.Length - 1, w));
                    sb.Append(w.T);
                }
                string txt = sb.ToString();
                // Start offsets of words already claimed; shared by all patterns and own words of
                // this line and reset for each line.
                var taken = new HashSet<int>();
                foreach (var P in Pats)
                    foreach (Match mt in P.Value.Matches(txt))
                    {
                        if (mt.Length == 0) continue;
                        if (P.Key == "card" && !Luhn(mt.Value)) continue;
                        if (P.Key == "phone")
                        {
                            int digs = System.Linq.Enumerable.Count(mt.Value, delegate(char c) { return char.IsDigit(c); });
                            // Counting only digits makes separators free, so "+1 (555) 123-4567"
                            // counts 11 digits; fewer than 7 or more than 15 is dropped.
                            if (digs < 7 || digs > 15 || DateTime.IsMatch(mt.Value.Trim())) continue;
                        }
                        int hitEnd = mt.Index + mt.Length - 1;
                        // Only key hits may grow past the match end into following OCR fragments.
                        if (P.Key == "key") hitEnd = Extend(spans, hitEnd);
                        Add(hits, spans, mt.Index, hitEnd, P.Key, taken);
                    }
                // User's own blur words
                foreach (string w in own)
                {
                    int s = 0;
                    // Case-insensitive and non-overlapping; a match inside a longer word still
                    // marks that whole word.
                    while ((s = txt.IndexOf(w, s, StringComparison.OrdinalIgnoreCase)) >= 0)
                    {
                        Add(hits, spans, s, s + w.Length - 1, "word", taken);
                        s += w.Length;
                    }
                }
            }
            return hits;
        }

        // A long unbroken key often OCRs as a separated continuation: absorb
        // spans that follow a long token with a tight gap, chaining links.
        private static int Extend(List<System.Tuple<int, int, OcrWord>> spans, int b)
        {
            // Looks for the span ending exactly at b; a match ending mid-word finds none and b is
            // returned unchanged. Each link needs a key-like next word with a horizontal gap of at
            // most 0.6 times the taller word's height, e.g. 12 pixels for 20-pixel words; b then
            // moves to that word's end and the scan continues, chaining links until one fails.
            for (int i = 0; i + 1 < spans.Count; i++)
            {
                if (spans[i].Item2 != b) continue;
                OcrWord a = spans[i].Item3, c = spans[i + 1].Item3;
                if (!KeyPart.IsMatch(c.T)) break;
                if (c.R.Left - a.R.Right > 0.6f * Math.Max(a.R.Height, c.R.Height)) break;
                b = spans[i + 1].Item2;
            }
            return b;
        }

        // Padded box around the spans touching a..b; skipped when one is already taken.
        private static void Add(List<SecretHit> hits, List<System.Tuple<int, int, OcrWord>> spans, int a, int b, string kind, HashSet<int> taken)
        {
            // Spans whose inclusive range overlaps a..b, including words only partly covered by
            // the match.
            var used = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(spans, delegate(System.Tuple<int, int, OcrWord> sp) { return sp.Item2 >= a && sp.Item1 <= b; }));
            // All or nothing: one already-claimed word drops the whole hit, and none of its words
            // get claimed.
            if (used.Count == 0 || System.Linq.Enumerable.Any(used, delegate(System.Tuple<int, int, OcrWord> sp) { return taken.Contains(sp.Item1); })) return;
            foreach (var sp in used) taken.Add(sp.Item1);
            float left = System.Linq.Enumerable.Min(used, delegate(System.Tuple<int, int, OcrWord> sp) { return sp.Item3.R.Left; }), top = System.Linq.Enumerable.Min(used, delegate(System.Tuple<int, int, OcrWord> sp) { return sp.Item3.R.Top; }),
                right = System.Linq.Enumerable.Max(used, delegate(System.Tuple<int, int, OcrWord> sp) { return sp.Item3.R.Right; }), bottom = System.Linq.Enumerable.Max(used, delegate(System.Tuple<int, int, OcrWord> sp) { return sp.Item3.R.Bottom; });
            // Padding is 15% of the union's height, rounded, but at least 2; a 20-pixel-high union
            // gets 3.
            float pad = Math.Max(2, (float)Math.Round((bottom - top) * 0.15));
            hits.Add(new SecretHit { R = RectangleF.FromLTRB(left - pad, top - pad, right + pad, bottom + pad), Kind = kind });
        }

        public static bool Luhn(string txt)
        {
            int[] d = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(txt, delegate(char c) { return char.IsDigit(c); }), delegate(char c) { return c - '0'; }));
            // Only the digits count, and only 13 to 19 of them are accepted.
            if (d.Length < 13 || d.Length > 19) return false;
            int sum = 0; bool dbl = false;
            // From the right, every second digit is doubled, minus 9 when above 9. Example:
            // 4111111111111111 sums 8 + 7·2 + 8 = 30, a multiple of 10, so it passes.
            for (int i = d.Length - 1; i >= 0; i--) { int v = d[i]; if (dbl) { v *= 2; if (v > 9) v -= 9; } sum += v; dbl = !dbl; }
            return sum % 10 == 0;
        }

        // Noun phrase of a hit kind, singular or plural by count.
        public static string Plural(string kind, int n)
        {
            // Unknown kinds, "word" among them, fall to the default phrase.
            switch (kind)
            {
                case "email": return n == 1 ? "e-mail address" : "e-mail addresses";
                case "key": return n == 1 ? "key" : "keys";
                case "card": return n == 1 ? "card number" : "card numbers";
                case "iban": return n == 1 ? "IBAN" : "IBANs";
                case "ip": return n == 1 ? "IP address" : "IP addresses";
                case "phone": return n == 1 ? "phone number" : "phone numbers";
                default: return n == 1 ? "word of yours" : "words of yours";
            }
        }

        /// <summary>
        /// A whole OCR word of at least two characters from the key alphabet; used by Extend to
        /// accept a continuation fragment.
        /// </summary>
        private static readonly Regex KeyPart = new Regex(@"^[A-Za-z0-9_+/=\-]{2,}$");
    }
}
