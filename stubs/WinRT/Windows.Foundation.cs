// Stand-in for the Windows.Foundation (WinRT) members the helpers call beside the asynchronous
// operation types in Foundation.cs: the typed event handler, and the memory buffer reference a
// SoftwareBitmap's buffer hands out (read through the COM interface IMemoryBufferByteAccess).
using System;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IMemoryBufferReference : IDisposable
    {
        uint Capacity { get; }
    }
}
