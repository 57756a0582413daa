/*
 * Draws two click-through overlay windows that never take focus. Each one paints with GDI+ into a
 * 32-bit premultiplied DIB section and pushes the pixels to the screen with UpdateLayeredWindow.
 * HaloWindow repaints a square around a point on every Draw: an optional yellow halo, discs for
 * held buttons, and expanding, fading rings for recent clicks. FollowWindow eases a rounded
 * outline towards its Target on every Step, and it repaints the bitmap only when the Target size
 * changes. Both windows keep their surface until the size changes and release it when the form
 * closes, so they animate only while the caller keeps calling them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ZenriDex
{
    // ------------------------------------------------------------------ halo
    // Transparent tool-surface overlay (no capture). NOACTIVATE keeps the
    // targeted app focused.
    internal sealed class HaloWindow : Form
    {
        /// <summary>
        /// The DIB memory at bits is shared. The memory DC selects it for UpdateLayeredWindow, and
        /// the Bitmap wraps the same pixels, so whatever g draws is what gets pushed to the screen.
        /// </summary>
        private IntPtr dc, bmp, oldBmp, bits; private Bitmap dib; private Graphics g;
        /// <summary>
        /// WS_EX_TRANSPARENT together with WS_EX_LAYERED lets mouse input pass through to the
        /// windows underneath. WS_EX_NOACTIVATE and ShowWithoutActivation keep the focus on the
        /// window below.
        /// </summary>
        protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOPMOST | Native.WS_EX_NOACTIVATE; return cp; } }
        protected override bool ShowWithoutActivation { get { return true; } }
        private int size;
        public HaloWindow()
        {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; TopMost = true;
            // The form starts tiny and off screen because its real position and size come only
            // from UpdateLayeredWindow in Draw.
            Size = new Size(8, 8); Location = new Point(-32000, -32000);
        }
        private void Surface(int s)
        {
            // An existing surface of the same size is reused, so the surface is rebuilt only when
            // the DPI scale changes the square's size.
            if (dc != IntPtr.Zero && s == size) return;
            Free();
            var bi = new Native.BITMAPINFOHEADER(); bi.biSize = Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER));
            // A negative height makes the DIB top-down, which matches the Bitmap built below with
            // scan0 at bits and a stride of s*4 bytes.
            bi.biWidth = s; bi.biHeight = -s; bi.biPlanes = 1; bi.biBitCount = 32;
            IntPtr sdc = PresNative.GetDC(IntPtr.Zero); dc = PresNative.CreateCompatibleDC(sdc);
            bmp = PresNative.CreateDIBSection(sdc, ref bi, 0, out bits, IntPtr.Zero, 0); PresNative.ReleaseDC(IntPtr.Zero, sdc);
            // The previous bitmap is kept so that Free can select it back before deleting bmp.
            oldBmp = PresNative.SelectObject(dc, bmp);
            dib = new Bitmap(s, s, s * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bits);
            g = Graphics.FromImage(dib); g.SmoothingMode = SmoothingMode.AntiAlias; size = s;
        }
        private void Free()
        {
            // The Graphics and the Bitmap point into the DIB memory, so they are disposed before
            // the DIB section is deleted.
            try { if (g != null) g.Dispose(); if (dib != null) dib.Dispose(); } catch (Exception) { }
            g = null; dib = null;
            if (dc != IntPtr.Zero) { PresNative.SelectObject(dc, oldBmp); PresNative.DeleteObject(bmp); PresNative.DeleteDC(dc); }
            dc = IntPtr.Zero; bmp = IntPtr.Zero; size = 0;
        }
        protected override void OnFormClosed(FormClosedEventArgs e) { Free(); base.OnFormClosed(e); }

        /// <summary>
        /// T is an Environment.TickCount stamp, X and Y are in the same coordinates as Draw's
        /// point, and Button selects a colour through ButtonColour.
        /// </summary>
        public sealed class Ring { public int T; public float X, Y; public int Button; }

        public void Draw(Point at, bool halo, List<Ring> rings, bool[] held)
        {
            if (!Visible) Show();
            float dpi = 1f;
            // If the DPI call throws, the scale stays at 1. The scale is also never below 1, so at
            // 144 DPI the scale is 1.5 and the square is 285 pixels.
            try { dpi = Math.Max(1f, PresNative.GetDpiForWindow(Handle) / 96f); } catch (Exception) { }
            int sz = (int)(190f * dpi);
            Surface(sz);
            // SourceCopy makes the clear overwrite last frame's pixels with full transparency
            // instead of blending over them.
            g.CompositingMode = CompositingMode.SourceCopy; g.Clear(Color.Transparent);
            g.CompositingMode = CompositingMode.SourceOver;
            float c = sz / 2f;
            int t = Environment.TickCount;
            if (halo) { float r = 34f * dpi; using (var f = new SolidBrush(Color.FromArgb(58, 255, 214, 0))) g.FillEllipse(f, c - r, c - r, 2 * r, 2 * r); using (var pen = new Pen(Color.FromArgb(190, 255, 205, 0), 3f * dpi)) g.DrawEllipse(pen, c - r, c - r, 2 * r, 2 * r); }
            // All held-button discs share the centre, so a later index paints over an earlier one.
            for (int b = 0; b < held.Length; b++) if (held[b]) using (var f = new SolidBrush(Color.FromArgb(150, ButtonColour(b)))) g.FillEllipse(f, c - 15f * dpi, c - 15f * dpi, 30f * dpi, 30f * dpi);
            foreach (var ring in rings)
            {
                // Each ring lives for 520 ms. Rings that are older, or stamped in the future, are
                // skipped but stay in the list, which the caller owns.
                float age = t - ring.T; if (age < 0 || age > 520) continue;
                float p = age / 520f;
                // This is an ease-out curve. At p = 0.5, eased is 0.75, so the radius is 62.5*dpi,
                // the alpha is 0.475 and the pen is 3.5*dpi wide.
                float eased = 1f - (1f - p) * (1f - p);
                float rr = (16f + 62f * eased) * dpi;
                float alpha = (1f - p) * .95f;
                // The ring is offset from the current centre, so it stays where the click happened
                // while the window follows the point. Any part that falls outside the square is
                // clipped.
                float cx = ring.X - at.X, cy = ring.Y - at.Y;
                using (var pen = new Pen(Color.FromArgb((int)(255 * alpha), ButtonColour(ring.Button)), (5f - 3f * p) * dpi))
                    g.DrawEllipse(pen, c + cx - rr, c + cy - rr, 2 * rr, 2 * rr);
            }
            g.Flush();
            // Centres the square on the point.
            var pos = new Native.POINT { X = at.X - sz / 2, Y = at.Y - sz / 2 };
            var size2 = new Native.SIZE { CX = sz, CY = sz };
            var zero = new Native.POINT();
            // AlphaFormat 1 (AC_SRC_ALPHA) uses per-pixel premultiplied alpha, matching
            // Format32bppPArgb, and the final argument 2 is ULW_ALPHA.
            var blend = new Native.BLENDFUNCTION { BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
            IntPtr sdc = PresNative.GetDC(IntPtr.Zero);
            PresNative.UpdateLayeredWindow(Handle, sdc, ref pos, ref size2, dc, ref zero, 0, ref blend, 2);
            PresNative.ReleaseDC(IntPtr.Zero, sdc);
        }

        /// <summary>
        /// Index 2 is green and 1 is orange. Any other value, including 0 and negatives, is blue.
        /// </summary>
        public static Color ButtonColour(int b)
        {
            switch (b)
            {
                case 2: return Color.FromArgb(70, 200, 110);     // right — green
                case 1: return Color.FromArgb(255, 150, 30);      // middle — orange
                default: return Color.FromArgb(60, 140, 255);     // left — blue
            }
        }
    }

    // ------------------------------------------------------------------ follow
    // Transparent outline that traces the captured zone on top of the desktop.
    internal sealed class FollowWindow : Form
    {
        protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOPMOST | Native.WS_EX_NOACTIVATE; return cp; } }
        protected override bool ShowWithoutActivation { get { return true; } }
        /// <summary>
        /// Target is read only by Step. An empty rectangle hides the window, and any other value is
        /// drawn at its position and size.
        /// </summary>
        public Rectangle Target = Rectangle.Empty;
        // the rectangle actually shown: catches up towards Target each frame
        private float cx, cy; private bool placed;

        private IntPtr dc, bmp, oldBmp, bits; private Bitmap dib; private Graphics g;
        private int sw, sh;
        /// <summary>
        /// Holds only the size, so a move alone never triggers a repaint.
        /// </summary>
        private string drawn = "";            // last drawn size, "WxH"

        public FollowWindow()
        {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; TopMost = true;
            Size = new Size(8, 8); Location = new Point(-32000, -32000);
        }

        private void Surface(int w, int h)
        {
            if (dc != IntPtr.Zero && w == sw && h == sh) return;
            Free();
            var bi = new Native.BITMAPINFOHEADER(); bi.biSize = Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER));
            bi.biWidth = w; bi.biHeight = -h; bi.biPlanes = 1; bi.biBitCount = 32;
            IntPtr sdc = PresNative.GetDC(IntPtr.Zero); dc = PresNative.CreateCompatibleDC(sdc);
            bmp = PresNative.CreateDIBSection(sdc, ref bi, 0, out bits, IntPtr.Zero, 0); PresNative.ReleaseDC(IntPtr.Zero, sdc);
            oldBmp = PresNative.SelectObject(dc, bmp);
            dib = new Bitmap(w, h, w * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bits);
            g = Graphics.FromImage(dib); g.SmoothingMode = SmoothingMode.AntiAlias;
            sw = w; sh = h;
        }
        private void Free()
        {
            try { if (g != null) g.Dispose(); if (dib != null) dib.Dispose(); } catch (Exception) { }
            g = null; dib = null;
            if (dc != IntPtr.Zero) { PresNative.SelectObject(dc, oldBmp); PresNative.DeleteObject(bmp); PresNative.DeleteDC(dc); }
            dc = IntPtr.Zero; bmp = IntPtr.Zero; sw = 0; sh = 0;
        }
        protected override void OnFormClosed(FormClosedEventArgs e) { Free(); base.OnFormClosed(e); }

        /// <summary>Advances one frame: moves the outline part of the way
        /// towards Target, redraws it only when its size changed, and commits
        /// it. Hides the window while Target is empty.</summary>
        public void Step()
        {
            // Clearing placed makes the next non-empty Target appear in place instead of gliding
            // from the old spot. Clearing drawn forces a repaint.
            if (Target.IsEmpty) { if (Visible) Hide(); placed = false; drawn = ""; return; }
            // The outline is at least 8 by 8 pixels, which leaves room for the inset and the arcs.
            int w = Math.Max(8, Target.Width), h = Math.Max(8, Target.Height);
            if (!placed) { cx = Target.X; cy = Target.Y; placed = true; }
            else
            {
                float dx = Target.X - cx, dy = Target.Y - cy;
                // Each Step covers 40% of the remaining gap, so a gap of 100 shrinks to 60, then
                // 36, then 21.6, and so on. Once both axes are under one pixel, the position snaps
                // to Target.
                if (Math.Abs(dx) < 1f && Math.Abs(dy) < 1f) { cx = Target.X; cy = Target.Y; }
                else { cx += dx * 0.4f; cy += dy * 0.4f; }
            }
            string key = w + "x" + h;
            if (key != drawn)
            {
                Surface(w, h);
                g.CompositingMode = CompositingMode.SourceCopy; g.Clear(Color.Transparent);
                g.CompositingMode = CompositingMode.SourceOver;
                // The corner radius is at most 10 and at most a third of the height, so h = 12
                // gives r = 4.
                float r = Math.Min(10, h / 3f);
                using (var path = new GraphicsPath())
                {
                    // The 2-pixel inset keeps the 3-pixel pen inside the bitmap edges.
                    RectangleF b = new RectangleF(2, 2, w - 4, h - 4);
                    path.AddArc(b.X, b.Y, 2 * r, 2 * r, 180, 90);
                    path.AddArc(b.Right - 2 * r, b.Y, 2 * r, 2 * r, 270, 90);
                    path.AddArc(b.Right - 2 * r, b.Bottom - 2 * r, 2 * r, 2 * r, 0, 90);
                    path.AddArc(b.X, b.Bottom - 2 * r, 2 * r, 2 * r, 90, 90);
                    path.CloseFigure();
                    using (var f = new SolidBrush(Color.FromArgb(70, 255, 214, 0))) g.FillPath(f, path);
                    using (var pen = new Pen(Color.FromArgb(230, 255, 180, 0), 3f)) g.DrawPath(pen, path);
                }
                g.Flush();
                drawn = key;
            }
            // Only the position is animated. The size jumps straight to Target's size because w
            // and h come directly from Target.
            var pos = new Native.POINT { X = (int)Math.Round(cx), Y = (int)Math.Round(cy) };
            var sz = new Native.SIZE { CX = w, CY = h };
            var zero = new Native.POINT();
            var b2 = new Native.BLENDFUNCTION { BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
            if (!Visible) Show();
            IntPtr sdc = PresNative.GetDC(IntPtr.Zero);
            PresNative.UpdateLayeredWindow(Handle, sdc, ref pos, ref sz, dc, ref zero, 0, ref b2, 2);
            PresNative.ReleaseDC(IntPtr.Zero, sdc);
            // keep it topmost
            Native.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE | 0x200);
        }
    }

}
