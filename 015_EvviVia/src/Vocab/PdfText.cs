using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace EvviVia.Vocab {
    // A small, dependency-free reader for the text of a PDF. It walks the file itself (object
    // streams / xrefs, /FlateDecode, the content-stream operators, the font encodings), which needs
    // <c>System.IO.Compression</c> for the deflate and nothing else.
    //
    // Defensive throughout: a person's PDF is untrusted. Every read is bounded (a body object, a
    // stream, and the whole extraction), a malformed or circular file can only ever yield a short or
    // empty result — never a throw, never a hang — and the function reports why it got nothing.
    internal static class PdfText {
        private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.GetEncoding(28591); // bytes <-> chars 1:1
        private static readonly System.Text.Encoding Cp1252 = System.Text.Encoding.GetEncoding(1252);
        private const int MaxStream = 20 * 1024 * 1024;      // a decoded stream (content, or an xref/object stream)

        private static int ToInt(double d) {
            // NaN, negatives and anything over 2e9 become -1, which callers treat as absent. 2e9
            // stays below int.MaxValue, and 3.7 gives 3.
            return (double.IsNaN(d) || d < 0 || d > 2e9) ? -1 : (int)d;
        }
        private static T Get<T>(Dictionary<string, object> d, string k) where T : class {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v as T : null;
        }
        // an object, with references followed; null when one cannot be followed
        private static object Res(Doc doc, object o) {
            // At most eight hops are followed, so a chain of references that loops back on itself
            // ends in null. Objects are keyed by number alone.
            for (int i = 0; i < 8; i++) { var r = o as Ref; if (r == null) return o; if (!doc.Obj.TryGetValue(r.N, out o)) return null; }
            return null;
        }
        private static Dictionary<string, object> DictOf(Doc doc, object o) {
            o = Res(doc, o);
            // A stream stands for its dictionary, so resources or fonts given as streams are still
            // read.
            var s = o as Stm; if (s != null) return s.D;
            return o as Dictionary<string, object>;
        }

        // ---------------------------------------------------------------------------------------

        private sealed class Ref { public int N; }                      // 12 0 R
        private sealed class Kw { public string V; }                    // a PDF name or an operator
        private sealed class PStr { public byte[] B; }                  // a string operand
        private sealed class Stm { public Dictionary<string, object> D; public int Start, Len; }   // decoded lazily

        private sealed class Doc {
            public string S;                                            // the file, as Latin-1 (1 char = 1 byte)
            public byte[] B;
            public Dictionary<int, object> Obj = new Dictionary<int, object>();
            public Dictionary<int, Font> Fonts = new Dictionary<int, Font>();
            public int Undecodable;                                     // text we could not turn into characters
            public long Decoded;
            public long WidthEntries;                                   // /W entries across all fonts (a bound)
            public Stopwatch Clock = Stopwatch.StartNew();
        }

        // A tokeniser for PDF *syntax* — used for the file's body (object definitions) and for content
        // streams. Strings may nest parentheses and carry escapes; dictionaries and arrays nest.
        private sealed class Lex {
            public string S; public int I;
            public Lex(string s, int i) { S = s; I = i; }
            static bool IsWs(char c) { return c == ' ' || c == '\n' || c == '\r' || c == '\t' || c == 12 || c == 0; }
            static bool IsDelim(char c) { return IsWs(c) || c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '/' || c == '%' || c == '{' || c == '}'; }
            public void Ws() {
                while (I < S.Length) {
                    char c = S[I];
                    if (IsWs(c)) { I++; continue; }
                    if (c == '%') { while (I < S.Length && S[I] != '\n' && S[I] != '\r') I++; continue; }
                    break;
                }
            }
            // A value: a number, a name, a string, an array, a dictionary, or null (an operator).
            public object Value(int depth = 0) {
                Ws();
                // Nesting beyond 40 yields null without consuming anything.
                if (I >= S.Length || depth > 40) return null;
                char c = S[I];
                if (c == '<' && I + 1 < S.Length && S[I + 1] == '<') {
                    I += 2;
                    var d = new Dictionary<string, object>();
                    while (true) {
                        Ws();
                        if (I >= S.Length) break;
                        if (S[I] == '>' && I + 1 < S.Length && S[I + 1] == '>') { I += 2; break; }
                        var k = Value(depth + 1);
                        var name = k as string;                        // a dictionary's keys are names
                        // A key that is not a name is dropped without consuming a value for it. A
                        // null key, at the end of input or too deep, ends the dictionary.
                        if (name == null || name.Length < 2 || name[0] != '/') {
                            if (k == null) break; continue;
                        }
                        // Keys are stored without the slash. Name values keep it, so comparisons
                        // elsewhere are against "/Page", "/FlateDecode" and so on.
                        d[name.Substring(1)] = Value(depth + 1);
                    }
                    return d;
                }
                if (c == '[') {
                    I++;
                    var a = new List<object>();
                    while (true) {
                        Ws();
                        if (I >= S.Length) break;
                        if (S[I] == ']') { I++; break; }
                        int before = I;
                        var v = Value(depth + 1);
                        if (I == before) I++;                          // never spin on a stray delimiter (e.g. an unmatched '>')
                        if (v == null && I >= S.Length) break;
                        if (a.Count < 1000000) a.Add(v);               // a huge array must not run away in memory
                    }
                    return a;
                }
                if (c == '(') return new PStr { B = Literal() };
                if (c == '<') return new PStr { B = Hex() };
                if (c == '/') {
                    I++;
                    var sb = new System.Text.StringBuilder("/");
                    while (I < S.Length && !IsDelim(S[I])) {
                        // A #xx escape stands for one byte, so /A#20B reads as "/A B".
                        if (S[I] == '#' && I + 2 < S.Length && Uri.IsHexDigit(S[I + 1]) && Uri.IsHexDigit(S[I + 2])) {
                            sb.Append((char)Convert.ToInt32(S.Substring(I + 1, 2), 16)); I += 3;
                        } else { sb.Append(S[I++]); }
                    }
                    return sb.ToString();
                }
                // A lone closer is consumed and returned as an operator, so content parsing drops
                // the operands before it instead of stalling.
                if (c == ')' || c == '>' || c == ']' || c == '{' || c == '}') { I++; return new Kw { V = "" + c }; }  // a stray
                // a number, or an operator / keyword
                int b = I; while (I < S.Length && !IsDelim(S[I])) I++;
                if (I == b) { I++; return null; }
                var tok = S.Substring(b, I - b);
                double d2;
                if (double.TryParse(tok, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d2)) {
                    if (tok.IndexOf('.') < 0 && d2 >= 0) {             // "12 0 R" is an indirect reference
                        int mark = I; Ws(); int start = I;
                        while (I < S.Length && S[I] >= '0' && S[I] <= '9') I++;
                        // The R must stand alone, so "0 0 RG" stays three operands and does not
                        // become a reference. With no match, the position goes back to just after
                        // the first number.
                        if (I > start) { Ws(); if (I < S.Length && S[I] == 'R' && (I + 1 >= S.Length || IsDelim(S[I + 1])) ) { I++; return new Ref { N = (int)d2 }; } }
                        I = mark;
                    }
                    return d2;
                }
                return new Kw { V = tok };
            }
            public byte[] Literal() {
                // Balanced parentheses belong to the string; only the unmatched closer ends it. An
                // unterminated string runs to the end of the input.
                var b = new List<byte>(); int depth = 0; I++; depth = 1;
                while (I < S.Length) {
                    char c = S[I++];
                    if (c == '\\' && I < S.Length) {
                        char e = S[I++];
                        switch (e) {
                            case 'n': b.Add(10); break; case 'r': b.Add(13); break; case 't': b.Add(9); break;
                            case 'b': b.Add(8); break; case 'f': b.Add(12); break;
                            // A backslash before a line break joins the lines: CR, LF or CR LF add
                            // nothing.
                            case '\r': if (I < S.Length && S[I] == '\n') I++; break;
                            case '\n': break;
                            default:
                                if (e >= '0' && e <= '7') {
                                    int o = e - '0';
                                    // Up to three octal digits are read and the value is cut to a
                                    // byte, so \101 gives 0x41 and \777 gives 0xFF.
                                    for (int k = 0; k < 2 && I < S.Length && S[I] >= '0' && S[I] <= '7'; k++) o = o * 8 + (S[I++] - '0');
                                    b.Add((byte)o);
                                } else b.Add((byte)e);
                                break;
                        }
                    } else if (c == '(') { depth++; b.Add((byte)c); }
                    else if (c == ')') { depth--; if (depth == 0) break; b.Add((byte)c); }
                    else b.Add((byte)c);
                }
                return b.ToArray();
            }
            public byte[] Hex() {
                var b = new List<byte>(); I++;
                int hi = -1;
                while (I < S.Length) { char c = S[I++]; if (c == '>') break; if (!Uri.IsHexDigit(c)) continue;
                    int v = Convert.ToInt32(c.ToString(), 16); if (hi < 0) hi = v; else { b.Add((byte)(hi * 16 + v)); hi = -1; } }
                // An odd count of digits is padded with 0, so <414> gives 0x41 0x40.
                if (hi >= 0) b.Add((byte)(hi * 16));
                return b.ToArray();
            }
        }

        // ---------------------------------------------------------------------------------------
        // the file: header, objects, object streams, the page tree
        // ---------------------------------------------------------------------------------------

        private static void ReadObjects(Doc doc) {
            string s = doc.S;
            // 1. every top-level "N G obj ... endobj", except those inside an object stream (taken second).
            var defRx = new System.Text.RegularExpressions.Regex(@"(?<![0-9])(\d{1,7})\s+(\d{1,5})\s+obj\b");
            int pos = 0;
            var streams = new List<Stm>();
            var objStms = new List<int>();
            while (pos < s.Length) {
                var m = defRx.Match(s, pos);
                // The 15-second ceiling runs from when the Doc was created and is shared by every
                // phase.
                if (!m.Success || doc.Clock.ElapsedMilliseconds > 15000) break;
                int n = int.Parse(m.Groups[1].Value);
                var l = new Lex(s, m.Index + m.Length);
                var head = l.Value();
                pos = Math.Max(l.I, m.Index + m.Length);
                var dict = head as Dictionary<string, object>;
                if (dict != null) {
                    l.Ws();
                    if (String.CompareOrdinal(s, l.I, "stream", 0, 6) == 0) {
                        int p = l.I + 6;
                        // One CR and one LF after the keyword belong to it, not to the data.
                        if (p < s.Length && s[p] == '\r') p++;
                        if (p < s.Length && s[p] == '\n') p++;
                        int len = -1;
                        var lenObj = dict.ContainsKey("Length") ? dict["Length"] : null;
                        if (lenObj is double) len = ToInt((double)lenObj);
                        else if (lenObj is Ref) { var r = Res(doc, lenObj); if (r is double) len = ToInt((double)r); }
                        bool plausible = false;
                        if (len >= 0 && (long)p + len <= s.Length) {
                            int q = p + len;
                            while (q < s.Length && (s[q] == '\r' || s[q] == '\n' || s[q] == ' ')) q++;      // the END keyword is never skipped
                            // The advertised length is used only when it lands on endstream after
                            // nothing but CR, LF and spaces.
                            plausible = String.CompareOrdinal(s, q, "endstream", 0, 9) == 0;
                        }
                        if (!plausible) {
                            // a bad or a compressed stream length: take it up to the next endstream
                            int e = s.IndexOf("endstream", p, StringComparison.Ordinal);
                            len = (e < 0) ? s.Length - p : e - p;
                            while (len > 0 && (s[p + len - 1] == '\r' || s[p + len - 1] == '\n')) len--;
                        }
                        var st = new Stm { D = dict, Start = p, Len = len };
                        doc.Obj[n] = st; streams.Add(st);
                        objStms.Add(n);
                        // skip past the stream body: one that never ends as advertised costs nothing
                        pos = p + Math.Max(len, 0);
                        continue;
                    }
                }
                // A later top-level definition of the same number replaces an earlier one, as it
                // does for streams.
                if (head != null) doc.Obj[n] = head;
            }
            // 2. the objects hidden in the object streams (later definitions do not override a real one)
            foreach (var st in streams) {
                if (Get<string>(st.D, "Type") != "/ObjStm") continue;
                var data = Decode(doc, st);
                if (data == null) continue;
                string t = Latin1.GetString(data);
                double? nObj = st.D.ContainsKey("N") ? st.D["N"] as double? : null;
                double? first = st.D.ContainsKey("First") ? st.D["First"] as double? : null;
                // N and First must be direct numbers; given as references, they make the stream be
                // skipped.
                if (nObj == null || first == null) continue;
                int count = ToInt(nObj.Value), head0 = ToInt(first.Value);
                if (count < 0 || head0 < 0) continue;
                var l = new Lex(t, 0);
                var pairs = new List<int[]>();
                // The header holds N pairs of object number and offset, the offsets relative to
                // /First. No more than 20000 pairs are read.
                for (int i = 0; i < count && i < 20000; i++) {
                    var num = l.Value() as double?; var off = l.Value() as double?;
                    if (num == null || off == null) break;
                    int o = ToInt(num.Value); int p = ToInt(off.Value);
                    if (o < 0 || p < 0) break;
                    pairs.Add(new[] { o, p });
                }
                long budget = 50L * 1024 * 1024;                       // the summed length of these objects
                foreach (var pr in pairs) {
                    if (doc.Clock.ElapsedMilliseconds > 15000 || budget < 0) break;
                    // Step one already holds every top-level definition, so an object stream can
                    // only add numbers not yet seen. Among object streams, the first to define a
                    // number keeps it.
                    if (doc.Obj.ContainsKey(pr[0])) continue;            // a real definition wins
                    long at = head0 + (long)pr[1];
                    if (at >= t.Length) continue;
                    var pl = new Lex(t, (int)at);
                    var v = pl.Value();
                    budget -= Math.Max(1, pl.I - (int)at);                // so one object stream cannot monopolise the time
                    if (v != null) doc.Obj[pr[0]] = v;
                }
            }
        }

        // ---------------------------------------------------------------------------------------
        // decompression
        // ---------------------------------------------------------------------------------------

        private static byte[] Decode(Doc doc, Stm stm) {
            // Start and Len are offsets found in the Latin-1 string. They index the byte array
            // unchanged because that code page maps each byte to the char of the same value.
            byte[] data = new byte[stm.Len]; Buffer.BlockCopy(doc.B, stm.Start, data, 0, stm.Len);
            var filter = Res(doc, stm.D.ContainsKey("Filter") ? stm.D["Filter"] : null);
            var names = new List<string>();
            if (filter is string) names.Add((string)filter);
            else if (filter is List<object>) foreach (var o in (List<object>)filter) { var f = Res(doc, o) as string; if (f != null) names.Add(f); }
            // Filters apply in the order listed. A stream with none is returned as stored.
            foreach (var f in names) {
                if (f == "/FlateDecode" || f == "/Fl") {
                    // A zlib stream needs its two header bytes and at least one more.
                    if (data.Length < 3) return null;
                    try {
                        using (var inp = new MemoryStream(data, 2, data.Length - 2))                 // skip the 2-byte zlib header
                        using (var ds = new DeflateStream(inp, CompressionMode.Decompress))
                        using (var outp = new MemoryStream()) {
                            var buf = new byte[65536]; int n;
                            // Reading in 64 KB pieces checks the limits as the output grows,
                            // before a highly compressed stream has been inflated in full.
                            while ((n = ds.Read(buf, 0, buf.Length)) > 0) {
                                // Decoded counts every byte ever inflated, including streams later
                                // rejected, so the 200 MB limit is a whole-file total.
                                outp.Write(buf, 0, n); doc.Decoded += n;
                                // one stream cannot yield more than this, and the file cannot yield more than that
                                if (outp.Length > MaxStream || doc.Decoded > 200L * 1024 * 1024 || doc.Clock.ElapsedMilliseconds > 15000) return null;
                            }
                            data = outp.ToArray();
                        }
                        continue;
                    } catch (InvalidDataException) { return null; }
                }
                if (f == "/ASCIIHexDecode" || f == "/AHx") {
                    var b = new List<byte>(); int hi = -1;
                    foreach (byte ch in data) { char c = (char)ch; if (c == '>') break; if (!Uri.IsHexDigit(c)) continue;
                        int v = Convert.ToInt32(c.ToString(), 16); if (hi < 0) hi = v; else { b.Add((byte)(hi * 16 + v)); hi = -1; } }
                    data = b.ToArray(); continue;
                }
                return null;           // an image or another compression: nothing to read
            }
            return data;
        }

        // ---------------------------------------------------------------------------------------
        // the page tree: every page, with its (inherited) resources
        // ---------------------------------------------------------------------------------------

        // The pages, in document order, each with its resources — a page tree that loops back on
        // itself is cut short.
        private static IEnumerable<KeyValuePair<Dictionary<string, object>, Dictionary<string, object>>> PageList(Doc doc) {
            var pages = new List<KeyValuePair<Dictionary<string, object>, Dictionary<string, object>>>();
            Dictionary<string, object> root = null;
            foreach (var kv in doc.Obj) {                                   // (.../Type /Catalog) -> /Pages
                var d = kv.Value as Dictionary<string, object>;
                // The first /Catalog, in the dictionary's iteration order, whose /Pages can be
                // followed is used.
                if (d != null && Get<string>(d, "Type") == "/Catalog") { root = DictOf(doc, d.ContainsKey("Pages") ? d["Pages"] : null); if (root != null) break; }
            }
            if (root != null) Walk(doc, root, null, pages, 0, new HashSet<object>());
            // a file with no /Catalog (or one we could not follow): fall back to every /Type /Page object
            if (pages.Count == 0) {
                // Sorting makes the fallback yield pages in object-number order. These pages get
                // only their own resources, none inherited.
                var keys = new List<int>(doc.Obj.Keys); keys.Sort();
                foreach (int k in keys) {
                    var d = doc.Obj[k] as Dictionary<string, object>;
                    if (d != null && Get<string>(d, "Type") == "/Page")
                        pages.Add(new KeyValuePair<Dictionary<string, object>, Dictionary<string, object>>(d, DictOf(doc, d.ContainsKey("Resources") ? d["Resources"] : null)));
                }
            }
            return pages;
        }
        private static void Walk(Doc doc, Dictionary<string, object> node, Dictionary<string, object> inherited, List<KeyValuePair<Dictionary<string, object>, Dictionary<string, object>>> res, int depth, HashSet<object> seen) {
            if (depth > 30 || res.Count > 5000 || doc.Clock.ElapsedMilliseconds > 15000) return;
            // Nodes are compared by reference, so a /Kids loop back to an ancestor visits it only
            // once.
            if (!seen.Add(node)) return;
            // A node's own /Resources replaces what it inherits rather than merging with it.
            var here = node.ContainsKey("Resources") ? DictOf(doc, node["Resources"]) : null;
            var kids = Res(doc, node.ContainsKey("Kids") ? node["Kids"] : null) as List<object>;
            // A node typed /Page is a leaf even if it has /Kids.
            if (kids != null && Get<string>(node, "Type") != "/Page") {
                foreach (object k in kids) { var d = DictOf(doc, k); if (d != null) Walk(doc, d, here ?? inherited, res, depth + 1, seen); }
                return;
            }
            res.Add(new KeyValuePair<Dictionary<string, object>, Dictionary<string, object>>(node, here ?? inherited));
        }

        // The text of one page: its content stream(s), and the page's fonts turned from the stream's
        // byte codes into characters and their advances.
        private static void PageText(Doc doc, Dictionary<string, object> page, Dictionary<string, object> resources, System.Text.StringBuilder sb) {
            var fonts = new Dictionary<string, Font>();
            var fres = resources != null && resources.ContainsKey("Font") ? DictOf(doc, resources["Font"]) : null;
            if (fres != null) foreach (var kv in fres) {
                if (fonts.Count >= 200) break;                               // a usable book uses a handful of fonts
                if (doc.Clock.ElapsedMilliseconds > 15000) break;
                // The key gets back its slash so it matches the name operand of Tf.
                var f = FontOf(doc, kv.Value); if (f != null) fonts["/" + kv.Key] = f;
            }
            var contents = Res(doc, page.ContainsKey("Contents") ? page["Contents"] : null);
            var cs = new List<object>();
            if (contents is List<object>) cs.AddRange((List<object>)contents);
            else if (contents != null) cs.Add(page["Contents"]);
            var all = new System.Text.StringBuilder();
            foreach (object c in cs) {
                var st = Res(doc, c) as Stm; if (st == null) continue;
                var data = Decode(doc, st);
                // Streams are joined with a line break so a token at the end of one cannot run
                // into the start of the next. Joining stops once past MaxStream.
                if (data != null) { all.Append(Latin1.GetString(data)); all.Append('\n'); if (all.Length > MaxStream) break; }
            }
            Content(doc, all.ToString(), fonts, sb);
        }

        // ---------------------------------------------------------------------------------------
        // fonts: ToUnicode for the characters, /W or /Widths for the gaps
        // ---------------------------------------------------------------------------------------

        private sealed class Font {
            public Dictionary<int, string> Map;                              // code -> text
            public int CodeLen = 1;
            public bool Type0;
            public double[] Widths; public int First;                       // simple fonts
            /// <summary>
            /// Dw is the width for codes that have none, in thousandths of the size. ReadWidths
            /// makes it 1000 for Type0 fonts.
            /// </summary>
            public double Dw = 500;
            public Dictionary<int, double> CidW;                            // CID fonts
            public double Width(int code) {
                double w;
                if (CidW != null && CidW.TryGetValue(code, out w)) return w;
                // A width of zero or less in /Widths falls back to the default.
                if (Widths != null && code >= First && code - First < Widths.Length) { w = Widths[code - First]; return w > 0 ? w : Dw; }
                return Dw;
            }
        }

        private static Font FontOf(Doc doc, object o) {
            var r = o as Ref;
            Font f;
            // Fonts given by reference are parsed once per document and shared by the pages that
            // use them. Inline fonts are parsed every time and are not added to the cache.
            if (r != null && doc.Fonts.TryGetValue(r.N, out f)) return f;
            if (doc.Fonts.Count > 400) return null;             // a file with this many declared fonts is not a page of prose
            var d = DictOf(doc, o); if (d == null) return null;
            f = new Font { Type0 = Get<string>(d, "Subtype") == "/Type0" };
            var tu = Res(doc, d.ContainsKey("ToUnicode") ? d["ToUnicode"] : null) as Stm;
            if (tu != null) {
                var data = Decode(doc, tu);
                // A ToUnicode map over 4 MB once decoded is ignored.
                if (data != null && data.Length <= 4 * 1024 * 1024) { int cl; f.Map = CMap(Latin1.GetString(data), out cl); f.CodeLen = cl; }
            }
            // no ToUnicode and an Identity-H CID font: two-byte codes that may carry no text at all
            if (f.Map == null && f.Type0) f.CodeLen = 2;
            // A malformed width table costs only the spacing, not the font.
            try { ReadWidths(doc, d, f); } catch (Exception) { }
            if (r != null) doc.Fonts[r.N] = f;
            return f;
        }
        private static double Num(Doc doc, object o) { var v = Res(doc, o); return v is double ? (double)v : double.NaN; }
        private static void ReadWidths(Doc doc, Dictionary<string, object> d, Font f) {
            if (f.Type0) {
                f.Dw = 1000;
                var des = Res(doc, d.ContainsKey("DescendantFonts") ? d["DescendantFonts"] : null) as List<object>;
                var cf = des != null && des.Count > 0 ? DictOf(doc, des[0]) : null;
                if (cf == null) return;
                double dw = Num(doc, cf.ContainsKey("DW") ? cf["DW"] : null);
                if (!double.IsNaN(dw) && dw > 0) f.Dw = dw;
                var w = Res(doc, cf.ContainsKey("W") ? cf["W"] : null) as List<object>;
                if (w == null) return;
                if (doc.WidthEntries > 500000) return;                    // a document of tiny integers cannot buy unbounded widths
                f.CidW = new Dictionary<int, double>();
                int i = 0;
                // A /W entry is either "c [w1 w2 ...]", widths for consecutive codes from c, or
                // "c1 c2 w", one width for the whole range. [1 [500 600] 10 20 250] gives 1 a
                // width of 500, 2 a width of 600, and 10 to 20 each 250.
                while (i < w.Count && f.CidW.Count < 70000) {
                    double a = Num(doc, w[i]);
                    // At most 70000 entries are kept per font and 500000 across the document.
                    if (double.IsNaN(a) || i + 1 >= w.Count || f.CidW.Count + doc.WidthEntries > 500000) break;
                    var list = Res(doc, w[i + 1]) as List<object>;
                    if (list != null) {
                        for (int k = 0; k < list.Count; k++) { double wd = Num(doc, list[k]); if (!double.IsNaN(wd)) f.CidW[(int)a + k] = wd; }
                        i += 2;
                    } else {
                        double b = Num(doc, w[i + 1]), wd = i + 2 < w.Count ? Num(doc, w[i + 2]) : double.NaN;
                        if (double.IsNaN(b) || double.IsNaN(wd)) break;
                        // A single range covers at most 65536 codes.
                        for (int k = (int)a; k <= (int)b && k - (int)a < 65536; k++) f.CidW[k] = wd;
                        i += 3;
                    }
                }
                doc.WidthEntries += f.CidW.Count;
            } else {
                var ws = Res(doc, d.ContainsKey("Widths") ? d["Widths"] : null) as List<object>;
                double fc = Num(doc, d.ContainsKey("FirstChar") ? d["FirstChar"] : null);
                if (ws != null && !double.IsNaN(fc)) {
                    f.First = (int)fc; f.Widths = new double[ws.Count];
                    // A width that is not a number becomes 0, which Width turns into the default.
                    for (int k = 0; k < ws.Count; k++) { double v = Num(doc, ws[k]); f.Widths[k] = double.IsNaN(v) ? 0 : v; }
                }
            }
        }

        // ---------------------------------------------------------------------------------------
        // ToUnicode CMaps: tokens, codespace widths, bfchar, bfrange, UTF-16BE
        // ---------------------------------------------------------------------------------------

        private static List<string> CTok(string t, int from, int to, int maxTok) {
            var r = new List<string>();
            int i = Math.Max(0, from); to = Math.Min(to, t.Length);
            while (i < to && r.Count < maxTok) {
                char c = t[i];
                // Only hex strings and brackets are kept. Each hex token becomes "<" and its
                // digits, with spaces and line breaks removed. An unclosed hex string ends the
                // scan.
                if (c == '<') { int e = t.IndexOf('>', i + 1, to - i - 1); if (e < 0) break; r.Add("<" + t.Substring(i + 1, e - i - 1).Replace(" ", "").Replace("\n", "").Replace("\r", "")); i = e + 1; }
                else if (c == '[' || c == ']') { r.Add("" + c); i++; }
                else i++;
            }
            return r;
        }
        // a 1-4 byte code, as an integer on the same codespace as a range's endpoints
        private static bool HexInt(string tok, out int v) {
            v = 0;
            string h = tok.Length > 0 && tok[0] == '<' ? tok.Substring(1) : tok;
            if (h.Length == 0 || h.Length > 8) return false;
            foreach (char x in h) if (!Uri.IsHexDigit(x)) return false;
            // Up to 8 digits are read; FFFFFFFF wraps to -1 as an int.
            v = (int)Convert.ToUInt32(h, 16); return true;
        }
        private static Dictionary<int, string> CMap(string t, out int codeLen) {
            var map = new Dictionary<int, string>(); codeLen = 1;
            bool haveCL = false;
            // the codespace: the length a character is shown with in the content stream
            int cs = t.IndexOf("begincodespacerange", StringComparison.Ordinal);
            if (cs >= 0) {
                // Only the first codespace entry is read, and only within 400 characters of the
                // keyword.
                var toks = CTok(t, cs + 19, Math.Min(t.Length, cs + 400), 4);
                // The code length is half the digit count, clamped to 1 to 4, so <0000> gives 2.
                if (toks.Count >= 1 && toks[0].Length > 1 && toks[0][0] == '<') { codeLen = Math.Max(1, Math.Min(4, (toks[0].Length - 1) / 2)); haveCL = true; }
            }
            int p = 0;
            while (map.Count < 70000) {
                int s = t.IndexOf("beginbf", p, StringComparison.Ordinal);
                if (s < 0) break;
                bool range = String.CompareOrdinal(t, s, "beginbfrange", 0, 12) == 0;
                bool chars = !range && String.CompareOrdinal(t, s, "beginbfchar", 0, 11) == 0;
                // A "beginbf" followed by neither keyword is stepped over.
                if (!range && !chars) { p = s + 7; continue; }
                int astart = s + (range ? 12 : 11);
                int ae = t.IndexOf(range ? "endbfrange" : "endbfchar", astart, StringComparison.Ordinal);
                if (ae < 0) ae = Math.Min(t.Length, astart + 200000);     // no close: surface what there is
                p = Math.Min(t.Length, ae + 6);
                var a = CTok(t, astart, ae, 400000);
                int i = 0;
                if (chars) {
                    while (i + 1 < a.Count && map.Count < 70000) {
                        if (a[i][0] != '<' || a[i + 1][0] != '<') { i++; continue; }
                        int code;
                        // Without a codespace, a source code of four or more digits implies
                        // two-byte codes.
                        if (HexInt(a[i], out code)) { map[code] = UniOf(a[i + 1].Substring(1)); if (!haveCL && a[i].Length - 1 >= 4) codeLen = 2; }
                        i += 2;
                    }
                } else {
                    while (i + 2 < a.Count && map.Count < 70000) {
                        // Each entry is "<lo> <hi> <dst>" or "<lo> <hi> [<d1> <d2> ...]". A
                        // malformed start is stepped over one token at a time.
                        if (a[i][0] != '<' || a[i + 1][0] != '<' || a[i + 2] == "]") { i++; continue; }
                        int stk = i + 3; List<string> arr = null;
                        if (a[i + 2] == "[") { arr = new List<string>(); for (stk = i + 3; stk < a.Count && a[stk] != "]" && arr.Count < 65536; stk++) if (a[stk][0] == '<') arr.Add(a[stk].Substring(1)); stk = Math.Min(a.Count, stk + 1); }
                        int lo, hi;
                        // Inverted ranges and spans over 65536 codes are skipped whole.
                        if (!HexInt(a[i], out lo) || !HexInt(a[i + 1], out hi) || hi < lo || (long)hi - lo > 65535) { i = stk; continue; }
                        // The destination's last UTF-16 unit goes up by one per code, so <0041>
                        // <0043> <0061> maps 0x41, 0x42 and 0x43 to "a", "b" and "c".
                        if (arr == null) { string u = a[i + 2].Substring(1); for (long c = lo; c <= hi && map.Count < 70000; c++) map[(int)c] = UniOf(u, (int)(c - lo)); }
                        else { for (int k = 0; k < arr.Count && lo + k <= hi && map.Count < 70000; k++) map[lo + k] = UniOf(arr[k]); }
                        if (!haveCL && a[i].Length - 1 >= 4) codeLen = 2;
                        i = stk;
                    }
                }
            }
            return map;
        }
        // UTF-16BE hex, with a running +n for each following code (a bfrange). Surrogate pairs pass through.
        private static string UniOf(string hex, int add = 0) {
            if (hex.Length == 0) return "";
            // 64 digits are 16 UTF-16 units.
            if (hex.Length > 64) hex = hex.Substring(0, 64);          // bound what one entry can cost
            foreach (char x in hex) if (!Uri.IsHexDigit(x)) return "";
            // Digits are padded on the left to whole units, so "41" reads as 0041, which is "A".
            if (hex.Length % 4 != 0) hex = hex.PadLeft((hex.Length + 3) / 4 * 4, '0');
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < hex.Length; i += 4) sb.Append((char)Convert.ToInt32(hex.Substring(i, 4), 16));
            // Only the last unit is offset, so a surrogate pair keeps its high half.
            if (add != 0 && sb.Length > 0) sb[sb.Length - 1] = (char)(sb[sb.Length - 1] + add);
            return sb.ToString();
        }

        // ---------------------------------------------------------------------------------------
        // the content stream: what is drawn, in reading order, putting spaces and line breaks back
        // ---------------------------------------------------------------------------------------

        private sealed class TextState {
            public double A = 1, B, C, D = 1, E, F, LA = 1, LB, LC, LD = 1, LE, LF;    // the text matrix / the line start
            /// <summary>
            /// Th is the horizontal scale as a fraction (1 is 100%). Tl is the leading that T*, '
            /// and " step down by.
            /// </summary>
            public double Fs = 10, Tc, Tw, Th = 1, Tl;
            public Font Font;
            /// <summary>
            /// These hold where the previous piece ended and the height it was drawn at, used to
            /// judge the gap before the next piece.
            /// </summary>
            public bool Have; public double EndX, EndY, EndFs;
            public void SetLine() { LA = A; LB = B; LC = C; LD = D; LE = E; LF = F; }
            /// <summary>
            /// This works as Td does: the line matrix is translated by (tx, ty) in its own axes and
            /// the text matrix is reset to it. With an identity line matrix at (72, 700), Move(0,
            /// -12) puts both at (72, 688).
            /// </summary>
            public void Move(double tx, double ty) { LE = tx * LA + ty * LC + LE; LF = tx * LB + ty * LD + LF; A = LA; B = LB; C = LC; D = LD; E = LE; F = LF; }
        }

        private static void Piece(Doc doc, byte[] b, TextState ts, System.Text.StringBuilder sb) {
            // Output already past 8 MB is not extended.
            if (b == null || b.Length == 0 || sb.Length > 8 * 1024 * 1024) return;
            // This is the height a glyph is drawn at: the font size scaled by the square root of
            // the text matrix's determinant. A 10-point font under a matrix scaled by 2 on both
            // axes gives 20. A zero or NaN result falls back to the font size, or to 10.
            double py = ts.Fs * Math.Sqrt(Math.Abs(ts.A * ts.D - ts.B * ts.C)); if (!(py > 0)) py = ts.Fs > 0 ? ts.Fs : 10;
            if (ts.Have) {
                // a move of a line is a new line, a long gap mid-line is where the space the
                // prose does not write can go
                double gapX = ts.E - ts.EndX, dy = Math.Abs(ts.F - ts.EndY), near = Math.Max(py, ts.EndFs);
                // With a height of 10, a vertical change over 5 starts a new line and a forward
                // gap over 2 becomes a space. A jump back of more than 20 also starts a new line.
                if (dy > 0.5 * near) NewLine(sb);
                else if (gapX > 0.2 * near) Space(sb);
                else if (gapX < -2 * near) NewLine(sb);
            }
            Font f = ts.Font;
            double dx = 0;
            if (f != null && f.Map != null) {
                int cl = Math.Max(1, f.CodeLen);
                // Codes are cl bytes read big-endian, so bytes 00 41 with a code length of 2 give
                // 0x0041. A trailing part shorter than one code is dropped.
                for (int i = 0; i + cl <= b.Length; i += cl) {
                    int code = 0;
                    for (int k = 0; k < cl; k++) code = (code << 8) | b[i + k];
                    string txt;
                    if (f.Map.TryGetValue(code, out txt)) sb.Append(txt);
                    else if (cl == 1 && code >= 32 && code < 127) sb.Append((char)code);
                    // The advance is in text space: the width in thousandths times the size, plus
                    // character spacing, plus word spacing for the single byte 32 only, all times
                    // the horizontal scale. A width of 500 at size 10 with no spacing advances 5.
                    dx += ((f.Width(code) / 1000.0) * ts.Fs + ts.Tc + (cl == 1 && code == 32 ? ts.Tw : 0)) * ts.Th;
                }
            } else if (f != null && f.Type0) {
                doc.Undecodable++;
                int cl = Math.Max(1, f.CodeLen);
                for (int i = 0; i + cl <= b.Length; i += cl) {
                    int code = 0;
                    for (int k = 0; k < cl; k++) code = (code << 8) | b[i + k];
                    // The pen still moves by each code's width, so later pieces are placed where
                    // they were drawn.
                    dx += ((f.Width(code) / 1000.0) * ts.Fs + ts.Tc) * ts.Th;        // the row, not the word, is what was lost
                }
            } else {                                             // a simple font has no cmap: best effort
                sb.Append(Cp1252.GetString(b));
                foreach (byte c in b) dx += (((f != null ? f.Width(c) : 500) / 1000.0) * ts.Fs + ts.Tc + (c == 32 ? ts.Tw : 0)) * ts.Th;
            }
            // The advance moves along the text matrix's own x axis.
            ts.E += dx * ts.A; ts.F += dx * ts.B;
            ts.Have = true; ts.EndX = ts.E; ts.EndY = ts.F; ts.EndFs = py;
        }
        /// <summary>
        /// A line break is never doubled and never starts the text.
        /// </summary>
        private static void NewLine(System.Text.StringBuilder sb) { if (sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.Append('\n'); }
        /// <summary>
        /// A space is never doubled and never follows a line break.
        /// </summary>
        private static void Space(System.Text.StringBuilder sb) { if (sb.Length > 0 && sb[sb.Length - 1] != ' ' && sb[sb.Length - 1] != '\n') sb.Append(' '); }

        // ---------------------------------------------------------------------------------------

        private static void Content(Doc doc, string t, Dictionary<string, Font> fonts, System.Text.StringBuilder sb) {
            var l = new Lex(t, 0);
            var ops = new List<object>();
            var ts = new TextState();
            while (l.I < t.Length) {
                if (doc.Clock.ElapsedMilliseconds > 15000) return;
                object v = l.Value();
                if (v == null) { if (l.I >= t.Length) break; continue; }
                var kw = v as Kw;
                // Operands collect until an operator arrives. Only the last 64 are kept, so a long
                // run without an operator stays bounded.
                if (kw == null) { ops.Add(v); if (ops.Count > 64) ops.RemoveAt(0); continue; }
                int n = ops.Count;
                switch (kw.V) {
                    // The font is found by its resource name, slash included. An unknown name
                    // leaves no font, so its strings are read as code page 1252 at a width of 500.
                    // A negative size is taken as its magnitude.
                    case "Tf": { string nm = n >= 2 ? ops[n - 2] as string : null; Font f; ts.Font = nm != null && fonts.TryGetValue(nm, out f) ? f : null; if (n >= 1 && ops[n - 1] is double) ts.Fs = Math.Abs((double)ops[n - 1]); break; }
                    case "Tc": if (n >= 1 && ops[n - 1] is double) ts.Tc = (double)ops[n - 1]; break;
                    case "Tw": if (n >= 1 && ops[n - 1] is double) ts.Tw = (double)ops[n - 1]; break;
                    // Tz is a percentage, so 100 gives a scale of 1.
                    case "Tz": if (n >= 1 && ops[n - 1] is double) ts.Th = (double)ops[n - 1] / 100.0; break;
                    case "TL": if (n >= 1 && ops[n - 1] is double) ts.Tl = (double)ops[n - 1]; break;
                    case "Tj": if (n >= 1 && ops[n - 1] is PStr) Piece(doc, ((PStr)ops[n - 1]).B, ts, sb); break;
                    case "\"": case "'":                       // move to the next line, then show
                        // The " operator sets word spacing and then character spacing from its
                        // first two operands, before moving.
                        if (kw.V == "\"" && n >= 3 && ops[n - 3] is double && ops[n - 2] is double) { ts.Tw = (double)ops[n - 3]; ts.Tc = (double)ops[n - 2]; }
                        ts.Move(0, -ts.Tl);
                        if (n >= 1 && ops[n - 1] is PStr) Piece(doc, ((PStr)ops[n - 1]).B, ts, sb);
                        break;
                    case "TJ":
                        if (n >= 1 && ops[n - 1] is List<object>) foreach (object o in (List<object>)ops[n - 1]) {
                            if (o is PStr) Piece(doc, ((PStr)o).B, ts, sb);
                            else if (o is double) { double adv = -((double)o) / 1000.0 * ts.Fs * ts.Th; ts.E += adv * ts.A; ts.F += adv * ts.B; }
                        }
                        break;
                    case "Td": if (n >= 2 && ops[n - 1] is double && ops[n - 2] is double) ts.Move((double)ops[n - 2], (double)ops[n - 1]); break;
                    // TD also sets the leading to minus its y, so a later T*, ' or " steps down by
                    // the same amount.
                    case "TD": if (n >= 2 && ops[n - 1] is double && ops[n - 2] is double) { ts.Tl = -(double)ops[n - 1]; ts.Move((double)ops[n - 2], (double)ops[n - 1]); } break;
                    case "T*": ts.Move(0, -ts.Tl); break;
                    case "Tm":
                        // Tm replaces the text matrix and the line matrix together, and only when
                        // all six operands are numbers.
                        if (n >= 6) { bool num = true; for (int k = n - 6; k < n; k++) if (!(ops[k] is double)) { num = false; break; } if (num) { ts.A = (double)ops[n - 6]; ts.B = (double)ops[n - 5]; ts.C = (double)ops[n - 4]; ts.D = (double)ops[n - 3]; ts.E = (double)ops[n - 2]; ts.F = (double)ops[n - 1]; ts.SetLine(); } }
                        break;
                    // BT resets both matrices to identity; the font and spacing carry over.
                    case "BT": ts.A = ts.D = 1; ts.B = ts.C = ts.E = ts.F = 0; ts.SetLine(); break;
                    case "BI":                                 // an inline image: its data, then EI
                        int e = t.IndexOf("EI", l.I, StringComparison.Ordinal);
                        // Image data may hold any byte, so it is skipped rather than tokenised.
                        // The first "EI" followed by whitespace, or by the end of the stream, ends
                        // it. With none, the rest of the stream is dropped.
                        while (e >= 0 && e + 2 < t.Length && !char.IsWhiteSpace(t[e + 2])) { e = t.IndexOf("EI", e + 2, StringComparison.Ordinal); }
                        l.I = e < 0 ? t.Length : e + 2;
                        break;
                }
                // Every operator, known or not, clears the operands.
                ops.Clear();
            }
        }

        // ---------------------------------------------------------------------------------------
        // API

        // <summary>Extracts the text of a PDF. On failure, <paramref name="why"/> says it is not a
        // PDF, is protected with a password, holds no text at all (a scan), or cannot be read.</summary>
        public static string Extract(byte[] data, out string why) {
            why = "";
            try {
                var doc = new Doc { B = data, S = Latin1.GetString(data) };
                // The header may sit after up to 1024 bytes of leading data.
                if (!doc.S.StartsWith("%PDF", StringComparison.Ordinal) &&
                    doc.S.IndexOf("%PDF-", 0, Math.Min(1024, doc.S.Length), StringComparison.Ordinal) < 0) { why = "not a PDF"; return null; }
                // Any /Encrypt entry anywhere in the file, as a reference or an inline dictionary,
                // is reported as a password.
                if (System.Text.RegularExpressions.Regex.IsMatch(doc.S, @"/Encrypt\s*(\d+\s+\d+\s+R|<<)")) { why = "protected with a password"; return null; }
                ReadObjects(doc);
                var sb = new System.Text.StringBuilder();
                int n = 0;
                foreach (var pg in PageList(doc)) {
                    if (doc.Clock.ElapsedMilliseconds > 15000 || n >= 2000 || sb.Length > 8 * 1024 * 1024) break;
                    n++;
                    // A page that throws loses only its own text.
                    try { PageText(doc, pg.Key, pg.Value, sb); } catch (Exception) { }
                    sb.Append('\n');
                }
                string t = Tidy(sb.ToString());
                // Fewer than 20 characters after tidying counts as nothing. Any piece shown in a
                // Type0 font with no map picks the unreadable-font reason over the scan reason.
                if (t.Length < 20) { why = doc.Undecodable > 0 ? "the text cannot be read (an unusual font encoding)" : "no text in it (a scan?)"; return null; }
                return t;
            } catch (Exception e) { why = "not a readable PDF (" + e.GetType().Name + ")"; return null; }
        }

        private static string Tidy(string t) {
            // NFKC folds compatibility forms, such as the "ﬁ" ligature into "fi".
            try { t = t.Normalize(System.Text.NormalizationForm.FormKC); } catch (ArgumentException) { }   // a lone surrogate: leave it
            // collapse runs of spaces and of blank lines; one blank line is a paragraph, and the rest is whitespace
            t = System.Text.RegularExpressions.Regex.Replace(t, "[ \\t\u00A0]+", " ");
            // Spaces next to a line break are dropped.
            t = System.Text.RegularExpressions.Regex.Replace(t, " ?\\n ?", "\n");
            // Three or more breaks become a single blank line.
            t = System.Text.RegularExpressions.Regex.Replace(t, "\\n{3,}", "\n\n");
            return t.Trim();
        }
    }
}
