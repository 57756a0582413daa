using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The phone remote's start: SlyPilot runs it with its data folder and its window; without a window
/// it serves the phones already paired and keeps what they send in the data folder.
/// </summary>
static class Program
{
	const long Tag = 0x534C5952; // SLYR

	[STAThread]
	static int Main(string[] args)
	{
		// The phone remote is a paid feature: a refused licence exits with 9 and nothing else runs.
		if (!EvviVia.ProGate.Pass(EvviVia.ProGate.DataArg(args), "SlyRemote")) return 9;
		return Serve(args);
	}

	/// <summary>The remote, once the gate has let the program start.</summary>
	static int Serve(string[] args)
	{
		var server = new Server { Port = 38410 };
		long host = 0;
		for (int i = 0; i < args.Length; i++)
		{
			string a = args[i];
			if (a == "--data" && i + 1 < args.Length) server.DataDir = args[++i];
			else if (a == "--port" && i + 1 < args.Length) server.Port = int.Parse(args[++i]);
			else if (a == "--host" && i + 1 < args.Length) host = long.Parse(args[++i]);
			else if (a == "--self") server.AllowSelf = true;
		}
		if (string.IsNullOrEmpty(server.DataDir))
		{
			Console.Error.WriteLine("usage: SlyRemote --data <folder> [--host <hwnd>] [--port <n>] [--self]");
			return 2;
		}
		Directory.CreateDirectory(server.DataDir);
		EvviVia.Log.Init(server.DataDir);
		Pairing.Load(server.DataDir);
		server.Start(Tls.LoadOrCreate(server.DataDir, Util.PrivateCandidates()));
		Console.WriteLine("listening on port " + server.Port);
		if (host == 0) { Thread.Sleep(Timeout.Infinite); return 0; }

		HostLink.LogLine = Util.Log;
		var ctx = new ApplicationContext();
		server.Link = new HostLink(new IntPtr(host), Tag, "SlyRemoteLink");
		server.Link.OnCommand = server.HandleCommand;
		server.Link.OnCommandQuit = () => ctx.ExitThread();
		server.Link.Send(Server.Obj("e", "ready", "hwnd", server.Link.Handle.ToInt64(), "pid", Process.GetCurrentProcess().Id, "port", server.Port));
		Application.Run(ctx);
		server.Stop();
		server.Link.Stop();
		return 0;
	}
}
