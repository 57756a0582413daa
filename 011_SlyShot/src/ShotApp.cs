/*
 * Runs a per-process application context that takes command dictionaries from a host link, handles
 * them on the UI thread and answers with event dictionaries through Send. Commands open an image
 * editor, a video trim window or a guide window for a file path, and bring an existing window
 * forward instead of opening a second one. They also start at most one recording and one scrolling
 * capture at a time, apply preferences, and drive open windows when test mode is on. A one-second
 * timer watches the parent process and the open windows, and calls Quit when the parent is gone or
 * nothing has been open or running for thirty seconds.
 */
namespace SlyShot {

// One shell per process. It owns the open editor windows and maps a
// requested file to the window already showing it.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvviVia;

/// <summary>
/// As an ApplicationContext with no main form, it keeps the Windows Forms message loop running
/// until Quit calls ExitThread.
/// </summary>
internal sealed class ShotApp : ApplicationContext {
    public const long Tag = 0x534C5945;             // "SLYE" wire marker for the host

    private readonly HostLink link;
    private readonly System.Threading.SynchronizationContext ui;
    /// <summary>
    /// A value of zero or less turns off the parent-process check in Tick.
    /// </summary>
    private readonly int parentPid;
    /// <summary>
    /// Root folder for the EditStore and for scrolling capture results. When it is null, results go
    /// under the temp folder, and test mode stays off.
    /// </summary>
    public readonly string Data;
    public readonly EditStore Store;
    /// <summary>
    /// Set once in the constructor. It gates the "test", "rec.key" and "rec.click" commands and the
    /// recording's TestMark option.
    /// </summary>
    public bool TestMode;

    /// <summary>
    /// Closed windows stay in these lists until the next Tick removes them, so every lookup also
    /// filters on IsDisposed.
    /// </summary>
    private readonly List<EditorForm> forms = new List<EditorForm>();
    private readonly List<SlyShot.Rec.TrimForm> videos = new List<SlyShot.Rec.TrimForm>();
    private readonly List<SlyShot.Guide.GuideForm> guides = new List<SlyShot.Guide.GuideForm>();
    /// <summary>
    /// Holds at most one recording: RecordCmd refuses a second one while this is set.
    /// </summary>
    private SlyShot.Rec.RecSession rec;
    /// <summary>
    /// Set by ScrollCmd and cleared on the UI thread once the worker thread has a result, so only
    /// one scrolling capture can run.
    /// </summary>
    private SlyShot.Scroll.ScrollJob scroll;
    public double GifLimitMB = 15.0;
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so Tick can touch the window lists and
    /// fields without locking.
    /// </summary>
    private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 1000 };
    /// <summary>
    /// Start of the current quiet period. Open windows, a running capture and each window close
    /// push it forward, and Tick quits once it is more than thirty seconds old.
    /// </summary>
    private DateTime idleSince = DateTime.UtcNow;
    /// <summary>
    /// Replaced as a whole by each "prefs" command that carries a word list.
    /// </summary>
    public List<string> RedactWords = new List<string>();

    public ShotApp(IntPtr host, int parentPid, string data) {
        this.Data = data;
        this.parentPid = parentPid;
        this.Store = new EditStore(data);

        // One UI message loop for every form (a window message targets a
        // window, and every form here is owned by this thread).
        Control marshal = new Control();
        // Creating a control installs the Windows Forms synchronization context on this thread, so
        // Current is normally set when it is read below.
        marshal.CreateControl();
        this.ui = System.Threading.SynchronizationContext.Current
                  ?? new WindowsFormsSynchronizationContext();

        HostLink.LogLine = s => Log.Line("SlyShot: " + s);
        this.link = new HostLink(host, Tag, "SlyShotLink");
        // Commands and quit requests are queued through the UI context instead of run directly, so
        // Handle and Quit run on the UI thread whatever thread the link calls back on.
        this.link.OnCommand = cmd => ui.Post(o => Handle((Dictionary<string, object>)o), cmd);
        this.link.OnCommandQuit = () => ui.Post(_ => Quit(), null);

        this.tick.Tick += (s, e) => Tick();
        this.tick.Start();
        this.TestMode = !string.IsNullOrEmpty(data) && DevGate.Allowed(data);
        // Sent only after the link exists, because the ready event carries the link's window
        // handle.
        Send(Json.Obj("e", "ready", "hwnd", link.Handle.ToInt64(), "pid", Process.GetCurrentProcess().Id));
        // Startup prunes with a keep of 30. A "prefs" command prunes again only when it asks for a
        // different number of days. A failure here does not stop startup.
        try { this.Store.Prune(30); } catch { }
        // Leftover drag exports from an aborted drag.
        try {
            // If one file cannot be deleted, the exception ends the whole loop, and the files
            // after it stay until the next start.
            string dragDir = Path.Combine(Path.GetTempPath(), "SlyPilot", "drag");
            if (Directory.Exists(dragDir))
                foreach (string f in Directory.GetFiles(dragDir))
                    File.Delete(f);
        } catch { }
    }

    public void Send(Dictionary<string, object> ev) { link.Send(ev); }

    // Run on the UI thread (background work hands finished work back here).
    public void Post(Action a) { ui.Post(_ => a(), null); }

    /// <summary>
    /// Clears the slot only when the ending session is the current one, so an end report from an
    /// older session cannot free a newer session's slot.
    /// </summary>
    public void SessionEnded(SlyShot.Rec.RecSession s) {
        if (ReferenceEquals(rec, s)) rec = null;
        idleSince = DateTime.UtcNow;
    }

    private void ScrollCmd(Dictionary<string, object> cmd) {
        if (scroll != null) {
            Send(Json.Obj("e", "scroll.error", "why", "a scrolling capture is running already"));
            return;
        }
        // Coordinates arrive as numbers and are truncated to int.
        var r = new System.Drawing.Rectangle((int)D.Num(cmd, "x"), (int)D.Num(cmd, "y"),
                              (int)D.Num(cmd, "w"), (int)D.Num(cmd, "h"));
        var root = new IntPtr((long)D.Num(cmd, "hwnd"));
        var job = new SlyShot.Scroll.ScrollJob(root, r);
        this.scroll = job;

        var bar = new SlyShot.Rec.ScrollBarUi();
        // Reading Handle creates the window here on the UI thread, and later calls on the bar are
        // posted back to this thread.
        IntPtr barHandle = bar.Handle;       // force creation on the UI thread
        bar.Layout2(DpiOf(barHandle));
        bar.PlaceBy(r);
        // Stop is also reachable from the host through the "scroll.stop" command, and both set the
        // same flag on the job.
        bar.Clicked = id => { if (id == "stop") job.Stop = true; };
        bar.Show();
        // Progress arrives from the worker thread and is posted to the UI thread. The IsDisposed
        // check covers updates that were still queued when the bar closed.
        job.Progress = (frames, height) => Post(() => {
            if (!bar.IsDisposed) bar.SetNote("Scrolling... " + frames + " captures, "
                                             + height + " px");
        });
        Log.Line("SlyShot: scrolling capture " + r.Width + "x" + r.Height);

        // A background thread, so a capture that is still running does not keep the process alive
        // after ExitThread.
        var th = new System.Threading.Thread(() => {
            SlyShot.Scroll.ScrollResult res = job.Run();
            Post(() => {
                this.scroll = null;
                try { bar.Close(); } catch { }
                // An empty Error together with a picture is the only success case. Any error text,
                // or a null picture with no text, is reported as scroll.error.
                if (res.Error != "" || res.Picture == null) {
                    Send(Json.Obj("e", "scroll.error",
                                  "why", res.Error != "" ? res.Error : "nothing was captured"));
                    return;
                }
                string dir = Path.Combine(Data ?? Path.GetTempPath(), "Shots");
                Directory.CreateDirectory(dir);
                // A fixed file name, so each successful scrolling capture overwrites the previous
                // result.
                string path = Path.Combine(dir, "scroll_result.png");
                // The return inside the catch still runs the finally block, so the bitmap is
                // disposed whether the save succeeds or fails.
                try { res.Picture.Save(path, System.Drawing.Imaging.ImageFormat.Png); }
                catch (Exception ex) {
                    Send(Json.Obj("e", "scroll.error", "why", ex.Message));
                    return;
                }
                finally {
                    // The host only gets the path, so the bitmap is released once the save is over.
                    res.Picture.Dispose();
                }
                Log.Line("SlyShot: scrolling capture done: " + res.Frames + " captures, "
                         + res.Joins + " joins, " + res.W + "x" + res.H + " in " + res.Ms
                         + " ms by " + res.Method + " (" + res.Why + ")");
                Send(Json.Obj("e", "scroll.done", "path", path, "w", res.W, "h", res.H,
                              "frames", res.Frames, "joins", res.Joins, "method", res.Method,
                              "why", res.Why, "ms", res.Ms));
            });
        }) { IsBackground = true, Name = "SlyShot scroll" };
        th.SetApartmentState(System.Threading.ApartmentState.MTA);
        th.Start();
    }

    /// <summary>
    /// GetDpiForWindow results below 96 are raised to 96, and if the call throws, 96 is used
    /// instead.
    /// </summary>
    private static int DpiOf(IntPtr h) {
        try { return Math.Max(96, (int)GetDpiForWindow(h)); } catch { return 96; }
    }

    private void RecordCmd(Dictionary<string, object> cmd) {
        if (rec != null) {
            Send(Json.Obj("e", "rec.error", "why", "a recording is running already"));
            return;
        }
        // Inputs are clamped: fps 120 becomes 60 and fps 2 becomes 5, quality 0.1 becomes 0.3, and
        // an empty mode becomes "region". Marks are forced off in "feed" mode.
        var opt = new SlyShot.Rec.RecOptions {
            Mode = Json.Str(cmd, "mode") == "" ? "region" : Json.Str(cmd, "mode"),
            Rect = new System.Drawing.Rectangle((int)D.Num(cmd, "x"), (int)D.Num(cmd, "y"),
                                  (int)D.Num(cmd, "w"), (int)D.Num(cmd, "h")),
            Hwnd = new IntPtr((long)D.Num(cmd, "hwnd")),
            Fps = (int)Math.Max(5, Math.Min(60, D.Num(cmd, "fps", 30))),
            Quality = Math.Max(0.3, Math.Min(3.0, D.Num(cmd, "quality", 1.0))),
            Pointer = D.Bool(cmd, "pointer", true),
            Smaller = D.Bool(cmd, "smaller"),
            TestMark = TestMode && D.Bool(cmd, "mark"),
            Mic = D.Bool(cmd, "mic"),
            Sound = D.Bool(cmd, "sound"),
            Marks = D.Bool(cmd, "marks", true) && Json.Str(cmd, "mode") != "feed",
            Feed = Json.Str(cmd, "feed"),
        };
        opt.OutPath = SlyShot.Rec.RecSession.NewPath(Json.Str(cmd, "folder"));
        this.rec = new SlyShot.Rec.RecSession(this, opt);
        // A Show that throws takes its session away again, so the slot does not stay taken.
        try { rec.Show(D.Bool(cmd, "auto"), (int)D.Num(cmd, "countdown", 3)); }
        catch { if (rec != null) rec.Cancel(); throw; }
    }

    private void Tick() {
        if (parentPid > 0) {
            bool gone = true;
            // GetProcessById throws when no such process runs. "gone" then stays true and Tick
            // quits.
            try { using (Process p = Process.GetProcessById(parentPid)) gone = p.HasExited; }
            catch { }
            if (gone) { Quit(); return; }
        }
        forms.RemoveAll(f => f.IsDisposed);
        if (rec != null || scroll != null) idleSince = DateTime.UtcNow;       // a recording or scrolling capture counts as activity
        videos.RemoveAll(f => f.IsDisposed);
        guides.RemoveAll(f => f.IsDisposed);
        // Any open window resets the quiet period and ends this tick early, so the thirty seconds
        // count only from when the last window was gone and nothing was running.
        if (forms.Count > 0 || videos.Count > 0 || guides.Count > 0) { idleSince = DateTime.UtcNow; return; }
        // Thirty seconds with nothing open or recording is a quiet exit.
        if ((DateTime.UtcNow - idleSince).TotalSeconds > 30) Quit();
    }

    /// <summary>
    /// The optional "look" value is applied before every command, and its failures are ignored. A
    /// command name that matches no case does nothing and sends no reply.
    /// </summary>
    public void Handle(Dictionary<string, object> cmd) {
        string c = Json.Str(cmd, "c");
        try {
            Look.Set(Json.Str(cmd, "look"));
        } catch { }
        try {
            switch (c) {
                case "edit":
                // Both names go through Open, which picks the window kind by the file's extension
                // and not by the command name.
                case "guide": Open(Json.Str(cmd, "path")); break;
                case "close":
                    // Closes every kind of window for the path. Editor and trim windows compare
                    // the strings case-insensitively, while guide windows compare full paths
                    // through Same, so a relative spelling of a path can match only a guide
                    // window.
                    foreach (EditorForm f in Find(Json.Str(cmd, "path"))) f.Close();
                    foreach (SlyShot.Rec.TrimForm v in videos.Where(x => !x.IsDisposed
                        && string.Equals(x.FilePath, Json.Str(cmd, "path"), StringComparison.OrdinalIgnoreCase)).ToList()) v.Close();
                    foreach (SlyShot.Guide.GuideForm g in guides.Where(x => !x.IsDisposed
                        && Same(x.FilePath, Json.Str(cmd, "path"))).ToList()) g.Close();
                    break;
                case "prefs":
                    object w;
                    // Strings are excluded because a string is itself enumerable as characters.
                    // Items are converted with Convert.ToString, and blank ones are dropped.
                    if (cmd.TryGetValue("words", out w) && w is System.Collections.IEnumerable
                        && !(w is string))
                        RedactWords = ((System.Collections.IEnumerable)w).Cast<object>()
                            .Select(o => Convert.ToString(o)).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                    // A keep of 30, or no keepDays value at all, skips pruning because startup
                    // already pruned with 30. Otherwise values below 1 are raised, so keepDays 0
                    // prunes with 1.
                    int keep = (int)D.Num(cmd, "keepDays", 30);
                    if (keep != 30) try { Store.Prune(Math.Max(1, keep)); } catch { }
                    GifLimitMB = Math.Max(1, D.Num(cmd, "gifLimitMB", 15));
                    break;
                case "record":     RecordCmd(cmd); break;
                case "scroll":     ScrollCmd(cmd); break;
                // These controls do nothing, and send no reply, when no capture or recording is
                // running.
                case "scroll.stop": if (scroll != null) scroll.Stop = true; break;
                case "rec.start":  if (rec != null) rec.StartNow(); break;
                case "rec.pause":  if (rec != null) rec.TogglePause(); break;
                case "rec.stop":   if (rec != null) rec.Stop(); break;
                case "rec.cancel": if (rec != null) rec.Cancel(); break;
                // Answers with an empty label when no recording exists, and sends nothing outside
                // test mode.
                case "rec.key":    if (TestMode) Send(Json.Obj("e", "rec.key",
                                       "label", rec != null ? rec.TestKey((int)D.Num(cmd, "vk"),
                                           D.Bool(cmd, "ctrl"), D.Bool(cmd, "alt"),
                                           D.Bool(cmd, "shift"), D.Bool(cmd, "win")) : "")); break;
                case "rec.click":  if (TestMode && rec != null)
                                       rec.TestClick((int)D.Num(cmd, "x"), (int)D.Num(cmd, "y")); break;
                case "rec.state":  Send(Json.Obj("e", "rec.state", "state", rec != null ? rec.State : "none",
                                       "ms", rec != null ? rec.Ms : 0L)); break;
                case "status":
                    Send(Json.Obj("e", "status", "windows", forms.Count(f => !f.IsDisposed)));
                    break;
                case "test":
                    if (!TestMode) Send(Json.Obj("e", "error", "why", "test commands need the developer hooks"));
                    else TestCommand(cmd);
                    break;
            }
        } catch (Exception ex) {
            // Only the first line of the stack trace is logged. A trace with no newline, or one
            // that starts with a newline, is logged unchanged.
            string frame = ex.StackTrace ?? "";
            int cut = frame.IndexOf('\n');
            if (cut > 0) frame = frame.Substring(0, cut).Trim();
            Log.Line("SlyShot: " + c + " failed: " + ex.GetType().Name + ": " + ex.Message + " " + frame);
            Send(Json.Obj("e", "error", "why", c + ": " + ex.Message));
        }
    }

    /// <summary>
    /// Returns a materialized list, so callers can close windows while they walk the result.
    /// </summary>
    private IEnumerable<EditorForm> Find(string path) {
        return forms.Where(f => !f.IsDisposed
            && string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public EditorForm Open(string path) {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
            Send(Json.Obj("e", "error", "why", "no such file"));
            return null;
        }
        // The extension check runs before the duplicate-window check, so .mp4 and .json files
        // never get an editor window, and these branches return null.
        if (string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase)) {
            OpenVideo(path);           // trimming is not an image edit and opens its own window
            return null;
        }
        if (string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase)) {
            OpenGuide(path);           // a how-to guide opens in its own window
            return null;
        }
        EditorForm again = Find(path).FirstOrDefault();        // one file, one window
        if (again != null) { again.BringToFront(); again.Activate(); return again; }

        EditorForm f = new EditorForm(this, path);
        forms.Add(f);
        // The closed event is sent at once, but the list entry stays until Tick removes the
        // disposed form.
        f.FormClosed += (s, e) => { Send(Json.Obj("e", "closed", "path", path)); idleSince = DateTime.UtcNow; };
        f.Show();
        f.Activate();
        Send(Json.Obj("e", "opened", "path", path, "reopened", f.Reopened));
        return f;
    }

    /// <summary>
    /// Empty paths never match. GetFullPath can throw on a malformed path, and that counts as no
    /// match.
    /// </summary>
    private static bool Same(string a, string b) {
        try { return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
            && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                             StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private void OpenGuide(string path) {
        SlyShot.Guide.GuideForm again = guides.FirstOrDefault(g => !g.IsDisposed && Same(g.FilePath, path));
        if (again != null) { again.BringToFront(); again.Activate(); return; }
        SlyShot.Guide.GuideForm f;
        // A window whose constructor throws is not added to the list. The host gets an error event
        // instead of "opened".
        try { f = new SlyShot.Guide.GuideForm(this, path); }
        catch (Exception ex) { Send(Json.Obj("e", "error", "why", "the guide could not be opened: " + ex.Message)); return; }
        guides.Add(f);
        f.FormClosed += (s, e) => { Send(Json.Obj("e", "closed", "path", path)); idleSince = DateTime.UtcNow; };
        f.Show(); f.Activate();
        Log.Line("SlyShot: guide opened (" + f.Doc.Steps.Count + " steps)");
        Send(Json.Obj("e", "opened", "path", path, "guide", true, "frames", f.Doc.Steps.Count));
    }

    private void OpenVideo(string path) {
        SlyShot.Rec.TrimForm again = videos.FirstOrDefault(v => !v.IsDisposed
            && string.Equals(v.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (again != null) { again.BringToFront(); again.Activate(); return; }
        SlyShot.Rec.TrimForm f;
        try { f = new SlyShot.Rec.TrimForm(this, path); }
        catch (Exception ex) { Send(Json.Obj("e", "error", "why", "the video could not be opened: " + ex.Message)); return; }
        videos.Add(f);
        f.FormClosed += (s, e) => { Send(Json.Obj("e", "closed", "path", path)); idleSince = DateTime.UtcNow; };
        f.Show();
        f.Activate();
        Send(Json.Obj("e", "opened", "path", path, "video", true));
    }

    // Driver commands for the trim window, which has no editor to lean on.
    private void VideoTest(SlyShot.Rec.TrimForm v, string op, Dictionary<string, object> cmd) {
        // Each reply from this method reports ok as true, and the outcome is carried in the info
        // text.
        Action<string> answer = info => Send(Json.Obj("e", "test", "op", op, "ok", true, "info", info));
        switch (op) {
            case "trim.set":
                v.Set((long)D.Num(cmd, "start", -1), (long)D.Num(cmd, "end", -1),
                      (int)D.Num(cmd, "fps", 0), (int)D.Num(cmd, "width", -1));
                // The head is moved only when the command gives a head of zero or more.
                if (D.Num(cmd, "head", -1) >= 0) v.SetHead((long)D.Num(cmd, "head"));
                answer(v.State());
                break;
            case "trim.save":
                // The reply is sent from the callback, so it goes out when SaveTrimmed calls back
                // and not when this method returns.
                v.SaveTrimmed((r, to) => answer((r.Error == "" ? "saved=" + to : "error=" + r.Error)
                    + " startms=" + r.StartMs + " lenms=" + r.Ms + " " + v.State()));
                break;
            case "trim.gif":
                v.MakeGif((r, to) => answer((r.Error == "" ? "saved=" + to : "error=" + r.Error)
                    + " frames=" + r.Frames + " gifw=" + r.W + " gifh=" + r.H + " bytes=" + r.Bytes
                    + " " + v.State()));
                break;
            case "shot":
                v.ShotTo(Json.Str(cmd, "to"));
                answer(v.State());
                break;
            case "close":
                v.Close();
                answer("closed");
                break;
            default:
                answer(v.State());
                break;
        }
    }

    // Driver commands: act on an open window and report what it did.
    // All of them need the developer hooks, so none of them reach a user.
    private void TestCommand(Dictionary<string, object> cmd) {
        // Windows are tried in a fixed order: trim window, then guide window, then the "rec.shot"
        // case, then an editor. A path that matches a trim or guide window sends every op there,
        // "rec.shot" included.
        string op = Json.Str(cmd, "op");
        string path = Json.Str(cmd, "path");
        SlyShot.Rec.TrimForm v = videos.FirstOrDefault(x => !x.IsDisposed
            && string.Equals(x.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (v != null) { VideoTest(v, op, cmd); return; }
        SlyShot.Guide.GuideForm g = guides.FirstOrDefault(x => !x.IsDisposed
            && Same(x.FilePath, path));
        if (g != null) {
            g.Test(op, cmd, info => Send(Json.Obj("e", "test", "op", op, "ok", true, "info", info)));
            return;
        }
        if (op == "rec.shot") {
            if (rec != null) rec.ShotTo(Json.Str(cmd, "to"));
            // Reports ok as false, with the state "none", when no recording exists.
            Send(Json.Obj("e", "test", "op", op, "ok", rec != null, "info", rec != null ? rec.State : "none"));
            return;
        }
        EditorForm f = Find(path).FirstOrDefault();
        if (f == null) { Send(Json.Obj("e", "test", "op", op, "ok", false, "why", "no window for that file")); return; }
        string info = "";
        switch (op) {
            case "add":
                var m = Json.Sub(cmd, "mark");
                if (m != null) { f.AddMark(Mark.FromDict(m)); }
                break;
            case "save":   f.SaveTo(f.FilePath, false, Json.Bool(cmd, "keep")); break;
            case "saveas": f.SaveTo(Json.Str(cmd, "to"), true, Json.Bool(cmd, "keep")); break;
            case "close":  f.Dirty = false; f.Close(); break;
            case "state":  info = f.State(); break;
            default:
                info = f.Test(op, cmd);
                break;
        }
        // The reply reads the form after every op, including "close", so it reports the state the
        // form was in when closed.
        Send(Json.Obj("e", "test", "op", op, "ok", true, "marks", f.Doc.Marks.Count,
                      "dirty", f.Dirty, "reopened", f.Reopened, "title", f.Text, "info", info));
    }

    /// <summary>
    /// The timer stops first so Tick cannot start another Quit during shutdown. A running recording
    /// then gets up to 10000 ms to stop before the windows close.
    /// </summary>
    private void Quit() {
        tick.Stop();
        if (rec != null) try { rec.StopAndWait(10000); } catch { }
        // The loops walk copies of the lists, and each close is wrapped on its own, so one failing
        // window does not keep the others open.
        foreach (EditorForm f in forms.ToList()) {
            try { if (!f.IsDisposed) { f.Dirty = false; f.Close(); } } catch { }
        }
        foreach (SlyShot.Rec.TrimForm v in videos.ToList()) {
            try { if (!v.IsDisposed) v.Close(); } catch { }
        }
        foreach (SlyShot.Guide.GuideForm g in guides.ToList()) {
            try { if (!g.IsDisposed) g.Close(); } catch { }
        }
        // The link is stopped after the windows close, and the message loop ends last.
        link.Stop();
        ExitThread();
    }
}
}
