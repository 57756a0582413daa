using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EvviVia.Vocab
{
    //	READS THE DOCUMENTS A SCAN IS GIVEN: PLAIN TEXT IN ITS USUAL ENCODINGS,
    //	AND PDF THROUGH PdfText. A FOLDER STANDS FOR THE DOCUMENTS IN IT.
    internal static class DocReader
    {
        /// <summary>
        /// THE KINDS A FOLDER IS SEARCHED FOR. A FILE NAMED ON ITS OWN IS TRIED WHATEVER ITS NAME.
        /// </summary>
        static readonly HashSet<string> Kinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".txt", ".text", ".md", ".markdown", ".csv", ".tsv", ".log", ".srt", ".vtt", ".pdf"
        };

        static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        //	FILES AS GIVEN AND THE DOCUMENTS UNDER EACH FOLDER (ITS SUBFOLDERS TOO, IN NAME
        //	ORDER), AT MOST max. WHAT IS NOT THERE OR CANNOT BE LISTED GOES INTO skipped.
        public static List<string> Expand(IEnumerable<string> paths, int max, List<string> skipped)
        {
            var files = new List<string>();
            foreach (string raw in paths)
            {
                string p = raw.Trim().Trim('"');
                if (p == "") continue;
                if (File.Exists(p)) files.Add(p);
                else if (Directory.Exists(p)) Folder(p, files, max + 1, skipped);
                else skipped.Add(Path.GetFileName(p.TrimEnd('\\', '/')) + ": not found");
                if (files.Count > max) break;
            }
            if (files.Count > max)
            {
                files.RemoveRange(max, files.Count - max);
                skipped.Add("(more files were left out: " + max + " files per scan)");
            }
            return files;
        }

        static void Folder(string dir, List<string> files, int max, List<string> skipped)
        {
            var todo = new Stack<string>();
            todo.Push(dir);
            while (todo.Count > 0 && files.Count < max)
            {
                string d = todo.Pop();
                string[] here, subs;
                // A FOLDER THAT CANNOT BE LISTED COSTS ONLY ITSELF.
                try { here = Directory.GetFiles(d); subs = Directory.GetDirectories(d); }
                catch (Exception) { skipped.Add(Path.GetFileName(d) + ": the folder could not be read"); continue; }
                foreach (string f in here.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    if (Kinds.Contains(Path.GetExtension(f)) && files.Count < max) files.Add(f);
                // PUSHED IN REVERSE, SO THE SUBFOLDERS ARE TAKEN IN NAME ORDER.
                foreach (string s in subs.OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase)) todo.Push(s);
            }
        }

        //	THE TEXT OF ONE DOCUMENT, OR NULL WITH why SAYING WHY IT WAS NOT READ.
        public static string Read(string path, out string why)
        {
            why = "";
            byte[] b;
            try { b = File.ReadAllBytes(path); }
            catch (Exception ex) { why = ex is FileNotFoundException || ex is DirectoryNotFoundException ? "not found" : "could not be read (" + ex.GetType().Name + ")"; return null; }
            // A PDF IS KNOWN BY ITS NAME OR ITS HEADER.
            if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase) ||
                (b.Length >= 5 && b[0] == '%' && b[1] == 'P' && b[2] == 'D' && b[3] == 'F' && b[4] == '-'))
                return PdfText.Extract(b, out why);
            string t = Text(b);
            if (t == null) { why = "not a text file or a PDF"; return null; }
            if (t.Trim() == "") { why = "it is empty"; return null; }
            return t;
        }

        //	UTF-8 OR UTF-16 BY THEIR BYTE ORDER MARK, ELSE UTF-8 WHEN IT DECODES CLEANLY, ELSE THE
        //	WINDOWS CODE PAGE 1252. NULL FOR WHAT IS NOT TEXT (A ZERO BYTE WITHOUT A UTF-16 MARK).
        static string Text(byte[] b)
        {
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            if (Array.IndexOf(b, (byte)0) >= 0) return null;
            try { return StrictUtf8.GetString(b); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(1252).GetString(b); }
        }
    }
}
