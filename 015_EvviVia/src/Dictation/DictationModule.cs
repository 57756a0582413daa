using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Threading.Tasks;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace EvviVia.Dictation
{
    //! Dictation on the Pro. The engine is reached on a port the host hands down.
    //!
    //! The Pro takes every path through a live microphone. Recording, the level, and the pause or
    //! the soft boundary deciding when to cut are all measured against a stream that is still
    //! arriving, and the gap between two chunks is a real silence rather than an invented value.
    //!
    //! dict.transcribe arrives already decided. It carries the language and the vocabulary prompt
    //! and the audio section. The section is read here and closed before the answer goes out, so
    //! nothing held is left to be destroyed.
    //!
    //! Host to module:  dict.transcribe{id,port,map,size,lang,prompt,task}
    //! Module to host:  dict.result{id,status,body,ms,err}
    internal sealed class DictationModule : IProModule, IProEvents
    {
        private readonly ConcurrentDictionary<long, CancellationTokenSource> jobs =
            new ConcurrentDictionary<long, CancellationTokenSource>();
        private ProContext ctx;

        private BlockingCollection<Action> sessq = new BlockingCollection<Action>();

        public string Id { get { return "dictation"; } }

        public void Start(ProContext c)
        {
            ctx = c;
            // Each Start gets a fresh queue captured by its own loop. Stop completes the old
            // queue, so Add on it would throw.
            var q = new BlockingCollection<Action>();
            sessq = q;
            sess = null;
            sessThread = new Thread(() => SessLoop(q)) { IsBackground = true, Name = "dictation session" };
            // Windows Forms clipboard calls need a single-threaded apartment. The clipboard reader
            // set in SessBegin runs on this thread.
            sessThread.SetApartmentState(ApartmentState.STA);
            sessThread.Start();
            Log.Line("dictation module started");
        }

        //! The one thread that runs session jobs. It owns nothing but the queue, so a step that
        //! stalls holds back the rest of one recording and no other.
        private void SessLoop(BlockingCollection<Action> q)
        {
            // Ends only after CompleteAdding and once every queued step has run.
            foreach (var step in q.GetConsumingEnumerable())
            {
                // A failing step logs only its exception type; the loop carries on with the next
                // step.
                try { step(); }
                catch (Exception e) { Log.Line("session step failed: " + e.GetType().Name); }
            }
        }

        private DictSession sess;
        private Thread sessThread;

        private void SessBegin(Dict v)
        {
            // Settings are reread on every begin, so an ini edit applies from the next session.
            var s = DictSettings.FromIni(DevGate.SettingsFile(ctx.DataDir));
            // A clipboard read that throws counts as empty text.
            s.Clipboard = () => { try { return System.Windows.Forms.Clipboard.GetText(); } catch { return ""; } };
            sess = new DictSession(s, DictProfile.Parse(Json.Str(v, "opts", "")),
                Json.Int(v, "id", 0), Json.Bool(v, "live", false));
            // Inline editing needs both the setting and the request's flag.
            sess.Inline = s.EditInline && Json.Bool(v, "edit", false);
        }

        private void PolishBody(Dict v)
        {
            var t = new DictText(DictSettings.FromIni(DevGate.SettingsFile(ctx.DataDir)));
            var body = t.PolishBody(Json.Str(v, "model", ""), Json.Str(v, "text", ""), t.PolishTerms());
            ctx.Core.Post("dict.pbodyr", Json.Obj("id", Json.Int(v, "id", 0), "body", body));
        }

        private void PolishGuard(Dict v)
        {
            ctx.Core.Post("dict.pguardr", Json.Obj("id", Json.Int(v, "id", 0),
                "why", DictText.PolishGuard(Json.Str(v, "raw", ""), Json.Str(v, "pol", ""))));
        }

        private void SessFlush(DictSession s)
        {
            if (s.Out.Count == 0) return;
            var ops = new List<object>();
            foreach (var o in s.Out) ops.Add(Json.Obj("k", o.Kind, "t", o.Text));
            // Cleared after copying, so each operation is posted exactly once.
            s.Out.Clear();
            Log.Line("session " + s.Id + ": " + ops.Count + " operation(s)");
            ctx.Core.Post("dict.sops", Json.Obj("id", s.Id, "ops", ops));
        }

        private void SessInput(Dict v, string what)
        {
            var s = sess;
            // Input for another id, a finished session, or one dropped by dict.scancel is ignored.
            if (s == null || s.Id != Json.Int(v, "id", 0) || s.Finished) return;
            if (what == "res")
            {
                s.Result((int)Json.Int(v, "seq", 0), Json.Bool(v, "ok", false),
                    Json.Str(v, "text", ""), Json.Int(v, "gap", -1));
            }
            else if (what == "end")
            {
                // A missing or null total becomes 0; parsing uses the invariant culture so the
                // decimal point does not depend on locale.
                s.End(v.ContainsKey("total") && v["total"] != null
                        ? Convert.ToDouble(v["total"], System.Globalization.CultureInfo.InvariantCulture) : 0,
                    (int)Json.Int(v, "peak", 0), DictProfile.Parse(Json.Str(v, "opts", "")),
                    (int)Json.Int(v, "count", 0));
            }
            SessFlush(s);
        }

        public void Stop()
        {
            //! Let the session thread drain what is already posted, then end. Cancelling would leave
            //! an End waiting on a result that can no longer arrive.
            try { sessq.CompleteAdding(); }
            catch { }
            CloseRecorder();
            // In-flight jobs are cancelled; each Run still posts a result carrying the error.
            foreach (var kv in jobs) { try { kv.Value.Cancel(); } catch { } }
            jobs.Clear();
        }

        public bool OnEvent(string name, Dict v)
        {
            // Transcription runs on the thread pool rather than the session queue, so several jobs
            // can run at once.
            if (name == "dict.transcribe") { Task.Run(() => Run(v)); return true; }
            if (name == "dict.pbody") { sessq.Add(() => PolishBody(v)); return true; }
            if (name == "dict.pguard") { sessq.Add(() => PolishGuard(v)); return true; }
            if (name == "dict.xform")
            {
                sessq.Add(() => ctx.Core.Post("dict.xformr", Json.Obj(
                    "id", Json.Int(v, "id", 0),
                    "text", DictText.Transform(Json.Str(v, "text", ""), Json.Str(v, "mode", "")))));
                return true;
            }
            if (name == "dict.sbegin") { sessq.Add(() => SessBegin(v)); return true; }
            if (name == "dict.sres") { sessq.Add(() => SessInput(v, "res")); return true; }
            if (name == "dict.send") { sessq.Add(() => SessInput(v, "end")); return true; }
            if (name == "dict.scancel")
            {
                // Clears the session only if the id matches, so a late cancel cannot drop a newer
                // session.
                sessq.Add(() => { var s = sess; if (s != null && s.Id == Json.Int(v, "id", 0)) sess = null; });
                return true;
            }
            // Open, session toggling and stop run on the calling thread, not through the session
            // queue.
            if (name == "dict.open") { Open(v); return true; }
            if (name == "dict.session")
            {
                // Read once into a local so a concurrent close cannot null it between check and
                // set.
                var r = rec;
                if (r != null) r.SessionOn = Json.Bool(v, "on", false);
                return true;
            }
            if (name == "dict.stop") { StopRec(v); return true; }
            if (name == "dict.release") { MicRecorder.Release(Json.Str(v, "map", "")); return true; }
            if (name == "dict.cancel")
            {
                CancellationTokenSource t;
                if (jobs.TryRemove(Json.Int(v, "id", 0), out t)) { try { t.Cancel(); } catch { } }
                return true;
            }
            return false;
        }

        private async void Run(Dict v)
        {
            var id = Json.Int(v, "id", 0);
            var cts = new CancellationTokenSource();
            // dict.cancel finds the token here by id.
            jobs[id] = cts;
            EngineClient.Result res;
            try
            {
                var audio = ReadSection(Json.Str(v, "map", ""), (int)Json.Int(v, "size", 0));
                // An unreadable section is answered with error "audio" and no engine call.
                if (audio == null) res = new EngineClient.Result { Error = "audio" };
                else
                    res = await EngineClient.Transcribe((int)Json.Int(v, "port", 0), audio,
                        Json.Str(v, "prompt", ""), Json.Str(v, "lang", ""), cts.Token,
                        "json", Json.Str(v, "task", "")).ConfigureAwait(false);
            }
            catch (Exception e) { res = new EngineClient.Result { Error = e.GetType().Name }; }
            finally { CancellationTokenSource z; jobs.TryRemove(id, out z); }
            Log.Line("dict " + id + ": status " + res.Status + ", " + res.Body.Length + " chars, "
                + res.Ms + " ms" + (res.Error != "" ? ", " + res.Error : ""));
            ctx.Core.Post("dict.result", Json.Obj("id", id, "status", res.Status,
                "body", res.Body, "ms", res.Ms, "err", res.Error));
        }

        //! ----------------------------------------------------------------------
        //! Microphone.
        //!
        //! One recorder at a time; a new open closes whatever was recording. The level goes back as
        //! a fire and forget event, chunk seams while a recording continues, and stop returns the
        //! rest of the recording as a section. The host sets the pause and the chunk limits.
        //! ----------------------------------------------------------------------
        private MicRecorder rec;
        private long lastLevel;

        private void CloseRecorder()
        {
            // Take the field and clear it before disposing, so nothing reads a recorder that is
            // being disposed.
            var r = rec;
            rec = null;
            if (r != null) { try { r.Dispose(); } catch { } }
            // Runs even when no recorder was open.
            MicRecorder.ReleaseAll();
        }

        private void Open(Dict v)
        {
            CloseRecorder();
            // Reset so the first level of a new recording is never throttled by the previous one.
            lastLevel = 0;
            try
            {
                //! Size the region to the longest recording the host allows plus two seconds,
                //! so a frozen stream cannot grow without bound.
                var maxSec = (int)Math.Max(10, Math.Min(600, Json.Int(v, "maxSec", 120)));
                // With maxSec 120 the region is 120 * 32000 + 64000 = 3,904,000 bytes; the added
                // 64000 is the two seconds above.
                var vad = new Vad(maxSec * 32000 + 64000)
                {
                    PauseMs = (int)Json.Int(v, "pauseMs", 800),
                    ChunkMinMs = (int)Json.Int(v, "minMs", 2500),
                    ChunkMaxMs = (int)Json.Int(v, "maxMs", 15000),
                    Stream = Json.Bool(v, "stream", true),
                };
                var r = new MicRecorder(vad);
                r.Log = s => Log.Line("mic: " + s);
                r.OnLevel = () => SendLevel(r);
                r.OnChunk = ck => ctx.Core.Post("dict.chunk", Json.Obj(
                    "seq", ck.Seq, "from", ck.From, "to", ck.To, "gap", ck.Gap,
                    "map", ck.Map, "size", ck.Size));
                var opened = r.Open((uint)Json.Int(v, "dev", 0xFFFFFFFF), Json.Str(v, "fake", ""));
                // The recorder is kept only when Open returned true; otherwise rec stays null and
                // stop answers ok false.
                if (opened) rec = r;
                Log.Line("microphone " + (opened ? "open (" + r.UsedDevice + ")" : "did not open"));
                ctx.Core.Post("dict.opened", Json.Obj("ok", opened, "used", r.UsedDevice));
            }
            catch (Exception e)
            {
                Log.Line("microphone failed: " + e.GetType().Name);
                ctx.Core.Post("dict.opened", Json.Obj("ok", false, "used", "", "err", e.GetType().Name));
            }
        }

        private void SendLevel(MicRecorder r)
        {
            var now = r.Now;
            // Levels go out at most once per 120 clock units. From 1000, a level at 1100 is
            // dropped and one at 1120 is sent. A clock that reads lower than the last send always
            // sends and resets.
            if (now - lastLevel < 120 && now >= lastLevel) return;
            lastLevel = now;
            var s = r.State;
            ctx.Core.Post("dict.level", Json.Obj("n", s.N, "pk", s.LastPk, "peakAll", s.PeakAll,
                "heard", s.Heard, "loudAgo", s.Heard ? now - s.LastLoud : -1,
                "commitFrom", s.CommitFrom, "gapLast", s.GapLast));
        }

        private void StopRec(Dict v)
        {
            var id = Json.Int(v, "id", 0);
            // A second stop finds rec null and answers ok false.
            var r = rec;
            rec = null;
            if (r == null) { ctx.Core.Post("dict.stopped", Json.Obj("id", id, "ok", false)); return; }
            MicRecorder.Tail t;
            try
            {
                t = r.Stop((int)Json.Int(v, "from", -1), Json.Bool(v, "discard", false));
                ctx.Core.Post("dict.stopped", Json.Obj("id", id, "ok", true, "seconds", t.Seconds,
                    "total", t.Total, "tailPeak", t.TailPeak, "peakAll", t.PeakAll,
                    "gapLast", t.GapLast, "map", t.Map ?? "", "size", t.Size));
            }
            catch (Exception e)
            {
                Log.Line("microphone stop failed: " + e.GetType().Name);
                ctx.Core.Post("dict.stopped", Json.Obj("id", id, "ok", false));
            }
            finally { try { r.Dispose(); } catch { } }
        }

        //! The region belongs to the host; we open read only and copy out. A missing region is a
        //! refused request, not a crash.
        private static byte[] ReadSection(string name, int size)
        {
            // An empty name, a size of zero or less, or more than 64 MiB (67,108,864 bytes) is
            // refused before any open.
            if (string.IsNullOrEmpty(name) || size <= 0 || size > (64 << 20)) return null;
            try
            {
                using (var map = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read))
                using (var acc = map.CreateViewAccessor(0, size, MemoryMappedFileAccess.Read))
                {
                    var b = new byte[size];
                    acc.ReadArray(0, b, 0, size);
                    return b;
                }
            }
            catch (Exception) { return null; }
        }
    }
}
