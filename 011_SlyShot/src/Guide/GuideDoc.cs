/*
 * Holds a guide as an ordered list of steps, each with an optional picture, caption, click point,
 * box and fill rectangles. Load parses guide.json through EvviVia.Json into a GuideDoc and its
 * GuideStep objects. ToJson and Save write the same shape back. Picture names are stored bare and
 * resolved against Dir, the folder of the loaded file. Snapshot and Restore give undo by cloning
 * the title and steps, so later edits never reach a stored snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Globalization;
using System.Drawing;

namespace SlyShot.Guide
{
    /// <summary>One step of a guide, as stored in guide.json. Fields are plain; the file is easy
    /// to read and to edit.</summary>
    internal sealed class GuideStep
    {
        /// <summary>
        /// "click" is also the kind Load uses when a step has no "kind" entry.
        /// </summary>
        public string Kind = "click";
        public string Pic = "";          // a file name in the guide's folder
        public string Caption = "";
        public string Exe = "";
        public int X = -1, Y = -1;       // -1: no click
        /// <summary>
        /// Rectangle.Empty means no box; ToJson writes "box" only when Width is above 0.
        /// </summary>
        public Rectangle Box = Rectangle.Empty;
        /// <summary>
        /// Rectangles for the step. Load keeps only those with positive width and height.
        /// </summary>
        public List<Rectangle> Fill = new List<Rectangle>();
        public bool Mark = true;
        public bool Zoom = false;

        /// <summary>
        /// Both coordinates must be non-negative. ToJson writes "x" and "y" only when this is true.
        /// </summary>
        public bool HasClick
        {
            get { return X >= 0 && Y >= 0; }
        }

        /// <summary>
        /// MemberwiseClone copies the value fields and string references. Fill gets a list of its
        /// own, so changing a clone's rectangles leaves the original untouched. Rectangle is a
        /// struct, so copying the list copies the rectangles too.
        /// </summary>
        public GuideStep Clone()
        {
            GuideStep c = (GuideStep)MemberwiseClone();
            c.Fill = new List<Rectangle>(Fill);
            return c;
        }
    }

    internal sealed class GuideDoc
    {
        /// <summary>
        /// Full path of guide.json, set by Load and used by Save. Dir is its folder, and PicPath
        /// resolves pictures against it.
        /// </summary>
        public string FilePath = "";
        public string Dir = "";
        public string Title = "";
        public string Made = "";
        public string App = "";
        public int Skipped = 0;
        public List<GuideStep> Steps = new List<GuideStep>();

        /// <summary>
        /// Returns "" for a null step or a step with no picture; otherwise Dir joined with the bare
        /// file name.
        /// </summary>
        public string PicPath(GuideStep s)
        {
            if (s == null || s.Pic == "") return "";
            return Path.Combine(Dir, s.Pic);
        }

        public string ShownTitle
        {
            // A blank or whitespace title falls back to the app name; for example App
            // "C:\Apps\winword.exe" with no title shows "Guide: Word".
            get { return Title.Trim() == "" ? "Guide: " + Friendly(App) : Title.Trim(); }
        }

        /// <summary>The app's name, taken from its exe file.</summary>
        public static string Friendly(string exe)
        {
            // A null exe becomes "". The match ignores folder, extension and case.
            string n = Path.GetFileNameWithoutExtension(exe ?? "").ToLowerInvariant();
            switch (n)
            {
                case "chrome": return "Google Chrome";
                case "msedge": return "Microsoft Edge";
                case "firefox": return "Firefox";
                case "winword": return "Word";
                case "excel": return "Excel";
                case "powerpnt": return "PowerPoint";
                case "outlook": case "olk": return "Outlook";
                case "notepad": return "Notepad";
                case "mspaint": return "Paint";
                case "explorer": return "File Explorer";
                case "code": return "Visual Studio Code";
                case "applicationframehost": return "the app";
                case "systemsettings": return "Settings";
                case "": return "steps";
            }
            // Unlisted names get only their first letter upper-cased, so "slack.exe" gives
            // "Slack". The case "" above returns first, so n[0] is never read on an empty name.
            return Char.ToUpperInvariant(n[0]) + n.Substring(1);
        }

        #region load/save

        /// <summary>
        /// Converts with the invariant culture. Any exception from the conversion yields def
        /// instead.
        /// </summary>
        private static int I(object o, int def = 0)
        {
            try { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }
            catch { return def; }
        }

        /// <summary>
        /// Expects a list of at least four items [x, y, width, height]; anything shorter or not a
        /// list gives Rectangle.Empty. Extra items are ignored, and an item that fails to convert
        /// becomes 0.
        /// </summary>
        private static Rectangle R(object o)
        {
            System.Collections.IList l = o as System.Collections.IList;
            if (l == null || l.Count < 4) return Rectangle.Empty;
            return new Rectangle(I(l[0]), I(l[1]), I(l[2]), I(l[3]));
        }

        /// <summary>
        /// Reads the file as UTF-8. A null parse result raises InvalidDataException. Entries in
        /// "steps" that are not JSON objects are skipped, and a missing "steps" gives an empty
        /// guide.
        /// </summary>
        public static GuideDoc Load(string path)
        {
            Dictionary<string, object> j = EvviVia.Json.Parse(File.ReadAllText(path, Encoding.UTF8));
            if (j == null) throw new System.IO.InvalidDataException("guide.json could not be read");
            GuideDoc d = new GuideDoc();
            d.FilePath = Path.GetFullPath(path);
            d.Dir = Path.GetDirectoryName(d.FilePath);
            d.Title = EvviVia.Json.Str(j, "title", "");
            d.Made = EvviVia.Json.Str(j, "made", "");
            d.App = EvviVia.Json.Str(j, "app", "");
            d.Skipped = (int)EvviVia.Json.Int(j, "skipped", 0);
            object ss;
            if (j.TryGetValue("steps", out ss) && ss is System.Collections.IEnumerable)
            {
                foreach (object o in (System.Collections.IEnumerable)ss)
                {
                    Dictionary<string, object> x = o as Dictionary<string, object>;
                    if (x == null) continue;
                    GuideStep s = new GuideStep();
                    s.Kind = EvviVia.Json.Str(x, "kind", "click");
                    // Only the file name is kept, so a "pic" value containing folders still
                    // resolves inside Dir through PicPath.
                    s.Pic = Path.GetFileName(EvviVia.Json.Str(x, "pic", ""));
                    s.Caption = EvviVia.Json.Str(x, "caption", "");
                    s.Exe = EvviVia.Json.Str(x, "exe", "");
                    // A missing or unconvertible coordinate gives -1, which makes HasClick false.
                    s.X = x.ContainsKey("x") ? I(x["x"], -1) : -1;
                    s.Y = x.ContainsKey("y") ? I(x["y"], -1) : -1;
                    s.Box = x.ContainsKey("box") ? R(x["box"]) : Rectangle.Empty;
                    s.Mark = EvviVia.Json.Bool(x, "mark", true);
                    s.Zoom = EvviVia.Json.Bool(x, "zoom", false);
                    object ff;
                    if (x.TryGetValue("fill", out ff) && ff is System.Collections.IEnumerable)
                    {
                        foreach (object f in (System.Collections.IEnumerable)ff)
                        {
                            Rectangle r = R(f);
                            // Fill entries that are short, malformed or of zero size are dropped.
                            if (r.Width > 0 && r.Height > 0) s.Fill.Add(r);
                        }
                    }
                    d.Steps.Add(s);
                }
            }
            return d;
        }

        /// <summary>
        /// Mark and zoom are written as 1 or 0. Pic, x/y, box and fill are written only when set,
        /// matching the defaults Load applies when they are absent.
        /// </summary>
        public string ToJson()
        {
            List<object> steps = new List<object>();
            foreach (GuideStep s in Steps)
            {
                Dictionary<string, object> x = EvviVia.Json.Obj(
                    "kind", s.Kind,
                    "caption", s.Caption,
                    "mark", s.Mark ? 1 : 0,
                    "zoom", s.Zoom ? 1 : 0,
                    "exe", s.Exe);
                if (s.Pic != "") x["pic"] = s.Pic;
                if (s.HasClick) { x["x"] = s.X; x["y"] = s.Y; }
                if (s.Box.Width > 0) x["box"] = new int[] { s.Box.X, s.Box.Y, s.Box.Width, s.Box.Height };
                if (s.Fill.Count > 0) x["fill"] = s.Fill.Select(r => new int[] { r.X, r.Y, r.Width, r.Height }).ToArray();
                steps.Add(x);
            }
            return EvviVia.Json.Write(EvviVia.Json.Obj(
                "v", 1,
                "title", Title,
                "made", Made,
                "app", App,
                "skipped", Skipped,
                "steps", steps));
        }

        /// <summary>Writes guide.json — through a file of its own, then a move/replace, so a crash
        /// in the middle can not leave a half-written guide.</summary>
        public void Save()
        {
            // The temporary file sits beside guide.json. WriteAllText overwrites any .tmp left
            // behind earlier. Replace is used when a guide already exists, with no backup kept;
            // Move is used for a first save.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
        }

        #endregion
        #region undo

        /// <summary>A cheap snapshot for undo — the steps are cloned; no picture is copied.</summary>
        public object Snapshot()
        {
            // Only the title and the steps are captured; App, Made, Skipped and the paths are left
            // out, so Restore does not change them.
            return Tuple.Create(Title, Steps.Select(s => s.Clone()).ToList());
        }

        public void Restore(object snap)
        {
            // snap must come from Snapshot, or the cast throws. The steps are cloned again, so the
            // same snapshot can be restored any number of times.
            Tuple<string, List<GuideStep>> t = (Tuple<string, List<GuideStep>>)snap;
            Title = t.Item1;
            Steps = t.Item2.Select(s => s.Clone()).ToList();
        }

        #endregion
    }
}
