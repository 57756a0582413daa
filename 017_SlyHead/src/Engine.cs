using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SlyHead {
    // Everything except getting the image off the camera.
    internal sealed class Engine {
        /// <summary>
        /// Brow2 falls as the eyebrows rise. BrowStart must stay above BrowFire, and the -0.02
        /// release in BrowStep must stay above BrowStart.
        /// </summary>
        public const double BrowStart = -0.025;
        public const double BrowFire = -0.05;
        public const int BrowLongMs = 600;

        public volatile int Speed = 5;
        public volatile string Status = "starting";
        public volatile string Why = "";
        public volatile string MarkErr = "";
        public string CamDesc = "";
        public string Error = "";
        public bool Sim, Dry;
        public bool SimBlack;
        public int SimLum = -1;
        public bool SimBrows;
        public bool SimBrowsLong;
        public volatile int DwellMs = 1200;
        public volatile bool UserPaused;
        public volatile bool RecentreAsked;
        public volatile string Follow = "point";
        public volatile string Source = "camera";
        public int GazeRadius = 50;
        public volatile bool Stop;
        public volatile int Fps10;
        public volatile int Frames;
        public double PosX, PosY, StartX, StartY;
        public readonly Stopwatch Clock = Stopwatch.StartNew();
        private readonly object gzLock = new object();
        private long gzAt = -100000;

        // Runs on whatever thread the server uses. Just remember it; the
        // tracking loop reads it when it wants.
        public void PushGaze(double x, double y) {
            // Position and time are set together under the lock, so the loop never reads a new
            // point with an old time.
            lock (gzLock) { gzX = x; gzY = y; gzAt = Clock.ElapsedMilliseconds; GazePoints++; }
        }
        public Marker Mark;
        public double HeadX, HeadY;
        public int HeadFace;             // 1 while a face is seen and there is a calibration
        public long MarkHwnd;
        public int Detects, Losses, Pauses;

        public volatile bool DwellOn;
        public volatile string Mode = "left";
        public volatile bool ClicksOff;   // dwell on, but ignore it: reading
        public volatile bool Dragging;
        private double gzX, gzY;           // the pointer from the tracker, screen pixels
        public int GazePoints;
        public int WantW = 1280;            // what to ask the camera for
        public int CamWidth;                // what the camera gave back
        public double CpuPct;
        public double ProcMs;
        public double Lum = -1;
        public double Contrast = -1;
        public double Jitter;
        public volatile int CalProg, CalN;
        public volatile int FaceW, Anchors, FaceNow, SinceFace, CalResets;
        // Reach, measured by a guided round after calibration: how far the
        // head turns to each side, in face widths.
        public double ReachL = -1, ReachR = -1, ReachU = -1, ReachD = -1;
        public string ReachCam = "";        // the camera these were measured with, so they aren't
                                            // applied to another; filled when the reach is used
        public string ReachGivenCam = "";   // which camera the client thinks they belong to, so a
                                            // reach from another camera is measured again
        public volatile int ReachTimeout = 7000;   // how long to wait for a held turn before moving on
        public volatile int DotDx = -9999, DotDy = -9999;  // the calibration dot, measured (not assumed)
        public volatile bool ReachAsked, ReachCancel, AutoReach;
        public volatile int ReachStep, ReachProg, Reaches;
        /// <summary>
        /// Index 0 is empty, so ReachStep 1..4 indexes the sides directly.
        /// </summary>
        public static readonly string[] ReachSides = { "", "left", "right", "top", "bottom" };

        // ---- Scrolling by tilting the head ----------------------------------
        public volatile bool ScrollMode;
        public volatile bool Neutral;       // a calibration has given a centre to tilt from
        public volatile float ScrollVx, ScrollVy;
        public volatile int ScrollX, ScrollY;
        private bool scrHaveBase, scrWasOn, scrUsed;
        private double scrBaseX, scrBaseY, scrFx, scrFy, scrAccX, scrAccY;
        private long scrStillSince;
        private double offBarX = -1, offBarY = -1;   // the last place off the bar

        public volatile bool WordsOn = true;
        private string wMoment = "";
        private long wUntil;
        public string WordsShown = "";
        public void Say(string t, int ms) { lock (pointerGate) { wMoment = t ?? ""; wUntil = Clock.ElapsedMilliseconds + ms; } }
        private string WordsNow() {
            if (!WordsOn) return "";
            string m; long until;
            lock (pointerGate) { m = wMoment; until = wUntil; }
            // Something just said is shown until it runs out, before any state.
            if (m != "" && Clock.ElapsedMilliseconds < until) return m;
            string st = Status;
            // A pause not asked for by the user shows no words.
            if (st == "paused" && !UserPaused) return "";
            if (st == "paused" && UserPaused)
                return BrowClick && BrowLong == "pause" ? "Paused · hold your eyebrows to resume" : "Paused";
            if (st == "noface") return "Looking for your face";
            if (st == "dark") return "The camera sees only black";
            if (ScrollMode) {
                float vx = ScrollVx, vy = ScrollVy;
                if (Math.Abs(vx) < 0.02 && Math.Abs(vy) < 0.02) return "Scroll: tilt your head";
                string d = Math.Abs(vy) >= Math.Abs(vx) ? (vy > 0 ? "down" : "up") : (vx > 0 ? "right" : "left");
                return "Scrolling " + d + " · back to the middle to stop";
            }
            {
                string s = Status;
                if (s == "paused" && UserPaused)
                    return BrowClick && BrowLong == "pause" ? "Paused · hold your eyebrows to resume" : "Paused";
                if (s == "noface") return "Looking for your face";
                if (s == "dark") return "The camera sees only black";
            }
            return "";
        }
        public static string LongLabel(string a) {
            return a == "right" ? "right click" : a == "drag" ? "drag" : a == "pause" ? "pause" : a == "scroll" ? "scroll" : "";
        }

        // The scroll tilt: how far the head leans, to how fast it scrolls. Pixels
        // a second, signed like the lean. Off inside the middle, comes on
        // smoothly, and is capped.
        public static double ScrollRate(double off, int speed) {
            // Worked example at speed 5: a lean of 0.065 is 0.04 past the dead zone of 0.025. That
            // is half of the 0.08 scale, and 0.5 to the power 1.5 is about 0.354, so about 509 a
            // second. The rate reaches its cap of 1440 at a lean of 0.105.
            double a = Math.Abs(off);
            const double dead = 0.025, full = 0.08;        // where it starts, and the scale it comes on over
            if (a <= dead) return 0;
            double f = Math.Pow(Math.Min(1, (a - dead) / full), 1.5);
            // Speed is clamped to 1..10 here, so full scale runs from 288 at speed 1, through 1440
            // at 5, to 2880 at 10. A speed of 0 or less is treated as 1.
            double r = f * 1440 * Math.Max(1, Math.Min(10, speed)) / 5;
            return off > 0 ? r : -r;
        }

        // The colour around the pointer shows what the eyebrows did: 6 just
        // after a long hold paid out, 4 just after a click, 3 while a raise
        // holds the pointer still, 0 otherwise.
        private int BrowRing(long now) {
            // The timestamps start at -100000, so nothing flashes at start-up.
            if (now - browLongFlashAt < 450) return 6;         // a long done
            if (now - browFlashAt < 350) return 4;            // a click done
            return BrowFrozen ? 3 : 0;     // still holding: let them see it
        }
        // How far along a held long brow is, 0..100; -1 when there is not one.
        public int BrowHoldProg(long now) {
            if (gState != 4) return -1;
            // For example, 300 ms into a hold of BrowLongMs 600 gives 50. The value is capped at
            // 100.
            return (int)Math.Min(100, (now - gUpAt) * 100 / BrowLongMs);
        }

        // The eyebrow gesture. A raise (Brow2 below BrowFire) held for
        // BrowLongMs is a long one, one that comes down sooner is a click.
        // Returns 0, 1: one short (a click), 2: make it a long.
        private int BrowStep(long now) {
            if (!BrowClick) { gState = 0; return 0; }
            double b = Brow2;
            bool longOn = BrowLong != "none";
            switch (gState) {
                case 0:
                    if (b < BrowStart) { gState = 1; gAt = now; gx = PosX; gy = PosY; }
                    break;
                case 1:                                  // armed: not yet a raise
                    // Giving up needs the value to rise above -0.02, which is higher than the
                    // -0.025 that armed it. A value wavering around BrowStart therefore does not
                    // flick between level and armed.
                    if (b > -0.02) gState = 0;           // dropped back before it counted
                    else if (b < BrowFire && now - gAt >= 120) {
                        if (!longOn) { gState = 2; return 1; }   // single, as before
                        gState = 4; gUpAt = now;
                    }
                    break;
                case 4:                                  // frozen: waiting to see whether it is a tap
                    // Back down for 100 ms in a row makes it a tap. A dip shorter than that is
                    // reset on the next frame that is still up.
                    if (b > BrowStart) {
                        if (gDownAt < 0) gDownAt = now;
                        else if (now - gDownAt >= 100) {
                            Log.Line("brows: short (up " + (gDownAt - gUpAt) + " ms of " + BrowLongMs + ")");
                            gState = 3; gAt = now; gDownAt = -1;
                            return 1;                   // a tap, so a click: not a long and not a double
                        }
                    } else gDownAt = -1;                // still up, still not sure which it is
                    // The long action fires only while the brows are still up. Once they have
                    // started down, the hold can end only as a tap.
                    if (gDownAt < 0 && now - gUpAt >= BrowLongMs) { gState = 2; return 2; }
                    break;
                case 2:
                    if (b > BrowStart) { gState = 3; gAt = now; }
                    break;
                case 3:
                    // After any gesture there is a 300 ms settle, so that the brows coming down
                    // never arm a new one.
                    if (now - gAt >= 300) gState = 0;   // coming back down never fires
                    break;
            }
            return 0;
        }
        // While the eyebrows are doing something the pointer stays where it
        // was, so that a raise of them does not become a move of the mouse.
        // gx, gy are that position; they are set when it starts.
        private bool BrowFrozen { get { return gState == 1 || gState == 2 || gState == 4; } }

        // The long action, once, when it fires. A right click or a drag is not
        // done while clicks are off, nor on the bar.
        private void BrowLongDo(long now) {
            string a = BrowLong;
            Bar b = TheBar;
            if (a == "right" || a == "drag") {
                // The && binds before ||. A right click or drag is refused whenever clicks are
                // off, and otherwise only when the bar is showing and the pointer is on it.
                if (ClicksOff || b != null && (DwellOn || Scan > 0) && b.HitScreen((int)PosX, (int)PosY) >= 0) {
                    Say(ClicksOff ? "Clicks are off" : "Not on the bar", 900);
                    Log.Line("brows: held: " + a + " not done (" + (ClicksOff ? "clicks off" : "on the bar") + ")");
                    return;
                }
            }
            // The instant it fires, not when the hold ends (which, for drag,
            // is seconds later).
            BrowLongs++; browLongFlashAt = now;
            if (a == "right") {
                if (!Dry) { Native.Button(Native.F_R); Native.Button(Native.F_RU); }
                LastClick = "right"; Clicks++;
            } else if (a == "drag") {
                if (!Dragging) {
                    if (!Dry) Native.Button(Native.F_L);
                    Dragging = true; LastClick = "drag down";
                } else {
                    if (!Dry) Native.Button(Native.F_LU);
                    Dragging = false; LastClick = "drag up";
                }
                Clicks++;
            } else if (a == "pause") {
                // A pause lets go of any drag, so the button is not left down while nothing moves.
                UserPaused = true; Release();
            } else if (a == "scroll" && Source == "camera" && Neutral) {
                ScrollMode = true; scrHaveBase = false;
            }
            Log.Line("brows: held: " + a);
            // What just happened, said rather than shown.
            if (a == "right") Say("Right click", 1000);
            else if (a == "drag") Say(Dragging ? "Drag started" : "Drop", 1000);
            else if (a == "pause") Say("Paused", 900);
            else if (a == "scroll") Say("Scroll: tilt your head", 1200);
            BarPaint();   // the bar changes colour when it is done
        }

        // Eyebrow clicks, read in the tracking loop.
        public volatile bool BrowClick;
        public volatile int BrowClicks;
        private int gState;             // 0 level, 1 armed, 2 fired and waiting to come back down, 3 settling, 4 held
        private long gAt;               // when the armed hold began
        private long gUpAt;             // when a raise that may be long began
        private double gx, gy;          // the position at that moment
        public double Brow, Brow2;
        public double Mouth = -1, MouthBase = -1;
        public double BrowMean = -1;
        public int BrowFound;
        private long browFlashAt = -100000;
        public volatile int BrowHoldShown = -1;
        public volatile string BrowLong = "none";   // what a held long brow raise does
        public volatile int BrowLongs;
        private long gDownAt = -1;            // when the brow went back down during a held one
        private long browLongFlashAt = -100000;
        private long pzAt = -1;
        private bool pzArmed;
        private readonly double[] jx = new double[30], jy = new double[30];
        private int jn;

        // ---- Calibration -------------------------------------------------
        // The first one happens as soon as a face is seen. A second can be
        // asked for, which is the point of doing it more than once: the
        // position you measure from should be your own comfortable one, and
        // the first one cannot know that yet.
        public volatile bool Calibrating;
        public volatile bool CalibAsked = true;
        public int Calibrations;
        public Calib CalibWin;
        private int calProgShown = -2;
        private int calSideShown = -1;

        // ---- Switches (Scan) ---------------------------------------------
        // 0 off, 1 on (one switch scans), 2 on, two switches scan
        public volatile int Scan;
        public volatile int Switches;
        public IntPtr NotifyHwnd;       // the page, to be asked when a switch is used
        public uint NotifyMsg;
        public volatile int Clicks;
        public volatile string BarSide = "right";
        public volatile string LastClick = "";
        public volatile string LastSwitch = "";
        private readonly Dwell dwell = new Dwell();
        private readonly object gate = new object();
        private readonly object pointerGate = new object();
        private int mkState = -1;
        private string mkLetter = "";
        public Bar TheBar;              // repainted when anything on it changes
        public Words TheWords;          // where it says things
        public Magnet TheMagnet;        // the accessibility query
        public volatile bool MagnetOn = true;
        public volatile int MagnetPulls;
        public string MagnetName = "";
        private string calMsgShown = null;
        private double tgtX, tgtY, showX = 0, showY = 0;
        private bool tgtOn, snapReq;
        private bool mouseMoved;
        private int movedX, movedY;

        private int mkProg;
        public volatile int Held;      // the steadying: 0 moving, 1 resting
        public volatile int Steady = 2;         // 0 off, 1 a little, 2 more
        public bool HasReach { get { return ReachL > 0 || ReachR > 0 || ReachU > 0 || ReachD > 0; } }
        /// <summary>
        /// The invariant culture always gives a point for the decimal. An unmeasured -1 becomes
        /// -1.000.
        /// </summary>
        public static string F3(double v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }
        public string ReachText() { return F3(ReachL) + "," + F3(ReachR) + "," + F3(ReachU) + "," + F3(ReachD); }

        // A switch's name, as it is on the bar and in its settings.
        public static bool IsSwitch(string n) { return n == "scan" || n == "next" || n == "pick" || n == "stopscan"; }
        public static string SwitchLabel(string n) { return n == "scan" ? "Scan" : n == "next" ? "Next" : n == "pick" ? "Pick" : "Stop scan"; }


        // What to hand the bar: the actions while dwell is on, the
        // switch commands while they are scanning, both while both are.
        public string[] Items() {
            var l = new System.Collections.Generic.List<string>();
            if (DwellOn) { foreach (var n in Bar.Names)
                if (n != "scroll" || Source == "camera") l.Add(n); }
            else l.Add("centre");   // dwell off, switches on: the bar is there but dwell never reads it below
            if (Scan == 1) l.Add("scan");
            else if (Scan == 2) { l.Add("next"); l.Add("pick"); l.Add("stopscan"); }
            return l.ToArray();
        }

        // A switch is used: tell the page, which does what it does with one
        // (it knows what is on it, so a closed panel's "Next" is "Scan" again).
        private void SwitchPress(string n) {
            // The message carries 1 for scan and pick, 2 for next and 3 for stop scan. The page
            // tells scan and pick apart itself.
            int code = n == "next" ? 2 : n == "stopscan" ? 3 : 1;
            Switches++; LastSwitch = n;
            // The message is posted only when both a window and a message number have been given.
            // Otherwise the press is only logged.
            bool sent = NotifyHwnd != IntPtr.Zero && NotifyMsg != 0
                && Native.PostMessage(NotifyHwnd, NotifyMsg, (IntPtr)code, IntPtr.Zero);
            Log.Line("switch: " + n + (sent ? "" : " (not sent)"));
            BarPaint();
        }

        // Dwell on the bar chose an action, a switch command, or, for the
        // pointer row, started a calibration.
        public void PickName(string n) {
            if (IsSwitch(n)) { SwitchPress(n); return; }
            if (n == "centre") { CalibAsked = true; Log.Line("dwell: centre"); return; }
            if (n == "scroll") {
                if (Source != "camera" || !Neutral) { Say(Source != "camera" ? "Scroll needs the camera" : "Calibrate first", 900); return; }
            }
            if (n == "scroll") { ScrollMode = !ScrollMode; scrHaveBase = false; Log.Line("scroll: " + (ScrollMode ? "on" : "off (the bar)")); BarPaint(); return; }
            if (n == "clicks") {
                ClicksOff = !ClicksOff;
            } else {
                // Choosing another action during a drag lets go of the button first.
                if (Dragging && n != "drag") Release();
                Mode = n;                // the colour stays until this click
            }
            BarPaint();
            Log.Line("dwell: " + (n == "clicks" ? (ClicksOff ? "clicks off" : "clicks on") : "next click " + n));
        }

        // Let go of a drag, if there is one. Used when it has to stop.
        public void Release() {
            if (!Dragging) return;
            Dragging = false;
            if (!Dry) Native.Button(Native.F_LU);
            if (Mode == "drag") Mode = "left";
            BarPaint();
        }

        // ---- Dwell and the actions ---------------------------------------
        private void Click() {
            string m = Mode;
            // During a drag, a click meant for anything else only drops. The chosen mode waits for
            // the next click.
            if (Dragging && m != "drag") {                      // a drag, ended before moving on
                if (!Dry) Native.Button(Native.F_LU);
                Dragging = false; LastClick = "drag up"; Clicks++;
                Say("Drop", 900);
                BarPaint(); return;
            }
            if (m == "drag") {
                if (!Dragging) {
                    if (!Dry) Native.Button(Native.F_L);        // push the button, stays down
                    Dragging = true; LastClick = "drag down";
                } else {
                    if (!Dry) Native.Button(Native.F_LU);
                    Dragging = false; LastClick = "drag up"; Mode = "left";
                }
            } else if (m == "double") {
                if (!Dry) {
                    Native.Button(Native.F_L); Native.Button(Native.F_LU);
                    // The two clicks are 60 ms apart, well inside the double-click time Windows
                    // normally allows.
                    Thread.Sleep(60);
                    Native.Button(Native.F_L); Native.Button(Native.F_LU);
                }
                // Double and right are used once each, and then the next click is a left one
                // again.
                LastClick = "double"; Mode = "left";
            } else if (m == "right") {
                if (!Dry) { Native.Button(Native.F_R); Native.Button(Native.F_RU); }
                LastClick = "right"; Mode = "left";
            } else {
                if (!Dry) { Native.Button(Native.F_L); Native.Button(Native.F_LU); }
                LastClick = "left";
            }
            Clicks++;
            // What the click did, worded.
            Say(LastClick == "left" ? "Click" : LastClick == "double" ? "Double click"
                : LastClick == "right" ? "Right click" : LastClick == "drag down" ? "Drag started"
                : LastClick == "drag up" ? "Drop" : "Click", 900);
            BarPaint();
        }

        private void BarPaint() {
            Bar b = TheBar;
            if (b == null) return;
            // BeginInvoke throws when the bar's handle is not made yet or is gone. That is
            // swallowed so that the tracking loop goes on.
            try { b.BeginInvoke((Action)(() => b.Invalidate())); } catch (Exception) { }
        }

        // The bar is shown while dwell or scanning is on, on its own side.
        public void ApplyBar() {
            Bar b = TheBar;
            if (b == null) return;
            bool show = (DwellOn || Scan > 0) && BarSide != "off";   // dwell or scanning
            string side = BarSide;
            string[] items = Items();
            try { b.BeginInvoke((Action)(() => {
                b.Cur = items;
                if (show) { b.DockAt(side); if (!b.Visible) b.Show(); b.Invalidate(); }
                else { if (b.Visible) b.Hide(); }
            })); } catch (Exception) { }
        }

        private void CalibShow(int prog, string msg = "", int side = 0) {
            Calib w = CalibWin;
            // An unchanged progress, message and side is not sent again, so the window's thread is
            // not flooded at frame rate. A negative progress hides the window.
            if (w == null || (prog == calProgShown && msg == calMsgShown && side == calSideShown)) return;
            calProgShown = prog; calMsgShown = msg; calSideShown = side;
            try { w.BeginInvoke((Action)(() => {
                if (prog < 0) { if (w.Visible) w.Hide(); }
                else w.Place(prog, msg, side);
            })); } catch (Exception) { }
        }
        private void BarHover(int hit, int prog) {
            Bar b = TheBar;
            if (b == null || (b.Hover == hit && b.HoverProg == prog)) return;
            b.Hover = hit; b.HoverProg = prog;
            BarPaint();
        }

        // ---- State ---------------------------------------------------------
        public string StateJson() {
            // Numbers use the invariant culture, so decimals always have a point whatever the
            // system's language. Free text goes through Jx; the fixed words are put in as they
            // are.
            lock (gate) { return "{\"ok\":1,\"status\":\"" + Status + "\",\"why\":\"" + Jx(Why) + "\",\"paused\":" + (UserPaused ? 1 : 0) +
                ",\"speed\":" + Speed + ",\"fps\":" + (Fps10 / 10.0).ToString("0.0", CultureInfo.InvariantCulture) +
                ",\"frames\":" + Frames + ",\"detects\":" + Detects + ",\"losses\":" + Losses + ",\"pauses\":" + Pauses +
                ",\"x\":" + (int)PosX + ",\"y\":" + (int)PosY +
                ",\"moved\":" + (int)Math.Round(Math.Sqrt((PosX - StartX) * (PosX - StartX) + (PosY - StartY) * (PosY - StartY))) +
                ",\"sim\":" + (Sim ? 1 : 0) + ",\"dry\":" + (Dry ? 1 : 0) +
                ",\"dwell\":" + (DwellOn ? 1 : 0) + ",\"dwellms\":" + DwellMs + ",\"mode\":\"" + Mode + "\"" +
                ",\"clicksoff\":" + (ClicksOff ? 1 : 0) + ",\"dragging\":" + (Dragging ? 1 : 0) +
                ",\"clicks\":" + Clicks + ",\"lastclick\":\"" + LastClick + "\",\"bar\":\"" + BarSide + "\",\"barshown\":" +
                    ((TheBar != null && TheBar.BH > 0 && (DwellOn || Scan > 0) && BarSide != "off") ? 1 : 0) +
                ",\"scan\":" + Scan + ",\"switches\":" + Switches + ",\"lastswitch\":\"" + LastSwitch + "\",\"items\":\"" + string.Join("|", Items()) + "\"" +
              ",\"cpu\":" + CpuPct.ToString("0.0", CultureInfo.InvariantCulture) + ",\"procms\":" + ProcMs.ToString("0.0", CultureInfo.InvariantCulture) +
                ",\"width\":" + CamWidth +
                ",\"lum\":" + Lum.ToString("0", CultureInfo.InvariantCulture) + ",\"contrast\":" + Contrast.ToString("0", CultureInfo.InvariantCulture) +
              ",\"jitter\":" + Jitter.ToString("0.0", CultureInfo.InvariantCulture) +
              ",\"follow\":\"" + Follow + "\"" +
              ",\"calibrating\":" + (Calibrating ? 1 : 0) + ",\"calibrations\":" + Calibrations +
              ",\"source\":\"" + Source + "\",\"gazepoints\":" + GazePoints +
                ",\"browlong\":\"" + BrowLong + "\",\"browlongs\":" + BrowLongs +
                ",\"browhold\":" + BrowHoldShown + "" +
                ",\"browclick\":" + (BrowClick ? 1 : 0) + ",\"browclicks\":" + BrowClicks + ",\"browstate\":" + gState +
                ",\"brow2\":" + F3(Brow2) + ",\"browmean\":" + BrowMean.ToString("0.0", CultureInfo.InvariantCulture) + ",\"browfound\":" + BrowFound +
                ",\"mouth\":" + F3(Mouth) + ",\"mouthbase\":" + F3(MouthBase) + ",\"brow\":" + F3(Brow) +
              ",\"dotoff\":\"" + DotDx + "," + DotDy + "\",\"words\":\"" + Jx(WordsShown) + "\",\"wordson\":" + (WordsOn ? 1 : 0) +
                ",\"scrollvx\":" + ScrollVx.ToString("0.00", CultureInfo.InvariantCulture) + ",\"scrollvy\":" + ScrollVy.ToString("0.00", CultureInfo.InvariantCulture) +
                ",\"scrollmode\":" + (ScrollMode ? 1 : 0) + ",\"scrollx\":" + ScrollX + ",\"scrolly\":" + ScrollY +
                ",\"magnet\":" + (MagnetOn ? 1 : 0) + ",\"magnetpulls\":" + MagnetPulls + ",\"magnetname\":\"" + Jx(MagnetName) + "\",\"magnetlookups\":" + (TheMagnet != null ? TheMagnet.Lookups : 0) + ",\"magnetms\":" + (TheMagnet != null ? TheMagnet.ResMs.ToString("0", CultureInfo.InvariantCulture) : "0") +
                ",\"steady\":" + Steady + ",\"held\":" + Held +
              ",\"reach\":\"" + ReachText() + "\",\"reachcam\":\"" + Jx(ReachCam) + "\"" +
                ",\"reaching\":" + ReachStep + ",\"reachprog\":" + ReachProg + ",\"reaches\":" + Reaches +
                ",\"calprog\":" + CalProg +
              ",\"caln\":" + CalN + ",\"calresets\":" + CalResets + ",\"face\":" + FaceNow +
              ",\"sinceface\":" + SinceFace +
                ",\"facew\":" + FaceW + ",\"anchors\":" + Anchors +
              ",\"hx\":" + F3(HeadX) + ",\"hy\":" + F3(HeadY) + ",\"hface\":" + HeadFace + "" +
                ",\"marker\":" + MarkHwnd + ",\"markerr\":\"" + Jx(MarkErr) + "\",\"camera\":\"" + Jx(CamDesc) + "\",\"err\":\"" + Jx(Error) + "\"}"; }
        }
        /// <summary>
        /// Nothing needs escaping afterwards: " becomes ', \ becomes / and control characters
        /// become spaces. For example, a"b\c becomes a'b/c. A null gives an empty string.
        /// </summary>
        public static string Jx(string s) {
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (char c in s) {
                if (c == '"') sb.Append('\'');
                else if (c == '\\') sb.Append('/');
                else if (c < 32) sb.Append(' ');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // ---- Marker --------------------------------------------------------
        private void Target(double x, double y, bool on, bool snap) {
            lock (pointerGate) { tgtX = x; tgtY = y; tgtOn = on; if (snap) snapReq = true; }
        }
        private void Show(int state, int prog) {
            string letter = state == 5 ? "↕" : (ClicksOff && DwellOn) ? "off" : Dragging ? "D!" : Mode == "double" ? "2" : Mode == "right" ? "R" : Mode == "drag" ? "D" : "";
            lock (pointerGate) { mkState = state; mkProg = prog; mkLetter = letter; }
        }
        private void PointerLoop(int startX, int startY) {
            int want = startX, wantY = startY;     // where the pointer has been put
            int last = startX, lastY = startY;     // where it was put the time before
            showX = startX; showY = startY;
            int vx = int.MinValue, vy = int.MinValue, vs = -2, vp = -1;   // what the marker shows now
            int pxm = 0, pym = 0;
            string pword = "";
            float pvx = 0, pvy = 0;
            string pm = null;
            // Every 16 ms: move the pointer towards the target, notice a mouse
            // moved by someone else, and hand the marker and the words what
            // they show, only when it would look different.
            while (!Stop) {
                Thread.Sleep(16);
                double ax, ay; bool on; bool snap;
                int st, pr; string le;
                // The snap request is read and cleared under the same lock, so one snap is used
                // exactly once.
                lock (pointerGate) { ax = tgtX; ay = tgtY; on = tgtOn; snap = snapReq; snapReq = false;
                    st = mkState; pr = mkProg; le = mkLetter; }

                // With the pointer as the source, the marker follows it and
                // nothing moves it.
                if (Source == "pointer") { showX = ax; showY = ay; on = false; }
                else if (!Dry) {
                    Native.GetCursorPos(out var cur);
                    // Only a cursor more than 30 px from both the latest put and the one before
                    // counts as moved by someone else. A cursor not yet caught up with the latest
                    // put is not taken for another mouse.
                    if (Math.Abs(cur.X - want) > 30 || Math.Abs(cur.Y - wantY) > 30) {
                        if (Math.Abs(cur.X - last) > 30 || Math.Abs(cur.Y - lastY) > 30) {
                            lock (pointerGate) { mouseMoved = true; movedX = cur.X; movedY = cur.Y; tgtOn = false; }
                            // The pointer is left where the other mouse put it, and the next put
                            // starts from there.
                            showX = want = cur.X; showY = wantY = cur.Y; on = false;   // left where it was, not followed
                        }
                    }
                }
                if (on) {
                    // A snap is taken all at once; otherwise the shown place
                    // catches up a part of the way each tick.
                    if (snap) { showX = ax; showY = ay; }
                    else { showX += (ax - showX) * 0.3; showY += (ay - showY) * 0.3; }
                    int nx = (int)Math.Round(showX), ny = (int)Math.Round(showY);
                    if (!Dry && (nx != want || ny != wantY)) { Native.MoveTo(nx, ny); last = want; lastY = wantY; want = nx; wantY = ny; }
                }

                int mx = (int)Math.Round(showX), my = (int)Math.Round(showY);
                // Scroll speeds are rounded to tenths, so small changes in them do not repaint the
                // marker.
                float vvx = (float)Math.Round(ScrollVx * 10) / 10, vvy = (float)Math.Round(ScrollVy * 10) / 10;
                // A negative state (Show(-1) while something is in the way) leaves the marker as
                // it last was.
                if (st >= 0 && (mx != vx || my != vy || st != vs || pr != vp || le != pm || vvx != pvx || vvy != pvy)) {
                    vx = mx; vy = my; vs = st; vp = pr; pm = le; pvx = vvx; pvy = vvy;
                    Marker m = Mark;
                    if (m != null) try { m.BeginInvoke((Action)(() => { try { m.Place(mx, my, st, pr, le, vvx, vvy); } catch (Exception e) { MarkErr = e.GetType().Name + ": " + e.Message; } })); }
                    catch (Exception e) { MarkErr = e.GetType().Name + ": " + e.Message; }
                }
                // The words, glued to the marker.
                string wt = WordsNow();
                // The words are moved only when they change or when the marker moves while they
                // are shown.
                if (wt != pword || (wt != "" && (mx != pxm || my != pym))) {
                    pword = wt; pxm = mx; pym = my; WordsShown = wt;
                    Words ww = TheWords;
                    if (ww != null) try { ww.BeginInvoke((Action)(() => { try { ww.Place(mx, my, wt); } catch (Exception) { } })); } catch (Exception) { }
                }
            }
        }

        // ---- Gaze points and the pointer as sources -----------------------
        // A made-up gaze: from the middle of the screen it jumps to a new
        // place every three seconds, with a little wobble.
        public static void SimGaze(long now, Rectangle pm, out double x, out double y) {
            double cx = pm.X + pm.Width / 2.0, cy = pm.Y + pm.Height / 2.0;
            // k counts 3 s periods. x swaps between 220 px right and left of the middle, and y
            // steps through -120, 0 and +120 px over three periods.
            long k = now / 3000, t = now % 3000;
            double fromX = cx + ((k - 1) % 2 == 0 ? 220 : -220);
            double fromY = cy + ((k - 1) % 3 - 1) * 120;
            double toX = cx + (k % 2 == 0 ? 220 : -220);
            double toY = cy + (k % 3 - 1) * 120;
            // In C# the remainder of a negative number is negative. For k = 0, (k - 1) % 3 - 1
            // would give -2, outside the pattern, so the first period starts from the middle
            // instead.
            if (k == 0) { fromX = cx; fromY = cy; }
            // The jump to the next place takes 150 ms. The sine and cosine add a wobble of up to 6
            // px.
            double f = Math.Min(1, t / 150.0);
            x = fromX + (toX - fromX) * f + Math.Sin(now * 0.013) * 6;
            y = fromY + (toY - fromY) * f + Math.Cos(now * 0.017) * 6;
        }

        // The loop for a source other than the camera: the pointer itself
        // (moved by an eye tracker or something else), or pushed gaze points.
        private void RunGaze() {
            bool pointer = Source == "pointer";
            CamDesc = pointer ? "the pointer (an eye tracker or something else moves it)" : "gaze points" + (Sim ? " (made up)" : "");
            CamWidth = 0;
            var scr = Screen.PrimaryScreen.Bounds;
            Native.POINT p;
            if (Dry || Sim) { p.X = scr.X + scr.Width / 2; p.Y = scr.Y + scr.Height / 2; }
            else Native.GetCursorPos(out p);
            StartX = PosX = p.X; StartY = PosY = p.Y;
            int startX = p.X, startY = p.Y;
            new Thread(() => PointerLoop(startX, startY)) { IsBackground = true }.Start();
            dwell.Radius = GazeRadius;
            dwell.ArmDist = 80;
            dwell.Init(PosX, PosY, 0);
            var fX = new OneEuro(0.8, 0.01);
            var fY = new OneEuro(0.8, 0.01);
            long prevFrame = 0, pauseUntil = 0, last5 = 0, blockedAt = -5000;
            int frames5 = 0;
            string blocked = "";
            Calibrating = false;
            Log.Line("source: " + CamDesc + (Dry ? " (dry)" : ""));
            while (!Stop) {
                Thread.Sleep(16);
                long now = Clock.ElapsedMilliseconds;
                // Frame times are clamped to 10..200 ms, so a stall or a burst does not upset the
                // filters.
                double dt = Math.Max(0.01, Math.Min(0.2, (now - prevFrame) / 1000.0));
                prevFrame = now;
                Frames++; frames5++;
                // Frames a second, times ten: 31 frames in 1000 ms gives 310, shown as 31.0.
                if (now - last5 >= 1000) { Fps10 = (int)(frames5 * 10000L / Math.Max(1, now - last5)); frames5 = 0; last5 = now; }
                if (now - blockedAt >= 1000) { blocked = Native.Blocked(); blockedAt = now; }
                double px, py; bool fresh;
                if (Sim) { SimGaze(now, scr, out px, out py); fresh = true; if (pointer) GazePoints++; }
                else if (pointer) { Native.POINT c; Native.GetCursorPos(out c); px = c.X; py = c.Y; fresh = true; }
                else { lock (gzLock) { px = gzX; py = gzY; fresh = now - gzAt < 500; } }
                // Nothing here to calibrate: the request is dropped.
                if (RecentreAsked || CalibAsked) { RecentreAsked = false; CalibAsked = false; }
                bool mm; int nx, ny;
                lock (pointerGate) { mm = mouseMoved; mouseMoved = false; nx = movedX; ny = movedY; }
                // When the pointer is the source, the pointer loop never reports it as moved by
                // someone else, so there is no pause for it.
                if (mm && !pointer) {
                    pauseUntil = now + 2000; PosX = nx; PosY = ny;
                    lock (gate) { Pauses++; }
                }
                string why = UserPaused ? "paused" : blocked != "" ? blocked
                    : now < pauseUntil ? "the mouse moved"
                    : !fresh ? "no gaze" : "";
                Why = why;
                if (why != "") {
                    Status = why == "no gaze" ? "nogaze" : "paused";
                    fX.Reset(); fY.Reset();
                    dwell.Hold(PosX, PosY, now);
                    Release();
                    BarHover(-1, 0);
                    Target(PosX, PosY, false, false);
                    Show(blocked == "" ? (why == "no gaze" ? 2 : 1) : -1, 0);
                } else {
                    Status = "following";
                    if (pointer) {
                        PosX = px; PosY = py;
                        Target(PosX, PosY, false, false);
                    } else {
                        var desk = Native.Desk();
                        // The filtered point is kept on the desktop. Right and Bottom are
                        // exclusive, hence the - 1.
                        PosX = Math.Max(desk.Left, Math.Min(desk.Right - 1, fX.Filter(px, dt)));
                        PosY = Math.Max(desk.Top, Math.Min(desk.Bottom - 1, fY.Filter(py, dt)));
                        Target(PosX, PosY, true, false);
                    }
                    DwellAt(now, false);
                }
            }
        }

        // ---- The loop ------------------------------------------------------
        private void DwellAt(long now, bool browFire = false) {
            int ix = (int)Math.Round(PosX), iy = (int)Math.Round(PosY);
            // A brow click acts on what is under the pointer, and the dwell
            // starts afresh; while a raise holds the pointer, dwell waits.
            if (browFire) {
                Bar gb = TheBar;
                int g = gb != null && (DwellOn || Scan > 0) ? gb.HitScreen(ix, iy) : -1;
                if (g >= 0) { var gc = gb.Cur; if (g < gc.Length) PickName(gc[g]); }
                else if (!ClicksOff) Click();
                BrowClicks++; browFlashAt = now;
                Log.Line("brows: click (" + (g >= 0 ? "the bar" : ClicksOff ? "clicks are off" : LastClick) + ")");
                // The dwell restarts after a brow click, so a dwell already under way does not
                // click the same place again.
                dwell.Init(PosX, PosY, now);
            } else if (BrowFrozen) dwell.Hold(PosX, PosY, now);
            int prog = 0;
            if (DwellOn || Scan > 0) {
                Bar b = TheBar;
                int hit = b != null ? b.HitScreen(ix, iy) : -1;
                // Off the bar with clicks off, or with only switches, nothing counts.
                if (hit < 0 && (ClicksOff || !DwellOn)) dwell.Hold(PosX, PosY, now);
                else {
                    // The bar needs 60 % of the dwell time, never less than 400 ms. For example,
                    // 1200 ms gives 720 and 600 ms gives 400.
                    dwell.Ms = hit >= 0 ? Math.Max(400, DwellMs * 6 / 10) : DwellMs;   // the bar is a larger target, so shorter work
                    if (dwell.Step(PosX, PosY, now)) {
                        if (hit >= 0) {
                            var names = b.Cur; string n = hit < names.Length ? names[hit] : "";
                            if (n != "") PickName(n);
                            // "Next" (two switches) is the one to move on again from.
                            if (n == "next") dwell.Again(PosX, PosY, now);
                        }
                        else Click();
                    }
                    prog = (int)Math.Round(dwell.Progress * 100);
                }
                BarHover(hit, hit >= 0 ? prog : 0);
                // On the bar the marker shows no progress; BarHover has given it to the bar.
                if (hit >= 0) prog = 0;   // the bar shows its own progress
            }
            int held = BrowHoldProg(now);
            BrowHoldShown = held;
            if (held >= 0) { Say("Keep holding: " + LongLabel(BrowLong), 250); }
            // A held long raise is sent as a negative progress, -(1 + held), so 0 % becomes -1.
            // This keeps it apart from a dwell progress of 0..100.
            Show(BrowRing(now), held >= 0 ? -(1 + held) : prog);
        }

        public void Run() {
            if (Source != "camera") { try { RunGaze(); } catch (Exception e) { Error = e.GetType().Name + ": " + e.Message; Status = "error"; Log.Line("stopped: " + Error); } return; }
            // A long-raise simulation needs raises too, so it turns on SimBrows as well.
            var cam = new Cam { Sim = Sim, SimBlack = SimBlack, SimLum = SimLum, SimBrows = SimBrows || SimBrowsLong,
                SimBrowsLong = SimBrowsLong, WantW = WantW };
            try {
                try { cam.Open(); } catch (Exception e) { Error = e.Message; Status = "error"; Log.Line("the camera did not open: " + e.Message); return; }
                CamDesc = cam.Desc;
                // What the camera gave back, not what was asked for.
                CamWidth = Sim ? 640 : cam.Width;
                // A reach recorded with another camera is thrown away and
                // measured again; one with no camera recorded is kept.
                string cam1 = CamDesc.Split(',')[0].Trim();
                if (HasReach && ReachGivenCam != "" && !string.Equals(ReachGivenCam, cam1, StringComparison.OrdinalIgnoreCase)) {
                    ReachL = ReachR = ReachU = ReachD = -1;
                    Log.Line("reach: measured with " + ReachGivenCam + ", this is " + cam1 + ": measured again");
                }
                // ReachCam is filled only when a reach has survived the check above.
                ReachCam = HasReach ? cam1 : "";
                // A first calibration offers a reach by itself only when there is none and the
                // camera is not simulated.
                AutoReach = !HasReach && !Sim;
                var prevCpu = Process.GetCurrentProcess().TotalProcessorTime;
                long prevCpuT = 0;
                Log.Line("camera: " + cam.Desc + (Sim ? " (sim)" : "") + (Dry ? " (dry)" : ""));
                Native.POINT p;
                if (Dry)
                {
                    // A dry run starts from the middle of the screen.
                    var scr = Screen.PrimaryScreen.Bounds;
                    p.X = scr.X + scr.Width / 2; p.Y = scr.Y + scr.Height / 2;
                }
                else Native.GetCursorPos(out p);
                StartX = PosX = p.X; StartY = PosY = p.Y;
                int startX = p.X, startY = p.Y;
                new Thread(() => PointerLoop(startX, startY)) { IsBackground = true }.Start();
                dwell.Init(PosX, PosY, 0);

                const long calMs = 1200;        // how long the head is held still to calibrate
                const int calMin = 5;           // and in how many frames at least
                double lastX = 0, lastY = 0;
                bool have = false;
                double smX = 0, smY = 0;        // filtered (screen pixels)
                OneEuro fX = new OneEuro(0.5, 8.4), fY = new OneEuro(0.5, 8.4);
                double cx = 0, cy = 0;          // the centre the cursor is measured from: set by calibrating
                double calW = 140;              // the face's width there
                bool haveRef = false;
                double holdX = 0, holdY = 0;
                bool holding = false;
                var hold = new Hold();
                int magnetSeq = 0; bool magnetDone = false;   // the magnet's question, once per rest
                double mpX = 0, mpY = 0;
                bool magnetGot = false;                       // and its answer, taken when it is there
                long calStart = 0, calGo = 0, prevFrame = 0;
                int calGot = 0;
                double calSumX = 0, calSumY = 0, calSumW = 0, calHx = 0, calHy = 0;
                long pauseUntil = 0, lastFace = 0, darkSince = -1, prevCalPrint = -1000;
                long reachStart = 0, reachHeld = -1;
                double reachHeldX = 0, reachHeldY = 0;
                // Index 0 is unused, so that ReachStep 1..4 indexes directly, as in ReachSides.
                var reachV = new double[5];
                var reachSk = new int[5];
                long prevReachPrint = 0;
                bool reachWaiting = true;

                var prevT = Stopwatch.StartNew();
                long last5 = 0; int frames5 = 0;
                // What is in the way (asked for once a second), and the
                // reason last logged.
                string blocked = ""; long blockedAt = -5000;
                string prevWhy = "";
                long now = 0;
                while (!Stop) {
                    // No new frame: wait 4 ms and ask again.
                    if (!cam.Next(out bool ok, out double ex, out double ey, out double fw)) { Thread.Sleep(4); continue; }
                    now = prevT.ElapsedMilliseconds;
                    double dt = Math.Max(0.01, Math.Min(0.2, (now - prevFrame) / 1000.0));   // actual frame time, not the one it is set for
                    prevFrame = now;
                    Frames++; frames5++;
                    if (now - last5 >= 1000) { Fps10 = (int)(frames5 * 10000L / Math.Max(1, now - last5)); frames5 = 0; last5 = now; }
                    // CPU, every five seconds.
                    if (now - prevCpuT >= 5000) {
                        var c = Process.GetCurrentProcess().TotalProcessorTime;
                        // Process time over wall time, summed over all threads, so it can pass 100
                        // on several cores. For example, 600 ms of processor in 5000 ms is 12 %.
                        if (prevCpuT > 0 || now > 0) CpuPct = (c - prevCpu).TotalMilliseconds * 100.0 / Math.Max(1, now - prevCpuT);
                        prevCpu = c; prevCpuT = now;
                    }
                    ProcMs = cam.ProcMs; Lum = cam.Lum; Contrast = cam.Contrast;
                    Mouth = cam.Mouth; MouthBase = cam.MouthBase; Brow = cam.Brow; Brow2 = cam.Brow2;
                    BrowMean = cam.BrowMean; BrowFound = cam.BrowFound;
                    // Counts from the camera thread, shown here.
                    lock (gate) { Detects = cam.Detects; Losses = cam.Losses; }
                    if (now - blockedAt >= 1000) { blocked = Native.Blocked(); blockedAt = now; }
                    // A dark picture counts only after a second of it; then
                    // the face is forgotten, so that a lit face is found again.
                    bool dark = cam.Lum >= 0 && cam.Lum < 8 && cam.Contrast < 4;
                    if (!dark) darkSince = -1; else if (darkSince < 0) darkSince = now;
                    bool darkConfirmed = darkSince >= 0 && now - darkSince >= 1000;
                    // The face found before the dark is forgotten, so a lit face is searched for
                    // afresh.
                    if (darkConfirmed) { ok = false; cam.Forget(); }
                    if (ok) lastFace = now;
                    FaceNow = ok ? 1 : 0;
                    // Capped so that the count stays in an int after a long time without a face.
                    SinceFace = (int)Math.Min(99999, now - lastFace);
                    if (ok) FaceW = (int)fw;
                    if (cam.Anchored) Anchors++;
                    if (ok) {
                        // Near means within 6 % of the calibrated face width on each axis: 8.4 px
                        // for the default width of 140.
                        if (have) cam.NearCentre = Math.Abs(ex - lastX) < 0.06 * calW && Math.Abs(ey - lastY) < 0.06 * calW;
                    }
                    // A recentre is carried out as a calibration.
                    if (RecentreAsked) { RecentreAsked = false; CalibAsked = true; }
                    // Something else moved the mouse: paused for two seconds,
                    // resuming from where it is now.
                    bool mm; int nx, ny;
                    lock (pointerGate) { mm = mouseMoved; mouseMoved = false; nx = movedX; ny = movedY; }
                    if (mm) {
                        // Dropping have means the next relative move is not measured against a
                        // head position from before the pause.
                        pauseUntil = now + 2000; PosX = nx; PosY = ny; have = false;
                        holding = false;
                        lock (gate) { Pauses++; }
                    }

                    string why = UserPaused ? "paused" : blocked != "" ? blocked
                        : darkConfirmed ? "the camera's picture is black"
                        : now < pauseUntil ? "the mouse moved"
                        : now - lastFace > 2000 ? "no face" : "";
                    // Paused by a held raise: a raise held again resumes.
                    if (!UserPaused) { pzAt = -1; pzArmed = false; }
                    if (why == "paused" && UserPaused && BrowClick && BrowLong == "pause") {
                        // The eyebrows must come down once before a raise counts
                        if (ok) {
                            // The eyebrows must go down once before a raise can resume. Otherwise
                            // the raise that paused, still held, would resume at once.
                            if (Brow2 > BrowStart) pzArmed = true;
                            if (pzArmed && Brow2 < BrowFire) {
                                if (pzAt < 0) pzAt = now;
                                else if (now - pzAt >= BrowLongMs) {
                                    // State 2 makes BrowStep wait for the brows to come down, so
                                    // the raise that resumed is not also taken as a click or a
                                    // long.
                                    UserPaused = false; pzAt = -1; gState = 2; browLongFlashAt = now;
                                    Log.Line("brows: held: resume");
                                    Say("Resumed", 900);
                                    why = "";
                                }
                            } else pzAt = -1;
                        }
                    }
                    if (why != prevWhy) { Log.Line("why: [" + why + "]" + (Calibrating ? " while calibrating at " + CalProg + " %" : "")); prevWhy = why; }
                    Why = why;
                    if (why != "") {
                        Status = why == "no face" ? "noface" : darkConfirmed && why == "the camera's picture is black" ? "dark" : "paused";
                        // Everything that could move, click or hold a button is stopped before the
                        // frame is skipped.
                        gState = 0; gDownAt = -1;          // no face, no held brow
                        ScrollVx = ScrollVy = 0;   // nothing is being steered
                        have = false; smX = smY = 0;
                        fX.Reset(); fY.Reset();
                        holding = false;
                        dwell.Hold(PosX, PosY, now);   // nothing counts towards a click
                        Release();
                        BarHover(-1, 0);
                        Target(PosX, PosY, false, false);
                        Show(blocked == "" ? (why == "no face" || darkConfirmed ? 2 : 1) : -1, 0);
                        // Asked for with no face yet: the hold starts when there
                        // is one. One already begun starts again.
                        if (Calibrating || CalibAsked) {
                            // While paused, a calibration restarts its counters every frame. The
                            // hold therefore begins only once there is a face.
                            if (CalibAsked) {
                                CalibAsked = false; Calibrating = true;
                                calStart = calGo = now; calGot = 0; calSumY = calSumX = calSumW = 0;
                            }
                            calStart = calGo = now; calGot = 0; calSumY = calSumX = calSumW = 0;
                            CalProg = 0; CalibShow(0, darkConfirmed ? "The camera sees only black: open its privacy shutter or press its camera key" : why == "no face" ? "Looking for your face: sit in front of the camera, with light on your face" : "Paused: " + why);
                        }
                        continue;
                    }
                    Status = "following";
                    // Asked for: put into effect now there is a face.
                    if (CalibAsked) { CalibAsked = false; Calibrating = true; calStart = calGo = now; calGot = 0; calSumY = calSumX = calSumW = 0; BarPaint(); }
                    if (Calibrating) {
                        Status = "calibrating";
                        if (ok && !cam.Anchored) {
                            // Still: within 4 % of the face's width, so that
                            // the size of the face in the frame does not matter.
                            if (calGot > 0 && (Math.Abs(ex - calHx) + Math.Abs(ey - calHy)) > 0.04 * fw)
                                { calGot = 0; calSumY = calSumX = calSumW = 0; calStart = now; CalResets++; }
                            if (calGot == 0) { calHx = ex; calHy = ey; calStart = now; } calGot++; calSumX += ex; calSumY += ey; calSumW += fw;
                        } else if (!ok) { calGot = 0; calSumY = calSumX = calSumW = 0; calStart = now; }
                        // For example, 600 ms of a 1200 ms hold gives 50.
                        int prog = calGot > 0 ? (int)Math.Min(100, (now - calStart) * 100L / calMs) : 0;
                        CalProg = prog; CalN = calGot;
                        CalibShow(CalProg, calGot > 0 ? "" : "Looking for your face...");
                        if (now - prevCalPrint >= 1000) {
                            prevCalPrint = now;
                            Log.Line("calibrating: " + CalProg + " % still=" + calGot + " face=" + (ok ? 1 : 0) + " anchored=" + (cam.Anchored ? 1 : 0) + " facew=" + (int)fw
                                + " resets=" + CalResets + " detects=" + cam.Detects + " losses=" + cam.Losses + " fps=" + (Fps10 / 10.0).ToString("0.0", CultureInfo.InvariantCulture));
                        }
                        Target(PosX, PosY, false, false);
                        // Held still long enough, or, after eight seconds, whatever it has.
                        bool longEnough = now - calStart >= calMs && calGot >= calMin;   // long enough, and still enough
                        // calGo is not reset when stillness breaks. The 8 s therefore runs from
                        // the request, and takes whatever still frames there are.
                        bool timedOut = now - calGo > 8000 && calGot > 0;
                        if (longEnough || timedOut) {
                            // The face width is kept at 20 or more, because every later offset is
                            // divided by it.
                            cx = calSumX / calGot; cy = calSumY / calGot; calW = Math.Max(20, calSumW / calGot); haveRef = true;
                            cam.SetReference();
                            var scr = Screen.PrimaryScreen.Bounds;
                            // The head's resting position becomes the middle of the primary
                            // screen, and the pointer jumps there.
                            PosX = scr.X + scr.Width / 2; PosY = scr.Y + scr.Height / 2;
                            Target(PosX, PosY, true, true);
                            // Where the dot is actually shown, rather than assuming
                            // its centre is the window's centre.
                            if (CalibWin != null && CalibWin.Side == 0 && CalibWin.DotScreen.X != 0)
                            {
                                DotDx = CalibWin.DotScreen.X - (int)PosX;
                                DotDy = CalibWin.DotScreen.Y - (int)PosY;
                                Log.Line("calibration dot " + CalibWin.DotScreen.X + "," + CalibWin.DotScreen.Y + ", the pointer " + (int)PosX + "," + (int)PosY);
                            }
                            have = false; smX = smY = 0;
                            fX.Reset(); fY.Reset(); holding = false;
                            dwell.Init(PosX, PosY, now);
                            Calibrating = false; Calibrations++; Status = "following";
                            CalibShow(-1);
                            BarPaint();
                            Log.Line("calibrated");
                            // Scrolling measures its tilt from this new centre, and is allowed
                            // only once one exists.
                            scrHaveBase = false;        // scrolling bases itself from here
                            Neutral = true;             // scrolling needs the centre first
                            if (AutoReach && Follow == "point")
                                { AutoReach = false; ReachAsked = true; }   // only a first calibration offers a reach by itself
                        }
                        // While calibrating the mouse is given no motion.
                        Show(0, 0);
                    } else {
                        // A guided reach round, after a calibration
                        if (ReachAsked) {
                            // A reach asked for before any calibration stays asked until there is
                            // one.
                            if (haveRef) { ReachAsked = false; ReachCancel = false; ReachStep = 1; reachStart = now; reachHeld = -1;
                                reachV = new double[] { -1, -1, -1, -1, -1 }; reachSk = new int[5]; Log.Line("reach: started"); }
                        }
                        if (ReachStep > 0) {
                            Status = "reaching";
                            bool done = false;
                            if (ReachCancel) {
                                // Cancelled: the old ones are kept
                                ReachCancel = false; ReachStep = 0; ReachProg = 0;
                                CalibShow(-1);
                                Log.Line("reach: cancelled");
                                Target(PosX, PosY, true, true);
                                dwell.Init(PosX, PosY, now); Status = "following";
                                // A cancel skips the rest of the frame, so nothing from the round
                                // is recorded.
                                continue;
                            }
                            if (ok && !cam.Anchored) {
                                // Offsets from the calibrated centre, in face widths, so they do
                                // not depend on how far the head is from the camera.
                                double ox = (ex - cx) / calW, oy = (ey - cy) / calW;      // head-relative, in face widths
                                // Each side's measure is positive when the head turns towards that
                                // side: +ox left, -ox right, -oy top, +oy bottom.
                                double along = ReachStep == 1 ? ox : ReachStep == 2 ? -ox : ReachStep == 3 ? -oy : oy;
                                // The head counts as held while it stays within 0.02 face widths,
                                // counting both axes together. A larger move restarts the 700 ms.
                                if (reachHeld < 0 || (Math.Abs(ox - reachHeldX) + Math.Abs(oy - reachHeldY)) > 0.02)
                                    { reachHeldX = ox; reachHeldY = oy; reachHeld = now; }
                                // Progress counts only once the turn is past 0.04 face widths. It
                                // runs over 700 ms, so 350 ms held shows 50.
                                ReachProg = along > 0.04 ? (int)Math.Min(100, (now - reachHeld) * 100 / 700) : 0;
                                if (now - prevReachPrint >= 500) {
                                    prevReachPrint = now;
                                    Log.Line("reach " + ReachSides[ReachStep] + ": offset " + F3(ox) + "," + F3(oy) + " along " + F3(along) + " held " + (reachHeld >= 0 ? now - reachHeld : 0) + " ms");
                                }
                                // A turn held the other way is worth saying, once per side.
                                if (along < -0.06 && now - reachHeld >= 700 && reachSk[ReachStep] == 0) {
                                    reachSk[ReachStep] = 1;
                                    Log.Line("reach " + ReachSides[ReachStep] + ": a turn held the OTHER way (" + F3(along) + "): the patch jumped, or the camera is mirrored");
                                }
                                // A turn held still for 0.7 s is this side's reach.
                                if (along > 0.04 && now - reachHeld >= 700) { reachV[ReachStep] = along; done = true; }
                            } else if (now - prevReachPrint >= 500) {
                                prevReachPrint = now;
                                Log.Line("reach " + ReachSides[ReachStep] + ": " + (ok ? "the patch was put back on the face (" + cam.PutBacks + " so far)" : "no face"));
                            }
                            // A side with no turn held within ReachTimeout (7000 ms unless set) is
                            // skipped and left at -1.
                            if (!done && now - reachStart > ReachTimeout) { Log.Line("reach: " + ReachSides[ReachStep] + " skipped (no turn held)"); done = true; }
                            if (done) {
                                ReachStep++; reachStart = now; reachHeld = -1; ReachProg = 0;
                                if (ReachStep <= 4) reachWaiting = true;    // on with this one, even if the last went unmeasured
                                if (ReachStep > 4) {
                                    ReachStep = 0;
                                    // A turn outside 0.05..0.35 face widths left and right, or
                                    // 0.03..0.30 up and down, is dropped as implausible.
                                    for (var w = 1; w <= 4; w++) { double lo = w <= 2 ? 0.05 : 0.03, hi = w <= 2 ? 0.35 : 0.30; if (reachV[w] > 0 && (reachV[w] < lo || reachV[w] > hi)) { Log.Line("reach: " + ReachSides[w] + " " + F3(reachV[w]) + " is not a plausible turn: not used"); reachV[w] = -1; } }
                                    // If any side was measured, all four are replaced together,
                                    // and unmeasured sides become -1. If none was measured, the
                                    // old reach stays.
                                    if (reachV[1] > 0 || reachV[2] > 0 || reachV[3] > 0 || reachV[4] > 0) { ReachL = reachV[1]; ReachR = reachV[2]; ReachU = reachV[3]; ReachD = reachV[4]; ReachCam = CamDesc.Split(',')[0].Trim(); Reaches++; }
                                    Log.Line("reach: " + ReachText() + " (left, right, up, down in face widths); the centre again");
                                    // The reach round ends with a fresh calibration, so the centre
                                    // is the head's rest after turning.
                                    CalibAsked = true; Status = "calibrating"; continue;   // recalibrate after it
                                }
                            }
                            CalibShow(ReachProg, "", ReachStep);
                            if (reachWaiting && CalibWin != null && CalibWin.Side == ReachStep) { reachWaiting = false; Log.Line("reach " + ReachSides[ReachStep] + ": the dot at " + CalibWin.DotScreen.X + "," + CalibWin.DotScreen.Y); }   // when this side's dot is up
                            Target(PosX, PosY, false, false);
                            dwell.Hold(PosX, PosY, now);
                            Show(0, 0);
                        }
                        else if (ScrollMode && haveRef) {
                            // The pointer is held; the tilt from where the head
                            // was when scrolling began turns the wheel.
                            Status = "scrolling";
                            scrWasOn = true;
                            if (!scrHaveBase) {
                                if (ok && !cam.Anchored) { scrBaseX = (ex - cx) / calW; scrBaseY = (ey - cy) / calW; scrFx = scrFy = 0; scrAccX = scrAccY = 0;
                                    scrHaveBase = true; scrStillSince = now; scrUsed = false;
                                    // A scroll picked on the bar scrolls at the last resting place
                                    // off the bar, not on the bar itself.
                                    if (offBarX >= 0) { PosX = offBarX; PosY = offBarY; }   // a scroll picked on the bar scrolls where the pointer was before
                                    Log.Line("scroll: from " + (int)PosX + "," + (int)PosY); }
                            } else if (ok && !cam.Anchored) {
                                // Each frame the smoothed tilt moves 0.3 of the way towards the
                                // lean measured from the base. A sudden lean therefore reaches
                                // about 83 % of its size after five frames.
                                scrFx += 0.3 * ((ex - cx) / calW - scrBaseX - scrFx);
                                scrFy += 0.3 * ((ey - cy) / calW - scrBaseY - scrFy);
                                double vy = ScrollRate(scrFy, Speed), vx = ScrollRate(-scrFx, Speed);
                                // A lean of 1 is far past the dead zone and the scale, so this is
                                // the capped rate. Dividing by it puts ScrollVx and ScrollVy in
                                // -1..1. The floor of 1 keeps the division away from zero.
                                double mx = Math.Max(1, ScrollRate(1, Speed));
                                ScrollVy = (float)(vy / mx); ScrollVx = (float)(vx / mx);   // for the arrows: full scale = 1
                                // A lean downwards (vy > 0) adds a negative amount. A negative
                                // wheel delta scrolls down in Windows, which matches the "down"
                                // the words give for ScrollVy > 0.
                                scrAccY += -vy * dt; scrAccX += vx * dt;
                                // Only whole multiples of 120, one wheel notch, are sent; the
                                // remainder stays in the accumulator for later frames. For
                                // example, at 509 a second and 33 ms frames about 17 builds up
                                // each frame, so a notch goes out every seventh or eighth frame.
                                int sy = (int)(scrAccY / 120) * 120, sx = (int)(scrAccX / 120) * 120;
                                if (sy != 0) { scrAccY -= sy; if (!Dry) Native.Wheel(sy, false); ScrollY += sy; }
                                if (sx != 0) { scrAccX -= sx; if (!Dry) Native.Wheel(sx, true); ScrollX += sx; }
                                // With the head back in the middle, scrolling turns itself off.
                                // This takes 6 s if it has not scrolled yet, and 2.5 s once it
                                // has, so a first try gets longer to start.
                                if (vy == 0 && vx == 0) { if (now - scrStillSince >= (scrUsed ? 2500 : 6000)) { ScrollMode = false; Log.Line("scroll: off (still)"); BarPaint(); } }
                                else { scrStillSince = now; scrUsed = true; }
                            }
                            // BrowStep still has to run in this mode, so that its state does not
                            // stick. Any raise it reports, a click or a long one, only ends
                            // scrolling here.
                            if (ok && BrowStep(now) != 0) { ScrollMode = false; Log.Line("scroll: off (eyebrows)"); BarPaint(); }   // any eyebrow gesture ends it
                            if (!ScrollMode) Status = "following";
                            Target(PosX, PosY, true, false);
                            dwell.Hold(PosX, PosY, now);
                            BarHover(-1, 0);
                            Show(ScrollMode ? 5 : 0, 0);
                        } else {
                            // Leaving scrolling resets the filters, the steadying and the dwell,
                            // so the first pointing frame does not jump or click.
                            if (scrWasOn) { scrWasOn = false; scrHaveBase = false; ScrollVx = ScrollVy = 0;
                                fX.Reset(); fY.Reset(); holding = false; dwell.Init(PosX, PosY, now);
                                Say("Pointing again", 900); }
                            var dm = Native.Desk();   // the whole desktop, not one monitor
                            HeadFace = (ok && haveRef) ? 1 : 0;
                            // Follow mode "point": the position is where the head
                            // points, measured from the calibration; no rate, so
                            // no drift.
                            if (Follow == "point" && haveRef) {
                                if (ok) {
                                    var pm = Screen.PrimaryScreen.Bounds;
                                    // The head offset is filtered in face widths, before it is
                                    // mapped to the screen.
                                    double hx = fX.Filter((ex - cx) / calW, dt), hy = fY.Filter((ey - cy) / calW, dt);
                                    HeadX = hx; HeadY = hy;
                                    double qx, qy;
                                    if (HasReach) Track.PointMapReach(hx, hy, Speed, pm, ReachL, ReachR, ReachU, ReachD, out qx, out qy);
                                    else Track.PointMap(hx, hy, Speed, pm, out qx, out qy);
                                    // A new rest starts with no accessibility answer.
                                    if (!holding) { holdX = qx; holdY = qy; holding = true; hold.Reset(); magnetDone = false; magnetGot = false; MagnetName = ""; }
                                    if (Steady > 0) {
                                        hold.H = Hold.ZoneFor(Steady, pm.Width);
                                        hold.Step(qx, qy, now, out holdX, out holdY);
                                        Held = hold.Moving ? 0 : 1;
                                        // The accessibility query: once per rest, where the
                                        // point is, and only used if the point is still
                                        // near what it found when the answer comes back.
                                        if (MagnetOn && TheMagnet != null && Held == 1)
                                        {
                                            // R is 2.5 % of the screen width, at least 24 px: 48
                                            // on a screen 1920 wide. The query is asked within
                                            // R/2.
                                            double R = Math.Max(24, pm.Width * 0.025);
                                            // Each rest asks with a new number, and only the
                                            // answer under that number is read.
                                            if (!magnetDone) { magnetSeq++; magnetDone = true; magnetGot = false; TheMagnet.Ask(holdX, holdY, R * 0.5, magnetSeq); }
                                            else if (!magnetGot && TheMagnet.Result(magnetSeq, out var mr, out var mn) && !mr.IsEmpty)
                                            {
                                                double mkx = mr.X + mr.Width / 2.0, mky = mr.Y + mr.Height / 2.0;
                                                Rectangle win = Rectangle.Inflate(mr, (int)(R * 0.5), (int)(R * 0.5));
                                                // An answer is taken only if its centre is within 2R
                                                // of the point, and the point lies inside its
                                                // rectangle widened by R/2 on each side.
                                                if (Math.Sqrt((mkx - holdX) * (mkx - holdX) + (mky - holdY) * (mky - holdY)) <= R * 2 && win.Contains((int)holdX, (int)holdY))
                                                {
                                                    magnetGot = true; mpX = mkx; mpY = mky; MagnetName = mn; MagnetPulls++;
                                                    Log.Line("magnet: " + mn + " (" + TheMagnet.ResMs.ToString("0") + " ms)");
                                                    // The words after the first space of the name are
                                                    // what is said, cut to 40 characters.
                                                    string ttl = mn.Contains(" ") ? mn.Substring(mn.IndexOf(' ') + 1).Trim() : "";
                                                    if (ttl != "") Say("→ " + (ttl.Length > 40 ? ttl.Substring(0, 40) + "…" : ttl), 1400);
                                                }
                                            }
                                            // While the answer holds, the rest is pulled to the
                                            // centre of what was found.
                                            if (magnetGot) { holdX = mpX; holdY = mpY; }
                                        }
                                        else if (Held == 0) { magnetDone = false; magnetGot = false; MagnetName = ""; }   // a new resting place, another chance
                                    } else
                                    {
                                        // With steadying off, the band is 0.5 % of the screen
                                        // width, at least 4 px: 9.6 on a screen 1920 wide.
                                        Track.Band(ref holdX, ref holdY, qx, qy, Math.Max(4, pm.Width * 0.005));
                                        Held = 0;                         // off: nothing is there to be seen as not moving
                                    }
                                    PosX = holdX; PosY = holdY;
                                }
                                // Dropping have means a switch to relative following does not
                                // measure from an old head position.
                                have = false;
                            } else
                            {
                                double dx = 0, dy = 0;
                                if (ok) {
                                    if (have && !cam.Anchored) {
                                        // A face 70 px wide doubles the movement. The floor of 40
                                        // caps the gain at 3.5.
                                        double scale2 = 140.0 / Math.Max(40, fw);   // the same movement whatever the face's size in the frame
                                        Track.Map((ex - lastX) * scale2, (ey - lastY) * scale2, Track.GainFor(Speed), out dx, out dy);
                                    }
                                }
                                if (ok) { lastX = ex; lastY = ey; have = true; }
                                // Smoothed, so the head's shake does not shake the cursor.
                                smX += 0.5 * (dx - smX);
                                smY += 0.5 * (dy - smY);
                                PosX = Math.Max(dm.Left, Math.Min(dm.Right - 1, PosX + smX));
                                PosY = Math.Max(dm.Top, Math.Min(dm.Bottom - 1, PosY + smY));
                            }

                            // The eyebrows only while there is a face.
                            if (!ok) { gState = 0; gDownAt = -1; }
                            // A short raise is a click, a long one does the chosen long action
                            int brow = ok ? BrowStep(now) : 0;
                            bool browFire = brow == 1;
                            if (brow == 2) BrowLongDo(now);
                            // The last resting place off the bar, where a scroll
                            // picked on the bar will scroll.
                            var gb = TheBar;
                            // Only a resting place off the bar is kept. With steadying off, or
                            // when not following the point, every place off the bar counts.
                            if ((gb == null || gb.HitScreen((int)PosX, (int)PosY) < 0)
                                && (Held == 1 || Follow != "point" || Steady == 0))
                                { offBarX = PosX; offBarY = PosY; }
                            // The pointer is pinned only after the new position is worked out, so
                            // the filters keep following the head during a raise.
                            if (BrowFrozen) { PosX = gx; PosY = gy; }
                            Target(PosX, PosY, true, false);
                            // Jitter is the root-mean-square distance of the last 30 positions
                            // from their mean. It is worked out only once 30 have been collected.
                            jx[jn % 30] = PosX; jy[jn % 30] = PosY; jn++;
                            if (jn >= 30) {
                                double mxx = 0, myy = 0, v = 0;
                                for (int k = 0; k < 30; k++) { mxx += jx[k]; myy += jy[k]; }
                                mxx /= 30; myy /= 30;
                                for (int k = 0; k < 30; k++) v += (jx[k] - mxx) * (jx[k] - mxx) + (jy[k] - myy) * (jy[k] - myy);
                                Jitter = Math.Sqrt(v / 30);
                            }

                            DwellAt(now, browFire);
                        }
                    }
                }
            } catch (Exception e) { Error = e.GetType().Name + ": " + e.Message; Status = "error"; Log.Line("stopped: " + Error); }
            finally { cam.Dispose(); }
        }
    }
}
