/*
 * A borderless layered form shows a premultiplied 32-bit drawing surface above other windows,
 * without taking focus or mouse input. Surface builds a GDI DIB section in a memory DC, wraps the
 * same pixels in a GDI+ Bitmap, and returns its Graphics for drawing. Put copies that DC to the
 * screen at a point and re-asserts topmost order, and Away hides it. Put does nothing until
 * Surface has run. Free releases the GDI+ and GDI objects together, on resize and on close.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenriDex
{
    sealed class AnnoWindow : Form
    {
        IntPtr dc, bmp, oldBmp, bits;
        Bitmap dib;
        public Graphics G;
        int sw, sh;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Layered is required for UpdateLayeredWindow, and with transparent it lets clicks
                // fall through; toolwindow keeps it off the taskbar and Alt-Tab.
                cp.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOPMOST;
                return cp;
            }
        }

        // the form never steals focus from the app underneath it
        protected override bool ShowWithoutActivation { get { return true; } }

        public AnnoWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            // UpdateLayeredWindow in Put sets the real size and position, so these values hold
            // only until the first Put.
            Size = new Size(8, 8);
            Location = new Point(-32000, -32000);
        }

        // the one visible surface: a premultiplied BGRA section behind a per-pixel-alpha window
        public Graphics Surface(int w, int h)
        {
            // Repeated Surface(800, 600) calls reuse the surface; asking for 800 by 601 rebuilds
            // it and replaces G, so callers should use the returned Graphics.
            if (dc != IntPtr.Zero && w == sw && h == sh) return G;
            Free();
            Native.BITMAPINFOHEADER bi = new Native.BITMAPINFOHEADER();
            bi.biSize = Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER));
            bi.biWidth = w;
            // A negative height gives a top-down DIB, so its row order matches the Bitmap wrapped
            // over bits below.
            bi.biHeight = -h;
            bi.biPlanes = 1;
            bi.biBitCount = 32;
            IntPtr screen = PresNative.GetDC(IntPtr.Zero);
            dc = PresNative.CreateCompatibleDC(screen);
            bmp = PresNative.CreateDIBSection(screen, ref bi, 0, out bits, IntPtr.Zero, 0);
            PresNative.ReleaseDC(IntPtr.Zero, screen);
            oldBmp = PresNative.SelectObject(dc, bmp);
            // Bitmap shares the section's memory with stride w * 4, so drawing through G writes
            // the pixels Put presents; PArgb matches the premultiplied alpha that AC_SRC_ALPHA
            // expects.
            dib = new Bitmap(w, h, w * 4, PixelFormat.Format32bppPArgb, bits);
            G = Graphics.FromImage(dib);
            G.SmoothingMode = SmoothingMode.AntiAlias;
            G.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            sw = w; sh = h;
            return G;
        }

        void Free()
        {
            // The GDI+ objects go first because dib points into the section's memory, which
            // DeleteObject frees.
            try { if (G != null) G.Dispose(); if (dib != null) dib.Dispose(); } catch (Exception) { }
            G = null; dib = null;
            if (dc != IntPtr.Zero)
            {
                // The original bitmap is put back in so bmp is no longer selected into the DC when
                // it is deleted.
                PresNative.SelectObject(dc, oldBmp);
                PresNative.DeleteObject(bmp);
                PresNative.DeleteDC(dc);
            }
            dc = IntPtr.Zero; bmp = IntPtr.Zero; sw = 0; sh = 0;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Free();
            base.OnFormClosed(e);
        }

        // present the surface at screen position at: hwnd inserted topmost without ever activating
        public void Put(Point at)
        {
            if (dc == IntPtr.Zero) return;
            if (!Visible) Show();
            Native.POINT p = new Native.POINT();
            p.X = at.X; p.Y = at.Y;
            Native.SIZE sz = new Native.SIZE();
            sz.CX = sw; sz.CY = sh;
            Native.POINT src = new Native.POINT();
            Native.BLENDFUNCTION bf = new Native.BLENDFUNCTION();
            bf.BlendOp = 0;
            bf.BlendFlags = 0;
            bf.SourceConstantAlpha = 255;
            bf.AlphaFormat = 1; // AC_SRC_ALPHA
            IntPtr screen = PresNative.GetDC(IntPtr.Zero);
            PresNative.UpdateLayeredWindow(Handle, screen, ref p, ref sz, dc, ref src, 0, ref bf, 2); // ULW_ALPHA
            PresNative.ReleaseDC(IntPtr.Zero, screen);
            // The handle value -1 is HWND_TOPMOST.
            Native.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0,
                Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE | 0x200); // SWP_NOOWNERZORDER
        }

        public void Away()
        {
            if (Visible) Hide();
        }
    }
}
