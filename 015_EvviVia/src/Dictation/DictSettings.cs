/*
 * Holds dictation options with built-in defaults; FromIni returns those defaults when the path is
 * empty or the file is missing, and otherwise reads each option from the Dictation section
 * (reasoning effort from SlyAction) through the Win32 profile-string calls, validating the
 * language and clamping every timing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace EvviVia.Dictation
{
    internal sealed class DictSettings
    {
        public string Lang = "en";
        public bool AddSpace = true, Fillers = true, Spoken = true, PunctOn = true, SymbolsOn, SoftJoin = true, Scratch = true, EditInline = true;
        public int SentenceGapMs = 2500, PauseMs = 800, ChunkMinMs = 2500, ChunkMaxMs = 15000;
        public string Reasoning = "low";
        public List<string> ReplaceLines = new List<string>(), PunctLines = new List<string>();
        /// <summary>
        /// Delegates so a caller can supply the clipboard text and date and time strings; by
        /// default they give an empty string and the current long date and short time in the
        /// current culture.
        /// </summary>
        public Func<string> Clipboard = () => "";
        public Func<string> LongDate = () => DateTime.Now.ToString("D", System.Globalization.CultureInfo.CurrentCulture);
        public Func<string> ShortTime = () => DateTime.Now.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder buf, int size, string file);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern int GetPrivateProfileSection(string section, char[] buf, int size, string file);
        /// <summary>
        /// Values longer than the 2048-character buffer come back truncated; any exception returns
        /// the default.
        /// </summary>
        private static string Ini(string file, string section, string key, string def)
        { try { StringBuilder sb = new StringBuilder(2048); GetPrivateProfileString(section, key, def, sb, sb.Capacity, file); return sb.ToString(); } catch { return def; } }
        /// <summary>
        /// The API fills the buffer with key=value lines separated by null characters; splitting on
        /// them and skipping empties yields one entry per line, and a missing section gives an
        /// empty list.
        /// </summary>
        private static List<string> Section(string file, string section)
        {
            List<string> lines = new List<string>(); char[] buf = new char[65536];
            int n; try { n = GetPrivateProfileSection(section, buf, buf.Length, file); } catch { n = 0; }
            if (n <= 0) return lines;
            string all = new string(buf, 0, n);
            foreach (string p in all.Split('\0'))
                if (p.Length > 0) lines.Add(p);
            return lines;
        }
        private static int SafeInt(string s, int def) { int v; return int.TryParse((s ?? "").Trim(), out v) ? v : def; }
        private static int Clamp(int v, int lo, int hi) { return Math.Max(lo, Math.Min(hi, v)); }
        public static DictSettings FromIni(string file)
        {
            DictSettings s = new DictSettings();
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return s;
            // AddSpace, RemoveFillers, SpokenFormatting, SpokenSymbols and ScratchThat are on only
            // for exactly "1", while SpokenPunctuation, SoftJoin and EditInline are on for
            // anything but "0".
            s.AddSpace = Ini(file, "Dictation", "AddSpace", "1") == "1";
            s.Fillers = Ini(file, "Dictation", "RemoveFillers", "1") == "1";
            s.Spoken = Ini(file, "Dictation", "SpokenFormatting", "1") == "1";
            s.Lang = Rx.Lower(Rx.Trim(Ini(file, "Dictation", "Language", "en")));
            // Anything other than two or three letters or "auto" falls back to English, e.g.
            // "english" becomes "en".
            if (!Rx.IsMatch(s.Lang, @"^[a-z]{2,3}$|^auto$")) s.Lang = "en";
            s.PunctOn = Ini(file, "Dictation", "SpokenPunctuation", "1") != "0";
            s.SymbolsOn = Ini(file, "Dictation", "SpokenSymbols", "0") == "1";
            s.SoftJoin = Ini(file, "Dictation", "SoftJoin", "1") != "0";
            s.Scratch = Ini(file, "Dictation", "ScratchThat", "1") == "1";
            s.EditInline = Ini(file, "Dictation", "EditInline", "1") != "0";
            // A non-number gives the default and the result is clamped, so "50" becomes 300 and
            // "abc" 2500.
            s.SentenceGapMs = Clamp(SafeInt(Ini(file, "Dictation", "SentenceGapMs", "2500"), 2500), 300, 30000);
            s.PauseMs = Clamp(SafeInt(Ini(file, "Dictation", "PauseMs", "800"), 800), 250, 2000);
            s.ChunkMinMs = Clamp(SafeInt(Ini(file, "Dictation", "ChunkMinMs", "2500"), 2500), 1000, 10000);
            s.ChunkMaxMs = Clamp(SafeInt(Ini(file, "Dictation", "ChunkMaxMs", "15000"), 15000), 5000, 40000);
            s.Reasoning = Rx.Lower(Rx.Trim(Ini(file, "SlyAction", "ReasoningEffort", "low")));
            s.ReplaceLines = Section(file, "DictationReplace");
            s.PunctLines = Section(file, "DictationPunct");
            return s;
        }
        public bool English { get { return Rx.Eq(Lang, "en") || Rx.Eq(Lang, "auto"); } }
    }
}
