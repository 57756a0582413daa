// Stand-in for Windows.Graphics.DirectX (WinRT): the pixel format a capture frame pool is made for.
namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat
    {
        Unknown = 0,
        B8G8R8A8UIntNormalized = 87,
    }
}
