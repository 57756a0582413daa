// Stand-in for Windows.Graphics.Capture (WinRT), the members the helpers call. It answers as a PC
// without screen capture: IsSupported is false and no frame pool can be made, so a capture never
// starts: the callers take their GDI path or report that capture is unsupported.
using System;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Windows.Graphics.Capture
{
    public sealed class GraphicsCaptureItem
    {
        public SizeInt32 Size { get; private set; }
    }

    public sealed class GraphicsCaptureSession : IDisposable
    {
        public static bool IsSupported() { return false; }
        public bool IsCursorCaptureEnabled { get; set; }
        public bool IsBorderRequired { get; set; }
        public void StartCapture() { }
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        public IDirect3DSurface Surface { get; private set; }
        public SizeInt32 ContentSize { get; private set; }
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        Direct3D11CaptureFramePool() { }

        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size)
        {
            throw new NotSupportedException("screen capture is not supported on this PC");
        }

        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) { return new GraphicsCaptureSession(); }
        public Direct3D11CaptureFrame TryGetNextFrame() { return null; }
        public void Dispose() { }
    }
}
