using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace SlyHead
{
    // Waits for a WinRT async operation for at most ms milliseconds by blocking on an event.
    // On timeout the operation is cancelled and a TimeoutException is thrown; a failed or cancelled operation throws.
    internal static class Rt
    {
        public static T Op<T>(Windows.Foundation.IAsyncOperation<T> op, int ms)
        {
            using (var done = new ManualResetEvent(false))
            {
                // Assigning Completed after the operation has already finished runs the handler at
                // once, so the wait cannot miss completion. Set is guarded because a late
                // completion after a timeout finds the event already disposed.
                op.Completed = (o, s) => { try { done.Set(); } catch (Exception) { } };
                if (!done.WaitOne(ms))
                {
                    // Cancel may fail on an operation that has just finished; that is ignored so
                    // the TimeoutException is what the caller sees.
                    try { ((Windows.Foundation.IAsyncInfo)op).Cancel(); } catch (Exception) { }
                    throw new TimeoutException("a camera request took longer than " + ms + " ms");
                }
                if (((Windows.Foundation.IAsyncInfo)op).Status != Windows.Foundation.AsyncStatus.Completed)
                    throw new Exception("camera request " + ((Windows.Foundation.IAsyncInfo)op).Status
                                        + (((Windows.Foundation.IAsyncInfo)op).ErrorCode != null ? ": " + ((Windows.Foundation.IAsyncInfo)op).ErrorCode.Message : ""));
                return op.GetResults();
            }
        }

        public static void Act(Windows.Foundation.IAsyncAction op, int ms)
        {
            using (var done = new ManualResetEvent(false))
            {
                // Same late-completion guard as in Op.
                op.Completed = (o, s) => { try { done.Set(); } catch (Exception) { } };
                if (!done.WaitOne(ms))
                {
                    try { ((Windows.Foundation.IAsyncInfo)op).Cancel(); } catch (Exception) { }
                    throw new TimeoutException("a camera request took longer than " + ms + " ms");
                }
                if (((Windows.Foundation.IAsyncInfo)op).Status != Windows.Foundation.AsyncStatus.Completed)
                    throw new Exception("camera request " + ((Windows.Foundation.IAsyncInfo)op).Status
                                        + (((Windows.Foundation.IAsyncInfo)op).ErrorCode != null ? ": " + ((Windows.Foundation.IAsyncInfo)op).ErrorCode.Message : ""));
                op.GetResults();
            }
        }
    }

    // Minimal file logger; nothing is written while Path is empty.
    internal static class Log
    {
        public static string Path = "";

        public static void Line(string s)
        {
            if (Path == "") return;
            // Failures are swallowed so logging can never interrupt tracking.
            try { File.AppendAllText(Path, DateTime.Now.ToString("yyyyMMddHHmmss") + ": " + s + "\r\n"); }
            catch (Exception) { }
        }
    }

    // Pure logic for cursor tracking, factored out so it can be verified without a camera.
    internal static class Track
    {
        // Sub-element offset from three neighbouring values a, b, c: (a - c) / (2(a - 2b + c)), limited to ±0.5.
        public static double SubPixel(long a, long b, long c)
        {
            // A negative neighbour gives no offset.
            if (a < 0 || c < 0) return 0.0;
            double s = a - 2.0 * b + c;
            // Only a valley, where b is below the mean of a and c, has a vertex; this also avoids
            // dividing by zero. For example, a = 4, b = 1, c = 2 gives s = 4 and an offset of 2/8
            // = 0.25.
            if (s <= 0) return 0.0;
            return Math.Max(-0.5, Math.Min(0.5, (a - c) / (2.0 * s)));
        }

        // Converts the move of one frame into a cursor move. Larger moves get up to three times the base gain.
        public static void Map(double ddx, double ddy, double baseGain, out double mx, out double my)
        {
            mx = 0;
            my = 0;
            double m = Math.Sqrt(ddx * ddx + ddy * ddy);
            if (m < 0.3) return;                          // Below frame-to-frame jitter: no move.
            // The gain rises linearly from 1x at m = 0.3 to 3x at m = 6.3. For example, m = 3.3
            // gives double the base gain.
            double g = baseGain * (1.0 + Math.Min(2.0, (m - 0.3) / 3.0));
            // X is negated to mirror the camera image; Y is not.
            mx = -ddx * g;
            my = ddy * g;
        }

        // Speed (1..10) → base gain. 5 gives 9.
        public static double GainFor(int speed) { return 9.0 * Math.Max(1, Math.Min(10, speed)) / 5.0; }
        // Speed (1..10): horizontal range of the face offset from the center that spans half the screen (higher is smaller). 5 → 0.14.
        public static double RangeFor(int speed) { return 0.21 - 0.014 * Math.Max(1, Math.Min(10, speed)); }

        // Scale applied to the measured reach in each direction; higher speed gives a smaller factor.
        public static double ReachK(int speed) { return 0.85 * (1.25 - 0.05 * Math.Max(1, Math.Min(10, speed))); }

        // Point mapping with a measured reach per direction (rl/rr horizontal, ru/rd vertical).
        // A reach of 0 or less falls back to RangeFor (vertically 0.8 of it).
        public static void PointMapReach(double ox, double oy, int speed, Rectangle scr, double rl, double rr, double ru, double rd, out double px, out double py)
        {
            double k = ReachK(speed);
            double baseR = RangeFor(speed);
            // Because ox is mirrored, ox ≥ 0 moves the pointer left and uses the left reach; ox =
            // rx lands on the left edge.
            double rx = (ox >= 0 ? (rl > 0 ? rl * k : baseR) : (rr > 0 ? rr * k : baseR));
            // oy ≤ 0 moves the pointer up and uses the upward reach.
            double ry = (oy <= 0 ? (ru > 0 ? ru * k : baseR * 0.8) : (rd > 0 ? rd * k : baseR * 0.8));
            px = scr.X + scr.Width / 2.0 + (-ox / rx) * (scr.Width / 2.0);
            py = scr.Y + scr.Height / 2.0 + (oy / ry) * (scr.Height / 2.0);
            // Right and Bottom are exclusive, hence the -1.
            px = Math.Max(scr.Left, Math.Min(scr.Right - 1, px));
            py = Math.Max(scr.Top, Math.Min(scr.Bottom - 1, py));
        }

        // Band: while the target stays within h of the point, the point does not move; beyond it, the point is dragged along the line to the boundary.
        public static void Band(ref double hx, ref double hy, double tx, double ty, double h)
        {
            double dx = tx - hx, dy = ty - hy;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d <= h) return;
            // Moves the point so it ends exactly h from the target. For example, h = 10 and d = 30
            // give t = 2/3, so the point moves 20. With h ≥ 0, d is positive here.
            double t = (d - h) / d;
            hx = hx + dx * t;
            hy = hy + dy * t;
        }
        public static void PointMap(double ox, double oy, int speed, Rectangle scr, out double px, out double py)
        {
            // Horizontal range from speed, vertical 0.8 of it. Origin is the center of the display; ox is mirrored, oy positive is down.
            double range = RangeFor(speed);
            // For example, speed 5 gives a range of 0.14; with width 1920 and X = 0, ox = -0.07
            // gives px = 960 + 0.5 * 960 = 1440.
            px = scr.X + scr.Width / 2.0 + (-ox / range) * (scr.Width / 2.0);
            py = scr.Y + scr.Height / 2.0 + (oy / (range * 0.8)) * (scr.Height / 2.0);
            px = Math.Max(scr.Left, Math.Min(scr.Right - 1, px));
            py = Math.Max(scr.Top, Math.Min(scr.Bottom - 1, py));
        }
    }

    // Looks up clickable UI Automation elements around a point on a background thread
    // and reports the rectangle of the one whose center is nearest to the point.
    internal sealed class Magnet
    {
        private readonly object lk = new object();
        private readonly System.Threading.AutoResetEvent ask = new System.Threading.AutoResetEvent(false);
        private double qx, qy, qr;
        private int qId;
        public volatile int ResId = -1;      // Request number of the latest result; use the result only if it matches.
        public Rectangle ResRect = Rectangle.Empty;   // Screen rectangle of the found element; empty if none.
        public string ResName = "";

        // Duration of the latest lookup in milliseconds.
        public double ResMs;
        public volatile int Lookups, Found;

        public void Start()
        {
            var th = new Thread(Loop);
            th.IsBackground = true;
            th.SetApartmentState(ApartmentState.MTA);
            th.Start();
        }

        public void Ask(double x, double y, double r, int id)
        {
            // Only the latest request is kept; an earlier one not yet picked up is overwritten.
            lock (lk) { qx = x; qy = y; qr = r; qId = id; }
            ask.Set();
        }

        // Returns the latest result and whether it belongs to the given request number.
        public bool Result(int id, out Rectangle rc, out string name)
        {
            // Rectangle, name and id are read under one lock so they always belong to the same
            // lookup.
            lock (lk) { rc = ResRect; name = ResName; return ResId == id; }
        }

        private void Loop()
        {
            while (true)
            {
                ask.WaitOne();
                double x, y, r; int id;
                lock (lk) { x = qx; y = qy; r = qr; id = qId; }
                var sw = System.Diagnostics.Stopwatch.StartNew();
                Rectangle best = Rectangle.Empty; string bestName = ""; double bestDist = double.MaxValue;
                double[][] pts = { new double[] { x, y }, new double[] { x + r, y }, new double[] { x - r, y },
                                   new double[] { x, y + r }, new double[] { x, y - r } };
                foreach (var p in pts)
                {
                    if (sw.ElapsedMilliseconds > 400) break;      // Time limit: keep what was found so far.
                    Rectangle rc; string nm; bool got;
                    // Mono has no UI Automation: its missing assembly counts as nothing found.
                    try { got = Probe(p[0], p[1], out rc, out nm); } catch (System.IO.FileNotFoundException) { got = false; rc = Rectangle.Empty; nm = ""; }
                    if (got)
                    {
                        double cx = rc.X + rc.Width / 2.0, cy = rc.Y + rc.Height / 2.0;
                        double d = Math.Sqrt((cx - x) * (cx - x) + (cy - y) * (cy - y));
                        // Distance is measured from the element centre to the requested point, not
                        // to the probe point that found it.
                        if (d < bestDist) { bestDist = d; best = rc; bestName = nm; }
                    }
                }
                lock (lk)
                {
                    // A request that arrives during the lookup overwrites qId, so this stale
                    // result is dropped and the event is already set for the newer one.
                    if (id == qId)          // Discard if a newer request arrived meanwhile.
                    {
                        ResId = id; ResRect = best; ResName = bestName;
                        ResMs = sw.Elapsed.TotalMilliseconds;
                    }
                }
                // Only this thread writes the counters.
                Lookups++;                                        // Counters: lookups and hits (non-empty rectangle).
                if (!best.IsEmpty) Found++;
            }
        }

        // Starts at the element under the point and walks up to three levels looking for a clickable element.
        private bool Probe(double x, double y, out Rectangle rc, out string nm)
        {
            rc = Rectangle.Empty; nm = "";
            System.Windows.Automation.AutomationElement el = null;
            try { el = System.Windows.Automation.AutomationElement.FromPoint(new System.Windows.Point(x, y)); }
            catch (Exception) { return false; }
            // Depth 0 is the element itself, so it and at most two ancestors are tried.
            for (int depth = 0; el != null && depth < 3; depth++)
            {
                if (Clickable(el, out rc, out nm)) return true;
                try { el = System.Windows.Automation.TreeWalker.ControlViewWalker.GetParent(el); }
                catch (Exception) { el = null; }
            }
            return false;
        }

        private readonly int myPid = System.Diagnostics.Process.GetCurrentProcess().Id;

        private bool Clickable(System.Windows.Automation.AutomationElement el, out Rectangle rc, out string nm)
        {
            rc = Rectangle.Empty; nm = "";
            try
            {
                var c = el.Current;
                if (c.ProcessId == myPid) return false;      // Skip this program's own windows.
                var ct = c.ControlType;
                if (ct != System.Windows.Automation.ControlType.Button && ct != System.Windows.Automation.ControlType.Hyperlink
                    && ct != System.Windows.Automation.ControlType.MenuItem && ct != System.Windows.Automation.ControlType.ListItem
                    && ct != System.Windows.Automation.ControlType.TreeItem && ct != System.Windows.Automation.ControlType.TabItem
                    && ct != System.Windows.Automation.ControlType.CheckBox && ct != System.Windows.Automation.ControlType.RadioButton
                    && ct != System.Windows.Automation.ControlType.ComboBox && ct != System.Windows.Automation.ControlType.SplitButton
                    && ct != System.Windows.Automation.ControlType.Edit && ct != System.Windows.Automation.ControlType.DataItem) return false;
                if (c.IsOffscreen || !c.IsEnabled) return false;
                var rr = c.BoundingRectangle;
                // Keeps only elements 6 to 420 pixels wide and 6 to 160 pixels high.
                if (rr.IsEmpty || rr.Width < 6 || rr.Height < 6 || rr.Width > 420 || rr.Height > 160) return false;
                rc = new Rectangle((int)rr.X, (int)rr.Y, (int)rr.Width, (int)rr.Height);
                // ControlType.Button with the name OK gives "Button OK".
                nm = ct.ProgrammaticName.Replace("ControlType.", "") + " " + (c.Name ?? "");
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    // Dead zone for intentional stops: while stopped, the output point does not move for small shakes.
    // Only when the target leaves the radius H does the output start to follow it; once the smoothed target
    // stays within 0.8 H for 200 ms, the output stops again at the smoothed point.
    internal sealed class Hold
    {
        public double H = 30.0;                  // Dead zone radius in pixels.
        private double rx, ry;                   // Held output point.
        private double ax, ay;                   // Smoothed target point.
        private bool have;
        private bool moving;
        private long calmSince = -1;

        public bool Moving { get { return moving; } }
        public void Reset() { have = false; }

        public void Step(double tx, double ty, long now, out double ox, out double oy)
        {
            if (!have)
            {
                rx = ax = tx; ry = ay = ty;
                have = true;
                moving = false;
                calmSince = -1L;
            }
            // Exponential smoothing: each step moves 30% of the way toward the target.
            ax += 0.3 * (tx - ax);
            ay += 0.3 * (ty - ay);
            if (!moving)
            {
                // Leaving the dead zone is judged on the raw target against the held point.
                double dist = Math.Sqrt((tx - rx) * (tx - rx) + (ty - ry) * (ty - ry));
                if (dist > H) { moving = true; calmSince = -1; }
                else { ox = rx; oy = ry; return; }
            }
            // The target counts as calm when it stays near its own smoothed position, not near the
            // held point.
            double dist2 = Math.Sqrt((tx - ax) * (tx - ax) + (ty - ay) * (ty - ay));
            if (dist2 < 0.8 * H)
            {
                // The first calm step only records the time, so stopping needs a later step at
                // least 200 ms on.
                if (calmSince < 0) calmSince = now;
                else if (now - calmSince >= 200L)
                {
                    moving = false;
                    // On stopping, the output jumps to the smoothed point, not the last raw one.
                    rx = ax; ry = ay;
                    ox = rx; oy = ry;
                    return;
                }
            }
            else calmSince = -1L;
            ox = tx; oy = ty;
        }

        // Dead zone radius from the steadiness level (0 = off) and the screen width.
        public static double ZoneFor(int steady, int width)
        {
            if (steady <= 0) return 0;
            // For example, width 1920 gives 15.36, 28.8 or 48 pixels for levels 1, 2 and 3+.
            return width * (steady == 1 ? 0.008 : (steady == 2 ? 0.015 : 0.025));
        }
    }

    // 1€ filter: cutoff = minCut + beta*|smoothed speed|; a larger beta follows fast moves, a low minCut reduces jitter when slow.
    internal sealed class OneEuro
    {
        private readonly double minCut, beta;
        private double prev, dPrev;
        private bool have;
        public OneEuro(double minCut, double beta) { this.minCut = minCut; this.beta = beta; }
        /// <summary>
        /// Cutoff is in Hz and dt in seconds. For example, 1 Hz and dt = 1/30 give tau ≈ 0.159 and
        /// alpha ≈ 0.17.
        /// </summary>
        private static double Alpha(double cutoff, double dt) { double tau = 1.0 / (2 * Math.PI * cutoff); return 1.0 / (1.0 + tau / dt); }
        public void Reset() { have = false; }
        public double Filter(double x, double dt)
        {
            // The first sample passes through unchanged and its speed starts at zero.
            if (!have) { have = true; prev = x; dPrev = 0; return x; }
            double dx = (x - prev) / dt;
            // The speed estimate itself is smoothed with a fixed 1 Hz cutoff.
            double ad = Alpha(1.0, dt);
            dPrev = ad * dx + (1 - ad) * dPrev;
            double cut = minCut + beta * Math.Abs(dPrev);
            double al = Alpha(cut, dt);
            prev = al * x + (1 - al) * prev;
            return prev;
        }
    }

    // Dwell click: fires when the point stays within Radius for Ms milliseconds.
    internal sealed class Dwell
    {
        public int Radius = 24;     // Pixels. The point counts as staying within this.
        public int ArmDist = 40;    // After firing, the point must move this far away before it can fire again.
        public int Ms = 1000;
        public double Progress;

        private double ax, ay, lx, ly;
        private long at;
        private bool armed;

        public void Init(double x, double y, long now)
        { ax = lx = x; ay = ly = y; at = now; armed = false; Progress = 0; }
        /// <summary>
        /// Restarts the timer at this point without changing whether a click can fire.
        /// </summary>
        public void Hold(double x, double y, long now) { ax = x; ay = y; at = now; Progress = 0; }
        // Re-arms at the current point so it can fire again without moving away.
        public void Again(double x, double y, long now) { armed = true; ax = x; ay = y; at = now; Progress = 0; }

        private static double D(double x1, double y1, double x2, double y2) { return Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2)); }

        // Returns whether to fire here.
        public bool Step(double x, double y, long now)
        {
            // Init puts the last firing point at the start position, so the first click also needs
            // a move of more than ArmDist.
            if (!armed && D(x, y, lx, ly) > ArmDist) armed = true;       // Arms only after moving away from the last firing point.
            // Staying is measured against the anchor, not the previous sample, so slow drift
            // restarts the timer once it passes Radius.
            if (D(x, y, ax, ay) > Radius) { ax = x; ay = y; at = now; }
            // For example, Ms = 1000 and 250 ms spent within Radius give 0.25.
            Progress = armed ? Math.Min(1.0, (double)(now - at) / Ms) : 0.0;
            if (armed && now - at >= Ms)
            {
                armed = false;
                lx = x; ly = y; at = now; Progress = 0;
                return true;
            }
            return false;
        }
    }
}
