using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Field order and types must match the native C structs exactly, since they are marshalled by
/// position; inserting, removing or reordering a field shifts every later one.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct Vits {
    public IntPtr model, lexicon, tokens, data_dir;
    public float noise_scale, noise_scale_w, length_scale;
    public IntPtr dict_dir;
}
[StructLayout(LayoutKind.Sequential)]
struct Matcha {
    public IntPtr acoustic_model, vocoder, lexicon, tokens, data_dir;
    public float noise_scale, length_scale;
    public IntPtr dict_dir;
}
[StructLayout(LayoutKind.Sequential)]
struct Kokoro {
    public IntPtr model, voices, tokens, data_dir;
    public float length_scale;
    public IntPtr dict_dir, lexicon, lang;
}
[StructLayout(LayoutKind.Sequential)]
struct Kitten {
    public IntPtr model, voices, tokens, data_dir;
    public float length_scale;
}
[StructLayout(LayoutKind.Sequential)]
struct Zipvoice {
    public IntPtr tokens, encoder, decoder, vocoder, data_dir, lexicon;
    public float feat_scale, t_shift, target_rms, guidance_scale;
}
[StructLayout(LayoutKind.Sequential)]
struct Pocket {
    public IntPtr lm_flow, lm_main, encoder, decoder, text_conditioner, vocab_json, token_scores_json;
    public int cache;
}
[StructLayout(LayoutKind.Sequential)]
struct Supertonic {
    public IntPtr duration_predictor, text_encoder, vector_estimator, vocoder, tts_json, unicode_indexer, voice_style;
}
[StructLayout(LayoutKind.Sequential)]
struct Audio { public IntPtr samples; public int n, sample_rate; }

/// <summary>
/// Member order follows the native model config, with the thread count, debug flag and provider
/// placed between vits and matcha.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct ModelConfig {
    public Vits vits;
    public int num_threads;
    public int debug;
    public IntPtr provider;
    public Matcha matcha;
    public Kokoro kokoro;
    public Kitten kitten;
    public Zipvoice zipvoice;
    public Pocket pocket;
    public Supertonic supertonic;
}
[StructLayout(LayoutKind.Sequential)]
struct TtsConfig {
    public ModelConfig model;
    public IntPtr rule_fsts;
    public int max_num_sentences;
    public IntPtr rule_fars;
    public float silence_scale;
}

static class Native {
    [DllImport("sherpa-onnx-c-api.dll")] public static extern IntPtr SherpaOnnxCreateOfflineTts(ref TtsConfig c);
    /// <summary>
    /// The text array is read as a C string, so it must end with a zero byte.
    /// </summary>
    [DllImport("sherpa-onnx-c-api.dll")] public static extern IntPtr SherpaOnnxOfflineTtsGenerate(IntPtr tts, byte[] text, int sid, float speed);
    [DllImport("sherpa-onnx-c-api.dll")] public static extern void SherpaOnnxDestroyOfflineTtsGeneratedAudio(IntPtr audio);
    [DllImport("sherpa-onnx-c-api.dll")] public static extern void SherpaOnnxDestroyOfflineTts(IntPtr tts);

    /// <summary>
    /// With SND_MEMORY the array holds a complete WAV file image, not raw samples.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "PlaySoundW", SetLastError = true)] public static extern bool PlaySound(byte[] data, IntPtr hmod, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetDllDirectory(string path);
    /// <summary>
    /// These calls return 0 on success and a nonzero error code otherwise.
    /// </summary>
    [DllImport("winmm.dll")] public static extern int waveOutOpen(out IntPtr h, uint device, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, uint flags);
    [DllImport("winmm.dll")] public static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
    [DllImport("winmm.dll")] public static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);
    [DllImport("winmm.dll")] public static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
    [DllImport("winmm.dll")] public static extern int waveOutReset(IntPtr h);
    [DllImport("winmm.dll")] public static extern int waveOutPause(IntPtr h);
    [DllImport("winmm.dll")] public static extern int waveOutRestart(IntPtr h);
    [DllImport("winmm.dll")] public static extern int waveOutClose(IntPtr h);

    public const uint SND_SYNC = 0x0000, SND_MEMORY = 0x0004, SND_NODEFAULT = 0x0002;
}

namespace EvviVia {
static class DevGate {
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder buf, int size, string file);

    // Per-user settings file, falling back to the shared one.
    public static string SettingsFile(string dataDir) {
        // A null folder yields paths relative to the current directory.
        string dir = dataDir ?? "";
        var sb = new System.Text.StringBuilder();
        string pc = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "";
        foreach (char ch in pc)
            sb.Append((ch < 128 && (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-')) ? ch : '_');
        string f = System.IO.Path.Combine(dir, "SlyPilot." + sb + ".ini");
        return System.IO.File.Exists(f) ? f : System.IO.Path.Combine(dir, "SlyPilot.ini");
    }
    // The settings file is resolved again on every read.
    public static string Ini(string dataDir, string section, string key, string def = "") {
        try {
            string f = SettingsFile(dataDir);
            if (!File.Exists(f)) return def;
            // Values longer than 2047 characters are cut off, because one slot is kept for the
            // terminating null.
            var sb = new System.Text.StringBuilder(2048);
            GetPrivateProfileString(section, key, def, sb, sb.Capacity, f);
            return sb.ToString();
        } catch { return def; }
    }
    // Hooks: "1" = always on; a future Unix time = on until then; otherwise off.
    public static bool Allowed(string dataDir) {
        string raw = (Ini(dataDir, "Developer", "Hooks", "0") ?? "").Trim();
        if (raw == "1") return true;
        long until;
        // The "until > 1" test makes "0", negative numbers and text turn hooks off.
        if (long.TryParse(raw, out until) && until > 1)
            return until > (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        return false;
    }
    // This build's licence key.
    public static string LicenseKey(string dataDir) {
        return "LICENSE_KEY_PLACEHOLDER";
    }
}

static class ProBuild {
    // Build date stamped into the assembly metadata, or "" if absent.
    public static string Date {
        get {
            foreach (System.Reflection.AssemblyMetadataAttribute attr in typeof(ProBuild).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)) {
                if (attr.Key == "BuildDate") return attr.Value;
            }
            return "";
        }
    }
}

static class ProGate {
    // Exit code when not licensed.
    public const int ExitLocked = 9;
    public const string LicenceFile = "SlyPilot.lic";

    public static string LicencePath(string dataDir) {
        return Path.Combine(dataDir, LicenceFile);
    }

    // Full state for a data folder: whether this machine may run, and why not.
    // A valid lease is used first; otherwise the licence file is checked.
    public static LicenseResult Evaluate(string dataDir) {
        if (string.IsNullOrEmpty(dataDir))
            return new LicenseResult { Ok = false, Why = "no data folder was given" };
        string lp = Lease.LeasePath(dataDir);
        if (File.Exists(lp)) {
            string leaseText = null;
            try { leaseText = File.ReadAllText(lp, new UTF8Encoding(false)); } catch { /* unreadable: as no lease */ }
            if (!string.IsNullOrEmpty(leaseText)) {
                var lease = Lease.Check(leaseText, dataDir);
                // A lease that fails its check does not refuse; the licence file is still tried.
                if (lease.Ok) return lease;
            }
        }
        string path = LicencePath(dataDir);
        if (File.Exists(path)) {
            string data;
            try { data = File.ReadAllText(path, new UTF8Encoding(false)); } catch (Exception) {
                return new LicenseResult { Ok = false, Why = "the licence file could not be read" };
            }
            // When a licence file exists, its result is returned even if it refuses, and any lease
            // failure reason is dropped.
            return License.Check(data, DevGate.LicenseKey(dataDir), ProBuild.Date, Revoked.Set(dataDir));
        }
        // A lease that failed is checked again only so that its reason is reported instead of "no
        // licence file". An unreadable lease falls through to that message.
        if (File.Exists(lp)) { try { return Lease.Check(File.ReadAllText(lp, new UTF8Encoding(false)), dataDir); } catch { } }
        return new LicenseResult { Ok = false, Why = "no licence file" };
    }

    // Whether the licence permits programs to run at all.
    public static bool Allows(LicenseResult r) {
        // An Ok result that does not cover this build is still refused.
        return r != null && r.Ok && r.Covers;
    }

    public static string WhyNot(LicenseResult r) {
        if (r == null) return "no licence";
        // This case is tested before Why is returned, because refusal then comes from Covers
        // rather than Ok.
        if (r.Ok && !r.Covers) return "the licence does not cover this build (updates ended)";
        return r.Why;
    }

    // True when a Pro program may run against this data folder; logs the reason otherwise.
    public static bool Pass(string dataDir, string program) {
        var r = Evaluate(dataDir);
        if (Allows(r)) return true;
        // A logging failure is ignored, so the gate result stays the same.
        try {
            if (!string.IsNullOrEmpty(dataDir)) {
                string logDir = Path.Combine(dataDir, "logs");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "pro.log"),
                    DateTime.Now.ToString("yyyyMMddHHmmss") + ": gate: " + program + " not started, " + WhyNot(r) + "\r\n",
                    new UTF8Encoding(false));
            }
        } catch { }
        return false;
    }

    // Pull --data <dir> out of an argument list, or null.
    public static string DataArg(string[] args) {
        // A trailing "--data" with no value is ignored, and the first occurrence wins.
        for (int a = 0; a + 1 < args.Length; a++) {
            if (args[a] == "--data") return args[a + 1];
        }
        return null;
    }
}

static class Revoked {
    public static System.Collections.Generic.ICollection<string> Set(string dataDir) {
        // A new case-insensitive set is built on each call, so callers cannot change Ids.
        return new System.Collections.Generic.HashSet<string>(Ids, StringComparer.OrdinalIgnoreCase);
    }

    public static int Count {
        get { return Ids.Length; }
    }

    static readonly string[] Ids = new string[0];
}
}

[StructLayout(LayoutKind.Sequential)]
struct WAVEFORMATEX {
    public ushort wFormatTag, nChannels;
    public uint nSamplesPerSec, nAvgBytesPerSec;
    public ushort nBlockAlign, wBitsPerSample, cbSize;
}

/// <summary>
/// The header is passed by pointer, so it must stay in unmanaged memory at a fixed address from
/// prepare until unprepare.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct WAVEHDR {
    public IntPtr lpData;
    public uint dwBufferLength, dwBytesRecorded;
    public IntPtr dwUser;
    public uint dwFlags, dwLoops;
    public IntPtr lpNext, reserved;
}
