using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZenriDex
{
    // The agent's annotations on the screen: boxes, circles, arrows, lines, notes and numbered
    // steps (AnnoMark), drawn together on one click-through AnnoWindow that spans them. Marks fade
    // away after their Ttl unless kept. The window lives on an STA thread of its own, started with
    // the first mark; the layer stands aside while the helper's parent (SlyPilot) is in front.
    //
    //   anno      kind=box|circle|arrow|line|text|step  x1 y1 x2 y2 (screen px)  name group agent
    //             n label text size=small|medium|large  color=red|…|RRGGBB  width  keep=1  fill=1  ttl=ms
    //   annoclear [name= | group= | agent=]   annohide [ms=]   annostate
    internal static class AnnoHost
    {
        public static int Parent;
        static readonly object gate = new object();
        static readonly List<AnnoMark> marks = new List<AnnoMark>();
        static int nextId;
        static int hiddenUntil;      // TickCount; 0 is not hidden
        static bool hiddenOn;        // hidden until the next mark
        static bool dirty, shown;
        static string err = "";
        static Thread th;

        public static string Add(Dictionary<string, string> o)
        {
            var m = new AnnoMark();
            m.Kind = Str(o, "kind", m.Kind);
            m.X1 = Num(o, "x1", 0); m.Y1 = Num(o, "y1", 0);
            m.X2 = Num(o, "x2", m.X1); m.Y2 = Num(o, "y2", m.Y1);
            m.Name = Str(o, "name", ""); m.Group = Str(o, "group", ""); m.Agent = Str(o, "agent", "");
            m.N = (int)Num(o, "n", 0);
            m.Label = Str(o, "label", ""); m.Text = Str(o, "text", "");
            m.Size = Str(o, "size", m.Size); m.ColorSpec = Str(o, "color", m.ColorSpec);
            m.Width = Math.Max(1f, Math.Min(40f, Num(o, "width", m.Width)));
            m.Keep = Str(o, "keep", "") == "1"; m.Fill = Str(o, "fill", "") == "1";
            m.Ttl = (int)Math.Max(500, Num(o, "ttl", m.Ttl));
            m.Born = Environment.TickCount;
            lock (gate)
            {
                m.Id = ++nextId;
                // A named mark takes the place of the one of that name.
                if (m.Name != "") marks.RemoveAll(x => x.Name == m.Name);
                marks.Add(m);
                hiddenOn = false; hiddenUntil = 0; dirty = true;
                StartLocked();
            }
            return "{\"ok\":1,\"id\":" + m.Id + "}";
        }

        public static string Clear(Dictionary<string, string> o)
        {
            string name = Str(o, "name", ""), group = Str(o, "group", ""), agent = Str(o, "agent", "");
            int n;
            lock (gate)
            {
                n = marks.RemoveAll(x => (name == "" || x.Name == name) && (group == "" || x.Group == group) && (agent == "" || x.Agent == agent));
                dirty = true;
            }
            return "{\"ok\":1,\"cleared\":" + n + "}";
        }

        // Takes the marks off the screen for ms milliseconds, or until the next mark without ms.
        public static string Hide(Dictionary<string, string> o)
        {
            int ms = (int)Num(o, "ms", 0);
            lock (gate)
            {
                hiddenOn = ms <= 0;
                hiddenUntil = ms > 0 ? Math.Max(1, Environment.TickCount + ms) : 0;
                dirty = true;
            }
            return "{\"ok\":1}";
        }

        public static string State()
        {
            lock (gate)
            {
                string ids = "", names = "";
                foreach (AnnoMark m in marks)
                {
                    ids += (ids == "" ? "" : ",") + m.Id;
                    if (m.Name != "") names += (names == "" ? "" : ",") + m.Name;
                }
                return "{\"ok\":1,\"marks\":" + marks.Count + ",\"ids\":\"" + ids + "\",\"names\":\"" + Program.Jx(names) + "\""
                    + ",\"hidden\":" + (Hidden ? 1 : 0) + ",\"shown\":" + (shown ? 1 : 0)
                    + ",\"running\":" + (th != null && th.IsAlive ? 1 : 0) + ",\"err\":\"" + Program.Jx(err) + "\"}";
            }
        }

        static bool Hidden { get { return hiddenOn || (hiddenUntil != 0 && hiddenUntil - Environment.TickCount > 0); } }

        static string Str(Dictionary<string, string> o, string k, string d) { return o.ContainsKey(k) ? o[k] : d; }
        static float Num(Dictionary<string, string> o, string k, float d)
        {
            float v;
            return o.ContainsKey(k) && float.TryParse(o[k], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : d;
        }

        static void StartLocked()
        {
            if (th != null && th.IsAlive) return;
            err = "";
            th = new Thread(Run);
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
        }

        // --- the annotation thread ------------------------------------------------------------------

        static AnnoWindow win;
        static bool parentFront;

        static void Run()
        {
            var tm = new System.Windows.Forms.Timer();
            tm.Interval = 100;
            tm.Tick += OnTick;
            try { win = new AnnoWindow(); tm.Start(); Application.Run(); }
            catch (Exception e) { lock (gate) err = e.GetType().Name + ": " + e.Message; }
            finally { try { if (win != null) win.Dispose(); } catch (Exception) { } win = null; }
        }

        // The thread ends with nothing left to show, or on a failure (the next mark starts it again).
        static void OnTick(object sender, EventArgs ev)
        {
            bool go = false;
            try { go = Tick(); }
            catch (Exception e)
            {
                lock (gate) { err = e.GetType().Name + ": " + e.Message; shown = false; }
                HLog.Line("anno: " + err);
            }
            if (go) return;
            ((System.Windows.Forms.Timer)sender).Stop();
            Application.ExitThread();
        }

        // Drops the marks whose time is up and redraws when anything changed; false once there is
        // nothing left to show.
        static bool Tick()
        {
            List<AnnoMark> now;
            bool hide;
            bool front = ParentInFront();
            lock (gate)
            {
                int t = Environment.TickCount;
                if (marks.RemoveAll(m => !m.Keep && t - m.Born > m.Ttl) > 0) dirty = true;
                if (hiddenUntil != 0 && hiddenUntil - t <= 0) { hiddenUntil = 0; dirty = true; }
                if (front != parentFront) { parentFront = front; dirty = true; }
                if (marks.Count == 0) { win.Away(); shown = false; return false; }
                if (!dirty) return true;
                dirty = false;
                now = new List<AnnoMark>(marks);
                hide = Hidden || front;
            }
            if (hide) { win.Away(); lock (gate) shown = false; return true; }
            // The window spans every mark with room round it for the pens and the labels.
            RectangleF span = Bounds(now[0]);
            foreach (AnnoMark m in now) span = RectangleF.Union(span, Bounds(m));
            Rectangle r = Rectangle.Round(span);
            r.Inflate(24, 24);
            r.Y -= 48; r.Height += 48;
            Graphics g = win.Surface(Math.Max(1, r.Width), Math.Max(1, r.Height));
            g.CompositingMode = CompositingMode.SourceCopy; g.Clear(Color.Transparent);
            g.CompositingMode = CompositingMode.SourceOver;
            g.TranslateTransform(-r.X, -r.Y);
            foreach (AnnoMark m in now) Draw(g, m);
            g.ResetTransform();
            g.Flush();
            win.Put(r.Location);
            lock (gate) shown = true;
            return true;
        }

        static RectangleF Bounds(AnnoMark m)
        {
            RectangleF b = RectangleF.FromLTRB(Math.Min(m.X1, m.X2), Math.Min(m.Y1, m.Y2), Math.Max(m.X1, m.X2), Math.Max(m.Y1, m.Y2));
            float em = Em(m);
            if (m.Kind == "text") b.Size = new SizeF(Math.Max(b.Width, em * 0.6f * Math.Max(1, m.Text.Length)), Math.Max(b.Height, em * 1.4f));
            if (m.Kind == "step") b = new RectangleF(m.X1 - em, m.Y1 - em, 2 * em, 2 * em);
            if (m.Label != "") b.Width = Math.Max(b.Width, em * 0.6f * m.Label.Length + 24);
            return b;
        }

        static float Em(AnnoMark m) { return m.Size == "small" ? 14f : m.Size == "large" ? 30f : 20f; }

        static Color ColorOf(string spec)
        {
            switch (spec)
            {
                case "red": return Color.FromArgb(235, 50, 50);
                case "green": return Color.FromArgb(40, 190, 90);
                case "blue": return Color.FromArgb(50, 120, 255);
                case "yellow": return Color.FromArgb(255, 210, 0);
                case "orange": return Color.FromArgb(255, 140, 20);
                case "purple": return Color.FromArgb(125, 100, 255);
                case "white": return Color.White;
                case "black": return Color.Black;
            }
            // Anything else is six hex digits, with or without '#'; a bad one stays red.
            string h = spec.TrimStart('#');
            int v;
            if (h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return Color.FromArgb(255, Color.FromArgb(v));
            return Color.FromArgb(235, 50, 50);
        }

        static void Draw(Graphics g, AnnoMark m)
        {
            Color c = ColorOf(m.ColorSpec);
            float em = Em(m);
            RectangleF r = RectangleF.FromLTRB(Math.Min(m.X1, m.X2), Math.Min(m.Y1, m.Y2), Math.Max(m.X1, m.X2), Math.Max(m.Y1, m.Y2));
            using (var pen = new Pen(c, m.Width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var fill = new SolidBrush(Color.FromArgb(60, c)))
            using (var font = new Font("Segoe UI Semibold", em, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                switch (m.Kind)
                {
                    case "circle":
                        if (m.Fill) g.FillEllipse(fill, r);
                        g.DrawEllipse(pen, r);
                        break;
                    case "arrow":
                        // The head is 4 widths long, at least 14 px, filled so it reads at any width.
                        pen.CustomEndCap = new AdjustableArrowCap(Math.Max(3.5f, 14f / m.Width), Math.Max(4f, 14f / m.Width), true);
                        g.DrawLine(pen, m.X1, m.Y1, m.X2, m.Y2);
                        break;
                    case "line":
                        g.DrawLine(pen, m.X1, m.Y1, m.X2, m.Y2);
                        break;
                    case "text":
                        using (var br = new SolidBrush(c)) g.DrawString(m.Text, font, br, m.X1, m.Y1);
                        break;
                    case "step":
                    {
                        // A numbered disc centred on the point, the number in white.
                        using (var br = new SolidBrush(c)) g.FillEllipse(br, m.X1 - em, m.Y1 - em, 2 * em, 2 * em);
                        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            g.DrawString(m.N.ToString(CultureInfo.InvariantCulture), font, Brushes.White, new RectangleF(m.X1 - em, m.Y1 - em, 2 * em, 2 * em), sf);
                        break;
                    }
                    default:
                        if (m.Fill) g.FillRectangle(fill, r);
                        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                        break;
                }
                if (m.Label == "") return;
                // The label sits in a dark pill just above the mark's top-left corner.
                SizeF sz = g.MeasureString(m.Label, font);
                var lr = new RectangleF(r.X, r.Y - sz.Height - 10 - m.Width / 2, sz.Width + 16, sz.Height + 6);
                using (var bg = new SolidBrush(Color.FromArgb(225, 26, 26, 30))) g.FillRectangle(bg, lr);
                using (var br = new SolidBrush(c)) g.FillRectangle(br, lr.X, lr.Bottom - 3, lr.Width, 3);
                g.DrawString(m.Label, font, Brushes.White, lr.X + 8, lr.Y + 2);
            }
        }

        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

        // The parent's own window in front covers what the marks point at in the other windows.
        static bool ParentInFront()
        {
            if (Parent <= 0) return false;
            uint pid; GetWindowThreadProcessId(GetForegroundWindow(), out pid);
            return pid == (uint)Parent;
        }
    }
}
