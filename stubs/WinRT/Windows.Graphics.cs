// Stand-in for Windows.Graphics (WinRT): the size type the capture items report.
namespace Windows.Graphics
{
    public struct SizeInt32
    {
        public int Width;
        public int Height;
    }
}
