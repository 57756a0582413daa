using System;
using System.Runtime.InteropServices;

// The Media Foundation COM interfaces that SlyShot's recorder and trimmer (SlyShot.Rec) and the Pro's
// file transcription (EvviVia.Transcribe) call, declared once for both. Each keeps the vtable order
// of the Windows SDK (mfobjects.h, mfreadwrite.h) up to the last method a caller uses; a derived
// interface repeats its base's methods first, as COM interop needs. Methods the callers test by
// their HRESULT keep it (PreserveSig); the rest throw a COMException on failure.

[ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFAttributes
{
    void GetItem(ref Guid key, IntPtr value);
    void GetItemType(ref Guid key, out int type);
    void CompareItem(ref Guid key, IntPtr value, [MarshalAs(UnmanagedType.Bool)] out bool result);
    void Compare(IMFAttributes theirs, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool result);
    void GetUINT32(ref Guid key, out uint value);
    void GetUINT64(ref Guid key, out ulong value);
    void GetDouble(ref Guid key, out double value);
    void GetGUID(ref Guid key, out Guid value);
    void GetStringLength(ref Guid key, out uint length);
    void GetString(ref Guid key, IntPtr buffer, uint size, out uint length);
    void GetAllocatedString(ref Guid key, out IntPtr value, out uint length);
    void GetBlobSize(ref Guid key, out uint size);
    void GetBlob(ref Guid key, IntPtr buffer, uint size, out uint got);
    void GetAllocatedBlob(ref Guid key, out IntPtr buffer, out uint size);
    void GetUnknown(ref Guid key, ref Guid iid, out IntPtr unknown);
    void SetItem(ref Guid key, IntPtr value);
    void DeleteItem(ref Guid key);
    void DeleteAllItems();
    void SetUINT32(ref Guid key, uint value);
    void SetUINT64(ref Guid key, ulong value);
    void SetDouble(ref Guid key, double value);
    void SetGUID(ref Guid key, ref Guid value);
    void SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    void SetBlob(ref Guid key, IntPtr buffer, uint size);
    void SetUnknown(ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object unknown);
    void LockStore();
    void UnlockStore();
    void GetCount(out uint count);
    void GetItemByIndex(uint index, out Guid key, IntPtr value);
    void CopyAllItems(IMFAttributes dest);
}

// IMFAttributes, then IMFMediaType's own methods, which no caller uses.
[ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFMediaType
{
    void GetItem(ref Guid key, IntPtr value);
    void GetItemType(ref Guid key, out int type);
    void CompareItem(ref Guid key, IntPtr value, [MarshalAs(UnmanagedType.Bool)] out bool result);
    void Compare(IMFAttributes theirs, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool result);
    void GetUINT32(ref Guid key, out uint value);
    void GetUINT64(ref Guid key, out ulong value);
    void GetDouble(ref Guid key, out double value);
    void GetGUID(ref Guid key, out Guid value);
    void GetStringLength(ref Guid key, out uint length);
    void GetString(ref Guid key, IntPtr buffer, uint size, out uint length);
    void GetAllocatedString(ref Guid key, out IntPtr value, out uint length);
    void GetBlobSize(ref Guid key, out uint size);
    void GetBlob(ref Guid key, IntPtr buffer, uint size, out uint got);
    void GetAllocatedBlob(ref Guid key, out IntPtr buffer, out uint size);
    void GetUnknown(ref Guid key, ref Guid iid, out IntPtr unknown);
    void SetItem(ref Guid key, IntPtr value);
    void DeleteItem(ref Guid key);
    void DeleteAllItems();
    void SetUINT32(ref Guid key, uint value);
    void SetUINT64(ref Guid key, ulong value);
    void SetDouble(ref Guid key, double value);
    void SetGUID(ref Guid key, ref Guid value);
    void SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    void SetBlob(ref Guid key, IntPtr buffer, uint size);
    void SetUnknown(ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object unknown);
    void LockStore();
    void UnlockStore();
    void GetCount(out uint count);
    void GetItemByIndex(uint index, out Guid key, IntPtr value);
    void CopyAllItems(IMFAttributes dest);
}

// IMFAttributes, then IMFSample's own methods up to AddBuffer.
[ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFSample
{
    void GetItem(ref Guid key, IntPtr value);
    void GetItemType(ref Guid key, out int type);
    void CompareItem(ref Guid key, IntPtr value, [MarshalAs(UnmanagedType.Bool)] out bool result);
    void Compare(IMFAttributes theirs, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool result);
    void GetUINT32(ref Guid key, out uint value);
    void GetUINT64(ref Guid key, out ulong value);
    void GetDouble(ref Guid key, out double value);
    void GetGUID(ref Guid key, out Guid value);
    void GetStringLength(ref Guid key, out uint length);
    void GetString(ref Guid key, IntPtr buffer, uint size, out uint length);
    void GetAllocatedString(ref Guid key, out IntPtr value, out uint length);
    void GetBlobSize(ref Guid key, out uint size);
    void GetBlob(ref Guid key, IntPtr buffer, uint size, out uint got);
    void GetAllocatedBlob(ref Guid key, out IntPtr buffer, out uint size);
    void GetUnknown(ref Guid key, ref Guid iid, out IntPtr unknown);
    void SetItem(ref Guid key, IntPtr value);
    void DeleteItem(ref Guid key);
    void DeleteAllItems();
    void SetUINT32(ref Guid key, uint value);
    void SetUINT64(ref Guid key, ulong value);
    void SetDouble(ref Guid key, double value);
    void SetGUID(ref Guid key, ref Guid value);
    void SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    void SetBlob(ref Guid key, IntPtr buffer, uint size);
    void SetUnknown(ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object unknown);
    void LockStore();
    void UnlockStore();
    void GetCount(out uint count);
    void GetItemByIndex(uint index, out Guid key, IntPtr value);
    void CopyAllItems(IMFAttributes dest);

    void GetSampleFlags(out uint flags);
    void SetSampleFlags(uint flags);
    void GetSampleTime(out long time);
    void SetSampleTime(long time);
    void GetSampleDuration(out long duration);
    void SetSampleDuration(long duration);
    void GetBufferCount(out uint count);
    void GetBufferByIndex(uint index, out IMFMediaBuffer buffer);
    void ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    void AddBuffer(IMFMediaBuffer buffer);
}

[ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFMediaBuffer
{
    // The lengths are DWORDs, in bytes.
    void Lock(out IntPtr buffer, out uint maxLength, out uint currentLength);
    void Unlock();
    void GetCurrentLength(out uint length);
    void SetCurrentLength(uint length);
}

[ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFSourceReader
{
    void GetStreamSelection(uint stream, [MarshalAs(UnmanagedType.Bool)] out bool selected);
    void SetStreamSelection(uint stream, [MarshalAs(UnmanagedType.Bool)] bool selected);
    [PreserveSig] int GetNativeMediaType(uint stream, uint typeIndex, out IMFMediaType type);
    [PreserveSig] int GetCurrentMediaType(uint stream, out IMFMediaType type);
    void SetCurrentMediaType(uint stream, IntPtr reserved, IMFMediaType type);
    // position: a PROPVARIANT the caller lays out (VT_I8, 100-ns units for the empty time format).
    void SetCurrentPosition(ref Guid timeFormat, IntPtr position);
    [PreserveSig] int ReadSample(uint stream, uint control, out uint actualStream, out uint streamFlags, out long timestamp, out IMFSample sample);
    void Flush(uint stream);
    void GetServiceForStream(uint stream, ref Guid service, ref Guid iid, out IntPtr obj);
    // value: a PROPVARIANT of 24 bytes the caller allocates and frees.
    [PreserveSig] int GetPresentationAttribute(uint stream, ref Guid key, IntPtr value);
}

[ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFSinkWriter
{
    void AddStream(IMFMediaType target, out uint stream);
    void SetInputMediaType(uint stream, IMFMediaType input, IMFAttributes encoding);
    void BeginWriting();
    void WriteSample(uint stream, IMFSample sample);
    void SendStreamTick(uint stream, long timestamp);
    void PlaceMarker(uint stream, IntPtr context);
    void NotifyEndOfSegment(uint stream);
    void Flush(uint stream);
    // IMFSinkWriter::Finalize, renamed because C# keeps that name for finalizers.
    void Finalize_();
}
