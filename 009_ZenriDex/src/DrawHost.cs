/*
 * Hosts a drawing board overlay on its own STA thread and answers each request with a small JSON
 * string. Alongside it are a dimming spotlight window, a key-name formatter and a layered
 * key-caption window. Start picks a monitor and the options, starts the board thread and blocks
 * until the board is ready or has failed. The static board and th fields are the state every later
 * call reads. Stop, SaveNow and the On helper post work to the board's thread with BeginInvoke,
 * and On waits a bounded time for it. The spotlight and caption windows are top-most,
 * click-through and non-activating, and they rebuild only when their placement key or text
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace ZenriDex
{
    // The screen drawing board host.
    //
    // The board runs on ITS OWN thread with ITS OWN message pump, so a caller never waits
    // on a busy GUI thread for longer than a bounded time. Every request is answered as a
    // small JSON object.
    internal static class DrawHost
    {
        /// <summary>
        /// The live board. The board thread sets it once the board is built and clears it when its
        /// message loop ends. Readers copy it into a local before use, because it can change
        /// between two checks.
        /// </summary>
        static DrawBoard board;
        /// <summary>
        /// The board's thread, kept so that a new Start can wait briefly for the previous one to
        /// finish.
        /// </summary>
        static Thread th;

        /// <summary>
        /// Options arrive as string pairs, and a missing key falls back to a default: live mode,
        /// zoom 3.0, width 4, bg none, and the monitor under the pointer. Holding gate for the
        /// whole call, including the wait for the board, stops two Starts from both passing the
        /// already-running check.
        /// </summary>
        public static string Start(Dictionary<string, string> o)
        {
            lock (gate)
            {
                if (board != null && !board.Ended) return "{\"ok\":0,\"why\":\"already\"}";
                // An ended board whose thread is still unwinding gets up to 3 s to exit before th
                // is replaced. If the thread is still alive after that, Start goes on anyway.
                if (th != null && th.IsAlive) th.Join(3000);

                string mode = o.ContainsKey("mode") ? o["mode"] : "live";
                double zoom = 3.0;
                if (o.ContainsKey("zoom"))
                    double.TryParse(o["zoom"], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out zoom);
                float width = 4f;
                if (o.ContainsKey("width"))
                    float.TryParse(o["width"], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out width);
                Color pen = Color.FromArgb(255, 40, 40);
                // Only six-character values are tried, prefixed with '#'. A value that
                // ColorTranslator rejects throws, the exception is swallowed, and the default pen
                // stays.
                if (o.ContainsKey("color") && o["color"].Length == 6)
                { try { pen = ColorTranslator.FromHtml("#" + o["color"]); } catch { } }
                string bg = o.ContainsKey("bg") ? o["bg"] : "none";

                // mon is matched against each monitor's Num. A value of 0, or one that does not
                // parse, means the monitor under the pointer.
                int mon = 0;
                if (o.ContainsKey("mon")) int.TryParse(o["mon"], out mon);
                Rectangle area = Rectangle.Empty;
                // Mono has no user32: there the board opens on the screen under the pointer.
                try {
                Native.POINT pt; Native.GetCursorPos(out pt);
                foreach (var r in Glass.MonitorRects())
                {
                    // Edges are half-open. With monitors spanning x 0..1919 and 1920..3839, a
                    // pointer at x=1920 lands on the second monitor.
                    bool hit = mon > 0 ? (r.Num == mon)
                        : (pt.X >= r.Rc.Left && pt.X < r.Rc.Right &&
                           pt.Y >= r.Rc.Top  && pt.Y < r.Rc.Bottom);
                    // Monitor rects hold edges, but the board takes a position and a size, so
                    // width is Right-Left and height is Bottom-Top.
                    if (hit) { area = new Rectangle(r.Rc.Left, r.Rc.Top,
                        r.Rc.Right - r.Rc.Left, r.Rc.Bottom - r.Rc.Top); break; }
                }
                } catch (TypeLoadException) { area = Screen.FromPoint(Cursor.Position).Bounds; }
                // Area stays empty when neither a numbered match nor a pointer hit is found, for
                // example mon=5 on a two-monitor system.
                if (area.IsEmpty) return "{\"ok\":0,\"why\":\"no monitor\"}";

                bool zoomMode = mode == "zoom";
                // The board thread sets this once the board is up or has failed. It writes b and
                // err before Set, so reading them after WaitOne sees that thread's values.
                var ready = new ManualResetEvent(false);
                DrawBoard b = null;
                string err = "";
                th = new Thread(() =>
                {
                    try
                    {
                        // The board is built on this thread because the message loop that
                        // Application.Run starts here is the one that dispatches its window
                        // messages.
                        b = new DrawBoard(area, zoomMode, zoom, pen, width, bg);
                        if (o.ContainsKey("agent")) b.AgentName = o["agent"];
                        if (o.ContainsKey("tool")) b.PresetTool(o["tool"]);
                        if (o.ContainsKey("savedir") && o.ContainsKey("savepages") && o["savepages"] == "1")
                            b.AutoSaveDir = o["savedir"];
                        if (o.ContainsKey("snap"))
                            b.SnapOn = o["snap"] != "0";
                        if (o.ContainsKey("resumedir"))
                        {
                            b.ResumeDir = o["resumedir"];
                            b.WantResume = o.ContainsKey("resume") && o["resume"] == "1";
                        }
                        // The board is published before Begin, so any call made after ready sees
                        // it. AutoSaveDir is set only when savepages is exactly "1", and resume is
                        // read only when resumedir is given.
                        board = b;
                        b.Begin();
                        // Set before Application.Run, which blocks until the loop ends. Signalling
                        // after it would make every Start time out.
                        ready.Set();
                        Application.Run();
                    }
                    catch (Exception e)
                    {
                        // The exception type and message go back to the caller. Quotes are later
                        // turned into apostrophes so the text cannot close the JSON string early.
                        err = e.GetType().Name + ": " + e.Message;
                        // A half-built overlay must not linger.
                        try { if (b != null) { b.Ended = true; b.Dispose(); } } catch { }
                        // Signalled here as well, so Start returns the error at once instead of
                        // waiting out the 8 s.
                        ready.Set();
                    }
                    // Clear the shared reference only if it still points at this thread's board.
                    if (board == b) board = null;
                });
                // A WinForms message loop needs an STA thread. Marking the thread as background
                // keeps it from holding the process open at exit.
                th.SetApartmentState(ApartmentState.STA);
                th.IsBackground = true;
                th.Start();
                // After 8 s Start gives up, but the thread may still finish building its board
                // later, and that board then becomes the live one.
                if (!ready.WaitOne(8000)) return "{\"ok\":0,\"why\":\"timeout\"}";
                if (err != "") return "{\"ok\":0,\"why\":\"" + err.Replace("\"", "'") + "\"}";
                // resumed is whatever the board reports after Begin.
                return "{\"ok\":1,\"resumed\":" + (b.Resumed ? 1 : 0) + "}";
            }
        }

        /// <summary>
        /// Posts End to the board thread and returns without waiting, so a busy board cannot stall
        /// the caller. A BeginInvoke failure is swallowed and still answered with ok 1, and so are
        /// an absent board and an ended one.
        /// </summary>
        public static string Stop()
        {
            DrawBoard b = board; // captured: START can have replaced it by the time the closure runs
            if (b == null || b.Ended) return "{\"ok\":1}";
            try { b.BeginInvoke(new MethodInvoker(() => b.End())); } catch { }
            return "{\"ok\":1}";
        }

        /// <summary>
        /// There are three answers. An ended board that is still saving reports draw 1 with saving
        /// 1 and leaves the save notice queued. No board, or an ended one, reports draw 0 plus any
        /// save notice. A live board reports its full state, read from this thread without
        /// marshalling.
        /// </summary>
        public static string State()
        {
            DrawBoard b = board;
            if (b != null && b.Ended && b.Saving)
                return "{\"ok\":1,\"draw\":1,\"saving\":1}";
            if (b == null || b.Ended)
                return "{\"ok\":1,\"draw\":0" + TakeSaved() + "}";
            // A pending request is reported once, then cleared.
            string pend = b.Pending;
            bool edit = b.PendingEdit;
            // Pending and PendingEdit are cleared together, and only when something was pending,
            // so the next poll returns an empty pending and edit 0.
            if (pend != "") { b.Pending = ""; b.PendingEdit = false; }
            // Pages are reported 1-based, so PageIndex 0 becomes page 1. The agent text has
            // backslashes and quotes rewritten and pending has backslashes rewritten. Every other
            // value goes in exactly as the board returns it.
            return "{\"ok\":1,\"draw\":1,\"mode\":\"" + (b.ZoomMode ? "zoom" : "live") +
                "\",\"strokes\":" + b.StrokeCount +
                ",\"tool\":\"" + b.ToolName + "\",\"fill\":" + (b.FillOn ? 1 : 0) +
                ",\"page\":" + (b.PageIndex + 1) + ",\"pages\":" + b.PageCount +
                ",\"dash\":" + (b.DashOn ? 1 : 0) +
                ",\"color\":\"" + b.ColorHex + "\",\"width\":" + b.PenWidth.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ",\"bar\":\"" + b.BarRect + "\",\"grip\":\"" + b.GripRect +
                "\",\"done\":\"" + b.ButtonRect("close") + "\",\"copy\":\"" + b.ButtonRect("shot") +
                "\",\"editbtn\":\"" + b.ButtonRect("edit") +
                "\",\"folded\":" + (b.Folded ? 1 : 0) + ",\"laser\":" + b.LaserCount +
                ",\"locked\":" + (b.ViewLocked ? 1 : 0) + ",\"paper\":\"" + b.PatternName + "\"" +
                ",\"sel\":" + b.SelCount + ",\"snap\":\"" + b.LastSnap + "\"" +
                ",\"overview\":" + (b.OverviewOn ? 1 : 0) +
                ",\"order\":\"" + b.PageOrder + "\"" +
                ",\"tiles\":\"" + b.OverviewTiles + "\"" +
                ",\"ovx\":\"" + b.OverviewX + "\"" +
                ",\"bg\":\"" + b.BgName + "\"" +
                ",\"zoom\":" + b.ZoomFactor.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) +
                ",\"agent\":\"" + b.AgentName.Replace("\\", "/").Replace("\"", "'") + "\"" +
                ",\"ops\":" + b.OpSeq + ",\"agentops\":" + b.AgentOpSeq +
                // The monitor as a physical rectangle.
                ",\"mon\":\"" + b.Monitor.Left + "," + b.Monitor.Top + "," +
                              b.Monitor.Right + "," + b.Monitor.Bottom + "\"" +
                ",\"pending\":\"" + pend.Replace("\\", "/") + "\"" +
                ",\"edit\":" + (edit ? 1 : 0) + TakeSaved() + "}";
        }

        // The last save notice, reported once and then cleared.
        static readonly object gate = new object();   // serialises START
        /// <summary>
        /// Swaps the notice for an empty string and returns it as a ready saved fragment, or
        /// nothing when there is no notice. Saved is volatile, so a write made on another thread is
        /// seen here.
        /// </summary>
        static string TakeSaved()
        {
            string s = Saved;
            Saved = "";
            return s == "" ? "" : ",\"saved\":\"" + s.Replace("\\", "/").Replace("\"", "'") + "\"";
        }
        public static volatile string Saved = "";

        /// <summary>
        /// The command goes through On, so the caller may wait up to 2.5 s. The answer is ok 1 even
        /// when no board exists.
        /// </summary>
        public static string Page(string cmd)
        {
            On(b => b.PageCommand(cmd));
            return "{\"ok\":1}";
        }

        /// <summary>
        /// Like Stop, this posts the save and returns at once. Unlike Stop, a missing or ended
        /// board gets ok 0.
        /// </summary>
        public static string SaveNow(string folder)
        {
            DrawBoard b = board;
            if (b == null || b.Ended) return "{\"ok\":0}";
            try { b.BeginInvoke(new MethodInvoker(() => b.SaveAllAndTellPublic(folder))); } catch { }
            return "{\"ok\":1}";
        }

        /// <summary>
        /// Runs a on the board's thread and does nothing when the board is missing or ended. After
        /// a timeout the posted work is still queued and may run later. EndInvoke rethrows any
        /// exception from a, and the catch logs it.
        /// </summary>
        static void On(Action<DrawBoard> a)
        {
            DrawBoard b = board;
            if (b == null || b.Ended) return;
            try
            {
                IAsyncResult ar = b.BeginInvoke(new MethodInvoker(() => a(b)));
                // BOUNDED: a busy or dying board thread must not freeze the caller's request.
                if (!ar.AsyncWaitHandle.WaitOne(2500)) HLog.Line("draw: the board did not answer within 2.5 s (its window thread is busy or gone)");
                else b.EndInvoke(ar);
            }
            catch (Exception e) { HLog.Line("draw: a request to the board failed: " + e.GetType().Name + ": " + e.Message); }
        }

        // Agent name and mark on the board.
        public static string Agent(Dictionary<string, string> o)
        {
            // An absent name passes null to SetAgent. The mark is on only when the value is
            // exactly "1".
            string nm = o.ContainsKey("name") ? o["name"] : null;
            bool mk = o.ContainsKey("mark") && o["mark"] == "1";
            On(b => b.SetAgent(nm, mk));
            return "{\"ok\":1}";
        }

        /// <summary>
        /// Both run through On, and the answer is always ok 1.
        /// </summary>
        public static string Undo() { On(b => b.Undo()); return "{\"ok\":1}"; }
        public static string Redo() { On(b => b.Redo()); return "{\"ok\":1}"; }

        /// <summary>
        /// name is handed to the board's Act unchanged.
        /// </summary>
        public static string Act(string name) { On(b => b.Act(name)); return "{\"ok\":1}"; }

        // Draw a test: strokes arrive as a spec (see DrawBoard.AddStrokes); the other
        // options drive the board's tools, pages and selection the same way.
        public static string Test(Dictionary<string, string> o)
        {
            // All options are read here on the caller's thread. An empty value means the option
            // was not given, so it cannot clear a setting; the only clearing value is "-" for
            // savedir.
            string strokes = o.ContainsKey("strokes") ? o["strokes"] : "";
            string tool = o.ContainsKey("tool") ? o["tool"] : "";
            string colour = o.ContainsKey("color") ? o["color"] : "";
            string bgs = o.ContainsKey("bg") ? o["bg"] : "";
            string erase = o.ContainsKey("erase") ? o["erase"] : "";
            string laser = o.ContainsKey("laser") ? o["laser"] : "";
            string styl = o.ContainsKey("style") ? o["style"] : "";
            string mv = o.ContainsKey("move") ? o["move"] : "";
            string pg = o.ContainsKey("page") ? o["page"] : "";
            string sd = o.ContainsKey("savedir") ? o["savedir"] : "";
            string img = o.ContainsKey("image") ? o["image"] : "";
            string snp = o.ContainsKey("snap") ? o["snap"] : "";
            // Despite the label, the code takes the four numbers as two corners: "10,20,110,70"
            // selects a 100 by 50 area at (10,20). A value that float.Parse rejects throws on the
            // board thread, On logs it, and every later step in that call is skipped.
            string sela = o.ContainsKey("select") ? o["select"] : "";          // "x,y,w,h"
            string gmv = o.ContainsKey("groupmove") ? o["groupmove"] : "";     // "dx,dy"
            // The factor is parsed on the board thread with the invariant culture, so a decimal
            // comma fails.
            string gsc = o.ContainsKey("groupscale") ? o["groupscale"] : "";   // factor
            string txs = o.ContainsKey("text") ? o["text"] : "";
            string scl = o.ContainsKey("scale") ? o["scale"] : "";
            string barpos = o.ContainsKey("bar") ? o["bar"] : "";
            string fold = o.ContainsKey("fold") ? o["fold"] : "";
            // The steps run in this order inside one board call, and a later step sees what an
            // earlier one built. For example, a selection can catch strokes added in the same
            // request.
            On(b =>
            {
                if (bgs != "") b.SetBackground(bgs);
                if (strokes != "") b.AddStrokes(strokes);
                if (tool != "" || colour != "") b.SetTool(tool, colour);
                if (erase != "") b.TestErase(erase);
                if (pg != "") b.PageCommand(pg); // next|back|first|last|add|del
                // "-" clears the auto-save folder, and any other value sets it.
                if (sd != "") b.AutoSaveDir = (sd == "-" ? "" : sd);
                if (mv != "") b.TestMove(mv);
                if (scl != "") b.TestScale(scl);
                if (img != "") b.TestImage(img);
                if (snp != "") b.TestSnap(snp);
                if (txs != "") b.TestText(txs);
                // Rubber band and group
                if (sela != "") { var p = sela.Split(','); b.SelectIn(new RectangleF(
                    float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
                    float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
                    float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture) - float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
                    float.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture) - float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture))); }
                if (gmv != "") b.TestGroupMove(gmv);
                if (gsc != "") b.ScaleGroup(float.Parse(gsc, System.Globalization.CultureInfo.InvariantCulture));
                if (styl != "") b.SetStyle(styl);
                if (laser != "") b.AddLaserSpec(laser);
                // fold "" passes -1, "1" passes 1, and any other value passes 0. barpos is handed
                // over as text.
                if (barpos != "" || fold != "") b.SetBarState(barpos, fold == "" ? -1 : (fold == "1" ? 1 : 0));
            });
            // The answer is ok 1 whatever happened on the board, including a timeout or a failed
            // step.
            return "{\"ok\":1}";
        }

        /// <summary>
        /// Asks the board to write an image to path and reports the bool it returns. ok stays false
        /// when the board is missing or ended, when the 2.5 s wait runs out, or when the dump
        /// fails. The error is "no board" only when no board was found; otherwise it comes from
        /// DumpError.
        /// </summary>
        public static string Dump(string path, bool withBar, string mask = "", int maxw = 0)
        {
            DrawBoard b = board;
            bool ok = false;
            if (b != null && !b.Ended) On(bb => ok = bb.Dump(path, withBar, mask, maxw));
            return ok ? "{\"ok\":1}" : "{\"ok\":0,\"err\":\"" +
                (b == null ? "no board" : b.DumpError.Replace("\"", "'").Replace("\\", "/")) + "\"}";
        }
    }

    // The spotlight: a TOP-MOST, CLICK-THROUGH, NON-ACTIVATING dark glass that covers a monitor
    // and leaves a bright hole (a circle, a pill or a band), or covers it completely.
    internal sealed class SpotWindow : Form
    {
        /// <summary>
        /// Empty whenever the window covers the whole monitor.
        /// </summary>
        public Rectangle Hole;    // in monitor coordinates
        /// <summary>
        /// Set only after SetWindowDisplayAffinity returns without throwing. PlaceBand and
        /// PlaceOther keep trying while it is false.
        /// </summary>
        bool excluded;            // display affinity set once

        /// <summary>
        /// These styles make the window layered, which Opacity needs. They also let mouse input
        /// pass through, keep the window off the Alt+Tab list and out of the focus chain, and keep
        /// it above normal windows.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST
                cp.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOPMOST;
                return cp;
            }
        }

        /// <summary>
        /// Show() therefore leaves focus with whichever window had it.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public SpotWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            TopMost = true;
            // The starting dimness. Each placement call replaces it with its dim argument.
            Opacity = 0.72;
        }

        /// <summary>
        /// Key of the last placement, shared by Place, PlaceBand and PlaceFull, so switching from
        /// one kind to another always rebuilds.
        /// </summary>
        string lastKey = "";
        /// <summary>
        /// c is the hole centre in screen space and r is its size. Shape "circle" gives a circle of
        /// radius r, and any other shape gives a pill. The opacity update runs before the key
        /// check, so a new dim still applies when the hole is unchanged.
        /// </summary>
        public void Place(Rectangle mon, Point c, int r, string shape, double dim)
        {
            // Opacity is set only when it differs from dim by more than 0.004, so repeated calls
            // with the same dim leave it alone.
            if (Math.Abs(Opacity - dim) > 0.004) Opacity = dim;
            // An unchanged hole is not rebuilt.
            string key = mon + "|" + c + "|" + r + "|" + shape;
            if (key == lastKey && Visible) return;
            lastKey = key;
            if (Bounds != mon) Bounds = mon;
            // Converts the screen point to window-local coordinates: c=(2500,400) on a monitor at
            // (1920,0) gives (580,400).
            int x = c.X - mon.Left, y = c.Y - mon.Top;
            using (var path = new GraphicsPath())
            {
                if (shape == "circle")
                {
                    Hole = new Rectangle(x - r, y - r, 2 * r, 2 * r);
                    path.AddEllipse(Hole);
                }
                else
                {
                    // a wide rounded pill for text
                    int half = (int)(r * 2.7), hh = (int)(r * 1.45), rad = Math.Max(4, (int)(hh * 0.5));
                    // With r=40: half=108 is the full pill width, hh=58 its height and rad=29. The
                    // hole is therefore 108 by 58, centred on c, with each corner arc of diameter
                    // 29.
                    Hole = new Rectangle(x - half / 2, y - hh / 2, half, hh);
                    path.AddArc(Hole.X, Hole.Y, rad, rad, 180, 90);
                    path.AddArc(Hole.Right - rad, Hole.Y, rad, rad, 270, 90);
                    path.AddArc(Hole.Right - rad, Hole.Bottom - rad, rad, rad, 0, 90);
                    path.AddArc(Hole.X, Hole.Bottom - rad, rad, rad, 90, 90);
                    path.CloseFigure();
                }
                // A full-monitor region minus the hole. The window exists only where the region
                // remains, so the screen shows through the hole undimmed.
                var reg = new Region(new Rectangle(0, 0, mon.Width, mon.Height));
                reg.Exclude(path);            // the hole stays bright
                // The new region is installed before the old one is disposed, so the form never
                // holds a disposed Region.
                var old = Region; Region = reg; if (old != null) old.Dispose();
            }
            // Shown only after the region is set, so the window first appears with its hole
            // already cut.
            if (!Visible) Show();
        }

        // A "band" hole: the given rectangle stays bright, everything else goes dark.
        public void PlaceBand(Rectangle mon, Rectangle band, double dim)
        {
            if (Math.Abs(Opacity - dim) > 0.004) Opacity = dim;
            string key = mon + "|b|" + band;
            if (key == lastKey && Visible) return;
            lastKey = key;
            if (Bounds != mon) Bounds = mon;
            // Relative to the monitor.
            var h = new Rectangle(band.X - mon.Left, band.Y - mon.Top, band.Width, band.Height);
            Hole = h;
            using (GraphicsPath path = new GraphicsPath())
            {
                // The corner diameter is a third of the band height, held between 4 and 16: a 30
                // px band gives 10, 90 px gives 16, and 9 px gives 4.
                int rad = Math.Max(4, Math.Min(16, h.Height / 3));
                path.AddArc(h.X, h.Y, rad, rad, 180, 90);
                path.AddArc(h.Right - rad, h.Y, rad, rad, 270, 90);
                path.AddArc(h.Right - rad, h.Bottom - rad, rad, rad, 0, 90);
                path.AddArc(h.X, h.Bottom - rad, rad, rad, 90, 90);
                path.CloseFigure();
                var reg = new Region(new Rectangle(0, 0, mon.Width, mon.Height));
                reg.Exclude(path);
                var old = Region; Region = reg;
                if (old != null) old.Dispose();
            }
            if (!Visible) Show();
            // First time only, once the window is showing: exclude it from capture.
            if (!excluded)
            {
                // This needs Handle, which exists once the window is shown. A throw leaves
                // excluded false, so the next call tries again.
                try { Native.SetWindowDisplayAffinity(Handle, 0x00000011u); excluded = true; }
                catch { }
            }
        }

        // True when the window is excluded from capture (WDA_EXCLUDEFROMCAPTURE).
        public bool Excluded
        {
            // Asks the system for the current affinity instead of trusting the excluded flag. A
            // call that throws reads as false.
            get
            {
                uint a; try { Native.GetWindowDisplayAffinity(Handle, out a); } catch { return false; }
                return a == 0x11u;
            }
        }
        /// <summary>
        /// A full cover that is also kept out of screen capture, using the same once-only attempt
        /// as PlaceBand.
        /// </summary>
        public void PlaceOther(Rectangle mon, double dim)
        {
            PlaceFull(mon, dim);
            if (!excluded) { try { Native.SetWindowDisplayAffinity(Handle, 0x00000011u); excluded = true; } catch { } }
        }
        /// <summary>
        /// Covers the whole monitor with no hole, since a null Region lets the entire window show.
        /// On its own it sets no capture exclusion.
        /// </summary>
        public void PlaceFull(Rectangle mon, double dim)
        {
            if (Math.Abs(Opacity - dim) > 0.004) Opacity = dim;
            string key = mon + "|full";
            if (key == lastKey && Visible) return;
            lastKey = key;
            if (Bounds != mon) Bounds = mon;
            Hole = Rectangle.Empty;
            // The old region is disposed only after Region has been cleared.
            var old = Region; Region = null; if (old != null) old.Dispose();
            if (!Visible) Show();
        }
    }

    // What a key is called, for the keyboard display. Modifiers alone show nothing.
    // Without Ctrl, Alt or Win only the named command keys (Enter, Esc, arrows, F-keys...)
    // are shown; with one of them, the whole combination is shown, Shift included.
    // Ctrl+Alt on a printable key is AltGr typing a character and shows nothing.
    internal static class KeyLabels
    {
        /// <summary>
        /// True for the generic and the left/right Shift, Ctrl and Alt codes and for both Win keys.
        /// For returns null on these.
        /// </summary>
        static bool IsModifier(int vk)
        {
            return vk == 0x10 || vk == 0x11 || vk == 0x12 ||   // Shift, Ctrl, Alt
                   (vk >= 0xA0 && vk <= 0xA5) ||               // left/right Shift, Ctrl, Alt
                   vk == 0x5B || vk == 0x5C;                   // left/right Win
        }

        /// <summary>
        /// Returns null for every key not listed. In the F range, 0x70 gives F1 and 0x87 gives F24.
        /// </summary>
        static string Special(int vk)
        {
            switch (vk)
            {
                case 0x0D: return "Enter";
                case 0x1B: return "Esc";
                case 0x2E: return "Delete";
                case 0x25: return "Left";
                case 0x26: return "Up";
                case 0x27: return "Right";
                case 0x28: return "Down";
                case 0x24: return "Home";
                case 0x23: return "End";
                case 0x21: return "Page Up";
                case 0x22: return "Page Down";
                case 0x2C: return "Print Screen";
                case 0x2D: return "Insert";
                default:
                    if (vk >= 0x70 && vk <= 0x87) return "F" + (vk - 0x6F);   // F1..F24
                    return null;
            }
        }

        /// <summary>
        /// Names any key, trying in order: command name, letter or digit, Tab, Space, Backspace,
        /// keypad digit as "Num n", then the layout's character upper-cased. Letter and digit
        /// virtual codes equal their character codes, so 0x41 gives "A". The result is null when
        /// the layout gives a control character or nothing.
        /// </summary>
        static string Name(int vk)
        {
            string s = Special(vk);
            if (s != null) return s;
            if ((vk >= 'A' && vk <= 'Z') || (vk >= '0' && vk <= '9'))
                return ((char)vk).ToString();
            switch (vk)
            {
                case 0x09: return "Tab";
                case 0x20: return "Space";
                case 0x08: return "Backspace";
                default:
                    if (vk >= 0x60 && vk <= 0x69) return "Num " + (vk - 0x60);
                    // MAPVK_VK_TO_CHAR: the character the keyboard layout gives this key
                    uint ch = PresNative.MapVirtualKey((uint)vk, 2u) & 0x7FFFu;
                    if (ch < 32u) return null;
                    return ((char)ch).ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Some results: Ctrl+Shift+S gives "Ctrl+Shift+S", Shift+Enter gives "Shift+Enter" and a
        /// plain A gives null. Ctrl+Alt+E gives null, but Ctrl+Alt+Delete gives "Ctrl+Alt+Delete"
        /// because Delete is a command key. Modifiers always appear in the order Ctrl, Alt, Win,
        /// Shift.
        /// </summary>
        public static string For(int vk, bool ctrl, bool alt, bool shift, bool win)
        {
            if (IsModifier(vk)) return null;
            string special = Special(vk);
            // Tab, Space and Backspace count as not printable, so Ctrl+Alt with one of them is
            // still shown.
            bool printable = special == null && vk != 0x09 && vk != 0x20 && vk != 0x08;
            // Adding Win lifts this rule, so Ctrl+Alt+Win+E is shown.
            if (ctrl && alt && !win && printable) return null;
            if (ctrl || alt || win)
            {
                string name = Name(vk);
                if (name == null) return null;
                return (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (win ? "Win+" : "") + (shift ? "Shift+" : "") + name;
            }
            // Without Ctrl, Alt or Win, Tab, Space and Backspace show nothing either, because
            // Special does not name them.
            if (special == null) return null;
            return (shift ? "Shift+" : "") + special;
        }
    }

    // The KEYBOARD display: a per-pixel-alpha, click-through, non-activating, top-most window
    // that shows a short text in a rounded pill near the top or bottom of a monitor.
    internal sealed class KeysWindow : Form
    {
        /// <summary>
        /// dc is a memory DC holding the DIB section bmp, oldBmp is the bitmap it displaced, and
        /// bits is the DIB's pixel memory. All are zero until the first Surface.
        /// </summary>
        IntPtr dc, bmp, oldBmp, bits;
        /// <summary>
        /// dib and g both wrap bits, so drawing through g writes straight into the memory that
        /// UpdateLayeredWindow presents.
        /// </summary>
        Bitmap dib;
        Graphics g;
        /// <summary>
        /// Size of the current surface, or zero when none exists.
        /// </summary>
        int sw, sh;
        Point at;            // top-left, screen space

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOPMOST;
                return cp;       // layered | transparent | toolwindow | noactivate | topmost
            }
        }
        protected override bool ShowWithoutActivation { get { return true; } }

        public KeysWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            // A small nonzero size, parked off screen until the first Put places it.
            Size = new Size(8, 8);
            Location = new Point(-32000, -32000);
        }

        /// <summary>
        /// Reuses the surface when the size is unchanged. Otherwise it frees the old one and builds
        /// a w by h 32-bit DIB section in a fresh screen-compatible memory DC. The pixels are then
        /// wrapped in a Bitmap with stride w*4, using premultiplied ARGB as per-pixel-alpha layered
        /// windows expect.
        /// </summary>
        void Surface(int w, int h)
        {
            if (dc != IntPtr.Zero && w == sw && h == sh) return;
            Free();
            var bi = new Native.BITMAPINFOHEADER();
            bi.biSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER));
            // A negative height makes row 0 the top row, matching how the Bitmap reads the same
            // memory.
            bi.biWidth = w; bi.biHeight = -h;     // top-down
            bi.biPlanes = 1; bi.biBitCount = 32;
            IntPtr s = PresNative.GetDC(IntPtr.Zero);
            dc = PresNative.CreateCompatibleDC(s);
            bmp = PresNative.CreateDIBSection(s, ref bi, 0, out bits, IntPtr.Zero, 0);
            PresNative.ReleaseDC(IntPtr.Zero, s);
            oldBmp = PresNative.SelectObject(dc, bmp);
            // The pixels live in `bits`; the Bitmap is only ever a graphics surface.
            dib = new Bitmap(w, h, w * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bits);
            g = Graphics.FromImage(dib);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            sw = w; sh = h;
        }

        /// <summary>
        /// Tears down in reverse order. Graphics and Bitmap go first, because they point into the
        /// DIB. The original bitmap is then selected back so the DIB is no longer selected when it
        /// is deleted, and the DC is deleted last.
        /// </summary>
        void Free()
        {
            try { if (g != null) g.Dispose(); if (dib != null) dib.Dispose(); } catch { }
            g = null; dib = null;
            if (dc != IntPtr.Zero) { PresNative.SelectObject(dc, oldBmp); PresNative.DeleteObject(bmp); PresNative.DeleteDC(dc); }
            dc = IntPtr.Zero; bmp = IntPtr.Zero; sw = 0; sh = 0;
        }

        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        { Free(); base.OnFormClosed(e); }   // the GDI objects, not just while the app runs

        // Lay out and paint the text ONCE. Put only re-presents the finished bitmap:
        // the font and the path are not rebuilt, and the window is not repainted.
        public void Layout(string text, Rectangle mon, string size, string pos)
        {
            float dpi = Math.Max(1f, mon.Height / 1080f);
            float em = (size == "small" ? 30f : size == "large" ? 60f : 42f) * dpi;
            using (var font = new Font("Segoe UI Semibold", em, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                SizeF ms;
                using (var probe = new Bitmap(1, 1))
                using (var pg = Graphics.FromImage(probe))
                    ms = pg.MeasureString(text, font, 4000, StringFormat.GenericTypographic);
                // Padding comes from em. At 42 px, padX=33 and padY=15, so a 200 by 50 text gives
                // a 266 by 80 surface.
                int padX = (int)(em * 0.8f), padY = (int)(em * 0.38f);
                int w = (int)Math.Ceiling(ms.Width) + 2 * padX;
                int h = (int)Math.Ceiling(ms.Height) + 2 * padY;
                Surface(w, h);
                // SourceCopy makes the clear write transparent pixels outright instead of blending
                // over the previous caption.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.Clear(Color.Transparent);
                g.CompositingMode = CompositingMode.SourceOver;
                using (var path = new GraphicsPath())       // pill: dark translucent
                { // container, white text
                    // Two 180-degree arcs of diameter h-2 give the pill semicircular ends.
                    int rad = h - 2;
                    var rc = new Rectangle(1, 1, w - 3, h - 3);
                    path.AddArc(rc.X, rc.Y, rad, rad, 90, 180);
                    path.AddArc(rc.Right - rad, rc.Y, rad, rad, 270, 180);
                    path.CloseFigure();
                    using (var wash = new SolidBrush(Color.FromArgb(0xEC, 26, 28, 34)))
                        g.FillPath(wash, path);
                    using (var edge = new Pen(Color.FromArgb(0x6E, 255, 255, 255), Math.Max(1.5f, em / 18)))
                        g.DrawPath(edge, path);
                }
                using (var cur = new SolidBrush(Color.White))
                    g.DrawString(text, font, cur, padX, padY, StringFormat.GenericTypographic);
                g.Flush();
                int fromTop = (int)(mon.Height * 0.08);   // a fixed margin, whatever the font size
                // The caption is centred horizontally. Pos "top" places it below the top edge; any
                // other pos places it the same distance above the bottom, which is 86 px on a
                // 1080-high monitor.
                at = new Point(mon.Left + (mon.Width - w) / 2,
                               pos == "top" ? mon.Top + fromTop : mon.Bottom - h - fromTop);
            }
        }

        // Re-present the stored bitmap at `alpha`. Pixel-identical on every stamp, so it
        // cannot flicker.
        public void Put(int alpha)
        {
            // Does nothing until Layout has built a surface.
            if (dc == IntPtr.Zero) return;
            if (!Visible) Show();                    // shown without activation
            var p = new Native.POINT(); p.X = at.X; p.Y = at.Y;
            var sz = new Native.SIZE(); sz.CX = sw; sz.CY = sh;
            var src = new Native.POINT();
            var bf = new Native.BLENDFUNCTION();
            bf.BlendOp = 0; bf.BlendFlags = 0;
            // alpha is clamped to 0..255, so 300 presents fully opaque and -5 fully transparent.
            // It scales the per-pixel alpha already in the bitmap, so a fade is just a series of
            // calls with falling values.
            bf.SourceConstantAlpha = (byte)Math.Max(0, Math.Min(255, alpha));
            bf.AlphaFormat = 1;                      // AC_SRC_ALPHA: per-pixel alpha
            // The screen DC is fetched and released on each call.
            IntPtr screen = PresNative.GetDC(IntPtr.Zero);
            PresNative.UpdateLayeredWindow(Handle, screen, ref p, ref sz, dc, ref src, 0, ref bf, 2);
            PresNative.ReleaseDC(IntPtr.Zero, screen);
        }
    }
}
