// Stand-in for Windows.Graphics.Imaging (WinRT), the SoftwareBitmap members the helpers call. A
// camera frame's bitmap is read through its locked buffer; no camera delivers one here, and
// converting one is not supported. A bitmap copied from a byte buffer keeps those bytes, for the
// text recognizer (Windows.Media.Ocr) to read.
using System;
using Windows.Foundation;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat
    {
        Unknown = 0, Rgba16 = 12, Rgba8 = 30, Gray16 = 57, Gray8 = 62, Bgra8 = 87, Nv12 = 103, P010 = 104, Yuy2 = 107
    }

    public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1, Ignore = 2 }

    public enum BitmapBufferAccessMode { Read = 0, ReadWrite = 1, Write = 2 }

    public struct BitmapPlaneDescription
    {
        public int StartIndex;
        public int Width;
        public int Height;
        public int Stride;
    }

    public sealed class BitmapBuffer : IDisposable
    {
        internal BitmapBuffer() { }
        public int GetPlaneCount() { return 0; }
        public BitmapPlaneDescription GetPlaneDescription(int index) { throw new ArgumentOutOfRangeException("index"); }
        public IMemoryBufferReference CreateReference() { throw new NotSupportedException("no bitmap memory here"); }
        public void Dispose() { }
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap() { }
        public BitmapPixelFormat BitmapPixelFormat { get; internal set; }
        public int PixelWidth { get; internal set; }
        public int PixelHeight { get; internal set; }
        internal byte[] Pixels;
        public static SoftwareBitmap CreateCopyFromBuffer(Windows.Storage.Streams.IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
        {
            byte[] b = ((Windows.Storage.Streams.ByteBuffer)source).Bytes;
            if (format == BitmapPixelFormat.Bgra8 && b.Length < width * height * 4) throw new ArgumentException("the buffer is smaller than the bitmap", "source");
            return new SoftwareBitmap { BitmapPixelFormat = format, PixelWidth = width, PixelHeight = height, Pixels = b };   // nothing here writes to a buffer once made
        }
        public BitmapBuffer LockBuffer(BitmapBufferAccessMode mode) { return new BitmapBuffer(); }
        public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format)
        {
            throw new NotSupportedException("bitmap conversion is not available here");
        }
        public void Dispose() { }
    }
}
