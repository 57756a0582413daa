// Stand-in for Windows.Security.Cryptography (WinRT): CryptographicBuffer's making of a buffer from
// a byte array, which is how a picture's bytes reach a SoftwareBitmap.
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value) { return new ByteBuffer((byte[])value.Clone()); }
    }
}
