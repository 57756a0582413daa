/*
 * Stores moments, which are timestamped records with app, title, url and text, in one file per
 * day. Each moment is written as JSON, encrypted with DPAPI for the current user, and appended
 * after a length prefix. Append adds one record, and ReadDay decodes a file while skipping records
 * that cannot be opened. Rewrite filters a day and rebuilds its file, while Retain and the delete
 * methods remove whole files. A single shared lock serializes every read, write and delete of
 * these files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvviVia.Memory
{
    internal sealed class Moment
    {
        public long Id, T0, T1;
        /// <summary>
        /// Takes the first eight characters of T0 in decimal, so T0's digits must begin with
        /// YYYYMMDD. A shorter T0 makes Substring throw.
        /// </summary>
        public string Day { get { return T0.ToString().Substring(0, 8); } }
        public string Kind = "", App = "", Title = "", Url = "", Text = "";
    }

    /// <summary>
    /// Moments live in one file per local calendar day, Memory / YYYY-MM-DD.mem.
    /// The format is a header, then one four-byte length and one DPAPI blob per moment:
    ///   7 bytes  "SLYMEM1"
    ///   1 byte   newline
    ///   n times: 4 byte little-endian length, then the DPAPI blob
    /// Deleting a day is removing its file, end of story. There is no database
    /// to compact, so there is no leftover holding the text we threw away.
    /// </summary>
    internal static class MemStore
    {
        /// <summary>
        /// These bytes are mixed into DPAPI protection and must be identical to unprotect, so
        /// changing them would make existing files unreadable.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BelvaRia.Memory.v1");
        static readonly byte[] Head = Encoding.ASCII.GetBytes("SLYMEM1\n");

        // one lock for everything that touches disk
        static readonly object gate = new object();

        public static string Folder(string data) { return Path.Combine(data, "Memory"); }

        public static string DayFile(string data, string day)
        {
            // Turns "YYYYMMDD" into "YYYY-MM-DD.mem" inside the Memory folder. The day must have
            // at least 8 characters.
            return Path.Combine(Folder(data), day.Substring(0, 4) + "-" + day.Substring(4, 2) + "-" + day.Substring(6, 2) + ".mem");
        }

        /// <summary>the day, YYYYMMDD, from a YYYY-MM-DD file name, or empty</summary>
        public static string DayOf(string path)
        {
            string n = Path.GetFileNameWithoutExtension(path);
            // Only the shape and the numeric parse are checked, not whether the day exists on the
            // calendar.
            if (n.Length != 10 || n[4] != '-' || n[7] != '-') return "";
            string day = n.Replace("-", "");
            long probe;
            return long.TryParse(day, out probe) ? day : "";
        }

        public static byte[] Seal(Moment m)
        {
            var txt = Json.Write(Json.Obj("id", m.Id, "t0", m.T0, "t1", m.T1,
                "kind", m.Kind, "app", m.App, "title", m.Title, "url", m.Url, "text", m.Text));
            // CurrentUser scope means that only the same Windows user can unprotect the blob.
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(txt), Entropy, DataProtectionScope.CurrentUser);
        }

        public static Moment Open(byte[] blob)
        {
            // Unprotect throws on a wrong user, wrong entropy or damaged blob, and ReadDay catches
            // that for each record.
            var d = Json.Parse(Encoding.UTF8.GetString(
                ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser)));
            return new Moment
            {
                Id = Json.Int(d, "id"), T0 = Json.Int(d, "t0"), T1 = Json.Int(d, "t1"),
                Kind = Json.Str(d, "kind"), App = Json.Str(d, "app"),
                Title = Json.Str(d, "title"), Url = Json.Str(d, "url"), Text = Json.Str(d, "text")
            };
        }

        public static void Append(string data, Moment m)
        {
            // Sealing happens before taking the lock, so encryption does not hold up other disk
            // work.
            var blob = Seal(m);
            lock (gate)
            {
                Directory.CreateDirectory(Folder(data));
                using (var fs = new FileStream(DayFile(data, m.Day), FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // Append mode positions at the end of the file, so a Length of zero means a
                    // new file that still needs the header.
                    if (fs.Length == 0) fs.Write(Head, 0, Head.Length);
                    fs.Write(BitConverter.GetBytes(blob.Length), 0, 4);
                    fs.Write(blob, 0, blob.Length);
                }
            }
        }

        /// <summary>one day, oldest first, a record that cannot be opened costs that record only</summary>
        public static List<Moment> ReadDay(string path, out int bad)
        {
            bad = 0;
            var all = new List<Moment>();
            byte[] b;
            lock (gate)
            {
                if (!File.Exists(path)) return all;
                // The file is read under the lock but parsed outside it, so the lock is held only
                // for the read.
                b = File.ReadAllBytes(path);
            }
            // A short or wrong header counts as one bad record and returns nothing.
            if (b.Length < Head.Length) { bad = 1; return all; }
            for (int i = 0; i < Head.Length; i++) if (b[i] != Head[i]) { bad = 1; return all; }
            int p = Head.Length;
            while (p + 4 <= b.Length)
            {
                int n = BitConverter.ToInt32(b, p);
                // A zero, negative or overrunning length ends the scan, because later record
                // boundaries cannot be found. Moments read before it are kept, and fewer than 4
                // trailing bytes are ignored without counting as bad.
                if (n <= 0 || p + 4 + n > b.Length) { bad++; break; }
                var blob = new byte[n];
                Buffer.BlockCopy(b, p + 4, blob, 0, n);
                p += 4 + n;
                // A blob that fails to open counts as bad, but the scan continues because its
                // length was sound.
                try { all.Add(Open(blob)); }
                catch (Exception) { bad++; }
            }
            return all;
        }

        /// <summary>keep what returns true, rebuild the file. Empty means gone.</summary>
        public static int Rewrite(string path, Func<Moment, bool> keep)
        {
            lock (gate)
            {
                int bad;
                // ReadDay takes the same lock again, which C# lock allows on the same thread.
                var all = ReadDay(path, out bad);
                var kept = new List<Moment>();
                foreach (var m in all) if (keep(m)) kept.Add(m);
                int removed = all.Count - kept.Count;
                // Bad records force a rewrite even when keep drops nothing, which leaves them out
                // of the new file. The return value counts only readable moments that were
                // removed.
                if (removed == 0 && bad == 0) return 0;        // already clean, no churn
                if (kept.Count == 0) { File.Delete(path); return removed; }
                // The kept moments are written to a .tmp file, which then replaces the original.
                var tmp = path + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(Head, 0, Head.Length);
                    foreach (var m in kept)
                    {
                        // Each kept moment is sealed again, so its blob is new DPAPI output rather
                        // than the stored bytes.
                        var blob = Seal(m);
                        fs.Write(BitConverter.GetBytes(blob.Length), 0, 4);
                        fs.Write(blob, 0, blob.Length);
                    }
                }
                File.Delete(path);
                File.Move(tmp, path);
                return removed;
            }
        }

        /// <summary>all day files, newest first</summary>
        public static List<string> Days(string data)
        {
            var list = new List<string>();
            if (!Directory.Exists(Folder(data))) return list;
            foreach (var f in Directory.GetFiles(Folder(data), "*.mem"))
                if (DayOf(f) != "") list.Add(f);
            // Because names are YYYY-MM-DD.mem, comparing y against x ordinally puts the newest
            // day first.
            list.Sort((x, y) => String.CompareOrdinal(Path.GetFileName(y), Path.GetFileName(x)));
            return list;
        }

        /// <summary>days older than the window go</summary>
        public static List<string> Retain(string data, int days, DateTime now)
        {
            var gone = new List<string>();
            if (days <= 0) return gone;                      // zero keeps everything
            // For example, days=7 sets the cutoff to six days before today's date, so today and
            // the six days before it stay and any earlier day file is deleted. A negative days
            // also keeps everything.
            var cutoff = now.Date.AddDays(-(days - 1)).ToString("yyyyMMdd");
            lock (gate)
                foreach (var f in Days(data))
                {
                    var day = DayOf(f);
                    if (String.CompareOrdinal(day, cutoff) < 0) { File.Delete(f); gone.Add(day); }
                }
            return gone;
        }

        public static void DeleteDay(string data, string day)
        {
            lock (gate)
            {
                var f = DayFile(data, day);
                // A missing file is not an error.
                if (File.Exists(f)) File.Delete(f);
            }
        }

        public static void DeleteAll(string data)
        {
            // Only files whose names parse as days are deleted, so other files in the folder stay.
            lock (gate)
                foreach (var f in Days(data)) File.Delete(f);
        }
    }
}
