using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;

namespace SlyShot.Scroll
{
  /// The window behind an area gets scrolled, a grab of the area is taken after each step and
  /// the grabs are stitched. If the control under the area can be scrolled through UI
  /// Automation, it is done that way, if not, with the wheel.
  sealed class ScrollJob
  {
    [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT p);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h, uint flags);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l,
      uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll")] static extern bool GetScrollBarInfo(IntPtr h, int idObject, ref SCROLLBARINFO info);

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }

    [StructLayout(LayoutKind.Sequential)]
    struct SCROLLBARINFO
    {
      public int Size;
      public RECT Bar;
      public int LineButton, ThumbTop, ThumbBottom, Reserved;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
      public int[] State;
    }

    const int WHEEL_DELTA = 120;

    readonly IntPtr top;                       // Top-level window.
    Rectangle area;                            // Screen coordinates.
    public volatile bool Stop;
    public bool ForceWheel;
    public Action<int, int> Progress;          // Frames and height so far.

    public ScrollJob(IntPtr hwnd, Rectangle area)
    {
      // With no window given, the one under the centre of the area is used.
      if (hwnd == IntPtr.Zero)
        hwnd = WindowFromPoint(new POINT { X = area.X + area.Width / 2, Y = area.Y + area.Height / 2 });
      top = GetAncestor(hwnd, 2);             // GA_ROOT
      if (top == IntPtr.Zero) top = hwnd;
      this.area = area;
      // The strip is narrowed here, once, so every grab after it has the same width, which SameAs
      // and the stitcher need.
      LeaveOutScrollBar();
    }

    /// If a scrollbar is on the strip, it is left out, a grab of it only shows the slider going
    /// up and down. Its width is taken from what it says about itself, and it is only cut off
    /// where it is at the far right of the strip.
    void LeaveOutScrollBar()
    {
      try
      {
        IntPtr w = WindowFromPoint(new POINT { X = area.X + area.Width / 2, Y = area.Y + area.Height / 2 });
        if (w == IntPtr.Zero) return;
        SCROLLBARINFO si = new SCROLLBARINFO { Size = Marshal.SizeOf(typeof(SCROLLBARINFO)) };
        if (!GetScrollBarInfo(w, unchecked((int)0xFFFFFFFB), ref si)) return;  // OBJID_VSCROLL
        if ((si.State[0] & 0x8000) != 0 || (si.State[0] & 0x10) != 0) return; // STATE_SYSTEM_OFFSCREEN / INVISIBLE
        Rectangle b = Rectangle.FromLTRB(si.Bar.L, si.Bar.T, si.Bar.R, si.Bar.B);
        if (b.Width < 4 || b.Width > 60) return;                              // a sizing edge is not one
        // Only a bar that starts in the right half of the strip and reaches within 8 pixels of its
        // right edge counts; the strip then ends where the bar begins.
        if (b.Left > area.Left + area.Width / 2 && b.Left < area.Right && b.Right >= area.Right - 8)
          area = Rectangle.FromLTRB(area.Left, area.Top, b.Left, area.Bottom);
      }
      catch { }
    }

    /// A grab of the window, cut to the area.
    RowFrame Capture()
    {
      // The window rectangle is in screen coordinates, so the area is moved by its corner to find
      // it in the grab.
      RECT wr; GetWindowRect(top, out wr);
      int ww = wr.R - wr.L, wh = wr.B - wr.T;
      // A window with no size, such as a minimised one, gives no grab.
      if (ww < 2 || wh < 2) return null;
      using (Bitmap b = new Bitmap(ww, wh, PixelFormat.Format32bppArgb))
      {
        using (Graphics g = Graphics.FromImage(b))
        {
          IntPtr hdc = g.GetHdc();
          try
          {
            // 2 is PW_RENDERFULLCONTENT.
            PrintWindow(top, hdc, 2);
          }
          finally { g.ReleaseHdc(hdc); }
        }
        // Any part of the area outside the window is cut off, so the crop can be smaller than the
        // area.
        Rectangle a = Rectangle.Intersect(
          new Rectangle(area.X - wr.L, area.Y - wr.T, area.Width, area.Height),
          new Rectangle(0, 0, ww, wh));
        // Too small a crop gives null; every caller takes null as an end or a failure.
        if (a.Width < 8 || a.Height < 32) return null;
        // RowFrame copies the pixels, so both bitmaps can be freed here.
        using (Bitmap crop = b.Clone(a, PixelFormat.Format32bppArgb))
          return new RowFrame(crop);
      }
    }

    /// After a change something can still paint itself in on its own: the grab is taken again
    /// until it is the same, or has not been, for a while, and taken as it is.
    RowFrame Settle()
    {
      // Waits 60 ms, then grabs every 45 ms until two grabs in a row hash the same or 700 ms have
      // passed. The last grab can be null.
      Thread.Sleep(60);
      RowFrame prev = Capture();
      Stopwatch sw = Stopwatch.StartNew();
      while (sw.ElapsedMilliseconds < 700)
      {
        Thread.Sleep(45);
        RowFrame now = Capture();
        if (now != null && now.SameAs(prev)) return now;
        prev = now;
      }
      return prev;
    }

    public ScrollResult Run()
    {
      ScrollResult res = new ScrollResult();
      Stopwatch sw = Stopwatch.StartNew();
      Stitcher st = new Stitcher();
      try
      {
        ScrollPattern sp = ForceWheel ? null : FindScrollPattern();
        if (sp != null) RunUia(sp, st, res); else RunWheel(st, res);
        if (st.W == 0) throw new Exception("nothing could be captured there");
        res.Picture = st.Picture();
        res.W = res.Picture.Width; res.H = res.Picture.Height;
        res.Joins = st.Joins; res.Failed = st.Failed;
      }
      catch (Exception e) { res.Error = e.Message; }
      // An exception becomes Error and leaves Picture unset; Ms is filled in either way.
      res.Ms = sw.ElapsedMilliseconds;
      return res;
    }

    /// The control at the area, or one of its parents up to the window, asked whether it can
    /// scroll vertically.
    ScrollPattern FindScrollPattern()
    {
      try
      {
        AutomationElement el = AutomationElement.FromPoint(
          new System.Windows.Point(area.X + area.Width / 2.0, area.Y + area.Height / 2.0));
        TreeWalker walker = TreeWalker.ControlViewWalker;
        // At most 12 steps up, and none past the element that is the top window itself.
        for (int i = 0; el != null && i < 12; i++)
        {
          object p;
          if (el.TryGetCurrentPattern(ScrollPattern.Pattern, out p))
          {
            ScrollPattern sp = (ScrollPattern)p;
            if (sp.Current.VerticallyScrollable) return sp;
          }
          if (el.Current.NativeWindowHandle == top.ToInt32()) break;
          el = walker.GetParent(el);
        }
      }
      catch { }
      // Any Automation failure gives null, and the wheel is used instead.
      return null;
    }

    void RunUia(ScrollPattern sp, Stitcher st, ScrollResult res)
    {
      res.Method = "uia";
      // start is put back when the run ends. page is the visible share in percent: with page 25 a
      // step is 60 * 25 / 75 = 20 percent of the range.
      double start = sp.Current.VerticalScrollPercent, page = sp.Current.VerticalViewSize;
      // A step is 60 percent of a page, given as a share of the scrollable range, so the
      // frames overlap.
      double step = page >= 100 ? 100
        : Math.Max(0.5, Math.Min(100, 60 * page / Math.Max(1, (100 - page))));
      try
      {
        sp.SetScrollPercent(ScrollPattern.NoScroll, 0);   // top.
        RowFrame prev = Settle();
        if (prev == null) throw new Exception("the area could not be captured");
        st.Add(prev); res.Frames++; Report(st, res);
        // The position reached is read back, not assumed.
        double at = sp.Current.VerticalScrollPercent;
        while (!Stop && !st.Full && at < 99.95 && res.Frames < 400)
        {
          double to = Math.Min(100, at + step);
          sp.SetScrollPercent(ScrollPattern.NoScroll, to);
          RowFrame now = Settle();
          // A control can stop short of the asked-for percent; the next step starts from where it
          // is.
          double act = sp.Current.VerticalScrollPercent;
          if (now == null || Math.Abs(act - at) < 0.01) break;   // nothing moved.
          // A frame that cannot be joined ends the run and is not counted.
          if (st.Add(now) < 0) { res.Why = "could not join"; break; }
          res.Frames++;
          at = act; Report(st, res);
        }
        res.Why = res.Why != "" ? res.Why : Stop ? "stopped" : st.Full ? "the height limit" : "the end of the page";
      }
      finally
      {
        // A failure to put the position back is ignored.
        try { sp.SetScrollPercent(ScrollPattern.NoScroll, start); } catch { }
      }
    }

    void RunWheel(Stitcher st, ScrollResult res)
    {
      res.Method = "wheel";
      POINT at = new POINT { X = area.X + area.Width / 2, Y = area.Y + area.Height / 2 };
      // The wheel goes to the child window under the centre, not to the top-level one.
      IntPtr target = WindowFromPoint(at);
      if (target == IntPtr.Zero) throw new Exception("there is no window under the area");
      // SB_TOP is sent with a 300 ms limit and abort-if-hung, so a window that does not answer
      // cannot hold the job up.
      IntPtr dummy;
      // The control is taken to the top first.
      SendMessageTimeout(target, 0x0115 /*WM_VSCROLL*/, new IntPtr(6) /*SB_TOP*/, IntPtr.Zero,
        0x0002 /*ABORTIFHUNG*/, 300, out dummy);
      RowFrame prev = Settle();
      if (prev == null) throw new Exception("the area could not be captured");
      st.Add(prev); res.Frames++; Report(st, res);
      // scrolled counts every click sent, so all of them can be sent back up.
      int clicks = 3, scrolled = 0, stuck = 0;
      RowFrame before = prev;
      while (!Stop && !st.Full && res.Frames < 400)
      {
        // The delta is in the high word of wParam, negative for down: 3 clicks make -360. lParam
        // packs the screen point, y high, x low. PostMessage does not wait; Settle does.
        PostMessage(target, 0x020A /*WM_MOUSEWHEEL*/,
          new IntPtr((WHEEL_DELTA * -clicks) << 16),
          new IntPtr(((at.Y << 16) | (at.X & 0xFFFF))));
        scrolled += clicks;
        RowFrame now = Settle();
        if (now == null) break;
        // A grab equal to the last joined one means nothing moved; two in a row end the run. Such
        // a grab is not added, but its clicks stay in scrolled.
        if (now.SameAs(before)) { if (++stuck >= 2) break; continue; }
        stuck = 0;
        int r = st.Add(now);
        if (r < 0) { res.Why = "could not join"; break; }
        // Once the third frame is counted, clicks are tuned from its shift r. Example: 3 clicks
        // moved 120 rows of a 600-row area, so 3 * 0.6 * 600 / 120 = 9 clicks, kept within 1 to
        // 20.
        res.Frames++;
        // After the third frame the number of clicks is set so that a step moves about 60
        // percent of the area.
        if (res.Frames == 3 && r > 0)
          clicks = Math.Max(1, Math.Min(20, (int)Math.Round(clicks * 0.6 * area.Height / Math.Max(1, r))));
        before = now; Report(st, res);
      }
      // The way back goes in messages of at most 20 clicks, delta 2400 each, at the same point.
      res.Why = res.Why != "" ? res.Why : Stop ? "stopped" : st.Full ? "the height limit" : "the end of the page";
      // Everything is taken back up before anything else is done.
      for (int i = scrolled; i > 0; i -= 20)
        PostMessage(target, 0x020A, new IntPtr((WHEEL_DELTA * Math.Min(20, i)) << 16),
          new IntPtr(((at.Y << 16) | (at.X & 0xFFFF))));
    }

    void Report(Stitcher st, ScrollResult res)
    {
      // An exception from the handler is dropped so it cannot end the run.
      if (Progress != null) try { Progress(res.Frames, st.Height); } catch { }
    }
  }

  /// One grab of the area: its pixels, a hash for each row and whether a row is one plain
  /// colour. The hash leaves out a margin at each side.
  sealed class RowFrame
  {
    public int W, H;
    public int[] Px;
    public ulong[] Hash;
    public bool[] Plain;

    public RowFrame(Bitmap b)
    {
      W = b.Width; H = b.Height;
      // Px holds the rows one after another, W pixels each, with no stride padding.
      Px = new int[W * H];
      BitmapData d = b.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      try
      {
        // Copied row by row, since Stride can be more than W * 4.
        for (int y = 0; y < H; y++)
          Marshal.Copy(d.Scan0 + y * d.Stride, Px, y * W, W);
      }
      finally { b.UnlockBits(d); }
      Hash = new ulong[H];
      Plain = new bool[H];
      // x1 and x2 bound the hashed part of a row. Example: W 800 gives x1 24 and x2 800 - 48 =
      // 752. x2 is always past x1, so each row hashes at least one pixel.
      int x1 = Math.Min(W - 1, Math.Max(4, W * 3 / 100));
      int x2 = Math.Max(x1 + 1, W - Math.Max(Math.Min(40, W / 4), W * 6 / 100));
      for (int y = 0; y < H; y++)
      {
        ulong h = 1469598103934665603UL;
        int first = Px[y * W + x1];
        // flat stays true only if every hashed pixel equals the first one; the margins are not
        // looked at.
        bool flat = true;
        for (int x = x1; x < x2; x++)
        {
          int p = Px[y * W + x];
          h = (h ^ (uint)p) * 1099511628211UL;
          if (p != first) flat = false;
        }
        Hash[y] = h;
        Plain[y] = flat;
      }
    }

    public bool SameAs(RowFrame o)
    {
      // Frames of different size never match; otherwise only row hashes are compared, never
      // pixels.
      if (o == null || o.H != H || o.W != W) return false;
      for (int y = 0; y < H; y++) if (Hash[y] != o.Hash[y]) return false;
      return true;
    }
  }
}
