/*
 * Starts the helper once ProGate.Pass admits it, reads its options, and drives a Home object in
 * one of two modes. Without a host handle it reads JSON lines on stdin, passes each to Home.Handle
 * until end of input or a "quit" command, and writes events back as single JSON lines. With a host
 * handle, commands and events travel through a HostLink while a message loop runs. In that mode a
 * timer ends the loop when the host or the parent process is gone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Program
{
    const long Tag = 0x534C5948; // SLYH

    [STAThread]
    static int Main(string[] args)
    {
        string data = EvviVia.ProGate.DataArg(args);
        // The log is set up only when a data folder was given; a refused gate ends the process
        // with exit code 9.
        if (!string.IsNullOrEmpty(data)) EvviVia.Log.Init(data);
        if (!EvviVia.ProGate.Pass(data, "SlyHome")) return 9;
        return Run(args);
    }

    // The helper itself, once the licence gate has let it start.
    static int Run(string[] args)
    {
        string dir = null, engine = null;
        long host = 0;
        int parentPid = 0;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // Each option takes the next argument as its value, and a trailing option with no
            // value is ignored.
            if (a == "--dir" && i + 1 < args.Length) dir = args[++i];
            else if (a == "--engine" && i + 1 < args.Length) engine = args[++i];
            else if (a == "--host" && i + 1 < args.Length) host = long.Parse(args[++i]);
            else if (a == "--parent" && i + 1 < args.Length) parentPid = int.Parse(args[++i]);
        }

        if (string.IsNullOrEmpty(dir))
        {
            Console.Error.WriteLine("SlyHome is started by SlyPilot (--dir <folder> --data <folder>).");
            return 2;
        }
        Directory.CreateDirectory(dir);
        // With no engine given, the default is slyhome-engine.exe beside the executable.
        if (string.IsNullOrEmpty(engine)) engine = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "slyhome-engine.exe");

        Home home = new Home(dir, engine);

        // ---- standalone mode: JSON lines over stdin/stdout ----
        if (host == 0)
        {
            // No BOM is written, and AutoFlush sends each event at once.
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            home.Emit = ev =>
            {
                string js = new JavaScriptSerializer().Serialize(ev);
                // The lock keeps lines from separate callers from interleaving.
                lock (output) { output.WriteLine(js); }
            };
            home.Emit(Home.Obj("e", "ready", "hwnd", 0, "pid", Process.GetCurrentProcess().Id));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                // Strips a leading BOM and surrounding whitespace, so blank lines are skipped.
                line = line.TrimStart('\uFEFF').Trim();
                if (line.Length == 0) continue;
                Dictionary<string, object> cmd;
                try { cmd = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line); }
                catch
                {
                    home.Emit(Home.Obj("e", "error", "why", "not JSON"));
                    continue;
                }
                if (Home.Str(cmd, "c") == "quit") break;
                home.Handle(cmd);
            }
            home.Shutdown();
            return 0;
        }

        // ---- embedded mode: a channel to SlyPilot ----
        HostLink.LogLine = s => EvviVia.Log.Line("home: " + s);
        HostLink link = new HostLink(new IntPtr(host), Tag, "SlyHomeHelper");
        home.Emit = link.Send;
        ApplicationContext ctx = new ApplicationContext();
        link.OnCommand = home.Handle;
        link.OnCommandQuit = () => ctx.ExitThread();
        // The ready event carries the link's window handle, where standalone mode reports 0.
        link.Send(Home.Obj("e", "ready", "hwnd", link.Handle.ToInt64(), "pid", Process.GetCurrentProcess().Id));

        // If SlyPilot dies without saying quit, do not linger as an orphan.
        var watch = new Timer { Interval = 2000 };
        // Runs every two seconds.
        watch.Tick += (s, e) =>
        {
            bool gone = !link.HostAlive();
            if (!gone && parentPid != 0)
            {
                try { Process.GetProcessById(parentPid); }
                catch { gone = true; }
            }
            if (gone) { EvviVia.Log.Line("home: SlyPilot is gone, stopping"); ctx.ExitThread(); }
        };
        watch.Start();

        // Blocks until ExitThread is called by a quit command or the watchdog; Home shuts down
        // before the link stops.
        Application.Run(ctx);
        home.Shutdown();
        link.Stop();
        return 0;
    }
}
