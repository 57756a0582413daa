using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SlyShot
{
    /// <summary>
    /// The beautify settings beside the canvas: the frame on or off, its background, padding,
    /// corners, shadow and shape. Every change is an undo step of its own; a slider's whole drag
    /// is one. Picking a background or moving a slider puts the frame on.
    /// </summary>
    internal sealed class BeautifyPanel : Control
    {
        private static readonly string[] Backgrounds = {
            "gradient:1", "gradient:2", "gradient:3", "gradient:4", "gradient:5", "gradient:6",
            "#FFFFFF", "#E8E8EC", "#1E1E22", "wallpaper", "none" };
        private static readonly string[] Shapes = { "free", "16:9", "4:3", "1:1" };
        // name, label, largest value
        private static readonly object[][] Sliders = {
            new object[] { "pad", "Padding", 160 }, new object[] { "radius", "Corners", 48 }, new object[] { "shadow", "Shadow", 64 } };

        private readonly Canvas cv;
        private readonly List<KeyValuePair<string, Rectangle>> spots = new List<KeyValuePair<string, Rectangle>>();
        private string sliding;
        private readonly Dictionary<string, Bitmap> swatches = new Dictionary<string, Bitmap>();
        /// <summary>The dpi the panel is sized at (the window's, times the look's scale).</summary>
        public int Dpi = 96;

        public BeautifyPanel(Canvas cv)
        {
            this.cv = cv;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Look.L.Card;
        }

        private int S(float n) { return (int)Math.Round(n * Dpi / 96f); }

        /// <summary>
        /// Runs change on the document's beautify settings as an undo step. While live (a slider
        /// being dragged) the step stays open; the call without live closes it.
        /// </summary>
        public void Apply(Action change, bool live)
        {
            cv.Begin();
            change();
            cv.BeautifyChanged();
            if (!live) cv.Commit();
            Invalidate();
        }

        private static int Value(Beautify b, string name) { return name == "pad" ? b.Pad : name == "radius" ? b.Radius : b.Shadow; }

        private static void SetValue(Beautify b, string name, int v)
        {
            if (name == "pad") b.Pad = v; else if (name == "radius") b.Radius = v; else b.Shadow = v;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var L = Look.L;
            var g = e.Graphics;
            g.Clear(L.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            spots.Clear();
            if (cv.Doc == null) return;
            var be = cv.Doc.Beautify;
            int pad = S(14), x = pad, y = pad, w = Width - 2 * pad;
            using (var line = new Pen(L.CardLine, 1)) g.DrawLine(line, 0, 0, 0, Height);
            using (var head = new Font("Segoe UI Semibold", S(15), GraphicsUnit.Pixel))
            using (var f = new Font("Segoe UI", S(12), GraphicsUnit.Pixel))
            using (var text = new SolidBrush(L.Text))
            using (var hint = new SolidBrush(L.Hint))
            {
                g.DrawString("Beautify", head, text, x, y);
                // The frame's switch sits on the title's row.
                var sw = new Rectangle(x + w - S(44), y, S(44), S(22));
                DrawSwitch(g, sw, be.On);
                spots.Add(new KeyValuePair<string, Rectangle>("on", sw));
                y += S(36);

                g.DrawString("Background", f, hint, x, y); y += S(20);
                int cell = S(30), gap = S(6), cols = Math.Max(1, (w + gap) / (cell + gap));
                for (int i = 0; i < Backgrounds.Length; i++)
                {
                    var r = new Rectangle(x + i % cols * (cell + gap), y + i / cols * (cell + gap), cell, cell);
                    DrawBackgroundSwatch(g, r, Backgrounds[i], Backgrounds[i] == be.Bg);
                    spots.Add(new KeyValuePair<string, Rectangle>("bg:" + Backgrounds[i], r));
                }
                y += ((Backgrounds.Length + cols - 1) / cols) * (cell + gap) + S(10);

                foreach (var sl in Sliders)
                {
                    string name = (string)sl[0];
                    int max = (int)sl[2], v = Math.Min(max, Value(be, name));
                    g.DrawString((string)sl[1], f, hint, x, y);
                    var vs = v.ToString();
                    g.DrawString(vs, f, text, x + w - g.MeasureString(vs, f).Width, y);
                    y += S(20);
                    var track = new Rectangle(x, y, w, S(18));
                    float knob = track.X + track.Width * v / (float)max;
                    using (var tp = new Pen(L.CardLine, S(4)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLine(tp, track.X, track.Y + track.Height / 2f, track.Right, track.Y + track.Height / 2f);
                    using (var ap = new Pen(Canvas.Accent, S(4)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLine(ap, track.X, track.Y + track.Height / 2f, knob, track.Y + track.Height / 2f);
                    using (var kb = new SolidBrush(L.Strong)) g.FillEllipse(kb, knob - S(7), track.Y + track.Height / 2f - S(7), S(14), S(14));
                    spots.Add(new KeyValuePair<string, Rectangle>("slider:" + name, track));
                    y += S(30);
                }

                g.DrawString("Shape", f, hint, x, y); y += S(20);
                int bw = (w - 3 * S(4)) / 4;
                for (int i = 0; i < Shapes.Length; i++)
                {
                    var r = new Rectangle(x + i * (bw + S(4)), y, bw, S(28));
                    bool on = be.Shape == Shapes[i];
                    using (var path = Mark.RoundRect(r, S(5)))
                    using (var b = new SolidBrush(on ? EvviVia.KitLook.Mix(L.Card, L.Accent, 0.35) : EvviVia.KitLook.Mix(L.Card, L.Text, 0.08)))
                        g.FillPath(b, path);
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(Shapes[i] == "free" ? "Free" : Shapes[i], f, text, r, sf);
                    spots.Add(new KeyValuePair<string, Rectangle>("shape:" + Shapes[i], r));
                }
            }
        }

        private void DrawSwitch(Graphics g, Rectangle r, bool on)
        {
            using (var path = Mark.RoundRect(r, r.Height / 2f))
            using (var b = new SolidBrush(on ? Canvas.Accent : EvviVia.KitLook.Mix(Look.L.Card, Look.L.Text, 0.25))) g.FillPath(b, path);
            float d = r.Height - S(6);
            using (var k = new SolidBrush(Color.White))
                g.FillEllipse(k, on ? r.Right - S(3) - d : r.X + S(3), r.Y + S(3), d, d);
        }

        private void DrawBackgroundSwatch(Graphics g, Rectangle r, string bg, bool on)
        {
            using (var path = Mark.RoundRect(r, S(6)))
            {
                var st = g.Save();
                g.SetClip(path);
                if (bg == "none")
                {
                    // Transparent: a checkerboard.
                    g.Clear(Color.White);
                    int c = Math.Max(2, r.Width / 4);
                    using (var b = new SolidBrush(Color.FromArgb(200, 200, 206)))
                        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if ((i + j) % 2 == 0) g.FillRectangle(b, r.X + i * c, r.Y + j * c, c, c);
                }
                else
                {
                    // Drawn once per size: the wallpaper is read from disk and blurred.
                    Bitmap sw;
                    if (!swatches.TryGetValue(bg, out sw) || sw.Size != r.Size)
                    {
                        if (sw != null) sw.Dispose();
                        sw = swatches[bg] = Pic.New(r.Width, r.Height);
                        using (var sg = Graphics.FromImage(sw)) Renderer.DrawBackground(sg, r.Size, bg);
                    }
                    Pic.Blit(g, sw, r.X, r.Y);
                }
                g.Restore(st);
                using (var p = new Pen(on ? Canvas.Accent : Look.L.CardLine, on ? S(2.5f) : 1)) g.DrawPath(p, path);
            }
        }

        private string At(Point p)
        {
            foreach (var s in spots) if (s.Value.Contains(p)) return s.Key;
            return null;
        }

        private void Slide(string name, int x)
        {
            foreach (var s in spots)
                if (s.Key == "slider:" + name)
                {
                    int max = 0;
                    foreach (var sl in Sliders) if ((string)sl[0] == name) max = (int)sl[2];
                    int v = (int)Math.Round(Math.Max(0, Math.Min(1, (x - s.Value.X) / (double)s.Value.Width)) * max);
                    Apply(delegate { SetValue(cv.Doc.Beautify, name, v); cv.Doc.Beautify.On = true; }, true);
                }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || cv.Doc == null) return;
            string id = At(e.Location);
            if (id == null) return;
            var b = cv.Doc.Beautify;
            if (id == "on") Apply(delegate { b.On = !b.On; }, false);
            else if (id.StartsWith("bg:")) Apply(delegate { b.Bg = id.Substring(3); b.On = true; }, false);
            else if (id.StartsWith("shape:")) Apply(delegate { b.Shape = id.Substring(6); b.On = true; }, false);
            else if (id.StartsWith("slider:")) { sliding = id.Substring(7); Capture = true; Slide(sliding, e.X); }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (sliding != null) Slide(sliding, e.X);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (sliding == null) return;
            sliding = null;
            Capture = false;
            // Closes the drag's one undo step.
            Apply(delegate { }, false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) foreach (var b in swatches.Values) b.Dispose();
            base.Dispose(disposing);
        }
    }
}
