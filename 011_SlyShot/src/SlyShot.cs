/*
 * Holds the editable state of an annotated screenshot and reads and writes it as JSON. Style keeps
 * one current color per color family and index-based size choices, multiplied by the canvas factor
 * K. Beautify holds the frame settings. ShotDoc carries the base string, crop, beautify settings,
 * marks and an optional flat dictionary through Parse and ToJson. D reads values leniently from
 * the loosely typed dictionaries the serializer produces, falling back to defaults, and converts
 * colors and rectangles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Automation;

namespace SlyShot
{
    // ---------------------------------------------------------------- style
    internal sealed class Style
    {
        /// <summary>
        /// Colors starts general tools on index 0 and highlight on index 2.
        /// </summary>
        public static readonly Color[] Swatches = {
            Color.FromArgb(229, 57, 53), Color.FromArgb(251, 140, 0), Color.FromArgb(253, 216, 53),
            Color.FromArgb(67, 160, 71), Color.FromArgb(30, 136, 229), Color.FromArgb(142, 36, 170),
            Color.FromArgb(33, 33, 33), Color.White };

        // one current color per color-family
        public readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>
            { { "", Swatches[0] }, { "highlight", Swatches[2] }, { "redact", Color.Black } };
        public bool Fill;
        /// <summary>
        /// Each index selects an entry from the three-entry tables below, so it must stay within 0
        /// to 2; 1 picks the middle value.
        /// </summary>
        public int WidthIdx = 1, SizeIdx = 1, StrengthIdx = 1;
        static readonly float[] widths = { 1.5f, 3f, 6f };    // lines / arrows
        static readonly float[] texts = { 14f, 20f, 32f };     // text + callout
        static readonly float[] steps = { 22f, 30f, 44f };
        static readonly float[] blurs = { 4f, 8f, 16f };
        static readonly float[] pixels = { 6f, 10f, 16f };

        /// <summary>
        /// Only highlight and redact get their own color entry; every other tool, including unknown
        /// ones, shares the "" family.
        /// </summary>
        public static string ColorGroup(string tool) => tool == "highlight" || tool == "redact" ? tool : "";
        /// <summary>
        /// If a family key has been removed from Colors, the first swatch is used instead.
        /// </summary>
        public Color ColorFor(string tool) =>
            Colors.TryGetValue(ColorGroup(tool), out var c) ? c : Swatches[0];
        /// <summary>
        /// Example: WidthIdx 1 with K 2 gives 3 × 2 = 6.
        /// </summary>
        public float Width(Canvas c) => widths[WidthIdx] * c.K;
        public float TextSize(Canvas c) => texts[SizeIdx] * c.K;
        public float StepDia(Canvas c) => steps[SizeIdx] * c.K;
        /// <summary>
        /// Results are rounded to whole pixels, for example StrengthIdx 1 with K 1.25 gives a blur
        /// of 8 × 1.25 = 10 and a pixel size of 10 × 1.25 = 12.5, which Math.Round rounds to 12.
        /// </summary>
        public int Blur(Canvas c) => (int)Math.Round(blurs[StrengthIdx] * c.K);
        public int Pixel(Canvas c) => (int)Math.Round(pixels[StrengthIdx] * c.K);

        /// <summary>
        /// Returns which setting family applies to a tool; redact and unlisted tools get "".
        /// </summary>
        public static string ScaleOf(string tool)
        {
            switch (tool)
            {
                case "text": case "step": case "callout": return "size";
                case "blur": case "pixelate": return "strength";
                case "line": case "rect": case "ellipse": case "magnify": case "arrow":
                case "pen": case "highlight": return "width";
            }
            return "";
        }
    }

    // ---------------------------------------------------------------- beautify
    internal sealed class Beautify
    {
        public bool On;
        public int Pad = 48;
        public string Bg = "gradient:1";
        public int Radius = 12, Shadow = 24;
        public string Shape = "free";

        public Dictionary<string, object> ToDict() => new Dictionary<string, object>
            { { "on", On }, { "pad", Pad }, { "bg", Bg }, { "radius", Radius },
              { "shadow", Shadow }, { "shape", Shape } };

        /// <summary>
        /// A null dictionary yields all defaults. Pad is clamped to 0–400 and radius and shadow to
        /// 0–200 after truncating to int, so a pad of 999 becomes 400 and -5 becomes 0.
        /// </summary>
        public static Beautify FromDict(Dictionary<string, object> d)
        {
            var b = new Beautify();
            if (d == null) return b;
            b.On = D.Bool(d, "on");
            b.Pad = Math.Max(0, Math.Min(400, (int)D.Num(d, "pad", 48)));
            b.Bg = D.Str(d, "bg", "gradient:1");
            b.Radius = Math.Max(0, Math.Min(200, (int)D.Num(d, "radius", 12)));
            b.Shadow = Math.Max(0, Math.Min(200, (int)D.Num(d, "shadow", 24)));
            b.Shape = D.Str(d, "shape", "free");
            return b;
        }
    }

    // ---------------------------------------------------------------- document
    internal sealed class ShotDoc
    {
        /// <summary>
        /// Written as "v" by ToJson; Parse does not read it back.
        /// </summary>
        public const int Version = 1;
        public string Base = "";
        public Rectangle? Crop;
        public Beautify Beautify = new Beautify();
        public List<Mark> Marks = new List<Mark>();
        /// <summary>
        /// Stays null unless the JSON held a "flat" object, and ToJson writes the key only when it
        /// is set.
        /// </summary>
        public Dictionary<string, object> Flat;

        public static ShotDoc Parse(string json)
        {
            // MaxJsonLength 1 << 24 is 16,777,216 characters.
            var ser = new JavaScriptSerializer { MaxJsonLength = 1 << 24 };
            var d = ser.Deserialize<Dictionary<string, object>>(json);
            if (d == null) throw new InvalidDataException("not a document");
            var doc = new ShotDoc { Base = D.Str(d, "base") };
            // A crop needs at least four numbers and a width and height of at least 1; otherwise
            // Crop stays null. Fractional values are truncated by the int casts.
            var cr = D.Floats(d, "crop");
            if (cr != null && cr.Length >= 4 && cr[2] >= 1 && cr[3] >= 1)
                doc.Crop = new Rectangle((int)cr[0], (int)cr[1], (int)cr[2], (int)cr[3]);
            doc.Beautify = Beautify.FromDict(D.Sub(d, "beautify"));
            doc.Flat = D.Sub(d, "flat");
            // Entries in "marks" that are not JSON objects are skipped.
            if (d.TryGetValue("marks", out var ms) && ms is System.Collections.IEnumerable me)
                foreach (object o in me)
                    if (o is Dictionary<string, object> md) doc.Marks.Add(Mark.FromDict(md));
            return doc;
        }

        public static ShotDoc Load(string path) => Parse(File.ReadAllText(path, Encoding.UTF8));

        public string ToJson()
        {
            var d = new Dictionary<string, object>();
            d["v"] = Version;
            d["base"] = Base;
            // always write the crop key
            d["crop"] = Crop.HasValue
                ? (object)new[] { Crop.Value.X, Crop.Value.Y, Crop.Value.Width, Crop.Value.Height }
                : null;
            d["beautify"] = Beautify.ToDict();
            // Each mark serializes itself through its own ToDict.
            d["marks"] = Marks.Select(m => m.ToDict()).ToArray();
            if (Flat != null) d["flat"] = Flat;
            var ser = new JavaScriptSerializer { MaxJsonLength = 1 << 24 };
            return ser.Serialize(d);
        }

        public void Save(string path)
        {
            // The whole JSON goes to a sibling .tmp file first, so a failed write leaves any
            // existing file as it was. The old file is then deleted, because File.Move fails when
            // the target exists. UTF8Encoding(false) writes no byte-order mark.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Deep copy by serializing and reparsing, so only what ToJson writes survives.
        /// </summary>
        public ShotDoc Clone() => Parse(ToJson());

        /// <summary>
        /// Returns one above the highest step number, not the count of steps: steps 1 and 4 give 5,
        /// and no steps give 1.
        /// </summary>
        public int NextStep()
        {
            int m = 0;
            foreach (Mark o in Marks) if (o is StepMark s && s.N > m) m = s.N;
            return m + 1;
        }

        public bool HasRedaction => Marks.Any(m => m is RedactMark);
    }

    internal static class D
    {
        /// <summary>
        /// A missing or null value gives def; non-string values are converted with the invariant
        /// culture.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string k, string def = "") =>
            d != null && d.TryGetValue(k, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : def;
        public static double Num(Dictionary<string, object> d, string k, double def = 0)
        {
            if (d == null || !d.TryGetValue(k, out var v) || v == null) return def;
            // Values that cannot be converted return def instead of throwing.
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return def; }
        }
        public static bool Bool(Dictionary<string, object> d, string k, bool def = false)
        {
            if (d == null || !d.TryGetValue(k, out var v) || v == null) return def;
            if (v is bool b) return b;
            // Besides real booleans, only "1" or "true" in any case count as true; any other
            // present value is false, not def.
            return Convert.ToString(v, CultureInfo.InvariantCulture) == "1" ||
                   string.Equals(Convert.ToString(v), "true", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns null both when the key is missing and when its value is not an object.
        /// </summary>
        public static Dictionary<string, object> Sub(Dictionary<string, object> d, string k) =>
            d != null && d.TryGetValue(k, out var v) ? v as Dictionary<string, object> : null;
        public static float[] Floats(Dictionary<string, object> d, string k)
        {
            // Strings are excluded because a string is itself enumerable. Elements that cannot be
            // converted become 0, so later elements keep their positions.
            if (d == null || !d.TryGetValue(k, out var v) || !(v is System.Collections.IEnumerable e) || v is string) return null;
            var l = new List<float>();
            foreach (object o in e)
            {
                try { l.Add(Convert.ToSingle(o, CultureInfo.InvariantCulture)); }
                catch { l.Add(0f); }
            }
            return l.ToArray();
        }
        public static Color Col(Dictionary<string, object> d, string k, Color def) =>
            ParseColor(Str(d, k), def);
        public static Color ParseColor(string s, Color def)
        {
            if (string.IsNullOrEmpty(s)) return def;
            // Six digits read as RRGGBB and are opaque, for example "#FF0000" is red; eight digits
            // read as AARRGGBB; any other length returns def.
            s = s.Trim().TrimStart('#');
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return def;
            if (s.Length == 6) return Color.FromArgb(255, (int)(v >> 16 & 0xFF), (int)(v >> 8 & 0xFF), (int)(v & 0xFF));
            if (s.Length == 8) return Color.FromArgb((int)(v >> 24 & 0xFF), (int)(v >> 16 & 0xFF), (int)(v >> 8 & 0xFF), (int)(v & 0xFF));
            return def;
        }
        /// <summary>
        /// Writes the same formats ParseColor reads: six digits when opaque, otherwise eight with
        /// alpha first.
        /// </summary>
        public static string Hex(Color c) =>
            c.A == 255 ? string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B)
                       : string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        /// <summary>
        /// Rounds to two decimals and boxes each value for the serializer.
        /// </summary>
        public static object[] Arr(params float[] v) => v.Select(x => (object)Math.Round(x, 2)).ToArray();
        public static float[] Rect(RectangleF r) => new[] { r.X, r.Y, r.Width, r.Height };
        /// <summary>
        /// Arrays with fewer than four values give RectangleF.Empty.
        /// </summary>
        public static RectangleF ToRect(float[] a) => a == null || a.Length < 4 ? RectangleF.Empty
            : Norm(new RectangleF(a[0], a[1], a[2], a[3]));
        /// <summary>
        /// Turns negative sizes into positive ones, for example x 10 with width -4 becomes x 6 with
        /// width 4.
        /// </summary>
        public static RectangleF Norm(RectangleF r)
        {
            float x = Math.Min(r.Left, r.Right), y = Math.Min(r.Top, r.Bottom);
            return new RectangleF(x, y, Math.Abs(r.Width), Math.Abs(r.Height));
        }
    }
}
