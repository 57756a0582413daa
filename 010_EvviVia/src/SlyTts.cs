/*
 * Runs a background text-to-speech helper that takes request files named req_*.txt from a work
 * directory, speaks their text through an offline speech engine reached by native handles, and
 * publishes its status as key=value lines in state.txt. The main loop hands each request to
 * Handle; speak and seek put a Job tagged with the current generation on jobQ, SynthLoop splits
 * its text into chunks and turns each into a Clip on playQ, and PlayLoop plays the clips through
 * waveOut or, in silent mode, just waits out their length. Cancel raises the generation so every
 * older job and clip is dropped at its next check. Loaded models live in a small
 * least-recently-used table guarded by ttsLock, with loadLock letting one load run at a time, and
 * fake mode replaces the engine with sine tones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class Program {
    /// <summary>
    /// Settings read from cfg.txt in Serve, with case-insensitive keys; C and CI treat an empty
    /// value as missing.
    /// </summary>
    static Dictionary<string, string> cfg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// stLock guards the fields published in state.txt and serializes WriteState; ttsLock guards
    /// models, modelOrder, loadedKey and loadedSpec and each native generate call; loadLock lets
    /// only one model load run at a time.
    /// </summary>
    static readonly object stLock = new object();
    static readonly object ttsLock = new object();
    static readonly object loadLock = new object();
    /// <summary>
    /// Generation counter: every Job and Clip stores the value current when it was made, and Cancel
    /// increments it, so anything carrying an older value is skipped.
    /// </summary>
    static volatile int gen = 0;
    static bool ready = false, speaking = false, fake = false, silent = false;
    /// <summary>
    /// lastSeq is the seq of the latest speak request and doneSeq the seq whose final clip finished
    /// or failed, so a reader of state.txt can tell when a request is over.
    /// </summary>
    static int lastSeq = 0, doneSeq = 0, cacheHits = 0, synthCount = 0;
    static int playOk = 0, playFail = 0, playErr = 0;
    static long loadMs = 0, lastGenMs = 0, firstMs = 0;
    static string err = "", loadedKey = "", work, stateFile, tag;
    static Spec initialSpec = null, loadedSpec = null;
    /// <summary>
    /// Native engine handle per Spec.Key; modelOrder holds the same keys, least recently used
    /// first, and eviction takes from its front.
    /// </summary>
    static Dictionary<string, IntPtr> models = new Dictionary<string, IntPtr>();
    static List<string> modelOrder = new List<string>();
    static int loads = 0;
    /// <summary>
    /// Request files that were read but could not be deleted, so a later scan does not run them a
    /// second time.
    /// </summary>
    static HashSet<string> handled = new HashSet<string>();
    /// <summary>
    /// Idle exit limit in seconds; 0 turns idle exit off.
    /// </summary>
    static volatile int idleLimit = 0;
    static volatile bool paused = false, ownerGone = false;
    static Job curJob = null;
    /// <summary>
    /// Comma-separated source line index per chunk from LineMap, or empty when no map could be
    /// built.
    /// </summary>
    static volatile string chunkLines = "";
    /// <summary>
    /// playIdx is the chunk now playing, totalChunks stays 0 until the current text is split, and
    /// failedSeq is the seq of the last job whose synthesis threw.
    /// </summary>
    static volatile int playIdx = 0, totalChunks = 0, failedSeq = 0;
    static float curSpeed = 1f;
    static DateTime pausedSince = DateTime.UtcNow;
    /// <summary>
    /// The waveOut device handle currently open, or zero; waveLock keeps pause, resume and reset
    /// from racing its open and close.
    /// </summary>
    static IntPtr curWave = IntPtr.Zero;
    static readonly object waveLock = new object();
    static DateTime started = DateTime.UtcNow;
    static DateTime lastReq = DateTime.UtcNow;
    /// <summary>
    /// jobQ feeds SynthLoop, preQ feeds the preload thread and playQ feeds PlayLoop, each with one
    /// consuming thread.
    /// </summary>
    static BlockingCollection<Job> jobQ = new BlockingCollection<Job>();
    static BlockingCollection<Spec> preQ = new BlockingCollection<Spec>();
    static BlockingCollection<Clip> playQ = new BlockingCollection<Clip>();
    /// <summary>
    /// Synthesized audio for short chunks; cacheOrder records insertion order so the oldest entry
    /// is dropped once more than 64 are held.
    /// </summary>
    static Dictionary<string, Pcm> cache = new Dictionary<string, Pcm>();
    static List<string> cacheOrder = new List<string>();

    /// <summary>
    /// Setting names copied into Spec.P; EnsureModelCore reads the ones that belong to the chosen
    /// engine.
    /// </summary>
    static readonly string[] SpecKeys = { "model", "voices", "tokens", "datadir", "lexicon", "dp", "te", "ve", "voc", "json", "uidx", "vstyle" };

    /// Build a Spec from the settings under a key prefix.
    static Spec SpecFrom(Dictionary<string, string> d, string prefix) {
        string eng, mkey;
        // Returns null when prefix+"eng" is absent or empty, which callers read as no model named;
        // with prefix "m_" the keys read are m_eng, m_mkey, m_model and so on.
        if (!d.TryGetValue(prefix + "eng", out eng) || eng == "") return null;
        d.TryGetValue(prefix + "mkey", out mkey);
        var s = new Spec();
        s.Eng = eng.ToLowerInvariant();
        // Without an mkey setting the engine name is the key, so two specs of the same engine
        // share one model slot and one set of cache entries.
        s.Key = mkey ?? eng;
        foreach (string k in SpecKeys) { string v; if (d.TryGetValue(prefix + k, out v)) s.P[k] = v; }
        return s;
    }
    static string C(string k, string d) { string v; return cfg.TryGetValue(k, out v) && v != "" ? v : d; }
    /// <summary>
    /// Parses the setting as an invariant integer and falls back to d when it is missing or not a
    /// number.
    /// </summary>
    static int CI(string k, int d) { int v; return int.TryParse(C(k, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : d; }

    /// <summary>
    /// Copies the string as null-terminated UTF-8 into unmanaged memory for a native config field;
    /// each pointer goes into keep and nothing in this code frees it, so it stays valid for as long
    /// as the engine may read it.
    /// </summary>
    static IntPtr U(string s) {
        byte[] b = Encoding.UTF8.GetBytes(s + "\0");
        IntPtr p = Marshal.AllocHGlobal(b.Length);
        Marshal.Copy(b, 0, p, b.Length);
        keep.Add(p);
        return p;
    }
    static List<IntPtr> keep = new List<IntPtr>();

    /// <summary>
    /// Builds the whole snapshot, writes it to a .tmp file and then swaps it in, so a reader sees
    /// either the old or the new file rather than a half-written one; IO errors are swallowed so a
    /// failed write does not stop speech.
    /// </summary>
    static void WriteState() {
        lock (stLock) {
            try {
                var sb = new StringBuilder();
                sb.Append("ready=").Append(ready ? 1 : 0).Append("\n");
                sb.Append("speaking=").Append(speaking ? 1 : 0).Append("\n");
                sb.Append("seq=").Append(lastSeq).Append("\n");
                sb.Append("done=").Append(doneSeq).Append("\n");
                // CR and LF become spaces because each state entry must stay on one key=value
                // line.
                sb.Append("err=").Append(err.Replace("\r", " ").Replace("\n", " ")).Append("\n");
                sb.Append("load_ms=").Append(loadMs).Append("\n");
                sb.Append("gen_ms=").Append(lastGenMs).Append("\n");
                sb.Append("first_ms=").Append(firstMs).Append("\n");
                sb.Append("cache_hits=").Append(cacheHits).Append("\n");
                sb.Append("synth=").Append(synthCount).Append("\n");
                sb.Append("play_ok=").Append(playOk).Append("\n");
                sb.Append("play_fail=").Append(playFail).Append("\n");
                sb.Append("play_err=").Append(playErr).Append("\n");
                sb.Append("region=").Append(loadedKey).Append("\n");
                sb.Append("fake=").Append(fake ? 1 : 0).Append("\n");
                sb.Append("paused=").Append(paused ? 1 : 0).Append("\n");
                sb.Append("failed=").Append(failedSeq).Append("\n");
                sb.Append("idx=").Append(playIdx).Append("\n");
                sb.Append("total=").Append(totalChunks).Append("\n");
                sb.Append("lines=").Append(chunkLines).Append("\n");
                sb.Append("speed=").Append(curSpeed.ToString("0.00", CultureInfo.InvariantCulture)).Append("\n");
                sb.Append("loads=").Append(loads).Append("\n");
                sb.Append("models=").Append(models.Count).Append("\n");
                sb.Append("pid=").Append(Process.GetCurrentProcess().Id).Append("\n");
                string tmp = stateFile + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first write moves the
                // temporary file into place instead.
                if (File.Exists(stateFile)) File.Replace(tmp, stateFile, null);
                else File.Move(tmp, stateFile);
            } catch { }
        }
    }

    static void SetSpeaking(bool v) { lock (stLock) speaking = v; WriteState(); }

    /// <summary>
    /// On failure of a foreground load, ready is set back to true so the status does not stay stuck
    /// on loading, and the exception is rethrown; quiet preloads leave ready alone.
    /// </summary>
    static IntPtr EnsureModel(Spec s, bool quiet) {
        try { return EnsureModelCore(s, quiet); } catch { if (!quiet) { lock (stLock) ready = true; WriteState(); } throw; }
    }
    static bool TryHave(Spec s, out IntPtr have) {
        lock (ttsLock) {
            // A hit moves the key to the end of modelOrder, marking it most recently used, and
            // records it as the loaded model.
            if (models.TryGetValue(s.Key, out have)) { modelOrder.Remove(s.Key); modelOrder.Add(s.Key); loadedKey = s.Key; loadedSpec = s; return true; }
        }
        return false;
    }
    static IntPtr EnsureModelCore(Spec s, bool quiet) {
        IntPtr have;
        // First check without loadLock so a model already in the table is returned at once, even
        // while another model is loading.
        if (TryHave(s, out have)) return have;
        lock (loadLock) {
            // Checked again inside loadLock because another thread may have finished loading this
            // same key while this one waited.
            if (TryHave(s, out have)) return have;
            // Only foreground loads clear ready, so state.txt shows loading while the UI waits on
            // this model.
            if (!quiet) { lock (stLock) ready = false; WriteState(); }
            var sw = Stopwatch.StartNew();
            lock (ttsLock)
                while (models.Count >= Math.Max(1, CI("max_models", 2)) && modelOrder.Count > 0) {
                    string ek = modelOrder[0]; modelOrder.RemoveAt(0);
                    IntPtr ev;
                    if (models.TryGetValue(ek, out ev)) { if (!fake) try { Native.SherpaOnnxDestroyOfflineTts(ev); } catch { } models.Remove(ek); }
                }
            IntPtr h = IntPtr.Zero;
            if (fake) {
                Thread.Sleep(CI("fake_load_ms", 300));
                // In fake mode the handle is just a number; fake paths skip every native call, so
                // it is never dereferenced.
                h = (IntPtr)(100 + loads);
            } else {
                var cfgT = new TtsConfig();
                cfgT.model.num_threads = Math.Max(1, CI("threads", 4));
                cfgT.model.provider = U(C("provider", "cpu"));
                if (s.Eng == "kokoro") {
                    cfgT.model.kokoro.model = U(s.G("model"));
                    cfgT.model.kokoro.voices = U(s.G("voices"));
                    cfgT.model.kokoro.tokens = U(s.G("tokens"));
                    cfgT.model.kokoro.data_dir = U(s.G("datadir"));
                    cfgT.model.kokoro.lexicon = U(s.G("lexicon"));
                    // Language is fixed to English and length_scale to 1; speaking speed is passed
                    // per call to generate instead.
                    cfgT.model.kokoro.lang = U("en");
                    cfgT.model.kokoro.length_scale = 1.0f;
                } else if (s.Eng == "piper") {
                    cfgT.model.vits.model = U(s.G("model"));
                    cfgT.model.vits.tokens = U(s.G("tokens"));
                    cfgT.model.vits.data_dir = U(s.G("datadir"));
                    cfgT.model.vits.lexicon = U("");
                    cfgT.model.vits.dict_dir = U("");
                    cfgT.model.vits.noise_scale = 0.667f;
                    cfgT.model.vits.noise_scale_w = 0.8f;
                    cfgT.model.vits.length_scale = 1.0f;
                } else if (s.Eng == "super") {
                    cfgT.model.supertonic.duration_predictor = U(s.G("dp"));
                    cfgT.model.supertonic.text_encoder = U(s.G("te"));
                    cfgT.model.supertonic.vector_estimator = U(s.G("ve"));
                    cfgT.model.supertonic.vocoder = U(s.G("voc"));
                    cfgT.model.supertonic.tts_json = U(s.G("json"));
                    cfgT.model.supertonic.unicode_indexer = U(s.G("uidx"));
                    cfgT.model.supertonic.voice_style = U(s.G("vstyle"));
                } else {
                    lock (stLock) err = "unknown voice engine " + s.Eng;
                    WriteState();
                    throw new Exception("unknown engine");
                }
                cfgT.max_num_sentences = 1;
                cfgT.silence_scale = 0.2f;
                h = Native.SherpaOnnxCreateOfflineTts(ref cfgT);
                // A zero handle means the engine could not be created; ready is set so the UI
                // leaves the loading state and shows err.
                if (h == IntPtr.Zero) {
                    lock (stLock) { err = "the voice engine could not load the " + s.Eng + " model"; ready = true; }
                    WriteState();
                    throw new Exception("create failed");
                }
            }
            // The model is recorded only after a successful create, so a failed load leaves the
            // table unchanged.
            lock (ttsLock) { models[s.Key] = h; modelOrder.Add(s.Key); loadedKey = s.Key; loadedSpec = s; }
            loads++;
            loadMs = sw.ElapsedMilliseconds;
            lock (stLock) { ready = true; err = ""; }
            WriteState();
            return h;
        }
    }

    static Pcm Tone(string text, int sid, string eng) {
        int rate = eng == "piper" ? 22050 : (eng == "super" ? 44100 : 24000);
        int n = (int)(rate * Math.Max(0.3, 0.06 * text.Length));
        var d = new float[n];
        double f = 220 + 20 * (sid % 12);
        for (int i = 0; i < n; i++) d[i] = (float)(0.2 * Math.Sin(2 * Math.PI * f * i / rate));
        return new Pcm { D = d, R = rate };
    }

    static Pcm Synth(string text, int sid, float speed, Spec m) {
        // The key holds sid, speed rounded to two decimals, model key and text, so speeds 1.004
        // and 1.0 share one entry.
        string key = sid.ToString(CultureInfo.InvariantCulture) + "|" + speed.ToString("0.00", CultureInfo.InvariantCulture) + "|" + m.Key + "|" + text;
        // Only chunks of up to 40 characters are cached, keeping long chunks out of the 64-entry
        // cache.
        bool canCache = text.Length <= 40;
        if (canCache) lock (cache) { Pcm hit; if (cache.TryGetValue(key, out hit)) { cacheHits++; return hit; } }
        var sw = Stopwatch.StartNew();
        Pcm r;
        if (fake) {
            // Text starting with failtest throws in fake mode, exercising the failure path without
            // an engine.
            if (text.StartsWith("failtest", StringComparison.OrdinalIgnoreCase)) throw new Exception("test failure");
            Thread.Sleep(CI("fake_synth_ms", 150));
            r = Tone(text, sid, m.Eng);
        } else {
            IntPtr a = IntPtr.Zero;
            // Up to 4 tries: another thread can evict the model between EnsureModel and TryHave,
            // and continue then loads it again; a zero result from generate is also retried.
            for (int tries = 0; a == IntPtr.Zero && tries < 4; tries++) {
                EnsureModel(m, false);
                lock (ttsLock) {
                    IntPtr h;
                    if (!TryHave(m, out h)) continue;
                    // Generating under ttsLock keeps eviction from destroying the handle mid-call
                    // and lets only one generation run at a time.
                    a = Native.SherpaOnnxOfflineTtsGenerate(h, Encoding.UTF8.GetBytes(text + "\0"), sid, speed);
                }
            }
            if (a == IntPtr.Zero) throw new Exception("the engine returned no audio");
            var o = (Audio)Marshal.PtrToStructure(a, typeof(Audio));
            var samples = new float[o.n];
            // Samples are copied into a managed array before the native audio is destroyed below;
            // a rate of 0 or less falls back to 24000.
            if (o.n > 0) Marshal.Copy(o.samples, samples, 0, o.n);
            r = new Pcm { D = samples, R = o.sample_rate > 0 ? o.sample_rate : 24000 };
            Native.SherpaOnnxDestroyOfflineTtsGeneratedAudio(a);
        }
        lastGenMs = sw.ElapsedMilliseconds;
        synthCount++;
        WriteState();
        if (canCache)
            lock (cache) {
                // If two threads produced the same key, the first stored result is kept; then the
                // oldest entries go until 64 remain.
                if (!cache.ContainsKey(key)) { cache[key] = r; cacheOrder.Add(key); }
                while (cacheOrder.Count > 64) { cache.Remove(cacheOrder[0]); cacheOrder.RemoveAt(0); }
            }
        return r;
    }

    /// Clean text for speech: expand links, addresses, emoji and symbols.
    public static string Normalize(string t) {
        // Line endings are unified first so every later pattern only has to handle \n.
        t = t.Replace("\r\n", "\n").Replace("\r", "\n");
        // Control characters other than tab, LF and CR become spaces.
        t = Regex.Replace(t, @"[\u0000-\u0008\u000B\u000C\u000E-\u001F]", " ");
        t = Regex.Replace(t, @"https?://\S+|www\.\S+", " link ");
        t = Regex.Replace(t, @"\b[\w.+-]+@[\w-]+(\.[\w-]+)+\b", " email address ");
        // Removes surrogate pairs, arrows, technical symbols, dingbat ranges, variation selector
        // 16 and the zero-width joiner, which together cover most emoji.
        t = Regex.Replace(t, @"[\uD800-\uDBFF][\uDC00-\uDFFF]|[\u2190-\u21FF\u2300-\u23FF\u2460-\u27BF\u2B00-\u2BFF\uFE0F\u200D]", " ");
        // Each abbreviation needs its trailing period, so a bare Dr without one is left as is.
        for (int i = 0; i < Abbrev.GetLength(0); i++)
            t = Regex.Replace(t, Abbrev[i, 0], Abbrev[i, 1], RegexOptions.IgnoreCase);
        // "$1,200.50" becomes "1,200.50 dollars".
        t = Regex.Replace(t, @"\$(\d[\d,]*(?:\.\d+)?)", "$1 dollars");
        // An underscore between word characters becomes a space, so snake_case is read as two
        // words.
        t = Regex.Replace(t, @"(?<=\w)_(?=\w)", " ");
        t = Regex.Replace(t, @"[*#`~>|\[\]{}^]+", " ");
        t = t.Replace("&", " and ").Replace("%", " percent").Replace("+", " plus ");
        // Repeated ! or ? collapse to one: "!!!" becomes "!" and "?!!" becomes "?!".
        t = Regex.Replace(t, @"([!?])\1+", "$1");
        t = Regex.Replace(t, @"[ \t]+", " ");
        // Spaces around line breaks are stripped but the breaks kept, since Split uses them as
        // boundaries.
        t = Regex.Replace(t, @" *\n *", "\n");
        return t.Trim();
    }
    static readonly string[,] Abbrev = {
        {@"\bDr\.", "Doctor"}, {@"\bMr\.", "Mister"}, {@"\bMrs\.", "Missus"}, {@"\bMs\.", "Miz"},
        {@"\bProf\.", "Professor"}, {@"\bvs\.", "versus"}, {@"\be\.g\.", "for example"},
        {@"\bi\.e\.", "that is"}, {@"\betc\.", "et cetera"}, {@"\bapprox\.", "approximately"}
    };

    /// <summary>
    /// Splits after . ! ? or ; followed by whitespace and at line breaks, then packs the pieces: a
    /// first piece of 12 to 300 characters becomes a chunk on its own, and later pieces are joined
    /// with spaces until the chunk reaches 60 characters. A single piece longer than 300 is kept
    /// whole, since the 300 cap only applies once something is already gathered.
    /// </summary>
    static List<string> Split(string text) {
        var normalized = Normalize(text);
        var pieces = Regex.Split(normalized, @"(?<=[\.\!\?\;])\s+|\s*[\r\n]+\s*");
        var list = new List<string>();
        var acc = new StringBuilder();
        foreach (string p in pieces) {
            string t = p.Trim();
            if (t.Length == 0) continue;
            // The first chunk speaks alone so first audio arrives as fast as possible.
            if (list.Count == 0 && acc.Length == 0 && t.Length >= 12 && t.Length <= 300) {
                list.Add(t);
                continue;
            }
            // Adding this piece would pass 300 characters, so the gathered text is flushed first.
            if (acc.Length > 0 && acc.Length + t.Length + 1 > 300) { list.Add(acc.ToString()); acc.Length = 0; }
            if (acc.Length > 0) acc.Append(" ");
            acc.Append(t);
            // For example "Hi." (3) and a 29-character sentence join into a 33-character chunk,
            // which stays open because it is under 60.
            if (acc.Length >= 60) { list.Add(acc.ToString()); acc.Length = 0; }
        }
        if (acc.Length > 0) list.Add(acc.ToString());
        return list;
    }
    /// Line index for each chunk of the original text, so the UI can follow position. Mirrors Split exactly.
    static string LineMap(string text, List<string> chunks) {
        try {
            var pieces = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            var outC = new List<string>();
            var outL = new List<int>();
            var acc = new StringBuilder();
            int accLine = 0;
            for (int li = 0; li < pieces.Length; li++) {
                foreach (string part in Regex.Split(Normalize(pieces[li]), @"(?<=[\.\!\?\;])\s+|\s*[\r\n]+\s*")) {
                    string t = part.Trim();
                    if (t.Length == 0) continue;
                    if (outC.Count == 0 && acc.Length == 0 && t.Length >= 12 && t.Length <= 300) { outC.Add(t); outL.Add(li); continue; }
                    if (acc.Length > 0 && acc.Length + t.Length + 1 > 300) { outC.Add(acc.ToString()); outL.Add(accLine); acc.Length = 0; }
                    // accLine is the line of the first piece in the gathered text, so a merged
                    // chunk maps to where it begins.
                    if (acc.Length == 0) accLine = li; else acc.Append(" ");
                    acc.Append(t);
                    if (acc.Length >= 60) { outC.Add(acc.ToString()); outL.Add(accLine); acc.Length = 0; }
                }
            }
            if (acc.Length > 0) { outC.Add(acc.ToString()); outL.Add(accLine); }
            if (outC.Count != chunks.Count) return "";
            for (int i = 0; i < outC.Count; i++) if (outC[i] != chunks[i]) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < outL.Count; i++) { if (i > 0) sb.Append(','); sb.Append(outL[i]); }
            return sb.ToString();
        } catch { return ""; }
    }

    /// <summary>
    /// Builds a 44-byte RIFF header for mono 16-bit PCM, then the samples scaled by vol (clamped to
    /// 0..100 percent) and clipped to ±1, followed by gapSec of silence left as zeros; at 24000 Hz
    /// a 0.12 s gap adds 2880 samples, or 5760 bytes.
    /// </summary>
    static byte[] MakeWav(Pcm audio, int vol, double gapSec) {
        var s = audio.D;
        int rate = audio.R;
        double gain = Math.Max(0, Math.Min(100, vol)) / 100.0;
        int gap = (int)(rate * gapSec);
        int total = s.Length + gap;
        var bytes = new byte[44 + total * 2];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(bytes, 0);
        // The RIFF chunk size counts everything after its own 8 bytes: 36 header bytes plus the
        // data.
        BitConverter.GetBytes(36 + total * 2).CopyTo(bytes, 4);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(bytes, 8);
        BitConverter.GetBytes(16).CopyTo(bytes, 16);
        BitConverter.GetBytes((short)1).CopyTo(bytes, 20);
        BitConverter.GetBytes((short)1).CopyTo(bytes, 22);
        BitConverter.GetBytes(rate).CopyTo(bytes, 24);
        // Byte rate is rate × 2 and block align 2 because each frame is one 16-bit sample.
        BitConverter.GetBytes(rate * 2).CopyTo(bytes, 28);
        BitConverter.GetBytes((short)2).CopyTo(bytes, 32);
        BitConverter.GetBytes((short)16).CopyTo(bytes, 34);
        Encoding.ASCII.GetBytes("data").CopyTo(bytes, 36);
        BitConverter.GetBytes(total * 2).CopyTo(bytes, 40);
        for (int i = 0; i < s.Length; i++) {
            double v = s[i] * gain;
            if (v > 1.0) v = 1.0; else if (v < -1.0) v = -1.0;
            BitConverter.GetBytes((short)(v * 32767)).CopyTo(bytes, 44 + i * 2);
        }
        return bytes;
    }

    /// <summary>
    /// waveOutReset stops the device and marks its buffers done, which ends the wait loop in
    /// PlayClip.
    /// </summary>
    static void StopPlayback() {
        lock (waveLock) { if (curWave != IntPtr.Zero) try { Native.waveOutReset(curWave); } catch { } }
    }

    /// <summary>
    /// Only the PCM after the 44-byte header goes to the device, with a 0.12 s gap after every
    /// chunk but the last; the buffer is prepared, written to the default device and polled until
    /// the driver marks it done, and the finally block releases the device and memory on every
    /// return path.
    /// </summary>
    static void PlayClip(Clip clip) {
        byte[] wav = MakeWav(clip.Audio, clip.Vol, clip.Last ? 0 : 0.12);
        int dataLen = wav.Length - 44;
        while (paused && clip.Gen == gen) Thread.Sleep(20);
        if (clip.Gen != gen) return;
        IntPtr pcm = IntPtr.Zero, hdrPtr = IntPtr.Zero;
        int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
        IntPtr outH = IntPtr.Zero;
        bool prepared = false;
        try {
            pcm = Marshal.AllocHGlobal(dataLen);
            hdrPtr = Marshal.AllocHGlobal(hdrSize);
            Marshal.Copy(wav, 44, pcm, dataLen);
            var hdr = new WAVEHDR { lpData = pcm, dwBufferLength = (uint)dataLen };
            Marshal.StructureToPtr(hdr, hdrPtr, false);
            var fmt = new WAVEFORMATEX();
            fmt.wFormatTag = 1;
            fmt.nChannels = 1;
            fmt.nSamplesPerSec = (uint)clip.Audio.R;
            fmt.nAvgBytesPerSec = (uint)(clip.Audio.R * 2);
            fmt.nBlockAlign = 2;
            fmt.wBitsPerSample = 16;
            fmt.cbSize = 0;
            // 0xFFFFFFFF selects the default output device; a failure is counted and the last
            // Win32 error kept for state.txt.
            if (Native.waveOutOpen(out outH, 0xFFFFFFFF, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0) {
                playFail++; playErr = Marshal.GetLastWin32Error(); return;
            }
            // Published so pause, resume and stop requests from Handle can act on this device.
            lock (waveLock) curWave = outH;
            if (Native.waveOutPrepareHeader(outH, hdrPtr, hdrSize) != 0) { playFail++; return; }
            prepared = true;
            // A pause that arrived after the wait above pauses the device before the write, so no
            // audio slips out.
            lock (waveLock) { if (paused) Native.waveOutPause(outH); }
            if (Native.waveOutWrite(outH, hdrPtr, hdrSize) != 0) { playFail++; return; }
            int flagsOff = (int)Marshal.OffsetOf(typeof(WAVEHDR), "dwFlags");
            // Bit 1 of dwFlags is the done flag the driver sets when the buffer finishes or is
            // reset; it is read from unmanaged memory because the driver updates it there.
            while ((Marshal.ReadInt32(hdrPtr, flagsOff) & 1) == 0) {
                Thread.Sleep(15);
                // When a cancel raises gen, the device is reset each poll until the done flag
                // appears.
                if (clip.Gen != gen) { lock (waveLock) Native.waveOutReset(outH); }
            }
            playOk++;
        } finally {
            // Cleared first so no other thread pauses or resets a handle that is about to be
            // closed.
            lock (waveLock) curWave = IntPtr.Zero;
            if (outH != IntPtr.Zero) {
                if (prepared) try { Native.waveOutUnprepareHeader(outH, hdrPtr, hdrSize); } catch { }
                try { Native.waveOutClose(outH); } catch { }
            }
            if (hdrPtr != IntPtr.Zero) Marshal.FreeHGlobal(hdrPtr);
            if (pcm != IntPtr.Zero) Marshal.FreeHGlobal(pcm);
        }
    }

    /// <summary>
    /// Raises gen first so every worker check sees the old work as stale, clears pause so waiting
    /// loops exit, stops the device and empties both queues; a job SynthLoop already holds stops at
    /// its own next gen check.
    /// </summary>
    static void Cancel() {
        gen++;
        paused = false;
        StopPlayback();
        Job j;
        while (jobQ.TryTake(out j)) { }
        Clip c;
        while (playQ.TryTake(out c)) { }
    }

    static void SynthLoop() {
        foreach (Job job in jobQ.GetConsumingEnumerable()) {
            // Preload jobs and jobs from an older generation are skipped without work.
            if (job.Preload || job.Gen != gen) continue;
            try {
                EnsureModel(job.M, false);
                var chunks = Split(job.Text);
                // Empty text still queues a final clip without audio so PlayOne marks the seq
                // done.
                if (chunks.Count == 0) { playQ.Add(new Clip { Gen = job.Gen, Seq = job.Seq, Last = true }); continue; }
                // The chunk map and count are published only if this job is still current.
                if (job.Gen == gen) { chunkLines = LineMap(job.Text, chunks); totalChunks = chunks.Count; }
                // Start comes from a seek and is clamped to the last chunk.
                for (int i = Math.Min(job.Start, chunks.Count - 1); i < chunks.Count; i++) {
                    if (job.Gen != gen) break;
                    var audio = Synth(chunks[i], job.Sid, job.Speed, job.M);
                    // Checked again because synthesis can take long, and a cancel during it must
                    // not queue stale audio.
                    if (job.Gen != gen) break;
                    // First marks the chunk playback starts from, which after a seek is Start
                    // rather than 0, so firstMs measures time to first audio.
                    playQ.Add(new Clip { Gen = job.Gen, Seq = job.Seq, Audio = audio, Vol = job.Vol, Last = i == chunks.Count - 1, Age = job.Age, First = i == job.Start, Idx = i });
                }
            } catch (Exception e) {
                lock (stLock) err = e.Message;
                // For the current job a failed final clip is queued behind any clips already
                // waiting, so the seq ends in order.
                if (job.Gen == gen) { failedSeq = job.Seq; playQ.Add(new Clip { Gen = job.Gen, Seq = job.Seq, Last = true, Failed = true }); }
            }
        }
    }

    /// <summary>
    /// A throw from PlayOne is counted, and if the clip was the current job's last one the seq is
    /// marked done so a waiting UI does not hang.
    /// </summary>
    static void PlayLoop() {
        foreach (Clip clip in playQ.GetConsumingEnumerable()) {
            try { PlayOne(clip); }
            catch (Exception e) {
                playFail++;
                lock (stLock) { err = e.Message; if (clip.Last && clip.Gen == gen) { doneSeq = clip.Seq; speaking = false; } }
                WriteState();
            }
        }
    }
    static void PlayOne(Clip clip) {
        if (clip.Gen != gen) return;
        if (clip.Audio != null) {
            // firstMs is measured only when the job carries an Age stopwatch.
            if (clip.First && clip.Age != null) firstMs = clip.Age.ElapsedMilliseconds;
            playIdx = clip.Idx;
            WriteState();
            if (silent) {
                // Silent mode waits out the clip's length instead: 48000 samples at 24000 Hz plus
                // the 2880-sample gap give 2120 ms.
                int total = (int)(1000.0 * (clip.Audio.D.Length + (clip.Last ? 0 : (int)(0.12 * clip.Audio.R))) / clip.Audio.R);
                double acc = 0;
                var sw = Stopwatch.StartNew();
                long prev = 0;
                while (acc < total && clip.Gen == gen) {
                    Thread.Sleep(10);
                    long now = sw.ElapsedMilliseconds;
                    // Time passed while paused is not added, so a pause stretches the wait; a
                    // cancel ends it early.
                    if (!paused) acc += now - prev;
                    prev = now;
                }
            } else {
                PlayClip(clip);
            }
        }
        // After the current job's last clip the seq is done, pause is cleared and the idle timer
        // restarts.
        if (clip.Last && clip.Gen == gen) { lock (stLock) { doneSeq = clip.Seq; speaking = false; } paused = false; lastReq = DateTime.UtcNow; WriteState(); }
    }

    /// <summary>
    /// Reads the request file with retries because its writer may still hold it, deletes it, and
    /// parses key=value lines up to a line "---"; everything after that line is the body text.
    /// </summary>
    static void Handle(string path) {
        string txt = null;
        // This file was already run; only the delete is retried, the request is not run again.
        if (handled.Contains(path)) {
            // An earlier attempt read the file but could not delete it; try again.
            try { File.Delete(path); handled.Remove(path); } catch { }
            return;
        }
        // Up to 20 reads 50 ms apart, about one second in all.
        for (int i = 0; i < 20 && txt == null; i++) {
            try { txt = File.ReadAllText(path, Encoding.UTF8); }
            catch { System.Threading.Thread.Sleep(50); }
        }
        if (txt == null) return;
        for (int i = 0; i < 20; i++) { try { File.Delete(path); } catch { System.Threading.Thread.Sleep(50); continue; } break; }
        // A file that still exists after 20 delete attempts is remembered so the next scan does
        // not run it again.
        if (File.Exists(path)) handled.Add(path);
        txt = txt.Replace("\r\n", "\n");
        int sep = txt.IndexOf("\n---\n", StringComparison.Ordinal);
        string head = sep >= 0 ? txt.Substring(0, sep) : txt;
        // sep + 5 skips the five characters of "\n---\n".
        string body = sep >= 0 ? txt.Substring(sep + 5) : "";
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Lines without '=' or starting with it are skipped, and a later duplicate key overwrites
        // an earlier one.
        foreach (string ln in head.Split('\n')) { int eq = ln.IndexOf('='); if (eq > 0) d[ln.Substring(0, eq).Trim()] = ln.Substring(eq + 1).Trim(); }
        string cmd; d.TryGetValue("cmd", out cmd);
        lastReq = DateTime.UtcNow;
        switch ((cmd ?? "").ToLowerInvariant()) {
            case "speak":
                // A new speak request first cancels whatever is playing.
                Cancel();
                var job = new Job();
                job.Gen = gen;
                // TryParse leaves 0 on bad input rather than the default, so sid=abc gives 0, not
                // 3; a speed that fails to parse is 0 and the range check below turns it into 1.
                int.TryParse(Get(d, "seq", "0"), out job.Seq);
                int.TryParse(Get(d, "sid", "3"), out job.Sid);
                int.TryParse(Get(d, "vol", "100"), out job.Vol);
                float.TryParse(Get(d, "speed", "1.0"), NumberStyles.Float, CultureInfo.InvariantCulture, out job.Speed);
                if (job.Speed < 0.4f || job.Speed > 2.5f) job.Speed = 1f;
                // The model comes from the request's own keys, else the m_ settings, else whatever
                // model was last used.
                job.M = SpecFrom(d, "") ?? initialSpec ?? loadedSpecOrNull();
                job.Text = body;
                if (job.M == null) {
                    failedSeq = job.Seq;
                    lock (stLock) { err = "no voice model was named"; speaking = false; doneSeq = job.Seq; }
                    WriteState();
                    return;
                }
                // Base is the speed seek multipliers scale from, so mul=1.5 sent twice gives Base
                // × 1.5 both times rather than compounding.
                job.Base = job.Speed;
                curJob = job;
                curSpeed = job.Speed;
                playIdx = 0; totalChunks = 0; chunkLines = "";
                lock (stLock) { lastSeq = job.Seq; speaking = true; }
                WriteState();
                jobQ.Add(job);
                break;
            case "seek":
                Job cj = curJob;
                if (cj == null || !speaking) break;
                int delta; int.TryParse(Get(d, "delta", "0"), out delta);
                float mul; if (!float.TryParse(Get(d, "mul", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out mul)) mul = 0;
                // Before the split only speed can change; SynthLoop reads job.Speed for every
                // chunk, so later chunks use the new value.
                if (totalChunks == 0) {   // the text has not been split into chunks yet
                    if (mul > 0) { cj.Speed = Math.Max(0.4f, Math.Min(2.5f, cj.Base * mul)); curSpeed = cj.Speed; WriteState(); }
                    break;
                }
                // playIdx 4 with delta -2 gives chunk 2; delta -9 clamps to chunk 0.
                int ni = Math.Max(0, playIdx + delta);
                float ns = cj.Speed;
                if (mul > 0) ns = Math.Max(0.4f, Math.Min(2.5f, cj.Base * mul));
                // Seeking past the end stops playback and marks the seq done.
                if (ni >= totalChunks) { Cancel(); lock (stLock) { doneSeq = cj.Seq; speaking = false; } WriteState(); break; }
                Cancel();
                // The replacement job keeps the seq and starts at chunk ni; short chunks already
                // synthesized at the same speed come from the cache.
                Job nj = new Job { Gen = gen, Seq = cj.Seq, Sid = cj.Sid, Vol = cj.Vol, Speed = ns, Base = cj.Base, M = cj.M, Text = cj.Text, Start = ni };
                curJob = nj; curSpeed = ns; playIdx = ni;
                lock (stLock) speaking = true;
                WriteState();
                jobQ.Add(nj);
                break;
            // A negative sec is clamped to 0, which turns idle exit off.
            case "idle": { int s; int.TryParse(Get(d, "sec", "0"), out s); idleLimit = Math.Max(0, s); break; }
            // The spec is loaded quietly on the preload thread, so ready does not change.
            case "preload": { Spec s = SpecFrom(d, ""); if (s != null) preQ.Add(s); break; }
            case "pause":
                // paused is set under waveLock together with the device pause, matching the check
                // in PlayClip; pausedSince starts the 10-minute auto-stop.
                if (speaking && !paused) { pausedSince = DateTime.UtcNow; lock (waveLock) { paused = true; if (curWave != IntPtr.Zero) Native.waveOutPause(curWave); } WriteState(); }
                break;
            case "resume":
                if (paused) { lock (waveLock) { paused = false; if (curWave != IntPtr.Zero) Native.waveOutRestart(curWave); } WriteState(); }
                break;
            case "stop":
                Cancel(); lock (stLock) speaking = false; WriteState();
                break;
            case "ping":
                WriteState();
                break;
            case "quit":
                Environment.Exit(0);
                break;
        }
    }
    static Spec loadedSpecOrNull() { lock (ttsLock) return loadedSpec; }

    /// <summary>
    /// Unlike C, an empty value here counts as present and is returned as is.
    /// </summary>
    static string Get(Dictionary<string, string> h, string k, string d) { string v; return h.TryGetValue(k, out v) ? v : d; }

    static int Main(string[] args) {
        // --normalize in out writes Normalize's result for a file and skips the gate and the
        // helper.
        if (args.Length >= 3 && args[0] == "--normalize") {
            File.WriteAllText(args[2], Normalize(File.ReadAllText(args[1], Encoding.UTF8)), new UTF8Encoding(false));
            return 0;
        }
        if (args.Length < 1) return 1;
        // No work directory gives exit code 1, and a refused gate check gives 9.
        if (!EvviVia.ProGate.Pass(EvviVia.ProGate.DataArg(args), "SlyTts")) return 9;
        return Serve(args);
    }

    // The helper itself, once the licence gate has let it start.
    static int Serve(string[] args) {
        work = args[0];
        stateFile = Path.Combine(work, "state.txt");
        try {
            var raw = File.ReadAllLines(Path.Combine(work, "cfg.txt"), Encoding.UTF8);
            foreach (string ln in raw) { int eq = ln.IndexOf('='); if (eq > 0) cfg[ln.Substring(0, eq).Trim()] = ln.Substring(eq + 1).Trim(); }
        } catch { return 2; }
        tag = C("tag", "x");
        fake = CI("fake", 0) == 1;
        silent = CI("silent", 0) == 1;
        bool created;
        // One helper per tag per session: the named mutex is owned from creation, and KeepAlive at
        // the end keeps it from being collected while the loop runs.
        var reqMutex = new Mutex(true, "Local\\SlyTtsHelper_" + tag, out created);
        if (!created) return 3;
        // Watch the owning process and exit with it, so a killed owner cannot leave a helper behind.
        int parent = 0;
        // args[1] is the owning process id; without it no watcher starts.
        if (args.Length > 1) int.TryParse(args[1], out parent);
        if (parent > 0) {
            var watch = new Thread(delegate() {
                // Mono's WaitForExit returns at once for a process that is not its child, so
                // HasExited is then polled.
                try { Process p = Process.GetProcessById(parent); p.WaitForExit(); while (!p.HasExited) Thread.Sleep(500); } catch { }
                // The main loop ends the process: Mono's shutdown can stall for 40 s when
                // Environment.Exit comes from this thread.
                ownerGone = true;
            });
            watch.IsBackground = true;
            watch.Start();
        }
        // Adds the lib folder to the DLL search path so the native engine library can be found; a
        // missing entry point or DLL is ignored.
        if (!fake) { string libDir = C("lib", ""); if (libDir != "") try { Native.SetDllDirectory(libDir); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { } }
        // Signalled when a request arrives; otherwise the request directory is scanned every 500 ms.
        var reqEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\SlyTtsReq_" + tag);

        WriteState();
        // All worker threads are background threads, so they do not keep the process alive once
        // Serve returns.
        var synthThread = new Thread(SynthLoop); synthThread.IsBackground = true; synthThread.Start();
        var playThread = new Thread(PlayLoop); playThread.IsBackground = true; playThread.Start();
        var preThread = new Thread(delegate() {
            foreach (Spec s in preQ.GetConsumingEnumerable()) { try { EnsureModel(s, true); } catch { } }
        });
        preThread.IsBackground = true; preThread.Start();

        // The m_ model loads in the foreground with ready false until it is done, then m2_ and m3_
        // load quietly; each counts toward max_models and can evict older ones.
        initialSpec = SpecFrom(cfg, "m_");
        var warm = new Thread(delegate() {
            try {
                if (initialSpec != null) EnsureModel(initialSpec, false);
                else { lock (stLock) ready = true; WriteState(); }
                foreach (string pre in new string[] { "m2_", "m3_" }) {
                    Spec s = SpecFrom(cfg, pre);
                    if (s != null) { try { EnsureModel(s, true); } catch { } }
                }
            } catch (Exception e) { lock (stLock) err = e.Message; WriteState(); }
        });
        warm.IsBackground = true; warm.Start();

        idleLimit = CI("idle_sec", 0);
        while (true) {
            // Wakes on the request event or after 500 ms, whichever comes first.
            reqEvent.WaitOne(500);
            if (ownerGone) Environment.Exit(0);
            try {
                string[] files = Directory.GetFiles(work, "req_*.txt");
                // Ordinal sort runs requests in name order, so req_0001 is handled before
                // req_0002.
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string f in files) Handle(f);
            } catch { }
            // A pause held for 10 minutes ends the speech.
            if (paused && (DateTime.UtcNow - pausedSince).TotalMinutes >= 10) { Cancel(); lock (stLock) speaking = false; lastReq = DateTime.UtcNow; WriteState(); }
            // Idle exit happens only while not speaking; lastReq is refreshed by every request and
            // every finished speech.
            if (idleLimit > 0 && !speaking && (DateTime.UtcNow - lastReq).TotalSeconds >= idleLimit) break;
        }
        GC.KeepAlive(reqMutex);
        return 0;
    }
}
