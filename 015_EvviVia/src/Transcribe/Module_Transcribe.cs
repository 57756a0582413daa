/*
 * Decodes a media file to raw 16 kHz mono 16-bit PCM in a temporary file, then measures its
 * loudness in tenth-second windows. Chunker plans pieces from those windows, and each piece that
 * is not silent goes to a local speech engine as an in-memory WAV. The engine's verbose_json
 * answers are gathered into a Transcript, which writes txt, md, srt, vtt or json files.
 * TranscribeModule starts each job on a pool task through Execute, and TranscribeCli drives the
 * same steps from a console. The jobs map of cancellation sources and the volatile hold flag are
 * the state shared between the event thread and the workers. DecodeToRaw must finish before the
 * envelope pass and WavOf read the raw file, which Execute deletes in its finally.
 */
namespace EvviVia.Transcribe {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Dictation;

    // Media Foundation decodes whatever the machine can play to the 16 kHz
    // mono the engine wants, in one pass, through an IMFSourceReader. Format 1
    // (integer PCM), 16 bits, 1 channel, 16000 per second.
    internal static class MfDecoder {
        /// <summary>
        /// Samples per second; at 2 bytes per sample one second is 32000 bytes, so callers halve a
        /// byte count and divide by Rate to get seconds (320000 bytes gives 10 s).
        /// </summary>
        public const int Rate = 16000;

        // The whole file to mono 16-bit at 16 kHz in rawPath. Returns the
        // number of bytes written. Every failure the user should read is an
        // InvalidOperationException with a sentence.
        public static long DecodeToRaw(string file, string rawPath, CancellationToken ct) {
            // Set only after MFStartup returns, so the finally calls MFShutdown only when startup
            // succeeded.
            var started = false;
            IMFSourceReader reader = null;
            try {
                Mf.MFStartup(Mf.MF_VERSION, Mf.MFSTARTUP_FULL);
                started = true;
                try {
                    // GetFullPath resolves a relative name against the current directory before
                    // the reader sees it.
                    Mf.MFCreateSourceReaderFromURL(Path.GetFullPath(file), IntPtr.Zero, out reader);
                } catch (COMException ex) {
                    throw new InvalidOperationException("Windows cannot open this file as audio or video (" + Path.GetExtension(file) + "): " + HResultWords(ex.ErrorCode));
                }
                try {
                    // Everything is deselected first and then only the first audio stream is
                    // selected, so ReadSample never delivers video; if the second call fails, the
                    // file is reported as having no audio.
                    reader.SetStreamSelection(Mf.ALL_STREAMS, false);
                    reader.SetStreamSelection(Mf.FIRST_AUDIO_STREAM, true);
                } catch (COMException) {
                    throw new InvalidOperationException("this file has no audio");
                }
                IMFMediaType want;
                // The requested output type: PCM audio, 1 channel, 16000 Hz, 16 bits, block
                // alignment 2 (one channel of 2 bytes) and 32000 average bytes per second; these
                // values must agree with each other and with WavOf's header.
                Mf.MFCreateMediaType(out want);
                var mt = Mf.MF_MT_MAJOR_TYPE; var st = Mf.MF_MT_SUBTYPE;
                var audio = Mf.MFMediaType_Audio; var pcm = Mf.MFAudioFormat_PCM;
                want.SetGUID(ref mt, ref audio);
                want.SetGUID(ref st, ref pcm);
                var mch = Mf.MF_MT_AUDIO_NUM_CHANNELS; var mrate = Mf.MF_MT_AUDIO_SAMPLES_PER_SECOND;
                var mbits = Mf.MF_MT_AUDIO_BITS_PER_SAMPLE; var mblock = Mf.MF_MT_AUDIO_BLOCK_ALIGNMENT;
                var mavg = Mf.MF_MT_AUDIO_AVG_BYTES_PER_SECOND;
                want.SetUINT32(ref mch, 1);
                want.SetUINT32(ref mrate, (uint)Rate);
                want.SetUINT32(ref mbits, 16);
                want.SetUINT32(ref mblock, 2);
                want.SetUINT32(ref mavg, (uint)(2 * Rate));
                try {
                    // The reader must deliver the first audio stream in that type; when it cannot,
                    // the COMException becomes the user's sentence about a missing decoder.
                    reader.SetCurrentMediaType(Mf.FIRST_AUDIO_STREAM, IntPtr.Zero, want);
                } catch (COMException ex) {
                    throw new InvalidOperationException("Windows has no decoder for the audio of this file: " + HResultWords(ex.ErrorCode));
                }
                long bytesWritten = 0;
                // FileMode.Create truncates any earlier rawPath, FileShare.Read lets others read
                // it while it grows, and writes go through a 64 KB buffer.
                using (var fs = new FileStream(rawPath, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16)) {
                    for (; ; ) {
                        // Checked once per read, so a cancel stops the decode within one sample;
                        // the exception leaves through the using, which closes the file, and the
                        // finally, which releases the reader.
                        ct.ThrowIfCancellationRequested();
                        uint flags; long stamp; IMFSample s;
                        // The return value is treated as an HRESULT; a negative one ends the
                        // decode with a sentence.
                        int hr = reader.ReadSample(Mf.FIRST_AUDIO_STREAM, 0, out _, out flags, out stamp, out s);
                        if (hr < 0) {
                            throw new InvalidOperationException("reading the audio failed: " + HResultWords(hr));
                        }
                        // The end flag is tested before the sample, so the loop ends even when the
                        // last read brings no sample.
                        if ((flags & Mf.ENDOFSTREAM) != 0) {
                            break; // end of stream
                        }
                        // A read without a sample and without the end flag is skipped, and the
                        // next read is made.
                        if (s == null) {
                            continue;
                        }
                        IMFMediaBuffer buf;
                        // The sample is first made into one contiguous buffer; Lock then gives its
                        // address and the current length got, and only got bytes are copied, not
                        // the capacity max.
                        s.ConvertToContiguousBuffer(out buf);
                        IntPtr p; uint max, got;
                        buf.Lock(out p, out max, out got);
                        int len = (int)got;
                        var bytes = new byte[len];
                        Marshal.Copy(p, bytes, 0, len);
                        // The managed copy lets the buffer be unlocked before the file write.
                        buf.Unlock();
                        fs.Write(bytes, 0, len);
                        // bytesWritten adds up byte counts (len), not sample counts. The 800 MB
                        // check below and the caller's division by 2 both depend on that.
                        bytesWritten += len;
                        // The buffer and the sample are released on every pass, so COM objects do
                        // not pile up over hours of audio.
                        Marshal.ReleaseComObject(buf);
                        Marshal.ReleaseComObject(s);
                        // An hour at 16 kHz mono is about 115 MB on disk; stop
                        // at 800 MB, a little over seven hours, instead of
                        // filling the disk silently.
                        if (bytesWritten > 800L * 1024 * 1024) {
                            throw new InvalidOperationException("this recording is longer than seven hours: cut it into parts first");
                        }
                    }
                }
                return bytesWritten;
            } finally {
                // Runs on success and on every throw; errors from the release and the shutdown are
                // swallowed, so they cannot replace the exception already on its way out.
                if (reader != null) {
                    try {
                        Marshal.ReleaseComObject(reader);
                    } catch {
                    }
                }
                if (started) {
                    try {
                        Mf.MFShutdown();
                    } catch {
                    }
                }
            }
        }

        // The HRESULTs that actually come out of this path, in words instead of
        // hex.
        private static string HResultWords(int hr) {
            // The cast makes a negative int compare against the unsigned hex constants:
            // -2147024894 becomes 0x80070002. Codes not listed are printed as eight hex digits.
            uint u = (uint)hr;
            if (u == 0xC00D36C4) {
                return "the format is not supported (a Windows N edition needs the Media Feature Pack)";
            }
            if (u == 0xC00D5212) {
                return "no decoder for this format is installed";
            }
            if (u == 0x80070002 || u == 0x80070003) {
                return "the file was not found";
            }
            return "error 0x" + u.ToString("X8");
        }

        // Copy a range of the raw file out and put a 44-byte RIFF/PCM header on
        // it, in memory - for the one part that goes up, not the whole file.
        public static byte[] WavOf(FileStream raw, long fromSample, long toSample) {
            // n is a count of samples and is clamped to 0 when toSample is not past fromSample,
            // which gives a header-only WAV. Each sample is 2 bytes, so the seek goes to
            // fromSample × 2. Example: Execute's windows 300 to 550 are samples 480000 to 880000,
            // so n is 400000, the data is 800000 bytes (25 s) and the seek is to byte 960000.
            var n = (int)Math.Max(0, toSample - fromSample);
            var data = new byte[(long)n * 2];
            raw.Seek(fromSample * 2, SeekOrigin.Begin);
            int at = 0;
            // Read can return fewer bytes than asked, so the loop continues until the range is
            // full or the file ends; bytes not read stay zero, because outb was allocated at full
            // length.
            while (at < data.Length) {
                int k = raw.Read(data, at, data.Length - at);
                if (k <= 0) {
                    break;
                }
                at += k;
            }
            // outb is sized exactly header plus data, so the MemoryStream over it fills it in
            // place and the array is returned as is.
            var outb = new byte[44 + data.Length];
            using (var ms = new MemoryStream(outb))
            using (var bw = new BinaryWriter(ms)) {
                bw.Write(new byte[] { 82, 73, 70, 70 });
                // The RIFF size counts the file minus its first 8 bytes: 36 more header bytes plus
                // the data.
                bw.Write(36 + data.Length);
                bw.Write(new byte[] { 87, 65, 86, 69, 102, 109, 116, 32 });
                // The fmt chunk: size 16, format 1, 1 channel, Rate, byte rate Rate × 2 = 32000,
                // block alignment 2 and 16 bits, matching the type DecodeToRaw asked for.
                bw.Write(16);
                bw.Write((short)1);
                bw.Write((short)1);
                bw.Write(Rate);
                bw.Write(Rate * 2);
                bw.Write((short)2);
                bw.Write((short)16);
                bw.Write(new byte[] { 100, 97, 116, 97 });
                // The data chunk length, followed by the PCM bytes.
                bw.Write(data.Length);
                bw.Write(data, 0, at);
            }
            return outb;
        }
    }

    // The console half of this module. plan decodes nothing: it reads lines of
    // "total=... quiet=..." and writes the cut points the chunker plans for
    // them, so the cutting rules can be checked. decode writes the byte count
    // and the seconds of a decoded file. write takes an engine response and
    // writes every format. run does a whole job.
    internal static class TranscribeCli {
        /// <summary>
        /// a[1] selects the mode. plan reads a[2] and writes a[3]; write takes a JSON file a[2], an
        /// output folder a[3], formats a[4] and a source name a[5]; decode takes media a[2] and an
        /// output file a[3]; run takes a file a[2], a port a[3], an output folder a[4], formats
        /// a[5] and then optional pairs. The method returns 2 for too few arguments or an unknown
        /// mode, 1 for a failed run, and 0 otherwise.
        /// </summary>
        public static int Run(string[] a) {
            if (a.Length < 4) {
                return 2;
            }
            var inv = CultureInfo.InvariantCulture;
            string mode = a[1];
            switch (mode) {
                case "plan": {
                    var outSb = new StringBuilder();
                    // Blank lines and lines starting with "##" are skipped, and the rest are
                    // echoed with their plan.
                    var lines = File.ReadAllLines(a[2], Encoding.UTF8);
                    for (int i = 0; i < lines.Length; i++) {
                        var ln = lines[i].Trim();
                        if (ln == "" || ln.StartsWith("##")) {
                            continue;
                        }
                        double total = 0;
                        var quiet = new List<double>();
                        // Tokens are split on single spaces, and anything but total= and quiet= is
                        // ignored; without total the envelope is empty.
                        foreach (var p in ln.Split(new[] { ' ' })) {
                            if (p.StartsWith("total=")) {
                                total = double.Parse(p.Substring(6), inv);
                            } else if (p.StartsWith("quiet=")) {
                                foreach (var q in p.Substring(6).Split(new[] { ',' })) {
                                    if (q != "") {
                                        quiet.Add(double.Parse(q, inv));
                                    }
                                }
                            }
                        }
                        // A synthetic envelope with one value per tenth of a second, 800
                        // everywhere and 20 within 0.35 s of each quiet time. Example: total=3
                        // quiet=1.0 gives 30 windows, and windows 7 to 13 (0.7 s to 1.3 s) are 20,
                        // while 0.6 s is 0.4 s away and stays 800.
                        var env = new double[(int)Math.Round(total * 10)];
                        for (int s = 0; s < env.Length; s++) {
                            double t = s / 10.0;
                            env[s] = 800;
                            foreach (var q in quiet) {
                                if (Math.Abs(t - q) < 0.35) {
                                    env[s] = 20;
                                }
                            }
                        }
                        outSb.Append(ln).Append(" =>");
                        // The same arguments Execute uses, so the printed cuts are the ones a real
                        // job would make; window indices are printed as seconds with one decimal.
                        var pl = Chunker.Plan(env, 18, 25, 30);
                        foreach (var pc in pl) {
                            outSb.Append(' ').Append((pc.From / 10.0).ToString("0.0", inv)).Append('-').Append((pc.To / 10.0).ToString("0.0", inv));
                        }
                        outSb.Append('\n');
                    }
                    File.WriteAllText(a[3], outSb.ToString(), new UTF8Encoding(false));
                    return 0;
                }
                case "write": {
                    if (a.Length < 6) {
                        return 2;
                    }
                    // With no audio to measure, Duration starts at 0 and is raised to the latest
                    // segment end; offset and pieceSec are 0, so no times are capped.
                    var t = new Transcript { File = a[5], Duration = 0 };
                    t.AddVerbose(File.ReadAllText(a[2], Encoding.UTF8), 0, 0);
                    foreach (var s in t.Segs) {
                        if (s.End > t.Duration) {
                            t.Duration = s.End;
                        }
                    }
                    var paths = t.WriteAll(a[3], a[4]);
                    // The names the files actually got, one per line, so the
                    // caller knows what was written.
                    var nsb = new StringBuilder();
                    foreach (var p in paths) {
                        nsb.Append(Path.GetFileName(p)).Append('\n');
                    }
                    File.WriteAllText(Path.Combine(a[3], "index.txt"), nsb.ToString(), new UTF8Encoding(false));
                    return 0;
                }
                case "decode": {
                    // The PCM goes to a[3] + ".raw" and is deleted afterwards; only the count and
                    // the seconds remain, so 320000 bytes writes "320000 10.00". A failed delete
                    // is ignored and does not change the exit code.
                    var raw = a[3] + ".raw";
                    long n = MfDecoder.DecodeToRaw(a[2], raw, CancellationToken.None);
                    // count and seconds, in one place the caller can map back from
                    File.WriteAllText(a[3], n + " " + ((n / 2.0) / MfDecoder.Rate).ToString("0.00", inv) + "\n", new UTF8Encoding(false));
                    try {
                        File.Delete(raw);
                    } catch {
                    }
                    return 0;
                }
                case "run": {
                    // The whole job in one console process, for a caller that
                    // has no cancellation of its own. The result is one line
                    // in result.txt: ok, the error, the number of files, the
                    // seconds of audio and the language.
                    if (a.Length < 6) {
                        return 2;
                    }
                    // Options are read as name and value pairs from a[6] onward, and a later
                    // repeat of a name wins; the index moves by one, so an unknown token is passed
                    // over and its value is then looked at as a name.
                    string task = "";
                    string hintLang = "";
                    for (int ai = 6; ai + 1 < a.Length; ai += 1) {
                        if (a[ai] == "--task") {
                            task = a[ai + 1];
                        } else if (a[ai] == "--lang") {
                            hintLang = a[ai + 1];
                        }
                    }
                    // No prompt, hold always false and progress thrown away; int.Parse runs before
                    // Execute, so a port that is not a number throws out of Run instead of
                    // becoming an Error.
                    var o = TranscribeModule.Execute(a[2], int.Parse(a[3]), hintLang, "", a[4], a[5],
                        CancellationToken.None, () => false,
                        (ph, d, tot, au, eta) => { }, task);
                    // The folder is created here because Execute may fail before it creates one,
                    // and result.txt must still be written; a cancelled job gives, for example,
                    // "ok=0 err=[cancelled] files=0 seconds=0.0 language=".
                    Directory.CreateDirectory(a[4]);
                    var rp = Path.Combine(a[4], "result.txt");
                    File.WriteAllText(rp,
                        "ok=" + (o.Ok ? 1 : 0) + " err=[" + o.Error + "] files=" + o.Files.Count +
                        " seconds=" + o.Seconds.ToString("0.0", inv) + " language=" + o.Language + "\n",
                        new UTF8Encoding(false));
                    return o.Ok ? 0 : 1;
                }
                default:
                    return 2;
            }
        }
    }

    // The events module. Takes file.transcribe, file.cancel and file.hold;
    // emits file.progress and file.done. A job runs on its own worker thread
    // and can be held between pieces while live dictation needs the engine.
    internal sealed class TranscribeModule : IProModule, IProEvents {
        /// <summary>
        /// Set in Start; Progress and Done post through it, so Start must run before any job.
        /// </summary>
        private ProContext ctx;

        public string Id {
            get { return "transcribe"; }
        }

        public void Start(ProContext p) {
            ctx = p;
            Log.Line("transcribe module started");
        }

        public void Stop() {
            // Each job's token is cancelled; a worker notices at its next check and still posts
            // file.done with "cancelled".
            foreach (var kv in jobs) {
                try {
                    kv.Value.Cancel();
                } catch {
                }
            }
            jobs.Clear();
        }

        /// <summary>
        /// Job id to its cancellation source; an entry leaves when file.cancel takes it or when Run
        /// finishes.
        /// </summary>
        private readonly ConcurrentDictionary<long, CancellationTokenSource> jobs = new ConcurrentDictionary<long, CancellationTokenSource>();
        /// <summary>
        /// Written on the event thread and read by workers through the hold lambda, hence volatile.
        /// </summary>
        private volatile bool hold;

        public bool OnEvent(string name, Dictionary<string, object> v) {
            if (name == "file.transcribe") {
                // The job runs on a pool task and OnEvent returns at once; a repeated id replaces
                // the source stored for it.
                var cts = new CancellationTokenSource();
                jobs[Json.Int(v, "id")] = cts;
                Task.Run(() => Run(v, cts));
                return true;
            }
            if (name == "file.hold") {
                // The shell says whether the live loop is recording or busy
                // with a pass; the worker checks this between pieces rather
                // than cancelling, so nothing is lost and the hotkey is never
                // spoken over.
                hold = Json.Bool(v, "on");
                return true;
            }
            if (name == "file.cancel") {
                CancellationTokenSource cts;
                // Removing before cancelling makes a second file.cancel for the same id, or one
                // for an unknown or finished id, do nothing.
                if (jobs.TryRemove(Json.Int(v, "id"), out cts)) {
                    try {
                        cts.Cancel();
                    } catch {
                    }
                }
                return true;
            }
            return false;
        }

        private void Progress(long id, string phase, int done, int total, double audioSec, int eta) {
            // audioSec is rounded to a tenth of a second before posting.
            ctx.Core.Post("file.progress", Json.Obj("id", id, "phase", phase, "done", done, "total", total, "audioSec", Math.Round(audioSec, 1), "eta", eta));
        }

        private void Done(long id, bool ok, string err, List<string> files, double secs, string lang) {
            // File paths are joined with "|"; a null error, list or language is posted as empty.
            ctx.Core.Post("file.done", Json.Obj("id", id, "ok", ok ? 1 : 0, "err", err ?? "", "files", string.Join("|", (files ?? new List<string>()).ToArray()), "seconds", Math.Round(secs, 1), "language", lang ?? ""));
        }

        // The whole job on its own thread. Every failure mode is a sentence, not
        // a stack trace.
        private void Run(Dictionary<string, object> v, CancellationTokenSource cts) {
            // Execute turns its failures into an Outcome, so file.done is posted for success,
            // failure and cancel alike; the finally drops the id in every case. formats defaults
            // to "txt,srt" and task to empty.
            long id = Json.Int(v, "id");
            try {
                var o = Execute(
                    Json.Str(v, "file"),
                    (int)Json.Int(v, "port"),
                    Json.Str(v, "lang"),
                    Json.Str(v, "prompt"),
                    Json.Str(v, "outdir"),
                    Json.Str(v, "formats", "txt,srt"),
                    cts.Token,
                    () => hold,
                    (phase, done, total, audio, eta) => Progress(id, phase, done, total, audio, eta),
                    Json.Str(v, "task", ""));
                Done(id, o.Ok, o.Error, o.Files, o.Seconds, o.Language);
            } finally {
                CancellationTokenSource tmp;
                jobs.TryRemove(id, out tmp);
            }
        }

        /// <summary>
        /// The result of one job. Ok is set only at the end of a successful Execute, and Seconds is
        /// set once decoding ends, even when the job fails later.
        /// </summary>
        public sealed class Outcome {
            public bool Ok;
            public string Error = "";
            public List<string> Files = new List<string>();
            public double Seconds;
            public string Language = "";
        }

        /// <summary>
        /// Runs the whole job on the calling thread and blocks until done; any exception inside the
        /// main try becomes an Error sentence, and the raw file is deleted on every path out of it.
        /// </summary>
        public static Outcome Execute(string file, int port, string lang, string prompt, string outdir, string formats, CancellationToken ct, Func<bool> hold, Action<string, int, int, double, int> progress, string task = "") {
            var o = new Outcome();
            // leftovers of a job that was killed - an hour of video is a lot
            // of raw audio, so old ones are cleared at the next start and not
            // only when the job ran to the end
            try {
                // Raw files matching the prefix and older than 12 hours are deleted; a job still
                // writing its file keeps a recent write time, so it survives. All errors in this
                // sweep are ignored.
                foreach (var f in Directory.GetFiles(Path.GetTempPath(), "slytr_*.raw")) {
                    if (File.GetLastWriteTime(f) < DateTime.Now.AddHours(-12)) {
                        try {
                            File.Delete(f);
                        } catch {
                        }
                    }
                }
            } catch {
            }
            // Ten hex characters of a new GUID give a unique name that the sweep's pattern
            // matches.
            string raw = Path.Combine(Path.GetTempPath(), "slytr_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".raw");
            try {
                // A whole-file job is the heavier thing running - it must not
                // stutter the dictation hotkey it shares the machine with.
                try {
                    Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                } catch {
                }
                if (!File.Exists(file)) {
                    o.Error = "the file is not there any more";
                    return o;
                }
                // Posted before the long decode, with zero counts, so the shell shows a phase at
                // once.
                progress("decode", 0, 0, 0, 0);
                long total = MfDecoder.DecodeToRaw(file, raw, ct);
                // Bytes to samples to seconds: 3,200,000 bytes is 1,600,000 samples, or 100 s.
                double secs = (total / 2.0) / MfDecoder.Rate;
                o.Seconds = secs;
                // Less than half a second, 16000 bytes, counts as no sound.
                if (secs < 0.5) {
                    o.Error = "there is no sound in this file";
                    return o;
                }
                // A window is 1600 samples, 0.1 s, and nwin rounds up so a partial last window
                // counts: 1,600,050 samples give (1600050 + 1599) / 1600 = 1001 windows.
                const int win = MfDecoder.Rate / 10;
                int nwin = (int)((total / 2 + win - 1) / win);
                var env = new double[nwin];
                using (var fs = new FileStream(raw, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16)) {
                    var buf = new byte[win * 2];
                    for (int w = 0; w < nwin; w++) {
                        // Each window reads up to 3200 bytes and takes the RMS of the samples
                        // actually read; a read of nothing gives 0.
                        int got = fs.Read(buf, 0, buf.Length) / 2;
                        double sum = 0;
                        for (int i = 0; i < got; i++) {
                            // Little-endian: low byte, then high byte shifted up; the short cast
                            // restores the sign, so bytes 0x00, 0x80 are -32768.
                            short s = (short)(buf[2 * i] | (buf[2 * i + 1] << 8));
                            sum += (double)s * s;
                        }
                        env[w] = got > 0 ? Math.Sqrt(sum / got) : 0;
                    }
                }
                // Piece From and To are window indices in tenths of a second, as the
                // multiplications by win and the divisions by 10 below show.
                var pieces = Chunker.Plan(env, 18, 25, 30);
                // A piece that does not get a 200 is tried once more after a
                // pause. Two failures of the same piece end the job; one does
                // not, so a single 503 at engine start is not fatal.
                var t = new Transcript { File = file, Duration = secs };
                // Measures the speech phase alone, for the remaining-time estimate.
                var speechClock = Stopwatch.StartNew();
                int donePieces = 0;
                double doneAudio = 0;
                // A second read-only stream over the raw file, which WavOf seeks within for each
                // piece.
                using (var fs = new FileStream(raw, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16)) {
                    foreach (var pc in pieces) {
                        ct.ThrowIfCancellationRequested();
                        // The live dictation loop owns the engine while it is
                        // recording; stop at this piece boundary and wait rather
                        // than speak over the hotkey.
                        while (hold() && !ct.IsCancellationRequested) {
                            Thread.Sleep(300);
                        }
                        // Piece length in seconds, from window indices.
                        double pieceSec = (pc.To - pc.From) / 10.0;
                        // A piece judged silent sends no request but still counts toward the
                        // pieces and audio done.
                        if (!Chunker.IsSilent(env, pc, 30.0, 90.0)) {
                            // Window indices become sample positions; the Math.Min keeps the last
                            // piece inside the file, since its last window may be partial.
                            var wav = MfDecoder.WavOf(fs, (long)pc.From * win, Math.Min(total / 2, (long)pc.To * win));
                            // The call is awaited synchronously because the job already has its
                            // own thread; verbose_json gives the segments AddVerbose reads.
                            var res = EngineClient.Transcribe(port, wav, prompt, lang, ct, "verbose_json", task).GetAwaiter().GetResult();
                            // One retry after 1.5 s, skipped when the job is already cancelled.
                            if (res.Status != 200 && !ct.IsCancellationRequested) {
                                Thread.Sleep(1500);
                                res = EngineClient.Transcribe(port, wav, prompt, lang, ct, "verbose_json", task).GetAwaiter().GetResult();
                            }
                            // A cancel that landed while the request was in
                            // flight is reported as cancelled, not as the
                            // request's own outcome.
                            ct.ThrowIfCancellationRequested();
                            if (res.Status != 200) {
                                o.Error = "the speech engine did not answer (" + (res.Error != "" ? res.Error : "status " + res.Status) + ")";
                                return o;
                            }
                            // The piece's start in seconds turns the engine's piece-relative times
                            // into file times, and pieceSec caps them to the piece.
                            t.AddVerbose(res.Body, pc.From / 10.0, pieceSec);
                        }
                        donePieces++;
                        doneAudio += pieceSec;
                        // Seconds of work per second of audio so far, projected
                        // over what is left.
                        double rate = speechClock.Elapsed.TotalSeconds / Math.Max(1, doneAudio);
                        // Math.Max(1, …) avoids dividing by zero while no audio is done. Example:
                        // 60 s spent on 120 s of a 600 s file gives rate 0.5 and an eta of
                        // round(0.5 × 480) = 240 s.
                        progress("speech", donePieces, pieces.Count, doneAudio, (int)Math.Round(rate * Math.Max(0, secs - doneAudio)));
                    }
                }
                // Set before the empty check, so a job with no speech still reports a language
                // when one was detected.
                o.Language = t.Language;
                if (t.Segs.Count == 0) {
                    o.Error = "no speech was found in this file";
                    return o;
                }
                // Files go to outdir, or beside the source when outdir is empty.
                o.Files = t.WriteAll(String.IsNullOrEmpty(outdir) ? Path.GetDirectoryName(file) : outdir, formats);
                Log.Line("transcribe: " + pieces.Count + " pieces, " + o.Files.Count + " file(s) written");
                o.Ok = true;
                return o;
            } catch (OperationCanceledException) {
                // A cancel from any step, including the hold wait ending, is reported as
                // "cancelled".
                o.Error = "cancelled";
                return o;
            } catch (InvalidOperationException ex) {
                // Decoder failures arrive here with their sentence already written.
                o.Error = ex.Message;
                return o;
            } catch (IOException ex) {
                o.Error = "a file could not be read or written: " + ex.Message;
                return o;
            } catch (UnauthorizedAccessException) {
                o.Error = "this folder cannot be written to";
                return o;
            } catch (Exception ex) {
                // Only the type name is logged and shown, not the message or the stack.
                Log.Line("transcribe failed: " + ex.GetType().Name);
                o.Error = "something went wrong (" + ex.GetType().Name + ")";
                return o;
            } finally {
                try {
                    // Runs after every return above, so the raw audio never outlives the job
                    // unless the delete fails.
                    File.Delete(raw);
                } catch {
                }
            }
        }
    }

    // --- transcripts -------------------------------------------------------
    internal sealed class Seg {
        /// <summary>
        /// Seconds from the start of the whole file, not of the piece.
        /// </summary>
        public double Start, End;
        public string Text = "";
    }

    // The transcript of a whole file, built from the engine's verbose_json
    // answers piece by piece, and written out in each format.
    internal sealed class Transcript {
        /// <summary>
        /// Source path, used for output file names, the Markdown title and the json file field.
        /// </summary>
        public string File = "";
        public double Duration;
        public string Language = "";
        public readonly List<Seg> Segs = new List<Seg>();

        // Whisper's tokens for an empty span in different spellings.
        private static string Clean(string s) {
            // Whitespace is collapsed first; the anchored patterns drop only text that is nothing
            // but one marker, so a marker inside speech stays. The bracket form matches the listed
            // spellings exactly, while the round form ignores case.
            s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
            if (Regex.IsMatch(s, @"^\[(?:BLANK_AUDIO|SILENCE|MUSIC|Music|Silence)\]$") || Regex.IsMatch(s, @"^\((?:silence|music)\)$", RegexOptions.IgnoreCase)) {
                return "";
            }
            return s;
        }

        // Returns how many segments it added. pieceSec caps each segment to the
        // piece it came from, so no segment runs past its own audio.
        public int AddVerbose(string json, double offset, double pieceSec = 0) {
            // The cap is the end of the piece: offset 25 with pieceSec 25 gives 50, so a segment
            // at 24.0 to 26.1 becomes 49.0 to 50.0.
            double cap = pieceSec > 0 ? offset + pieceSec : double.MaxValue;
            int taken = 0;
            Dictionary<string, object> d;
            try {
                // Text that does not parse adds nothing and returns 0.
                d = Json.Parse(json);
            } catch {
                return 0;
            }
            if (d == null) {
                return 0;
            }
            // The first answer with a language sets it; later answers cannot change it.
            if (String.IsNullOrEmpty(Language)) {
                Language = Json.Str(d, "language");
            }
            object segs;
            // A string is also IEnumerable, so it is excluded; without a segments list, the whole
            // text becomes one segment that uses duration.
            if (d.TryGetValue("segments", out segs) && segs is System.Collections.IEnumerable && !(segs is string)) {
                foreach (object o in ((System.Collections.IEnumerable)segs)) {
                    var m = o as Dictionary<string, object>;
                    if (m == null) {
                        continue;
                    }
                    var text = Clean(Json.Str(m, "text"));
                    if (text == "") {
                        continue;
                    }
                    // Start and End are both capped, so a segment that starts past the cap becomes
                    // zero length at the cap.
                    Segs.Add(new Seg { Start = Math.Min(offset + Num(m, "start"), cap), End = Math.Min(offset + Num(m, "end"), cap), Text = text });
                    taken++;
                }
            } else {
                var t = Clean(Json.Str(d, "text"));
                if (t != "") {
                    // This fallback segment is not capped by pieceSec.
                    Segs.Add(new Seg { Start = offset, End = offset + Num(d, "duration"), Text = t });
                    taken++;
                }
            }
            return taken;
        }

        /// <summary>
        /// A missing, null or unconvertible value reads as 0.
        /// </summary>
        private static double Num(Dictionary<string, object> d, string k) {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) {
                return 0;
            }
            try {
                return Convert.ToDouble(v, Inv);
            } catch {
                return 0;
            }
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Negative times clamp to zero, and milliseconds are rounded before splitting: 3725.4567 s
        /// gives 3725457 ms, "01:02:05,457" with a comma for SRT or a dot for VTT.
        /// </summary>
        private static string Stamp(double sec, bool comma, bool hours = true) {
            if (sec < 0) {
                sec = 0;
            }
            long ms = (long)Math.Round(sec * 1000);
            long h = ms / 3600000, m = (ms / 60000) % 60, s = (ms / 1000) % 60, f = ms % 1000;
            var sep = comma ? "," : ".";
            return h.ToString("00", Inv) + ":" + m.ToString("00", Inv) + ":" + s.ToString("00", Inv) + sep + f.ToString("000", Inv);
        }

        /// <summary>
        /// Truncates to whole seconds: 3725.9 gives "01:02:05".
        /// </summary>
        private static string Clock(double sec) {
            long s = (long)sec;
            return (s / 3600).ToString("00", Inv) + ":" + ((s / 60) % 60).ToString("00", Inv) + ":" + (s % 60).ToString("00", Inv);
        }

        // Consecutive segments close together become one paragraph, opened with
        // its time.
        private List<KeyValuePair<double, string>> Paragraphs() {
            // A paragraph closes when the next segment starts at least 1.8 s after the previous
            // one ended, or when the buffer is already over 700 characters; the check comes before
            // appending, so a paragraph can pass 700 by one segment. A segment ending at 10.0
            // followed by one at 11.9 starts a new paragraph. The key is the start of the first
            // segment.
            var list = new List<KeyValuePair<double, string>>();
            var buf = new StringBuilder();
            double start = 0, lastEnd = 0;
            foreach (var s in Segs) {
                if (buf.Length > 0 && (s.Start - lastEnd >= 1.8 || buf.Length > 700)) {
                    list.Add(new KeyValuePair<double, string>(start, buf.ToString()));
                    buf.Length = 0;
                }
                if (buf.Length == 0) {
                    start = s.Start;
                } else {
                    buf.Append(' ');
                }
                buf.Append(s.Text);
                lastEnd = s.End;
            }
            if (buf.Length > 0) {
                list.Add(new KeyValuePair<double, string>(start, buf.ToString()));
            }
            return list;
        }

        public string ToTxt() {
            var sb = new StringBuilder();
            foreach (var p in Paragraphs()) {
                sb.Append(p.Value).Append("\n\n");
            }
            // Ends in exactly one newline; an empty transcript gives just "\n".
            return sb.ToString().TrimEnd('\n') + "\n";
        }

        public string ToMarkdown() {
            var sb = new StringBuilder();
            var name = Path.GetFileNameWithoutExtension(File);
            // The title is the source name without extension, or "Transcript" when that is empty.
            sb.Append("# ").Append(name == "" ? "Transcript" : name).Append("\n\n");
            double lastHeading = 0;
            foreach (var p in Paragraphs()) {
                if (p.Key >= lastHeading) {
                    sb.Append("## ").Append(Clock(p.Key)).Append("\n\n");
                    // At most one time heading per five-minute block: a heading at 130 s sets the
                    // next allowed one to 300 s, so a paragraph at 290 s gets none and one at 305
                    // s gets "00:05:05".
                    lastHeading = (Math.Floor(p.Key / 300) + 1) * 300;
                }
                sb.Append(p.Value).Append("\n\n");
            }
            return sb.ToString().TrimEnd('\n') + "\n";
        }

        // SRT and WebVTT cannot hold long segments. A segment longer than 80
        // characters is cut into cues over its own span, in proportion to
        // length, at sentence or clause ends rather than in the middle of a
        // word.
        private List<Seg> Cues() {
            var cues = new List<Seg>();
            foreach (var s in Segs) {
                if (s.Text.Length <= 80) {
                    cues.Add(s);
                    continue;
                }
                var parts = new List<string>();
                var text = s.Text;
                // Scanning downward from 80 picks the latest cut: a sentence end followed by a
                // space at 40 to 80, then a comma at 55 to 80, then any space at 40 to 80, else a
                // hard cut at 80. The text is longer than 80, so text[i] stays in range.
                while (text.Length > 80) {
                    int cut = -1;
                    for (int i = 80; i >= 40; i--) {
                        if (".?!".IndexOf(text[i - 1]) >= 0 && text[i] == ' ') {
                            cut = i;
                            break;
                        }
                    }
                    if (cut < 0) {
                        for (int i = 80; i >= 55; i--) {
                            if (text[i - 1] == ',' && text[i] == ' ') {
                                cut = i;
                                break;
                            }
                        }
                    }
                    if (cut < 0) {
                        for (int i = 80; i >= 40; i--) {
                            if (text[i] == ' ') {
                                cut = i;
                                break;
                            }
                        }
                    }
                    if (cut < 0) {
                        cut = 80;
                    }
                    parts.Add(text.Substring(0, cut).Trim());
                    text = text.Substring(cut).Trim();
                }
                if (text.Length > 0) {
                    parts.Add(text);
                }
                // Time is split by each part's length over the original length; trimmed spaces
                // count in the total but in no part, so the last cue ends slightly before s.End.
                // Text of 120 characters over 6 s cut into 75 and 44 gives 3.75 s and 2.2 s.
                double total = s.Text.Length, at = s.Start, span = s.End - s.Start;
                foreach (var p in parts) {
                    double d = span * p.Length / total;
                    cues.Add(new Seg { Start = at, End = at + d, Text = p });
                    at += d;
                }
            }
            return cues;
        }

        /// <summary>
        /// Greedy lines of up to 42 characters broken at spaces; a single word longer than 42 gets
        /// its own line uncut.
        /// </summary>
        private static string Wrap(string text) {
            var lines = new List<string>();
            var buf = new StringBuilder();
            foreach (var w in text.Split(' ')) {
                if (buf.Length > 0 && buf.Length + 1 + w.Length > 42) {
                    lines.Add(buf.ToString());
                    buf.Length = 0;
                }
                if (buf.Length > 0) {
                    buf.Append(' ');
                }
                buf.Append(w);
            }
            if (buf.Length > 0) {
                lines.Add(buf.ToString());
            }
            return string.Join("\n", lines.ToArray());
        }

        public string ToSrt() {
            var sb = new StringBuilder();
            int i = 0;
            foreach (var c in Cues()) {
                // Cues are numbered from 1, and each ends at least half a second after it starts,
                // so a zero-length capped segment still shows.
                sb.Append(++i).Append('\n').Append(Stamp(c.Start, true)).Append(" --> ").Append(Stamp(Math.Max(c.End, c.Start + 0.5), true)).Append('\n').Append(Wrap(c.Text)).Append("\n\n");
            }
            return sb.ToString();
        }

        public string ToVtt() {
            var sb = new StringBuilder("WEBVTT\n\n");
            foreach (var c in Cues()) {
                // VTT starts with its header, uses a dot before the milliseconds and carries no
                // cue numbers.
                sb.Append(Stamp(c.Start, false)).Append(" --> ").Append(Stamp(Math.Max(c.End, c.Start + 0.5), false)).Append('\n').Append(Wrap(c.Text)).Append("\n\n");
            }
            return sb.ToString();
        }

        public string ToJson() {
            var list = new List<object>();
            foreach (var s in Segs) {
                // Times are rounded to hundredths and duration to tenths; only the file name, not
                // the path, is written.
                list.Add(Json.Obj("start", Math.Round(s.Start, 2), "end", Math.Round(s.End, 2), "text", s.Text));
            }
            var d = Json.Obj("file", Path.GetFileName(File), "duration", Math.Round(Duration, 1), "language", Language, "segments", list);
            return Json.Write(d) + "\n";
        }

        // name.transcript.ext beside the source, or name.transcript (2).ext
        // and onward when that is taken.
        public static string FreePath(string dir, string source, string ext) {
            // Tries up to " (999)"; if every name up to it exists, the " (999)" path is returned
            // and WriteAll writes over it.
            var baseName = Path.GetFileNameWithoutExtension(source) + ".transcript";
            var path = Path.Combine(dir, baseName + "." + ext);
            for (int n = 2; System.IO.File.Exists(path) && n < 1000; n++) {
                path = Path.Combine(dir, baseName + " (" + n + ")." + ext);
            }
            return path;
        }

        // Returns the file names actually written, so the shell can count them.
        public List<string> WriteAll(string dir, string formats) {
            var written = new List<string>();
            Directory.CreateDirectory(dir);
            // Formats are split on commas, semicolons and spaces, and null means txt. Unknown
            // formats are skipped, and a repeated one is written again under the next free name,
            // because the first now exists.
            foreach (var f in (formats ?? "txt").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                var ext = f.Trim().ToLowerInvariant();
                string content;
                switch (ext) {
                    case "txt":
                        content = ToTxt();
                        break;
                    case "md":
                        content = ToMarkdown();
                        break;
                    case "srt":
                        content = ToSrt();
                        break;
                    case "vtt":
                        content = ToVtt();
                        break;
                    case "json":
                        content = ToJson();
                        break;
                    default:
                        continue;
                }
                var p = FreePath(dir, File, ext);
                // Only txt and md get a UTF-8 byte order mark; the others are written without one.
                System.IO.File.WriteAllText(p, content, new UTF8Encoding(ext == "txt" || ext == "md"));
                written.Add(p);
            }
            return written;
        }
    }
}
