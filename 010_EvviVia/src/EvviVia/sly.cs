/*
 * Mirrors the sherpa-onnx offline text-to-speech C configuration structs and declares the native
 * calls that use them, along with Windows sound output through winmm. A caller fills a TtsConfig
 * and passes it by reference to SherpaOnnxCreateOfflineTts, which returns a handle. Generating
 * speech with that handle returns a pointer to an Audio struct. That Audio is released with its
 * own destroy call before the handle itself is destroyed. The waveOut calls work with a
 * WAVEFORMATEX and WAVEHDR pair: open the device, prepare a header, write it, then unprepare and
 * close.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// With sequential layout, each field lands where declaration order puts it, so the order and types
/// here have to match the native struct exactly. Reordering or retyping a field silently shifts
/// every later field. Each IntPtr holds a pointer to a native string.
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
/// <summary>
/// samples points to n float samples produced at sample_rate per second. The memory is owned by the
/// native side until the generated audio is destroyed.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct Audio { public IntPtr samples; public int n, sample_rate; }

/// <summary>
/// The embedded per-model structs sit inline, so this struct is large. Adding a field to any of
/// them moves num_threads and every field after it.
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
    /// The native side reads text as a C string, so the byte array needs encoded text followed by a
    /// terminating zero byte.
    /// </summary>
    [DllImport("sherpa-onnx-c-api.dll")] public static extern IntPtr SherpaOnnxOfflineTtsGenerate(IntPtr tts, byte[] text, int sid, float speed);
    [DllImport("sherpa-onnx-c-api.dll")] public static extern void SherpaOnnxDestroyOfflineTtsGeneratedAudio(IntPtr audio);
    [DllImport("sherpa-onnx-c-api.dll")] public static extern void SherpaOnnxDestroyOfflineTts(IntPtr tts);

    /// <summary>
    /// With SND_MEMORY, data is treated as a complete in-memory WAV file image, header included,
    /// rather than a file name. SND_SYNC makes the call return only after playback finishes.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "PlaySoundW", SetLastError = true)] public static extern bool PlaySound(byte[] data, IntPtr hmod, uint flags);
    /// <summary>
    /// Adding the DLL folder to the search path only helps if it runs before the first sherpa-onnx
    /// call, because DllImport loads the library on first use.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetDllDirectory(string path);
    /// <summary>
    /// Each waveOut call returns zero on success and a nonzero error code otherwise.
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

/// <summary>
/// For PCM, nBlockAlign is nChannels times wBitsPerSample over 8, and nAvgBytesPerSec is
/// nSamplesPerSec times nBlockAlign. For example, mono 16-bit at 22050 Hz gives 2 and 44100.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct WAVEFORMATEX {
    public ushort wFormatTag, nChannels;
    public uint nSamplesPerSec, nAvgBytesPerSec;
    public ushort nBlockAlign, wBitsPerSample, cbSize;
}

/// <summary>
/// The pointer-sized members are IntPtr so the layout matches on both 32-bit and 64-bit processes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct WAVEHDR {
    public IntPtr lpData;
    public uint dwBufferLength, dwBytesRecorded;
    public IntPtr dwUser;
    public uint dwFlags, dwLoops;
    public IntPtr lpNext, reserved;
}
