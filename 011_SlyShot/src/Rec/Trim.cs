using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Drawing = System.Drawing;

using System.IO;

namespace SlyShot.Rec
{
    // Result of copying one part of a recording to another file.
    sealed class TrimResult
    {
        public long Ms;
        public long StartMs;        // where the copied part really starts, in the original file's time
        public int Frames;
        public string Error = "";
    }

    // Editing a recording without decoding it.
    //
    // The picture was encoded exactly once - on the way in. Running it through a decoder and
    // encoding it again only makes it worse. So this takes samples out of one file and writes
    // them into another without ever asking either of them to show a picture.
    //
    // The one thing that has to be done by hand is the timing: each sample is moved back by the
    // time of the first picture kept, so the new file starts at zero.
    static class Trim
    {
        /// <summary>
        /// AnyStream makes ReadSample return whichever stream comes next in the file. The
        /// EndOfStream bit is set in the flags it returns.
        /// </summary>
        const uint AnyStream = 0xFFFFFFFE;
        const uint EndOfStream = 2;

        public static TrimResult Copy(string input, string output, long fromMs, long toMs)
        {
            TrimResult r = new TrimResult();
            Mf.Up();
            IMFSourceReader src = null;
            IMFSinkWriter sink = null;
            try
            {
                Mf.MFCreateSourceReaderFromURL(Path.GetFullPath(input), null, out src);
                // An existing output file is deleted first, so the new file is never mixed with an
                // old one.
                if (File.Exists(output)) File.Delete(output);
                Mf.MFCreateSinkWriterFromURL(Path.GetFullPath(output), IntPtr.Zero, null, out sink);

                var map = new Dictionary<uint, uint>();     // input stream -> output stream
                var video = new Dictionary<uint, bool>();
                // At most eight streams are looked at. The first index with no native type ends
                // the scan.
                for (uint i = 0; i < 8; i++)
                {
                    IMFMediaType mt;
                    if (src.GetNativeMediaType(i, 0, out mt) != 0) break;
                    Guid key = Mf.MF_MT_MAJOR_TYPE;
                    Guid major; mt.GetGUID(ref key, out major);
                    if (major != Mf.MFMediaType_Video && major != Mf.MFMediaType_Audio)
                    { src.SetStreamSelection(i, false); continue; }
                    // Each output stream takes the input's native type, so samples pass through
                    // without being decoded or encoded.
                    uint o; sink.AddStream(mt, out o);
                    map[i] = o; video[i] = major == Mf.MFMediaType_Video;
                    src.SetStreamSelection(i, true);
                    Marshal.ReleaseComObject(mt);
                }
                if (map.Count == 0) throw new Exception("nothing to copy");
                sink.BeginWriting();

                if (fromMs > 0)
                {
                    // This is a 24-byte PROPVARIANT holding a 64-bit time in 100 ns units: 1500 ms
                    // is written as 15,000,000.
                    IntPtr p = Marshal.AllocCoTaskMem(24);
                    try
                    {
                        for (int k = 0; k < 24; k++) Marshal.WriteByte(p, k, 0);
                        Marshal.WriteInt16(p, 0, 0x14);                 // VT_I8
                        Marshal.WriteInt64(p, 8, fromMs * 10000L);
                        Guid none = Guid.Empty;
                        src.SetCurrentPosition(ref none, p);
                    }
                    finally { Marshal.FreeCoTaskMem(p); }
                }

                long baseT = -1, endMs = toMs * 10000L, last = 0;
                var ended = new HashSet<uint>();
                while (ended.Count < map.Count)
                {
                    uint s, flags; long ts; IMFSample sam;
                    src.ReadSample(AnyStream, 0, out s, out flags, out ts, out sam);
                    // End of stream is recorded before the null check, because an end can arrive
                    // with no sample.
                    if ((flags & EndOfStream) != 0) ended.Add(s);
                    if (sam == null) continue;
                    try
                    {
                        // A stream that has passed toMs is ignored from then on, even if it keeps
                        // delivering.
                        if (!map.ContainsKey(s) || ended.Contains(s)) continue;
                        bool isVideo = video[s];
                        if (baseT < 0)
                        {
                            if (!isVideo) continue;             // start at a picture, not mid-voice
                            // StartMs is reported because the first picture after the seek need
                            // not fall exactly at fromMs.
                            baseT = ts; r.StartMs = ts / 10000;
                        }
                        // The first sample past toMs ends its stream. The loop stops once every
                        // mapped stream has ended.
                        if (ts > endMs) { ended.Add(s); continue; }
                        long t = ts - baseT;
                        // Audio that came before the first kept picture would have a negative
                        // time, so it is dropped.
                        if (t < 0) continue;
                        sam.SetSampleTime(t);
                        sink.WriteSample(map[s], sam);
                        if (isVideo)
                        {
                            r.Frames++;
                            long d; sam.GetSampleDuration(out d);
                            // The length is the end of the latest picture: a picture at 4.96 s
                            // lasting 40 ms gives 5000 ms.
                            last = Math.Max(last, t + d);
                        }
                    }
                    finally { Marshal.ReleaseComObject(sam); }
                }
                // Throwing here lands in the catch, which deletes the half-written output.
                if (r.Frames == 0) throw new Exception("no picture in that part");
                sink.Finalize_();
                r.Ms = last / 10000;
                return r;
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
                // The sink is released before the delete so the file is not held open. It is
                // nulled so finally does not release it twice.
                try { if (sink != null) { Marshal.ReleaseComObject(sink); sink = null; } } catch { }
                try { File.Delete(output); } catch { }
                return r;
            }
            finally
            {
                if (sink != null) Marshal.ReleaseComObject(sink);
                if (src != null) Marshal.ReleaseComObject(src);
                Mf.Down();
            }
        }

        public static string NewPath(string input, string what, string ext)
        {
            string d = Path.GetDirectoryName(input);
            string n = Path.GetFileNameWithoutExtension(input);
            string label = what == "" ? n : n + " " + what;
            string path = Path.Combine(d, label + ext);
            // "clip.mp4" with "trim" gives "clip trim.mp4", then "clip trim (2).mp4" if that file
            // exists.
            for (int k = 2; File.Exists(path); k++) path = Path.Combine(d, label + " (" + k + ")" + ext);
            return path;
        }
    }
}
