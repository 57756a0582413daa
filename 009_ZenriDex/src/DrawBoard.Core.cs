using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenriDex
{
    // The board's core: what it holds, how it is shown, and the hand on it (mouse, pen, keys, the
    // toolbar). Points are in the board's own pixels, (0,0) at the monitor's top-left corner.
    //
    // The window is layered: Present composes a frame (the page's background, the layer of finished
    // strokes, what is being drawn, the toolbar) and hands it to UpdateLayeredWindow. On a live page
    // the background is alpha 1, so the desktop shows through and the pointer is still caught.
    sealed partial class DrawBoard : Form
    {
        public const int MaxPages = 24;
        static readonly Color[] Palette = {
            Color.FromArgb(255, 40, 40), Color.FromArgb(255, 140, 20), Color.FromArgb(255, 214, 0), Color.FromArgb(40, 190, 90),
            Color.FromArgb(40, 130, 255), Color.FromArgb(150, 90, 255), Color.White, Color.Black };
        static readonly string[] PaletteNames = { "red", "orange", "yellow", "green", "blue", "purple", "white", "black" };
        static readonly string[] ToolIds = { "pen", "mark", "line", "arrow", "box", "oval", "text", "step", "move", "erase", "wipe", "laser" };

        // --- what the board is on, and how it draws
        readonly Rectangle mon;
        readonly bool zoomMode;
        readonly double zoom;
        readonly float scale;
        string tool = "pen";
        Color col;
        float width;
        bool fillOn, dashOn;

        // --- the page being drawn on (LoadPage points these at the page's own lists)
        readonly List<Page> pages = new List<Page>();
        int pageIx;
        List<Stroke> strokes;
        List<object> redoOps;
        List<EraseOp> eraseLog;
        List<MoveOp> moveLog;
        int opSeq;
        string bg = "none", pattern = "";
        bool locked, zoomPage;
        RectangleF lockedView;
        Bitmap pageShot, zoomShot;

        // --- the hand: the stroke being drawn, the eraser, moves, selection, text, the laser
        Stroke cur;
        bool down, snapped;
        int lastMoveT;
        PointF ptr, last;
        bool erasing;
        EraseOp curErase;
        bool moveDrag;
        Stroke moving;
        float moveDx, moveDy;
        readonly List<Stroke> sel = new List<Stroke>();
        bool marquee, groupDrag;
        Point marqFrom, marqTo;
        float groupDx, groupDy;
        MoveOp scaleOp;
        int scaleT;
        bool typing, caretOn;
        Stroke typed;
        int caretAt;
        readonly List<Stroke> lasers = new List<Stroke>();   // Seq holds the tick of a trail's last point
        float pressure;
        int penAt;

        // --- the toolbar and the overview
        Rectangle bar;
        readonly List<DrawBtn> btns = new List<DrawBtn>();
        readonly List<Rectangle> dividers = new List<Rectangle>();
        Point? barPos;
        bool folded, barDrag;
        Point barDragFrom, barDragStart;
        DrawBtn pressed;
        bool overview;
        readonly List<Rectangle> ovTiles = new List<Rectangle>();
        Rectangle ovPlus;
        int ovHover = -1, ovDown = -1, ovConfirm = -1;
        bool ovDrag;
        Point ovDownAt, ovPt;

        // --- shown frames
        Bitmap layer, frame;
        int layerGen, shownGen;
        readonly Timer tick = new Timer();

        // --- what the host sets and reads
        public string AgentName = "";
        public int AgentOpSeq;
        public string AutoSaveDir = "";
        public string ResumeDir = "";
        public bool WantResume, SnapOn;
        public volatile bool Ended, Saving;
        public bool Resumed;
        public string LastSnap = "";
        public volatile string Pending = "";
        public volatile bool PendingEdit;
        public string DumpError = "";

        public DrawBoard(Rectangle area, bool zoomMode, double zoom, Color pen, float width, string bg)
        {
            mon = area;
            this.zoomMode = zoomMode;
            // A zoom or width that did not parse comes as 0.
            this.zoom = Math.Max(1.0, Math.Min(16.0, zoom));
            this.width = Math.Max(1f, Math.Min(30f, width));
            col = pen;
            scale = Math.Max(1f, mon.Height / 1080f);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = mon;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            DoubleBuffered = true;
            Text = "ZenriDex board";
            pages.Add(new Page { Bg = bg == "white" || bg == "black" ? bg : "none", ZoomPage = zoomMode });
            LoadPage(0);
            tick.Interval = 30;
            tick.Tick += delegate { Tick(); };
        }

        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TOPMOST; return cp; }
        }

        // --- the host's side -----------------------------------------------------------------------

        public bool ZoomMode { get { return zoomMode; } }
        public double ZoomFactor { get { return zoom; } }
        public Rectangle Monitor { get { return mon; } }
        public int StrokeCount { get { return strokes.Count; } }
        public string ToolName { get { return tool; } }
        public bool FillOn { get { return fillOn; } }
        public bool DashOn { get { return dashOn; } }
        public string ColorHex { get { return col.R.ToString("X2") + col.G.ToString("X2") + col.B.ToString("X2"); } }
        public float PenWidth { get { return width; } }
        public int PageIndex { get { return pageIx; } }
        public int PageCount { get { return pages.Count; } }
        public int LaserCount { get { return lasers.Count; } }
        public bool ViewLocked { get { return locked; } }
        public string PatternName { get { return pattern; } }
        public string BgName { get { return bg; } }
        public bool OverviewOn { get { return overview; } }
        public int OpSeq { get { return opSeq; } }
        // The pages in their order, each by its stroke count: "3,0,1".
        public string PageOrder { get { return string.Join(",", pages.ConvertAll(p => p.Strokes.Count.ToString(CultureInfo.InvariantCulture)).ToArray()); } }
        public string OverviewTiles { get { return string.Join(";", ovTiles.ConvertAll(r => r.X + "," + r.Y + "," + r.Width + "," + r.Height).ToArray()); } }
        public string OverviewX { get { return string.Join(";", ovTiles.ConvertAll(r => { Rectangle x = OvX(r); return x.X + "," + x.Y + "," + x.Width + "," + x.Height; }).ToArray()); } }

        // Shows the board; a zoom board first takes the picture it magnifies.
        public void Begin()
        {
            if (zoomMode)
            {
                zoomShot = new Bitmap(mon.Width, mon.Height, PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(zoomShot)) Grab(g, mon);
            }
            if (WantResume) Resumed = TryResume();
            LayoutToolbar();
            Show();
            Activate();
            tick.Start();
            Present();
            HLog.Line("draw: the board is up (" + (zoomMode ? "zoom" : "live") + ", " + mon.Width + "x" + mon.Height + ")");
        }

        // Ends the board: the drawing is kept for resuming and, with a save folder, written out as
        // pictures (Saving meanwhile), then the window goes and its thread's loop ends.
        public void End()
        {
            if (Ended) return;
            if (typing) FinishText();
            if (overview) CloseOverview();
            tick.Stop();
            bool save = AutoSaveDir != "" && pages.Exists(p => p.Strokes.Count > 0);
            Saving = save;
            Ended = true;
            try
            {
                SaveResume();
                if (save) SaveAllAndTell("end", AutoSaveDir);
            }
            finally { Saving = false; }
            Hide();
            Close();
            Application.ExitThread();
        }

        public void SaveAllAndTellPublic(string folder) { SaveAllAndTell("pipe", folder); }

        // Every page as a picture, page-01.png on, into the folder asked for, else the save folder,
        // else a new one under My Pictures; the host hears where (DrawHost.Saved).
        void SaveAllAndTell(string how, string folder)
        {
            if (typing) FinishText();
            string dir = !string.IsNullOrEmpty(folder) ? folder : AutoSaveDir != "" ? AutoSaveDir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ZenriDex", DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture));
            try
            {
                FreezeIfLive();
                SavePageState();
                Directory.CreateDirectory(dir);
                for (int i = 0; i < pages.Count; i++)
                    using (Bitmap b = RenderPage(i, true))
                        b.Save(Path.Combine(dir, "page-" + (i + 1).ToString("00", CultureInfo.InvariantCulture) + ".png"), ImageFormat.Png);
                DrawHost.Saved = dir;
                HLog.Line("draw: " + pages.Count + " pages saved to " + dir + " (" + how + ")");
            }
            catch (Exception e) { HLog.Line("draw: the pages could not be saved to " + dir + ": " + e.GetType().Name + ": " + e.Message); }
        }

        public void Undo()
        {
            if (typing) FinishText();
            // The newest of the last stroke, the last rub and the last move is taken back.
            Stroke ls = strokes.Count > 0 ? strokes[strokes.Count - 1] : null;
            int sS = ls != null ? ls.Seq : 0;
            int sE = eraseLog.Count > 0 ? eraseLog[eraseLog.Count - 1].Seq : 0;
            int sM = moveLog.Count > 0 ? moveLog[moveLog.Count - 1].Seq : 0;
            if (ls == null && sE == 0 && sM == 0) return;
            if (ls != null && sS >= sE && sS >= sM)
            {
                strokes.RemoveAt(strokes.Count - 1);
                sel.Remove(ls);
                redoOps.Add(ls);
            }
            else if (sE >= sM)
            {
                EraseOp er = eraseLog[eraseLog.Count - 1];
                eraseLog.RemoveAt(eraseLog.Count - 1);
                // Back in sequence order, so each stands where it stood.
                foreach (Stroke s in er.Items)
                {
                    int at = strokes.FindIndex(x => x.Seq > s.Seq);
                    if (at < 0) strokes.Add(s); else strokes.Insert(at, s);
                }
                redoOps.Add(er);
            }
            else
            {
                MoveOp m = moveLog[moveLog.Count - 1];
                moveLog.RemoveAt(moveLog.Count - 1);
                if (m.Group != null)
                    for (int i = 0; i < m.Group.Count; i++)
                    {
                        if (m.GA != null) { m.Group[i].Pts = new List<PointF>(m.GA[i]); m.Group[i].Width = m.WAs[i]; }
                        else Shift(m.Group[i], -m.Dx, -m.Dy);
                    }
                else if (m.PtsA != null) { m.S.Pts = new List<PointF>(m.PtsA); m.S.Width = m.WA; }
                else Shift(m.S, -m.Dx, -m.Dy);
                redoOps.Add(m);
            }
            scaleOp = null;
            RebuildLayer(); Present();
        }

        public void SetTool(string t, string colour)
        {
            if (typing) FinishText();
            if (Array.IndexOf(ToolIds, t) >= 0) tool = t;
            if (colour.Length == 6) { try { col = ColorTranslator.FromHtml("#" + colour); } catch (Exception) { } }
            Present();
        }

        public void PresetTool(string t) { if (Array.IndexOf(ToolIds, t) >= 0) tool = t; }

        // white, black or none; grid, lines or plain paper.
        public void SetBackground(string b)
        {
            if (b == "grid" || b == "lines" || b == "plain") { Act("paper:" + b); return; }
            SetBg(b);
            Present();
        }

        void SetBg(string b)
        {
            bg = b == "white" || b == "black" ? b : "none";
            if (bg == "none") pattern = "";
            RebuildLayer();
        }

        // The pen's style for what comes next: fill, nofill, dash, solid, comma separated.
        public void SetStyle(string spec)
        {
            foreach (string w in spec.Split(','))
            {
                if (w == "fill") fillOn = true; else if (w == "nofill") fillOn = false;
                else if (w == "dash") dashOn = true; else if (w == "solid") dashOn = false;
            }
            Present();
        }

        public void SetAgent(string name, bool mark)
        {
            if (name != null) AgentName = name;
            // The mark is the sequence number reached: what comes after it is the user's own.
            if (mark) AgentOpSeq = opSeq;
            Present();
        }

        // Strokes as "[tool:]x,y;x,y;…", several joined by '|', in the current colour and width.
        public void AddStrokes(string spec)
        {
            if (typing) FinishText();
            foreach (string one in spec.Split('|'))
            {
                string t = tool, pts = one;
                int c = one.IndexOf(':');
                if (c > 0) { t = one.Substring(0, c); pts = one.Substring(c + 1); }
                Stroke s = NewStroke(t);
                s.Pts.AddRange(Points(pts));
                if (s.Pts.Count == 0) continue;
                if (s.Tool == "step") s.Text = NextStep();
                AddStroke(s);
            }
            redoOps.Clear();
            RebuildLayer(); Present();
        }

        // A laser trail along "x,y;x,y;…" (several joined by '|'), fading as a drawn one does.
        public void AddLaserSpec(string spec)
        {
            foreach (string one in spec.Split('|'))
            {
                Stroke s = NewStroke("laser");
                s.Pts.AddRange(Points(one));
                s.Seq = Environment.TickCount;
                if (s.Pts.Count > 0) lasers.Add(s);
            }
            Present();
        }

        // The eraser rubbed along "x,y;x,y;…", as one rub.
        public void TestErase(string spec)
        {
            curErase = new EraseOp();
            foreach (PointF p in Points(spec)) EraseAt(p);
            EndErase();
            RebuildLayer(); Present();
        }

        // "x,y,dx,dy": the stroke under x,y carried by dx,dy, as a drag would.
        public void TestMove(string spec)
        {
            string[] f = spec.Split(',');
            if (f.Length < 4) return;
            float[] v = new float[4];
            for (int i = 0; i < 4; i++) v[i] = float.Parse(f[i], CultureInfo.InvariantCulture);
            Stroke s = HitStroke(new PointF(v[0], v[1]));
            if (s == null) return;
            Shift(s, v[2], v[3]);
            moveLog.Add(new MoveOp { Seq = ++opSeq, S = s, Dx = v[2], Dy = v[3] });
            redoOps.Clear();
            RebuildLayer(); Present();
        }

        // What the board shows, as a PNG: with the toolbar or without, at most maxw wide; mask, when
        // given, is a second PNG of the strokes alone on transparent.
        public bool Dump(string path, bool withBar, string mask, int maxw)
        {
            DumpError = "";
            if (path == "") { DumpError = "no path"; return false; }
            try
            {
                using (Bitmap b = new Bitmap(mon.Width, mon.Height, PixelFormat.Format32bppPArgb))
                {
                    using (Graphics g = Graphics.FromImage(b)) Compose(g, withBar);
                    if (mask != "") layer.Save(mask, ImageFormat.Png);
                    if (maxw > 0 && b.Width > maxw)
                        using (Bitmap s = new Bitmap(b, maxw, Math.Max(1, b.Height * maxw / b.Width))) s.Save(path, ImageFormat.Png);
                    else b.Save(path, ImageFormat.Png);
                }
                return true;
            }
            catch (Exception e) { DumpError = e.GetType().Name + ": " + e.Message; return false; }
        }

        // --- strokes ---------------------------------------------------------------------------

        Stroke NewStroke(string t)
        {
            return new Stroke { Tool = t, Col = col, Width = width, Fill = fillOn, Dash = dashOn };
        }

        void AddStroke(Stroke s)
        {
            s.Seq = ++opSeq;
            strokes.Add(s);
        }

        static void Shift(Stroke s, float dx, float dy)
        {
            for (int i = 0; i < s.Pts.Count; i++) s.Pts[i] = new PointF(s.Pts[i].X + dx, s.Pts[i].Y + dy);
        }

        // A number disc grows with the width: 4 gives 22 px.
        static float StepRadius(float w) { return Math.Max(14f, w * 3f + 10f); }

        string NextStep()
        {
            int n = 0;
            foreach (Stroke s in strokes) if (s.Tool == "step") n++;
            return (n + 1).ToString(CultureInfo.InvariantCulture);
        }

        static List<PointF> Points(string spec)
        {
            var o = new List<PointF>();
            foreach (string pr in spec.Split(';'))
            {
                string[] f = pr.Split(',');
                if (f.Length == 2) o.Add(new PointF(float.Parse(f[0], CultureInfo.InvariantCulture), float.Parse(f[1], CultureInfo.InvariantCulture)));
            }
            return o;
        }

        // The topmost stroke under p: near a drawn line, or inside a shape's box. The eraser's
        // own strokes are not anything to take hold of.
        Stroke HitStroke(PointF p)
        {
            for (int i = strokes.Count - 1; i >= 0; i--)
            {
                Stroke s = strokes[i];
                if (s.Tool == "wipe" || s == typed) continue;
                if (s.Tool == "pen" || s.Tool == "mark" || s.Tool == "line" || s.Tool == "arrow")
                {
                    float reach = (s.Tool == "mark" ? s.Width * 2f : s.Width / 2f) + 6 * scale;
                    if (s.Pts.Count == 1 && Dist(s.Pts[0], p) <= reach) return s;
                    for (int k = 0; k + 1 < s.Pts.Count; k++) if (SegDist(p, s.Pts[k], s.Pts[k + 1]) <= reach) return s;
                }
                else if (StrokeBox(s).Contains(p)) return s;
            }
            return null;
        }

        static float SegDist(PointF p, PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y, l = dx * dx + dy * dy;
            float t = l == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l));
            return Dist(p, new PointF(a.X + t * dx, a.Y + t * dy));
        }

        void EraseAt(PointF p)
        {
            for (Stroke s = HitStroke(p); s != null; s = HitStroke(p))
            {
                strokes.Remove(s); sel.Remove(s);
                curErase.Items.Add(s);
            }
        }

        void EndErase()
        {
            erasing = false;
            if (curErase != null && curErase.Items.Count > 0)
            {
                curErase.Seq = ++opSeq;
                eraseLog.Add(curErase);
                redoOps.Clear();
            }
            curErase = null;
        }

        void FinishText()
        {
            typing = false;
            // Nothing typed leaves nothing behind.
            if (typed != null && typed.Text.Trim() == "") strokes.Remove(typed);
            else if (typed != null) redoOps.Clear();
            typed = null;
            RebuildLayer();
        }

        // --- the view --------------------------------------------------------------------------

        // The part of the zoom picture shown: the board's size over the zoom, placed so the point
        // under the pointer stays under it.
        RectangleF View()
        {
            float k = (float)(1.0 - 1.0 / zoom);
            return new RectangleF(ptr.X * k, ptr.Y * k, (float)(mon.Width / zoom), (float)(mon.Height / zoom));
        }

        // The screen behind r, copied into g at its origin.
        static void Grab(Graphics g, Rectangle r) { g.CopyFromScreen(r.Location, Point.Empty, r.Size); }

        [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

        // --- painting ----------------------------------------------------------------------------

        void PaintBackground(Graphics gg)
        {
            PaintBg(gg, bg, pattern, pageShot, ZoomActive ? (locked ? lockedView : View()) : RectangleF.Empty, true);
        }

        // A page's background: its board colour and paper, the zoomed screen, the frozen screen,
        // or (live) nothing. It replaces what is there, so a wipe clears down to it.
        void PaintBg(Graphics gg, string b, string pat, Bitmap shot, RectangleF view, bool live)
        {
            CompositingMode old = gg.CompositingMode;
            gg.CompositingMode = CompositingMode.SourceCopy;
            var all = new Rectangle(0, 0, mon.Width, mon.Height);
            if (b == "white" || b == "black")
                using (var br = new SolidBrush(b == "white" ? Color.White : Color.FromArgb(18, 18, 20))) gg.FillRectangle(br, all);
            else if (!view.IsEmpty && zoomShot != null)
            {
                InterpolationMode im = gg.InterpolationMode;
                gg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gg.DrawImage(zoomShot, all, view, GraphicsUnit.Pixel);
                gg.InterpolationMode = im;
            }
            else if (shot != null) gg.DrawImage(shot, all);
            // Alpha 1 is not seen, but it keeps the pointer on the board.
            else using (var br = new SolidBrush(Color.FromArgb(live ? 1 : 0, 0, 0, 0))) gg.FillRectangle(br, all);
            gg.CompositingMode = old;
            if (pat == "" || (b != "white" && b != "black")) return;
            // Squares or ruled lines every 40 px (at 1080 high), faint on either board.
            float step = 40 * scale;
            using (var p = new Pen(b == "white" ? Color.FromArgb(60, 60, 110, 200) : Color.FromArgb(60, 200, 210, 255), 1f))
            {
                for (float y = step; y < mon.Height; y += step) gg.DrawLine(p, 0, y, mon.Width, y);
                if (pat == "grid") for (float x = step; x < mon.Width; x += step) gg.DrawLine(p, x, 0, x, mon.Height);
            }
        }

        // The finished strokes on transparent, so a frame only lays them over its background. The
        // stroke being typed is drawn live instead, with its caret.
        void RebuildLayer()
        {
            if (layer == null) layer = new Bitmap(mon.Width, mon.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(layer))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                foreach (Stroke s in strokes)
                    if (s != typed) DrawStroke(g, s, false, Clear);
            }
            layerGen++;
        }

        static void Clear(Graphics g)
        {
            g.CompositingMode = CompositingMode.SourceCopy;
            using (var br = new SolidBrush(Color.Transparent)) g.FillRectangle(br, g.ClipBounds);
            g.CompositingMode = CompositingMode.SourceOver;
        }

        // Page i as a picture at full size, with its strokes or its background alone.
        Bitmap RenderPage(int i, bool withStrokes)
        {
            Page p = pages[i];
            Bitmap shot = i == pageIx ? pageShot : (p.Jpeg != null ? DecodeBitmap(p.Jpeg) : null);
            RectangleF view = zoomMode && p.ZoomPage ? (p.Locked ? p.LockedView : View()) : RectangleF.Empty;
            Bitmap b = new Bitmap(mon.Width, mon.Height, PixelFormat.Format32bppPArgb);
            try
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    Action<Graphics> bgp = gg => PaintBg(gg, p.Bg, p.Pattern, shot, view, false);
                    bgp(g);
                    if (!withStrokes) return b;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    foreach (Stroke s in p.Strokes) DrawStroke(g, s, false, bgp);
                }
                return b;
            }
            finally { if (shot != null && shot != pageShot) shot.Dispose(); }
        }

        void Compose(Graphics g, bool withBar)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            PaintBackground(g);
            if (overview) { PaintOverview(g); return; }
            g.DrawImageUnscaled(layer, 0, 0);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            if (typed != null) DrawStroke(g, typed, true);
            if (cur != null && cur.Tool != "laser") DrawStroke(g, cur, true);
            int now = Environment.TickCount;
            // A laser trail glows red for a second after its last point, then fades over half a second.
            foreach (Stroke l in lasers)
            {
                if (l.Pts.Count < 2) continue;
                float a = Math.Max(0f, Math.Min(1f, (1500 - (now - l.Seq)) / 500f));
                using (var glow = new Pen(Color.FromArgb((int)(90 * a), 255, 40, 40), 14 * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                using (var core = new Pen(Color.FromArgb((int)(255 * a), 255, 90, 80), 4 * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                { g.DrawLines(glow, l.Pts.ToArray()); g.DrawLines(core, l.Pts.ToArray()); }
            }
            DrawSelection(g);
            if (withBar) PaintToolbar(g);
        }

        // Shows the frame on the layered window.
        void Present()
        {
            if (!IsHandleCreated || Ended) return;
            shownGen = layerGen;
            if (frame == null) frame = new Bitmap(mon.Width, mon.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(frame)) Compose(g, true);
            IntPtr screen = IntPtr.Zero, mem = IntPtr.Zero, hb = IntPtr.Zero, old = IntPtr.Zero;
            try
            {
                screen = Native.GetDC(IntPtr.Zero);
                mem = Native.CreateCompatibleDC(screen);
                hb = frame.GetHbitmap(Color.FromArgb(0));
                old = Native.SelectObject(mem, hb);
                var at = new Native.POINT { X = mon.X, Y = mon.Y };
                var size = new Native.SIZE { CX = mon.Width, CY = mon.Height };
                var zero = new Native.POINT();
                var blend = new Native.BLENDFUNCTION { SourceConstantAlpha = 255, AlphaFormat = 1 };   // AC_SRC_ALPHA
                Native.UpdateLayeredWindow(Handle, screen, ref at, ref size, mem, ref zero, 0, ref blend, 2);   // ULW_ALPHA
            }
            catch (TypeLoadException) { Invalidate(); }   // Mono: no user32, so OnPaint shows the frame
            finally
            {
                if (mem != IntPtr.Zero) { Native.SelectObject(mem, old); Native.DeleteDC(mem); }
                if (hb != IntPtr.Zero) Native.DeleteObject(hb);
                if (screen != IntPtr.Zero) Native.ReleaseDC(IntPtr.Zero, screen);
            }
        }

        protected override void OnPaint(PaintEventArgs e) { if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0); }
        protected override void OnPaintBackground(PaintEventArgs e) { }

        void Tick()
        {
            SnapTick();
            int now = Environment.TickCount;
            bool again = layerGen != shownGen || lasers.Count > 0;
            lasers.RemoveAll(l => l != cur && now - l.Seq > 1500);   // the trail in hand stays
            if (typing && now - caretAt > 530) { caretOn = !caretOn; caretAt = now; again = true; }
            if (again) Present();
        }

        static GraphicsPath Round(Rectangle r, int rad)
        {
            var p = new GraphicsPath();
            int d = Math.Max(1, Math.Min(2 * rad, Math.Min(r.Width, r.Height)));
            p.AddArc(r.X, r.Y, d, d, 180, 90);
            p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        // A button's glyph, in white line work about 18 px (at Tb 1) across, centred on cx,cy.
        static void DrawIcon(Graphics g, string id, float cx, float cy, float tb, bool folded)
        {
            float u = 9 * tb;
            using (var p = new Pen(Color.White, 1.8f * tb) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var f = new SolidBrush(Color.White))
            using (var font = new Font("Segoe UI", 15 * tb, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                var box = new RectangleF(cx - u, cy - u * 0.7f, 2 * u, 1.4f * u);
                switch (id)
                {
                    case "grip":
                        for (int i = -1; i <= 1; i++) for (int j = -1; j <= 1; j += 2) g.FillEllipse(f, cx + j * 3 * tb - 1.5f * tb, cy + i * 6 * tb - 1.5f * tb, 3 * tb, 3 * tb);
                        break;
                    case "fold":
                        float s = folded ? -1 : 1;   // a folded bar points the way it opens
                        g.DrawLines(p, new[] { new PointF(cx + s * u * 0.4f, cy - u * 0.7f), new PointF(cx - s * u * 0.4f, cy), new PointF(cx + s * u * 0.4f, cy + u * 0.7f) });
                        break;
                    case "pen": case "edit":
                        g.DrawLine(p, cx - u * 0.8f, cy + u * 0.8f, cx + u * 0.8f, cy - u * 0.8f);
                        g.FillEllipse(f, cx - u * 0.8f - 2 * tb, cy + u * 0.8f - 2 * tb, 4 * tb, 4 * tb);
                        break;
                    case "mark":
                        using (var m = new Pen(Color.FromArgb(150, 255, 230, 60), 6 * tb)) g.DrawLine(m, cx - u, cy + u * 0.4f, cx + u, cy - u * 0.4f);
                        break;
                    case "line": g.DrawLine(p, cx - u, cy + u * 0.7f, cx + u, cy - u * 0.7f); break;
                    case "arrow":
                        g.DrawLine(p, cx - u, cy + u * 0.7f, cx + u, cy - u * 0.7f);
                        g.DrawLines(p, new[] { new PointF(cx + u * 0.1f, cy - u * 0.75f), new PointF(cx + u, cy - u * 0.7f), new PointF(cx + u * 0.55f, cy + u * 0.05f) });
                        break;
                    case "box": g.DrawRectangle(p, box.X, box.Y, box.Width, box.Height); break;
                    case "oval": g.DrawEllipse(p, box); break;
                    case "fill": g.FillRectangle(f, box); break;
                    case "dash": using (var d = new Pen(Color.White, 2 * tb) { DashStyle = DashStyle.Dash }) g.DrawLine(d, cx - u, cy, cx + u, cy); break;
                    case "text": g.DrawString("T", font, f, cx, cy, sf); break;
                    case "step": g.DrawEllipse(p, cx - u * 0.8f, cy - u * 0.8f, 1.6f * u, 1.6f * u); g.DrawString("1", font, f, cx, cy + tb, sf); break;
                    case "move":
                        g.DrawLine(p, cx - u, cy, cx + u, cy); g.DrawLine(p, cx, cy - u, cx, cy + u);
                        break;
                    case "erase":
                        g.DrawPolygon(p, new[] { new PointF(cx - u, cy + u * 0.2f), new PointF(cx - u * 0.2f, cy - u * 0.8f), new PointF(cx + u, cy + u * 0.1f), new PointF(cx + u * 0.2f, cy + u * 0.9f) });
                        break;
                    case "wipe": using (var d = new Pen(Color.White, 1.5f * tb) { DashStyle = DashStyle.Dot }) g.DrawEllipse(d, box); break;
                    case "laser":
                        using (var r = new SolidBrush(Color.FromArgb(255, 60, 60))) g.FillEllipse(r, cx - u * 0.45f, cy - u * 0.45f, u * 0.9f, u * 0.9f);
                        using (var r = new Pen(Color.FromArgb(120, 255, 60, 60), 3 * tb)) g.DrawEllipse(r, cx - u * 0.8f, cy - u * 0.8f, 1.6f * u, 1.6f * u);
                        break;
                    case "w-": g.DrawLine(p, cx - u * 0.6f, cy, cx + u * 0.6f, cy); break;
                    case "w+": case "newp":
                        g.DrawLine(p, cx - u * 0.6f, cy, cx + u * 0.6f, cy); g.DrawLine(p, cx, cy - u * 0.6f, cx, cy + u * 0.6f);
                        break;
                    case "undo": case "redo":
                        float dir = id == "undo" ? 1 : -1;
                        g.DrawArc(p, cx - u * 0.7f, cy - u * 0.6f, 1.4f * u, 1.4f * u, id == "undo" ? 200 : -20, dir * 220);
                        g.DrawLine(p, cx - dir * u * 0.7f, cy + u * 0.1f, cx - dir * u * 0.95f, cy - u * 0.35f);
                        break;
                    case "clear":
                        g.DrawLine(p, cx - u * 0.6f, cy - u * 0.6f, cx + u * 0.6f, cy + u * 0.6f); g.DrawLine(p, cx + u * 0.6f, cy - u * 0.6f, cx - u * 0.6f, cy + u * 0.6f);
                        break;
                    case "white": g.FillRectangle(f, box); break;
                    case "black": using (var k = new SolidBrush(Color.Black)) g.FillRectangle(k, box); g.DrawRectangle(p, box.X, box.Y, box.Width, box.Height); break;
                    case "paper":
                        g.DrawRectangle(p, box.X, box.Y, box.Width, box.Height);
                        g.DrawLine(p, box.X, cy, box.Right, cy); g.DrawLine(p, cx, box.Y, cx, box.Bottom);
                        break;
                    case "prev": case "next":
                        float n = id == "prev" ? 1 : -1;
                        g.DrawLines(p, new[] { new PointF(cx + n * u * 0.35f, cy - u * 0.7f), new PointF(cx - n * u * 0.35f, cy), new PointF(cx + n * u * 0.35f, cy + u * 0.7f) });
                        break;
                    case "scr":
                        g.DrawRectangle(p, box.X, box.Y - u * 0.15f, box.Width, box.Height);
                        g.DrawLine(p, cx - u * 0.4f, box.Bottom + u * 0.3f, cx + u * 0.4f, box.Bottom + u * 0.3f);
                        break;
                    case "ov":
                        for (int i = 0; i < 4; i++) g.DrawRectangle(p, cx - u * 0.85f + (i % 2) * u, cy - u * 0.7f + (i / 2) * u * 0.8f, u * 0.7f, u * 0.55f);
                        break;
                    case "saveall":
                        g.DrawLine(p, cx, cy - u * 0.8f, cx, cy + u * 0.3f);
                        g.DrawLines(p, new[] { new PointF(cx - u * 0.45f, cy - u * 0.1f), new PointF(cx, cy + u * 0.35f), new PointF(cx + u * 0.45f, cy - u * 0.1f) });
                        g.DrawLine(p, cx - u * 0.8f, cy + u * 0.8f, cx + u * 0.8f, cy + u * 0.8f);
                        break;
                    case "shot":
                        g.DrawRectangle(p, cx - u * 0.8f, cy - u * 0.4f, u * 1.2f, u * 1.1f);
                        g.DrawLines(p, new[] { new PointF(cx - u * 0.4f, cy - u * 0.8f), new PointF(cx + u * 0.8f, cy - u * 0.8f), new PointF(cx + u * 0.8f, cy + u * 0.3f) });
                        break;
                    case "close":
                        g.DrawLines(p, new[] { new PointF(cx - u * 0.7f, cy), new PointF(cx - u * 0.15f, cy + u * 0.55f), new PointF(cx + u * 0.75f, cy - u * 0.6f) });
                        break;
                }
            }
        }

        // --- the hand ------------------------------------------------------------------------------

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            ptr = e.Location;
            if (overview) { OvMouseDown(e); return; }
            foreach (DrawBtn b in btns)
                if (b.R.Contains(e.Location))
                {
                    if (b.Id == "grip") { barDrag = true; barDragFrom = e.Location; barDragStart = bar.Location; }
                    else pressed = b;
                    Capture = true;
                    Present();
                    return;
                }
            if (bar.Contains(e.Location) || e.Button != MouseButtons.Left) return;
            PointF p = e.Location;
            if (tool == "text") { StartText(p); Present(); return; }
            if (typing) FinishText();
            // The zoomed picture stops following the pointer once anything is drawn on it.
            if (ZoomActive && !locked && tool != "laser") LockView();
            down = true; snapped = false; last = p; lastMoveT = Environment.TickCount;
            Capture = true;
            switch (tool)
            {
                case "move":
                    if (sel.Count > 1 && SelBounds().Contains(p)) { groupDrag = true; groupDx = groupDy = 0; break; }
                    moving = HitStroke(p);
                    sel.Clear();
                    if (moving != null) { sel.Add(moving); moveDrag = true; moveDx = moveDy = 0; }
                    else { marquee = true; marqFrom = marqTo = e.Location; }
                    break;
                case "erase":
                    erasing = true; curErase = new EraseOp(); EraseAt(p); RebuildLayer();
                    break;
                case "step":
                    Stroke st = NewStroke("step");
                    st.Text = NextStep(); st.Pts.Add(p);
                    AddStroke(st); redoOps.Clear(); RebuildLayer();
                    down = false;
                    break;
                case "laser":
                    cur = NewStroke("laser"); cur.Pts.Add(p); cur.Seq = Environment.TickCount; lasers.Add(cur);
                    break;
                default:
                    cur = NewStroke(tool); cur.Pts.Add(p);
                    if (Shape(tool)) cur.Pts.Add(p);
                    else if (Environment.TickCount - penAt < 200) cur.Pr.Add(pressure);
                    break;
            }
            Present();
        }

        static bool Shape(string t) { return t == "line" || t == "arrow" || t == "box" || t == "oval"; }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ptr = e.Location;
            if (overview) { OvMouseMove(e); return; }
            if (barDrag) { MoveBar(e.Location); Present(); return; }
            PointF p = e.Location;
            float dx = p.X - last.X, dy = p.Y - last.Y;
            // A hand held still lets the stroke settle into a shape (SnapTick).
            if (Math.Abs(dx) + Math.Abs(dy) > 2) lastMoveT = Environment.TickCount;
            if (down)
            {
                if (groupDrag) { foreach (Stroke s in sel) Shift(s, dx, dy); groupDx += dx; groupDy += dy; RebuildLayer(); }
                else if (moveDrag) { Shift(moving, dx, dy); moveDx += dx; moveDy += dy; RebuildLayer(); }
                else if (marquee) marqTo = e.Location;
                else if (erasing) { EraseAt(p); RebuildLayer(); }
                else if (cur != null && cur.Tool == "laser") { cur.Pts.Add(p); cur.Seq = Environment.TickCount; }
                else if (cur != null && (Shape(cur.Tool) || snapped)) cur.Pts[cur.Pts.Count - 1] = p;
                else if (cur != null && Dist(cur.Pts[cur.Pts.Count - 1], p) >= 1.5f)
                {
                    cur.Pts.Add(p);
                    if (Environment.TickCount - penAt < 200) cur.Pr.Add(pressure);
                }
            }
            last = p;
            // Only the zoomed picture and what the hand is doing change the frame here.
            if (down || (ZoomActive && !locked)) Present();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (overview) { OvMouseUp(e); return; }
            Capture = false;
            if (barDrag) { barDrag = false; return; }
            if (pressed != null)
            {
                DrawBtn b = pressed;
                pressed = null;
                if (b.R.Contains(e.Location)) BarClick(b.Id); else Present();
                return;
            }
            if (!down) return;
            down = false;
            if (groupDrag) EndGroupMove();
            else if (moveDrag)
            {
                moveDrag = false;
                // A press that did not move it logs nothing.
                if (moveDx != 0 || moveDy != 0) { moveLog.Add(new MoveOp { Seq = ++opSeq, S = moving, Dx = moveDx, Dy = moveDy }); redoOps.Clear(); }
                moving = null;
            }
            else if (marquee) EndMarquee();
            else if (erasing) EndErase();
            else if (cur != null && cur.Tool == "laser") cur = null;
            else if (cur != null)
            {
                // A shape dragged to nothing is no shape.
                if (!(Shape(cur.Tool) && cur.Pts.Count == 2 && Dist(cur.Pts[0], cur.Pts[1]) < 2)) { AddStroke(cur); redoOps.Clear(); }
                cur = null;
                RebuildLayer();
            }
            Present();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // With the move tool the wheel resizes what is under the pointer; otherwise the pen.
            if (tool == "move") ScaleStrokeAt(e.Location, e.Delta > 0 ? 1.1f : 1 / 1.1f);
            else Act(e.Delta > 0 ? "widthup" : "widthdown");
        }

        // A toolbar button, on release over it.
        void BarClick(string id)
        {
            if (id.Length == 2 && id[0] == 'c') { Act("col:" + PaletteNames[id[1] - '0']); return; }
            switch (id)
            {
                case "fold": folded = !folded; LayoutToolbar(); Present(); return;
                case "w-": Act("widthdown"); return;
                case "w+": Act("widthup"); return;
                // A board colour clicked again goes back to the screen.
                case "white": case "black": if (typing) FinishText(); SetBackground(bg == id ? "none" : id); return;
                case "paper": Act(pattern == "" ? "paper:grid" : pattern == "grid" ? "paper:lines" : "paper:plain"); return;
                case "prev": Act("page:prev"); return;
                case "next": Act("page:next"); return;
                case "newp": Act("page:new"); return;
                case "scr": Act("page:screen"); return;
                case "ov": Act("overview"); return;
                case "shot": Act("copy"); return;
                case "edit": Snap(true); return;
                case "close": Act("done"); return;
                case "wv": case "pg": Present(); return;
            }
            Act(id);
        }

        void StartText(PointF p)
        {
            if (typing) FinishText();
            if (ZoomActive && !locked) LockView();
            typed = NewStroke("text");
            typed.Pts.Add(p);
            AddStroke(typed);
            typing = true; caretOn = true; caretAt = Environment.TickCount;
            RebuildLayer();
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (!typing) return;
            if (e.KeyChar == '\b') { if (typed.Text.Length > 0) typed.Text = typed.Text.Substring(0, typed.Text.Length - 1); }
            else if (e.KeyChar == '\r') typed.Text += "\n";
            else if (e.KeyChar >= ' ') typed.Text += e.KeyChar;
            else return;
            caretOn = true; caretAt = Environment.TickCount;
            e.Handled = true;
            Present();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (typing)
            {
                // Esc ends the text; everything else is typing (OnKeyPress).
                if (e.KeyCode == Keys.Escape) { FinishText(); Present(); e.Handled = true; }
                return;
            }
            string act = null;
            if (e.Control)
                switch (e.KeyCode)
                {
                    case Keys.Z: act = e.Shift ? "redo" : "undo"; break;
                    case Keys.Y: act = "redo"; break;
                    case Keys.C: act = "copy"; break;
                    case Keys.V: act = "paste"; break;
                    case Keys.A: act = "selectall"; break;
                    case Keys.S: act = "saveall"; break;
                }
            else
                switch (e.KeyCode)
                {
                    case Keys.Escape:
                        if (overview) act = "overview"; else if (sel.Count > 0) { sel.Clear(); Present(); } else act = "done";
                        break;
                    case Keys.Delete: act = "deletesel"; break;
                    case Keys.PageDown: act = "page:next"; break;
                    case Keys.PageUp: act = "page:prev"; break;
                    case Keys.Space:
                        // The zoomed picture is let go to follow the pointer again, or held.
                        if (ZoomActive) { if (locked) locked = false; else LockView(); Present(); }
                        break;
                    case Keys.C: act = "nextcolor"; break;
                    default:
                        // A tool's letter, in ToolIds' order: Pen, Mark, Line, Arrow, Box, Oval, Text,
                        // Number, moVe, Erase, Wipe, laseR.
                        int t = e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z ? "PMLABOTNVEWR".IndexOf((char)e.KeyCode) : -1;
                        if (t >= 0) act = ToolIds[t];
                        break;
                }
            if (act != null) { Act(act); e.Handled = true; }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closed from outside (Alt+F4): ended the board's own way, which keeps the drawing.
            if (!Ended) { e.Cancel = true; BeginInvoke(new MethodInvoker(End)); }
            base.OnFormClosing(e);
        }

        // A pen's pressure, from the pointer messages that come before the mouse messages it also
        // sends (WM_POINTERUPDATE, WM_POINTERDOWN).
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0245 || m.Msg == 0x0246)
            {
                var pi = new PenInfo();
                try
                {
                    if (GetPointerPenInfo((uint)(m.WParam.ToInt64() & 0xFFFF), ref pi)) { pressure = Math.Min(1f, pi.Pressure / 1024f); penAt = Environment.TickCount; }
                }
                catch (EntryPointNotFoundException) { }
            }
            base.WndProc(ref m);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PointerInfo
        {
            public uint Type, Id, Frame, Flags; public IntPtr Device, Hwnd;
            public Native.POINT Px, Himetric, PxRaw, HimetricRaw;
            public uint Time, History; public int Input; public uint Keys; public ulong Perf; public int Change;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct PenInfo { public PointerInfo Info; public uint PenFlags, PenMask, Pressure, Rotation; public int TiltX, TiltY; }
        [DllImport("user32.dll")] static extern bool GetPointerPenInfo(uint id, ref PenInfo info);

        // Copies the board as it looks (the screen under a live page) to the clipboard and a PNG
        // in the temp folder; the host hears of the file, and whether it is to be edited.
        void Snap(bool edit)
        {
            if (typing) FinishText();
            try
            {
                Bitmap shot = !ZoomActive && bg == "none" && pageShot == null ? GrabScreenHidden() : null;
                using (shot)
                using (Bitmap b = new Bitmap(mon.Width, mon.Height, PixelFormat.Format32bppPArgb))
                {
                    using (Graphics g = Graphics.FromImage(b))
                    {
                        if (shot != null) g.DrawImageUnscaled(shot, 0, 0); else PaintBackground(g);
                        g.DrawImageUnscaled(layer, 0, 0);
                    }
                    string dir = Path.Combine(Path.GetTempPath(), "ZenriDex");
                    Directory.CreateDirectory(dir);
                    string file = Path.Combine(dir, "board-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".png");
                    b.Save(file, ImageFormat.Png);
                    Clipboard.SetImage(b);
                    PendingEdit = edit; Pending = file;
                    HLog.Line("draw: the board is copied (" + file + ")");
                }
            }
            catch (Exception e) { HLog.Line("draw: the board could not be copied: " + e.GetType().Name + ": " + e.Message); }
            Present();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tick.Dispose();
                foreach (Bitmap b in new[] { layer, frame, zoomShot, pageShot }) if (b != null) b.Dispose();
                layer = frame = zoomShot = pageShot = null;
            }
            base.Dispose(disposing);
        }
    }
}
