using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EvviVia.TalnoVo
{
    /// <summary>
    /// One running Pi engine: started with its arguments and environment, fed one JSON command a
    /// line on its input, and read one JSON record a line from its output. Each record goes to
    /// OnRecord in the order it came, on the reading thread; OnExit gets the exit code once the
    /// engine has ended, whether it ended by itself or was stopped. StdioConn drives the
    /// connectors' programs with it too.
    /// </summary>
    internal sealed class PiDriver
    {
        public Action<Dictionary<string, object>> OnRecord;
        public Action<int> OnExit;
        /// <summary>
        /// The engine's last line of error output, kept for the log when it ends by itself.
        /// </summary>
        public string LastStderr = "";

        private Process proc;
        private Stream input;
        private readonly object inLock = new object();
        private int pid;

        public bool Running
        {
            get { try { return proc != null && !proc.HasExited; } catch { return false; } }
        }

        public int Pid { get { return pid; } }

        /// <summary>
        /// An argument with a space, a tab or a quote is quoted as Windows reads a command line:
        /// backslashes before a quote are doubled and the quote escaped. StdioConn's programs are
        /// given their arguments the same way.
        /// </summary>
        internal static string Quote(string a)
        {
            if (a != "" && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            return "\"" + Regex.Replace(Regex.Replace(a, "(\\\\*)\"", "$1$1\\\""), "(\\\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// The engine's command line: the instructions from promptFile, the model as
        /// "provider/id[:thinking]", the tools allowed (none given: only the tools the engine's
        /// extensions bring, none of its own), the conversation memory (a folder to keep it in and
        /// go on with the last one, a chosen conversation file, or none kept at all), and with
        /// deferred the tool_search that finds the tools not shown.
        /// </summary>
        public static string BuildArgs(string promptFile, string model, string tools, string sessionsDir, bool rpc, bool cont, string sessionPath, bool deferred)
        {
            var a = new List<string>();
            if (rpc) { a.Add("--mode"); a.Add("rpc"); }
            else { a.Add("--mode"); a.Add("json"); }
            if (!string.IsNullOrEmpty(promptFile)) { a.Add("--system-prompt"); a.Add(promptFile); }
            if (!string.IsNullOrEmpty(model)) { a.Add("--model"); a.Add(model); }
            List<string> allow = (tools ?? "").Split(',').Select(t => t.Trim()).Where(t => t != "").ToList();
            if (deferred && allow.Count > 0 && !allow.Contains("tool_search")) allow.Add("tool_search");
            if (allow.Count > 0) { a.Add("--tools"); a.Add(string.Join(",", allow)); }
            else a.Add("--no-builtin-tools");
            if (string.IsNullOrEmpty(sessionsDir)) a.Add("--no-session");
            else
            {
                a.Add("--session-dir"); a.Add(sessionsDir);
                if (!string.IsNullOrEmpty(sessionPath)) { a.Add("--session"); a.Add(sessionPath); }
                else if (cont) a.Add("--continue");
            }
            return string.Join(" ", a.Select(Quote));
        }

        /// <summary>
        /// Starts the engine in workDir with env added to this process's environment. False with
        /// err when it cannot be started.
        /// </summary>
        public bool Start(string exe, string args, string workDir, Dictionary<string, string> env, out string err)
        {
            err = "";
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false),
            };
            if (env != null) foreach (KeyValuePair<string, string> kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            Process p;
            try { p = Process.Start(psi); }
            catch (Exception e) { err = "the engine cannot be started (" + e.Message + ")"; return false; }
            proc = p;
            pid = p.Id;
            input = p.StandardInput.BaseStream;
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = p.StandardOutput.ReadLine()) != null)
                    {
                        if (!line.TrimStart().StartsWith("{")) continue;
                        Dictionary<string, object> r = Json.Parse(line);
                        if (r == null) continue;
                        try { if (OnRecord != null) OnRecord(r); }
                        catch (Exception e) { Log.Line("talnovo: a record was not handled: " + e.GetType().Name); }
                    }
                }
                catch { }
                int code = -1;
                try { p.WaitForExit(); code = p.ExitCode; } catch { }
                if (OnExit != null) OnExit(code);
            }) { IsBackground = true, Name = "pi records" }.Start();
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = p.StandardError.ReadLine()) != null)
                        if (line.Trim() != "") LastStderr = line.Trim().Length > 300 ? line.Trim().Substring(0, 300) : line.Trim();
                }
                catch { }
            }) { IsBackground = true, Name = "pi stderr" }.Start();
            return true;
        }

        /// <summary>
        /// Sends one command as one line. False when the engine is gone or no longer reads.
        /// </summary>
        public bool Send(Dictionary<string, object> record)
        {
            if (proc == null) return false;
            byte[] b = new UTF8Encoding(false).GetBytes(Json.Write(record) + "\n");
            try
            {
                lock (inLock) { input.Write(b, 0, b.Length); input.Flush(); }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Closing its input asks the engine to end; after ms it is ended.
        /// </summary>
        public void Stop(int ms)
        {
            Process p = proc;
            if (p == null) return;
            try { lock (inLock) input.Close(); } catch { }
            try { if (!p.WaitForExit(ms)) p.Kill(); } catch { }
        }
    }
}
