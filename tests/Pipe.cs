using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

// A helper that serves a named pipe (`serve --pipe NAME …`), started as SlyPilot starts it, and one
// connection to it: a request line out, one answer line back.
sealed class PipeHelper : IDisposable
{
    readonly Process p;
    readonly NamedPipeClientStream pipe;
    readonly StreamReader reader;
    readonly StreamWriter writer;

    public PipeHelper(string exe, string args)
    {
        string name = "slytest-" + Guid.NewGuid().ToString("N");
        p = Run.Start(exe, "serve --pipe " + name + " " + args);
        pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        pipe.Connect(15000);
        reader = new StreamReader(pipe, new UTF8Encoding(false));
        writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public string Ask(string line)
    {
        writer.WriteLine(line);
        return reader.ReadLine();
    }

    // Ends this connection; the helper waits for the next.
    public void HangUp() { pipe.Dispose(); }

    public bool Exited(int ms) { return p.WaitForExit(ms); }

    public int ExitCode { get { return p.ExitCode; } }

    public void Dispose()
    {
        pipe.Dispose();
        try { p.Kill(); } catch { }
    }
}
