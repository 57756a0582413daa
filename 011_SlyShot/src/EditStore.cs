using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SlyShot
{
    /// <summary>
    /// Where the marks of a saved picture stay editable. Saving writes the finished picture
    /// (marks drawn in) to its file, and keeps beside it, in the store, the untouched original and
    /// the document (a .sshot) whose "flat" block names the file it was saved as. Opening that
    /// file again, unchanged since, brings the marks back. A picture with redactions keeps no
    /// original, so what they hide is gone, unless the user chose to keep it editable.
    /// </summary>
    internal sealed class EditStore
    {
        private readonly string dir;

        public EditStore(string data)
        {
            dir = Path.GetFullPath(Path.Combine(string.IsNullOrEmpty(data) ? Path.Combine(Path.GetTempPath(), "SlyPilot") : data, "Shots", "Edits"));
        }

        /// <summary>
        /// A .sshot document opens with the picture its "base" names, as render reads it.
        /// A picture opens with its kept marks when the store has them for it as it is now;
        /// otherwise as a new document on the picture itself.
        /// </summary>
        public ShotDoc Open(string path, out Bitmap original, out bool reopened)
        {
            if (string.Equals(Path.GetExtension(path), ".sshot", StringComparison.OrdinalIgnoreCase))
            {
                var sd = ShotDoc.Load(path);
                original = Pic.Load(sd.Base);
                reopened = true;
                return sd;
            }
            string kept = Path.Combine(dir, Key(path) + ".sshot");
            if (File.Exists(kept))
            {
                try
                {
                    var doc = ShotDoc.Load(kept);
                    if (Matches(doc.Flat, path) && File.Exists(doc.Base))
                    {
                        original = Pic.Load(doc.Base);
                        reopened = true;
                        return doc;
                    }
                }
                catch (Exception e) { EvviVia.Log.Line("SlyShot: kept edits unreadable: " + e.Message); }
            }
            original = Pic.Load(path);
            reopened = false;
            return new ShotDoc { Base = Path.GetFullPath(path) };
        }

        /// <summary>
        /// Writes the finished picture to target (JPEG at quality for .jpg and .jpeg, else PNG;
        /// a .sshot target takes the document itself) and keeps or drops its editable copy.
        /// The size written comes back.
        /// </summary>
        public Size Save(ShotDoc doc, Bitmap original, string target, bool keepEditable, int quality)
        {
            Size size;
            string ext = Path.GetExtension(target).ToLowerInvariant();
            using (var b = Renderer.Export(doc, original))
            {
                if (ext == ".sshot") doc.Save(target);
                else if (ext == ".jpg" || ext == ".jpeg") Pic.SaveJpeg(b, target, quality);
                else Pic.SavePng(b, target);
                size = b.Size;
            }
            if (ext == ".sshot") return size;
            string key = Key(target), kept = Path.Combine(dir, key + ".sshot"), pic = Path.Combine(dir, key + ".png");
            if (doc.HasRedaction && !keepEditable)
            {
                // The original holds what the boxes hide, so no copy of it may stay behind.
                if (File.Exists(kept)) File.Delete(kept);
                if (File.Exists(pic)) File.Delete(pic);
                return size;
            }
            Directory.CreateDirectory(dir);
            Pic.SavePng(original, pic);
            var copy = doc.Clone();
            copy.Base = pic;
            var fi = new FileInfo(target);
            copy.Flat = new Dictionary<string, object> {
                { "path", fi.FullName }, { "bytes", fi.Length }, { "time", fi.LastWriteTimeUtc.Ticks.ToString() } };
            copy.Save(kept);
            return size;
        }

        /// <summary>Drops what has been kept longer than days.</summary>
        public void Prune(int days)
        {
            if (!Directory.Exists(dir)) return;
            DateTime before = DateTime.UtcNow.AddDays(-days);
            foreach (string f in Directory.GetFiles(dir))
                if (File.GetLastWriteTimeUtc(f) < before) File.Delete(f);
        }

        /// <summary>
        /// The picture is the one saved when it is the same file, of the same length and time.
        /// A picture written over since (a new screenshot under the old name) opens fresh.
        /// </summary>
        private static bool Matches(Dictionary<string, object> flat, string path)
        {
            var fi = new FileInfo(path);
            return flat != null && fi.Exists
                && string.Equals(D.Str(flat, "path"), fi.FullName, StringComparison.OrdinalIgnoreCase)
                && (long)D.Num(flat, "bytes", -1) == fi.Length
                && D.Str(flat, "time") == fi.LastWriteTimeUtc.Ticks.ToString();
        }

        /// <summary>The file's name and a hash of its full path, so two "shot.png" stay apart.</summary>
        private static string Key(string path)
        {
            string full = Path.GetFullPath(path);
            using (var sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(full.ToLowerInvariant()));
                return Path.GetFileNameWithoutExtension(full) + "-" + BitConverter.ToString(h, 0, 6).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
