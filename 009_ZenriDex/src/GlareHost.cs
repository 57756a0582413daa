using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace ZenriDex
{
    // The glare watch behind the "glare" verb: how much light one screen (or a part of it) gives,
    // measured every so often off a screen capture of its own (WgcSource, kept current by AutoPump),
    // so the caller can tell when a bright page lights up a dark room.
    //
    //   glare  on=1|0  mon=N (0: the main screen)  x y w h (a part of it)  ms=period  limit=0..1
    //   glarestate: mean (BT.709 light, 0..1), white (share of near-white points), glare (mean >= limit)
    internal static class GlareHost
    {
        static readonly object gate = new object();
        static WgcSource src;
        static Timer timer;
        static bool on;
        static int mon, x, y, w, h, period = 500;
        static double limit = 0.8, mean, white;
        static int n, at;
        static string err = "";

        public static string Request(Dictionary<string, string> o)
        {
            lock (gate)
            {
                Stop();
                mon = Int(o, "mon", 0); x = Int(o, "x", 0); y = Int(o, "y", 0); w = Int(o, "w", 0); h = Int(o, "h", 0);
                period = Math.Max(100, Int(o, "ms", 500));
                double l;
                if (o.ContainsKey("limit") && double.TryParse(o["limit"], NumberStyles.Float, CultureInfo.InvariantCulture, out l)) limit = Math.Max(0, Math.Min(1, l));
                mean = white = 0; n = 0; at = 0; err = "";
                if (o.ContainsKey("on") && o["on"] == "0") return "{\"ok\":1}";
                if (!WgcSource.Supported()) { err = "screen capture is not supported here"; return "{\"ok\":0,\"err\":\"" + err + "\"}"; }
                Glass.MonRef m = null;
                foreach (Glass.MonRef r in Glass.MonitorRects())
                    if (mon > 0 ? r.Num == mon : r.Primary) m = r;
                if (m == null) { err = "no such monitor"; return "{\"ok\":0,\"err\":\"" + err + "\"}"; }
                // The whole screen unless a part of it was asked for.
                if (w <= 0 || h <= 0) { x = 0; y = 0; w = m.Rc.Right - m.Rc.Left; h = m.Rc.Bottom - m.Rc.Top; }
                Native.POINT c; c.X = (m.Rc.Left + m.Rc.Right) / 2; c.Y = (m.Rc.Top + m.Rc.Bottom) / 2;
                var s = new WgcSource();
                string why;
                if (!s.Start(Native.MonitorFromPoint(c, 2), out why)) { err = why; return "{\"ok\":0,\"err\":\"" + Program.Jx(why) + "\"}"; }
                s.AutoPump();
                src = s; on = true;
                timer = new Timer(Measure, s, period, period);
                return "{\"ok\":1}";
            }
        }

        public static string State()
        {
            lock (gate)
                return string.Format(CultureInfo.InvariantCulture,
                    "{{\"ok\":1,\"on\":{0},\"mon\":{1},\"mean\":{2:0.###},\"white\":{3:0.###},\"n\":{4},\"glare\":{5},\"limit\":{6:0.##},\"age\":{7},\"err\":\"{8}\"}}",
                    on ? 1 : 0, mon, mean, white, n, on && n > 0 && mean >= limit ? 1 : 0, limit,
                    at == 0 ? -1 : Environment.TickCount - at, Program.Jx(err));
        }

        static int Int(Dictionary<string, string> o, string k, int d)
        {
            int v;
            return o.ContainsKey(k) && int.TryParse(o[k], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : d;
        }

        // Called under gate.
        static void Stop()
        {
            on = false;
            if (timer != null) { timer.Dispose(); timer = null; }
            if (src != null) { try { src.Dispose(); } catch (Exception) { } src = null; }
        }

        // Under gate, so a new request never disposes the capture in the middle of a reading. A
        // capture that gives no frame for a while leaves the last reading, and its age shows.
        static void Measure(object state)
        {
            double a, b; int k;
            lock (gate)
                if (state == src && src.MeanLight(x, y, w, h, 200, out a, out b, out k))
                { mean = a; white = b; n = k; at = Environment.TickCount; }
        }
    }
}
