// Stand-in for Windows.Graphics.Imaging (WinRT), the SoftwareBitmap members the helpers call. A
// camera frame's bitmap is read through its locked buffer; no camera delivers one here, so no
// bitmap is ever made, and converting one is not supported.
using System;
using Windows.Foundation;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat
    {
        Unknown = 0, Rgba16 = 12, Rgba8 = 30, Gray16 = 57, Gray8 = 62, Bgra8 = 87, Nv12 = 103, P010 = 104, Yuy2 = 107
    }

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
        public BitmapBuffer LockBuffer(BitmapBufferAccessMode mode) { return new BitmapBuffer(); }
        public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format)
        {
            throw new NotSupportedException("bitmap conversion is not available here");
        }
        public void Dispose() { }
    }
}
