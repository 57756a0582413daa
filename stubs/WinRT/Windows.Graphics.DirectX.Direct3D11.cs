// Stand-in for Windows.Graphics.DirectX.Direct3D11 (WinRT): the device and surface a capture runs on.
// Only the native D3D11 interop makes them; the stand-in holds none.
using System;

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable
    {
    }

    public interface IDirect3DSurface : IDisposable
    {
    }
}
