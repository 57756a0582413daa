/*
 * A WinForms control that shows a screenshot document with its annotation marks, manages the zoom
 * and pan view, and routes mouse, pen and touch input to the active tool. The view is a scale Z
 * and a screen offset O, and ToScreen and ToPic convert between picture and client coordinates;
 * SetView is the one place that clamps, rounds and applies a new view before repainting. Edits
 * follow a Begin/Commit pattern: Begin snapshots the document as JSON, Commit pushes that snapshot
 * onto the undo history only if the JSON changed, and Revert or Load restore a snapshot. Mouse,
 * pen and touch all feed one stroke sequence of Down, Drag and Up calls on a tool, with pen and
 * touch arriving as pointer messages decoded in WndProc. Painting draws the optional beautify
 * backdrop, then the image at the current zoom, then the marks clipped to the picture, then the
 * crop, selection, marquee and hover overlays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace SlyShot
{
    internal sealed class Canvas : Control
    {
        /// <summary>
        /// The document being edited. Load copies parsed Marks, Crop and Beautify into this same
        /// object instead of replacing it, so anything holding this reference still sees the
        /// current state.
        /// </summary>
        public ShotDoc Doc;
        /// <summary>
        /// The base picture. Fit and OnPaint return early while it is null, but Content, Extent and
        /// MakeCache dereference it, so it must be set before those run.
        /// </summary>
        public Bitmap Original;
        /// <summary>
        /// Passed to Renderer.DrawMarks on every paint. Keep is called with the current mark list
        /// after Load and Remove, and its Preview flag is cleared whenever a stroke ends or is
        /// cancelled.
        /// </summary>
        public readonly EffectCache Cache = new EffectCache();
        /// <summary>
        /// Holds whole-document JSON snapshots: Commit pushes them, and UndoStep and RedoStep walk
        /// them.
        /// </summary>
        public readonly Undo History = new Undo();
        /// <summary>
        /// Select keeps this list free of nulls and duplicates. Handles are drawn, and HandleAt
        /// answers, only when it holds exactly one mark.
        /// </summary>
        public readonly List<Mark> Sel = new List<Mark>();
        public readonly Style Style = new Style();
        public Tool Tool;
        public Mark Hidden;
        /// <summary>
        /// The open text editor, or null. SetView repositions it after every view change, and
        /// EndText clears the field before calling Finish.
        /// </summary>
        public TextEdit Editing;
        /// <summary>
        /// Raised only when Commit finds that the document really changed, and after an undo or
        /// redo has loaded a snapshot.
        /// </summary>
        public Action Changed;
        public Action ViewChanged;

        /// <summary>
        /// Picture-to-screen scale: screen = O + picture * Z. Because SetView rounds O, it always
        /// holds whole client pixels.
        /// </summary>
        public float Z = 1f;
        public PointF O;
        public int Dpi = 96;
        /// <summary>
        /// While true, the view follows Fit on resize, load, tool change and beautify change. Any
        /// manual zoom or pan sets it to false.
        /// </summary>
        public bool Fitted = true;
        /// <summary>
        /// One-shot timer. SetView restarts it on each zoom change below 100%, so the slower
        /// high-quality rescale runs only after 150 ms with no further zoom.
        /// </summary>
        private readonly System.Windows.Forms.Timer hq = new System.Windows.Forms.Timer { Interval = 150 };
        /// <summary>
        /// DPI scale factor. At 144 dpi, K is 1.5, so HandleSize is 13.5 px and every other
        /// K-scaled padding grows by the same ratio.
        /// </summary>
        public float K { get { return Dpi / 96f; } }
        public float HandleSize { get { return 9f * K; } }
        public RectangleF? Marquee { get; set; }
        public PointF? HoverDot;
        public static Color Accent { get { return Look.L.Accent; } }
        private readonly Color Bg = Look.L.Stage;

        public Canvas()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Bg;
            // Stops itself on the first tick, then rebuilds the zoomed-out cache at high quality,
            // but only if the view is still below 100% and the cache is not already high quality.
            hq.Tick += delegate
            {
                hq.Stop();
                if (Z < 1f && !zcacheHq) { DropCache(); MakeCache(true); Invalidate(); }
            };
        }

        /// <summary>
        /// Example: with Z = 2 and O = (10, 20), picture point (5, 5) maps to screen (20, 30).
        /// ToPic is the exact inverse.
        /// </summary>
        public PointF ToScreen(PointF p) { return new PointF(O.X + p.X * Z, O.Y + p.Y * Z); }
        public PointF ToPic(PointF s) { return new PointF((s.X - O.X) / Z, (s.Y - O.Y) / Z); }
        public RectangleF ToScreen(RectangleF r)
        {
            var o = ToScreen(r.Location);
            return new RectangleF(o.X, o.Y, r.Width * Z, r.Height * Z);
        }
        /// <summary>
        /// Turns a screen-pixel tolerance into picture units. For example, 5 px at Z = 0.5 becomes
        /// 10 picture pixels, so hit areas stay the same size on screen at any zoom.
        /// </summary>
        public float PicTol(float screenPx) { return screenPx / Z; }

        /// <summary>
        /// Scales Extent to fit inside the control with a padding of 16*K on each side, never above
        /// 100% and never below 2%, then centres it. Example at K = 1: an extent of 1600x900 in an
        /// 816x616 control gives min(784/1600, 584/900) = 0.49, and an offset X of (816 - 784) / 2
        /// = 16.
        /// </summary>
        public void Fit()
        {
            // Does nothing with no picture, or when the control is under 10 px in either
            // direction, which would leave little or no room after padding.
            if (Original == null || Width < 10 || Height < 10) return;
            float pad = 16f * K, max = 1f;
            var e = Extent;
            float z = Math.Min(max, Math.Min((Width - 2 * pad) / e.Width, (Height - 2 * pad) / e.Height));
            z = Math.Max(0.02f, z);
            // Subtracting e.X*z and e.Y*z puts the extent's own origin at the centred spot. That
            // origin can be negative when beautify padding extends past the picture.
            SetView(z, new PointF((Width - e.Width * z) / 2f - e.X * z, (Height - e.Height * z) / 2f - e.Y * z));
            Fitted = true;
        }

        /// <summary>
        /// Clamps the zoom to 10%–800% and snaps values within 1% of 100% to exactly 1. It then
        /// solves for the offset that keeps the picture point under `around` fixed on screen.
        /// </summary>
        public void ZoomTo(float z, PointF around)
        {
            z = Math.Max(0.1f, Math.Min(8f, z));
            if (Math.Abs(z - 1f) < 0.01f) z = 1f;          // settle on exactly 100%
            // Example: at Z = 1 and O = (0, 0), zooming to 2 around (100, 100) keeps picture point
            // (100, 100) there, giving O = 100 - 200 = -100 before SetView clamps it.
            var p = ToPic(around);
            SetView(z, new PointF(around.X - p.X * z, around.Y - p.Y * z));
            Fitted = false;
        }

        /// <summary>
        /// Each step multiplies the zoom by 1.25, so two steps up from 100% give 156.25%. One step
        /// down from 125% gives exactly 1, which ZoomTo's snap keeps.
        /// </summary>
        public void ZoomStep(int steps, PointF around)
        {
            ZoomTo(Z * (float)Math.Pow(1.25, steps), around);
        }

        public void PanBy(float dx, float dy)
        {
            SetView(Z, new PointF(O.X + dx, O.Y + dy));
            Fitted = false;
        }

        // Keep at least a small margin of the shot on screen while panning,
        // so it can never get lost offscreen.
        private void SetView(float z, PointF o)
        {
            // Clamp example at K = 1, Z = 1 with an extent of (0, 0, 1000, h) in an 800 px wide
            // control: o.X must stay between 64 - 1000 = -936 and 800 - 64 = 736, so at least 64
            // px of the picture stays visible.
            if (Original != null)
            {
                var e = Extent;
                float margin = 64f * K;
                o.X = Math.Max(margin - e.Right * z, Math.Min(Width - margin - e.X * z, o.X));
                o.Y = Math.Max(margin - e.Bottom * z, Math.Min(Height - margin - e.Y * z, o.Y));
            }
            o = new PointF((float)Math.Round(o.X), (float)Math.Round(o.Y));   // whole px, or bilinear fades while panning
            // Only a real change of Z touches the quality timer, so pure panning keeps whatever
            // cache quality is already built.
            bool zoomed = Math.Abs(z - Z) > 0.0001;
            Z = z; O = o;
            if (zoomed)
            {
                hq.Stop();
                if (Z < 1f) hq.Start();       // HighQualityBilinear settles 150 ms after the wheel stops
            }
            if (Editing != null) Editing.Place();
            Invalidate();
            if (ViewChanged != null) ViewChanged();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A fitted view is refitted to the new size. Otherwise the unchanged view is passed
            // through SetView again, so the margin clamp uses the new width and height.
            if (Fitted) Fit(); else SetView(Z, O);
        }

        // Image at zoom level: Z<1 blits one cached scaled bitmap (Bilinear, redone with
        // HighQualityBilinear once the zoom settles), Z≥1 draws just the clip with NearestNeighbor.
        private System.Drawing.Bitmap zcache;
        /// <summary>
        /// The zoom the cache was built for. OnPaint rebuilds the cache when Z differs from it by
        /// more than 0.0001.
        /// </summary>
        private float zcacheZ;
        /// <summary>
        /// True when the cache was built with HighQualityBilinear. The timer uses it to avoid
        /// redoing a cache that is already high quality.
        /// </summary>
        private bool zcacheHq;

        private void DropCache()
        {
            if (zcache != null) { zcache.Dispose(); zcache = null; }
        }

        /// <summary>
        /// Renders the whole picture once at the current zoom, with each side rounded and kept at
        /// least 1. For example, 1920x1080 at Z = 0.5 gives 960x540. SourceCopy writes pixels and
        /// alpha without blending them over the empty bitmap.
        /// </summary>
        private void MakeCache(bool high)
        {
            int w = Math.Max(1, (int)Math.Round(Original.Width * Z)), h = Math.Max(1, (int)Math.Round(Original.Height * Z));
            var bmp = Pic.New(w, h, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.InterpolationMode = high ? InterpolationMode.HighQualityBilinear : InterpolationMode.Bilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                using (var ia = new ImageAttributes())
                {
                    ia.SetWrapMode(WrapMode.TileFlipXY);   // mirror the edge pixels so the border doesn't fade
                    g.DrawImage(Original, new Rectangle(0, 0, w, h), 0, 0, Original.Width, Original.Height, GraphicsUnit.Pixel, ia);
                }
            }
            zcache = bmp; zcacheZ = Z; zcacheHq = high;
        }

        /// <summary>
        /// Clears the background, then draws the backdrop or drop shadow, then the image, then the
        /// marks in picture units, then every overlay in screen units. The Save and Restore pairs
        /// undo each clip and transform in the reverse order they were added.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Bg);
            if (Doc == null || Original == null) return;

            // Screen rectangle of the whole uncropped picture. Marks are clipped to it, and
            // DrawCrop dims the part of it that lies outside the crop.
            var picR = ToScreen(new RectangleF(0, 0, Original.Width, Original.Height));
            bool preview = Preview;

            GraphicsPath rounding = null;
            // In preview, DrawBeautify paints the padding and background and returns the rounded
            // content path used as the image clip. Otherwise a 70-alpha black rectangle offset by
            // 3*K gives a plain drop shadow.
            if (preview) rounding = DrawBeautify(g);
            else
            {
                using (var shadow = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                    g.FillRectangle(shadow, picR.X + 3 * K, picR.Y + 3 * K, picR.Width, picR.Height);
            }

            // Image and marks are both clipped to the rounded corners when rounding is on;
            // the marks are further clipped to the picture's own rectangle.
            var preImage = g.Save();
            if (rounding != null) g.SetClip(rounding, CombineMode.Intersect);

            if (Z < 1f)
            {
                // The cache is built quickly with Bilinear here. The hq timer later replaces it
                // with a HighQualityBilinear version once the zoom stops changing.
                if (zcache == null || Math.Abs(zcacheZ - Z) > 0.0001) { DropCache(); MakeCache(false); }
                g.CompositingMode = CompositingMode.SourceCopy;
                // O is already whole pixels after SetView, so the int cast loses nothing and the
                // cached bitmap lands pixel-aligned.
                Pic.Blit(g, zcache, (int)O.X, (int)O.Y);
                g.CompositingMode = CompositingMode.SourceOver;
            }
            else
            {
                // At 100% or more the cache is freed, and only the source pixels behind the
                // invalidated clip rectangle are drawn, scaled with NearestNeighbor.
                DropCache();
                var vis = RectangleF.Intersect(ToPicRect(e.ClipRectangle), new RectangleF(0, 0, Original.Width, Original.Height));
                if (vis.Width > 0 && vis.Height > 0)
                {
                    // Grows the visible area out to whole source pixels so partly visible pixels
                    // are drawn in full. For example, a left edge of 10.4 becomes 10 and a right
                    // edge of 20.2 becomes 21.
                    var ir = Rectangle.FromLTRB((int)Math.Floor(vis.Left), (int)Math.Floor(vis.Top), (int)Math.Ceiling(vis.Right), (int)Math.Ceiling(vis.Bottom));
                    var dst = ToScreen(new RectangleF(ir.X, ir.Y, ir.Width, ir.Height));
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.CompositingMode = CompositingMode.SourceCopy;   // erasing must show the background, never bleed the image edge
                    g.DrawImage(Original, dst, ir, GraphicsUnit.Pixel);
                    g.CompositingMode = CompositingMode.SourceOver;
                }
            }
            // A second saved state, so the picture clip and transform added for the marks can be
            // undone while the rounded-corner clip is still active.
            var postImage = g.Save();
            g.SetClip(picR, CombineMode.Intersect);
            // After this transform, marks draw in picture coordinates and scale with the view.
            g.TranslateTransform(O.X, O.Y); g.ScaleTransform(Z, Z);
            Pic.Quality(g);
            if (Z >= 2f) g.InterpolationMode = InterpolationMode.NearestNeighbor;   // pixel-art zoom — don't smear the inset's text
            Renderer.DrawMarks(g, Doc, Original, Cache, Hidden);
            g.Restore(postImage);

            g.Restore(preImage);
            if (rounding != null) rounding.Dispose();
            g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.Half;
            // The crop overlay is skipped in preview, where the content area already shows only
            // the cropped region.
            if (Doc.Crop != null && !preview) DrawCrop(g, picR, Doc.Crop.Value, Tool is CropTool);

            if (Editing != null)
            {
                var eb = Editing.Bounds; eb.Inflate((int)(3 * K), (int)(3 * K));
                using (var p = new Pen(Accent, 1.5f * K)) g.DrawRectangle(p, eb);
            }

            // Every selected mark gets an outline, but handles only appear when exactly one mark
            // is selected.
            foreach (var m in Sel) DrawSelection(g, m, Sel.Count == 1);

            if (Tool != null) Tool.DrawOverlay(g);

            // The marquee is held in screen coordinates, so it is drawn after every transform has
            // been restored.
            if (Marquee != null)
            {
                var r = Marquee.Value;
                using (var f = new SolidBrush(Color.FromArgb(40, Accent))) g.FillRectangle(f, r);
                using (var p = new Pen(Accent, 1f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
            }

            if (HoverDot != null)
            {
                var p = HoverDot.Value;
                // The dot's diameter follows the current style width on screen, with a floor of 3
                // px and 2 px extra. For example, a width of 4 at Z = 2 gives max(3, 8) + 2 = 10
                // px.
                float d = Math.Max(3f, Style.Width(this) * Z) + 2f;
                using (var pen = new Pen(Color.White, 1.5f)) g.DrawEllipse(pen, p.X - d / 2, p.Y - d / 2, d, d);
                using (var pen = new Pen(Color.FromArgb(160, 0, 0, 0), 1f)) g.DrawEllipse(pen, p.X - d / 2 - 1.5f, p.Y - d / 2 - 1.5f, d + 3, d + 3);
            }
        }

        /// <summary>
        /// Beautify preview is off while the crop tool is active, so cropping always works against
        /// the full uncropped picture.
        /// </summary>
        public bool Preview { get { return Doc != null && Doc.Beautify.On && !(Tool is CropTool); } }

        // Content = the picture's own area (after crop); Outer = content plus the beautify
        // padding; Extent = what is shown on screen (Outer while previewing, else the whole picture).
        public RectangleF Content
        {
            // The crop rectangle in picture coordinates when one is set, otherwise the whole
            // picture.
            get
            {
                if (Doc != null && Doc.Crop != null)
                {
                    var c = Doc.Crop.Value;
                    return new RectangleF(c.X, c.Y, c.Width, c.Height);
                }
                return new RectangleF(0f, 0f, Original.Width, Original.Height);
            }
        }

        /// <summary>
        /// Renderer.BeautifySize gives the padded size, and the extra is split evenly around the
        /// content. For example, content 800x600 with an outer size of 880x660 gives px = 40 and py
        /// = 30, so Outer is (-40, -30, 880, 660). With an odd difference, integer division puts
        /// the spare pixel on the right or bottom.
        /// </summary>
        public RectangleF Outer
        {
            get
            {
                var content = Content;
                var csz = new Size((int)content.Width, (int)content.Height);
                var outer = Renderer.BeautifySize(csz, Doc.Beautify);
                int px = (outer.Width - csz.Width) / 2, py = (outer.Height - csz.Height) / 2;
                return new RectangleF(content.X - px, content.Y - py, outer.Width, outer.Height);
            }
        }

        /// <summary>
        /// Fit, SetView and the cache keys all measure against this rectangle, so switching preview
        /// on or off changes how the view is fitted and clamped.
        /// </summary>
        public RectangleF Extent
        {
            get { return Preview ? Outer : new RectangleF(0f, 0f, Original.Width, Original.Height); }
        }

        private Bitmap checker;   // the checkerboard behind a transparent ('none') background
        // The background behind the picture is rendered once into a bitmap (at most 900 px
        // on the long side) with the renderer's own function, and cached until the background
        // preset or the outer size changes; the shadow is cached the same way.
        private Bitmap bgCache, shCache;
        private string bgKey, shKey;
        private int shPad;

        /// <summary>
        /// Fills the outer area with either a checkerboard or the cached background, draws the
        /// cached shadow under the content, and returns the content's rounded outline in screen
        /// coordinates. The caller disposes the returned path.
        /// </summary>
        private GraphicsPath DrawBeautify(Graphics g)
        {
            var be = Doc.Beautify;
            var outer = Outer;
            var os = ToScreen(outer);
            var inner = Content;
            var isR = ToScreen(inner);

            if (string.IsNullOrEmpty(be.Bg) || be.Bg == "none")
            {
                if (checker == null)
                {
                    // The tile is 2*cs square with two darker cells on one diagonal, so tiling it
                    // with TextureBrush gives a checkerboard of cs-sized squares. It is built once
                    // and reused after that.
                    int cs = (int)(8 * K);
                    checker = new Bitmap(2 * cs, 2 * cs);
                    using (var cg = Graphics.FromImage(checker))
                    {
                        cg.Clear(Look.L.Light ? Color.FromArgb(246, 246, 248) : Color.FromArgb(58, 58, 66));
                        using (var f = new SolidBrush(Look.L.Light ? Color.FromArgb(226, 226, 232) : Color.FromArgb(44, 44, 50)))
                        { cg.FillRectangle(f, 0, 0, cs, cs); cg.FillRectangle(f, cs, cs, cs, cs); }
                    }
                }
                using (var tb = new TextureBrush(checker)) g.FillRectangle(tb, os);
            }
            else
            {
                // Cache the background (keyed on what determines it) instead of
                // re-rendering it on every paint.
                string key = be.Bg + "|" + outer.Width + "x" + outer.Height;
                if (bgCache == null || bgKey != key)
                {
                    if (bgCache != null) bgCache.Dispose();
                    // Caps the long side at 900 px. For example, an outer size of 1800x1000 gives
                    // a scale of 0.5 and a 900x500 bitmap, which is then stretched to the screen
                    // rectangle.
                    float scale = Math.Min(1f, 900f / Math.Max(outer.Width, outer.Height));
                    var bs = new Size(Math.Max(1, (int)(outer.Width * scale)), Math.Max(1, (int)(outer.Height * scale)));
                    bgCache = Pic.New(bs.Width, bs.Height, PixelFormat.Format32bppPArgb);
                    using (var bg = Graphics.FromImage(bgCache)) { Pic.Quality(bg); Renderer.DrawBackground(bg, bs, be.Bg); }
                    bgKey = key;
                }
                g.InterpolationMode = InterpolationMode.HighQualityBilinear; g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(bgCache, os, new RectangleF(0, 0, bgCache.Width, bgCache.Height), GraphicsUnit.Pixel);
            }

            if (be.Shadow > 0)
            {
                // Keyed only on content size, corner radius and shadow strength. Position does not
                // matter, because the bitmap is placed at draw time.
                string key = inner.Width + "x" + inner.Height + "|" + be.Radius + "|" + be.Shadow;
                if (shCache == null || shKey != key)
                {
                    if (shCache != null) shCache.Dispose();
                    // Renderer.Shadow also reports, through shPad, how far the bitmap extends past
                    // the content on each side. That value is used to place it.
                    shCache = Renderer.Shadow(new Size((int)inner.Width, (int)inner.Height), be, out shPad);
                    shKey = key;
                }
                // The returned bitmap may be null, in which case no shadow is drawn.
                if (shCache != null)
                {
                    // Placed shPad up and left of the content, then shifted down by a third of the
                    // Shadow value. For example, a Shadow of 30 moves it 10 picture pixels lower.
                    var dst = ToScreen(new RectangleF(inner.X - shPad, inner.Y - shPad + be.Shadow / 3, shCache.Width, shCache.Height));
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(shCache, dst, new RectangleF(0, 0, shCache.Width, shCache.Height), GraphicsUnit.Pixel);
                }
            }
            return Mark.RoundRect(isR, be.Radius * Z);                  // the intersect clip for every preview; the caller owns it
        }

        /// <summary>
        /// Inverse of ToScreen for a rectangle. OnPaint uses it to find which source pixels the
        /// invalidated clip covers.
        /// </summary>
        private RectangleF ToPicRect(Rectangle s)
        {
            var p = ToPic(s.Location);
            return new RectangleF(p.X, p.Y, s.Width / Z, s.Height / Z);
        }

        /// <summary>
        /// Dims the area outside the crop with a border around the crop. With handles, it also adds
        /// a rule-of-thirds grid, box handles and a size label.
        /// </summary>
        private void DrawCrop(Graphics g, RectangleF picR, Rectangle crop, bool handles)
        {
            var cs = ToScreen(new RectangleF(crop.X, crop.Y, crop.Width, crop.Height));
            using (var rgn = new Region(picR))
            {
                rgn.Exclude(cs);
                // Lighter while the crop tool is active, so the part being cut away stays
                // visible; darker otherwise.
                using (var dim = new SolidBrush(Color.FromArgb(handles ? 150 : 185, 12, 12, 16))) g.FillRegion(dim, rgn);
            }
            using (var border = new Pen(Color.White, 1f)) g.DrawRectangle(border, cs.X, cs.Y, cs.Width, cs.Height);
            if (!handles) return;

            using (var grid = new Pen(Color.FromArgb(90, 255, 255, 255), 1f))
                for (int i = 1; i <= 2; i++)
                {
                    g.DrawLine(grid, cs.X + cs.Width * i / 3f, cs.Y, cs.X + cs.Width * i / 3f, cs.Bottom);
                    g.DrawLine(grid, cs.X, cs.Y + cs.Height * i / 3f, cs.Right, cs.Y + cs.Height * i / 3f);
                }
            foreach (var p in Handles.BoxPoints(cs))
                DrawHandle(g, p, true);

            // The label sits 6*K above the crop. If that would place it within 2 px of the
            // control's top edge, it moves inside the crop, 6*K below its top.
            string label = crop.Width + " x " + crop.Height;
            using (var font = new Font("Segoe UI", 11f * K, GraphicsUnit.Pixel))
            {
                var sz = g.MeasureString(label, font);
                var lp = new PointF(cs.X, cs.Y - sz.Height - 6f * K);
                if (lp.Y < 2f) lp.Y = cs.Y + 6f * K;
                using (var pill = new SolidBrush(Color.FromArgb(210, 20, 20, 24)))
                    g.FillRectangle(pill, lp.X, lp.Y, sz.Width + 8f * K, sz.Height + 2f * K);
                g.DrawString(label, font, Brushes.White, lp.X + 4f * K, lp.Y + 1f * K);
            }
        }

        /// <summary>
        /// A 3 px dark outline under a dashed accent line keeps the selection visible on both light
        /// and dark content. Both are in fixed screen pixels, so they do not scale with the zoom.
        /// </summary>
        private void DrawSelection(Graphics g, Mark m, bool handles)
        {
            var b = ToScreen(m.Bounds);
            b.Inflate(3f, 3f);
            using (var outline = new Pen(Color.FromArgb(150, 0, 0, 0), 3f)) g.DrawRectangle(outline, b.X, b.Y, b.Width, b.Height);
            using (var line = new Pen(Accent, 1.4f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(line, b.X, b.Y, b.Width, b.Height);
            if (!handles) return;

            var pts = Handles.Of(m);
            // A selected magnify mark also shows its source area as a dotted rectangle.
            if (m is MagnifyMark)
            {
                var mg = (MagnifyMark)m;                                 // dotted rect marks what's magnified
                var sr = ToScreen(mg.Src);
                using (var d = new Pen(Accent, 1.4f) { DashStyle = DashStyle.Dot }) g.DrawRectangle(d, sr.X, sr.Y, sr.Width, sr.Height);
            }
            for (int i = 0; i < pts.Length; i++)
            {
                // Handle index 2 of a line mark and index 8 of a callout mark are drawn as
                // circles. All other handles are squares.
                bool pick = m is LineMark && i == 2 || m is CalloutMark && i == 8;
                DrawHandle(g, ToScreen(pts[i]), !pick);
            }
        }

        /// <summary>
        /// Draws a white fill with an accent ring, HandleSize across and centred on p in screen
        /// coordinates, either square or round.
        /// </summary>
        public void DrawHandle(Graphics g, PointF p, bool square)
        {
            float s = HandleSize;
            var r = new RectangleF(p.X - s / 2, p.Y - s / 2, s, s);
            using (var fill = new SolidBrush(Color.White))
            using (var ring = new Pen(Accent, 1.6f))
            {
                if (square) { g.FillRectangle(fill, r); g.DrawRectangle(ring, r.X, r.Y, r.Width, r.Height); }
                else { g.FillEllipse(fill, r); g.DrawEllipse(ring, r); }
            }
        }

        public void Inv(Mark m)
        {
            if (m == null) return;
            // A spotlight mark invalidates the whole control rather than just its bounds.
            if (m is SpotlightMark) { Invalidate(); return; }
            InvPic(m.Bounds);
        }

        public void InvPic(RectangleF r)
        {
            if (r.IsEmpty) return;
            var s = ToScreen(r);
            // The padding covers handles and outlines drawn outside the mark's bounds. At K = 1 it
            // is 9 + 6 = 15 px.
            float pad = HandleSize + 6f * K;
            s.Inflate(pad, pad);
            Invalidate(Rectangle.Round(s));
        }

        public void InvSel() { foreach (var m in Sel) Inv(m); }

        private string pending;
        /// <summary>
        /// Only the first Begin takes a snapshot until Commit or Revert clears it. This lets
        /// compound operations, such as Duplicate calling Add and Select, become a single undo
        /// step.
        /// </summary>
        public void Begin() { if (pending == null) pending = Doc.ToJson(); }

        public bool Commit()
        {
            if (pending == null) return false;
            // Compares the serialized documents, so an operation that changes nothing leaves no
            // history entry and raises no Changed.
            bool changed = Doc.ToJson() != pending;
            if (changed) History.Push(pending);
            pending = null;
            if (changed && Changed != null) Changed();
            return changed;
        }

        public void Revert()
        {
            if (pending == null) return;
            // Restores the snapshot taken by the pending Begin. Without a pending snapshot it does
            // nothing.
            Load(pending);
            pending = null;
        }

        /// <summary>
        /// Clears the selection because the parsed marks are new objects, then prunes the effect
        /// cache to them. It refits if the view is fitted, since crop or beautify may have changed
        /// the extent.
        /// </summary>
        public void Load(string json)
        {
            var d = ShotDoc.Parse(json);
            Doc.Marks = d.Marks; Doc.Crop = d.Crop; Doc.Beautify = d.Beautify;
            Sel.Clear();
            Cache.Keep(Doc.Marks);
            if (Fitted) Fit();
            Invalidate();
            if (ViewChanged != null) ViewChanged();
        }

        public void BeautifyChanged()
        {
            if (Fitted) Fit();   // padding changed the extent
            Invalidate();
            if (ViewChanged != null) ViewChanged();
        }

        public void UndoStep()
        {
            // An open text edit is committed first, so it is part of the document that the history
            // step starts from.
            EndText(true);
            // The current JSON is handed to History.Back, and whatever it returns is loaded. A
            // null result leaves everything as it is.
            var json = History.Back(Doc.ToJson());
            if (json == null) return;
            Load(json);
            if (Changed != null) Changed();
        }

        public void RedoStep()
        {
            EndText(true);
            var json = History.Forward(Doc.ToJson());
            if (json == null) return;
            Load(json);
            if (Changed != null) Changed();
        }

        // --- hit testing / selection ---

        public Mark HitTest(PointF p, Mark below = null)
        {
            float tol = PicTol(5 * K);
            bool passed = below == null;
            for (int i = Doc.Marks.Count - 1; i >= 0; i--)
            {
                var m = Doc.Marks[i];
                // With `below`, only marks under it are tried. For marks A, B, C (C on top) all
                // under p, below = B returns A.
                if (!passed) { if (m == below) passed = true; continue; }
                if (m.Hit(p, tol)) return m;
            }
            // For example, below = A finds nothing further down, so the search restarts from the
            // top and returns C. This lets repeated calls cycle through overlapping marks.
            return below == null ? null : HitTest(p);   // nothing further down: start again from the top
        }

        public int HandleAt(PointF s, out Mark m)
        {
            m = null;
            if (Sel.Count != 1) return -1;
            var pts = Handles.Of(Sel[0]);
            // Screen-space square test with a half-width of HandleSize*0.8 + 2, which is 9.2 px at
            // K = 1. Checking from the last handle means later handles win where they overlap.
            float r = HandleSize * 0.8f + 2f;
            for (int i = pts.Length - 1; i >= 0; i--)
            {
                var sp = ToScreen(pts[i]);
                if (Math.Abs(sp.X - s.X) <= r && Math.Abs(sp.Y - s.Y) <= r) { m = Sel[0]; return i; }
            }
            return -1;
        }

        public void Select(params Mark[] marks)
        {
            // Invalidates the old selection before clearing and the new selection after filling,
            // so both sets of outlines are repainted.
            InvSel();
            Sel.Clear();
            foreach (var m in marks) if (m != null && !Sel.Contains(m)) Sel.Add(m);
            InvSel();
            if (ViewChanged != null) ViewChanged();
        }

        public void Add(Mark m) { Doc.Marks.Add(m); Inv(m); }

        public void Remove(IEnumerable<Mark> marks)
        {
            // The input is copied first, because callers may pass Sel itself, which is changed
            // further down.
            var gone = marks.ToList();
            if (gone.Count == 0) return;
            foreach (var m in gone) Inv(m);
            // Closes gaps in step numbers by taking removed steps from the highest number down.
            // With steps 1–5 and 2 and 4 removed, s = 4 turns 5 into 4, then s = 2 turns 3 and 4
            // into 2 and 3, giving 1, 2, 3. Going from the lowest number up would leave 1, 2, 4.
            foreach (var s in gone.OfType<StepMark>().OrderByDescending(x => x.N))
                foreach (var n in Doc.Marks.OfType<StepMark>())
                    if (!gone.Contains(n) && n.N > s.N) { n.N--; Inv(n); }
            Doc.Marks.RemoveAll(gone.Contains);
            Sel.RemoveAll(gone.Contains);
            Cache.Keep(Doc.Marks);
            if (ViewChanged != null) ViewChanged();
        }

        public void DeleteSelected()
        {
            if (Sel.Count == 0) return;
            Begin();
            Remove(Sel.ToList());
            Commit();
        }

        public void Duplicate()
        {
            if (Sel.Count == 0) return;
            Begin();
            float d = 12f * K;
            var made = new List<Mark>();
            // Clones in document order so the copies keep their relative stacking. Each copy is
            // offset 12*K down and right, a step gets the next free number, and a magnify mark's
            // source area moves along with it.
            foreach (var m in Doc.Marks.Where(Sel.Contains).ToList())
            {
                var n = m.Clone();
                if (n is StepMark) ((StepMark)n).N = Doc.NextStep();
                if (n is MagnifyMark) ((MagnifyMark)n).Src.Offset(d, d);
                n.Move(d, d);
                Add(n); made.Add(n);
            }
            Select(made.ToArray());
            Commit();
        }

        public void Order(bool front)
        {
            if (Sel.Count == 0) return;
            Begin();
            var sel = Doc.Marks.Where(Sel.Contains).ToList();
            Doc.Marks.RemoveAll(Sel.Contains);
            // Moves the selected marks as a block to the end (drawn on top) or the start (drawn
            // underneath), keeping their order among themselves.
            if (front) Doc.Marks.AddRange(sel); else Doc.Marks.InsertRange(0, sel);
            foreach (var m in sel) Inv(m);
            Commit();
        }

        public void Nudge(float dx, float dy)
        {
            if (Sel.Count == 0) return;
            Begin();
            foreach (var m in Sel)
            {
                // Invalidated at both the old and the new position, so no trace is left where the
                // mark was.
                Inv(m); m.Move(dx, dy);
                if (m is MagnifyMark) ((MagnifyMark)m).Src.Offset(dx, dy);
                Inv(m);
            }
            Commit();
        }

        public void SelectAll()
        {
            // Raw marks are left out of select-all, and the eraser skips them too.
            Select(Doc.Marks.Where(m => !(m is RawMark)).ToArray());
        }

        // --- tools ---

        public void SetTool(Tool t)
        {
            // Commits any text edit and lets the old tool leave before switching. It refits
            // because Preview depends on the crop tool, so the extent can change.
            EndText(true);
            if (Tool != null) Tool.Leave();
            Tool = t;
            Cursor = t.Cursor;
            if (Fitted) Fit();
            Invalidate();
            if (ViewChanged != null) ViewChanged();
        }

        public void StartText(Mark m, bool isNew)
        {
            EndText(true);
            Editing = new TextEdit(this, m, isNew);
        }

        public void EndText(bool commit)
        {
            if (Editing == null) return;
            // The field is cleared before Finish runs, so anything Finish triggers sees no editor
            // open.
            var e = Editing; Editing = null;
            e.Finish(commit);
        }

        /// <summary>
        /// The tool that received Down for the current stroke. Drag and Up go to it even if Tool
        /// changes or a different tool was passed to Down.
        /// </summary>
        private Tool stroke;
        public bool InStroke { get { return stroke != null; } }

        public void Down(Pt p, Tool use = null)
        {
            // Pressing outside an open text editor commits it before the new stroke starts.
            if (Editing != null && !Editing.Contains(p.S)) EndText(true);
            stroke = use ?? Tool;
            if (stroke != null) stroke.Down(p);
        }

        public void Drag(Pt p)
        {
            if (stroke != null) stroke.Drag(p);
        }

        public void Up(Pt p)
        {
            // Cleared before the tool's Up runs, so InStroke is already false during Up.
            var t = stroke; stroke = null;
            if (t != null) t.Up(p);
            Cache.Preview = false;
        }

        public void Hover(Pt p)
        {
            if (Tool != null && stroke == null)
                Cursor = Tool.HoverCursor(p) ?? Tool.Cursor;
        }

        // Esc during a drag: put everything back to where it was when you pressed down.
        public void CancelStroke()
        {
            if (stroke == null) return;
            // Revert only restores a document if the tool called Begin during this stroke.
            // Otherwise it does nothing.
            stroke.Cancel(); stroke = null; Marquee = null;
            Cache.Preview = false;
            Revert();
        }

        // --- input ---

        private bool panning;
        private Point panFrom;
        public bool SpaceDown;

        /// <summary>
        /// Modifier keys are read when the point is built. Mouse points get the default pressure of
        /// 0.5.
        /// </summary>
        private Pt MakePt(PointF s, float pressure = 0.5f, bool pen = false, int clicks = 1)
        {
            var km = ModifierKeys;
            return new Pt
            {
                S = s, P = ToPic(s),
                Shift = (km & Keys.Shift) != 0, Ctrl = (km & Keys.Control) != 0, Alt = (km & Keys.Alt) != 0,
                Pressure = pressure, Pen = pen, Clicks = clicks,
            };
        }

        // --- right button: menu on a mark ---

        public ContextMenuStrip Menu;

        // --- pressure pen ---
        //
        // While the pen is down, the mouse messages Windows synthesizes from it are ignored
        // (and counted). The barrel button selects instead of drawing; the eraser end (or an
        // inverted pen) removes the marks it touches.

        public int MouseDuringPen;
        private bool penStroke;
        private bool penInRange;
        private Tool penTool;
        private bool erasing;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (penStroke) { MouseDuringPen++; return; }   // pen drawing: can't be a right-click — but count it, Esc might have to undo it
            Focus();
            // Middle button, or left button while SpaceDown is set, starts panning. Capture keeps
            // the drag going outside the control.
            if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && SpaceDown))
            {
                panning = true; panFrom = e.Location; Capture = true; Cursor = Cursors.SizeAll; return;
            }
            if (e.Button == MouseButtons.Right) { RightClick(e.Location); return; }
            if (e.Button != MouseButtons.Left) return;
            Capture = true;
            Down(MakePt(e.Location, 0.5f, false, e.Clicks));
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (penStroke) { if (e.Button != MouseButtons.None) MouseDuringPen++; return; }
            // panFrom moves with each event, so every PanBy gets only the movement since the last
            // event.
            if (panning) { PanBy(e.X - panFrom.X, e.Y - panFrom.Y); panFrom = e.Location; return; }
            if (stroke != null && e.Button == MouseButtons.Left) Drag(MakePt(e.Location));
            else if (stroke == null) Hover(MakePt(e.Location));
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (penStroke) { MouseDuringPen++; return; }
            if (panning) { panning = false; Capture = false; Cursor = Tool != null ? Tool.Cursor : Cursors.Default; return; }
            if (e.Button != MouseButtons.Left) return;
            Capture = false;
            if (stroke != null) Up(MakePt(e.Location));
        }
        // Capture gone with a stroke still open (Alt-Tab, a modal dialog, another app grabbing
        // the mouse): commit what's there — the same way a text edit survives losing focus — so
        // a resize isn't left holding if the button then comes up somewhere we never hear about.
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Pen strokes and touch strokes are skipped here because their own pointer handlers
            // end them.
            if (!Capture && stroke != null && !penStroke && touches.Count == 0)
                Up(MakePt(PointToClient(Control.MousePosition)));
        }

        // Wheel: plain = pan, Shift = pan horizontally, Ctrl = zoom around the cursor
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One step per 120 units of delta. Smaller deltas still count as one step; for
            // example, a delta of 40 gives 0, so Sign makes it 1.
            int steps = e.Delta / 120; if (steps == 0) steps = Math.Sign(e.Delta);
            if ((ModifierKeys & Keys.Control) != 0) ZoomStep(steps, e.Location);
            else if ((ModifierKeys & Keys.Shift) != 0) PanBy(steps * 60 * K, 0);
            else PanBy(0, steps * 60 * K);
        }

        private void RightClick(Point s)
        {
            var p = ToPic(s);
            var hit = HitTest(p);
            if (hit == null) return;
            // Right-clicking a mark that is already selected keeps the whole selection for the
            // menu. Any other hit mark becomes the only selection.
            if (!Sel.Contains(hit)) Select(hit);
            if (Menu != null) Menu.Show(this, s);
        }

        // --- pen and touch via WM_POINTER: 1 finger = stroke, 2 fingers = zoom + pan ---

        private const int WM_POINTERUPDATE = 0x0245, WM_POINTERDOWN = 0x0246, WM_POINTERUP = 0x0247,
                          WM_POINTERENTER = 0x0249, WM_POINTERLEAVE = 0x024A, WM_POINTERCAPTURECHANGED = 0x024C;
        /// <summary>
        /// Pointer type codes and flag bits as defined by the Windows pointer input API, compared
        /// against the values returned by the Pointer helpers.
        /// </summary>
        private const int PT_TOUCH = 2, PT_PEN = 3;
        private const uint POINTER_FLAG_INCONTACT = 0x4;
        private const uint PEN_FLAG_BARREL = 0x1, PEN_FLAG_INVERTED = 0x2, PEN_FLAG_ERASER = 0x4;
        private const uint PEN_MASK_PRESSURE = 0x1;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Pointer.GesturesOff(Handle);                            // no inertia/rubber-band fighting a stroke
            // After 120 ms with one finger held down, and before a move or a second finger has
            // decided anything, a stroke starts.
            touchHold.Tick += delegate { touchHold.Stop(); if (touches.Count == 1 && !touchActing && !gesture) StartTouchStroke(); };
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_POINTERUPDATE:
                case WM_POINTERDOWN:
                case WM_POINTERUP:
                case WM_POINTERENTER:
                case WM_POINTERLEAVE:
                case WM_POINTERCAPTURECHANGED:
                    // A pointer message that OnPointer handled returns zero and skips
                    // base.WndProc. Unhandled ones continue to the default processing.
                    if (OnPointer(m.Msg, Pointer.IdOf(m.WParam))) { m.Result = IntPtr.Zero; return; }
                    break;
            }
            base.WndProc(ref m);
        }

        // Pen pointers go to OnPen, touch to OnTouch; anything else (the mouse) falls
        // through to the ordinary mouse messages.
        private bool OnPointer(int msg, uint id)
        {
            int type;
            if (!Pointer.GetPointerType(id, out type)) return false;
            if (type == PT_PEN) { OnPen(msg, id); return true; }
            if (type == PT_TOUCH) { OnTouch(msg, id); return true; }
            return false;
        }

        private void OnPen(int msg, uint id)
        {
            var pi = new Pointer.POINTER_PEN_INFO();
            // Losing capture mid-stroke ends it. A pending erase is committed, and an open tool
            // stroke gets its Up at the current cursor position.
            if (msg == WM_POINTERCAPTURECHANGED)
            {
                if (penStroke)
                {
                    penStroke = false;
                    if (erasing) { erasing = false; Commit(); }
                    if (stroke != null) Up(MakePt(PointToClient(Control.MousePosition)));
                }
                return;
            }
            if (!Pointer.GetPointerPenInfo(id, ref pi)) return;
            uint flags = pi.pointerInfo.pointerFlags;
            var p = (PointF)PointToClient(new Point(pi.pointerInfo.ptPixelLocation.X, pi.pointerInfo.ptPixelLocation.Y));
            // Pen pressure from the API ranges from 0 to 1024, so this scales it to 0..1. Without
            // pressure data it uses 0.5, the same default as the mouse.
            float pressure = pi.penMask != 0 && (pi.penMask & PEN_MASK_PRESSURE) != 0 ? pi.pressure / 1024f : 0.5f;
            bool eraser = (pi.penFlags & (PEN_FLAG_INVERTED | PEN_FLAG_ERASER)) != 0;
            switch (msg)
            {
                case WM_POINTERENTER:
                    penInRange = true;
                    break;

                case WM_POINTERLEAVE:
                    penInRange = false;
                    penLeft = DateTime.UtcNow;
                    SetHover(null);
                    break;

                case WM_POINTERDOWN:
                    penInRange = true;
                    SetHover(null);
                    if (touchActing || gesture) EndTouch();     // the pen wins over a finger already down
                    Focus();
                    penStroke = true;
                    MouseDuringPen = 0;
                    erasing = eraser;
                    LastPenFlags = pi.penFlags;
                    var down = MakePt(p, pressure, true);
                    // Erasing opens one Begin at pen-down and commits at pen-up, so the whole
                    // eraser pass becomes a single undo step.
                    if (erasing) { Begin(); EraseAt(down.P); break; }
                    // With the barrel button held, the stroke goes to a SelectTool that is created
                    // once and reused, instead of the current tool.
                    Down(down, (pi.penFlags & PEN_FLAG_BARREL) != 0 ? (penTool ?? (penTool = new SelectTool(this))) : null);
                    break;

                case WM_POINTERUPDATE:
                    penInRange = true;
                    if (!penStroke)
                    {
                        if ((flags & POINTER_FLAG_INCONTACT) == 0)
                        {
                            SetHover(p);
                            Hover(MakePt(p, pressure, true));
                        }
                        break;
                    }
                    // Up to 512 buffered history samples are replayed. The API returns them newest
                    // first, so the loop runs backwards. If the fetch fails or there is only one
                    // sample, just the current point is used.
                    uint count = Math.Max(1u, pi.pointerInfo.historyCount);
                    if (count > 1 && count <= 512)
                    {
                        var hist = new Pointer.POINTER_PEN_INFO[count];
                        if (Pointer.GetPointerPenInfoHistory(id, ref count, hist))
                        {
                            for (int i = (int)count - 1; i >= 0; i--)     // oldest first
                            {
                                var h = hist[i];
                                var hp = PointToClient(new Point(h.pointerInfo.ptPixelLocation.X, h.pointerInfo.ptPixelLocation.Y));
                                PenMove(MakePt(hp, (h.penMask & PEN_MASK_PRESSURE) != 0 ? h.pressure / 1024f : 0.5f, true));
                            }
                            break;
                        }
                    }
                    PenMove(MakePt(p, pressure, true));
                    break;

                case WM_POINTERUP:
                    if (!penStroke) break;
                    penStroke = false;
                    if (erasing) { erasing = false; Commit(); break; }
                    Up(MakePt(p, pressure, true));
                    break;
            }
        }

        private void PenMove(Pt p)
        {
            if (erasing) { EraseAt(p.P); return; }
            Drag(p);
        }

        private void EraseAt(PointF p)
        {
            // Removes every non-raw mark within 8*K screen pixels of the pen, converted to picture
            // units.
            float tol = PicTol(8f * K);
            var hit = Doc.Marks.Where(m => !(m is RawMark) && m.Hit(p, tol)).ToList();
            if (hit.Count > 0) Remove(hit);
        }

        private void SetHover(PointF? s)
        {
            var old = HoverDot;
            HoverDot = s;
            // Invalidates squares of radius r around the old and new dot. The radius is larger
            // than the drawn dot, so its rings are fully cleared.
            float r = Math.Max(8f, Style.Width(this) * Z) + 8f;
            if (old != null) Invalidate(Rectangle.Round(new RectangleF(old.Value.X - r, old.Value.Y - r, 2 * r, 2 * r)));
            if (s != null) Invalidate(Rectangle.Round(new RectangleF(s.Value.X - r, s.Value.Y - r, 2 * r, 2 * r)));
        }

        /// <summary>
        /// Current client position of each touch pointer that is down, keyed by pointer id. Touches
        /// blocked by the palm filter are never added.
        /// </summary>
        private readonly Dictionary<uint, PointF> touches = new Dictionary<uint, PointF>();
        private bool touchActing, gesture;
        private uint touchId;
        private PointF touchStart;
        private DateTime touchAt;
        private DateTime penLeft = DateTime.MinValue;   // the last pen contact we saw — for the palm filter
        private readonly System.Windows.Forms.Timer touchHold = new System.Windows.Forms.Timer { Interval = 120 };
        private float gDist;
        private PointF gMid;

        public uint LastPenFlags;
        public int TouchIgnored;

        // Touch that arrives while the pen is hovering (or right after it lifts) is the
        // palm resting on the screen — ignore it, because a two-finger hit would cancel
        // the stroke you're drawing and pan the picture.
        private bool PalmBlocked
        {
            // Blocked while the pen is in range and for 500 ms after it leaves.
            get { return penInRange || (DateTime.UtcNow - penLeft).TotalMilliseconds < 500; }
        }

        private void OnTouch(int msg, uint id)
        {
            Pointer.POINTER_INFO pi = new Pointer.POINTER_INFO();
            // Capture loss drops that finger. When no fingers are left, any touch stroke or
            // gesture is ended.
            if (msg == WM_POINTERCAPTURECHANGED) { touches.Remove(id); if (touches.Count == 0) EndTouch(); return; }
            if (!Pointer.GetPointerInfo(id, ref pi)) return;
            var p = (PointF)PointToClient(new Point(pi.ptPixelLocation.X, pi.ptPixelLocation.Y));
            switch (msg)
            {
                case WM_POINTERDOWN:
                    if (PalmBlocked) { TouchIgnored++; break; }
                    Focus();
                    touches[id] = p;
                    // The first finger records where and when it went down and starts the hold
                    // timer. Whether it draws is decided later, by movement or time.
                    if (touches.Count == 1)
                    {
                        touchId = id; touchStart = p; touchAt = DateTime.UtcNow;
                        touchActing = false; gesture = false;
                        touchHold.Stop(); touchHold.Start();
                    }
                    else if (touches.Count == 2)
                    {
                        touchHold.Stop();                       // a second finger cancels the stroke and starts the gesture
                        if (touchActing) { CancelStroke(); touchActing = false; }
                        gesture = true; GestureBase();
                    }
                    break;

                case WM_POINTERUPDATE:
                    if (!touches.ContainsKey(id)) break;
                    touches[id] = p;
                    // With two or more fingers the gesture pans and zooms. Once in gesture mode,
                    // single-finger movement is ignored until every finger lifts.
                    if (gesture && touches.Count >= 2) { GestureMove(); break; }
                    if (gesture || id != touchId) break;
                    if (!touchActing)
                    {
                        float dx = p.X - touchStart.X, dy = p.Y - touchStart.Y;
                        // The stroke starts after moving 6*K px (compared squared, as 36*K²) or
                        // after 120 ms, whichever comes first.
                        if (dx * dx + dy * dy >= 36 * K * K || (DateTime.UtcNow - touchAt).TotalMilliseconds >= 120) StartTouchStroke();
                    }
                    if (touchActing) Drag(MakePt(p));
                    break;

                case WM_POINTERUP:
                    if (!touches.ContainsKey(id)) break;
                    touches.Remove(id);
                    if (gesture)
                    {
                        // Lifting one finger of three or more rebases the gesture on the remaining
                        // pair, so the view does not jump.
                        if (touches.Count >= 2) GestureBase();
                        if (touches.Count == 0) EndTouch();
                        break;
                    }
                    if (id == touchId)
                    {
                        touchHold.Stop();
                        if (!touchActing) StartTouchStroke();   // a quick tap still draws
                        Up(MakePt(p));
                        touchActing = false;
                    }
                    break;
            }
        }

        private void StartTouchStroke()
        {
            if (touchActing || gesture) return;
            touchActing = true;
            // Starts at the touch-down point, then drags to the current position so movement made
            // before the stroke began is not lost.
            Down(MakePt(touchStart));
            PointF cur;
            if (touches.TryGetValue(touchId, out cur) && cur != touchStart) Drag(MakePt(cur));
        }

        private void EndTouch()
        {
            touchHold.Stop();
            // Ends an open touch stroke at its starting point, then resets all touch state.
            if (touchActing && stroke != null) Up(MakePt(touchStart));
            touchActing = false; gesture = false; touches.Clear();
        }

        private void GestureBase()
        {
            var pts = touches.Values.Take(2).ToArray();
            gMid = new PointF((pts[0].X + pts[1].X) / 2, (pts[0].Y + pts[1].Y) / 2);
            gDist = Math.Max(1, Handles.Dist(pts[0], pts[1]));
        }

        /// <summary>
        /// Pans by the change in the midpoint and zooms around it by the ratio of finger distances.
        /// For example, a distance going from 200 to 220 zooms by 1.1. Changes of 1% or less are
        /// skipped, and the base is reset on every move.
        /// </summary>
        private void GestureMove()
        {
            var pts = touches.Values.Take(2).ToArray();
            var mid = new PointF((pts[0].X + pts[1].X) / 2, (pts[0].Y + pts[1].Y) / 2);
            float dist = Math.Max(1, Handles.Dist(pts[0], pts[1]));
            PanBy(mid.X - gMid.X, mid.Y - gMid.Y);
            if (Math.Abs(dist / gDist - 1) > 0.01f) ZoomTo(Z * dist / gDist, mid);
            gMid = mid; gDist = dist;
        }

        // --- keys ---

        protected override bool IsInputKey(Keys keyData)
        {
            // Arrow keys count as input for this control instead of being used for focus
            // navigation.
            var k = keyData & Keys.KeyCode;
            if (k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down) return true;
            return base.IsInputKey(keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DropCache();
                Cache.Dispose(); hq.Dispose(); touchHold.Dispose();
                // The background, shadow and checker bitmaps are created lazily, so any of them
                // may still be null here.
                foreach (Bitmap b in new[] { bgCache, shCache, checker }) if (b != null) b.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
