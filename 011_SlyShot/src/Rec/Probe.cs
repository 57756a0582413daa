/*
 * Reads recorded files back through Media Foundation source readers. Probe.Info reports size,
 * frame rate, duration and audio presence, and can also decode every video sample to count frames
 * and find the last timestamp. AudioStats decodes the first audio stream to 16-bit PCM and
 * measures loudness and zero-crossing rate inside a time window. FrameReader decodes video to
 * RGB32 and copies a single frame into a GDI+ bitmap, reading forward between nearby requests
 * instead of seeking each time. Each reader is wrapped in Mf.Up and Mf.Down. KeyLabels turns a
 * virtual-key code plus modifier flags into a label string, or null.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace SlyShot.Rec
{
    /// <summary>
    /// Frames and LastFrameMs stay zero unless Info was asked to count frames. W, H and Fps stay
    /// zero when the file has no readable video type.
    /// </summary>
    sealed class VideoInfo
    {
        public int W, H, Frames;
        public double Fps;
        public long Ms;
        public long LastFrameMs;
        public bool Audio;

        public override string ToString()
        {
            // The result is space-separated key=value pairs. Fps is rounded to two places with the
            // invariant culture, so 29.97 always prints with a dot.
            return "w=" + W + " h=" + H + " ms=" + Ms + " frames=" + Frames +
                " fps=" + Math.Round(Fps, 2).ToString(CultureInfo.InvariantCulture) +
                " last=" + LastFrameMs + " audio=" + (Audio ? 1 : 0);
        }
    }

    /// <summary>
    /// Facts about our own files, and a single frame decoded at (or just
    /// after) a given time.
    /// </summary>
    static class Probe
    {
        // a zeroed PROPVARIANT
        static IntPtr NewPropVariant()
        {
            // 24 bytes covers a PROPVARIANT on both 32-bit and 64-bit processes. Zeroing it leaves
            // the type tag at VT_EMPTY for the reader to fill in.
            IntPtr p = Marshal.AllocCoTaskMem(24);
            for (int i = 0; i < 24; i++) Marshal.WriteByte(p, i, 0);
            return p;
        }

        public static VideoInfo Info(string path, bool countFrames)
        {
            Mf.Up();
            IMFSourceReader r = null;
            try
            {
                // GetFullPath resolves a relative path against the current directory before Media
                // Foundation receives it.
                Mf.MFCreateSourceReaderFromURL(Path.GetFullPath(path), null, out r);
                var info = new VideoInfo();
                IMFMediaType vt;
                // The HRESULT is compared with zero rather than thrown, so a file without video
                // simply leaves W, H and Fps at zero.
                if (r.GetCurrentMediaType(Mf.FIRST_VIDEO_STREAM, out vt) == 0)
                {
                    Guid k = Mf.MF_MT_FRAME_SIZE;
                    ulong v;
                    vt.GetUINT64(ref k, out v);
                    info.W = (int)(v >> 32); info.H = (int)(uint)v;
                    // A missing or unreadable frame rate is swallowed here and leaves Fps at 0.
                    try
                    {
                        k = Mf.MF_MT_FRAME_RATE;
                        ulong fr;
                        vt.GetUINT64(ref k, out fr);
                        uint den = (uint)fr;
                        // For example, a rate of 30000/1001 gives 29.97. A zero denominator gives
                        // 0 instead of dividing.
                        info.Fps = den > 0 ? (double)(fr >> 32) / den : 0;
                    }
                    catch { }
                    Marshal.ReleaseComObject(vt);
                }
                IMFMediaType at;
                // If the first audio stream has a native type at index 0, the file counts as
                // having audio.
                if (r.GetNativeMediaType(Mf.FIRST_AUDIO_STREAM, 0, out at) == 0)
                {
                    info.Audio = true;
                    Marshal.ReleaseComObject(at);
                }
                // The duration comes back in 100-nanosecond units at offset 8 of the PROPVARIANT.
                // For example, 50,000,000 divided by 10000 gives 5000 ms.
                IntPtr pv = NewPropVariant();
                try
                {
                    Guid k = Mf.MF_PD_DURATION;
                    if (r.GetPresentationAttribute(Mf.MEDIASOURCE, ref k, pv) == 0)
                        info.Ms = Marshal.ReadInt64(pv, 8) / 10000;
                }
                finally { Marshal.FreeCoTaskMem(pv); }
                // Counting decodes every video sample in the file, so it costs roughly a full
                // decode pass.
                if (countFrames)
                {
                    // decode-only counting: selecting just video and reading to
                    // the end tells how many frames exist and where the last one lands
                    r.SetStreamSelection(Mf.MF_SOURCE_READER_ALL_STREAMS, false);
                    r.SetStreamSelection(Mf.FIRST_VIDEO_STREAM, true);
                    for (;;)
                    {
                        uint flags;
                        long ts;
                        IMFSample s;
                        uint idx;
                        // A call can return a null sample together with flags, so the sample and
                        // the end-of-stream flag are checked separately.
                        r.ReadSample(Mf.FIRST_VIDEO_STREAM, 0, out idx, out flags, out ts, out s);
                        if (s != null)
                        {
                            info.Frames++;
                            info.LastFrameMs = ts / 10000;
                            Marshal.ReleaseComObject(s);
                        }
                        if ((flags & Mf.MF_SOURCE_READERF_ENDOFSTREAM) != 0) break;
                    }
                }
                return info;
            }
            finally
            {
                // The reader is released and Down runs even when an exception is thrown. Info has
                // no catch, so the exception still reaches the caller.
                if (r != null) Marshal.ReleaseComObject(r);
                Mf.Down();
            }
        }

        /// <summary>rms amplitude + zero-crossing frequency of the audio
        /// track between two instants</summary>
        public static string AudioStats(string path, long fromMs, long toMs)
        {
            Mf.Up();
            IMFSourceReader r = null;
            try
            {
                Mf.MFCreateSourceReaderFromURL(Path.GetFullPath(path), null, out r);
                // Deselecting everything except audio keeps the reader from decoding video while
                // it reads.
                r.SetStreamSelection(Mf.MF_SOURCE_READER_ALL_STREAMS, false);
                r.SetStreamSelection(Mf.FIRST_AUDIO_STREAM, true);
                // decode straight to 16-bit PCM instead of guessing the stream's layout
                IMFMediaType want;
                Mf.MFCreateMediaType(out want);
                Guid k = Mf.MF_MT_MAJOR_TYPE; Guid v = Mf.MFMediaType_Audio;
                want.SetGUID(ref k, ref v);
                k = Mf.MF_MT_SUBTYPE; v = Mf.MFAudioFormat_PCM;
                want.SetGUID(ref k, ref v);
                // Only the bit depth is fixed here. The sample rate and channel count are whatever
                // the reader settles on, and they are read back from fmt below.
                k = Mf.MF_MT_AUDIO_BITS_PER_SAMPLE; want.SetUINT32(ref k, 16);
                r.SetCurrentMediaType(Mf.FIRST_AUDIO_STREAM, IntPtr.Zero, want);
                IMFMediaType fmt;
                r.GetCurrentMediaType(Mf.FIRST_AUDIO_STREAM, out fmt);
                k = Mf.MF_MT_AUDIO_SAMPLES_PER_SECOND; uint rate;
                fmt.GetUINT32(ref k, out rate);
                k = Mf.MF_MT_AUDIO_NUM_CHANNELS; uint chans;
                fmt.GetUINT32(ref k, out chans);

                double sumsq = 0;
                long n = 0, crossings = 0;
                short prev = 0;
                for (;;)
                {
                    uint flags;
                    long ts;
                    IMFSample s;
                    uint idx;
                    r.ReadSample(Mf.FIRST_AUDIO_STREAM, 0, out idx, out flags, out ts, out s);
                    if (s != null)
                    {
                        IMFMediaBuffer b;
                        s.ConvertToContiguousBuffer(out b);
                        IntPtr p; uint maxLen, len;
                        b.Lock(out p, out maxLen, out len);
                        // Each frame holds one 16-bit sample per channel. For example, 4096 bytes
                        // of stereo is 1024 frames. If chans is 0, the division throws, and the
                        // catch turns that into the error string.
                        int frames = (int)(len / (2 * chans));
                        for (int i = 0; i < frames; i++)
                        {
                            // ts is in 100-ns units, and each frame's offset is truncated to whole
                            // ms. For example, at 48000 Hz, frame 24000 lands 500 ms after the
                            // buffer start.
                            long msi = ts / 10000 + (long)i * 1000 / rate;
                            if (msi < fromMs || msi > toMs) continue;
                            // Only the first channel of each frame is read, at byte offset i *
                            // chans * 2.
                            short sample = Marshal.ReadInt16(p, i * (int)chans * 2);
                            sumsq += (double)sample * sample;
                            n++;
                            // Zero counts as non-negative. prev carries across buffers and starts
                            // at 0, so a first sample that is negative already counts as one
                            // crossing.
                            if ((prev < 0 && sample >= 0) || (prev >= 0 && sample < 0)) crossings++;
                            prev = sample;
                        }
                        b.Unlock();
                        Marshal.ReleaseComObject(b);
                        Marshal.ReleaseComObject(s);
                        // Reading stops after the first buffer that starts past toMs. Without
                        // this, the reader would decode to the end of the file.
                        if (ts / 10000 > toMs) break;
                    }
                    if ((flags & Mf.MF_SOURCE_READERF_ENDOFSTREAM) != 0) break;
                }
                double rms = n > 0 ? Math.Sqrt(sumsq / n) : 0;
                // Each full cycle crosses zero twice. For example, 2000 crossings over 48000
                // samples at 48000 Hz (one second) gives 1000 Hz.
                double hz = n > 0 ? (crossings / 2.0) / ((double)n / rate) : 0;
                return "arms=" + Math.Round(rms) + " ahz=" + Math.Round(hz) +
                    " arate=" + rate + " asamples=" + n;
            }
            catch (Exception e)
            {
                // Spaces in the message become underscores, so the result stays a space-separated
                // key=value line.
                return "arms=0 ahz=0 aerror=" + e.Message.Replace(' ', '_');
            }
            finally
            {
                if (r != null) Marshal.ReleaseComObject(r);
                Mf.Down();
            }
        }

        /// <summary>
        /// This opens a fresh reader for each call. FrameReader is the way to fetch several frames
        /// from one open file.
        /// </summary>
        public static Bitmap Frame(string path, long ms)
        {
            using (var fr = new FrameReader(path))
                return fr.At(ms);
        }
    }

    /// <summary>One opened file, many frames — the reader stays open so
    /// nearby requests can read forward instead of reopening and seeking.</summary>
    sealed class FrameReader : IDisposable
    {
        /// <summary>
        /// fw and fh come from the negotiated output type. lastMs is the timestamp of the last
        /// sample read, and -1 means the position is unknown, so the next At call seeks.
        /// </summary>
        IMFSourceReader r;
        readonly int fw, fh;
        int stride;
        long lastMs = -1;

        public FrameReader(string path)
        {
            Mf.Up();
            IMFAttributes attrs;
            Mf.MFCreateAttributes(out attrs, 1);
            // Video processing lets the reader convert decoder output into the RGB32 subtype
            // requested below.
            Guid k = Mf.MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING;
            attrs.SetUINT32(ref k, 1);
            Mf.MFCreateSourceReaderFromURL(Path.GetFullPath(path), attrs, out r);
            IMFMediaType want;
            Mf.MFCreateMediaType(out want);
            Guid major = Mf.MF_MT_MAJOR_TYPE; Guid video = Mf.MFMediaType_Video;
            want.SetGUID(ref major, ref video);
            Guid sub = Mf.MF_MT_SUBTYPE; Guid rgb32 = Mf.MFVideoFormat_RGB32;
            want.SetGUID(ref sub, ref rgb32);
            r.SetCurrentMediaType(Mf.FIRST_VIDEO_STREAM, IntPtr.Zero, want);
            r.SetStreamSelection(Mf.MF_SOURCE_READER_ALL_STREAMS, false);
            r.SetStreamSelection(Mf.FIRST_VIDEO_STREAM, true);
            IMFMediaType got;
            r.GetCurrentMediaType(Mf.FIRST_VIDEO_STREAM, out got);
            Guid fs = Mf.MF_MT_FRAME_SIZE;
            ulong sz;
            got.GetUINT64(ref fs, out sz);
            fw = (int)(sz >> 32); fh = (int)(uint)sz;
            // fw * 4 is the fallback when the type carries no default stride. A bottom-up layout
            // stores a negative stride as uint, and the int cast restores it: 0xFFFFF100 becomes
            // -3840.
            stride = fw * 4;
            try
            {
                Guid dk = Mf.MF_MT_DEFAULT_STRIDE; uint ds;
                got.GetUINT32(ref dk, out ds);
                stride = (int)ds;
            }
            catch { }
        }

        /// <summary>
        /// Returns the first frame at or after ms minus half a millisecond. If the stream ends
        /// first, it returns the last frame read. It returns null if no sample arrives at all.
        /// </summary>
        public Bitmap At(long ms)
        {
            // seek only when going backwards, back to the last frame, or far ahead;
            // otherwise keep reading forward from where the previous call stopped
            if (lastMs < 0 || ms <= lastMs || ms - lastMs > 1500)
            {
                IntPtr pv = Marshal.AllocCoTaskMem(24);
                try
                {
                    for (int i = 0; i < 24; i++) Marshal.WriteByte(pv, i, 0);
                    Marshal.WriteInt16(pv, 0, 20); // VT_I8
                    // Negative times clamp to 0. Guid.Empty as the time format means the position
                    // is in 100-ns units.
                    Marshal.WriteInt64(pv, 8, Math.Max(0, ms) * 10000);
                    Guid zero = Guid.Empty;
                    r.SetCurrentPosition(ref zero, pv);
                }
                finally { Marshal.FreeCoTaskMem(pv); }
            }
            // The target is half a millisecond early, to absorb timestamp rounding. For example,
            // ms 1000 gives 9,995,000.
            long target = ms * 10000 - 5000;
            IMFSample best = null;
            bool reached = false;
            for (;;)
            {
                uint flags;
                long ts;
                IMFSample s;
                uint idx;
                r.ReadSample(Mf.FIRST_VIDEO_STREAM, 0, out idx, out flags, out ts, out s);
                if (s != null)
                {
                    // Only the newest sample is kept and the previous one is released, so at end
                    // of stream best holds the final frame.
                    if (best != null) Marshal.ReleaseComObject(best);
                    best = s;
                    lastMs = ts / 10000;
                    if (ts >= target) { reached = true; break; }
                }
                if ((flags & Mf.MF_SOURCE_READERF_ENDOFSTREAM) != 0) break;
            }
            // The reader is now at the end, so lastMs is cleared to force the next call to seek.
            if (!reached) lastMs = -1;
            if (best == null) return null;
            IMFMediaBuffer b;
            best.ConvertToContiguousBuffer(out b);
            IntPtr p; uint maxLen, len;
            b.Lock(out p, out maxLen, out len);
            int s2 = stride;
            // When the buffer length divides evenly by height and gives at least fw * 4 bytes, the
            // real row pitch is taken from the buffer, keeping the sign of the stride. For
            // example, 8,847,360 bytes over 1080 rows gives 8192 rather than 7680.
            if (fh > 0 && len % (uint)fh == 0 && (long)(len / (uint)fh) >= fw * 4)
                s2 = (s2 < 0 ? -1 : 1) * (int)(len / (uint)fh);
            var bmp = new Bitmap(fw, fh, PixelFormat.Format32bppRgb);
            var data = bmp.LockBits(new Rectangle(0, 0, fw, fh), ImageLockMode.WriteOnly, bmp.PixelFormat);
            for (int row = 0; row < fh; row++)
            {
                // A negative pitch means rows are stored bottom-up, so output row 0 is read from
                // the buffer's last row.
                IntPtr src = s2 >= 0 ? IntPtr.Add(p, row * s2)
                                     : IntPtr.Add(p, (fh - 1 - row) * -s2);
                // Each call copies exactly fw * 4 bytes of one row and skips any padding on either
                // side.
                Mf.MFCopyImage(data.Scan0 + row * data.Stride, data.Stride, src, Math.Abs(s2), (uint)(fw * 4), 1);
            }
            bmp.UnlockBits(data);
            b.Unlock();
            Marshal.ReleaseComObject(b);
            Marshal.ReleaseComObject(best);
            return bmp;
        }

        public void Dispose()
        {
            // Clearing r makes a second Dispose do nothing, so Mf.Down runs only once per reader.
            if (r != null) { Marshal.ReleaseComObject(r); r = null; Mf.Down(); }
        }
    }

    /// <summary>
    /// Readable labels for keys and key combinations; null where no usable
    /// label exists.
    /// </summary>
    static class KeyLabels
    {
        [DllImport("user32.dll")]
        static extern uint MapVirtualKey(uint code, uint type);

        /// <summary>
        /// For these codes, For returns null whatever the flags are.
        /// </summary>
        static bool IsModifier(int vk)
        {
            return vk == 0x10 || vk == 0x11 || vk == 0x12 ||
                vk == 0xA0 || vk == 0xA1 || vk == 0xA2 || vk == 0xA3 || vk == 0xA4 || vk == 0xA5 ||
                vk == 0x5B || vk == 0x5C;
        }

        static string Special(int vk)
        {
            switch (vk)
            {
                case 0x0D: return "Enter";
                case 0x1B: return "Esc";
                case 0x2E: return "Delete";
                case 0x25: return "Left";
                case 0x26: return "Up";
                case 0x27: return "Right";
                case 0x28: return "Down";
                case 0x24: return "Home";
                case 0x23: return "End";
                case 0x21: return "Page Up";
                case 0x22: return "Page Down";
            }
            // The range maps 0x70 to F1 and 0x87 to F24.
            if (vk >= 0x70 && vk <= 0x87) return "F" + (vk - 0x6F);
            return null;
        }

        // letters, digits and a fixed set of named keys; anything else is
        // named by the character the current layout maps it to
        static string Name(int vk)
        {
            string s = Special(vk);
            if (s != null) return s;
            // Letter and digit codes equal their uppercase ASCII character. For example, 0x41
            // gives "A" and 0x35 gives "5".
            if ((vk >= 0x41 && vk <= 0x5A) || (vk >= 0x30 && vk <= 0x39)) return ((char)vk).ToString();
            switch (vk)
            {
                case 0x09: return "Tab";
                case 0x20: return "Space";
                case 0x08: return "Backspace";
                case 0x2D: return "Insert";
                case 0x2C: return "Print Screen";
            }
            // 0x60 through 0x69 become "Num 0" through "Num 9".
            if (vk >= 0x60 && vk <= 0x69) return "Num " + (vk - 0x60);
            // The result is masked to its low 15 bits and used as a character. Anything below
            // 0x20, including 0 when nothing maps, gives no name.
            uint ch = MapVirtualKey((uint)vk, 2) & 0x7FFF;
            if (ch < 0x20) return null;
            return ((char)ch).ToString().ToUpperInvariant();
        }

        public static string For(int vk, bool ctrl, bool alt, bool shift, bool win)
        {
            if (IsModifier(vk)) return null;
            // AltGr arrives as Ctrl+Alt together with a real character, so
            // Ctrl+Alt on such keys is refused rather than named.
            string special = Special(vk);
            // This is true for every key outside Special and the five names listed, letters and
            // digits included. So Ctrl+Alt without Win returns null for, say, 0x41 as well.
            bool punctuation = special == null && vk != 0x09 && vk != 0x20 && vk != 0x08 && vk != 0x2D && vk != 0x2C;
            if (ctrl && alt && !win && punctuation) return null;
            // Prefixes always come in the order Ctrl, Alt, Win, Shift. For example, Ctrl and Shift
            // with 0x41 give "Ctrl+Shift+A".
            if (ctrl || alt || win)
            {
                string n = Name(vk);
                if (n == null) return null;
                var b = new System.Text.StringBuilder();
                if (ctrl) b.Append("Ctrl+");
                if (alt) b.Append("Alt+");
                if (win) b.Append("Win+");
                if (shift) b.Append("Shift+");
                return b.Append(n).ToString();
            }
            // Without Ctrl, Alt or Win, only Special keys get a label. For example, Shift with
            // 0x70 gives "Shift+F1", while a plain 0x41 gives null.
            if (special == null) return null;
            return (shift ? "Shift+" : "") + special;
        }
    }
}
