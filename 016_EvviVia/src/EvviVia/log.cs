using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace EvviVia
{
    // The program's own log: one line per entry in logs\pro.log, retried briefly while the file is busy.
    // Speech text is stored only when the operator opts in (see Text), so a default log keeps no speech words.
    internal static class Log
    {
        /// <summary>
        /// path stays null until Init succeeds; Line then drops every entry.
        /// </summary>
        private static string path, dataDir = "";
        private static readonly object gate = new object();
        private static bool? speech; // whether the log stores speech words (LogSpeechText), read once
        public static void Init(string dir)
        {
            dataDir = dir;
            try
            {
                string d = Path.Combine(dir, "logs");
                Directory.CreateDirectory(d);
                path = Path.Combine(d, "pro.log");
                // keep one generation: a log past 2 MB is copied to pro.old.log and started afresh.
                if (File.Exists(path) && new FileInfo(path).Length > 2000000L) File.Copy(path, Path.Combine(d, "pro.old.log"), true);
                // The delete happens only after the copy has succeeded. If the copy throws, the
                // catch sets path to null and logging stays off.
                if (File.Exists(path) && new FileInfo(path).Length > 2000000L) File.Delete(path);
            }
            catch { path = null; }
        }
        public static void Line(string text)
        {
            if (path == null) return;
            lock (gate)
            {
                // There are at most 3 tries, 30 ms apart, with the lock held. An entry that still
                // fails is dropped silently.
                for (int tries = 0; tries < 3; tries++)
                {
                    try
                    {
                        File.AppendAllText(path, DateTime.Now.ToString("yyyyMMddHHmmss") + ": " + text + "\r\n", new UTF8Encoding(false));
                        return;
                    }
                    catch { System.Threading.Thread.Sleep(30); }
                }
            }
        }
        // Speech text is the operator's words, private by default; it is shown
        // with LogSpeechText=1 in the [Privacy] section of the settings INI.
        public static string Text(string text, int max = 60)
        {
            // The setting is read on the first call and kept for the process's life. Only an exact
            // "1" turns it on.
            if (!speech.HasValue) speech = DevGate.Ini(dataDir, "Privacy", "LogSpeechText", "0") == "1";
            if (text == null) return "";
            // For example, 100 characters with max 60 gives the first 60 plus "...", and hidden
            // text gives "<100 chars hidden>".
            if (speech.GetValueOrDefault()) return text.Length <= max ? text : text.Substring(0, max) + "...";
            return "<" + text.Length + " chars hidden>";
        }
    }
}
