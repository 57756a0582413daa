/*
 * Turns microphone audio into held WAV chunks and posts WAV audio to a local transcription engine,
 * alongside text helpers. MicRecorder captures 16 kHz mono 16-bit PCM from winmm, or paces a test
 * WAV file, and passes every buffer to Vad. Vad appends each buffer to one accumulator, tracks
 * peaks and quiet, and marks a byte offset to cut at. While the host's SessionOn is set, each cut
 * becomes a memory-mapped WAV registered in a static table until Release, and Stop builds the
 * final tail the same way. EngineClient sends a WAV as multipart form data to the engine's
 * /inference endpoint, WinSpell wraps the Windows spell checker through raw COM vtable calls, and
 * Rx translates an ASCII-flavoured regex dialect and adds null-tolerant string helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.MemoryMappedFiles;

namespace EvviVia.Dictation
    {
    /// <summary>
    /// Holds only static members: a lazily created HttpClient, a random source for boundaries and
    /// the request builders.
    /// </summary>
    static class EngineClient
        {
        /// <summary>
        /// Guards the lazy creation of the shared HttpClient in Client().
        /// </summary>
        static readonly object init = new object();
        /// <summary>
        /// Supplies the random suffix of each multipart boundary in Transcribe.
        /// </summary>
        static readonly Random rnd = new Random();

        // One HttpClient, kept alive across utterances so requests reuse the keep-alive connection.
        static System.Net.Http.HttpClient http;
        /// <summary>
        /// Creates the shared client on the first call and returns that same instance afterwards;
        /// the lock makes two racing first calls end up with one client. The ServicePointManager
        /// settings are process-wide and are applied once, just before the client exists.
        /// </summary>
        static System.Net.Http.HttpClient Client()
            {
            lock (init)
                {
                if(http != null) return http;
                // With Expect100Continue off, the body is sent at once instead of waiting for a
                // 100 Continue reply.
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = 16;
                // UseProxy=false: the engine is on loopback, so the proxy path is skipped.
                http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler{UseProxy=false});
                // A request that takes longer than 75 s surfaces in Transcribe as "cancelled",
                // since HttpClient reports its timeout as a TaskCanceledException.
                http.Timeout = TimeSpan.FromSeconds(75);
                return http;
                }
            }

        /// <summary>
        /// Builds the multipart/form-data body by hand: text parts for response_format and
        /// temperature 0.0, then prompt and language only when non-empty, a translate=true part
        /// only when task is exactly "translate", and last the WAV as the file part. The text is
        /// UTF-8 encoded while the audio is copied in as raw bytes, so the result is head + wav +
        /// closing delimiter in one array sized exactly to their sum.
        /// </summary>
        public static byte[] BuildMultipart(string boundary, byte[] wav, string prompt, string lang,
                                            string format="json", string task="")
            {
            var sb = new StringBuilder();
            foreach (var kv in new[] {
                new[]{"response_format", format},
                new[]{"temperature", "0.0"},
                })
                sb.Append("--").Append(boundary).Append("\r\nContent-Disposition: form-data; name=\"")
                  .Append(kv[0]).Append("\"\r\n\r\n").Append(kv[1]).Append("\r\n");

            if (!string.IsNullOrEmpty(prompt))
                sb.Append("--").Append(boundary).Append("\r\nContent-Disposition: form-data; name=\"prompt\"\r\n\r\n")
                  .Append(prompt).Append("\r\n");
            if (!string.IsNullOrEmpty(lang))
                sb.Append("--").Append(boundary).Append("\r\nContent-Disposition: form-data; name=\"language\"\r\n\r\n")
                  .Append(lang).Append("\r\n");
            if (task == "translate")
                sb.Append("--").Append(boundary)
                  .Append("\r\nContent-Disposition: form-data; name=\"translate\"\r\n\r\ntrue\r\n");

            sb.Append("--").Append(boundary).Append("\r\nContent-Disposition: form-data; name=\"file\"; filename=\"audio.wav\"\r\nContent-Type: audio/wav\r\n\r\n");
            // The closing delimiter starts with CRLF, which ends the file part's data, and carries
            // the trailing "--".
            string tail = "\r\n--" + boundary + "--\r\n";

            byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] foot = Encoding.UTF8.GetBytes(tail);
            byte[] body = new byte[head.Length + wav.Length + foot.Length];
            Buffer.BlockCopy(head, 0, body, 0, head.Length);
            Buffer.BlockCopy(wav, 0, body, head.Length, wav.Length);
            Buffer.BlockCopy(foot, 0, body, head.Length + wav.Length, foot.Length);
            return body;
            }

        /// <summary>
        /// Outcome of one Transcribe call: Status is the HTTP status code, 0 when no response
        /// arrived; Body is the response text; Error is empty on success, "cancelled" or an
        /// exception type name otherwise.
        /// </summary>
        public sealed class Result
            {
            public int Status;
            public int Ms;
            public string Body = "";
            public string Error = "";
            }

        public static async Task<Result> Transcribe(int port, byte[] wav, string prompt, string lang,
                                                    CancellationToken ct, string format="json", string task="")
            {
            var r = new Result();
            var sw = Stopwatch.StartNew();
            try
                {
                // A fresh boundary per request, "----vds" followed by nine random digits; the same
                // string goes into the body and the Content-Type header, so the two must match.
                string boundary = "----vds" + rnd.Next(100000000, 999999999);
                var content = new System.Net.Http.ByteArrayContent(BuildMultipart(boundary, wav, prompt, lang, format, task));
                // TryAddWithoutValidation attaches the boundary parameter to the header exactly as
                // written.
                content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
                using (var resp = await Client().PostAsync("http://127.0.0.1:" + port + "/inference", content, ct).ConfigureAwait(false))
                    {
                    r.Status = (int)resp.StatusCode;
                    // The body is read whatever the status, so an error response from the engine
                    // is returned as text too.
                    r.Body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            catch (OperationCanceledException) { r.Error = "cancelled"; }
            catch (Exception e) { r.Error = e.GetType().Name; }
            r.Ms = (int)sw.ElapsedMilliseconds;
            return r;
            }
        }

    /// <summary>
    /// Owns one capture session: a winmm input device or a test file feeding a worker thread, the
    /// Vad it reports into, and the callbacks the host sets. Open starts capture and Stop ends it
    /// and returns the tail; held maps live in a static table shared by all instances until Release
    /// or ReleaseAll.
    /// </summary>
    sealed class MicRecorder : IDisposable
        {
        // Held memory-mapped chunks, by map name, until the host releases them.
        static readonly Dictionary<string, MemoryMappedFile> held = new Dictionary<string, MemoryMappedFile>();
        /// <summary>
        /// Describes one held chunk handed to OnChunk: its sequence number, its byte interval in
        /// Vad.Acc, the silence before it, and the name and size of the mapped WAV.
        /// </summary>
        public sealed class Held
            {
            public int Seq;
            public int From, To;          // PCM interval in the accumulator, byte offsets
            public long Gap;              // silence BEFORE the chunk, end to start, ms; -1 unknown
            public string Map;
            /// <summary>
            /// Size is the full WAV length, with the header and both pads included.
            /// </summary>
            public int Size;
            public MemoryMappedFile File; // disposed on release, not left to the GC
            }

        // CALLBACK_EVENT signals a kernel event when a buffer is done;
        // WAVE_MAPPER (UINT)-1 lets Windows pick the default input.
        const uint CALLBACK_EVENT = 0x00050000;
        const uint WAVE_MAPPER = 0xFFFFFFFF;
        const int BufCount = 8;       // eight 250 ms buffers = a 2 s hardware read-ahead
        /// <summary>
        /// 250 ms of 16 kHz 16-bit mono: 250 × 16 samples × 2 bytes = 8000 bytes per buffer.
        /// </summary>
        const int BufBytes = 250 * 16 * 2;
        const int HdrSize = 48;       // sizeof WAVEHDR on x64
        const int Pad = 6400;         // 200 ms of silence around every WAV

        /// <summary>
        /// Mirrors the Win32 WAVEFORMATEX layout passed to waveInOpen, so the field order must stay
        /// as it is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct WaveFormatEx
            {
            public ushort wFormatTag; public ushort nChannels; public uint nSamplesPerSec;
            public uint nAvgBytesPerSec; public ushort nBlockAlign; public ushort wBitsPerSample; public ushort cbSize;
            }

        /// <summary>
        /// The winmm capture sequence used here: open with an event callback, prepare and queue
        /// headers, start, and at the end stop, reset, unprepare and close.
        /// </summary>
        [DllImport("winmm.dll")] static extern int waveInOpen(out IntPtr h, uint dev, ref WaveFormatEx fmt, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] static extern int waveInPrepareHeader(IntPtr h, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] static extern int waveInUnprepareHeader(IntPtr h, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] static extern int waveInAddBuffer(IntPtr h, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] static extern int waveInStart(IntPtr h);
        [DllImport("winmm.dll")] static extern int waveInStop(IntPtr h);
        [DllImport("winmm.dll")] static extern int waveInReset(IntPtr h);
        [DllImport("winmm.dll")] static extern int waveInClose(IntPtr h);

        /// <summary>
        /// The detector and accumulator this recorder feeds; Feed and Stop touch it only under
        /// gate.
        /// </summary>
        readonly Vad vad;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly object gate = new object();
        /// <summary>
        /// Signalled by winmm when a buffer completes, and by Stop or Dispose to wake the worker.
        /// </summary>
        readonly AutoResetEvent ev = new AutoResetEvent(false);

        IntPtr h = IntPtr.Zero;
        /// <summary>
        /// Unmanaged WAVEHDR blocks and their data buffers, paired by index; next is the ring
        /// position Harvest checks first.
        /// </summary>
        IntPtr[] hdrs = new IntPtr[BufCount];
        IntPtr[] mems = new IntPtr[BufCount];
        int next;
        /// <summary>
        /// Marked volatile so the worker loop sees the write from Stop or Dispose without a lock.
        /// </summary>
        volatile bool closing;
        Thread worker;
        /// <summary>
        /// Test-mode PCM, set only when Open is given a file.
        /// </summary>
        byte[] fakePcm;
        /// <summary>
        /// Shared counter for chunk and tail map names and Held.Seq; it is incremented only inside
        /// gate.
        /// </summary>
        int chunkSeq;
        public string UsedDevice = "";

        public Action<string> Log = (string s) => { };
        /// <summary>
        /// When false, Feed clears the detector's cuts, so no chunk is held.
        /// </summary>
        public bool SessionOn;            // the host decided to submit this utterance
        public Action<Held> OnChunk;      // a chunk was cut and held
        /// <summary>
        /// Both callbacks run outside gate with any exception swallowed, so a failing handler
        /// cannot stop capture.
        /// </summary>
        public Action OnLevel;            // after every buffer


        public MicRecorder(Vad v) { vad = v; }
        public Vad State { get { return vad; } }

        // Milliseconds since the recorder was created, offset by 1000000.
        public long Now { get { return clock.ElapsedMilliseconds + 1000000; } }

        /// <summary>
        /// Starts capture and returns whether it did; when both opens fail, no buffers are
        /// allocated and no thread starts. A non-empty fakeWav replaces the device with a paced
        /// file reader, and dev is then ignored.
        /// </summary>
        public bool Open(uint dev, string fakeWav)
            {
            if (!string.IsNullOrEmpty(fakeWav))
                {
                // Test mode: skip the 44-byte WAV header and play the rest as PCM.
                byte[] all = File.ReadAllBytes(fakeWav);
                // A file shorter than the header yields an empty PCM array, so FakeLoop feeds only
                // silence.
                fakePcm = new byte[Math.Max(0, all.Length - 44)];
                Buffer.BlockCopy(all, 44, fakePcm, 0, fakePcm.Length);
                UsedDevice = "test file";
                worker = new Thread(FakeLoop) { IsBackground = true, Name = "fake microphone" };
                worker.Start();
                return true;
                }

            // 16 kHz mono 16-bit PCM; cbSize is written as zero.
            var fmt = new WaveFormatEx {
                wFormatTag = 1, nChannels = 1, nSamplesPerSec = 16000,
                nAvgBytesPerSec = 16000 * 2, nBlockAlign = 2, wBitsPerSample = 16, cbSize = 0 };

            // The event handle is passed as the callback target, so completed buffers wake
            // WaveLoop through ev.
            int hr = waveInOpen(out h, dev, ref fmt, ev.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CALLBACK_EVENT);
            UsedDevice = dev == WAVE_MAPPER ? "default" : "device " + dev;
            // The chosen device can fail where the mapper succeeds; fall back to the Windows default.
            if (hr != 0 && dev != WAVE_MAPPER)
                {
                Log("waveInOpen failed on device " + dev + " (" + hr + "): trying the Windows default");
                hr = waveInOpen(out h, WAVE_MAPPER, ref fmt, ev.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CALLBACK_EVENT);
                UsedDevice = "default (fallback)";
                }
            // Reached with a nonzero hr only when the mapper open failed too, or when dev was the
            // mapper from the start.
            if (hr != 0) { Log("waveInOpen failed (" + hr + ")"); return false; }

            // Every buffer is prepared and queued before waveInStart, so the device has all eight
            // to fill in turn.
            for (int i = 0; i < BufCount; i++)
                {
                mems[i] = Marshal.AllocHGlobal(BufBytes);
                hdrs[i] = Marshal.AllocHGlobal(HdrSize);
                // Zeroes the 48-byte header in six 8-byte writes, so flags and byte counts start
                // clear.
                for (int b = 0; b < HdrSize; b += 8) Marshal.WriteInt64(hdrs[i], b, 0);
                Marshal.WriteIntPtr(hdrs[i], 0, mems[i]);     // lpData
                Marshal.WriteInt32(hdrs[i], 8, BufBytes);     // dwBufferLength (flags start at offset 24)
                waveInPrepareHeader(h, hdrs[i], HdrSize);
                waveInAddBuffer(h, hdrs[i], HdrSize);
                }
            waveInStart(h);

            worker = new Thread(WaveLoop) { IsBackground = true, Name = "microphone" };
            worker.Start();
            return true;
            }

        /// <summary>
        /// Wakes on the buffer event or after 60 ms at most, then drains any finished buffers; the
        /// timeout keeps the loop checking closing even when no event arrives.
        /// </summary>
        void WaveLoop()
            {
            while (!closing)
                {
                ev.WaitOne(60);
                Harvest();
                }
            }

        /// <summary>
        /// Walks the ring from next in order and stops at the first buffer that is not yet done,
        /// handling at most eight per call. Each finished buffer's bytes are copied to a managed
        /// array and fed, the header is requeued unless closing, and next advances, so this loop
        /// follows the same rotation in which the buffers were queued.
        /// </summary>
        void Harvest()
            {
            for (int spin = 0; spin < BufCount; spin++)
                {
                IntPtr hdr = hdrs[next];
                int flags = Marshal.ReadInt32(hdr, 24);
                if ((flags & 1) == 0) break;                 // WHDR_DONE not set: nothing more ready
                int got = Marshal.ReadInt32(hdr, 12);        // dwBytesRecorded:
                if (got > 0)                                 // bytes actually captured, which on a
                    {                                        // stalled device is less than the
                    byte[] tmp = new byte[got];              // buffer length it was handed.
                    Marshal.Copy(mems[next], tmp, 0, got);
                    Feed(tmp, got);
                    }
                Marshal.WriteInt32(hdr, 12, 0);              // dwBytesRecorded = 0 before reuse
                // During Stop buffers are not requeued, so the reset device holds none of them
                // when they are freed.
                if (!closing) waveInAddBuffer(h, hdr, HdrSize);
                next = (next + 1) % BufCount;
                }
            }

        /// <summary>
        /// Test-mode loop that feeds one 8000-byte buffer per 250 ms tick. Each deadline is origin
        /// + n × 250 rather than an offset from the previous sleep, so oversleeping one tick is
        /// made up on the next instead of drifting.
        /// </summary>
        void FakeLoop()
            {
            int pos = 0;                                     // paced like a real microphone so the
            long origin = clock.ElapsedMilliseconds;         // detectors' timing measurements hold.
            int n = 0;
            while (!closing)
                {
                n++;
                long due = origin + n * 250;
                long wait = due - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                byte[] tmp = new byte[BufBytes];             // a short final read pads with silence,
                if (pos < fakePcm.Length)                    // exactly like a device read
                    {
                    int copy = Math.Min(BufBytes, fakePcm.Length - pos);
                    Buffer.BlockCopy(fakePcm, pos, tmp, 0, copy);
                    pos += copy;
                    }
                // Always a full buffer: once the file is exhausted, the loop keeps feeding
                // all-zero buffers until closing is set.
                Feed(tmp, BufBytes);
                }
            }

        // Audio consumer: fills the accumulator and, during a session, holds each chunk the detector cuts.
        void Feed(byte[] buf, int got)
            {
            Held chunkToSend = null;
            Action surface;
            lock (gate)
                {
                long now = Now;
                vad.Feed(buf, 0, got, now);
                // A cut is pending. Outside a session it is cleared without moving CommitFrom, so
                // the detector can mark a new cut on a later buffer.
                if (vad.Cut != 0)
                    {
                    if (SessionOn)
                        {
                        var cut = vad.CutChunk(now);
                        // CutChunk returns null when the cut is not past CommitFrom or the chunk
                        // is too quiet; then nothing is held.
                        if (cut != null) chunkToSend = Hold(cut);
                        }
                    else vad.Cut = 0;
                    }
                }
            // Callbacks run after gate is released, so a slow handler does not hold up the locked
            // section in Stop.
            surface = OnLevel;
            if (surface != null) { try { surface(); } catch { } }
            if (chunkToSend != null && OnChunk != null) try { OnChunk(chunkToSend); } catch { }
            }

        // A cut chunk becomes a named memory-mapped file, held until released.
        Held Hold(Vad.Chunk c)
            {
            // Copies Acc from From up to To into a padded WAV, writes it into a new named map of
            // exactly that size and registers it in held. Example: a 2 s chunk is 64000 bytes of
            // PCM, so the map holds 44 + 6400 + 64000 + 6400 = 76844 bytes.
            int n = c.To - c.From;
            byte[] wav = BuildWav(vad.Acc, c.From, n);
            // The name combines the process id with chunkSeq, so names differ within one run;
            // CreateNew throws if a map of that name already exists.
            string map = @"Local\SlyDictChunk_" + Process.GetCurrentProcess().Id + "_" + (++chunkSeq);
            var file = MemoryMappedFile.CreateNew(map, wav.Length);
            using (var v = file.CreateViewAccessor(0, wav.Length)) v.WriteArray(0, wav, 0, wav.Length);
            lock (held) held[map] = file;
            return new Held { Seq = chunkSeq, From = c.From, To = c.To, Gap = c.GapBefore, Map = map, Size = wav.Length, File = file };
            }

        /// <summary>
        /// Wraps n bytes of pcm starting at from in a 44-byte header with 200 ms on each side; the
        /// pads are the new array's zero bytes, which are silence in 16-bit PCM.
        /// </summary>
        public static byte[] BuildWav(byte[] pcm, int from, int n)
            {
            int data = Pad + n + Pad;                // a pad before AND after
            byte[] w = new byte[44 + data];
            Buffer.BlockCopy(pcm, from, w, 44 + Pad, n);
            WriteHeader(w, data);
            return w;
            }

        /// <summary>
        /// Writes a standard 44-byte PCM header: RIFF size 36 + data, a 16-byte fmt chunk with
        /// format 1, one channel, 16000 Hz, 32000 bytes/s, block align 2 and 16 bits, then the data
        /// chunk size. BitConverter writes in the machine's byte order, which is little-endian on
        /// x86 and x64 Windows, as RIFF requires.
        /// </summary>
        static void WriteHeader(byte[] w, int dataBytes)
            {
            Buffer.BlockCopy(BitConverter.GetBytes(0x46464952), 0, w, 0, 4);        // RIFF
            Buffer.BlockCopy(BitConverter.GetBytes(36 + dataBytes), 0, w, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(0x45564157), 0, w, 8, 4);        // WAVE
            Buffer.BlockCopy(BitConverter.GetBytes(0x20746D66), 0, w, 12, 4);       // fmt
            Buffer.BlockCopy(BitConverter.GetBytes(16), 0, w, 16, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((short)1), 0, w, 20, 2);
            Buffer.BlockCopy(BitConverter.GetBytes((short)1), 0, w, 22, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(16000), 0, w, 24, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(32000), 0, w, 28, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((short)2), 0, w, 32, 2);
            Buffer.BlockCopy(BitConverter.GetBytes((short)16), 0, w, 34, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(0x61746164), 0, w, 36, 4);       // data
            Buffer.BlockCopy(BitConverter.GetBytes(dataBytes), 0, w, 40, 4);
            }

        // Called by the host once the engine is done with a held map.
        public static void Release(string map)
            {
            // An unknown or already released name returns at once, so a second Release of the same
            // map does nothing; Dispose runs outside the lock.
            MemoryMappedFile f;
            lock (held)
                {
                if (!held.TryGetValue(map, out f)) return;
                held.Remove(map);
                }
            try { f.Dispose(); } catch { }
            }

        /// <summary>
        /// Summary of the final stretch returned by Stop: Seconds is the tail's length and Total
        /// the whole accumulator's, both at 32000 bytes per second. TailPeak is the loudest buffer
        /// overlapping the tail, PeakAll the loudest overall, and GapLast the detector's last
        /// measured silence.
        /// </summary>
        public sealed class Tail
            {
            public double Seconds;
            public double Total;
            public int TailPeak;
            public int PeakAll;
            public long GapLast;
            // The tail is a held chunk too. Left empty when the tail is discarded.
            public string Map;
            public int Size;
            public MemoryMappedFile File;   // disposed on release, not left to the GC
            }

        /// <summary>
        /// Shuts down capture and, unless discard is set, turns Acc from from to the end into a
        /// held tail map; a negative from means the end of the last committed chunk. The worker is
        /// stopped and joined for up to 1.5 s, then the device is stopped, reset and harvested, and
        /// only then are the headers and data buffers freed.
        /// </summary>
        public Tail Stop(int from, bool discard = false)
            {
            closing = true;
            ev.Set();
            if (worker != null) try { worker.Join(1500); } catch { } // wait out the device thread before
                                                                     // freeing memory it was writing into
            if (h != IntPtr.Zero)
                {
                waveInStop(h);
                waveInReset(h);
                // After waveInReset, pending buffers come back marked done; Harvest feeds any
                // recorded bytes and, since closing is set, does not queue them again.
                Harvest();                                   // reclaim the final DONE buffers
                for (int i = 0; i < BufCount; i++)
                    {
                    waveInUnprepareHeader(h, hdrs[i], HdrSize);
                    Marshal.FreeHGlobal(hdrs[i]);
                    Marshal.FreeHGlobal(mems[i]);
                    }
                waveInClose(h);
                h = IntPtr.Zero;
                }

            var t = new Tail();
            lock (gate)
                {
                if (from < 0) from = vad.CommitFrom;
                // Clamped to the range 0 to N and rounded down to an even offset, so the tail
                // starts on a sample boundary. Example: from = 12345 with N = 20000 gives start
                // 12344 and n = 7656 bytes, about 0.24 s.
                int start = Math.Min(Math.Max(0, from), vad.N);
                start -= start % 2;
                int n = vad.N - start;
                // From offset 0 the overall peak is the tail's peak; otherwise the peaks of
                // buffers ending after start are searched, among those Vad still keeps.
                int tp = start == 0 ? vad.PeakAll : 0;
                if (start > 0)
                    foreach (var p in vad.Peaks)
                        if (p.End > start && p.Pk > tp) tp = p.Pk;
                t.Seconds = n / 32000.0;
                t.Total = (double)vad.N / 32000.0;
                t.TailPeak = tp;
                t.PeakAll = vad.PeakAll;
                t.GapLast = vad.GapLast;
                // A discarded tail returns its measurements with Map empty and nothing held.
                if (discard) return t;
                // The final tail is a held chunk too, so it takes the same path.
                byte[] tail = BuildWav(vad.Acc, start, n);
                string tailMap = @"Local\SlyDictTail_" + Process.GetCurrentProcess().Id + "_" + (++chunkSeq);
                var tailFile = MemoryMappedFile.CreateNew(tailMap, tail.Length);
                using (var v = tailFile.CreateViewAccessor(0, tail.Length)) v.WriteArray(0, tail, 0, tail.Length);
                lock (held) held[tailMap] = tailFile;
                t.Map = tailMap; t.Size = tail.Length; t.File = tailFile;
                }
            return t;
            }


        /// <summary>
        /// Only signals the worker to exit; device handles, unmanaged buffers and held maps are
        /// freed by Stop and by Release or ReleaseAll.
        /// </summary>
        public void Dispose()
            {
            closing = true;
            ev.Set();
            }

        /// <summary>
        /// Disposes every held chunk and tail map from every recorder at once and empties the
        /// table.
        /// </summary>
        public static void ReleaseAll()
            {
            lock (held)
                {
                foreach (var kv in held) { try { kv.Value.Dispose(); } catch { } }
                held.Clear();
                }
            }
        }

    /// <summary>
    /// Accumulates all PCM of one recording in a fixed array and decides where to cut it. Each Feed
    /// appends a buffer, measures its peak, updates the noise floor, quiet run and segment peak,
    /// and may set Cut; CutChunk then consumes Cut and advances CommitFrom. Offsets are bytes into
    /// Acc, where 32 bytes make one millisecond.
    /// </summary>
    sealed class Vad
        {
        /// <summary>
        /// Per-buffer record: End is the value of N after that buffer, and Pk is its peak
        /// magnitude.
        /// </summary>
        public struct Peak { public int End, Pk; }

        public readonly System.Collections.Generic.List<Peak> Peaks = new System.Collections.Generic.List<Peak>();

        public sealed class Chunk { public int From, To; public long GapBefore; }

        /// <summary>
        /// Acc holds N valid bytes; CommitFrom is where the next chunk starts, and Cut is a pending
        /// cut offset, 0 when none.
        /// </summary>
        public byte[] Acc;
        public int N;
        public int PeakAll;
        public int CommitFrom;
        /// <summary>
        /// Quiet counts consecutive quiet buffers; SegMax is the highest peak since the last cut.
        /// </summary>
        public int Quiet;
        public int SegMax;
        public int Cut;
        public int LastPk;
        // Pause and chunk limits in ms. Hesitant or safety-critical speech lowers the pause and
        // lengthens the max; fast precise speech does the opposite.
        public int PauseMs = 800, ChunkMinMs = 2500, ChunkMaxMs = 15000;
        /// <summary>
        /// With Stream false, Feed keeps measuring but never sets Cut.
        /// </summary>
        public bool Stream = true;
        public long LastLoud;
        /// <summary>
        /// GapOpen is the time a silence began, 0 when none is open; Now's large offset keeps real
        /// timestamps away from that 0. GapLast is the length of the last silence closed by a loud
        /// buffer, -1 when not measured.
        /// </summary>
        public long GapOpen;
        public long GapLast = -1;
        public bool Heard;
        public bool SegHeard;

        /// <summary>
        /// Starts high, so the first buffer's peak becomes the noise floor.
        /// </summary>
        public int Noise = 99999;

        public Vad(int maxBytes) { Acc = new byte[maxBytes]; }

        /// <summary>
        /// Appends a buffer and updates the measurements. A buffer that would overflow Acc is
        /// dropped whole before any measurement, so the detector stops changing once Acc is full.
        /// </summary>
        public void Feed(byte[] mem, int offset, int got, long now)
            {
            if (got <= 0 || N + got > Acc.Length) return;
            Buffer.BlockCopy(mem, offset, Acc, N, got);
            N += got;

            int pk = 0;
            // Reads every fourth 16-bit sample, an 8-byte stride, to find the peak.
            for (int i = 0; i < got; i += 8)
                {
                int v = Math.Abs((int)BitConverter.ToInt16(mem, offset + i));
                if (v > pk) pk = v;
                }
            LastPk = pk;
            if (pk > PeakAll) PeakAll = pk;

            // The noise floor is the quietest buffer seen; 900 is the floor for the loud gate.
            if (pk < Noise) Noise = pk;
            // Loud threshold: Noise 200 gives 900 and Noise 400 gives 1200. A loud buffer closes
            // any open gap into GapLast.
            int loud = Math.Max(900, Noise * 3);
            if (pk > loud) { LastLoud = now; Heard = true; if (GapOpen != 0) { GapLast = now - GapOpen; GapOpen = 0; } }
            if (pk > SegMax) SegMax = pk;
            // Quiet is relative to the segment's own peak as well as to the noise floor.
            if (pk < SegMax * 0.15 || pk < Noise * 2 + 60) Quiet++;
            else Quiet = 0;
            // A segment counts as heard once any buffer since the last cut reached 700.
            SegHeard = SegMax >= 700;
            Peaks.Add(new Peak { End = N, Pk = pk });
            // Peaks are recorded even when no cut can be taken; a pending Cut blocks new cuts
            // until CutChunk clears it.
            if (!Stream || Cut != 0) return;

            // Segment length in ms since CommitFrom, at 32 bytes per ms.
            double segMs = (N - CommitFrom) / 32.0;
            // Pause length in buffers, counting each as 250 ms: PauseMs 800 gives round(3.2) = 3.
            int quietNeed = Math.Max(1, (int)Math.Round(PauseMs / 250.0, MidpointRounding.AwayFromZero));
            // Pause cut: after a heard segment of at least ChunkMinMs, enough quiet buffers place
            // an even cut half way back into the quiet run, 4000 bytes (125 ms) per quiet buffer.
            // Example: Quiet 3 sets Cut = N - 12000, 375 ms before the end of a 750 ms silence.
            if (SegHeard && Quiet >= quietNeed && segMs >= ChunkMinMs)
                { int c = N - Quiet * 4000; Cut = c - c % 2; return; }
            // Length cut: with no pause, the last eleven buffers at most are searched for the
            // quietest one ending more than 16000 bytes (500 ms) past CommitFrom, and the cut goes
            // 4000 bytes before its end. If none qualifies, Cut stays 0 and the check repeats on
            // the next buffer.
            if (segMs >= ChunkMaxMs)
                {
                int best = 0, bp = 999999;
                for (int i = Math.Max(1, Peaks.Count - 11); i <= Peaks.Count; i++)
                    { var pp = Peaks[i-1]; if (pp.End > CommitFrom + 16000 && pp.Pk < bp) { bp = pp.Pk; best = pp.End - 4000; } }
                if (best > CommitFrom) Cut = best - best % 2;
                }
            }

        // Takes the pending cut; the returned interval becomes a held chunk.
        public Chunk CutChunk(long now)
            {
            // Cut is consumed in every case, so a rejected cut is not retried.
            int c = Cut;
            Cut = 0;
            // A cut at or before CommitFrom yields nothing and leaves the segment state unchanged.
            if (c <= CommitFrom) return null;
            int from = CommitFrom;
            int q = Quiet;
            // CommitFrom moves to the cut before the loudness check, so a chunk dropped for a low
            // peak is skipped rather than carried into the next chunk.
            CommitFrom = c;
            SegHeard = false; SegMax = 0; Quiet = 0;
            int peak = 0;
            // The chunk's peak also counts buffers ending up to 8000 bytes (250 ms) past the cut;
            // afterwards, peaks that end at or before the cut are removed from the list.
            foreach (var x in Peaks) if (x.End > from && x.End <= c + 8000 && x.Pk > peak) peak = x.Pk;
            while (Peaks.Count > 0 && Peaks[0].End <= c) Peaks.RemoveAt(0);
            // A chunk whose peak stays under 350 is dropped rather than sent to the decoder.
            if (peak < 350) return null;
            // The chunk reports the gap measured before it and resets GapLast; GapOpen is moved
            // back by the quiet run (q × 250 ms), so the next gap is measured from where the
            // silence began.
            long gap = GapLast; GapLast = -1;
            GapOpen = now - q * 250;
            return new Chunk { From = from, To = c, GapBefore = gap };
            }
        }

    /// <summary>
    /// Checks single words against the Windows en-US spell checker, calling it through raw vtable
    /// slots. The checker is created once per thread, since checker and tried are thread-static,
    /// while verdicts go into one cache shared by all threads under gate.
    /// </summary>
    static class WinSpell
        {
        // Windows' own spell checker, with a per-word cache.
        [ThreadStatic] static IntPtr checker;
        [ThreadStatic] static bool tried;

        [ComImport, Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC"), ClassInterface(ClassInterfaceType.None)]
        class SpellCheckerFactoryCoClass { }

        /// <summary>
        /// Only the first three factory methods are declared, and CreateSpellChecker is the only
        /// one called.
        /// </summary>
        [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ISpellCheckerFactory
            {
            [PreserveSig] int SupportedLanguages(out IntPtr value);
            [PreserveSig] int IsSupported([MarshalAs(UnmanagedType.LPWStr)] string lang, out int result);
            [PreserveSig] int CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string lang, out IntPtr checker);
            }

        /// <summary>
        /// Signatures for ISpellChecker.Check, IEnumSpellingError.Next and IUnknown.Release,
        /// invoked through function pointers read from a vtable.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CheckFn(IntPtr self, [MarshalAs(UnmanagedType.LPWStr)] string text, out IntPtr errors);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int NextFn(IntPtr self, out IntPtr error);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate uint ReleaseFn(IntPtr self);

        /// <summary>
        /// Reads the object's vtable pointer and returns the function at index slot as a delegate
        /// of type T. Slot 2 is IUnknown's Release, and Check at 4 and Next at 3 follow the
        /// standard layouts of their interfaces.
        /// </summary>
        static T Slot<T>(IntPtr obj, int slot) where T : class
            {
            IntPtr vtable = Marshal.ReadIntPtr(obj);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(vtable, slot * IntPtr.Size), typeof(T));
            }
        static void Release(IntPtr obj) { if (obj != IntPtr.Zero) Slot<ReleaseFn>(obj, 2)(obj); }

        static readonly Dictionary<string, bool> cache = new Dictionary<string, bool>();
        static readonly object gate = new object();
        public static string LastError = "";

        /// <summary>
        /// Returns whether w is a valid word, after lowercasing it invariantly so cache keys ignore
        /// case. When no checker exists or a check call fails, whenUnavailable is returned and
        /// nothing is cached; only real verdicts are cached.
        /// </summary>
        public static bool Valid(string w, bool whenUnavailable)
            {
            lock (gate)
                {
                w = Rx.Lower(w);
                bool cached;
                if (cache.TryGetValue(w, out cached)) return cached;

                // Creation is tried once per thread; after a failure that thread keeps returning
                // whenUnavailable, and LastError holds the reason.
                if (!tried)
                    {
                    tried = true;
                    try
                        {
                        IntPtr obj;
                        int hr = ((ISpellCheckerFactory)new SpellCheckerFactoryCoClass())
                                    .CreateSpellChecker("en-US", out obj);
                        if (hr == 0) checker = obj;
                        else { LastError = "CreateSpellChecker hr=0x" + hr.ToString("X8"); }
                        }
                    catch (Exception e) { checker = IntPtr.Zero; LastError = e.GetType().Name + ": " + e.Message; }
                    }
                if (checker == IntPtr.Zero) return whenUnavailable;

                bool result = false, decided = false;
                try
                    {
                    IntPtr errors;
                    int hr = Slot<CheckFn>(checker, 4)(checker, w, out errors);
                    if (hr == 0 && errors != IntPtr.Zero)
                        {
                        IntPtr error;
                        // Next returns S_OK (0) with an error object when the word is flagged and
                        // S_FALSE (1) when there is none, so 1 means valid; any other value leaves
                        // the result undecided.
                        int step = Slot<NextFn>(errors, 3)(errors, out error);
                        result = (step == 1);
                        decided = (step == 0 || step == 1);
                        // A returned error object is released first, then the enumerator itself.
                        if (step == 0) Release(error);
                        Release(errors);
                        }
                    else LastError = "Check hr=0x" + hr.ToString("X8");
                    }
                catch (Exception e) { LastError = e.GetType().Name + ": " + e.Message; }

                if (!decided) return whenUnavailable;   // call failed, so not a verdict
                cache[w] = result;
                return result;
                }
            }
        }
    // Pattern dialect -> .NET:
    //   \b  ASCII word-character boundary, not .NET's Unicode one; inside a class it stays \b.
    //   \s \S \d \D \w \W  ASCII sets.
    //   \x{hex}  a code point.
    //   \p{..} \P{..}  passed through.
    //   A leading "i)" means case-insensitive.
    static class Rx
        {
        // ASCII word boundary.
        const string AsciiBoundary = "(?:(?<=[A-Za-z0-9_])(?![A-Za-z0-9_])|(?<![A-Za-z0-9_])(?=[A-Za-z0-9_]))";

        /// <summary>
        /// Compiled regexes keyed by the pattern as given, with any "i)" prefix included; entries
        /// are never evicted.
        /// </summary>
        static readonly Dictionary<string, Regex> cache = new Dictionary<string, Regex>();

        /// <summary>
        /// Rewrites the dialect into .NET syntax in one pass, tracking whether it is inside a
        /// bracket class so that \s, \d and \w expand without extra brackets there. Example:
        /// \bcat\d becomes the ASCII boundary group, then cat, then [0-9].
        /// </summary>
        public static string Translate(string p)
            {
            var output = new StringBuilder();
            bool insideClass = false;
            for (int i = 0; i < p.Length; i++)
                {
                char c = p[i];
                // A lone backslash at the very end is not treated as an escape and is copied as
                // is.
                if (c == '\\' && i + 1 < p.Length)
                    {
                    char n = p[++i];
                    switch (n)
                        {
                        case 'b':
                            output.Append(insideClass ? @"\b" : AsciiBoundary);
                            break;
                        case 's': output.Append(insideClass ? @" \t\n\f\r" : @"[ \t\n\f\r]"); break;
                        case 'S': output.Append(@"[^ \t\n\f\r]"); break;
                        // insideClass: the outer brackets already exist, so no nested class is written.
                        case 'd': output.Append(insideClass ? "0-9" : "[0-9]"); break;
                        case 'D': output.Append(@"[^0-9]"); break;
                        case 'w': output.Append(insideClass ? @"A-Za-z0-9_" : "[A-Za-z0-9_]"); break;
                        case 'W': output.Append(@"[^A-Za-z0-9_]"); break;
                        case 'x':
                            if (i + 1 < p.Length && p[i + 1] == '{')
                                {
                                int r = p.IndexOf('}', i);
                                int cp = Convert.ToInt32(p.Substring(i + 2, r - i - 2), 16);
                                output.Append(@"\u").Append(cp.ToString("X4"));
                                i = r;
                                }
                            else output.Append(@"\x");
                            break;
                        // Property classes keep their braced argument unchanged.
                        case 'P': case 'p':
                            output.Append('\\').Append(n);
                            if (i + 1 < p.Length && p[i + 1] == '{')
                                {
                                int r = p.IndexOf('}', i);
                                output.Append(p, i + 1, r - i);
                                i = r;
                                }
                            break;
                        // Any other escape is copied with its backslash.
                        default:  output.Append('\\').Append(n); break;
                        }
                    }
                else if (c == '[' && !insideClass) { insideClass = true; output.Append(c); if (i + 1 < p.Length && p[i + 1] == '^') { output.Append('^'); i++; } }
                else if (c == ']' && insideClass) { insideClass = false; output.Append(c); }
                else output.Append(c);
                }
            return output.ToString();
            }

        /// <summary>
        /// Returns the cached Regex for pattern, or compiles and caches it; a leading "i)" turns on
        /// IgnoreCase and is stripped before translation. Every pattern compiles culture-invariant,
        /// and a compile error propagates with nothing cached.
        /// </summary>
        public static Regex Get(string pattern)
            {
            lock (cache)
                {
                Regex rx;
                if (cache.TryGetValue(pattern, out rx)) return rx;
                var options = RegexOptions.CultureInvariant;
                string body = pattern;
                if (body.StartsWith("i)", StringComparison.Ordinal))
                    {
                    options |= RegexOptions.IgnoreCase;
                    body = body.Substring(2);
                    }
                rx = new Regex(Translate(body), options);
                cache[pattern] = rx;
                return rx;
                }
            }

        /// <summary>
        /// IsMatch, Match and Replace treat a null subject as the empty string.
        /// </summary>
        public static bool IsMatch(string s, string pattern) { return Get(pattern).IsMatch(s ?? ""); }

        public static System.Text.RegularExpressions.Match Match(string s, string pattern, int startAt = 0)
            {
            return Get(pattern).Match(s ?? "", startAt);
            }

        public static string Replace(string s, string pattern, string replacement)
            {
            return Get(pattern).Replace(s ?? "", replacement);
            }

        /// <summary>
        /// Trim and RTrim default to spaces and tabs, Lower and Upper use the invariant culture,
        /// and all of them map null to empty.
        /// </summary>
        public static string Trim(string s) { return Trim(s, " \t"); }
        public static string Trim(string s, string chars) { return (s ?? "").Trim(chars.ToCharArray()); }
        public static string RTrim(string s) { return RTrim(s, " \t"); }
        public static string RTrim(string s, string chars) { return (s ?? "").TrimEnd(chars.ToCharArray()); }
        public static string Lower(string s) { return (s ?? "").ToLowerInvariant(); }
        public static string Upper(string s) { return (s ?? "").ToUpperInvariant(); }

        // ASCII-only case folding, as the comparisons below use.
        static char Fold(char c) { return c >= 'A' && c <= 'Z' ? (char)(c + 32) : c; }

        /// <summary>
        /// Equal when the lengths match and each pair of chars is identical or equal after ASCII
        /// folding, so non-ASCII letters must match exactly; null counts as empty.
        /// </summary>
        public static bool Eq(string a, string b)
            {
            a = a ?? ""; b = b ?? "";
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i] && Fold(a[i]) != Fold(b[i])) return false;
            return true;
            }

        // 1-based position of needle in hay, ASCII case-insensitive; 0 when absent.
        public static int InStr(string hay, string needle)
            {
            // An empty needle is found at position 1. Example: InStr("Hello", "LL") returns 3.
            hay = hay ?? ""; needle = needle ?? "";
            if (needle.Length == 0) return 1;
            for (int at = 0; at + needle.Length <= hay.Length; at++)
                {
                bool same = true;
                for (int k = 0; k < needle.Length && same; k++)
                    if (hay[at + k] != needle[k] && Fold(hay[at + k]) != Fold(needle[k])) same = false;
                if (same) return at + 1;
                }
            return 0;
            }

        public static bool Has(string hay, string needle) { return InStr(hay, needle) > 0; }

        /// <summary>
        /// Counts spaces plus one, so empty text gives 1 and "a  b" with two spaces gives 3.
        /// </summary>
        public static int SpaceParts(string s)
            {
            int parts = 1;
            string text = s ?? "";
            for (int i = 0; i < text.Length; i++)
                if (text[i] == ' ') parts++;
            return parts;
            }

        /// <summary>
        /// Uppercases only the first character, invariantly; LowFirst below does the same in lower
        /// case, and an empty string comes back unchanged.
        /// </summary>
        public static string UpFirst(string w)
            {
            if (w.Length != 0) return Upper(w.Substring(0, 1)) + w.Substring(1);
            return w;
            }

        public static string LowFirst(string w)
            {
            if (w.Length != 0) return Lower(w.Substring(0, 1)) + w.Substring(1);
            return w;
            }
    }
}
