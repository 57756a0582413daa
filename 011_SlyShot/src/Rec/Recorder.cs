using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Windows.Forms;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace SlyShot.Rec
{
    // What to record and how. The session's ready bar changes Pointer, Mic, Sound and Marks until
    // Start; a change of Mic or Sound makes a new recorder, Pointer is handed to Go.
    sealed class RecOptions
    {
        /// <summary>
        /// "region" records Rect, "window" the window Hwnd, "monitor" the screen holding Rect's
        /// corner, and "feed" the host's own picture (named by Feed) where it shows it, in Rect,
        /// recorded like a region.
        /// </summary>
        public string Mode = "region";
        public Rectangle Rect;
        public IntPtr Hwnd;
        public string Feed = "";
        public int Fps = 30;
        /// <summary>A factor on the bit rate, 1 for the usual.</summary>
        public double Quality = 1.0;
        /// <summary>Smaller records at half the width and height.</summary>
        public bool Pointer = true, Smaller, Mic, Sound, Marks;
        /// <summary>
        /// For a test: a block in the top-left corner whose colour steps every second (red, green,
        /// blue), so the time of a frame can be read off the picture.
        /// </summary>
        public bool TestMark;
        public string OutPath;
    }

    // What one recording came to. W and H are known once it is prepared, the rest when it stops.
    sealed class RecResult
    {
        public string Path, Error = "";
        public int W, H, Frames;
        public long Ms, Bytes;
        /// <summary>Frame slots that passed while the recorder was busy and were not written.</summary>
        public int Late;
        /// <summary>True when the encoder runs on the graphics card.</summary>
        public bool Hardware;
        /// <summary>The sources mixed in, "mic", "sound" or "mic+sound"; empty for none.</summary>
        public string Audio = "";
        /// <summary>Stereo samples written at 48 kHz.</summary>
        public long AudioSamples;
        /// <summary>Clicks inside the recorded area (outside ones are only counted) and keys, with
        /// the recording's ms of each.</summary>
        public int Clicks, ClicksOutside, Keys;
        public readonly List<long> ClickTimes = new List<long>(), KeyTimes = new List<long>();
    }

    // One recording: Windows Graphics Capture hands frames of a window or a screen to a D3D11
    // device; each frame slot the area is copied (or, smaller, scaled by Direct2D) onto a canvas
    // texture, the pointer's clicks, the keys and the test mark are drawn over it, and a copy of
    // the canvas goes to the Media Foundation sink writer as H.264, with the microphone and the
    // system sound mixed by AudioMix going in as AAC.
    //
    // Everything graphic and the writer live on the recorder's own thread. Prepare starts it: the
    // capture runs from then on and its frames are thrown away until Go, so the first frame
    // written is a fresh one. Stop ends it; the file is finished and Stopped is called with the
    // result on that thread (only when Go was called).
    sealed class Recorder : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(POINT p, uint flags);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT r, int size);

        readonly RecOptions opt;
        public readonly RecResult Result = new RecResult();
        public Action<RecResult> Stopped;
        /// <summary>"step ms" for each step of the preparation.</summary>
        public string SetupTimes = "";

        // Runs only while recording, so its time is the recording's time, pauses left out.
        readonly Stopwatch clock = new Stopwatch();
        readonly ManualResetEvent prepared = new ManualResetEvent(false);
        Exception prepError;
        Thread thread;
        volatile bool going, stopping, paused, resync, ended, pointer;

        // the capture
        IntPtr dev, ctx;
        IDirect3DDevice device;
        GraphicsCaptureItem item;
        Direct3D11CaptureFramePool pool;
        GraphicsCaptureSession session;
        Direct3D11CaptureFrame frame;
        IntPtr frameTex;
        int frameW, frameH;
        /// <summary>
        /// The recorded part of the captured texture, and where its corner is on the screen (a
        /// window's is asked for when needed).
        /// </summary>
        Rectangle box;
        Point origin;
        int W, H;
        double scale = 1;

        // the canvas and what draws on it
        IntPtr canvas, factory, rt, brush, manager;
        TexDesc desc;
        D3D.CreateTexture2DFn createTex;
        D3D.CopySubresourceRegionFn copyRegion;
        D3D.CopyResourceFn copyAll;
        D3D.FlushFn flush;
        D2.BeginDrawFn beginDraw;
        D2.EndDrawFn endDraw;
        D2.ClearFn clear;
        D2.CreateBitmapFn createBitmap;
        D2.CreateSharedBitmapFn createShared;
        D2.DrawBitmapFn drawBitmap;
        D2.FillEllipseFn fillEllipse;
        D2.DrawEllipseFn drawEllipse;
        D2.FillRectFn fillRect;
        D2.SetColorFn setColor;

        // the file
        bool mfUp;
        IMFSinkWriter writer;
        uint videoStream, audioStream;
        AudioMix mix;

        // the marks, under their own lock: the hooks add them on the UI thread
        sealed class Ripple { public float X, Y; public bool Right; public long Ms; }
        readonly List<Ripple> ripples = new List<Ripple>();
        string key, shownKey;
        long keyMs;
        IntPtr keyBmp;
        float keyW, keyH, u = 1;

        public Recorder(RecOptions opt)
        {
            this.opt = opt;
            Result.Path = opt.OutPath;
        }

        public long ElapsedMs { get { return clock.ElapsedMilliseconds; } }
        public bool Paused { get { return paused; } }
        /// <summary>From Go until the recorder has stopped, for whatever reason.</summary>
        public bool Running { get { return going && !ended; } }

        public void Prepare()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "SlyShot recorder" };
            // MTA: the capture's frame pool is free-threaded and no window is made here.
            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start();
        }

        /// <summary>Throws what stopped the preparation, or a timeout.</summary>
        public void WaitPrepared(int ms)
        {
            if (!prepared.WaitOne(ms)) throw new TimeoutException("the recorder was not ready after " + ms / 1000 + " s");
            if (prepError != null) ExceptionDispatchInfo.Capture(prepError).Throw();
        }

        public void Go(bool pointer)
        {
            this.pointer = pointer;
            clock.Start();
            going = true;
        }

        /// <summary>Prepare, wait and go in one, for the command line.</summary>
        public void Start()
        {
            Prepare();
            WaitPrepared(15000);
            Go(opt.Pointer);
        }

        public void Stop() { stopping = true; }

        public void Pause()
        {
            if (!going || paused) return;
            clock.Stop();
            paused = true;
        }

        public void Resume()
        {
            if (!paused) return;
            // The sound taken while paused was thrown away; the mix starts again at the clock.
            resync = true;
            paused = false;
            clock.Start();
        }

        public bool Join(int ms) { return thread == null || thread.Join(ms); }

        public void AddClick(int x, int y, bool right)
        {
            long ms = ElapsedMs;
            Point o = origin;
            RECT r;
            if (opt.Mode == "window" && DwmGetWindowAttribute(opt.Hwnd, 9, out r, 16) == 0) o = new Point(r.L, r.T);   // EXTENDED_FRAME_BOUNDS
            int px = x - o.X, py = y - o.Y;
            lock (ripples)
            {
                if (px < 0 || py < 0 || px >= box.Width || py >= box.Height) { Result.ClicksOutside++; return; }
                Result.Clicks++;
                Result.ClickTimes.Add(ms);
                ripples.Add(new Ripple { X = (float)(px * scale), Y = (float)(py * scale), Right = right, Ms = ms });
            }
        }

        /// <summary>The newest key is the one shown, for a second and a half.</summary>
        public void AddKey(string label)
        {
            lock (ripples)
            {
                Result.Keys++;
                keyMs = ElapsedMs;
                Result.KeyTimes.Add(keyMs);
                key = label;
            }
        }

        void Run()
        {
            Stopwatch sw = Stopwatch.StartNew();
            try { Setup(sw); }
            catch (Exception e)
            {
                prepError = e;
                Result.Error = e.Message;
                Cleanup();
                ended = true;
                prepared.Set();
                return;
            }
            prepared.Set();
            try
            {
                while (!going && !stopping)
                {
                    Pump();
                    if (mix != null) mix.Pump(true);
                    Thread.Sleep(10);
                }
                if (going) Record();
            }
            catch (Exception e) { Result.Error = e.Message; }
            finally { Finish(); }
            ended = true;
            Action<RecResult> done = Stopped;
            if (going && done != null) try { done(Result); } catch { }
        }

        void Step(Stopwatch sw, string what)
        {
            SetupTimes += what + " " + sw.ElapsedMilliseconds + " ";
            sw.Restart();
        }

        static void Check(int hr, string what)
        {
            if (hr < 0) throw new COMException(what + " failed (0x" + hr.ToString("X8") + ")", hr);
        }

        void Setup(Stopwatch sw)
        {
            if (!GraphicsCaptureSession.IsSupported()) throw new NotSupportedException("screen capture is not supported on this PC");

            // A hardware device with BGRA (Direct2D and the capture need it) and video support
            // (the encoder); protected, because the encoder calls it from its own threads.
            int level;
            Check(D3D.D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, 0x20 | 0x800, IntPtr.Zero, 0, 7,
                out dev, out level, out ctx), "D3D11CreateDevice");
            Guid iid = D3D.IID_Multithread;
            IntPtr mt, dxgi, winrt;
            if (Marshal.QueryInterface(dev, ref iid, out mt) == 0)
            {
                D3D.Slot<D3D.SetMtFn>(mt, 5)(mt, 1);
                D3D.Release(ref mt);
            }
            iid = D3D.IID_DxgiDevice;
            Check(Marshal.QueryInterface(dev, ref iid, out dxgi), "IDXGIDevice");
            int hr = D3D.CreateDirect3D11DeviceFromDXGIDevice(dxgi, out winrt);
            D3D.Release(ref dxgi);
            Check(hr, "CreateDirect3D11DeviceFromDXGIDevice");
            device = (IDirect3DDevice)Marshal.GetObjectForIUnknown(winrt);
            D3D.Release(ref winrt);

            // The item: the window itself, or the screen that holds the area.
            var interop = (IGraphicsCaptureItemInterop)(object)WindowsRuntimeMarshal.GetActivationFactory(typeof(GraphicsCaptureItem));
            Guid itemIid = D3D.IID_CaptureItem;
            IntPtr itemPtr;
            Rectangle area = Rectangle.Empty;
            if (opt.Mode == "window") itemPtr = interop.CreateForWindow(opt.Hwnd, ref itemIid);
            else
            {
                Point at = opt.Mode == "monitor" ? opt.Rect.Location
                    : new Point(opt.Rect.X + opt.Rect.Width / 2, opt.Rect.Y + opt.Rect.Height / 2);
                Rectangle mon = Screen.FromPoint(at).Bounds;
                itemPtr = interop.CreateForMonitor(MonitorFromPoint(new POINT { X = at.X, Y = at.Y }, 2), ref itemIid);   // MONITOR_DEFAULTTONEAREST
                area = opt.Mode == "monitor" ? mon : Rectangle.Intersect(opt.Rect, mon);
                origin = area.Location;
                area.Offset(-mon.X, -mon.Y);
            }
            item = (GraphicsCaptureItem)Marshal.GetObjectForIUnknown(itemPtr);
            Marshal.Release(itemPtr);
            // Even sides for the encoder; a region's width goes down to a multiple of 16, as the
            // session's outline shows it.
            if (opt.Mode == "window" || opt.Mode == "monitor") area = new Rectangle(area.X, area.Y, item.Size.Width & ~1, item.Size.Height & ~1);
            else area.Width &= ~15;
            area.Height &= ~1;
            if (area.Width < 16 || area.Height < 16) throw new InvalidOperationException("the area to record is empty");
            box = area;
            W = opt.Smaller ? (box.Width / 2) & ~1 : box.Width;
            H = opt.Smaller ? (box.Height / 2) & ~1 : box.Height;
            scale = W / (double)box.Width;
            u = (float)Math.Max(1.0, Math.Min(W, H) / 720.0);
            Result.W = W;
            Result.H = H;

            pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
            session = pool.CreateCaptureSession(item);
            // Older Windows has no way to hide the yellow border, or to leave the pointer out.
            try { session.IsBorderRequired = false; } catch { }
            try { session.IsCursorCaptureEnabled = opt.Pointer; } catch { }
            session.StartCapture();
            Step(sw, "capture");

            // The canvas, a render target for Direct2D and a source for the copies.
            desc = new TexDesc { Width = (uint)W, Height = (uint)H, MipLevels = 1, ArraySize = 1, Format = D3D.FormatBgra,
                SampleCount = 1, BindFlags = 0x20 | 0x8 };   // RENDER_TARGET | SHADER_RESOURCE
            createTex = D3D.Slot<D3D.CreateTexture2DFn>(dev, 5);
            Check(createTex(dev, ref desc, IntPtr.Zero, out canvas), "CreateTexture2D");
            copyRegion = D3D.Slot<D3D.CopySubresourceRegionFn>(ctx, 46);
            copyAll = D3D.Slot<D3D.CopyResourceFn>(ctx, 47);
            flush = D3D.Slot<D3D.FlushFn>(ctx, 111);
            Guid fid = D2.IID_Factory;
            Check(D2.D2D1CreateFactory(0, ref fid, IntPtr.Zero, out factory), "D2D1CreateFactory");
            IntPtr surface;
            iid = D3D.IID_DxgiSurface;
            Check(Marshal.QueryInterface(canvas, ref iid, out surface), "IDXGISurface");
            var props = new D2RtProps { Format = D3D.FormatBgra, Alpha = 1, DpiX = 96, DpiY = 96 };
            hr = D3D.Slot<D2.CreateDxgiRtFn>(factory, 15)(factory, surface, ref props, out rt);
            D3D.Release(ref surface);
            Check(hr, "CreateDxgiSurfaceRenderTarget");
            var white = new D2Color(1, 1, 1, 1);
            Check(D3D.Slot<D2.CreateBrushFn>(rt, 8)(rt, ref white, IntPtr.Zero, out brush), "CreateSolidColorBrush");
            createBitmap = D3D.Slot<D2.CreateBitmapFn>(rt, 4);
            createShared = D3D.Slot<D2.CreateSharedBitmapFn>(rt, 6);
            fillRect = D3D.Slot<D2.FillRectFn>(rt, 17);
            drawEllipse = D3D.Slot<D2.DrawEllipseFn>(rt, 20);
            fillEllipse = D3D.Slot<D2.FillEllipseFn>(rt, 21);
            drawBitmap = D3D.Slot<D2.DrawBitmapFn>(rt, 26);
            clear = D3D.Slot<D2.ClearFn>(rt, 47);
            beginDraw = D3D.Slot<D2.BeginDrawFn>(rt, 48);
            endDraw = D3D.Slot<D2.EndDrawFn>(rt, 49);
            setColor = D3D.Slot<D2.SetColorFn>(brush, 8);
            Step(sw, "gpu");

            // A source that does not open is left out of the mix.
            if (opt.Mic || opt.Sound)
            {
                mix = new AudioMix(opt.Mic, opt.Sound);
                if (!mix.Any) { mix.Dispose(); mix = null; }
            }
            Result.Audio = mix != null ? mix.Which : "";
            Step(sw, "sound");

            Mf.Up();
            mfUp = true;
            Directory.CreateDirectory(Path.GetDirectoryName(opt.OutPath));
            if (File.Exists(opt.OutPath)) File.Delete(opt.OutPath);
            // The encoder on the graphics card first, fed the canvas copies where they are; the
            // software one when that cannot be had.
            try { writer = NewWriter(true); Result.Hardware = true; }
            catch (Exception) { writer = NewWriter(false); }
            Step(sw, "encoder");
        }

        IMFSinkWriter NewWriter(bool gpu)
        {
            IMFAttributes a;
            Mf.MFCreateAttributes(out a, 3);
            IMFSinkWriter w = null;
            try
            {
                // Unthrottled: the capture loop never waits for the encoder.
                Guid k = Mf.MF_SINK_WRITER_DISABLE_THROTTLING;
                a.SetUINT32(ref k, 1);
                if (gpu)
                {
                    if (manager == IntPtr.Zero)
                    {
                        uint token;
                        Mf.MFCreateDXGIDeviceManager(out token, out manager);
                        Check(D3D.Slot<D3D.ResetDeviceFn>(manager, 7)(manager, dev, token), "ResetDevice");
                    }
                    k = Mf.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS;
                    a.SetUINT32(ref k, 1);
                    k = Mf.MF_SINK_WRITER_D3D_MANAGER;
                    a.SetUnknown(ref k, Marshal.GetObjectForIUnknown(manager));
                }
                Mf.MFCreateSinkWriterFromURL(opt.OutPath, IntPtr.Zero, a, out w);

                IMFMediaType t;
                IMFAttributes enc;
                Mf.MFCreateMediaType(out t);
                Mf.SetVideo(t, Mf.MFVideoFormat_H264, W, H, opt.Fps);
                // About a tenth of a bit per pixel per frame: 6 Mbit/s for 1920 x 1080 at 30.
                k = Mf.MF_MT_AVG_BITRATE;
                t.SetUINT32(ref k, (uint)Math.Max(500000, W * (double)H * opt.Fps * 0.1 * opt.Quality));
                w.AddStream(t, out videoStream);
                Marshal.ReleaseComObject(t);
                Mf.MFCreateMediaType(out t);
                Mf.SetVideo(t, Mf.MFVideoFormat_ARGB32, W, H, opt.Fps);
                // A key picture every two seconds, so a trim can start near where it is asked to.
                Mf.MFCreateAttributes(out enc, 1);
                k = Mf.CODECAPI_AVEncMPVGOPSize;
                enc.SetUINT32(ref k, (uint)(opt.Fps * 2));
                w.SetInputMediaType(videoStream, t, enc);
                Marshal.ReleaseComObject(t);
                Marshal.ReleaseComObject(enc);

                if (mix != null)
                {
                    // AAC at 192 kbit/s from 16-bit stereo PCM at 48 kHz.
                    Mf.MFCreateMediaType(out t);
                    SetAudio(t, Mf.MFAudioFormat_AAC);
                    k = Mf.MF_MT_AUDIO_AVG_BYTES_PER_SECOND; t.SetUINT32(ref k, 24000);
                    k = Mf.MF_MT_AAC_PAYLOAD_TYPE; t.SetUINT32(ref k, 0);
                    w.AddStream(t, out audioStream);
                    Marshal.ReleaseComObject(t);
                    Mf.MFCreateMediaType(out t);
                    SetAudio(t, Mf.MFAudioFormat_PCM);
                    k = Mf.MF_MT_AUDIO_BLOCK_ALIGNMENT; t.SetUINT32(ref k, 4);
                    k = Mf.MF_MT_AUDIO_AVG_BYTES_PER_SECOND; t.SetUINT32(ref k, AudioMix.Rate * 4);
                    w.SetInputMediaType(audioStream, t, null);
                    Marshal.ReleaseComObject(t);
                }
                w.BeginWriting();
                return w;
            }
            catch
            {
                // The half-made file goes too, so the next try starts clean.
                if (w != null) Marshal.ReleaseComObject(w);
                try { File.Delete(opt.OutPath); } catch { }
                throw;
            }
            finally { Marshal.ReleaseComObject(a); }
        }

        static void SetAudio(IMFMediaType t, Guid subtype)
        {
            Guid k = Mf.MF_MT_MAJOR_TYPE, v = Mf.MFMediaType_Audio;
            t.SetGUID(ref k, ref v);
            k = Mf.MF_MT_SUBTYPE; v = subtype;
            t.SetGUID(ref k, ref v);
            k = Mf.MF_MT_AUDIO_SAMPLES_PER_SECOND; t.SetUINT32(ref k, AudioMix.Rate);
            k = Mf.MF_MT_AUDIO_NUM_CHANNELS; t.SetUINT32(ref k, 2);
            k = Mf.MF_MT_AUDIO_BITS_PER_SAMPLE; t.SetUINT32(ref k, 16);
        }

        // Keeps the newest frame the capture has handed over, and its texture.
        void Pump()
        {
            Direct3D11CaptureFrame f;
            while ((f = pool.TryGetNextFrame()) != null)
            {
                D3D.Release(ref frameTex);
                if (frame != null) frame.Dispose();
                frame = f;
                frameW = f.ContentSize.Width;
                frameH = f.ContentSize.Height;
                Guid iid = D3D.IID_Texture2D;
                frameTex = ((IDirect3DDxgiInterfaceAccess)(object)f.Surface).GetInterface(ref iid);
            }
        }

        // Frame slots are 1/fps apart on the recording's clock. A slot is written with the newest
        // frame whether or not the picture changed; slots missed while busy are covered by the
        // next frame's duration and counted late.
        void Record()
        {
            try { session.IsCursorCaptureEnabled = pointer; } catch { }
            if (mix != null) mix.Begin();
            long next = 0;
            while (!stopping)
            {
                Pump();
                if (opt.Mode == "window" && !IsWindow(opt.Hwnd)) throw new InvalidOperationException("the window was closed");
                if (mix != null)
                {
                    mix.Pump(paused);
                    if (resync) { resync = false; mix.Resync(ElapsedMs * 48); }
                    if (!paused) WriteAudio(ElapsedMs * 48);
                }
                long now = ElapsedMs;
                long due = now * opt.Fps / 1000;
                if (!paused && due >= next)
                {
                    Result.Late += (int)(due - next);
                    WriteFrame(next, due + 1);
                    next = due + 1;
                }
                Thread.Sleep((int)Math.Max(1, Math.Min(10, next * 1000 / opt.Fps - now)));
            }
            if (mix != null) WriteAudio(Result.Ms * 48);
        }

        void WriteFrame(long slot, long end)
        {
            Compose(slot * 1000 / opt.Fps);
            // Each sample gets a texture of its own: the encoder may still be reading the last one
            // when the canvas is drawn again.
            IntPtr tex;
            Check(createTex(dev, ref desc, IntPtr.Zero, out tex), "CreateTexture2D");
            IMFMediaBuffer b = null;
            IMFSample s = null;
            try
            {
                copyAll(ctx, tex, canvas);
                flush(ctx);
                Guid iid = D3D.IID_Texture2D;
                Mf.MFCreateDXGISurfaceBuffer(ref iid, tex, 0, false, out b);
                // A surface buffer's length starts at 0; the picture's whole length is set.
                IntPtr unk = Marshal.GetIUnknownForObject(b), b2;
                iid = D3D.IID_Mf2DBuffer;
                int hr = Marshal.QueryInterface(unk, ref iid, out b2);
                Marshal.Release(unk);
                Check(hr, "IMF2DBuffer");
                uint len;
                hr = D3D.Slot<D3D.ContigLenFn>(b2, 7)(b2, out len);
                D3D.Release(ref b2);
                Check(hr, "GetContiguousLength");
                b.SetCurrentLength(len);
                Mf.MFCreateSample(out s);
                s.AddBuffer(b);
                s.SetSampleTime(slot * 10000000L / opt.Fps);
                s.SetSampleDuration((end - slot) * 10000000L / opt.Fps);
                writer.WriteSample(videoStream, s);
                Result.Frames++;
                Result.Ms = end * 1000 / opt.Fps;
            }
            finally
            {
                if (s != null) Marshal.ReleaseComObject(s);
                if (b != null) Marshal.ReleaseComObject(b);
                D3D.Release(ref tex);
            }
        }

        void WriteAudio(long target)
        {
            long start;
            short[] pcm = mix.Take(target, out start);
            if (pcm == null) return;
            IMFMediaBuffer b;
            Mf.MFCreateMemoryBuffer((uint)(pcm.Length * 2), out b);
            IMFSample s = null;
            try
            {
                IntPtr p; uint max, cur;
                b.Lock(out p, out max, out cur);
                Marshal.Copy(pcm, 0, p, pcm.Length);
                b.Unlock();
                b.SetCurrentLength((uint)(pcm.Length * 2));
                Mf.MFCreateSample(out s);
                s.AddBuffer(b);
                Guid k = Mf.MFSampleExtension_CleanPoint;
                s.SetUINT32(ref k, 1);
                s.SetSampleTime(start * 10000000L / AudioMix.Rate);
                s.SetSampleDuration(pcm.Length / 2 * 10000000L / AudioMix.Rate);
                writer.WriteSample(audioStream, s);
                Result.AudioSamples += pcm.Length / 2;
            }
            finally
            {
                if (s != null) Marshal.ReleaseComObject(s);
                Marshal.ReleaseComObject(b);
            }
        }

        // The area onto the canvas, then the marks over it.
        void Compose(long ms)
        {
            // What the frame holds of the area: a window that got smaller leaves less, and the
            // rest of the canvas is cleared.
            int cw = Math.Min(box.Width, frameW - box.X), ch = Math.Min(box.Height, frameH - box.Y);
            bool any = frameTex != IntPtr.Zero && cw > 0 && ch > 0;
            beginDraw(rt);
            if (!any || cw < box.Width || ch < box.Height || scale != 1)
            {
                var black = new D2Color(0, 0, 0, 1);
                clear(rt, ref black);
            }
            if (any && scale != 1)
            {
                IntPtr surface, bmp;
                Guid iid = D3D.IID_DxgiSurface;
                Check(Marshal.QueryInterface(frameTex, ref iid, out surface), "IDXGISurface");
                var bp = new D2BmpProps { Format = D3D.FormatBgra, Alpha = 3, DpiX = 96, DpiY = 96 };
                int hr = createShared(rt, ref iid, surface, ref bp, out bmp);
                D3D.Release(ref surface);
                Check(hr, "CreateSharedBitmap");
                var dst = new D2Rect(0, 0, (float)(cw * scale), (float)(ch * scale));
                var src = new D2Rect(box.X, box.Y, box.X + cw, box.Y + ch);
                drawBitmap(rt, bmp, ref dst, 1f, 1, ref src);   // linear
                D3D.Release(ref bmp);
            }
            // Direct2D's part reaches the device here, ahead of the copy.
            Check(endDraw(rt, IntPtr.Zero, IntPtr.Zero), "EndDraw");
            if (any && scale == 1)
            {
                var b = new Box { Left = (uint)box.X, Top = (uint)box.Y, Front = 0,
                    Right = (uint)(box.X + cw), Bottom = (uint)(box.Y + ch), Back = 1 };
                copyRegion(ctx, canvas, 0, 0, 0, 0, frameTex, 0, ref b);
            }
            beginDraw(rt);
            Marks(ms);
            Check(endDraw(rt, IntPtr.Zero, IntPtr.Zero), "EndDraw");
        }

        // A click is a spot with a ring that grows and fades over 600 ms, amber for the left
        // button and blue for the right; the newest key is a label at the bottom for 1.5 s, its
        // last 300 ms fading.
        void Marks(long ms)
        {
            lock (ripples)
            {
                ripples.RemoveAll(c => ms - c.Ms > 600);
                foreach (Ripple c in ripples)
                {
                    float t = Math.Max(0, ms - c.Ms) / 600f;
                    var col = c.Right ? new D2Color(0.25f, 0.6f, 1f, 0.35f * (1 - t)) : new D2Color(1f, 0.78f, 0.1f, 0.35f * (1 - t));
                    var e = new D2Ellipse(c.X, c.Y, (10 + 22 * t) * u, (10 + 22 * t) * u);
                    setColor(brush, ref col);
                    fillEllipse(rt, ref e, brush);
                    col.A = 0.9f * (1 - t);
                    setColor(brush, ref col);
                    drawEllipse(rt, ref e, brush, 3 * u, IntPtr.Zero);
                }
                if (key != null && key != shownKey)
                {
                    D3D.Release(ref keyBmp);
                    keyBmp = KeyBitmap(key);
                    shownKey = key;
                }
                long age = ms - keyMs;
                if (keyBmp != IntPtr.Zero && age >= 0 && age < 1500)
                {
                    float x = (W - keyW) / 2, y = H - keyH - 24 * u;
                    var dst = new D2Rect(x, y, x + keyW, y + keyH);
                    var src = new D2Rect(0, 0, keyW, keyH);
                    drawBitmap(rt, keyBmp, ref dst, Math.Min(1f, (1500 - age) / 300f), 1, ref src);
                }
            }
            if (opt.TestMark)
            {
                D2Color[] steps = { new D2Color(1, 0, 0, 1), new D2Color(0, 1, 0, 1), new D2Color(0, 0, 1, 1) };
                var col = steps[ms / 1000 % 3];
                var r = new D2Rect(0, 0, 32 * u, 32 * u);
                setColor(brush, ref col);
                fillRect(rt, ref r, brush);
            }
        }

        // The label drawn by GDI+ on a dark pill, handed to Direct2D as a bitmap.
        IntPtr KeyBitmap(string label)
        {
            using (var f = new Font("Segoe UI Semibold", 18 * u, GraphicsUnit.Pixel))
            {
                SizeF sz;
                using (var one = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(one)) sz = g.MeasureString(label, f);
                float pad = 12 * u;
                using (var b = new Bitmap((int)(sz.Width + 2 * pad), (int)(sz.Height + pad), PixelFormat.Format32bppPArgb))
                {
                    using (var g = Graphics.FromImage(b))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        using (GraphicsPath path = Mark.RoundRect(new RectangleF(0, 0, b.Width, b.Height), b.Height / 2f))
                        using (var bg = new SolidBrush(Color.FromArgb(210, 24, 24, 28)))
                            g.FillPath(bg, path);
                        g.DrawString(label, f, Brushes.White, pad, pad / 2);
                    }
                    BitmapData data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                    var bp = new D2BmpProps { Format = D3D.FormatBgra, Alpha = 1, DpiX = 96, DpiY = 96 };
                    IntPtr bmp;
                    int hr = createBitmap(rt, ((ulong)(uint)b.Height << 32) | (uint)b.Width, data.Scan0, (uint)data.Stride, ref bp, out bmp);
                    b.UnlockBits(data);
                    Check(hr, "CreateBitmap");
                    keyW = b.Width;
                    keyH = b.Height;
                    return bmp;
                }
            }
        }

        // The file is finished when it holds a frame, and taken away when it holds none.
        void Finish()
        {
            bool made = writer != null;
            try { if (made && Result.Frames > 0) writer.Finalize_(); }
            catch (Exception e) { if (Result.Error == "") Result.Error = e.Message; }
            Cleanup();
            try
            {
                if (made && Result.Frames == 0) File.Delete(opt.OutPath);
                Result.Bytes = File.Exists(opt.OutPath) ? new FileInfo(opt.OutPath).Length : 0;
            }
            catch { }
        }

        void Cleanup()
        {
            try { if (session != null) session.Dispose(); } catch { }
            D3D.Release(ref frameTex);
            try { if (frame != null) frame.Dispose(); } catch { }
            try { if (pool != null) pool.Dispose(); } catch { }
            session = null; frame = null; pool = null; item = null;
            if (writer != null) { try { Marshal.ReleaseComObject(writer); } catch { } writer = null; }
            if (mix != null) { mix.Dispose(); mix = null; }
            D3D.Release(ref keyBmp);
            D3D.Release(ref brush);
            D3D.Release(ref rt);
            D3D.Release(ref factory);
            D3D.Release(ref canvas);
            D3D.Release(ref manager);
            try { if (device != null) device.Dispose(); } catch { }
            device = null;
            D3D.Release(ref ctx);
            D3D.Release(ref dev);
            if (mfUp) { mfUp = false; Mf.Down(); }
        }

        /// <summary>Stops and waits up to ten seconds for the file to be finished.</summary>
        public void Dispose()
        {
            Stop();
            Join(10000);
        }
    }
}
