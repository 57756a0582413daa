using System;
using System.IO;

namespace ZenriDex
{
    // The helper's health log: one stamped line per event, appended to the file given with --log.
    // Nothing is written while Path is empty.
    internal static class HLog
    {
        public static string Path = "";
        private static readonly object gate = new object();

        public static void Line(string s)
        {
            if (string.IsNullOrEmpty(Path)) return;
            // Several threads log (the pipe, the board, the health watch); a failed write is dropped
            // so logging never stops a request.
            lock (gate)
            {
                try { File.AppendAllText(Path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + s + Environment.NewLine); }
                catch (Exception) { }
            }
        }
    }
}
