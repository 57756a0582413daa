// Stand-in for Windows.Storage.Streams (WinRT): the stream types through which a media session hands
// over its cover picture, and the DataReader that reads them. No stand-in hands out a stream, so a
// reader here has no bytes to load. An IBuffer made from a byte array holds those bytes.
using System;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    // The buffer CryptographicBuffer.CreateFromByteArray makes.
    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal ByteBuffer(byte[] bytes) { Bytes = bytes; }
    }

    public interface IInputStream { }

    public interface IRandomAccessStream : IInputStream
    {
        ulong Size { get; }
    }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream { }

    public interface IRandomAccessStreamReference
    {
        IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public sealed class DataReader
    {
        public DataReader(IInputStream inputStream)
        {
            if (inputStream == null) throw new ArgumentNullException("inputStream");
        }

        // Loads up to count bytes from the stream: a stand-in stream holds none.
        public IAsyncOperation<uint> LoadAsync(uint count) { return new Done<uint>(0u); }

        // As in WinRT, reading more than was loaded is out of bounds.
        public void ReadBytes(byte[] value)
        {
            if (value.Length > 0) throw new ArgumentOutOfRangeException("value", "more bytes asked for than were loaded");
        }
    }
}
