using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;

namespace SlyHead {
    // A SoftwareBitmap's memory, read where it lies: the COM interface behind its buffer reference.
    [ComImport, Guid("5B0D3235-4DBA-4D44-865E-8F1D0E4FD04D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal unsafe interface IMemoryBufferByteAccess {
        void GetBuffer(out byte* buffer, out uint capacity);
    }

    // The camera, and the face on it. Each frame is read as brightness alone (one byte a pixel).
    // The face is looked for in the whole picture; once found, a patch of it (the eyes and the
    // nose) is followed from frame to frame, and where it is is the head's position. With a
    // reference (taken at calibration) the patch is put back where the face looks as it did then,
    // so that it does not creep. The eyebrows and the mouth are measured from where the face is.
    // With Sim the camera is made up: it draws its own face, so all of this runs without one.
    internal sealed class Cam : IDisposable {
        // The ways of asking the camera for frames: the frame reader's subtype (NV12 or BGRA8), or
        // whatever the camera sends, converted here. One that gives only black tells which.
        public static readonly string[] Ways = { "NV12", "BGRA8", "its own format" };

        public bool Sim, SimBlack, SimBrows, SimBrowsLong;
        public int SimLum = -1;                 // the made-up picture's mean brightness, -1 as drawn
        public int WantW = 1280;                // the width to ask the camera for

        public string Desc = "";                // the camera's name, then what it sends
        public int Width;
        public double Lum = -1, Contrast = -1;  // the picture's mean brightness and its spread, 0-255
        public int MaxY;                        // its brightest pixel
        public string LastFormat = "";
        public double ProcMs;                   // the time spent finding the face in the last frame
        public double Mouth = -1, MouthBase = -1;
        public double Brow, Brow2, BrowMean = -1;
        public int BrowFound;                   // how many brows were seen (0 to 2)
        public int Detects, Losses, PutBacks;
        public bool Anchored;                   // this frame's position came from a fresh find, not a follow
        // Set by the engine while the head keeps still: only then is the patch put back, so that a
        // put-back never takes part of a move away.
        public volatile bool NearCentre = true;

        private MediaCapture mc;
        private MediaFrameReader reader;
        private TimeSpan? lastTime;
        private byte[] y = new byte[0];         // the picture
        private int w, h;
        private readonly Dictionary<int, byte[]> small = new Dictionary<int, byte[]>();
        private Stopwatch clock;
        private long simNext;
        private uint seed = 12345;

        // A patch of the picture to find again: its pixels at full size and at 1/F size, their
        // mean spread (Dev), and where the face's centre is from its top-left corner.
        private sealed class Patch {
            public byte[] T, C;
            public int W, H, F;
            public double Ox, Oy, Dev;
        }
        private Patch tpl, refP;
        private double px, py, faceW;           // the face's centre and width, in pixels
        private int sinceRef;
        private double browBase = -1;

        private void Size(int nw, int nh) {
            if (nw == w && nh == h) return;
            w = nw; h = nh; y = new byte[w * h];
        }

        // ---- The camera ----------------------------------------------------
        private static bool Colour(MediaFrameSourceInfo si) {
            return si.SourceKind == MediaFrameSourceKind.Color && (si.MediaStreamType == MediaStreamType.VideoPreview
                || si.MediaStreamType == MediaStreamType.VideoRecord);
        }

        // The made-up camera, or the first colour camera Windows lists, read the first way that
        // starts.
        public void Open() {
            if (Sim) {
                Size(640, 360); Width = 640;
                Desc = "made-up camera, 640x360";
                clock = Stopwatch.StartNew();
                return;
            }
            Exception last = new Exception("no camera found");
            foreach (var g in Rt.Op(MediaFrameSourceGroup.FindAllAsync(), 10000))
                foreach (var si in g.SourceInfos) {
                    if (!Colour(si)) continue;
                    for (int way = 0; way < Ways.Length; way++) {
                        try { OpenStream(g, si, WantW, way); return; }
                        catch (Exception e) { last = e; Close(); }
                    }
                }
            throw last;
        }

        // Opens one source of a camera at the narrowest format at least want wide (or the widest
        // there is), read the given way.
        public void OpenStream(MediaFrameSourceGroup g, MediaFrameSourceInfo si, int want, int way) {
            mc = new MediaCapture();
            Rt.Act(mc.InitializeAsync(new MediaCaptureInitializationSettings {
                SourceGroup = g, SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu, StreamingCaptureMode = StreamingCaptureMode.Video }), 10000);
            MediaFrameSource src = mc.FrameSources[si.Id];
            MediaFrameFormat best = null;
            foreach (var f in src.SupportedFormats) {
                if (f.VideoFormat == null) continue;
                long fw = f.VideoFormat.Width, bw = best != null ? best.VideoFormat.Width : -1;
                if (best == null || (fw >= want ? bw < want || fw < bw : bw < want && fw > bw)) best = f;
            }
            if (best != null) Rt.Act(src.SetFormatAsync(best), 5000);
            reader = way < 2 ? Rt.Op(mc.CreateFrameReaderAsync(src, Ways[way]), 5000) : Rt.Op(mc.CreateFrameReaderAsync(src), 5000);
            MediaFrameReaderStartStatus st = Rt.Op(reader.StartAsync(), 5000);
            if (st != MediaFrameReaderStartStatus.Success) throw new Exception("the frame reader did not start: " + st);
            Width = best != null ? (int)best.VideoFormat.Width : want;
            Desc = (si.DeviceInformation != null ? si.DeviceInformation.Name : g.DisplayName)
                + (best != null ? ", " + best.VideoFormat.Width + "x" + best.VideoFormat.Height + " " + best.Subtype : "")
                + ", read as " + Ways[way];
        }

        private void Close() {
            if (reader != null) { try { Rt.Act(reader.StopAsync(), 2000); } catch (Exception) { } reader.Dispose(); reader = null; }
            if (mc != null) { mc.Dispose(); mc = null; }
        }

        public void Dispose() { Close(); }

        // Reads the newest frame, if there is one not read before.
        public bool Sample() {
            if (Sim) return SimFrame();
            if (reader == null) return false;
            using (MediaFrameReference fr = reader.TryAcquireLatestFrame()) {
                if (fr == null || fr.VideoMediaFrame == null || fr.VideoMediaFrame.SoftwareBitmap == null) return false;
                if (fr.SystemRelativeTime == lastTime) return false;
                lastTime = fr.SystemRelativeTime;
                SoftwareBitmap sb = fr.VideoMediaFrame.SoftwareBitmap;
                BitmapPixelFormat pf = sb.BitmapPixelFormat;
                LastFormat = pf + " " + sb.PixelWidth + "x" + sb.PixelHeight;
                if (pf == BitmapPixelFormat.Nv12 || pf == BitmapPixelFormat.Yuy2 || pf == BitmapPixelFormat.Bgra8 || pf == BitmapPixelFormat.Gray8) Luma(sb);
                else using (SoftwareBitmap gray = SoftwareBitmap.Convert(sb, BitmapPixelFormat.Gray8)) Luma(gray);
            }
            Fresh();
            return true;
        }

        // The brightness of every pixel: NV12's first plane and Gray8 are it already, YUY2 has it
        // in every other byte, BGRA8 is weighed as the eye sees it.
        private unsafe void Luma(SoftwareBitmap sb) {
            Size(sb.PixelWidth, sb.PixelHeight);
            BitmapPixelFormat pf = sb.BitmapPixelFormat;
            using (BitmapBuffer bb = sb.LockBuffer(BitmapBufferAccessMode.Read))
            using (IMemoryBufferReference r = bb.CreateReference()) {
                BitmapPlaneDescription pd = bb.GetPlaneDescription(0);
                byte* p; uint cap;
                ((IMemoryBufferByteAccess)r).GetBuffer(out p, out cap);
                for (int j = 0; j < h; j++) {
                    byte* row = p + pd.StartIndex + j * pd.Stride;
                    int o = j * w;
                    if (pf == BitmapPixelFormat.Bgra8)
                        for (int i = 0; i < w; i++) y[o + i] = (byte)((row[4 * i] * 29 + row[4 * i + 1] * 150 + row[4 * i + 2] * 77) >> 8);
                    else if (pf == BitmapPixelFormat.Yuy2)
                        for (int i = 0; i < w; i++) y[o + i] = row[2 * i];
                    else
                        for (int i = 0; i < w; i++) y[o + i] = row[i];
                }
            }
        }

        // A new picture: what was worked out from the last one is dropped, and its brightness is
        // measured (every other pixel each way).
        private void Fresh() {
            small.Clear();
            long sum = 0, sq = 0; int n = 0, max = 0;
            for (int j = 0; j < h; j += 2)
                for (int i = 0; i < w; i += 2) { int v = y[j * w + i]; sum += v; sq += v * v; n++; if (v > max) max = v; }
            if (n == 0) return;
            Lum = sum / (double)n;
            Contrast = Math.Sqrt(Math.Max(0, sq / (double)n - Lum * Lum));
            MaxY = max;
        }

        // ---- The made-up camera --------------------------------------------
        // A face, held still at first, that in each round of eight seconds turns one way (left,
        // right, up, down in turn: its image moves right, left, up, down), holds it for two
        // seconds and comes back. With SimBrows the eyebrows go up 1.5 s into each round, for
        // 0.4 s (1.2 s with SimBrowsLong). Thirty frames a second.
        private bool SimFrame() {
            long t = clock.ElapsedMilliseconds;
            if (t < simNext) return false;
            simNext = t + 33;
            long u = t % 8000;
            int dir = (int)(t / 8000 % 4);
            double a = u < 3000 ? 0 : u < 3600 ? Ease((u - 3000) / 600.0) : u < 5600 ? 1 : u < 6200 ? 1 - Ease((u - 5600) / 600.0) : 0;
            double fw = w * 0.22;
            double dx = dir == 0 ? 0.12 : dir == 1 ? -0.12 : 0, dy = dir == 2 ? -0.08 : dir == 3 ? 0.08 : 0;
            // and the little sway of a head held still
            Draw(w / 2.0 + (a * dx + 0.004 * Math.Sin(t * 0.002)) * fw, h / 2.0 + (a * dy + 0.003 * Math.Cos(t * 0.0017)) * fw, fw,
                SimBrows && u >= 1500 && u < (SimBrowsLong ? 2700 : 1900));
            // The sensor's noise, a level or two.
            for (int i = 0; i < y.Length; i++) {
                seed = seed * 1664525 + 1013904223;
                int v = y[i] + (int)((seed >> 24) % 5) - 2;
                y[i] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
            }
            if (SimBlack) Array.Clear(y, 0, y.Length);
            Fresh();
            if (!SimBlack && SimLum >= 0 && Lum > 0) {
                double k = SimLum / Lum;
                for (int i = 0; i < y.Length; i++) y[i] = (byte)Math.Min(255, y[i] * k + 0.5);
                Fresh();
            }
            LastFormat = "Gray8 " + w + "x" + h + " (made up)";
            return true;
        }

        private static double Ease(double f) { return (1 - Math.Cos(Math.PI * f)) / 2; }

        // The made-up face: the background, the face, and on it the eyes, the brows (higher when
        // raised), the nostrils and the mouth, with soft edges so that a move of part of a pixel
        // shows.
        private void Draw(double cx, double cy, double fw, bool browsUp) {
            for (int i = 0; i < y.Length; i++) y[i] = 55;
            Blob(cx, cy, 0.5 * fw, 0.65 * fw, 175);
            for (int s = -1; s <= 1; s += 2) {
                Blob(cx + s * 0.2 * fw, cy - 0.1 * fw, 0.07 * fw, 0.035 * fw, 45);
                Blob(cx + s * 0.2 * fw, cy - (browsUp ? 0.30 : 0.22) * fw, 0.11 * fw, 0.02 * fw, 70);
                Blob(cx + s * 0.04 * fw, cy + 0.12 * fw, 0.025 * fw, 0.015 * fw, 90);
            }
            Blob(cx, cy + 0.3 * fw, 0.15 * fw, 0.025 * fw, 80);
        }

        // An ellipse of one brightness, its edge blended over about a pixel and a half.
        private void Blob(double cx, double cy, double a, double b, int v) {
            int x0 = Math.Max(0, (int)(cx - a - 2)), x1 = Math.Min(w - 1, (int)(cx + a + 2));
            int y0 = Math.Max(0, (int)(cy - b - 2)), y1 = Math.Min(h - 1, (int)(cy + b + 2));
            for (int j = y0; j <= y1; j++)
                for (int i = x0; i <= x1; i++) {
                    double qx = (i - cx) / a, qy = (j - cy) / b, f = Math.Sqrt(qx * qx + qy * qy), cov = 1;
                    // (f - 1) over the slope of f is about the distance to the edge, in pixels
                    if (f >= 0.5) cov = Math.Max(0, Math.Min(1, 0.5 - (f - 1) * f / Math.Sqrt(qx * qx / (a * a) + qy * qy / (b * b)) / 1.5));
                    if (cov > 0) { int k = j * w + i; y[k] = (byte)(y[k] + (v - y[k]) * cov + 0.5); }
                }
        }

        // ---- The face --------------------------------------------------------
        // The next frame: false when there is none yet. ok says whether there is a face in it;
        // ex, ey are its centre and fw its width, in pixels.
        public bool Next(out bool ok, out double ex, out double ey, out double fw) {
            ok = false; ex = ey = fw = 0;
            if (!Sample()) return false;
            Stopwatch sw = Stopwatch.StartNew();
            ok = Find();
            if (ok) { ex = px; ey = py; fw = faceW; Features(); }
            ProcMs = sw.Elapsed.TotalMilliseconds;
            return true;
        }

        // Forgets the face, so that it is looked for afresh.
        public void Forget() { tpl = null; }

        // Where the face is now is the reference: how it looks, how high the brows are, how the
        // mouth is.
        public void SetReference() {
            if (tpl == null) return;
            refP = Take(px, py, faceW) ?? refP; sinceRef = 0;
            browBase = Brow; MouthBase = Mouth;
        }

        // Follows the patch from the last frame; a patch that no longer matches is the face lost,
        // and then the face is looked for in the whole picture.
        private bool Find() {
            Anchored = false;
            if (tpl != null) {
                double mx, my;
                double e = Match(tpl, px, py, Math.Max(8, 0.25 * faceW), out mx, out my);
                if (e < 0 || e > 0.6 * tpl.Dev + 6) { tpl = null; Losses++; }
                else {
                    px = mx; py = my;
                    // The face has changed from the patch (it turned, the light changed): the patch
                    // is taken again where it is now.
                    if (e > 0.3 * tpl.Dev + 3) tpl = Take(px, py, faceW) ?? tpl;
                    if (refP != null && NearCentre && ++sinceRef >= 15) { sinceRef = 0; PutBack(); }
                    return true;
                }
            }
            double cx, cy, fw;
            if (!Detect(out cx, out cy, out fw)) return false;
            Patch p = Take(cx, cy, fw);
            if (p == null) return false;
            tpl = p; px = cx; py = cy; faceW = fw;
            Detects++; Anchored = true; browBase = -1;
            return true;
        }

        // Where the reference matches well near the patch, and not where the patch is, the patch
        // has crept: it is put back.
        private void PutBack() {
            double mx, my;
            double e = Match(refP, px, py, Math.Max(3, 0.1 * faceW), out mx, out my);
            if (e < 0 || e > 0.3 * refP.Dev + 3 || Math.Abs(mx - px) + Math.Abs(my - py) < 1) return;
            px = mx; py = my;
            tpl = Take(px, py, faceW) ?? tpl;
            Anchored = true; PutBacks++;
        }

        // The patch round a face centred at (cx, cy), fw wide: 0.6 of its width across, from just
        // under the brows to the nostrils. Null when it is not all in the picture.
        private Patch Take(double cx, double cy, double fw) {
            int f = fw >= 200 ? 4 : 2;
            int pw = Math.Max(4 * f, (int)(fw * 0.6) / f * f), ph = Math.Max(4 * f, (int)(fw * 0.36) / f * f);
            int x0 = (int)Math.Round(cx) - pw / 2, y0 = (int)Math.Round(cy) - ph / 2;
            if (x0 < 0 || y0 < 0 || x0 + pw > w || y0 + ph > h) return null;
            Patch p = new Patch { T = new byte[pw * ph], W = pw, H = ph, F = f, Ox = cx - x0, Oy = cy - y0 };
            for (int j = 0; j < ph; j++) Buffer.BlockCopy(y, (y0 + j) * w + x0, p.T, j * pw, pw);
            double mean = 0, dev = 0;
            foreach (byte b in p.T) mean += b;
            mean /= p.T.Length;
            foreach (byte b in p.T) dev += Math.Abs(b - mean);
            p.Dev = dev / p.T.Length;
            p.C = Shrink(p.T, pw, ph, f);
            return p;
        }

        // The picture at 1/f size, each pixel the mean of f x f.
        private static byte[] Shrink(byte[] src, int sw, int sh, int f) {
            int nw = sw / f, nh = sh / f;
            byte[] d = new byte[nw * nh];
            for (int j = 0; j < nh; j++)
                for (int i = 0; i < nw; i++) {
                    int s = 0;
                    for (int b = 0; b < f; b++) for (int a = 0; a < f; a++) s += src[(j * f + b) * sw + i * f + a];
                    d[j * nw + i] = (byte)(s / (f * f));
                }
            return d;
        }

        private byte[] Small(int f) {
            byte[] s;
            if (!small.TryGetValue(f, out s)) small[f] = s = Shrink(y, w, h, f);
            return s;
        }

        // The sum of squared differences of patch t (tw x th) laid on picture img (iw x ih) with
        // its top-left at (x, y): -1 when it does not fit. Past limit (when not -1) it stops.
        private static long Ssd(byte[] img, int iw, int ih, byte[] t, int tw, int th, int x, int y, long limit) {
            if (x < 0 || y < 0 || x + tw > iw || y + th > ih) return -1;
            long s = 0;
            for (int j = 0; j < th; j++) {
                int a = (y + j) * iw + x, b = j * tw;
                for (int i = 0; i < tw; i++) { int d = img[a + i] - t[b + i]; s += d * d; }
                if (limit >= 0 && s > limit) return s;
            }
            return s;
        }

        // Finds patch p within r pixels of where its face centre would be at (cx, cy): first at
        // 1/F size, then at full size round the best of that, then between pixels. The face's
        // centre found goes in (mx, my); the answer is how far the patch is from the picture
        // there (the root of the mean squared difference), or -1 when it fits nowhere.
        private double Match(Patch p, double cx, double cy, double r, out double mx, out double my) {
            mx = cx; my = cy;
            int f = p.F, cw = p.W / f, ch = p.H / f;
            byte[] s = Small(f);
            int ex = (int)Math.Round((cx - p.Ox) / f), ey = (int)Math.Round((cy - p.Oy) / f), rc = (int)Math.Ceiling(r / f);
            long best = -1; int bx = 0, by = 0;
            for (int j = -rc; j <= rc; j++)
                for (int i = -rc; i <= rc; i++) {
                    long d = Ssd(s, w / f, h / f, p.C, cw, ch, ex + i, ey + j, best);
                    if (d >= 0 && (best < 0 || d < best)) { best = d; bx = ex + i; by = ey + j; }
                }
            if (best < 0) return -1;
            long fb = -1; int fx = 0, fy = 0;
            for (int j = -f; j <= f; j++)
                for (int i = -f; i <= f; i++) {
                    long d = Ssd(y, w, h, p.T, p.W, p.H, bx * f + i, by * f + j, fb);
                    if (d >= 0 && (fb < 0 || d < fb)) { fb = d; fx = bx * f + i; fy = by * f + j; }
                }
            if (fb < 0) return -1;
            double sx = Track.SubPixel(Ssd(y, w, h, p.T, p.W, p.H, fx - 1, fy, -1), fb, Ssd(y, w, h, p.T, p.W, p.H, fx + 1, fy, -1));
            double sy = Track.SubPixel(Ssd(y, w, h, p.T, p.W, p.H, fx, fy - 1, -1), fb, Ssd(y, w, h, p.T, p.W, p.H, fx, fy + 1, -1));
            mx = fx + sx + p.Ox; my = fy + sy + p.Oy;
            return Math.Sqrt(fb / (double)(p.W * p.H));
        }

        // Looks for a face in the whole picture, at about 160 pixels across: the window, of any
        // size, whose eyes are darkest against the cheeks, the forehead and the bridge of the nose,
        // and whose mouth is darker than the cheeks, weighed against how much the window varies.
        private bool Detect(out double cx, out double cy, out double fw) {
            cx = cy = fw = 0;
            int d = Math.Max(1, w / 160), sw = w / d, sh = h / d;
            if (sw < 16 || sh < 16) return false;
            byte[] s = Small(d);
            long[] ii = new long[(sw + 1) * (sh + 1)], i2 = new long[(sw + 1) * (sh + 1)];
            for (int j = 0; j < sh; j++) {
                long row = 0, row2 = 0;
                for (int i = 0; i < sw; i++) {
                    int v = s[j * sw + i]; row += v; row2 += v * v;
                    ii[(j + 1) * (sw + 1) + i + 1] = ii[j * (sw + 1) + i + 1] + row;
                    i2[(j + 1) * (sw + 1) + i + 1] = i2[j * (sw + 1) + i + 1] + row2;
                }
            }
            // The mean of the box from (x0, y0) to (x1, y1), the far sides left out.
            Func<long[], double, double, double, double, double> mean = (t, x0, y0, x1, y1) => {
                int a = (int)Math.Round(x0), b = (int)Math.Round(y0), c = Math.Max(a + 1, (int)Math.Round(x1)), e = Math.Max(b + 1, (int)Math.Round(y1));
                return (t[e * (sw + 1) + c] - t[b * (sw + 1) + c] - t[e * (sw + 1) + a] + t[b * (sw + 1) + a]) / (double)((c - a) * (e - b));
            };
            double bestScore = 0.4;
            bool found = false;
            for (double z = 14; z <= Math.Min(sw, sh) * 0.9; z *= 1.1) {
                int half = (int)Math.Ceiling(z * 0.7);
                for (int v = (int)Math.Ceiling(z / 2); v + z / 2 < sh; v++)
                    for (int u = half; u + half < sw; u++) {
                        // the lighter of the two eyes: both must be dark
                        double E = Math.Max(mean(ii, u - 0.3 * z, v - 0.15 * z, u - 0.1 * z, v - 0.05 * z), mean(ii, u + 0.1 * z, v - 0.15 * z, u + 0.3 * z, v - 0.05 * z));
                        double N = mean(ii, u - 0.06 * z, v - 0.15 * z, u + 0.06 * z, v - 0.05 * z);
                        if (N <= E) continue;
                        double C = (mean(ii, u - 0.3 * z, v + 0.02 * z, u - 0.1 * z, v + 0.14 * z) + mean(ii, u + 0.1 * z, v + 0.02 * z, u + 0.3 * z, v + 0.14 * z)) / 2;
                        double F = mean(ii, u - 0.25 * z, v - 0.44 * z, u + 0.25 * z, v - 0.36 * z);
                        double M = mean(ii, u - 0.15 * z, v + 0.26 * z, u + 0.15 * z, v + 0.34 * z);
                        if (C <= E || F <= E || C <= M) continue;
                        double S = (mean(ii, u - 0.7 * z, v - 0.2 * z, u - 0.55 * z, v + 0.2 * z) + mean(ii, u + 0.55 * z, v - 0.2 * z, u + 0.7 * z, v + 0.2 * z)) / 2;
                        double m = mean(ii, u - z / 2, v - z / 2, u + z / 2, v + z / 2);
                        double score = ((C + F + N) / 3 - E + (C - M) / 2 + Math.Abs(C - S) / 2) / (m + 10);
                        if (score > bestScore) { bestScore = score; found = true; cx = (u + 0.5) * d; cy = (v + 0.5) * d; fw = z * d; }
                    }
            }
            return found;
        }

        // The eyebrows: over each eye, the darkest row near the eye's height (the eye) and the
        // darkest row above that (the brow). The gap between them, in face widths, grows as the
        // brows rise; Brow2 is the rest gap less this one, so it falls as they rise. The rest gap
        // follows slow changes (the head's tilt, the light) only while the brows are down. The
        // mouth: how many rows under the nose are dark, in face widths.
        private void Features() {
            double cx = px, cy = py, fw = faceW, gap = 0, dark = 0;
            int found = 0;
            int y0 = (int)(cy - 0.45 * fw), y1 = (int)(cy - 0.02 * fw);
            for (int s = -1; s <= 1 && y0 >= 0; s += 2) {
                int x0 = (int)(cx + (s * 0.2 - 0.08) * fw), x1 = (int)(cx + (s * 0.2 + 0.08) * fw);
                if (x0 < 0 || x1 >= w) continue;
                long[] prof = Rows(x0, x1, y0, y1);
                int eye = Darkest(prof, (int)(cy - 0.17 * fw) - y0, (int)(cy - 0.03 * fw) - y0);
                int brow = eye < 0 ? -1 : Darkest(prof, 0, eye - (int)(0.07 * fw));
                if (brow < 0) continue;
                int n = x1 - x0 + 1;
                double avg = 0;
                foreach (long r in prof) avg += r;
                avg /= prof.Length;
                // A brow is a row clearly darker than the band it is in.
                if (avg - prof[brow] < 6.0 * n) continue;
                gap += (eye + Between(prof, eye) - brow - Between(prof, brow)) / fw;
                dark += prof[brow] / (double)n;
                found++;
            }
            BrowFound = found;
            if (found == 0) Brow2 = 0;
            else {
                Brow = gap / found; BrowMean = dark / found;
                if (browBase < 0) browBase = Brow;
                Brow2 = browBase - Brow;
                if (Brow2 > -0.02) browBase += 0.02 * (Brow - browBase);
            }
            int mx0 = (int)(cx - 0.15 * fw), mx1 = (int)(cx + 0.15 * fw), my0 = (int)(cy + 0.2 * fw), my1 = (int)(cy + 0.45 * fw);
            if (mx0 < 0 || mx1 >= w || my1 >= h) return;
            long[] mp = Rows(mx0, mx1, my0, my1);
            long top = 0;
            foreach (long r in mp) top = Math.Max(top, r);
            int rows = 0;
            foreach (long r in mp) if (r < 0.75 * top) rows++;
            Mouth = rows / fw;
        }

        // The sums of the rows y0..y1 from x0 to x1.
        private long[] Rows(int x0, int x1, int y0, int y1) {
            long[] p = new long[y1 - y0 + 1];
            for (int j = y0; j <= y1; j++) {
                long r = 0;
                for (int i = x0; i <= x1; i++) r += y[j * w + i];
                p[j - y0] = r;
            }
            return p;
        }

        private static int Darkest(long[] p, int a, int b) {
            a = Math.Max(0, a); b = Math.Min(p.Length - 1, b);
            int k = -1;
            for (int i = a; i <= b; i++) if (k < 0 || p[i] < p[k]) k = i;
            return k;
        }

        // Where between rows the darkest really is, from its neighbours.
        private static double Between(long[] p, int k) {
            return Track.SubPixel(k > 0 ? p[k - 1] : -1, p[k], k < p.Length - 1 ? p[k + 1] : -1);
        }

        // The self test of the finding: a face made in the middle of a picture w x h and found,
        // then the same face moved by (dx, dy) and found again. The move found should be the
        // move made.
        public static string FindTest(int w, int h, double dx, double dy) {
            CultureInfo ci = CultureInfo.InvariantCulture;
            Cam c = new Cam();
            c.Size(w, h);
            double fw = w * 0.22;
            c.Draw(w / 2.0, h / 2.0, fw, false); c.Fresh();
            bool ok = c.Find();
            double x0 = c.px, y0 = c.py;
            c.Draw(w / 2.0 + dx, h / 2.0 + dy, fw, false); c.Fresh();
            ok = ok && c.Find() && !c.Anchored;
            return "find " + w + "x" + h + " moved " + dx.ToString("0.0", ci) + "," + dy.ToString("0.0", ci) + " = "
                + (ok ? (c.px - x0).ToString("0.0", ci) + "," + (c.py - y0).ToString("0.0", ci) : "not found");
        }
    }
}
