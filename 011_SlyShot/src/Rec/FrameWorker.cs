using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace SlyShot.Rec
{
    // One thread that owns a FrameReader and does all decoding for the editor off it.
    //
    // FrameReader is for one thread, and this object is the one that keeps it to one.
    // The editor thread never touches it.
    //
    // Two queues: thumbnails are cheap and there are forty of them, and what is showing in the
    // viewport is the only thing that has to keep up. The preview queue is one request deep --
    // while it waits it is replaced, because a frame nobody is watching is not to be shown.
    sealed class FrameWorker : IDisposable
    {
        readonly string path;
        readonly object gate = new object();
        /// <summary>
        /// Each job is the time in ms, the largest width wanted, and the callback.
        /// </summary>
        readonly Queue<Tuple<long, int, Action<Bitmap>>> thumbs = new Queue<Tuple<long, int, Action<Bitmap>>>();
        Tuple<long, int, Action<Bitmap>> preview;
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        readonly Thread thread;
        volatile bool quit;

        public FrameWorker(string path)
        {
            this.path = path;
            thread = new Thread(Run) { IsBackground = true, Name = "SlyShot frames" };
            // MTA: this thread opens no window and watches no window.
            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start();
        }

        // done receives a bitmap the caller owns, or null if the frame could not be had.
        public void Thumb(long ms, int maxW, Action<Bitmap> done)
        {
            lock (gate) thumbs.Enqueue(Tuple.Create(ms, maxW, done));
            wake.Set();
        }

        public void Preview(long ms, int maxW, Action<Bitmap> done)
        {
            // A waiting preview is replaced, and its callback is never called.
            lock (gate) preview = Tuple.Create(ms, maxW, done);
            wake.Set();
        }

        void Run()
        {
            FrameReader r;
            // If the file cannot be opened, the thread ends and no callback ever runs.
            try { r = new FrameReader(path); } catch { return; }
            try
            {
                while (!quit)
                {
                    Tuple<long, int, Action<Bitmap>> job = null;
                    lock (gate)
                    {
                        // The preview always goes before any waiting thumbnail.
                        if (preview != null) { job = preview; preview = null; }
                        else if (thumbs.Count > 0) job = thumbs.Dequeue();
                    }
                    // The 500 ms wait means quit is seen even when no Set arrives.
                    if (job == null) { wake.WaitOne(500); continue; }

                    Bitmap shot = null;
                    try
                    {
                        using (Bitmap src = r.At(job.Item1))
                        {
                            if (src != null)
                            {
                                // Frames are never scaled up: 1920 x 1080 at a width of 240 gives
                                // k = 0.125 and a 240 x 135 bitmap.
                                double k = Math.Min(1.0, job.Item2 / (double)src.Width);
                                shot = new Bitmap(Math.Max(1, (int)(src.Width * k)), Math.Max(1, (int)(src.Height * k)),
                                                  PixelFormat.Format32bppRgb);
                                using (Graphics g = Graphics.FromImage(shot))
                                {
                                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                                    g.DrawImage(src, 0, 0, shot.Width, shot.Height);
                                }
                            }
                        }
                    }
                    catch { }
                    // The callback runs on this worker thread, not the UI thread, and gets null
                    // when the frame failed.
                    try { job.Item3(shot); } catch { }
                }
            }
            finally { r.Dispose(); }
        }

        /// <summary>
        /// Dispose does not wait. The thread finishes its current job and disposes the reader
        /// itself.
        /// </summary>
        public void Dispose() { quit = true; wake.Set(); }
    }
}
