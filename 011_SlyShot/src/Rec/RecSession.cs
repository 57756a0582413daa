using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvviVia;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace SlyShot.Rec
{
    // The whole of one recording: the popup and its three mini-windows, the clock, the capture
    // and the input hooks. The Host runs one at a time.
    //
    // The order that matters: the recorder is built and started BEFORE the request is answered, so
    // from the moment the popup appears it is already capturing. The ready bar is not a promise -
    // it is a camera that is running and waiting for somebody to say go.
    sealed class RecSession
    {
        /// <summary>
        /// Layouts match the native POINT and RECT: two and four 32-bit ints, so RECT is the 16
        /// bytes handed to DwmGetWindowAttribute.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }

        const int EXTENDED_FRAME_BOUNDS = 9;

        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT r, int size);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        readonly ShotApp app;
        readonly RecOptions opt;
        ReadyBar ready;
        ControlBar control;
        readonly Outline outline = new Outline();
        readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 250 };
        Recorder rec;
        int countdown;
        public string State = "ready";
        InputHooks hooks;

        public long Ms { get { return rec == null ? 0 : rec.ElapsedMs; } }
        static readonly uint ownPid = (uint)Process.GetCurrentProcess().Id;

        public RecSession(ShotApp app, RecOptions opt)
        {
            this.app = app;
            this.opt = opt;
        }

        // The rectangle as it is at this moment - a window can be moved or resized while the
        // popup is open, so it is asked for every time and not remembered.
        Rectangle Area()
        {
            if (opt.Mode == "window")
            {
                RECT r;
                // The extended frame bounds are asked for first. If the window is gone or the call
                // fails, the rectangle captured with the options is used.
                if (IsWindow(opt.Hwnd) && DwmGetWindowAttribute(opt.Hwnd, EXTENDED_FRAME_BOUNDS, out r, 16) == 0)
                    return Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
                return opt.Rect;
            }
            if (opt.Mode == "monitor")
                return Screen.FromPoint(opt.Rect.Location).Bounds;
            // Width is rounded down to a multiple of 16 and height to an even number, so a 1001 x
            // 601 region records as 992 x 600.
            return new Rectangle(opt.Rect.X, opt.Rect.Y, opt.Rect.Width & ~15, opt.Rect.Height & ~1);
        }

        // Make the recorder from the current options, and if one already exists throw it away on a
        // thread of its own.
        void PrepareRecorder()
        {
            if (rec != null) DropRecorder();
            rec = new Recorder(opt)
            {
                Stopped = delegate(RecResult r)
                {
                    // Stopped may fire off the UI thread, so Done is posted. A failure to post is
                    // dropped.
                    try { app.Post(delegate { Done(r); }); }
                    catch { }
                },
            };
            rec.Prepare();
        }

        // rec is nulled and Stopped cleared before Stop, so the old recorder finishing can never
        // reach Done and end this session. Up to ten seconds is allowed for it to finish before
        // it is disposed, off the UI thread.
        void DropRecorder()
        {
            Recorder old = rec; rec = null; old.Stopped = null;
            old.Stop();
            Task.Run(delegate { old.Join(10000); old.Dispose(); });
        }

        public void Show(bool auto, int countdownSec)
        {
            // The recorder first, because it is what takes time to line up and it must be running
            // before the first frame is asked for.
            PrepareRecorder();

            Rectangle a = Area();
            // Reading Handle creates the window, so the DPI is that of a real window. Anything
            // under 96 is taken as 96.
            int dpi = (int)GetDpiForWindow(outline.Handle);
            outline.Place(a, Math.Max(96, dpi));
            if (opt.Mode != "feed") outline.Show();

            ready = new ReadyBar(opt.Pointer, opt.Mic, opt.Sound, opt.Marks);
            ready.Clicked = OnReady;
            ready.Layout2(Math.Max(96, (int)GetDpiForWindow(ready.Handle)));
            ready.PlaceBy(a);
            ready.Show();

            tick.Tick += delegate { Tick(); };

            if (auto)
            {
                // The count is in 250 ms ticks: a 3 second countdown is 12 ticks. A negative count
                // is treated as none.
                countdown = Math.Max(0, countdownSec) * 4;   // quarter-second steps, so the seconds can show
                // With no countdown, recording starts here. The return skips the timer start and
                // the rec.ready message, and BeginStart starts the timer itself.
                if (countdown == 0) { BeginStart(); return; }
                ready.Countdown(countdownSec);
            }
            tick.Start();
            app.Send(Json.Obj("e", "rec.ready", "mode", opt.Mode, "w", a.Width, "h", a.Height));
        }

        void OnReady(string id)
        {
            if (id == "start") { countdown = 0; BeginStart(); return; }
            if (id == "cancel") { Cancel(); return; }

            // The switches still change their mind until Start, and what they changed now
            // shows. Once recording starts the ready bar is closed, so they cannot change afterwards.
            if (id == "pointer") opt.Pointer = ready.IsOn("pointer");
            else if (id == "mic") { opt.Mic = ready.IsOn("mic"); PrepareRecorder(); }
            else if (id == "sound") { opt.Sound = ready.IsOn("sound"); PrepareRecorder(); }
            else if (id == "marks") opt.Marks = ready.IsOn("marks");
        }

        void BeginStart()
        {
            // This guards against a second start, for example a click on Start in the same tick
            // the countdown reaches zero.
            if (State != "ready") return;
            if (ready != null) { ready.Close(); ready = null; }
            if (rec == null) PrepareRecorder();

            // Preparation gets up to 15 seconds. Any failure here ends the session with rec.error
            // and nothing recorded.
            try { rec.WaitPrepared(15000); rec.Go(opt.Pointer); }
            catch (Exception ex)
            {
                Log.Line("SlyShot: recording could not start: " + ex.Message);
                State = "done";
                DropRecorder();
                Close();
                app.Send(Json.Obj("e", "rec.error", "why", ex.Message));
                app.SessionEnded(this);
                return;
            }

            State = "recording";
            if (opt.Marks)
            {
                hooks = new InputHooks();
                // Clicks on the control bar are not recorded as marks.
                hooks.Click = delegate(int x, int y, bool right) { if (!OwnWindowAt(x, y)) rec.AddClick(x, y, right); };
                hooks.Key = delegate(string l) { rec.AddKey(l); };
            }
            control = new ControlBar();
            control.Clicked = OnControl;
            control.Layout2(Math.Max(96, (int)GetDpiForWindow(control.Handle)));
            // Area is asked again because the window may have moved during the countdown.
            control.PlaceBy(Area());
            control.Show();
            // This is needed when there was no countdown, since Show returned before starting the
            // timer.
            tick.Start();

            Log.Line("SlyShot: recording " + opt.Mode + " " + rec.Result.W + "x" + rec.Result.H + " at " + opt.Fps + " fps" +
                (rec.Result.Hardware ? "" : " (software encoder)") +
                ", sound " + (rec.Result.Audio == "" ? "-" : rec.Result.Audio) +
                ", set up in [" + rec.SetupTimes.Trim() + "]");
            app.Send(Json.Obj("e", "rec.started", "mode", opt.Mode, "w", rec.Result.W, "h", rec.Result.H,
                "path", opt.OutPath, "mic", opt.Mic ? 1 : 0, "sound", opt.Sound ? 1 : 0,
                "marks", opt.Marks ? 1 : 0, "pointer", opt.Pointer ? 1 : 0,
                "audio", rec.Result.Audio == "" ? "-" : rec.Result.Audio));
        }

        void OnControl(string id)
        {
            if (id == "pause") TogglePause();
            else if (id == "stop") Stop();
        }

        public void TogglePause()
        {
            if (rec == null) return;
            if (rec.Paused) { rec.Resume(); State = "recording"; app.Send(Json.Obj("e", "rec.resumed")); }
            else { rec.Pause(); State = "paused"; app.Send(Json.Obj("e", "rec.paused")); }
            // The bar shows the new state at once, not on the next 250 ms tick.
            Tick();
        }

        // These three are for the automated test and for the command line. They go through the
        // same path the toolbar does, so what is tested is what the toolbar does.
        public void StartNow() { if (State == "ready") { countdown = 0; BeginStart(); } }

        public void StopAndWait(int ms)
        {
            if (rec == null) { Close(); return; }
            // Join only waits for the recorder. Done still arrives later, through Post.
            rec.Stop();
            rec.Join(ms);
        }

        public void Stop()
        {
            if (rec == null) { Cancel(); return; }
            // The bar stops taking clicks while the recorder finishes. The session ends in Done,
            // not here.
            if (control != null) control.Enabled = false;
            rec.Stop();
        }

        // Before the capture starts there is nothing to save. The recorder is taken away on its own
        // thread, so waiting for it does not hold up the window.
        public void Cancel()
        {
            // Once capture has started, cancel keeps what was recorded, the same as stop.
            if (State != "ready") { Stop(); return; }
            State = "done";
            // Done never runs for a dropped recorder. The session ends below instead.
            if (rec != null) DropRecorder();
            Close();
            app.Send(Json.Obj("e", "rec.cancelled"));
            app.SessionEnded(this);
        }

        void Tick()
        {
            // From 12 ticks, the bar shows 2 at 8 and 1 at 4, and recording starts at 0.
            if (State == "ready" && countdown > 0)
            {
                countdown--;
                if (countdown == 0) BeginStart();
                else if (ready != null && countdown % 4 == 0) ready.Countdown(countdown / 4);
                return;
            }
            if (control != null && rec != null) control.Show(rec.ElapsedMs, rec.Paused);
            // The outline follows a window that is moved or resized while recording.
            if (opt.Mode == "window" && outline.Visible)
                outline.Place(Area(), Math.Max(96, (int)GetDpiForWindow(outline.Handle)));
        }

        // Always runs on the UI thread, by way of Post.
        void Done(RecResult r)
        {
            State = "done";
            Close();
            try { rec.Dispose(); }
            catch { }

            // A preview of where it starts. Decoded off the file, which is what just finished
            // being written, so what is here is what really got saved. A failure to make one is
            // not a failure - the shot saved.
            string thumb = "";
            if (r.Frames > 0 && System.IO.File.Exists(r.Path))
            {
                try
                {
                    string dir = System.IO.Path.Combine(app.Data ?? System.IO.Path.GetTempPath(), "Shots");
                    System.IO.Directory.CreateDirectory(dir);
                    // The same name is used each time, so each recording's preview replaces the
                    // last one.
                    thumb = System.IO.Path.Combine(dir, "rec_first.png");
                    using (Bitmap f = Probe.Frame(r.Path, 0)) { if (f != null) f.Save(thumb, System.Drawing.Imaging.ImageFormat.Png); else thumb = ""; }
                }
                catch { thumb = ""; }
            }

            // The sound length counts 48 samples to the millisecond: 96000 samples log as 2000 ms.
            Log.Line("SlyShot: recording stopped: " + r.Frames + " frames, " + r.Ms + " ms, " +
                r.W + "x" + r.H + ", " + (r.Bytes / 1024) + " KB, late " + r.Late +
                ", sound " + (r.Audio == "" ? "-" : r.Audio + " " + (r.AudioSamples / 48) + " ms") +
                ", clicks " + r.Clicks + " (+" + r.ClicksOutside + " outside), keys " + r.Keys +
                (r.Error != "" ? ", " + r.Error : ""));
            if (app.TestMode && (r.Clicks > 0 || r.Keys > 0))
                Log.Line("SlyShot: test: marks clicks at [" + string.Join(",", r.ClickTimes) + "] keys at [" + string.Join(",", r.KeyTimes) + "]");
            // A recording with no frames is reported as an error even if a file was written.
            if (r.Frames > 0)
                app.Send(Json.Obj("e", "rec.stopped", "path", r.Path, "ms", r.Ms, "w", r.W, "h", r.H,
                    "bytes", r.Bytes, "frames", r.Frames, "thumb", thumb, "why", r.Error));
            else
                app.Send(Json.Obj("e", "rec.error", "why", r.Error != "" ? r.Error : "nothing was recorded"));
            app.SessionEnded(this);
        }

        bool OwnWindowAt(int x, int y)
        {
            // control is read once into a local, because Close can null the field between the
            // checks. Any failure counts as not our window.
            try { var c = control; return c != null && c.Visible && c.Bounds.Contains(x, y); }
            catch { return false; }
        }

        public string TestKey(int vk, bool ctrl, bool alt, bool shift, bool win)
        {
            var k = KeyLabels.For(vk, ctrl, alt, shift, win);
            if (k != null && rec != null) rec.AddKey(k);
            return k ?? "";
        }

        public void TestClick(int x, int y)
        {
            if (rec != null) rec.AddClick(x, y, false);
        }

        // The panel itself, rendered to a file exactly as it looks - a window cannot be seen from
        // a pipe, so a test that only had the instructions for how it looks could not catch a
        // panel that clips its own text.
        public void ShotTo(string to)
        {
            // The control bar is shot when it exists, otherwise the ready bar. When both are null,
            // f is null and nothing is saved.
            WinForms.Form f = (WinForms.Form)(control != null ? (WinForms.Control)control : ready);
            if (f == null || f.IsDisposed) return;
            f.Refresh();
            using (Bitmap b = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
            { f.DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height)); b.Save(to, System.Drawing.Imaging.ImageFormat.Png); }
        }

        void Close()
        {
            tick.Stop();
            if (hooks != null) { hooks.Dispose(); hooks = null; }
            try { outline.Close(); } catch { }
            if (ready != null) { try { ready.Close(); } catch { } ready = null; }
            if (control != null) { try { control.Close(); } catch { } control = null; }
        }

        // "SlyPilot 2026-11-02 09.15.30" - so a stack of recordings sorts the way it was made
        // without asking Name first.
        public static string NewPath(string folder)
        {
            // With no folder given, the default is a Captures folder under the user's Videos.
            if (string.IsNullOrEmpty(folder)) folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Captures");
            string n = "SlyPilot " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", System.Globalization.CultureInfo.InvariantCulture);
            string path = System.IO.Path.Combine(folder, n + ".mp4");
            // Names are to the second, so two recordings in the same second become "... (2).mp4",
            // then "(3)", and so on.
            for (int k = 2; System.IO.File.Exists(path); k++) path = System.IO.Path.Combine(folder, n + " (" + k + ").mp4");
            return path;
        }
    }
}
