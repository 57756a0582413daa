/*
 * A command-line sound theme editor. Main reads a job word and its flags, runs the job through
 * Answer, and prints one line of JSON. To read a theme, OpenSource turns a folder, zip, cabinet,
 * tar or .theme file into a Source: a list of Entry records, each with a size and a way to open it
 * later. Check then filters the entries through SafeLeaf, converts non-WAV audio with Decode,
 * Shape and WavBytes, measures each WAV with ReadWav, and passes the results to Audit. Tones run
 * through ToneSamples, StarterMix or StyleMix and Pcm16Wav, and Fetch downloads only from allowed
 * https hosts. A Source holds open archives and temporary files until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

// The sound side of SlyPilot: a theme editor.
//
// It reads a sound theme (folder, .slysound, .zip, .theme, .ths, a Windows theme pack or a
// sound theme from Freedesktop.org Sound Naming as .tar.gz / .tar.xz), converts every sound
// to 16-bit PCM WAV (Windows Media Foundation, NVorbis for OGG), measures their level,
// writes a .slysound again, and names the theme and its authors.
//
// A theme editor must never execute anything that comes inside a theme, so every file or
// folder name that would leave its own folder is refused, an archive is only ever kept a
// few levels of folders deep, and the WAV reader first finds out what a file really is
// (RIFF/WAVE) before it trusts its name or its bytes.
static class SlySound
{
    /// <summary>
    /// Check counts the accepted audio items, and every sound past 120 is listed as "too many
    /// sounds" and not written.
    /// </summary>
    public const int MaxWaves = 120;
    /// <summary>
    /// 8 MiB (8 × 2^20 bytes). This caps one audio entry in ReadTar and in Check, and in Check it
    /// also caps the converted WAV.
    /// </summary>
    public const long MaxWave = 8L << 20;
    /// <summary>
    /// 2 MiB. This caps every entry that is not audio, such as pictures, ini files and licence
    /// texts. ReadText uses it too, so a larger text reads as empty.
    /// </summary>
    public const long MaxOther = 2L << 20;
    /// <summary>
    /// The running sum of the sizes of kept entries. ReadTar, Check and Build each stop with an
    /// error once the sum goes past 80 MiB.
    /// </summary>
    public const long MaxTotal = 80L << 20;
    /// <summary>
    /// OpenSource refuses any file larger than this before reading it. Fetch also uses it as the
    /// default for --max.
    /// </summary>
    public const long MaxArchive = 80L << 20;
    /// <summary>
    /// Check drops any sound longer than this. ConvertAudio uses it as the default cut for --secs,
    /// and LevelDir cuts to it when it shapes sounds.
    /// </summary>
    public const double MaxSeconds = 60;
    /// <summary>
    /// 400 MiB. This caps what an archive may unpack to: the tar headers plus padded data counted
    /// in ReadTar, the temporary tar that Retar writes, and the declared file sizes of a cabinet.
    /// </summary>
    public const long MaxRaw = 400L << 20;
    public const int MaxListed = 2000;// entries looked at before giving up on an odd archive
    /// <summary>
    /// Unlike the limits above, this is a static field rather than a constant. OpenSource compares
    /// it with the zip's entry count, and folder entries are counted too.
    /// </summary>
    public static int MaxEntries = 300;// files in a zip archive

    // When set, a name it accepts passes SafeLeaf() whatever its extension.
    public static Func<string, bool> ExtraAllow;

    /// <summary>
    /// One full turn in radians. ToneSamples multiplies it by a frequency and a time to get the
    /// phase of each partial.
    /// </summary>
    const double Tau = 2 * Math.PI;

    // The sounds a theme may ship that Windows does not play (Freedesktop.org Sound Naming
    // uses OGG, and SlyPilot itself reads MP3) — converted to WAV when the theme is made.
    static readonly string[] OtherAudio = { ".ogg", ".oga", ".mp3", ".flac", ".m4a", ".wma", ".aac" };

    // The audit: a sound without which a person does not know their Windows has spoken (flagged
    // when quiet), and a sound they hear many times a day (flagged when longer than 1.5 s).
    static readonly HashSet<string> MustHear = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".Default", "SystemHand", "SystemExclamation", "SystemAsterisk", "WindowsUAC", "Notification.Default", "Notification.Reminder", "Notification.Mail", "Notification.IM", "Notification.SMS", "CriticalBatteryAlarm", "LowBatteryAlarm", "DeviceFail", "SlyPilot/SlyWarn", "SlyPilot/SlyCmdFail", "SlyPilot/SlyTimer", "SlyPilot/SlyDictCancel" };
    /// <summary>
    /// Both sets compare case-insensitively with the first column of a map row. There, an event of
    /// any app other than .Default is written "App/Event", as ParseTheme, ParsePackIni and NameMap
    /// produce it.
    /// </summary>
    static readonly HashSet<string> Frequent = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".Default", "SystemAsterisk", "SystemExclamation", "SystemHand", "Explorer/Navigating", "MenuPopup", "MenuCommand", "SlyPilot/SlyTap", "SlyPilot/SlyDone", "SlyPilot/SlyCmdDone", "SlyPilot/SlyCmdKey", "SlyPilot/SlyDictStart", "SlyPilot/SlyDictStop", "SlyPilot/SlyTouchTap", "SlyPilot/SlySnap", "SlyPilot/SlyDesktopSwitch", "SlyPilot/SlyClip" };

    // The starter tones Starter() and StylePack() write: notes of { Hz, start ms, length ms }.
    static readonly Dictionary<string, double[][]> StarterSounds = new Dictionary<string, double[][]>
    {
        { "SystemAsterisk", new[] { new double[] { 659.3, 0, 420 }, new double[] { 880, 90, 520 } } },
        { "SystemExclamation", new[] { new[] { 587.3, 0, 360 }, new[] { 587.3, 140, 460 } } },
        { "SystemHand", new[] { new double[] { 440, 0, 380 }, new double[] { 329.6, 120, 560 } } },
        { "SystemNotification", new[] { new double[] { 784, 0, 360 }, new double[] { 1046.5, 70, 520 } } },
        { "Notification.Default", new[] { new double[] { 784, 0, 360 }, new double[] { 1046.5, 70, 520 } } },
        { "Notification.Reminder", new[] { new double[] { 523.3, 0, 400 }, new double[] { 659.3, 110, 400 }, new double[] { 784, 220, 600 } } },
        { "Notification.Mail", new[] { new[] { 659.3, 0, 360 }, new[] { 987.8, 80, 560 } } },
        { "Notification.IM", new[] { new[] { 1174.7, 0, 380 } } },
        { "MailBeep", new[] { new[] { 659.3, 0, 360 }, new[] { 987.8, 80, 560 } } },
        { "DeviceConnect", new[] { new double[] { 523.3, 0, 360 }, new double[] { 784, 90, 520 } } },
        { "DeviceDisconnect", new[] { new double[] { 784, 0, 360 }, new double[] { 523.3, 90, 520 } } },
        { "DeviceFail", new[] { new[] { 329.6, 0, 500 }, new[] { 349.2, 0, 500 } } },
        { "WindowsLogon", new[] { new double[] { 523.3, 0, 700 }, new double[] { 659.3, 150, 700 }, new double[] { 784, 300, 700 }, new double[] { 1046.5, 450, 1100 } } },
        { "WindowsLogoff", new[] { new double[] { 1046.5, 0, 600 }, new double[] { 784, 150, 600 }, new double[] { 659.3, 300, 600 }, new double[] { 523.3, 450, 1000 } } },
        { "SystemExit", new[] { new double[] { 1046.5, 0, 600 }, new double[] { 784, 150, 600 }, new double[] { 659.3, 300, 600 }, new double[] { 523.3, 450, 1000 } } },
        { "WindowsUnlock", new[] { new[] { 659.3, 0, 360 }, new[] { 1046.5, 80, 520 } } },
        { "WindowsUAC", new[] { new double[] { 880, 0, 520 } } },
        { "LowBatteryAlarm", new[] { new[] { 659.3, 0, 360 }, new[] { 659.3, 260, 460 } } },
        { "CriticalBatteryAlarm", new[] { new double[] { 440, 0, 300 }, new double[] { 440, 220, 300 }, new double[] { 440, 440, 420 } } },
        { "Explorer_EmptyRecycleBin", new[] { new double[] { 392, 0, 260 }, new double[] { 329.6, 60, 260 }, new double[] { 261.6, 120, 400 } } },
        { "SlyPilot_SlyDictStart", new[] { new double[] { 784, 0, 220 }, new double[] { 1174.7, 50, 300 } } },
        { "SlyPilot_SlyDictStop", new[] { new double[] { 1174.7, 0, 220 }, new double[] { 784, 50, 320 } } },
        { "SlyPilot_SlyDictCancel", new[] { new double[] { 523.3, 0, 260 }, new double[] { 392, 60, 360 } } },
        { "SlyPilot_SlyCmdDone", new[] { new[] { 1046.5, 0, 300 } } },
        { "SlyPilot_SlyCmdFail", new[] { new double[] { 440, 0, 260 }, new double[] { 392, 90, 380 } } },
        { "SlyPilot_SlyDone", new[] { new double[] { 880, 0, 260 }, new double[] { 1318.5, 60, 360 } } },
        { "SlyPilot_SlyWarn", new[] { new double[] { 392, 0, 360 } } },
        { "SlyPilot_SlyTap", new[] { new double[] { 1568, 0, 120 } } },
    };

    /// <summary>
    /// StylePack accepts only these names. Each one has its own case in ToneSamples, and SelfTest
    /// checks each for level, DC offset and pitch.
    /// </summary>
    public static readonly string[] Voices = { "soft", "bell", "marimba", "pluck", "chip", "epiano", "fmbell", "musicbox", "drop", "organ", "theremin", "wood" };
    /// <summary>
    /// MoodScale has a case for each of these except "bright", which falls to the default five-note
    /// scale.
    /// </summary>
    public static readonly string[] Moods = { "bright", "dreamy", "moody", "spooky", "magic", "arcade" };
    /// <summary>
    /// Indexed by the key after StylePack reduces it to 0..11, the semitones above C. It is used
    /// only in the default pack name and in the about text.
    /// </summary>
    static readonly string[] KeyNames = { "C", "C sharp", "D", "E flat", "E", "F", "F sharp", "G", "A flat", "A", "B flat", "B" };

    // Media Foundation attribute keys and types.
    static readonly Guid MT_MAJOR = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    /// <summary>
    /// These are readonly fields, which cannot be passed by ref, so Decode copies them into locals
    /// before it hands them to the vtable delegates.
    /// </summary>
    static readonly Guid MT_SUB = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    static readonly Guid AUDIO = new Guid("73647561-0000-0010-8000-00AA00389B71");
    static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");
    static readonly Guid CH = new Guid("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    static readonly Guid RATE = new Guid("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    static readonly Guid BITS = new Guid("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");

    // The only hosts a theme is downloaded from.
    static readonly string[] FetchHosts = { "api.github.com", "raw.githubusercontent.com", "sounds.example", "www.sounds.example" };

    /// <summary>
    /// Counts the failed checks of one SelfTest run. SelfTest resets it first and returns it, so
    /// Main prints ok:true only when no check failed.
    /// </summary>
    static int fails;

    /// <summary>
    /// When MFStartup succeeds, Decode pairs it with MFShutdown in its finally block, so Media
    /// Foundation is started and stopped once per decoded file.
    /// </summary>
    [DllImport("mfplat.dll", EntryPoint = "MFStartup")]
    static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll", EntryPoint = "MFShutdown")]
    static extern int MFShutdown();
    [DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType")]
    static extern int MFCreateMediaType(out IntPtr type);
    /// <summary>
    /// The Unicode character set passes the path as UTF-16. Decode always passes the full path of a
    /// local file here.
    /// </summary>
    [DllImport("mfreadwrite.dll", EntryPoint = "MFCreateSourceReaderFromURL", CharSet = CharSet.Unicode)]
    static extern int MFCreateSourceReaderFromURL(string url, IntPtr attrs, out IntPtr reader);

    #region Arguments

    /// <summary>
    /// Returns the word after the first case-insensitive match of the name. The loop stops one word
    /// before the end, so a flag given as the last word returns null, the same as a missing one.
    /// </summary>
    internal static string Arg(string[] a, string name)
    {
        for (int i = 0; i < a.Length - 1; i++)
            if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return null;
    }

    /// <summary>
    /// Matches the name in any position, including a value position, so a file argument that is
    /// itself spelled "--trim" also counts as the flag.
    /// </summary>
    internal static bool HasFlag(string[] a, string name)
    {
        foreach (var v in a) if (string.Equals(v, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Parses with the invariant culture, so "0.5" reads the same on every system locale. A missing
    /// or unparsable value gives def.
    /// </summary>
    static double ArgD(string[] a, string name, double def)
    {
        var v = Arg(a, name); double d;
        return v != null && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
    }

    // One word a job, the file or folder it works on next, then its flags.
    static int Main(string[] a)
    {
        // The job word is lowercased, so "CHECK" works. The second word is always the job's file
        // or folder, and --dest may stand anywhere.
        string job = a.Length > 0 ? a[0].ToLowerInvariant() : "", first = a.Length > 1 ? a[1] : null, dest = Arg(a, "--dest");
        switch (job)
        {
            case "check": return Answer(() => Check(first, dest));
            case "build": return Answer(() => Build(first, dest));
            case "wav": return Answer(() => WavJson(first));
            // The --ms value is cast to int here, and Tone then clamps it to 10..10000.
            case "tone": return Answer(() => Tone(first, ArgD(a, "--hz", 440), (int)ArgD(a, "--ms", 250), Arg(a, "--kind") ?? "sine", ArgD(a, "--gain", -6)));
            case "starter": return Answer(() => Starter(first, Arg(a, "--style") ?? "soft"));
            case "style": return Answer(() => StylePack(first, Arg(a, "--voice"), Arg(a, "--mood"), (int)ArgD(a, "--key", 0), ArgD(a, "--tempo", 1), (int)ArgD(a, "--octave", 0), Arg(a, "--name"), Arg(a, "--id"), Arg(a, "--about")));
            case "cues": return Answer(() => CutList(first));
            // A level of 0 means "leave the level": Shape only sets a level when levelDb is below
            // 0.
            case "convert": return Answer(() => ConvertAudio(first, dest, HasFlag(a, "--trim"), ArgD(a, "--secs", MaxSeconds), ArgD(a, "--level", 0)));
            case "edit": return Answer(() => EditWav(first, dest, ArgD(a, "--start", 0), ArgD(a, "--keep", 0), ArgD(a, "--fadein", 0), ArgD(a, "--fadeout", 0), ArgD(a, "--gain", 0)));
            // Without --gain, the NaN default makes LevelDir move the median RMS to --level. Any
            // --gain value replaces that with a fixed gain.
            case "level": return Answer(() => LevelDir(first, ArgD(a, "--level", -20), ArgD(a, "--gain", double.NaN)));
            case "desktop": return Answer(() => Cues(first, Arg(a, "--kind") ?? "bell", ArgD(a, "--gain", -12)));
            // The byte cap comes through ArgD as a double and is cast to long. Without --max it is
            // MaxArchive.
            case "fetch": return Answer(() => Fetch(first, dest, (long)ArgD(a, "--max", MaxArchive), Arg(a, "--sha"), HasFlag(a, "--local")));
            case "test": return Answer(() => SelfTest() == 0 ? "{\"ok\":true}" : "{\"ok\":false}");
        }
        Console.Out.WriteLine("SlySound.exe check <theme> [--dest <folder>] | build <folder> --dest <.slysound> | wav <file> | tone <file> [--hz --ms --kind --gain] | starter <folder> [--style soft|bell]"
            + " | style <folder> --voice <v> --mood <m> [--key --tempo --octave --name --id --about] | cues <list> | convert <file> --dest <wav> [--trim --secs --level]"
            + " | edit <wav> --dest <wav> [--start --keep --fadein --fadeout --gain] | level <folder> [--level | --gain] | desktop <folder> [--kind --gain] | fetch <url> --dest <file> [--max --sha --local] | test");
        // Exit code 2 marks an unknown job, kept apart from the 1 that Answer returns for a failed
        // one.
        return 2;
    }

    // Prints a job's JSON, or what it threw as its error; 0 when the job went well.
    internal static int Answer(Func<string> job)
    {
        string json;
        // Anything a job throws becomes an ok:false answer, which holds the exception's type name
        // and message, escaped by Q.
        try { json = job(); }
        catch (Exception e) { json = "{\"ok\":false,\"error\":" + Q(e.GetType().Name + ": " + e.Message) + "}"; }
        Console.Out.WriteLine(json);
        // Success is read from the JSON itself. A job that returns ok:false without throwing also
        // exits with 1.
        return json.StartsWith("{\"ok\":true") ? 0 : 1;
    }

    #endregion

    #region Refusals

    // One level deep for a theme's own folder (`sounds/Error.wav`). Returns null for anything
    // refused, "" for a folder (skip it), and the file name otherwise.
    public static string SafeName(string full, out string why) { return SafeLeaf(full, 2, false, out why); }

    // Up to `maxParts` parts of a path. `more` also takes the audio a converter reads,
    // .theme files and .license notes.
    public static string SafeLeaf(string full, int maxParts, bool more, out string why)
    {
        why = "";
        if (full == null) { why = "no name"; return null; }
        // Backslashes become slashes first, so a Windows-style path is split and checked like an
        // archive path.
        var n = full.Replace('\\', '/');
        // Only one leading "./" is removed, as tar writes it. Any later "." part is refused below.
        if (n.StartsWith("./")) n = n.Substring(2);
        // A trailing slash marks a folder entry. This is tested before the other checks, and every
        // caller treats "" as "skip" and never opens it.
        if (n.EndsWith("/")) return "";// the theme's own folder, and its subfolders later
        // A leading slash or a colon anywhere, as in a drive letter, is refused.
        if (n.StartsWith("/") || n.Contains(":")) { why = "absolute path"; return null; }
        var parts = n.Split('/');
        // Empty parts, as in "a//b.wav", are not refused here, but they still count towards
        // maxParts.
        foreach (var part in parts)
            if (part == ".." || part == ".") { why = "path with .."; return null; }
        // The leaf counts as one of the parts. With maxParts 2, "sounds/Error.wav" passes and
        // "a/b/Error.wav" is refused as too deep.
        if (parts.Length > maxParts) { why = "folder too deep"; return null; }
        var leaf = parts[parts.Length - 1].Trim();
        // The trimmed leaf must have 1 to 120 characters.
        if (leaf.Length == 0 || leaf.Length > 120) { why = "bad name"; return null; }
        foreach (var c in leaf)
            if (c < 32 || "<>:\"|?*".IndexOf(c) >= 0) { why = "bad character"; return null; }
        var ext = Path.GetExtension(leaf).ToLowerInvariant();
        // The hook gets the whole normalized path. It runs after the path checks but before the
        // extension list and the "_unused_" test, so it can admit any extension.
        if (ExtraAllow != null && ExtraAllow(n)) return leaf;
        var known = ext == ".wav" || ext == ".png" || ext == ".bmp" || ext == ".jpg" || ext == ".ini" || ext == ".txt";
        if (more) known = known || IsAudioExt(ext) || ext == ".theme" || ext == ".license";
        if (!known) { why = "not a sound, picture or text"; return null; }
        // Check does not report the reason "unused" as a problem, so these files are dropped
        // without a word.
        if (leaf.StartsWith("_unused_", StringComparison.OrdinalIgnoreCase)) { why = "unused"; return null; }
        return leaf;
    }

    // One of the audio containers a theme may ship instead of a WAV (see OpenSource).
    public static bool IsAudioExt(string ext)
    {
        // The extension must be lowercased and include its dot, as every caller passes it.
        return ext == ".wav" || Array.IndexOf(OtherAudio, ext) >= 0;
    }

    #endregion

    #region Sources

    static string NewTemp(string ext)
    {
        // The first 12 hex digits of a new GUID make the name unique in the temp folder. An empty
        // ext gives a folder name, as OpenCab uses it.
        return Path.Combine(Path.GetTempPath(), "SlySound_" + Guid.NewGuid().ToString("N").Substring(0, 12) + ext);
    }

    static byte[] Head(string file, int n)
    {
        using (var fs = File.OpenRead(file))
        {
            var buf = new byte[n];
            int got = fs.Read(buf, 0, n);
            // A file shorter than n gives a shorter array, which is why Starts and OpenSource
            // check lengths before comparing.
            if (got < n) Array.Resize(ref buf, Math.Max(0, got));
            return buf;
        }
    }

    static bool Starts(byte[] b, params byte[] p)
    {
        // A head shorter than the pattern never matches, so an empty file fails every signature
        // test.
        if (b.Length < p.Length) return false;
        for (int i = 0; i < p.Length; i++)
            if (b[i] != p[i]) return false;
        return true;
    }

    // A folder, a zip (.slysound, .themepack as zip), a cabinet (.themepack), a tar (plain,
    // gzip, xz, bzip2 or zstd) or a .theme file with the sounds it names.
    public static Source OpenSource(string path, out string error)
    {
        // The checks run in a fixed order: folder, zip, cabinet, gzip, plain tar, xz/bzip2/zstd
        // tar, and finally a .theme name. So content decides before the extension does.
        error = null;
        var src = new Source();
        try
        {
            if (Directory.Exists(path))
            {
                src.Kind = "folder";
                // AddDir returns false once MaxListed entries are listed. A folder that large is
                // refused as a whole, not cut short.
                if (!AddDir(src, path, "", 0)) { error = "too many files in the folder"; src.Dispose(); return null; }
                return src;
            }
            if (!File.Exists(path)) { error = "no such file"; src.Dispose(); return null; }
            // The size limit is checked before a single byte is read.
            if (new FileInfo(path).Length > MaxArchive) { error = "the file is larger than 80 MB"; src.Dispose(); return null; }
            // 512 bytes is one tar header, which covers the "ustar" magic at offset 257 as well as
            // every shorter signature.
            var head = Head(path, 512);
            // Two bytes from a zip local header. A .slysound, a .zip and a zipped theme pack all
            // take this path.
            if (Starts(head, 0x50, 0x4B))
            {
                src.Kind = "zip";
                var zip = ZipFile.OpenRead(path);
                // The archive stays open in Keep, because each entry's Open reads from it later.
                // Disposing the Source closes it.
                src.Keep.Add(zip);
                if (zip.Entries.Count > MaxEntries) { error = "too many files in the archive"; src.Dispose(); return null; }
                foreach (var ze in zip.Entries)
                {
                    var entry = ze;
                    // Size is the zip's declared uncompressed length. CopyCapped and ReadText
                    // later refuse an entry that gives more bytes than this.
                    src.Entries.Add(new Entry { Full = entry.FullName, Size = entry.Length, Open = () => entry.Open() });
                }
                return src;
            }
            // The cabinet signature of a Windows .themepack. OpenCab reads its directory before it
            // unpacks anything.
            if (Starts(head, 0x4D, 0x53, 0x43, 0x46))
            {
                src.Kind = "cab";
                if (!OpenCab(src, path, out error)) { src.Dispose(); return null; }
                return src;
            }
            if (Starts(head, 0x1F, 0x8B))
            {
                src.Kind = "tar";
                // ReadTar copies every kept entry into memory, so the gzip stream can be closed as
                // soon as the listing is done.
                using (var fs = File.OpenRead(path))
                using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                    if (!ReadTar(src, gz, out error)) { src.Dispose(); return null; }
                return src;
            }
            // A tar without compression is recognized only by its "ustar" magic. An older tar
            // without it ends in the error below.
            if (head.Length >= 262 && Encoding.ASCII.GetString(head, 257, 5) == "ustar")
            {
                src.Kind = "tar";
                using (var fs = File.OpenRead(path))
                    if (!ReadTar(src, fs, out error)) { src.Dispose(); return null; }
                return src;
            }
            // xz, bzip2 and zstd signatures. Retar first writes such an archive out as a plain
            // tar, which the same parser then reads.
            if (Starts(head, 0xFD, 0x37, 0x7A, 0x58, 0x5A) || Starts(head, 0x42, 0x5A, 0x68) || Starts(head, 0x28, 0xB5, 0x2F, 0xFD))
            {
                src.Kind = "tar";
                string tar;
                if (!Retar(src, path, out tar, out error)) { src.Dispose(); return null; }
                using (var fs = File.OpenRead(tar))
                    if (!ReadTar(src, fs, out error)) { src.Dispose(); return null; }
                return src;
            }
            // Tested last, so a file whose bytes match an archive signature is read as that
            // archive whatever its name.
            if (path.EndsWith(".theme", StringComparison.OrdinalIgnoreCase))
            {
                src.Kind = "theme";
                OpenThemeFile(src, path);
                return src;
            }
            error = "not a sound pack SlyPilot can read (it takes .slysound, .ths, .zip, Windows .themepack, sound themes as .tar.gz / .tar.xz, and folders)";
        }
        catch (Exception e) { error = e.GetType().Name + ": " + e.Message; }
        src.Dispose();
        return null;
    }

    // Three levels of folders; hidden, `_` and `original` folders and links are left out.
    static bool AddDir(Source s, string dir, string prefix, int depth)
    {
        // Files are listed before subfolders, and the count is checked before each file is added.
        foreach (var f in Directory.GetFiles(dir))
        {
            if (s.Entries.Count >= MaxListed) return false;
            var file = f;
            // Size is taken now, while listing. Open reopens the path each time it is called.
            s.Entries.Add(new Entry { Full = prefix + Path.GetFileName(file), Size = new FileInfo(file).Length, Open = () => File.OpenRead(file) });
        }
        // The root has depth 0. A folder at depth 3 still has its files listed but is not entered,
        // so paths have at most 4 parts, which matches the maxParts of 4 that Check uses for
        // themes.
        if (depth >= 3) return true;
        foreach (var d in Directory.GetDirectories(dir))
        {
            var name = Path.GetFileName(d);
            // Skips hidden folders, folders starting with "_", and "original", the folder where
            // LevelDir keeps its backups.
            if (name.StartsWith(".") || name.StartsWith("_") || name.Equals("original", StringComparison.OrdinalIgnoreCase)) continue;
            // Junctions and symbolic links to folders are not followed, so the walk stays within
            // real subfolders of the theme.
            if ((new DirectoryInfo(d).Attributes & FileAttributes.ReparsePoint) != 0) continue;
            if (!AddDir(s, d, prefix + name + "/", depth + 1)) return false;
        }
        return true;
    }

    static bool ReadTar(Source s, Stream input, out string error)
    {
        error = null;
        var header = new byte[512];
        long raw = 0, total = 0;
        string longName = null;
        var links = new List<string[]>();
        // Reads one 512-byte header per pass. A short read at the end of the stream ends the loop.
        while (ReadFull(input, header, 512))
        {
            var empty = true;
            foreach (var b in header) if (b != 0) { empty = false; break; }
            // An all-zero block marks the end of a tar archive.
            if (empty) break;
            var name = CStr(header, 0, 100);
            var prefix = Encoding.ASCII.GetString(header, 257, 5) == "ustar" ? CStr(header, 345, 155) : "";
            var size = Octal(header, 124, 12);
            var type = (char)header[156];
            // Octal returns -1 for base-256 or non-octal sizes, and either one refuses the whole
            // archive.
            if (size < 0) { error = "a damaged archive"; return false; }
            // Data is padded to whole 512-byte blocks. For example, size 1000 gives padded 1024.
            var padded = (size + 511) / 512 * 512;
            // Counts the header and the padded data of every entry, skipped ones included, so the
            // 400 MiB cap bounds all the reading.
            raw += 512 + padded;
            if (raw > MaxRaw) { error = "the archive unpacks to more than 400 MB"; return false; }
            if (type == 'L' || type == 'x')
            {
                // a GNU long name or a pax header for the next entry
                if (padded > 65536) { error = "a damaged archive"; return false; }
                var ext = new byte[padded];
                if (!ReadFull(input, ext, (int)padded)) { error = "a damaged archive"; return false; }
                // A GNU long name is the block's text. A pax header gives its path= record, or
                // null when it has none, and then the next entry keeps its own name.
                longName = type == 'L' ? CStr(ext, 0, (int)size) : PaxPath(ext, (int)size);
                continue;
            }
            var full = longName ?? (prefix != "" ? prefix + "/" + name : name);
            // The long name applies to exactly one following header.
            longName = null;
            if ((type == '1' || type == '2') && links.Count < MaxListed)
                links.Add(new[] { full, CStr(header, 157, 100), type.ToString() });
            // '0', a NUL type from older tars, and '7' all carry ordinary file data. Every other
            // type is skipped.
            var regular = type == '0' || type == '\0' || type == '7';
            string why;
            var leaf = regular ? SafeLeaf(full, 4, true, out why) : null;
            if (regular && !string.IsNullOrEmpty(leaf) && s.Entries.Count < MaxListed)
            {
                var audio = IsAudioExt(Path.GetExtension(leaf).ToLowerInvariant());
                // The size cap is MaxWave for audio or for a path ExtraAllow accepts, and MaxOther
                // for anything else.
                if (size > (audio || ExtraAllow != null && ExtraAllow(full) ? MaxWave : MaxOther))
                {
                    // An oversize entry is still listed, with no Open, so Check can report it as
                    // "too large". Its data is skipped.
                    s.Entries.Add(new Entry { Full = full, Size = size, Open = null });
                    // If the stream ends early while skipping, the entries read so far are kept
                    // and the method still returns true.
                    if (!Skip(input, padded)) break;
                    continue;
                }
                total += size;
                if (total > MaxTotal) { error = "the sounds are larger than 80 MB in all"; return false; }
                // The padded block is read so the stream stays aligned on the next header. Then
                // only `size` bytes are kept, as a read-only stream.
                var data = new byte[padded];
                if (!ReadFull(input, data, (int)padded)) { error = "a damaged archive"; return false; }
                var copy = new byte[size];
                Buffer.BlockCopy(data, 0, copy, 0, (int)size);
                s.Entries.Add(new Entry { Full = full, Size = size, Open = () => new MemoryStream(copy, false) });
            }
            else if (!Skip(input, padded)) break;
        }
        // Links only ever point at a file of the same archive.
        foreach (var link in links)
        {
            string why;
            var leaf = SafeLeaf(link[0], 4, true, out why);
            if (string.IsNullOrEmpty(leaf) || s.Entries.Count >= MaxListed) continue;
            // Norm removes the same "./" prefix that SafeLeaf does, so the link's folder is worked
            // out from the path that was checked.
            var norm = Norm(link[0]);
            var folder = norm.Contains("/") ? norm.Substring(0, norm.LastIndexOf('/') + 1) : "";
            // A symbolic link's target is relative to the link's own folder; a hard link's target
            // is already a path in the archive. For example, "ocean/stereo/a.oga" linked to
            // "../stereo/b.oga" resolves to "ocean/stereo/b.oga".
            var target = ResolveInside(link[2] == "2" ? folder + link[1] : link[1]);
            if (target == null) continue;
            // Iterates over a snapshot because the list grows inside the loop. Only entries with
            // data can be targets, and the link shares the target's Size and Open.
            foreach (var e in s.Entries.ToArray())
                if (e.Open != null && string.Equals(Norm(e.Full), target, StringComparison.OrdinalIgnoreCase))
                {
                    s.Entries.Add(new Entry { Full = link[0], Size = e.Size, Open = e.Open });
                    break;
                }
        }
        return true;
    }

    // The path with `.` and `..` worked out, or null when it leaves the archive.
    public static string ResolveInside(string path)
    {
        // Empty and "." parts are dropped and ".." removes the last kept part. A ".." with nothing
        // left to remove returns null, as in "a/../../etc/x".
        var parts = new List<string>();
        foreach (var p in path.Replace('\\', '/').Split('/'))
        {
            if (p == "" || p == ".") continue;
            if (p == "..")
            {
                if (parts.Count == 0) return null;
                parts.RemoveAt(parts.Count - 1);
            }
            else parts.Add(p);
        }
        // Parts are joined with "/" and no leading slash, so "/x" comes back as "x". That matches
        // how Norm writes entry paths.
        return string.Join("/", parts);
    }

    static bool ReadFull(Stream s, byte[] buf, int n)
    {
        int got = 0;
        while (got < n)
        {
            // Stream.Read may return fewer bytes than asked for, so it loops until n bytes arrive,
            // and returns false if the stream ends first.
            int r = s.Read(buf, got, n - got);
            if (r <= 0) return false;
            got += r;
        }
        return true;
    }

    static bool Skip(Stream s, long n)
    {
        // Compression streams cannot seek, so skipping means reading into a scratch buffer and
        // discarding it.
        var buf = new byte[65536];
        while (n > 0)
        {
            int r = s.Read(buf, 0, (int)Math.Min(buf.Length, n));
            if (r <= 0) return false;
            n -= r;
        }
        return true;
    }

    static string CStr(byte[] b, int at, int len)
    {
        int end = at;
        while (end < at + len && end < b.Length && b[end] != 0) end++;
        return Encoding.UTF8.GetString(b, at, end - at);
    }

    // A tar size field; -1 for base-256 and anything not octal.
    static long Octal(byte[] b, int at, int len)
    {
        // A set high bit marks the GNU base-256 encoding, which is refused instead of being
        // decoded.
        if ((b[at] & 0x80) != 0) return -1;
        long v = 0;
        for (int i = at; i < at + len; i++)
        {
            var c = b[i];
            if (c == 0 || c == ' ')
            {
                // Leading NULs and spaces are skipped while no digit has been seen. The first one
                // after a digit ends the number.
                if (v <= 0) continue;
                break;
            }
            if (c < '0' || c > '7') return -1;
            // Each octal digit shifts the value by 3 bits. For example, "00000001750" gives 1×512
            // + 7×64 + 5×8 + 0 = 1000.
            v = v * 8 + (c - '0');
        }
        return v;
    }

    static string PaxPath(byte[] b, int len)
    {
        var text = Encoding.UTF8.GetString(b, 0, Math.Min(len, b.Length));
        foreach (var line in text.Split('\n'))
        {
            var sp = line.IndexOf(' ');
            // Pax records have the form "LENGTH key=value". sp + 6 skips the space and "path=".
            // For example, "30 path=theme/stereo/bell.oga" gives "theme/stereo/bell.oga".
            if (sp > 0 && line.Substring(sp + 1).StartsWith("path=")) return line.Substring(sp + 6);
        }
        return null;
    }

    // .tar.xz, .tar.bz2 and .tar.zst: Windows' own tar.exe writes them out as a plain tar.
    static bool Retar(Source s, string path, out string tar, out string error)
    {
        error = null;
        tar = NewTemp(".tar");
        // The temporary tar is registered before tar.exe runs, so disposing the Source removes it
        // even when tar fails or is killed.
        s.TempFiles.Add(tar);
        var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
        if (!File.Exists(exe)) { error = "this Windows has no tar.exe to open .tar.xz or .tar.bz2 (Windows 10 1803 and later have it)"; return false; }
        // The "@" form makes tar copy the entries of the given archive into a new archive, which
        // it writes without compression.
        var psi = new ProcessStartInfo(exe, "-c -f \"" + tar + "\" \"@" + path + "\"");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        using (var p = Process.Start(psi))
        {
            var clock = Stopwatch.StartNew();
            // Polls every 200 ms while tar runs, watching the size of its output and the time
            // taken.
            while (!p.WaitForExit(200))
            {
                long size = File.Exists(tar) ? new FileInfo(tar).Length : 0;
                // tar is killed once its output passes MaxRaw or a minute has gone by, so a highly
                // compressed archive cannot fill the disk.
                if (size > MaxRaw || clock.ElapsedMilliseconds > 60000)
                {
                    try { p.Kill(); } catch { }
                    error = size > MaxRaw ? "the archive unpacks to more than 400 MB" : "the archive took too long to read";
                    return false;
                }
            }
            // A nonzero exit code or a missing output file rejects the archive.
            if (p.ExitCode != 0 || !File.Exists(tar)) { error = "the archive could not be read"; return false; }
        }
        return true;
    }

    // A .themepack: the cabinet's own directory is checked first, then expand.exe unpacks it.
    static bool OpenCab(Source s, string path, out string error)
    {
        error = null;
        long unpacked = 0;
        using (var fs = File.OpenRead(path))
        using (var br = new BinaryReader(fs))
        {
            // 36 bytes is the fixed part of a cabinet header. The fields read below all lie inside
            // it.
            if (fs.Length < 36) { error = "a damaged cabinet"; return false; }
            fs.Position = 16;
            // The offset of the first file record is at byte 16. The file count is at byte 28,
            // followed by the flags.
            uint filesAt = br.ReadUInt32();
            fs.Position = 28;
            int count = br.ReadUInt16();
            int flags = br.ReadUInt16();
            // Flag bits 1 and 2 mean the cabinet continues from, or into, another cabinet. Such a
            // pack is refused.
            if ((flags & 3) != 0) { error = "a cabinet in several parts"; return false; }
            if (count > MaxListed) { error = "too many files in the theme pack"; return false; }
            if (filesAt >= fs.Length) { error = "a damaged cabinet"; return false; }
            fs.Position = filesAt;
            for (int i = 0; i < count; i++)
            {
                if (fs.Position + 16 > fs.Length) { error = "a damaged cabinet"; return false; }
                uint size = br.ReadUInt32();
                // Skips the folder offset, folder index, date and time that come between each
                // record's size and its attributes.
                br.ReadBytes(10);
                int attribs = br.ReadUInt16();
                var nameBytes = new List<byte>();
                int c;
                while ((c = fs.ReadByte()) > 0 && nameBytes.Count < 260) nameBytes.Add((byte)c);
                // Attribute bit 0x80 marks a UTF-8 name. Otherwise the name is read in the
                // system's default code page.
                var name = (attribs & 0x80) != 0 ? Encoding.UTF8.GetString(nameBytes.ToArray()) : Encoding.Default.GetString(nameBytes.ToArray());
                var norm = name.Replace('\\', '/');
                // One name that is absolute, has a colon, or has a ".." part refuses the whole
                // pack before expand.exe writes any file.
                if (norm.StartsWith("/") || norm.Contains(":") || ("/" + norm + "/").Contains("/../"))
                {
                    error = "a file in the theme pack points outside its folder";
                    return false;
                }
                // Adds up the declared sizes, so an oversized pack is refused without being
                // unpacked.
                unpacked += size;
                if (unpacked > MaxRaw) { error = "the theme pack unpacks to more than 400 MB"; return false; }
            }
        }
        var dir = NewTemp("");
        Directory.CreateDirectory(dir);
        // The folder is registered before expand runs, so disposing the Source deletes it and
        // everything unpacked into it.
        s.TempDirs.Add(dir);
        var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "expand.exe");
        if (!File.Exists(exe)) { error = "Windows' expand.exe is missing"; return false; }
        // -F:* asks expand.exe for every file in the cabinet, written into the new folder.
        var psi = new ProcessStartInfo(exe, "\"" + path + "\" -F:* \"" + dir + "\"");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        using (var p = Process.Start(psi))
        {
            // Standard output is drained in the background, so expand never stalls on a full
            // output pipe while WaitForExit waits.
            p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(60000))
            {
                try { p.Kill(); } catch { }
                error = "the theme pack took too long to unpack";
                return false;
            }
        }
        // Whatever expand wrote is listed with AddDir's depth and count limits, like an ordinary
        // folder.
        if (!AddDir(s, dir, "", 0)) { error = "too many files in the theme pack"; return false; }
        return true;
    }

    static void OpenThemeFile(Source s, string path)
    {
        var themeDir = Path.GetDirectoryName(Path.GetFullPath(path));
        var text = File.ReadAllText(path);
        var themePath = path;
        // The .theme itself becomes an entry, so Check finds it and reads its event map.
        s.Entries.Add(new Entry { Full = Path.GetFileName(path), Size = new FileInfo(path).Length, Open = () => File.OpenRead(themePath) });
        var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var map = new List<string[]>();
        var raw = new List<string>();
        ParseTheme(text, meta, map, raw);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in raw)
        {
            // Values may be quoted, and the quotes are trimmed before the path is built.
            var file = value.Trim().Trim('"');
            var at = file.IndexOf("%ThemeDir%", StringComparison.OrdinalIgnoreCase);
            // 10 is the length of "%ThemeDir%". For example, "%ThemeDir%Sounds\Celtic
            // Asterisk.wav" becomes "<theme folder>\Sounds\Celtic Asterisk.wav".
            if (at >= 0) file = file.Substring(0, at) + themeDir + "\\" + file.Substring(at + 10).TrimStart('\\');
            file = Environment.ExpandEnvironmentVariables(file);
            // A relative path is taken from the theme's own folder.
            if (!Path.IsPathRooted(file)) file = Path.Combine(themeDir, file);
            // Only existing files with an audio extension are added, and only the first file of
            // each name, compared without case.
            if (File.Exists(file) && IsAudioExt(Path.GetExtension(file).ToLowerInvariant()) && seen.Add(Path.GetFileName(file)))
            {
                var soundPath = file;
                // Full is only the file name, whatever folder the file was found in, so Check sees
                // every referenced sound at the theme's root.
                s.Entries.Add(new Entry { Full = Path.GetFileName(file), Size = new FileInfo(file).Length, Open = () => File.OpenRead(soundPath) });
            }
        }
    }

    #endregion

    #region Theme files

    // A Windows .theme: its name and the sounds of [AppEvents\Schemes\Apps\…]. True when it
    // names a sound of its own.
    public static bool ParseTheme(string text, Dictionary<string, string> meta, List<string[]> map, List<string> raw)
    {
        var section = "";
        var found = false;
        foreach (var l in text.Replace("\r", "").Split('\n'))
        {
            var line = l.Trim();
            if (line.Length == 0 || line[0] == ';') continue;
            // A line in brackets starts a new section. Keys are matched against the latest
            // section.
            if (line[0] == '[' && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line.Substring(0, eq).Trim();
            var value = line.Substring(eq + 1).Trim();
            // A name starting with "@" is a resource reference, such as "@themeui.dll,-2013", not
            // readable text, so it is ignored.
            if (section.Equals("Theme", StringComparison.OrdinalIgnoreCase) && key.Equals("DisplayName", StringComparison.OrdinalIgnoreCase) && value != "" && !value.StartsWith("@"))
                meta["name"] = Clip(value, 200);
            var parts = section.Split('\\');
            // Only sections like AppEvents\Schemes\Apps\<app>\<event>, optionally followed by
            // \.Current, hold sounds. Any other depth is skipped.
            if (!(parts.Length == 5 || parts.Length == 6 && parts[5].Equals(".Current", StringComparison.OrdinalIgnoreCase))) continue;
            if (!parts[0].Equals("AppEvents", StringComparison.OrdinalIgnoreCase) || !parts[2].Equals("Apps", StringComparison.OrdinalIgnoreCase) || !key.Equals("DefaultValue", StringComparison.OrdinalIgnoreCase)) continue;
            // Empty values are skipped, and at most 400 rows are kept.
            if (value.Trim('"') == "" || map.Count >= 400) continue;
            var file = value.Trim('"').Replace('/', '\\');
            // Only the file name is kept, because Check writes every sound flat into one folder.
            file = file.Substring(file.LastIndexOf('\\') + 1);
            if (file == "") continue;
            // An event of .Default keeps its bare name; any other app gives "App/Event". The
            // extension becomes .wav because Check converts other audio under that name. For
            // example, "bin.ogg" maps to "bin.wav".
            map.Add(new[] { Clip(parts[3] == ".Default" ? parts[4] : parts[3] + "/" + parts[4], 80), Clip(Path.GetFileNameWithoutExtension(file) + ".wav", 120) });
            // raw keeps the full original value, %ThemeDir% included, so OpenThemeFile can find
            // the file itself.
            if (raw != null) raw.Add(value);
            found = true;
        }
        return found;
    }

    // A Freedesktop.org index.theme: null when it is not a sound theme, else its directories.
    public static List<string> ParseSoundTheme(string text, Dictionary<string, string> meta)
    {
        var section = "";
        List<string> dirs = null;
        var isSound = false;
        foreach (var l in text.Replace("\r", "").Split('\n'))
        {
            var line = l.Trim();
            // Lines starting with "#" are comments in this format.
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[' && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                // The file counts as a sound theme once a [Sound Theme] section has been seen
                // anywhere in it.
                isSound = isSound || section.Equals("Sound Theme", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!section.Equals("Sound Theme", StringComparison.OrdinalIgnoreCase)) continue;
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line.Substring(0, eq).Trim();
            var value = line.Substring(eq + 1).Trim();
            // Keys are compared exactly, so a localized "Name[de]" never replaces the plain Name.
            if (key == "Name") meta["name"] = Clip(value, 200);
            else if (key == "Comment") meta["about"] = Clip(value, 400);
            else if (key == "Directories")
            {
                dirs = new List<string>();
                // Commas and semicolons both separate directory names. A later Directories line
                // replaces an earlier one.
                foreach (var d in value.Split(',', ';'))
                    if (d.Trim() != "") dirs.Add(d.Trim());
            }
        }
        if (!isSound) return null;
        // A sound theme that lists no directories gives an empty list rather than null, so Check
        // still treats it as freedesktop.
        return dirs ?? new List<string>();
    }

    public static bool IsLicenceText(string leaf)
    {
        // The leaf must start with one of these words and end in .txt, without case. So
        // "LICENSE.txt" and "licence-CC-BY-SA.txt" match, and "readme.txt" and "LICENSE" do not.
        return Regex.IsMatch(leaf, @"^(licen[cs]e|copying|credits|authors|attribution)[^\\/]*\.txt$", RegexOptions.IgnoreCase);
    }

    static int Depth(string norm)
    {
        int n = 0;
        // The number of slashes equals the number of folders above the leaf, which Check uses to
        // sort entries.
        foreach (var c in norm) if (c == '/') n++;
        return n;
    }

    static string Norm(string full)
    {
        var n = full.Replace('\\', '/');
        return n.StartsWith("./") ? n.Substring(2) : n;
    }

    // Reads a theme, and with `dir` writes its sounds there as WAV; the answer is JSON.
    static string Check(string archive, string dir)
    {
        var problems = new List<string>();
        var archiveExt = Path.GetExtension(archive).ToLowerInvariant();
        // These packs are refused before anything is opened, and the answer names another tool to
        // use first.
        if (archiveExt == ".soundpack" || archiveExt == ".soundpackage")
            return "{\"ok\":false,\"error\":\"a SoundPackager (Stardock) pack: it is encrypted; open it in SoundPackager or convert it to .ths first\"}";
        string openError;
        var src = OpenSource(archive, out openError);
        if (src == null) return "{\"ok\":false,\"error\":" + Q(openError) + "}";
        using (src)
        {
            Entry packIni = null, schemeIni = null, indexTheme = null, themeFile = null;
            // The first pass only looks for the files that decide the kind of theme. For each
            // name, the first entry in source order wins.
            foreach (var e in src.Entries)
            {
                string why;
                var leaf = SafeLeaf(e.Full, 4, true, out why);
                if (string.IsNullOrEmpty(leaf) || e.Open == null) continue;
                var lower = leaf.ToLowerInvariant();
                if (lower == "pack.ini") packIni = packIni ?? e;
                else if (lower == "scheme.ini" || lower == "infos.ini") schemeIni = schemeIni ?? e;
                else if (lower == "index.theme") indexTheme = indexTheme ?? e;
                else if (lower.EndsWith(".theme")) themeFile = themeFile ?? e;
            }
            var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var map = new List<string[]>();
            string kind;
            string soundDir = null;
            List<string> dirs;
            // The kind is chosen in this order: pack.ini, then Scheme.ini or infos.ini or a .ths
            // name, then a sound-theme index.theme, then a .theme with sounds of its own, and
            // finally a plain folder or zip.
            if (packIni != null)
            {
                kind = "slysound";
                ParsePackIni(ReadText(packIni), meta, map);
            }
            else if (schemeIni != null || archiveExt == ".ths")
            {
                kind = "ths";
                if (schemeIni != null) ParseSchemeIni(ReadText(schemeIni), meta);
            }
            else if (indexTheme != null && (dirs = ParseSoundTheme(ReadText(indexTheme), meta)) != null)
            {
                kind = "freedesktop";
                var indexPath = Norm(indexTheme.Full);
                // root is the folder of index.theme, ending in "/", or "" when index.theme is at
                // the top.
                var root = indexPath.Substring(0, indexPath.Length - "index.theme".Length);
                string chosen = null;
                // A listed "stereo" directory is preferred. Otherwise the first listed directory
                // is chosen.
                foreach (var d in dirs) if (d.Equals("stereo", StringComparison.OrdinalIgnoreCase)) chosen = d;
                foreach (var d in dirs) if (chosen == null) chosen = d;
                // soundDir becomes the first of (chosen, "stereo") that has an entry under it. For
                // example, with only "5.1" listed and no files in it, stereo files are still used.
                foreach (var d in new[] { chosen, "stereo" })
                {
                    if (d == null || soundDir != null) continue;
                    foreach (var e in src.Entries)
                        if (Norm(e.Full).StartsWith(root + d + "/", StringComparison.OrdinalIgnoreCase)) { soundDir = root + d + "/"; break; }
                }
            }
            else if (themeFile != null && ParseTheme(ReadText(themeFile), meta, map, null))
                kind = src.Kind == "cab" ? "themepack" : "theme";
            else
            {
                // A .theme in a themepack or a bare .theme that names no sounds of its own is
                // refused. Any other source with such a file falls through to folder or zip.
                if (themeFile != null && (src.Kind == "cab" || src.Kind == "theme"))
                    return "{\"ok\":false,\"error\":\"this theme has no sounds of its own (it uses Windows' sounds or none)\"}";
                kind = src.Kind == "folder" ? "folder" : "zip";
            }

            var isTheme = kind == "freedesktop" || kind == "themepack" || kind == "theme";
            // Themes and every source other than a zip allow three folders. A plain zip, such as a
            // .slysound, allows only one, as SafeName does.
            var maxParts = isTheme || src.Kind != "zip" ? 4 : 2;
            // shallow entries first, so a sound at the root wins over one deeper in
            var entries = new List<Entry>(src.Entries);
            var order = new Dictionary<Entry, int>();
            // Sort key = depth × 100000 + original index. For example, a root file at index 5 gets
            // 5 and a file one folder down at index 0 gets 100000, so the root file comes first
            // and wins a name both share.
            for (int i = 0; i < entries.Count; i++) order[entries[i]] = Depth(Norm(entries[i].Full)) * 100000 + i;
            entries.Sort((left, right) => order[left].CompareTo(order[right]));

            var items = new List<Item>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var licences = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var authors = new List<string>();
            long total = 0;
            int waves = 0;
            string cover = null, licenceFile = null;
            foreach (var e in entries)
            {
                string why;
                var leaf = SafeLeaf(e.Full, maxParts, true, out why);
                if (leaf == "") continue;
                if (leaf == null)
                {
                    // Refused names are listed as problems only for packs, not for themes, and
                    // never for "unused" files.
                    if (!isTheme && why != "unused") problems.Add(e.Full + ": " + why);
                    continue;
                }
                var ext = Path.GetExtension(leaf).ToLowerInvariant();
                var norm = Norm(e.Full);
                var audio = IsAudioExt(ext);
                if (ext == ".license")
                {
                    // REUSE notes: the licence and the people the sounds are by
                    if (kind == "freedesktop" && e.Open != null && e.Size <= 8192 && (soundDir == null || norm.StartsWith(soundDir, StringComparison.OrdinalIgnoreCase)))
                        foreach (var l in ReadText(e).Replace("\r", "").Split('\n'))
                        {
                            var line = l.Trim();
                            if (line.StartsWith("SPDX-License-Identifier:")) licences.Add(line.Substring(24).Trim());
                            else if (line.StartsWith("SPDX-FileCopyrightText:"))
                            {
                                var who = Regex.Replace(line.Substring(23).Trim(), @"^(\(c\)|\u00a9)?\s*[\d\-, ]*\s*", "");
                                // Removes a trailing address in angle brackets, leaving only the
                                // name.
                                who = Regex.Replace(who, @"\s*<[^>]*>\s*$", "");
                                // Keeps up to 12 distinct names, in the order they appear.
                                if (who != "" && !authors.Contains(who) && authors.Count < 12) authors.Add(who);
                            }
                        }
                    continue;
                }
                // .theme files are read for their map but never copied into the output.
                if (ext == ".theme") continue;
                // When a sound folder was chosen, audio is taken only from directly inside it, and
                // never from deeper folders or other directories.
                if (audio && soundDir != null && !(norm.StartsWith(soundDir, StringComparison.OrdinalIgnoreCase) && !norm.Substring(soundDir.Length).Contains("/"))) continue;
                // In a theme, only licence texts are kept besides the audio. Pictures and other
                // files are dropped.
                if (!audio && isTheme && !IsLicenceText(leaf)) continue;
                // Audio that is not WAV is written under the same name with .wav. For example,
                // "bell.oga" becomes "bell.wav".
                var outName = audio && ext != ".wav" ? Path.GetFileNameWithoutExtension(leaf) + ".wav" : leaf;
                // Duplicates are compared on the output name, so "bell.oga" and "bell.wav"
                // collide, and the one that sorted first wins.
                if (!names.Add(outName))
                {
                    if (!isTheme) problems.Add(e.Full + ": the same name twice");
                    continue;
                }
                var limit = audio ? MaxWave : MaxOther;
                // A missing Open marks a tar entry that ReadTar skipped as too large.
                if (e.Size > limit || e.Open == null) { problems.Add(leaf + ": too large"); continue; }
                // The count goes up only for audio that passed every check above. The 121st such
                // sound is reported and skipped.
                if (audio && ++waves > MaxWaves) { problems.Add(leaf + ": too many sounds"); continue; }
                total += e.Size;
                // Going past the total refuses the whole theme, not just the current file.
                if (total > MaxTotal) return "{\"ok\":false,\"error\":\"the sounds are larger than 80 MB in all\"}";
                items.Add(new Item { Out = outName, Leaf = leaf, E = e, Audio = audio, Convert = audio && ext != ".wav" });
                var lowerLeaf = leaf.ToLowerInvariant();
                // The first of these picture names becomes the cover. Its leaf is returned, not a
                // path.
                if (lowerLeaf == "cover.png" || lowerLeaf == "scheme.png" || lowerLeaf == "visuel.bmp") cover = cover ?? leaf;
                if (!audio && IsLicenceText(leaf)) licenceFile = licenceFile ?? outName;
            }
            if (waves == 0) return "{\"ok\":false,\"error\":\"there are no sounds in it (.wav, .ogg, .mp3 ...)\"}";

            // A licence is taken from the notes only when they all name the same one, and never
            // over one the pack itself declares.
            if (licences.Count == 1 && !meta.ContainsKey("licence"))
                foreach (var l in licences) meta["licence"] = l;
            if (authors.Count > 0 && !meta.ContainsKey("author"))
                meta["author"] = authors.Count <= 3 ? string.Join(", ", authors) : string.Join(", ", authors.GetRange(0, 3)) + " and others";
            if (authors.Count > 0 && !meta.ContainsKey("credits"))
                meta["credits"] = Clip("Sounds by " + string.Join(", ", authors) + " (from the theme's licence notes)", 600);
            if (!meta.ContainsKey("name") || meta["name"].Trim() == "")
                meta["name"] = Path.GetFileNameWithoutExtension(archive.TrimEnd('\\', '/')).Replace(".tar", "").Replace('-', ' ').Replace('_', ' ');

            var secs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var rms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var peak = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var stats = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            var inv = CultureInfo.InvariantCulture;
            if (dir != null)
            {
                Directory.CreateDirectory(dir);
                foreach (var it in items)
                {
                    var dest = Path.Combine(dir, it.Out);
                    var limit = it.Audio ? MaxWave : MaxOther;
                    // Decode reads from a path, so a sound being converted is copied first to a
                    // temporary file in the output folder, keeping its own extension.
                    var temp = Path.Combine(dir, "_conv_" + Guid.NewGuid().ToString("N").Substring(0, 8) + Path.GetExtension(it.Leaf));
                    try
                    {
                        if (it.Convert)
                        {
                            if (!CopyCapped(it.E, temp, limit)) { problems.Add(it.Leaf + ": larger than its directory says"); continue; }
                            int rate, ch; string err;
                            // Decoding up to 61 seconds lets a sound over 60 be caught by the
                            // check below instead of being cut silently.
                            var pcm = Decode(temp, 61, out rate, out ch, out err);
                            if (pcm == null) { problems.Add(it.Leaf + ": " + err); continue; }
                            // pcm holds interleaved samples, so its length divided by the channel
                            // count gives frames, and frames over rate give seconds.
                            if ((double)(pcm.Length / ch) / rate > MaxSeconds) { problems.Add(it.Leaf + ": longer than 60 seconds"); continue; }
                            // Shape with no trim, level 0 and no gain only fades the edges. A
                            // sound cut at the limit also gets the longer fade-out.
                            var wav = WavBytes(Shape(pcm, rate, ch, false, MaxSeconds, 0, double.NaN), rate, ch);
                            if (wav.Length > MaxWave) { problems.Add(it.Leaf + ": too large as a WAV"); continue; }
                            File.WriteAllBytes(dest, wav);
                        }
                        else if (!CopyCapped(it.E, dest, limit))
                        {
                            problems.Add(it.Leaf + ": larger than its directory says");
                            File.Delete(dest);
                            continue;
                        }
                        // Files that are not audio are copied as they are and get no measurement.
                        if (!it.Audio) continue;
                        var info = ReadWav(File.ReadAllBytes(dest));
                        // A WAV in a compressed format, or an MP3 with a .wav name, is decoded
                        // again through Media Foundation into plain PCM.
                        if (info.Error != null && (info.Error.StartsWith("compressed WAV") || info.Error.StartsWith("an MP3")))
                        {
                            // a WAV Windows may not play, or an MP3 under a WAV name: decoded again
                            var moved = dest + (info.Error.StartsWith("an MP3") ? ".mp3" : ".old.wav");
                            File.Move(dest, moved);
                            short[] pcm2; int rate2, ch2; string err2;
                            try { pcm2 = Decode(moved, 61, out rate2, out ch2, out err2); }
                            finally { File.Delete(moved); }
                            // The PCM replaces the file only when decoding gave sound of at most
                            // 60 seconds. Otherwise info keeps its error and the item is dropped
                            // below.
                            if (pcm2 != null && pcm2.Length > 0 && (double)(pcm2.Length / ch2) / rate2 <= MaxSeconds)
                            {
                                File.WriteAllBytes(dest, WavBytes(pcm2, rate2, ch2));
                                info = ReadWav(File.ReadAllBytes(dest));
                            }
                        }
                        if (info.Error != null)
                        {
                            problems.Add(it.Leaf + ": " + info.Error);
                            // The file may already be gone here, if decoding it again failed after
                            // it was renamed.
                            if (File.Exists(dest)) File.Delete(dest);
                            continue;
                        }
                        if (info.Seconds > MaxSeconds)
                        {
                            problems.Add(it.Leaf + ": longer than 60 seconds");
                            File.Delete(dest);
                            continue;
                        }
                        secs[it.Out] = info.Seconds.ToString("0.00", inv);
                        // ReadWav leaves -200 for levels it does not measure, which means anything
                        // other than 16-bit PCM, or pure silence. Those are left out of the JSON.
                        if (info.RmsDb > -199) rms[it.Out] = info.RmsDb.ToString("0.0", inv);
                        if (info.PeakDb > -199) peak[it.Out] = info.PeakDb.ToString("0.0", inv);
                        // { seconds, peak dB, RMS dB }: the layout that Audit expects.
                        stats[it.Out] = new[] { info.Seconds, info.PeakDb, info.RmsDb };
                    }
                    catch (Exception ex)
                    {
                        // A failure on one item becomes a problem and removes that item's partial
                        // output. The loop goes on with the next item.
                        problems.Add(it.Leaf + ": could not be read (" + ex.GetType().Name + ")");
                        try { if (File.Exists(dest)) File.Delete(dest); } catch { }
                    }
                    finally
                    {
                        // The temporary copy is removed on every path, including continue and
                        // exceptions.
                        try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                    }
                }
            }

            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"kind\":").Append(Q(kind));
            // Only the metadata keys that were found are written, always in this fixed order.
            foreach (var key in new[] { "name", "id", "version", "author", "licence", "about", "others", "credits", "url" })
                if (meta.ContainsKey(key)) sb.Append(",\"").Append(key).Append("\":").Append(Q(meta[key]));
            sb.Append(",\"cover\":").Append(Q(cover ?? ""));
            sb.Append(",\"licencefile\":").Append(Q(licenceFile ?? ""));
            sb.Append(",\"total\":").Append(total);
            sb.Append(",\"sounds\":[");
            var first = true;
            foreach (var it in items)
            {
                // Only audio is listed. When writing, only the sounds that were actually written
                // and measured are listed.
                if (!it.Audio || dir != null && !secs.ContainsKey(it.Out)) continue;
                sb.Append(first ? "" : ",").Append("{\"file\":").Append(Q(it.Out)).Append(",\"size\":").Append(it.E.Size);
                if (secs.ContainsKey(it.Out)) sb.Append(",\"secs\":").Append(secs[it.Out]);
                if (rms.ContainsKey(it.Out)) sb.Append(",\"rms\":").Append(rms[it.Out]);
                if (peak.ContainsKey(it.Out)) sb.Append(",\"peak\":").Append(peak[it.Out]);
                // "from" gives the original extension of a converted sound, for example "oga".
                if (it.Convert) sb.Append(",\"from\":").Append(Q(Path.GetExtension(it.Leaf).TrimStart('.')));
                sb.Append("}");
                first = false;
            }
            sb.Append("],\"map\":[");
            for (int i = 0; i < map.Count; i++)
                sb.Append(i > 0 ? "," : "").Append("[").Append(Q(map[i][0])).Append(",").Append(Q(map[i][1])).Append("]");
            sb.Append("],\"problems\":[");
            for (int i = 0; i < problems.Count; i++)
                sb.Append(i > 0 ? "," : "").Append(Q(problems[i]));
            sb.Append("]");
            if (dir != null)
            {
                sb.Append(",\"audit\":[");
                first = true;
                // The theme's own map is used when it has one. Otherwise NameMap guesses events
                // from the names of the written files.
                foreach (var row in Audit(map.Count > 0 ? map : NameMap(stats.Keys), stats))
                {
                    sb.Append(first ? "" : ",").Append("{\"event\":").Append(Q(row[0])).Append(",\"file\":").Append(Q(row[1])).Append(",\"kind\":").Append(Q(row[2])).Append(",\"value\":").Append(row[3]).Append(",\"median\":").Append(row[4]).Append("}");
                    first = false;
                }
                sb.Append("]");
            }
            sb.Append("}");
            return sb.ToString();
        }
    }

    // False when the entry gives more bytes than the limit or its own size says.
    static bool CopyCapped(Entry e, string dest, long limit)
    {
        long got = 0;
        var buf = new byte[65536];
        // Either a stream from the archive or the file itself. The caller deletes a partly written
        // destination when this returns false.
        using (var input = e.Open())
        using (var output = new FileStream(dest, FileMode.Create, FileAccess.Write))
        {
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                got += n;
                // Stops as soon as the bytes pass the limit or the entry's declared size, so a
                // wrong size header cannot make the copy grow past it.
                if (got > limit || got > e.Size) return false;
                output.Write(buf, 0, n);
            }
        }
        return true;
    }

    static string ReadText(Entry e)
    {
        // An entry that is missing, unreadable or over 2 MiB reads as "", which every parser
        // treats as an empty file.
        if (e == null || e.Open == null || e.Size > MaxOther) return "";
        using (var input = e.Open())
        using (var ms = new MemoryStream())
        {
            var buf = new byte[16384];
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                // The same double cap as CopyCapped, checked before each chunk is kept.
                if (ms.Length + n > MaxOther || ms.Length + n > e.Size) return "";
                ms.Write(buf, 0, n);
            }
            return Decode(ms.ToArray());
        }
    }

    // Text by its byte order mark, else UTF-8, else the ANSI code page.
    public static string Decode(byte[] b)
    {
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        // Strict UTF-8 throws on an invalid sequence, which sends the text to the fallback code
        // page instead of filling it with replacement characters.
        try { return new UTF8Encoding(false, true).GetString(b); }
        catch (DecoderFallbackException) { return Encoding.Default.GetString(b); }
    }

    public static void ParsePackIni(string text, Dictionary<string, string> meta, List<string[]> map)
    {
        var section = "";
        foreach (var l in text.Replace("\r", "").Split('\n'))
        {
            var line = l.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
            // Section names are lowercased, so [Pack] and [pack] are the same section.
            if (line[0] == '[' && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant(); continue; }
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line.Substring(0, eq).Trim();
            var value = line.Substring(eq + 1).Trim();
            // Keys under [Pack] are lowercased into meta and values are clipped to 400 characters.
            // Check later reads keys such as "name", "licence" and "author".
            if (section == "pack") meta[key.ToLowerInvariant()] = Clip(value, 400);
            else if (section == "sounds" && map.Count < 400) map.Add(new[] { Clip(key, 80), Clip(value, 120) });
        }
    }

    // Scheme.ini, or an old infos.ini on one line with French keys.
    public static void ParseSchemeIni(string text, Dictionary<string, string> meta)
    {
        var lines = text.Replace("\r", "").Split('\n');
        // A one-line file with semicolons is split into its key=value pairs. For example,
        // nom="Vieux";auteur="Moi" gives two pairs.
        if (lines.Length == 1 && lines[0].Contains(";")) lines = lines[0].Split(';');
        foreach (var l in lines)
        {
            var line = l.Trim();
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            // Quotes and spaces are trimmed from both key and value, and the key is lowercased.
            var key = line.Substring(0, eq).Trim(' ', '"').ToLowerInvariant();
            var value = line.Substring(eq + 1).Trim(' ', '"');
            if (key == "name" || key == "nom") meta["name"] = Clip(value, 200);
            else if (key == "author" || key == "auteur") meta["author"] = Clip(value, 200);
            else if (key == "about" || key == "commentaire") meta["about"] = Clip(value, 400);
        }
    }

    static string Clip(string s, int n)
    {
        // Cuts at n UTF-16 code units. Shorter text is returned as it is.
        return s.Length <= n ? s : s.Substring(0, n);
    }

    #endregion

    #region Audit

    // stats: file -> { seconds, peak dB, RMS dB }. Rows of { event, file, kind, value, median RMS }.
    public static List<string[]> Audit(List<string[]> map, Dictionary<string, double[]> stats)
    {
        var inv = CultureInfo.InvariantCulture;
        var result = new List<string[]>();
        var levels = new List<double>();
        // Only sounds whose RMS was measured take part in the median.
        foreach (var st in stats.Values) if (st[2] > -199) levels.Add(st[2]);
        if (levels.Count == 0) return result;
        levels.Sort();
        // For an even count this is the upper of the two middle values. For example, -45, -38,
        // -36, -25, -24, -24 gives index 3, which is -25.
        var median = levels[levels.Count / 2];
        var med = median.ToString("0.0", inv);
        foreach (var row in map)
            foreach (var part in row[1].Split('|'))
            {
                var file = part.Trim();
                double[] st;
                // Files that are in the map but were not written or measured are skipped.
                if (file == "" || !stats.TryGetValue(file, out st)) continue;
                var must = MustHear.Contains(row[0]);
                // A must-hear event is flagged when its peak is under -18 dBFS, or when its RMS is
                // more than 15 dB under the median. Any other event is flagged only when its peak
                // is under -24 dBFS.
                if (must && st[1] < -18) result.Add(new[] { row[0], file, "quiet", st[1].ToString("0.0", inv), med });
                else if (must && st[2] > -199 && st[2] < median - 15) result.Add(new[] { row[0], file, "quiet", st[2].ToString("0.0", inv), med });
                else if (!must && st[1] < -24) result.Add(new[] { row[0], file, "quiet", st[1].ToString("0.0", inv), med });
                // The length test is separate from the level test, so one file can give both a
                // "quiet" row and a "long" row.
                if (Frequent.Contains(row[0]) && st[0] > 1.5) result.Add(new[] { row[0], file, "long", st[0].ToString("0.00", inv), med });
            }
        return result;
    }

    // Events from file names, for a theme without a map.
    public static List<string[]> NameMap(IEnumerable<string> files)
    {
        var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Default", ".Default" }, { "Information", "SystemAsterisk" }, { "Warning", "SystemExclamation" }, { "Error", "SystemHand" },
            { "Question", "SystemQuestion" }, { "UAC", "WindowsUAC" }, { "Balloon", "Notification.Default" }, { "Email", "Notification.Mail" },
            { "Reminder", "Notification.Reminder" }, { "Navigate", "Explorer/Navigating" }, { "Menu", "MenuPopup" }, { "BatteryLow", "LowBatteryAlarm" },
            { "BatteryCritical", "CriticalBatteryAlarm" }, { "DeviceFail", "DeviceFail" }
        };
        var result = new List<string[]>();
        foreach (var file in files)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            var tilde = name.LastIndexOf('~');
            // A variant suffix after the last "~" is dropped, unless "~" is the first character.
            // For example, "SlyPilot_SlyTap~2" becomes "SlyPilot_SlyTap".
            if (tilde > 0) name = name.Substring(0, tilde);
            string ev;
            if (!known.TryGetValue(name, out ev))
            {
                // Names of these forms are already event names and are used as they stand.
                if (name.StartsWith(".") || name.StartsWith("System") || name.StartsWith("Notification.") || name.StartsWith("Windows")) ev = name;
                else
                {
                    var us = name.IndexOf('_');
                    // The first underscore becomes the app/event slash. For example,
                    // "Explorer_Navigating" becomes "Explorer/Navigating", and "DeviceConnect"
                    // stays as it is.
                    ev = us > 0 ? name.Substring(0, us) + "/" + name.Substring(us + 1) : name;
                }
            }
            result.Add(new[] { ev, file });
        }
        return result;
    }

    #endregion

    #region WAV

    public static WavInfo ReadWav(byte[] b)
    {
        var info = new WavInfo();
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
        {
            // An ID3 tag or an MPEG frame sync at the start gives the specific MP3 message, which
            // Check uses to decode the file again.
            info.Error = b.Length >= 3 && Encoding.ASCII.GetString(b, 0, 3) == "ID3" || b.Length >= 2 && b[0] == 0xFF && (b[1] & 0xE0) == 0xE0 ? "an MP3 file with a .wav name" : "not a WAV file";
            return info;
        }
        int pos = 12, dataAt = -1, dataLen = 0;
        var hasFormat = false;
        while (pos + 8 <= b.Length)
        {
            var id = Encoding.ASCII.GetString(b, pos, 4);
            // A chunk size of 2^31 or more reads as negative and ends the walk, which keeps the
            // offsets from going wrong.
            int size = BitConverter.ToInt32(b, pos + 4);
            if (size < 0) break;
            int body = pos + 8;
            // The fmt chunk needs 16 bytes that lie inside the array. A shorter chunk is skipped
            // as if it were unknown.
            if (id == "fmt " && size >= 16 && body + 16 <= b.Length)
            {
                info.Format = BitConverter.ToUInt16(b, body);
                info.Channels = BitConverter.ToUInt16(b, body + 2);
                info.Rate = BitConverter.ToInt32(b, body + 4);
                info.Bits = BitConverter.ToUInt16(b, body + 14);
                // WAVE_FORMAT_EXTENSIBLE: the real format is in the sub-format
                if (info.Format == 0xFFFE && size >= 26 && body + 26 <= b.Length) info.Format = BitConverter.ToUInt16(b, body + 24);
                hasFormat = true;
            }
            else if (id == "data")
            {
                dataAt = body;
                // A data chunk that claims more than the file holds is measured only over the
                // bytes that are there.
                dataLen = (int)Math.Min(size, (long)b.Length - body);
                break;
            }
            // Chunk bodies are padded to an even length. For example, a 5-byte chunk is followed
            // by the next one 6 bytes later.
            pos = body + size + (size & 1);
        }
        if (!hasFormat) { info.Error = "no format chunk"; return info; }
        // Format 1 is integer PCM and format 3 is float. Any other format is refused.
        if (info.Format != 1 && info.Format != 3) { info.Error = "compressed WAV (format " + info.Format + "): Windows may not play it"; return info; }
        if (info.Channels < 1 || info.Channels > 2) { info.Error = info.Channels + " channels (1 or 2 work)"; return info; }
        if (info.Rate < 8000 || info.Rate > 192000) { info.Error = "sample rate " + info.Rate; return info; }
        if (info.Bits != 8 && info.Bits != 16 && info.Bits != 24 && info.Bits != 32) { info.Error = info.Bits + " bits"; return info; }
        if (dataAt < 0) { info.Error = "no sound data"; return info; }
        int frame = info.Channels * info.Bits / 8;
        // For example, a 250 ms mono 16-bit tone at 48 kHz has 24000 bytes, and 24000 / 2 / 48000
        // gives 0.25 s.
        info.Seconds = (double)dataLen / frame / info.Rate;
        // Levels are measured only for 16-bit integer PCM. Other formats keep the -200 that means
        // "not measured".
        if (info.Format == 1 && info.Bits == 16)
        {
            int peak = 0;
            double sum = 0;
            // Reads every little-endian 16-bit sample of every channel.
            for (int p = dataAt; p + 1 < dataAt + dataLen; p += 2)
            {
                int v = BitConverter.ToInt16(b, p);
                sum += (double)v * v;
                v = Math.Abs(v);
                if (v > peak) peak = v;
            }
            // Relative to 32768. For example, a peak of 16384 gives about -6.0 dBFS. Silence gives
            // -200.
            info.PeakDb = peak > 0 ? 20 * Math.Log10(peak / 32768.0) : -200;
            // The mean is over all samples, dataLen / 2, so the channels share one RMS.
            double rms = dataLen >= 2 ? Math.Sqrt(sum / (dataLen / 2)) : 0;
            info.RmsDb = rms > 0 ? 20 * Math.Log10(rms / 32768.0) : -200;
        }
        return info;
    }

    static string WavJson(string file)
    {
        if (!File.Exists(file)) return "{\"ok\":false,\"error\":\"no such file\"}";
        // Files over 64 MiB are refused before the whole file is read into memory.
        if (new FileInfo(file).Length > 64L << 20) return "{\"ok\":false,\"error\":\"larger than 64 MB\"}";
        var info = ReadWav(File.ReadAllBytes(file));
        if (info.Error != null) return "{\"ok\":false,\"error\":" + Q(info.Error) + "}";
        var inv = CultureInfo.InvariantCulture;
        return "{\"ok\":true,\"format\":" + info.Format + ",\"channels\":" + info.Channels + ",\"rate\":" + info.Rate + ",\"bits\":" + info.Bits
            + ",\"secs\":" + info.Seconds.ToString("0.000", inv) + ",\"peak\":" + info.PeakDb.ToString("0.0", inv) + ",\"rms\":" + info.RmsDb.ToString("0.0", inv) + "}";
    }

    // A .slysound: the folder's files that pass SafeName(), zipped.
    static string Build(string dir, string dest)
    {
        if (!Directory.Exists(dir)) return "{\"ok\":false,\"error\":\"no such folder\"}";
        if (string.IsNullOrEmpty(dest)) return "{\"ok\":false,\"error\":\"--dest is missing\"}";
        // The zip is built as a .part file and only moved over dest at the end, so dest is
        // replaced only by a finished archive.
        var part = dest + ".part";
        if (File.Exists(part)) File.Delete(part);
        int files = 0;
        long total = 0;
        using (var zip = ZipFile.Open(part, ZipArchiveMode.Create))
        {
            // Only files at the top of the folder are taken, and each must pass SafeName by its
            // own name.
            foreach (var file in Directory.GetFiles(dir))
            {
                string why;
                var name = SafeName(Path.GetFileName(file), out why);
                if (string.IsNullOrEmpty(name)) continue;
                total += new FileInfo(file).Length;
                if (total > MaxTotal)
                {
                    // Disposing releases the .part file before it is deleted.
                    zip.Dispose();
                    File.Delete(part);
                    return "{\"ok\":false,\"error\":\"the sounds are larger than 80 MB in all\"}";
                }
                // WAV entries use the stronger compression level, and everything else the faster
                // one.
                zip.CreateEntryFromFile(file, name, name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? CompressionLevel.Optimal : CompressionLevel.Fastest);
                files++;
            }
        }
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(part, dest);
        return "{\"ok\":true,\"files\":" + files + ",\"size\":" + new FileInfo(dest).Length + "}";
    }

    #endregion

    #region Tones

    public static byte[] ToneBytes(double hz, int ms, string kind, double gainDb)
    {
        var v = ToneSamples(hz, ms, kind);
        // Converts dB to an amplitude factor. For example, -6 dB gives about 0.501, so a sine with
        // peak 1 ends near -6 dBFS.
        var gain = Math.Pow(10, gainDb / 20);
        for (int i = 0; i < v.Length; i++) v[i] *= gain;
        return Pcm16Wav(v);
    }

    // One note at 48 kHz in a voice; anything else is a plain sine.
    static double[] ToneSamples(double hz, int ms, string kind)
    {
        // 48 samples per millisecond. For example, 250 ms gives 12000 samples. A length of 0 ms
        // still gives 1 sample.
        int n = Math.Max(1, 48000 * ms / 1000);
        var v = new double[n];
        // A fixed seed makes the noisy voices, "wood" and "click", come out the same on every run.
        var rnd = new Random(7);
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            // t is the time in seconds and x is the position in the note from 0 to 1. The decay
            // envelopes use x, so they stretch with the note's length.
            double t = i / 48000.0, x = (double)i / n, s;
            switch (kind)
            {
                // The fundamental, plus partials at 4× and 10× that fade faster. The Math.Min term
                // ramps the start up over 48 samples, or 1 ms.
                case "marimba":
                    s = (Math.Sin(Tau * hz * t) + 0.45 * Math.Sin(Tau * hz * 4 * t) * Math.Exp(-6 * x) + 0.15 * Math.Sin(Tau * hz * 10 * t) * Math.Exp(-16 * x)) / 1.6 * Math.Exp(-4.2 * x) * Math.Min(1, i / 48.0);
                    break;
                // Up to 10 harmonics, stopping below 18 kHz. Each is weaker and decays faster than
                // the one before.
                case "pluck":
                    s = 0;
                    for (int m = 1; m <= 10 && hz * m < 18000; m++)
                        s += Math.Sin(Tau * hz * m * t) / Math.Pow(m, 1.15) * Math.Exp(-(2.2 + 2.4 * m) * x);
                    s = s / 1.9 * Math.Min(1, i / 24.0);
                    break;
                // A pulse wave high for a quarter of each period. 0.25 × 1.5 + 0.75 × -0.5 = 0, so
                // it carries no DC offset. The pitch starts 1.5% high and settles.
                case "chip":
                    s = (hz * (1 + 0.015 * Math.Exp(-x * 40)) * t % 1 < 0.25 ? 1.5 : -0.5) * 0.45 * Math.Min(1, i / 96.0) * Math.Exp(-2.6 * x);
                    break;
                // Frequency modulation whose index falls from 2.12 to 0.12, plus a brief high
                // partial at 14×.
                case "epiano":
                    {
                        double index = 2 * Math.Exp(-5 * x) + 0.12;
                        double mod = Math.Sin(Tau * hz * t);
                        s = (Math.Sin(Tau * hz * t + index * mod) + 0.12 * Math.Sin(Tau * hz * 14 * t) * Math.Exp(-14 * x)) / 1.1 * Math.Exp(-3.4 * x) * Math.Min(1, i / 72.0);
                    }
                    break;
                // A modulator at 3.5× the note, with an index that falls from 3.6.
                case "fmbell":
                    s = Math.Sin(Tau * hz * t + 3.6 * Math.Exp(-3 * x) * Math.Sin(Tau * hz * 3.5 * t)) * Math.Exp(-4.6 * x) * Math.Min(1, i / 48.0);
                    break;
                case "musicbox":
                    s = (Math.Sin(Tau * hz * t) * Math.Exp(-2.4 * x) + 0.38 * Math.Sin(Tau * hz * 2.76 * t) * Math.Exp(-7 * x) + 0.12 * Math.Sin(Tau * hz * 5.4 * t) * Math.Exp(-14 * x)) / 1.5 * Math.Min(1, i / 24.0);
                    break;
                // The frequency changes over time, so the phase is summed step by step. It starts
                // at 0.8× the note and rises to 1.3× within a few tens of milliseconds.
                case "drop":
                    phase += Tau * hz * (1.3 - 0.5 * Math.Exp(-60 * t)) / 48000;
                    s = (Math.Sin(phase) + 0.2 * Math.Sin(2 * phase)) / 1.2 * Math.Exp(-5.5 * x) * Math.Min(1, i / 36.0);
                    break;
                // Five harmonics and no decay: a 30 ms attack, then a linear release over the last
                // quarter of the note.
                case "organ":
                    s = (Math.Sin(Tau * hz * t) + 0.55 * Math.Sin(Tau * hz * 2 * t) + 0.32 * Math.Sin(Tau * hz * 3 * t) + 0.22 * Math.Sin(Tau * hz * 4 * t) + 0.12 * Math.Sin(Tau * hz * 6 * t)) / 2.2 * Math.Min(1, t / 0.03) * Math.Min(1, (1 - x) / 0.25);
                    break;
                // A 4% glide up at the start and a 5.6 Hz vibrato that grows over the first 0.25
                // s. The release is squared over the last 30% of the note.
                case "theremin":
                    phase += Tau * hz * (1 - 0.04 * Math.Exp(-t * 14)) * (1 + 0.012 * Math.Sin(Tau * 5.6 * t) * Math.Min(1, t / 0.25)) / 48000;
                    s = (Math.Sin(phase) + 0.1 * Math.Sin(2 * phase)) / 1.1 * Math.Min(1, t / 0.09) * Math.Pow(Math.Min(1, (1 - x) / 0.3), 2);
                    break;
                // A tone that decays fast, plus a burst of noise that is over in about the first
                // percent of the note.
                case "wood":
                    s = ((Math.Sin(Tau * hz * t) + 0.5 * Math.Sin(Tau * hz * 3.1 * t) * Math.Exp(-12 * x)) * Math.Exp(-22 * x) + (rnd.NextDouble() * 2 - 1) * 0.25 * Math.Exp(-300 * x)) / 1.4 * Math.Min(1, i / 16.0);
                    break;
                case "bell":
                    s = (Math.Sin(Tau * hz * t) + 0.45 * Math.Sin(Tau * hz * 2.76 * t) + 0.2 * Math.Sin(Tau * hz * 5.4 * t)) / 1.65 * Math.Exp(-5 * x) * Math.Min(1, i / 96.0);
                    break;
                case "soft":
                    s = (Math.Sin(Tau * hz * t) + 0.25 * Math.Sin(Tau * hz * 2 * t) + 0.08 * Math.Sin(Tau * hz * 3 * t)) / 1.33 * Math.Exp(-4 * x) * Math.Min(1, i / 240.0);
                    break;
                case "click":
                    s = (Math.Sin(Tau * hz * t) * 0.7 + (rnd.NextDouble() * 2 - 1) * 0.3) * Math.Exp(-40 * x);
                    break;
                case "chirp":
                    s = Math.Sin(Tau * hz * t * (1 + x * 0.5)) * Math.Sin(Math.PI * x);
                    break;
                // Any other kind, "sine" included, is a plain sine with 5 ms (240-sample) ramps at
                // both ends.
                default:
                    s = Math.Sin(Tau * hz * t) * Math.Min(1, Math.Min(i, n - 1 - i) / 240.0);
                    break;
            }
            v[i] = s;
        }
        return v;
    }

    // Mono, 48 kHz, 16-bit.
    static byte[] Pcm16Wav(double[] v)
    {
        int n = v.Length;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after its own field: 36 header bytes plus 2 bytes a
        // sample.
        w.Write(36 + n * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(48000);
        // Byte rate = 48000 samples × 2 bytes. Block align is 2 bytes for one 16-bit channel.
        w.Write(96000);
        w.Write((short)2);
        w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(n * 2);
        // Full scale is 32767 and is clamped on both sides, so -32768 is never written.
        foreach (var s in v) w.Write((short)Math.Max(-32767, Math.Min(32767, s * 32767)));
        w.Flush();
        return ms.ToArray();
    }

    // The notes mixed, peaks at -9 dBFS, a 10 ms fade at the end.
    public static double[] StarterMix(double[][] notes, string kind = "soft")
    {
        int totalMs = 0;
        // The mix lasts until the latest note ends. For example, notes { 0, 420 } and { 90, 520 }
        // give 610 ms.
        foreach (var note in notes) totalMs = Math.Max(totalMs, (int)note[1] + (int)note[2]);
        var mix = new double[48 * totalMs];
        foreach (var note in notes)
        {
            var tone = ToneSamples(note[0], (int)note[2], kind);
            // Notes that overlap are added together, and the normalizing gain below brings the sum
            // back down.
            for (int at = 48 * (int)note[1], i = 0; i < tone.Length && at + i < mix.Length; i++) mix[at + i] += tone[i];
        }
        double peak = 0;
        foreach (var s in mix) peak = Math.Max(peak, Math.Abs(s));
        // 10^-0.45 is -9 dB as an amplitude (20 × -0.45), applied relative to the loudest point of
        // the mix.
        double gain = peak > 0 ? Math.Pow(10, -0.45) / peak : 1;
        int fade = Math.Min(mix.Length, 480);
        // The fade covers the last 480 samples (10 ms), and the very last sample becomes 0.
        for (int i = 0; i < mix.Length; i++) mix[i] *= gain * Math.Min(1, (double)(mix.Length - 1 - i) / fade);
        return mix;
    }

    static string Starter(string dir, string style = "soft")
    {
        if (string.IsNullOrEmpty(dir)) return "{\"ok\":false,\"error\":\"no folder\"}";
        if (style != "soft" && style != "bell") return "{\"ok\":false,\"error\":\"style is soft or bell\"}";
        Directory.CreateDirectory(dir);
        foreach (var kv in StarterSounds)
            File.WriteAllBytes(Path.Combine(dir, kv.Key + ".wav"), Pcm16Wav(StarterMix(kv.Value, style)));
        File.WriteAllText(Path.Combine(dir, "pack.ini"), "[Pack]\r\nFormat=1\r\nName=Soft Tones\r\nId=soft-tones\r\nVersion=1\r\nAuthor=SlyPilot\r\nLicence=CC0-1.0 (free to use and share)\r\nAbout=Short, soft mallet notes: rising when something arrives or starts, falling when it goes or stops, low when something is wrong. Made by SlyPilot.\r\nOthers=default\r\n", new UTF8Encoding(false));
        return "{\"ok\":true,\"sounds\":" + StarterSounds.Count + ",\"dir\":" + Q(dir) + "}";
    }

    // The semitones of a mood above its key; null (arcade) keeps every semitone.
    public static int[] MoodScale(string mood)
    {
        switch (mood)
        {
            case "dreamy": return new[] { 0, 2, 4, 6, 8, 10 };
            case "moody": return new[] { 0, 3, 5, 7, 10 };
            case "spooky": return new[] { 0, 1, 3, 6, 7, 10 };
            case "magic": return new[] { 0, 2, 4, 6, 7, 9, 11 };
            case "arcade": return null;
            // "bright" and any other name get the five notes 0, 2, 4, 7, 9.
            default: return new[] { 0, 2, 4, 7, 9 };
        }
    }

    // A frequency moved to the nearest note of the mood, then to the key (keys above 6 are
    // taken below) and octave.
    public static double BendHz(double hz, string mood, int key, int octave)
    {
        // Semitones from middle C (261.6256 Hz). For example, 659.3 Hz gives 12 × log2(2.52),
        // which rounds to 16.
        int semi = (int)Math.Round(12 * Math.Log(hz / 261.6256, 2));
        var scale = MoodScale(mood);
        if (scale != null)
        {
            // pc is the pitch class 0..11, correct for negative semis too. Each scale note is also
            // tried an octave up, so a pitch near the top can snap to the next root.
            int pc = (semi % 12 + 12) % 12, best = 0, dist = 99;
            foreach (var s in scale)
                foreach (var c in new[] { s, s + 12 })
                {
                    var d = Math.Abs(c - pc);
                    // Only a strictly smaller distance wins, so a tie keeps the lower note. For
                    // example, in moody, E (pc 4) is 1 from both 3 and 5 and goes to 3, which is E
                    // flat.
                    if (d < dist) { dist = d; best = c; }
                }
            // Keeps the octave and swaps the pitch class for the chosen one, which may be 12,
            // meaning the root one octave up.
            semi = semi - pc + best;
        }
        // Keys 7 to 11 move down rather than up. For example, C5 in key 7 moves 5 semitones down
        // to G4, at 392 Hz.
        int shift = key > 6 ? key - 12 : key;
        return 261.6256 * Math.Pow(2, (semi + shift) / 12.0 + octave);
    }

    static bool InMood(int semi, string mood)
    {
        var scale = MoodScale(mood);
        if (scale == null) return true;
        return Array.IndexOf(scale, (semi % 12 + 12) % 12) >= 0;
    }

    // The notes in a mood, key, tempo and octave, keeping the rise and fall of every sound.
    public static double[][] StyleNotes(double[][] notes, string mood, int key, double tempo, int octave)
    {
        var result = new double[notes.Length][];
        var semis = new int[notes.Length];
        for (int i = 0; i < notes.Length; i++)
        {
            // Each note is fitted to the mood without key or octave, and the key and octave are
            // added at the end.
            double bent = BendHz(notes[i][0], mood, 0, 0);
            int semi = (int)Math.Round(12 * Math.Log(bent / 261.6256, 2));
            if (i > 0)
            {
                // The direction of the original step from the previous note, in rounded semitones:
                // 1 up, -1 down, 0 the same.
                int dir = Math.Sign(Math.Round(12 * Math.Log(notes[i][0] / notes[i - 1][0], 2)));
                if (notes[i][1] == notes[i - 1][1])
                {
                    // two notes at once stay apart
                    if (dir != 0 && semi == semis[i - 1]) semi++;
                }
                else if (dir != 0 && Math.Sign(semi - semis[i - 1]) != dir)
                {
                    semi = semis[i - 1];
                    for (int step = 0; step < 14; step++)
                    {
                        semi += dir;
                        if (InMood(semi, mood)) break;
                    }
                }
            }
            semis[i] = semi;
            int shift = key > 6 ? key - 12 : key;
            // Start and length are multiplied by tempo, so a tempo below 1 plays faster. No note
            // lasts less than 60 ms.
            result[i] = new[] { 261.6256 * Math.Pow(2, (semi + shift) / 12.0 + octave), Math.Round(notes[i][1] * tempo), Math.Max(60, Math.Round(notes[i][2] * tempo)) };
        }
        return result;
    }

    // The notes mixed in a voice, at most -6 dBFS peak and -21 dBFS RMS over the sound.
    public static double[] StyleMix(double[][] notes, string voice)
    {
        int totalMs = 0;
        foreach (var note in notes) totalMs = Math.Max(totalMs, (int)note[1] + (int)note[2]);
        var mix = new double[48 * totalMs];
        foreach (var note in notes)
        {
            var tone = ToneSamples(note[0], (int)note[2], voice);
            for (int at = 48 * (int)note[1], i = 0; i < tone.Length && at + i < mix.Length; i++) mix[at + i] += tone[i];
        }
        double peak = 0, energy = 0;
        foreach (var s in mix) peak = Math.Max(peak, Math.Abs(s));
        int end = mix.Length - 1;
        while (end > 0 && Math.Abs(mix[end]) < peak * 0.02) end--;
        for (int i = 0; i <= end; i++) energy += mix[i] * mix[i];
        double rms = Math.Sqrt(energy / Math.Max(1, end + 1));
        // The smaller of two gains: one sets the peak to -6 dBFS (10^-0.3), the other sets the RMS
        // to -21 dBFS (10^-1.05).
        double gain = peak > 0 && rms > 0 ? Math.Min(Math.Pow(10, -0.3) / peak, Math.Pow(10, -1.05) / rms) : 1;
        int fade = Math.Min(mix.Length, 480);
        for (int i = 0; i < mix.Length; i++) mix[i] *= gain * Math.Min(1, (double)(mix.Length - 1 - i) / fade);
        return mix;
    }

    static string StylePack(string dir, string voice, string mood, int key, double tempo, int octave, string name, string id, string about)
    {
        if (string.IsNullOrEmpty(dir)) return "{\"ok\":false,\"error\":\"no folder\"}";
        voice = (voice ?? "").ToLowerInvariant();
        mood = (mood ?? "").ToLowerInvariant();
        if (Array.IndexOf(Voices, voice) < 0) return "{\"ok\":false,\"error\":\"voice is one of " + string.Join(", ", Voices) + "\"}";
        if (Array.IndexOf(Moods, mood) < 0) return "{\"ok\":false,\"error\":\"mood is one of " + string.Join(", ", Moods) + "\"}";
        // Brings any integer key into 0..11. For example, -1 becomes 11.
        key = (key % 12 + 12) % 12;
        tempo = Math.Max(0.5, Math.Min(2, tempo));
        octave = Math.Max(-2, Math.Min(2, octave));
        // For example, voice "bell", mood "moody" and key 3 give "Bell moody in E flat".
        if (string.IsNullOrWhiteSpace(name)) name = char.ToUpperInvariant(voice[0]) + voice.Substring(1) + " " + mood + " in " + KeyNames[key];
        // Line breaks are removed, so name and about each stay on one line of pack.ini.
        name = name.Replace("\r", " ").Replace("\n", " ").Trim();
        if (name.Length > 60) name = name.Substring(0, 60);
        // An id that is not a lowercase slug of 1 to 40 characters is replaced by one made from
        // the name.
        if (string.IsNullOrWhiteSpace(id) || !Regex.IsMatch(id, "^[a-z0-9][a-z0-9-]{0,39}$")) id = Slug(name);
        if (string.IsNullOrWhiteSpace(about))
            about = "Made by SlyPilot on this PC: " + voice + " notes on a " + mood + " scale in " + KeyNames[key] + (tempo < 0.95 ? ", a little faster" : tempo > 1.05 ? ", a little slower" : "") + ". Rising when something arrives or starts, falling when it goes or stops, low when something is wrong.";
        about = about.Replace("\r", " ").Replace("\n", " ").Trim();
        Directory.CreateDirectory(dir);
        foreach (var kv in StarterSounds)
            File.WriteAllBytes(Path.Combine(dir, kv.Key + ".wav"), Pcm16Wav(StyleMix(StyleNotes(kv.Value, mood, key, tempo, octave), voice)));
        File.WriteAllText(Path.Combine(dir, "pack.ini"), "[Pack]\r\nFormat=1\r\nName=" + name + "\r\nId=" + id + "\r\nVersion=1\r\nAuthor=SlyPilot\r\nLicence=CC0-1.0 (free to use and share)\r\nAbout=" + about + "\r\nOthers=fill\r\n", new UTF8Encoding(false));
        return "{\"ok\":true,\"sounds\":" + StarterSounds.Count + ",\"name\":" + Q(name) + ",\"id\":" + Q(id) + ",\"dir\":" + Q(dir) + "}";
    }

    static string Slug(string s)
    {
        // Every run of characters other than a–z and 0–9 becomes one dash. For example, "Bell
        // moody in E flat" gives "bell-moody-in-e-flat".
        var slug = Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (slug.Length == 0) return "pack";
        // A slug cut at 40 characters has its dashes trimmed again, since the cut may end on one.
        return slug.Length <= 40 ? slug : slug.Substring(0, 40).Trim('-');
    }

    static string Tone(string file, double hz, int ms, string kind, double gain)
    {
        if (string.IsNullOrEmpty(file)) return "{\"ok\":false,\"error\":\"no file\"}";
        // The length is clamped to 10 ms .. 10 s before synthesis.
        ms = Math.Max(10, Math.Min(10000, ms));
        File.WriteAllBytes(file, ToneBytes(hz, ms, kind, gain));
        return "{\"ok\":true,\"file\":" + Q(file) + ",\"ms\":" + ms + "}";
    }

    #endregion

    #region Decoding

    // A COM method by its slot in the object's vtable.
    static T Vt<T>(IntPtr obj, int slot) where T : class
    {
        // The first pointer of a COM object leads to its vtable. The method is the pointer found
        // at slot × pointer size.
        var vtable = Marshal.ReadIntPtr(obj);
        return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(vtable, slot * IntPtr.Size), typeof(T)) as T;
    }

    static void Rel(IntPtr p)
    {
        // Slot 2 of every COM interface is Release. Zero pointers are ignored, so the finally
        // block in Decode may release objects that were never created.
        if (p != IntPtr.Zero) Vt<VtRelease>(p, 2)(p);
    }

    // 16-bit PCM of any sound Windows reads (Media Foundation), or of a Vorbis OGG.
    static short[] Decode(string file, double maxSecs, out int rate, out int ch, out string error)
    {
        rate = 0; ch = 0; error = null;
        // Files that start with the Ogg signature go to DecodeOgg instead of Media Foundation.
        if (Starts(Head(file, 4), 0x4F, 0x67, 0x67, 0x53)) return DecodeOgg(file, maxSecs, out rate, out ch, out error);
        if (MFStartup(0x20070, 1) < 0)
        {
            error = "Media Foundation is not available (a Windows N edition needs the Media Feature Pack)";
            return null;
        }
        IntPtr reader = IntPtr.Zero, type = IntPtr.Zero, current = IntPtr.Zero;
        try
        {
            // A negative HRESULT means failure, and the reader is created from the file's full
            // path.
            if (MFCreateSourceReaderFromURL(Path.GetFullPath(file), IntPtr.Zero, out reader) < 0)
            {
                error = "Windows cannot read this file (use a WAV, MP3, M4A, WMA, FLAC or OGG)";
                return null;
            }
            Vt<VtSetSel>(reader, 4)(reader, -2, false);// all streams off
            Vt<VtSetSel>(reader, 4)(reader, -3, true);// the first audio stream on
            // The requested output: audio as integer PCM at 16 bits. Channels and rate are left to
            // the reader.
            MFCreateMediaType(out type);
            var major = MT_MAJOR; var audio = AUDIO; var sub = MT_SUB; var pcmType = PCM; var bits = BITS;
            Vt<VtSetGuid>(type, 24)(type, ref major, ref audio);
            Vt<VtSetGuid>(type, 24)(type, ref sub, ref pcmType);
            Vt<VtSetU32>(type, 21)(type, ref bits, 16);
            // Setting this type makes the reader decode the stream to PCM. A failure means the
            // file holds no audio that Windows can decode.
            if (Vt<VtSetType>(reader, 7)(reader, -3, IntPtr.Zero, type) < 0)
            {
                error = "there is no sound in it that Windows can decode";
                return null;
            }
            // The type the reader actually uses is read back, because only the bit depth was asked
            // for.
            Vt<VtGetType>(reader, 6)(reader, -3, out current);
            var chKey = CH; var rateKey = RATE; var bitsKey = BITS;
            Vt<VtGetU32>(current, 7)(current, ref chKey, out ch);
            Vt<VtGetU32>(current, 7)(current, ref rateKey, out rate);
            int gotBits;
            Vt<VtGetU32>(current, 7)(current, ref bitsKey, out gotBits);
            // Only 16-bit audio with 1 or 2 channels and at least 8 kHz is accepted.
            if (gotBits != 16 || ch < 1 || ch > 2 || rate < 8000)
            {
                error = "an audio format SlyPilot cannot use (" + ch + " channels, " + gotBits + " bits)";
                return null;
            }
            // The most bytes kept. For example, 61 s at 44100 Hz in stereo gives 61 × 44100 × 2 ×
            // 2 = 10,760,400 bytes.
            long maxBytes = (long)(maxSecs * rate * ch * 2);
            var ms = new MemoryStream();
            int flags;
            do
            {
                int actual; long stamp; IntPtr sample;
                // A failed read ends the loop, and what was read so far is kept.
                if (Vt<VtRead>(reader, 9)(reader, -3, 0, out actual, out flags, out stamp, out sample) < 0) break;
                if (sample != IntPtr.Zero)
                {
                    IntPtr buffer;
                    // Each sample is made into one contiguous buffer, which is locked, copied out,
                    // unlocked and released, and then the sample itself is released.
                    if (Vt<VtToBuffer>(sample, 41)(sample, out buffer) >= 0)
                    {
                        IntPtr data; int maxLen, curLen;
                        if (Vt<VtLock>(buffer, 3)(buffer, out data, out maxLen, out curLen) >= 0)
                        {
                            var bytes = new byte[curLen];
                            Marshal.Copy(data, bytes, 0, curLen);
                            ms.Write(bytes, 0, curLen);
                            Vt<VtUnlock>(buffer, 4)(buffer);
                        }
                        Rel(buffer);
                    }
                    Rel(sample);
                }
            } while ((flags & 2) == 0 && ms.Length <= maxBytes);// 2: end of stream
            var all = ms.ToArray();
            // The last read may go past the limit, so the result is cut to maxBytes / 2 samples.
            int count = (int)Math.Min(all.Length / 2, maxBytes / 2);
            var pcm = new short[count];
            Buffer.BlockCopy(all, 0, pcm, 0, count * 2);
            return pcm;
        }
        finally
        {
            // Released in reverse order of creation, and MFShutdown runs on every path after a
            // successful startup, including the early returns.
            Rel(current);
            Rel(type);
            Rel(reader);
            MFShutdown();
        }
    }

    // Vorbis OGG, down to two channels.
    public static short[] DecodeOgg(string file, double maxSecs, out int rate, out int ch, out string error)
    {
        rate = 0; ch = 0; error = null;
        try
        {
            using (var fs = File.OpenRead(file))
            using (var vorbis = new NVorbis.VorbisReader(fs, false))
            {
                int channels = vorbis.Channels;
                rate = vorbis.SampleRate;
                // Up to 8 channels are accepted, since only the first ones are kept below.
                if (channels < 1 || channels > 8 || rate < 8000 || rate > 192000)
                {
                    error = "an OGG file SlyPilot cannot use (" + channels + " channels, " + rate + " Hz)";
                    return null;
                }
                ch = Math.Min(2, channels);
                // In Vorbis channel order, index 2 is the right front channel for three or more
                // channels. Extra channels are dropped, not mixed in.
                int right = channels >= 3 ? 2 : 1;
                long maxFrames = (long)(maxSecs * rate);
                var samples = new List<short>((int)Math.Min(maxFrames * ch, 1048576));
                // Room for 4096 interleaved frames of every channel on each read.
                var buf = new float[4096 * channels];
                long frames = 0;
                int got;
                while (frames < maxFrames && (got = vorbis.ReadSamples(buf, 0, buf.Length)) > 0)
                {
                    // A read returns samples, so dividing by the channel count gives whole frames.
                    int n = got / channels;
                    for (int i = 0; i < n && frames < maxFrames; i++, frames++)
                    {
                        samples.Add(S16(buf[i * channels]));
                        if (ch == 2) samples.Add(S16(buf[i * channels + right]));
                    }
                }
                if (samples.Count == 0) { error = "the OGG file has no sound in it"; return null; }
                return samples.ToArray();
            }
        }
        catch (Exception e)
        {
            // Looks for the Opus header in the first bytes to give a clearer message than the
            // library's.
            var head = "";
            try { head = Encoding.ASCII.GetString(Head(file, 64)); } catch { }
            error = head.Contains("OpusHead") ? "an Opus OGG file: SlyPilot reads Vorbis OGG only (convert it to WAV or MP3)" : "the OGG file could not be decoded (" + e.Message + ")";
            return null;
        }
    }

    static short S16(float v)
    {
        // Scales -1..1 floats to ±32767 with rounding, then clamps whatever lies outside.
        return (short)Math.Max(-32767, Math.Min(32767, Math.Round(v * 32767d)));
    }

    #endregion

    #region Shaping

    // Trims silence (keeping 10 ms each side), cuts to maxSecs, sets a fixed gain or an RMS
    // level (never above -0.5 dBFS peak) and fades the edges.
    public static short[] Shape(short[] pcm, int rate, int ch, bool trim, double maxSecs, double levelDb, double gainDb = double.NaN)
    {
        int frames = pcm.Length / ch, start = 0, end = frames;
        if (trim)
        {
            while (start < end && FrameMax(pcm, start, ch) < 66) start++;
            while (end > start && FrameMax(pcm, end - 1, ch) < 66) end--;
            // rate / 100 is 10 ms, or 480 frames at 48 kHz, kept on each side of the sound, within
            // the whole clip.
            start = Math.Max(0, start - rate / 100);
            end = Math.Min(frames, end + rate / 100);
        }
        int limit = (int)(maxSecs * rate);
        // cut records that the length limit actually shortened the sound, which makes the fade-out
        // longer below.
        bool cut = end - start > limit;
        if (cut) end = start + limit;
        int len = Math.Max(0, end - start);
        var v = new double[len * ch];
        for (int i = 0; i < len * ch; i++) v[i] = pcm[start * ch + i];
        if (!double.IsNaN(gainDb) && len > 0)
        {
            // peak starts at 1, so an all-zero clip never divides by zero.
            double peak = 1;
            foreach (var s in v) peak = Math.Max(peak, Math.Abs(s));
            // The gain is capped so the peak stays at most 10^-0.05 of full scale, about 29200.
            double gain = Math.Min(Math.Pow(10, gainDb / 20), Math.Pow(10, -0.05) * 32767 / peak);
            for (int i = 0; i < v.Length; i++) v[i] *= gain;
        }
        else if (levelDb < 0 && len > 0)
        {
            double sum = 0, peak = 1;
            foreach (var s in v)
            {
                sum += s * s;
                peak = Math.Max(peak, Math.Abs(s));
            }
            double rms = Math.Sqrt(sum / v.Length);
            // A near-silent clip (RMS ≤ 1) is left as it is instead of being amplified to noise.
            // For example, an RMS of 1000 at -20 dB gives a gain of 0.1 × 32768 / 1000 ≈ 3.28,
            // before the peak cap.
            if (rms > 1)
            {
                double gain = Math.Pow(10, levelDb / 20) * 32768 / rms;
                gain = Math.Min(gain, Math.Pow(10, -0.05) * 32767 / peak);
                for (int i = 0; i < v.Length; i++) v[i] *= gain;
            }
        }
        // a fade-in only over silence, so a click keeps its attack
        int quiet = 0;
        while (quiet < len && FrameMax(pcm, start + quiet, ch) < 66) quiet++;
        // The fade-in lasts at most 3 ms and half the clip, and only over those silent frames. A
        // clip that starts loud gets no fade-in.
        int fadeIn = Math.Min(Math.Min(len / 2, rate * 3 / 1000), quiet);
        // 50 ms after a cut (rate / 20), otherwise 3 ms. Either way, at most half the clip.
        int fadeOut = Math.Min(len / 2, cut ? rate / 20 : rate * 3 / 1000);
        for (int i = 0; i < len; i++)
        {
            double g = 1;
            if (i < fadeIn) g = (double)i / fadeIn;
            // A sample inside both fades takes the smaller gain. The last sample always becomes 0.
            if (i >= len - fadeOut) g = Math.Min(g, (double)(len - 1 - i) / fadeOut);
            for (int c = 0; c < ch; c++) v[i * ch + c] *= g;
        }
        var result = new short[v.Length];
        for (int i = 0; i < v.Length; i++) result[i] = (short)Math.Max(-32767, Math.Min(32767, Math.Round(v[i])));
        return result;
    }

    // `ms` from the first loud sample, the last third (at most 60 ms) faded out.
    public static short[] CutCue(short[] pcm, int rate, int ch, int ms)
    {
        int frames = pcm.Length / ch, start = 0;
        while (start < frames && FrameMax(pcm, start, ch) < 66) start++;
        if (start >= frames) return new short[0];
        // The cue is ms long, or whatever is left of the sound if that is less. For example, 170
        // ms at 48 kHz gives 8160 frames.
        int len = Math.Min(frames - start, Math.Max(1, rate * ms / 1000));
        // The fade lasts a third of the cue, but at most 60 ms. For example, 8160 frames give
        // min(2720, 2880) = 2720.
        int fade = Math.Min(len / 3, rate * 60 / 1000);
        var result = new short[len * ch];
        for (int i = 0; i < len; i++)
        {
            double g = 1;
            int into = i - (len - fade);
            // A raised cosine that reaches exactly 0 on the last frame, where into + 1 equals fade
            // and cos(π) = -1.
            if (fade > 0 && into >= 0) g = 0.5 * (1 + Math.Cos(Math.PI * (into + 1) / fade));
            for (int c = 0; c < ch; c++) result[i * ch + c] = (short)Math.Round(pcm[(start + i) * ch + c] * g);
        }
        return result;
    }

    // A list of "source<TAB>destination<TAB>ms" lines, each made into a cue.
    static string CutList(string list)
    {
        if (!File.Exists(list)) return "{\"ok\":false,\"error\":\"no such list\"}";
        int made = 0;
        var failed = new List<string>();
        foreach (var line in File.ReadAllLines(list, Encoding.UTF8))
        {
            var cols = line.Split('\t');
            // Lines with fewer than three tab-separated columns are skipped without being
            // reported.
            if (cols.Length < 3) continue;
            int ms;
            // Cue lengths outside 20..2000 ms are reported as "length" and skipped.
            if (!int.TryParse(cols[2], out ms) || ms < 20 || ms > 2000)
            {
                failed.Add(Path.GetFileName(cols[1]) + ": length");
                continue;
            }
            try
            {
                int rate, ch; string err;
                // At most 10 seconds are decoded, far more than any cue can use.
                var pcm = Decode(cols[0], 10, out rate, out ch, out err);
                if (pcm == null || pcm.Length == 0) { failed.Add(Path.GetFileName(cols[1]) + ": " + (err ?? "no sound")); continue; }
                var cue = CutCue(pcm, rate, ch, ms);
                if (cue.Length == 0) { failed.Add(Path.GetFileName(cols[1]) + ": silent"); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(cols[1]));
                // Each cue is written as .part and then moved over the destination, so a failed
                // write does not leave the old file half replaced.
                var part = cols[1] + ".part";
                File.WriteAllBytes(part, WavBytes(cue, rate, ch));
                if (File.Exists(cols[1])) File.Delete(cols[1]);
                File.Move(part, cols[1]);
                made++;
            }
            catch (Exception e) { failed.Add(Path.GetFileName(cols[1]) + ": " + e.GetType().Name); }
        }
        var sb = new StringBuilder("{\"ok\":true,\"made\":" + made + ",\"failed\":[");
        for (int i = 0; i < failed.Count; i++) sb.Append(i > 0 ? "," : "").Append(Q(failed[i]));
        return sb.Append("]}").ToString();
    }

    static int FrameMax(short[] pcm, int frame, int ch)
    {
        int m = 0;
        // Casting to int before Math.Abs avoids the overflow that Math.Abs throws for a short of
        // -32768.
        for (int c = 0; c < ch; c++) m = Math.Max(m, Math.Abs((int)pcm[frame * ch + c]));
        return m;
    }

    public static byte[] WavBytes(short[] pcm, int rate, int ch)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + pcm.Length * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)ch);
        w.Write(rate);
        // Byte rate = rate × channels × 2, and block align = channels × 2, for 16-bit samples.
        w.Write(rate * ch * 2);
        w.Write((short)(ch * 2));
        w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(pcm.Length * 2);
        foreach (var s in pcm) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }

    static string ConvertAudio(string input, string output, bool trim, double maxSecs, double levelDb)
    {
        if (!File.Exists(input)) return "{\"ok\":false,\"error\":\"no such file\"}";
        if (string.IsNullOrEmpty(output)) return "{\"ok\":false,\"error\":\"no output file\"}";
        int rate, ch; string err;
        // 30 extra seconds are decoded so trimming leading silence can still leave maxSecs of
        // sound.
        var pcm = Decode(input, maxSecs + 30, out rate, out ch, out err);
        if (pcm == null) return "{\"ok\":false,\"error\":" + Q(err) + "}";
        var shaped = Shape(pcm, rate, ch, trim, maxSecs, levelDb, double.NaN);
        if (shaped.Length == 0) return "{\"ok\":false,\"error\":\"it is silent\"}";
        var part = output + ".part";
        File.WriteAllBytes(part, WavBytes(shaped, rate, ch));
        if (File.Exists(output)) File.Delete(output);
        File.Move(part, output);
        var inv = CultureInfo.InvariantCulture;
        return "{\"ok\":true,\"file\":" + Q(output) + ",\"rate\":" + rate + ",\"channels\":" + ch + ",\"secs\":" + ((double)shaped.Length / ch / rate).ToString("0.000", inv) + "}";
    }

    // Keeps `keepMs` from `startMs` (all when not above 0), with raised-cosine fades (at least
    // 5 ms where it was cut) and a gain of -30 to +12 dB.
    public static string EditWav(string src, string dest, double startMs, double keepMs, double fadeInMs, double fadeOutMs, double gainDb)
    {
        if (string.IsNullOrEmpty(src) || !File.Exists(src)) return "{\"ok\":false,\"error\":\"no such sound\"}";
        if (string.IsNullOrEmpty(dest)) return "{\"ok\":false,\"error\":\"no output file\"}";
        int rate, ch; string err;
        var pcm = Decode(src, 70, out rate, out ch, out err);
        if (pcm == null || pcm.Length == 0) return "{\"ok\":false,\"error\":" + Q(err ?? "the sound could not be read") + "}";
        int frames = pcm.Length / ch;
        // The start is clamped to the last frame, so a start past the end keeps one frame and is
        // then refused below.
        int start = (int)Math.Max(0, Math.Min(frames - 1, Math.Round(startMs * rate / 1000)));
        int keep = frames - start;
        if (keepMs > 0) keep = (int)Math.Min(keep, Math.Round(keepMs * rate / 1000));
        // rate / 50 frames is 20 ms.
        if (keep < rate / 50) return "{\"ok\":false,\"error\":\"that leaves less than 20 ms of sound\"}";
        int minFade = (int)(rate * 0.005);
        int fadeIn = (int)Math.Round(Math.Max(0, fadeInMs) * rate / 1000);
        int fadeOut = (int)Math.Round(Math.Max(0, fadeOutMs) * rate / 1000);
        // Only an edge that was actually cut gets the 5 ms minimum fade. An untouched start or end
        // keeps the fade it was asked for.
        if (start > 0) fadeIn = Math.Max(fadeIn, minFade);
        if (start + keep < frames) fadeOut = Math.Max(fadeOut, minFade);
        if (fadeIn + fadeOut > keep)
        {
            // Fades longer than the kept part shrink in proportion. For example, keep 1000 with
            // fades of 800 and 400 gives 666 and 333.
            double scale = (double)keep / (fadeIn + fadeOut);
            fadeIn = (int)(fadeIn * scale);
            fadeOut = (int)(fadeOut * scale);
        }
        double gain = Math.Pow(10, Math.Max(-30, Math.Min(12, gainDb)) / 20);
        var result = new short[keep * ch];
        for (int i = 0; i < keep; i++)
        {
            double g = gain;
            // A raised cosine from 0 at the first kept frame up to full gain.
            if (fadeIn > 0 && i < fadeIn) g *= 0.5 - 0.5 * Math.Cos(Math.PI * i / fadeIn);
            // The mirror of the fade-in. The last kept frame gets a gain of exactly 0.
            if (fadeOut > 0 && i >= keep - fadeOut) g *= 0.5 - 0.5 * Math.Cos(Math.PI * (keep - 1 - i) / fadeOut);
            for (int c = 0; c < ch; c++)
                result[i * ch + c] = (short)Math.Max(-32768, Math.Min(32767, Math.Round(pcm[(start + i) * ch + c] * g)));
        }
        File.WriteAllBytes(dest + ".part", WavBytes(result, rate, ch));
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(dest + ".part", dest);
        // Reports the kept length in whole milliseconds, using a long so the product cannot
        // overflow.
        return "{\"ok\":true,\"ms\":" + keep * 1000L / rate + ",\"file\":" + Q(dest) + "}";
    }

    // Every WAV of a folder to one level (the median RMS moved to levelDb, or a fixed gain);
    // the originals are kept in `original/`.
    static string LevelDir(string dir, double levelDb, double fixedGain)
    {
        if (!Directory.Exists(dir)) return "{\"ok\":false,\"error\":\"no such folder\"}";
        var originals = Path.Combine(dir, "original");
        Directory.CreateDirectory(originals);
        var files = Directory.GetFiles(dir, "*.wav");
        var levels = new List<double>();
        var sounds = new Dictionary<string, short[]>();
        var formats = new Dictionary<string, int[]>();
        foreach (var file in files)
        {
            var original = Path.Combine(originals, Path.GetFileName(file));
            // A backup is made only when none exists, so every run starts from the first originals
            // and gains never build up.
            if (!File.Exists(original)) File.Copy(file, original);
            int rate, ch; string err;
            // Each sound is decoded from its backup, not from the current file, which earlier runs
            // may already have changed.
            var pcm = Decode(original, 70, out rate, out ch, out err);
            if (pcm == null || pcm.Length == 0) continue;
            double sum = 0;
            foreach (var s in pcm) sum += (double)s * s;
            double rms = Math.Sqrt(sum / pcm.Length);
            // The RMS includes silence, and near-silent sounds are left out of the median but are
            // still rewritten.
            if (rms > 1) levels.Add(20 * Math.Log10(rms / 32768));
            sounds[file] = pcm;
            formats[file] = new[] { rate, ch };
        }
        if (levels.Count == 0) return "{\"ok\":false,\"error\":\"no sound could be read\"}";
        levels.Sort();
        double median = levels[levels.Count / 2];
        // For example, a target of -20 dB and a median of -26 dB give a gain of +6 dB for every
        // file.
        double gain = double.IsNaN(fixedGain) ? levelDb - median : fixedGain;
        int written = 0, failed = files.Length - sounds.Count, limited = 0;
        foreach (var file in sounds.Keys)
        {
            int peak = 0;
            foreach (var s in sounds[file]) peak = Math.Max(peak, Math.Abs((int)s));
            // limited counts files whose peak would pass -1 dBFS with this gain, which Shape then
            // holds at its ceiling.
            if (peak > 0 && 20 * Math.Log10(peak / 32768.0) + gain > -1) limited++;
            // Trims silence, cuts to 60 s and applies the fixed gain, with the same edge fades as
            // everywhere else.
            var shaped = Shape(sounds[file], formats[file][0], formats[file][1], true, MaxSeconds, 0, gain);
            if (shaped.Length == 0) { failed++; continue; }
            File.WriteAllBytes(file + ".part", WavBytes(shaped, formats[file][0], formats[file][1]));
            File.Delete(file);
            File.Move(file + ".part", file);
            written++;
        }
        return "{\"ok\":true,\"files\":" + written + ",\"failed\":" + failed + ",\"limited\":" + limited + ",\"gain\":" + gain.ToString("0.0", CultureInfo.InvariantCulture) + "}";
    }

    // Desktop n on the C major scale from C5.
    public static double CueHz(int n)
    {
        int[] major = { 0, 2, 4, 5, 7, 9, 11 };
        // n of 1 or less gives C5. Each step moves along the major scale, so step 7 starts the
        // next octave. For example, n 5 is step 4, 7 semitones up, at about 784 Hz.
        int step = Math.Max(0, n - 1);
        int semi = major[step % 7] + 12 * (step / 7);
        return 523.25 * Math.Pow(2, semi / 12.0);
    }

    static string Cues(string dir, string kind, double gain)
    {
        if (string.IsNullOrEmpty(dir)) return "{\"ok\":false,\"error\":\"no folder\"}";
        Directory.CreateDirectory(dir);
        for (int n = 1; n <= 12; n++)
            File.WriteAllBytes(Path.Combine(dir, "desk" + n + ".wav"), ToneBytes(CueHz(n), 150, kind, gain));
        return "{\"ok\":true,\"files\":12}";
    }

    #endregion

    #region Fetch

    // "" when the address may be fetched: https to one of FetchHosts, or this PC for tests.
    public static string FetchCheckUrl(string url, bool allowLocal)
    {
        Uri u;
        if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return "not an address";
        if (allowLocal && (u.Scheme == "http" || u.Scheme == "https") && u.Host == "127.0.0.1") return "";
        if (u.Scheme != "https") return "only https addresses";
        // Hosts must match exactly, ignoring case, so a subdomain or a host that only contains an
        // allowed name does not pass.
        foreach (var host in FetchHosts)
            if (string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase)) return "";
        return "not an allowed host: " + u.Host;
    }

    public static string FetchNextUrl(string current, string location)
    {
        if (string.IsNullOrEmpty(location)) return null;
        Uri next;
        // A relative Location is resolved against the current address, and an absolute one is
        // returned as it is. The caller checks the result.
        if (!Uri.TryCreate(new Uri(current), location.Trim(), out next)) return null;
        return next.ToString();
    }

    // Every redirect is checked again; at most `max` bytes; the SHA-256 when one is given.
    static string Fetch(string url, string dest, long max, string sha, bool allowLocal)
    {
        var bad = FetchCheckUrl(url, allowLocal);
        if (bad != "") return "{\"ok\":false,\"error\":" + Q(bad) + "}";
        if (string.IsNullOrEmpty(dest)) return "{\"ok\":false,\"error\":\"--dest is missing\"}";
        // Sets the process to TLS 1.2 before the first request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var part = dest + ".part";
        long got = 0;
        var current = url;
        int redirects = 0;
        try
        {
            HttpWebResponse resp;
            int status;
            while (true)
            {
                var req = (HttpWebRequest)WebRequest.Create(current);
                req.UserAgent = "SlyPilot-SoundThemer";
                req.Accept = "*/*";
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                // Redirects are followed by hand, so each new address goes through FetchCheckUrl
                // before it is requested.
                req.AllowAutoRedirect = false;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we)
                {
                    // An error status still comes with a response, which is kept so its status
                    // code can be reported.
                    resp = we.Response as HttpWebResponse;
                    if (resp == null) throw;
                }
                status = (int)resp.StatusCode;
                // Only these statuses are redirects. Any other status leaves the loop.
                if (status != 301 && status != 302 && status != 303 && status != 307 && status != 308) break;
                var next = FetchNextUrl(current, resp.Headers["Location"]);
                resp.Close();
                if (next == null) return "{\"ok\":false,\"error\":\"a redirect without an address\"}";
                // The fourth redirect ends the fetch.
                if (++redirects > 3) return "{\"ok\":false,\"error\":\"too many redirects\"}";
                var nextBad = FetchCheckUrl(next, allowLocal);
                if (nextBad != "") return "{\"ok\":false,\"error\":" + Q("redirected: " + nextBad) + "}";
                current = next;
            }
            if (status >= 400)
            {
                resp.Close();
                return "{\"ok\":false,\"error\":" + Q("the server answered " + status) + ",\"status\":" + status + "}";
            }
            using (resp)
            {
                // A server that sends no length gives -1 here. The byte count in the loop below
                // still applies.
                if (resp.ContentLength > max) return "{\"ok\":false,\"error\":\"larger than allowed\"}";
                using (var stream = resp.GetResponseStream())
                using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write))
                {
                    var buf = new byte[65536];
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        got += n;
                        // The download stops as soon as it passes the cap, and the partial file is
                        // deleted.
                        if (got > max)
                        {
                            fs.Close();
                            File.Delete(part);
                            return "{\"ok\":false,\"error\":\"larger than allowed\"}";
                        }
                        fs.Write(buf, 0, n);
                    }
                }
            }
        }
        catch (WebException e)
        {
            if (File.Exists(part)) File.Delete(part);
            var r = e.Response as HttpWebResponse;
            return "{\"ok\":false,\"error\":" + Q(r != null ? "the server answered " + (int)r.StatusCode : e.Status.ToString()) + (r != null ? ",\"status\":" + (int)r.StatusCode : "") + "}";
        }
        string hash;
        using (var sha256 = SHA256.Create())
        using (var fs = File.OpenRead(part))
            hash = BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        // With no --sha the hash is only reported. With one, surrounding spaces and letter case
        // are ignored in the comparison.
        if (!string.IsNullOrEmpty(sha) && !string.Equals(sha.Trim(), hash, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            return "{\"ok\":false,\"error\":\"the file is not the one the list names (SHA-256)\"}";
        }
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(part, dest);
        return "{\"ok\":true,\"size\":" + got + ",\"sha256\":" + Q(hash) + "}";
    }

    #endregion

    // A JSON string, ASCII only.
    public static string Q(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in s ?? "")
        {
            // Quotes and backslashes get a backslash, and every other character stays as it is
            // unless it is handled below.
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < ' ' || c > '~') sb.Append("\\u").Append(((int)c).ToString("X4"));
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }

    #region Self test

    static void Expect(bool ok, string what)
    {
        if (ok) return;
        fails++;
        Console.WriteLine("FAIL " + what);
    }

    static int SelfTest()
    {
        fails = 0;
        string why;
        // Each Expect line names its case. A failure prints that name and counts towards the
        // return value.
        Expect(SafeName("Error.wav", out why) == "Error.wav", "plain name");
        Expect(SafeName("sounds/Error.wav", out why) == "Error.wav", "one folder");
        Expect(SafeName("a/b/Error.wav", out why) == null, "two folders");
        Expect(SafeName("../Error.wav", out why) == null && why == "path with ..", "dot dot");
        Expect(SafeName("sounds/../../x.wav", out why) == null, "dot dot deeper");
        Expect(SafeName("/etc/x.wav", out why) == null, "leading slash");
        Expect(SafeName("C:/x.wav", out why) == null, "drive");
        Expect(SafeName("..\\x.wav", out why) == null, "backslash dot dot");
        Expect(SafeName("run.exe", out why) == null, "exe refused");
        Expect(SafeName("evil.wav.lnk", out why) == null, "lnk refused");
        Expect(SafeName("inner.zip", out why) == null, "nested archive refused");
        Expect(SafeName("sounds/", out why) == "", "folder entry");
        Expect(SafeName("_unused_x.wav", out why) == null && why == "unused", "unused prefix");
        Expect(SafeName("a|b.wav", out why) == null, "bad character");

        var tone = ToneBytes(440, 250, "sine", -6);
        var toneInfo = ReadWav(tone);
        Expect(toneInfo.Error == null && toneInfo.Channels == 1 && toneInfo.Rate == 48000 && toneInfo.Bits == 16, "tone header");
        Expect(Math.Abs(toneInfo.Seconds - 0.25) < 0.001, "tone length");
        Expect(Math.Abs(toneInfo.PeakDb + 6) < 0.3, "tone peak -6 dB (" + toneInfo.PeakDb + ")");
        Expect(ReadWav(Encoding.ASCII.GetBytes("ID3\u0003\0 rest of an mp3")).Error == "an MP3 file with a .wav name", "mp3 named wav");

        var editDir = Path.Combine(Path.GetTempPath(), "slysound_edit_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(editDir);
        try
        {
            var input = Path.Combine(editDir, "in.wav");
            var output = Path.Combine(editDir, "out.wav");
            File.WriteAllBytes(input, ToneBytes(440, 500, "sine", -6));
            var made = EditWav(input, output, 100, 200, 50, 50, 0);
            Expect(made.StartsWith("{\"ok\":true"), "edit: made (" + made + ")");
            var edited = ReadWav(File.ReadAllBytes(output));
            Expect(edited.Error == null && Math.Abs(edited.Seconds - 0.2) < 0.002, "edit: 200 ms kept (" + edited.Seconds + ")");
            var bytes = File.ReadAllBytes(output);
            // WavBytes writes a 44-byte header, so byte 44 is the first sample and the last two
            // bytes are the last sample.
            int firstSample = Math.Abs((int)BitConverter.ToInt16(bytes, 44));
            int lastSample = Math.Abs((int)BitConverter.ToInt16(bytes, bytes.Length - 2));
            int middle = 0;
            // Bytes 9644..10044 are samples 4800..4999: the middle of the 200 ms that was kept,
            // where no fade applies.
            for (int p = 9644; p < 10044; p += 2) middle = Math.Max(middle, Math.Abs((int)BitConverter.ToInt16(bytes, p)));
            Expect(firstSample < 200 && lastSample < 200, "edit: the first and the last sample are near silence (" + firstSample + ", " + lastSample + ")");
            Expect(middle > 12000, "edit: the middle keeps its level (" + middle + ")");
            EditWav(input, output, 100, 200, 0, 0, 0);
            bytes = File.ReadAllBytes(output);
            // Offset 46 is the second sample. Even with no fades asked for, both cut edges get the
            // 5 ms minimum fade.
            Expect(Math.Abs((int)BitConverter.ToInt16(bytes, 46)) < 2500 && Math.Abs((int)BitConverter.ToInt16(bytes, bytes.Length - 4)) < 2500, "edit: a cut edge never clicks");
            EditWav(input, output, 0, 0, 0, 0, -6);
            // A -6 dB tone with -6 dB more gain should peak near -12 dBFS.
            Expect(Math.Abs(ReadWav(File.ReadAllBytes(output)).PeakDb + 12) < 0.4, "edit: -6 dB of gain");
            Expect(!EditWav(input, output, 0, 5, 0, 0, 0).StartsWith("{\"ok\":true"), "edit: less than 20 ms is refused");
            Expect(!EditWav(Path.Combine(editDir, "none.wav"), output, 0, 0, 0, 0, 0).StartsWith("{\"ok\":true"), "edit: a missing sound is refused");
        }
        finally
        {
            try { Directory.Delete(editDir, true); } catch { }
        }

        Expect(ReadWav(new byte[] { 1, 2, 3 }).Error == "not a WAV file", "garbage");
        var compressed = (byte[])tone.Clone();
        // Byte 20 is the low byte of the format tag, so setting it to 2 makes the tone a
        // compressed format.
        compressed[20] = 2;
        Expect(ReadWav(compressed).Error.StartsWith("compressed WAV"), "compressed refused");

        var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var map = new List<string[]>();
        ParsePackIni("[Pack]\r\nName=Night Owl\r\nLicence=CC0-1.0\r\n[Sounds]\r\nSystemAsterisk=info.wav\r\nExplorer/EmptyRecycleBin = bin.wav\r\n", meta, map);
        Expect(meta["name"] == "Night Owl" && meta["licence"] == "CC0-1.0", "pack.ini meta");
        Expect(map.Count == 2 && map[1][0] == "Explorer/EmptyRecycleBin" && map[1][1] == "bin.wav", "pack.ini map");
        meta.Clear();
        ParseSchemeIni("[SchemeInfo]\r\nname=Crystal\r\nauthor=Someone\r\nabout=Clear sounds\r\n", meta);
        Expect(meta["name"] == "Crystal" && meta["author"] == "Someone" && meta["about"] == "Clear sounds", "Scheme.ini");
        meta.Clear();
        ParseSchemeIni("nom=\"Vieux\";auteur=\"Moi\";commentaire=\"x\"", meta);
        Expect(meta["name"] == "Vieux" && meta["author"] == "Moi", "old one-line infos.ini");
        Expect(Decode(new byte[] { 0xFF, 0xFE, 0x41, 0, 0x42, 0 }) == "AB", "utf-16 decode");

        Expect(SafeLeaf("Smooth/stereo/dialog-information.oga", 4, true, out why) == "dialog-information.oga", "theme folders, OGG");
        Expect(SafeLeaf("./a/b/c/d/x.wav", 4, true, out why) == null && why == "folder too deep", "five levels refused");
        Expect(SafeLeaf("a/../x.oga", 4, true, out why) == null, "dot dot in a theme");
        Expect(SafeLeaf("x.oga", 2, false, out why) == null, "OGG only where a converter reads it");
        Expect(SafeLeaf("run.exe", 4, true, out why) == null, "exe refused in a theme");

        const string celtic = "[Theme]\r\nDisplayName=Celtic\r\n[AppEvents\\Schemes\\Apps\\.Default\\SystemAsterisk\\.Current]\r\nDefaultValue=%ThemeDir%Sounds\\Celtic Asterisk.wav\r\n[AppEvents\\Schemes\\Apps\\Explorer\\EmptyRecycleBin\\.Current]\r\nDefaultValue=\"%ThemeDir%Sounds\\bin.ogg\"\r\n[AppEvents\\Schemes\\Apps\\.Default\\Open\\.Current]\r\nDefaultValue=\r\n";
        meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        map = new List<string[]>();
        var raw = new List<string>();
        Expect(ParseTheme(celtic, meta, map, raw), "theme: has sounds");
        map = new List<string[]>();
        Expect(ParseTheme("[Theme]\r\nDisplayName=Doc\r\n[AppEvents\\Schemes\\Apps\\.Default\\SystemAsterisk]\r\nDefaultValue=Alert.wav\r\n[AppEvents\\Schemes\\Apps\\.Default\\Close]\r\nDefaultValue=\r\n[MasterThemeSelector]\r\nMTSM=DABJDKT\r\n", meta, map, null) && map.Count == 1 && map[0][0] == "SystemAsterisk" && map[0][1] == "Alert.wav", "theme: the documented form without .Current, a file at the root");
        meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        map = new List<string[]>();
        ParseTheme(celtic, meta, map, raw);
        Expect(meta["name"] == "Celtic" && map.Count == 2 && map[0][0] == "SystemAsterisk" && map[0][1] == "Celtic Asterisk.wav" && map[1][0] == "Explorer/EmptyRecycleBin" && map[1][1] == "bin.wav", "theme: name, events, a non-WAV mapped to its WAV");
        meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Expect(!ParseTheme("[Theme]\r\nDisplayName=@themeui.dll,-2013\r\n[Sounds]\r\nSchemeName=@mmres.dll,-800\r\n", meta, new List<string[]>(), null) && !meta.ContainsKey("name"), "theme: Windows' own scheme, a resource name");
        meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var themeDirs = ParseSoundTheme("[Sound Theme]\nName=Ocean\nName[de]=Ozean\nComment=Calm\nDirectories=stereo,5.1\n\n[stereo]\nOutputProfile=stereo\n", meta);
        Expect(themeDirs != null && themeDirs.Count == 2 && themeDirs[0] == "stereo" && meta["name"] == "Ocean" && meta["about"] == "Calm", "freedesktop index.theme");
        Expect(ParseSoundTheme("[Icon Theme]\nName=x\n", new Dictionary<string, string>()) == null, "an icon theme is not a sound theme");

        var tarHeader = new byte[512];
        // Octal 1750 is 1000 in decimal.
        Encoding.ASCII.GetBytes("00000001750\0").CopyTo(tarHeader, 124);
        Expect(Octal(tarHeader, 124, 12) == 1000, "tar octal size");
        tarHeader[124] = 0x80;
        Expect(Octal(tarHeader, 124, 12) == -1, "tar base-256 size refused");
        Expect(PaxPath(Encoding.UTF8.GetBytes("30 path=theme/stereo/bell.oga\n"), 30) == "theme/stereo/bell.oga", "pax path");
        Expect(ResolveInside("ocean/stereo/../stereo/bell.oga") == "ocean/stereo/bell.oga" && ResolveInside("a/../../etc/x") == null, "links stay inside the archive");
        Expect(IsLicenceText("LICENSE.txt") && IsLicenceText("licence-CC-BY-SA.txt") && IsLicenceText("Credits.txt") && !IsLicenceText("readme.txt") && !IsLicenceText("LICENSE"), "licence texts");
        Expect(FetchCheckUrl("https://raw.githubusercontent.com/example-user/x/HEAD/a.ths", false) == "", "fetch: GitHub raw");

        Expect(Math.Abs(BendHz(659.3, "bright", 0, 0) - 659.3) < 1.5, "style: bright leaves the pentatonic notes");
        Expect(Math.Abs(BendHz(659.3, "moody", 0, 0) - 622.25) < 1.5, "style: moody lowers E to E flat");
        Expect(Math.Abs(BendHz(523.25, "bright", 7, 0) - 392) < 2, "style: key 7 is the G below (keys above 6 are taken below, so every key keeps the notes in one range)");
        Expect(Math.Abs(BendHz(523.25, "bright", 8, 0) - 415.3) < 2, "style: key 8 is the A flat below");
        Expect(Math.Abs(BendHz(523.25, "bright", 0, 1) - 1046.5) < 2, "style: an octave up doubles");
        Expect(Math.Abs(BendHz(349.2, "arcade", 0, 0) - 349.2) < 1.5, "style: arcade keeps every semitone");
        var together = StyleNotes(new[] { new double[] { 329.6, 0, 500 }, new double[] { 349.2, 0, 500 } }, "bright", 0, 1, 0);
        Expect(together[1][0] / together[0][0] > 1.05, "style: two notes that fall on one pitch stay a semitone apart (a failure keeps its dissonance)");

        var steady = true;
        foreach (var voice in Voices)
        {
            var mixA = StyleMix(StyleNotes(StarterSounds["Notification.Default"], "bright", 0, 1, 0), voice);
            var mixB = StyleMix(StyleNotes(StarterSounds["Notification.Default"], "bright", 0, 1, 0), voice);
            double voicePeak = 0, voiceEnergy = 0;
            bool same = mixA.Length == mixB.Length, finite = true;
            for (int i = 0; i < mixA.Length; i++)
            {
                if (same && mixA[i] != mixB[i]) same = false;
                if (double.IsNaN(mixA[i]) || double.IsInfinity(mixA[i])) finite = false;
                voicePeak = Math.Max(voicePeak, Math.Abs(mixA[i]));
                voiceEnergy += mixA[i] * mixA[i];
            }
            // The mean square in dB (10 × log10). The tiny addend keeps silence away from log(0).
            double rmsDb = 10 * Math.Log10(voiceEnergy / mixA.Length + 1e-12);
            double peakDb = 20 * Math.Log10(voicePeak + 1e-12);
            double dc = 0;
            for (int i = 0; i < mixA.Length; i++) dc += mixA[i];
            // Each voice must come out the same twice, stay finite, peak between -20 and -5.9
            // dBFS, keep its RMS under -17 dB, stay near zero on average, and start at exactly 0.
            if (!same || !finite || !(peakDb <= -5.9) || !(peakDb > -20) || !(rmsDb < -17) || !(Math.Abs(dc / mixA.Length) < 0.005) || mixA[0] != 0)
            {
                steady = false;
                fails++;
                Console.WriteLine("FAIL: style voice " + voice + " (same " + same + ", finite " + finite + ", peak " + peakDb.ToString("0.0") + ", rms " + rmsDb.ToString("0.0") + ", dc " + (dc / mixA.Length).ToString("0.0000") + ")");
            }
        }
        foreach (var mood in Moods)
        {
            int turned = 0;
            foreach (var kv in StarterSounds)
            {
                var notes = kv.Value;
                var styled = StyleNotes(notes, mood, 0, 1, 0);
                for (int i = 1; i < notes.Length; i++)
                {
                    if (notes[i][1] == notes[i - 1][1]) continue;
                    int was = Math.Sign(Math.Round(12 * Math.Log(notes[i][0] / notes[i - 1][0], 2)));
                    int now = Math.Sign(Math.Round(12 * Math.Log(styled[i][0] / styled[i - 1][0], 2)));
                    if (was != 0 && now != was) turned++;
                }
            }
            Expect(turned == 0, "style: the mood " + mood + " keeps the rise and fall of every sound (" + turned + " turned)");
        }
        Expect(steady, "style: every voice is steady, finite, under -6 dBFS, free of DC offset and starts from zero");

        foreach (var voice in new[] { "soft", "marimba", "pluck", "epiano", "organ", "chip", "musicbox" })
        {
            var samples = ToneSamples(440, 400, voice);
            int bestLag = 0;
            double bestCorr = -1e9;
            // 48000 / 440 ≈ 109.1 samples per period. The lags around it find the strongest
            // repeat, which gives the pitch actually heard.
            for (int lag = 99; lag <= 121; lag++)
            {
                double corr = 0;
                // Samples 2000..6000 leave out the attack, where the envelopes change fastest.
                for (int i = 2000; i < 6000; i++) corr += samples[i] * samples[i + lag];
                if (corr > bestCorr) { bestCorr = corr; bestLag = lag; }
            }
            Expect(Math.Abs(48000.0 / bestLag - 440) < 8, "style: the voice " + voice + " sounds its note (" + (48000.0 / bestLag).ToString("0.0") + " Hz for 440)");
        }

        Expect(FetchCheckUrl("https://sounds.example/sounds/index.json", false) == "", "fetch: sounds.example");
        Expect(FetchCheckUrl("http://sounds.example/x", false) == "only https addresses", "fetch: http refused");
        Expect(FetchCheckUrl("https://evil.example/x.ths", false).StartsWith("not an allowed host"), "fetch: other hosts refused");
        Expect(FetchCheckUrl("https://sounds.example.evil.example/x", false).StartsWith("not an allowed host"), "fetch: look-alike host refused");
        Expect(FetchCheckUrl("http://127.0.0.1:8123/x", false) != "" && FetchCheckUrl("http://127.0.0.1:8123/x", true) == "", "fetch: this PC only for tests");
        Expect(FetchNextUrl("https://sounds.example/sounds/a.slysound", "/files/a.slysound") == "https://sounds.example/files/a.slysound" && FetchNextUrl("https://sounds.example/x", "https://evil.example/y") == "https://evil.example/y" && FetchNextUrl("https://sounds.example/x", "") == null, "fetch: redirect addresses");
        Expect(Math.Abs(CueHz(1) - 523.25) < 0.01 && Math.Abs(CueHz(5) - 783.99) < 0.05 && Math.Abs(CueHz(8) - 1046.5) < 0.05, "desktop cues: C5, G5, C6");

        var silence = new short[9600];
        var toneWav = ToneBytes(500, 300, "sine", -20);
        var tonePcm = new short[(toneWav.Length - 44) / 2];
        Buffer.BlockCopy(toneWav, 44, tonePcm, 0, tonePcm.Length * 2);
        // 9600 samples of silence, the 300 ms tone, then 9600 more samples of silence.
        var padded = new short[silence.Length * 2 + tonePcm.Length];
        Array.Copy(tonePcm, 0, padded, silence.Length, tonePcm.Length);
        var trimmed = Shape(padded, 48000, 1, true, 30, 0, double.NaN);
        // Trimming keeps the 0.3 s tone plus 10 ms on each side, which comes to 0.32 s.
        Expect(Math.Abs(trimmed.Length / 48000.0 - 0.32) < 0.01, "trim keeps the tone and 10 ms each side (" + trimmed.Length / 48000.0 + ")");
        var leveled = Shape(padded, 48000, 1, true, 30, -12, double.NaN);
        double levelSum = 0;
        int levelPeak = 0;
        foreach (var s in leveled)
        {
            levelSum += (double)s * s;
            levelPeak = Math.Max(levelPeak, Math.Abs((int)s));
        }
        double levelDb = 20 * Math.Log10(Math.Sqrt(levelSum / leveled.Length) / 32768);
        Expect(Math.Abs(levelDb + 12) < 0.7 && levelPeak < 29490.3, "level -12 dB RMS, peak under -1 dBFS (" + levelDb + ", " + levelPeak + ")");
        var cutShort = Shape(padded, 48000, 1, false, 0.25, 0, double.NaN);
        // 0.25 s at 48 kHz is 12000 frames, and the fade after the cut ends on a 0.
        Expect(cutShort.Length == 12000 && cutShort[cutShort.Length - 1] == 0, "cut at 0.25 s with a fade to silence");
        Expect(Shape(new short[480], 48000, 1, true, 30, 0, double.NaN).Length < 1000, "silence trims to almost nothing");
        var gained = Shape(tonePcm, 48000, 1, false, 30, 0, -6);
        int gainPeak = 0;
        foreach (var s in gained) gainPeak = Math.Max(gainPeak, Math.Abs((int)s));
        // -20 dB plus -6 dB of gain should peak near -26 dBFS.
        Expect(Math.Abs(20 * Math.Log10(gainPeak / 32768.0) + 26) < 0.3, "a fixed gain of -6 dB on a -20 dB tone (" + gainPeak + ")");
        var loud = Shape(tonePcm, 48000, 1, false, 30, 0, 40);
        gainPeak = 0;
        foreach (var s in loud) gainPeak = Math.Max(gainPeak, Math.Abs((int)s));
        Expect(gainPeak <= 29490.3 && gainPeak > 27851.95, "a large gain stops at -1 dBFS (" + gainPeak + ")");
        var click = new short[576];
        // 576 samples (12 ms) that alternate in sign and decay. The click starts loud, so Shape
        // gives it no fade-in.
        for (int i = 0; i < click.Length; i++) click[i] = (short)(32000 * Math.Exp(-i / 60.0) * (i % 2 == 0 ? 1 : -1));
        var clickShaped = Shape(click, 48000, 1, true, 30, 0, -7);
        int clickPeak = 0;
        foreach (var s in clickShaped) clickPeak = Math.Max(clickPeak, Math.Abs((int)s));
        Expect(Math.Abs(20 * Math.Log10(clickPeak / 32000.0) + 7) < 0.5, "a click keeps its attack (peak " + Math.Round(20 * Math.Log10(clickPeak / 32000.0), 1) + " dB, wanted -7)");
        var afterSilence = new short[silence.Length + click.Length];
        Array.Copy(click, 0, afterSilence, silence.Length, click.Length);
        var afterShaped = Shape(afterSilence, 48000, 1, true, 30, 0, double.NaN);
        clickPeak = 0;
        foreach (var s in afterShaped) clickPeak = Math.Max(clickPeak, Math.Abs((int)s));
        // After silence, the 10 ms kept before the click fade in from 0, and the click itself
        // keeps its full peak.
        Expect(afterShaped[0] == 0 && clickPeak > 31000, "after silence: the kept 10 ms fade in, the click is untouched (" + clickPeak + ")");

        var stats = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "beep.wav", new double[] { 0.3, -22, -38 } },
            { "err.wav", new double[] { 0.5, -6, -24 } },
            { "note.wav", new double[] { 0.8, -8, -25 } },
            { "tick.wav", new double[] { 0.05, -20, -36 } },
            { "long.wav", new double[] { 2.4, -6, -24 } },
            { "whisper.wav", new double[] { 0.4, -30, -45 } }
        };
        var auditMap = new List<string[]>
        {
            new[] { ".Default", "beep.wav" },
            new[] { "SystemHand", "err.wav" },
            new[] { "Notification.Default", "note.wav|long.wav" },
            new[] { "Explorer/Navigating", "tick.wav" },
            new[] { "SystemAsterisk", "long.wav" },
            new[] { "DeviceConnect", "whisper.wav" },
            new[] { "Minimize", "nothing.wav" }
        };
        var found = new List<string>();
        foreach (var row in Audit(auditMap, stats)) found.Add(row[0] + ":" + row[1] + ":" + row[2]);
        var auditText = string.Join(" ", found);
        // Traced through Audit: beep peaks at -22, under -18, so it is quiet. long.wav runs 2.4 s
        // on a frequent event, so it is long. whisper peaks at -30 on an event that is not
        // must-hear, under -24, so it is quiet. tick and the rest pass.
        Expect(auditText == ".Default:beep.wav:quiet SystemAsterisk:long.wav:long DeviceConnect:whisper.wav:quiet", "audit: a quiet default beep, a long information sound, a whisper (" + auditText + ")");
        Expect(Audit(auditMap, new Dictionary<string, double[]>()).Count == 0, "audit of no sounds");

        var events = new List<string>();
        foreach (var row in NameMap(new[] { ".Default.wav", "SlyPilot_SlyTap~2.wav", "Explorer_Navigating.wav", "Error.wav", "Notification.Looping.Alarm2.wav", "DeviceConnect.wav" }))
            events.Add(row[0]);
        var eventText = string.Join(" ", events);

        var bellSound = new short[52800];
        for (int i = 4800; i < bellSound.Length; i++)
            bellSound[i] = (short)(30000 * Math.Exp(-(i - 4800) / 12000.0) * Math.Sin(Tau * 880 * i / 48000.0));
        var cue = CutCue(bellSound, 48000, 1, 170);
        int cuePeak = 0;
        foreach (var s in cue) cuePeak = Math.Max(cuePeak, Math.Abs((int)s));
        // 170 ms is 8160 frames counted from the first loud sample. The attack stays near full
        // level and the last sample fades to almost 0.
        Expect(cue.Length == 8160 && cuePeak > 28000 && Math.Abs((int)cue[cue.Length - 1]) < 30, "a cue: 170 ms from the first loud sample, its attack kept, faded to nothing (" + cue.Length + ", " + cuePeak + ", " + cue[cue.Length - 1] + ")");
        Expect(CutCue(new short[960], 48000, 1, 170).Length == 0 && CutCue(click, 48000, 1, 170).Length == click.Length, "a cue of silence is empty, of a sound shorter than the cue its whole length");
        Expect(eventText == ".Default SlyPilot/SlyTap Explorer/Navigating SystemHand Notification.Looping.Alarm2 DeviceConnect", "events from file names (" + eventText + ")");
        Expect(Decode(Encoding.UTF8.GetBytes("café")) == "café", "utf-8 decode");
        Console.WriteLine(fails == 0 ? "ok" : "failures: " + fails);
        return fails;
    }

    #endregion

    public class Entry
    {
        /// <summary>
        /// The entry's path inside its source, with slashes or backslashes as the source wrote it.
        /// </summary>
        public string Full;
        /// <summary>
        /// The declared size, which CopyCapped and ReadText enforce when they read.
        /// </summary>
        public long Size;
        /// <summary>
        /// Opens a new stream each time it is called. It is null when the data is not held, as for
        /// a tar entry skipped as too large.
        /// </summary>
        public Func<Stream> Open;
    }

    public class Source : IDisposable
    {
        public List<Entry> Entries = new List<Entry>();
        public string Kind = "";
        /// <summary>
        /// Archives that the entries' Open delegates still read from. They are closed only by
        /// Dispose.
        /// </summary>
        public List<IDisposable> Keep = new List<IDisposable>();
        public List<string> TempDirs = new List<string>();
        public List<string> TempFiles = new List<string>();

        /// <summary>
        /// Closes the kept archives, then deletes the temporary files and folders. Each step
        /// ignores its own errors, so one that fails does not stop the rest.
        /// </summary>
        public void Dispose()
        {
            foreach (var d in Keep)
            {
                try { d.Dispose(); } catch { }
            }
            foreach (var f in TempFiles)
            {
                try { File.Delete(f); } catch { }
            }
            foreach (var d in TempDirs)
            {
                try { Directory.Delete(d, true); } catch { }
            }
        }
    }

    class Item
    {
        /// <summary>
        /// The name the item is written under in the output folder. Converted audio gets .wav here.
        /// </summary>
        public string Out;
        public string Leaf;
        public Entry E;
        public bool Audio;
        /// <summary>
        /// True for audio that is not already a WAV, which Check decodes and rewrites instead of
        /// copying.
        /// </summary>
        public bool Convert;
    }

    public class WavInfo
    {
        public string Error;
        public int Format;
        public int Channels;
        public int Rate;
        public int Bits;
        public double Seconds;
        /// <summary>
        /// -200 means "not measured", for formats other than 16-bit PCM and for silence. Callers
        /// test against -199.
        /// </summary>
        public double PeakDb = -200;
        public double RmsDb = -200;
    }

    /// <summary>
    /// Signatures of the COM methods Decode calls through Vt. The object pointer is passed first,
    /// and an int return carries the HRESULT.
    /// </summary>
    delegate int VtGetType(IntPtr self, int stream, out IntPtr type);
    delegate int VtGetU32(IntPtr self, ref Guid key, out int v);
    delegate int VtLock(IntPtr self, out IntPtr data, out int max, out int cur);
    delegate int VtRead(IntPtr self, int stream, int ctl, out int actual, out int flags, out long ts, out IntPtr sample);
    delegate int VtRelease(IntPtr self);
    delegate int VtSetGuid(IntPtr self, ref Guid key, ref Guid v);
    delegate int VtSetSel(IntPtr self, int stream, bool sel);
    delegate int VtSetType(IntPtr self, int stream, IntPtr reserved, IntPtr type);
    delegate int VtSetU32(IntPtr self, ref Guid key, int v);
    delegate int VtToBuffer(IntPtr self, out IntPtr buffer);
    delegate int VtUnlock(IntPtr self);
}
