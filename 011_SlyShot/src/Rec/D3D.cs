using System;
using System.Runtime.InteropServices;

namespace SlyShot.Rec
{
    /// <summary>
    /// D3D11_BOX: the part of a texture a copy takes, edges in texels. A 2D texture has Front 0
    /// and Back 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Box { public uint Left, Top, Front, Right, Bottom, Back; }
    /// <summary>
    /// D3D11_TEXTURE2D_DESC, the sample count and quality written out in place of its
    /// DXGI_SAMPLE_DESC.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct TexDesc
    {
        public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality;
        public uint Usage, BindFlags, CpuAccessFlags, MiscFlags;
    }

    /// <summary>
    /// Minimal Direct3D 11 interop: COM vtable slots are called through typed
    /// delegates, and COM pointers are released by hand.
    /// </summary>
    static class D3D
    {
        /// <summary>
        /// Interface IDs for the COM objects handled as raw pointers in this interop layer.
        /// </summary>
        public static readonly Guid IID_Texture2D = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
        public static readonly Guid IID_DxgiDevice = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
        public static readonly Guid IID_DxgiSurface = new Guid("cafcb56c-6ac3-4889-bf47-9e23bbd260ec");
        public static readonly Guid IID_Multithread = new Guid("9B7E4E00-342C-4106-A19F-4F2704F689F0");
        public static readonly Guid IID_Mf2DBuffer = new Guid("7DC9D5F9-9ED9-44ec-9BBF-0600BB589FBB");
        public static readonly Guid IID_CaptureItem = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");

        public const uint FormatBgra = 87;

        // ---------------------------------------------------------- D3D11 device
        [DllImport("d3d11.dll")]
        public static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags,
            IntPtr levels, uint numLevels, uint sdk, out IntPtr device, out int level, out IntPtr context);

        /// <summary>
        /// Wraps a DXGI device as a WinRT graphics device. The out pointer is a COM reference that
        /// the caller must release.
        /// </summary>
        [DllImport("d3d11.dll")]
        public static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

        // slot n of any COM object, as a typed delegate
        public static T Slot<T>(IntPtr obj, int slot) where T : class
        {
            // The first pointer-sized field of every COM object is its vtable. Slots count from
            // IUnknown's three methods, so an interface derived directly from IUnknown starts its
            // own methods at slot 3.
            IntPtr vtbl = Marshal.ReadIntPtr(obj);
            IntPtr fn = Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size);
            // A new delegate is built on every call, so callers that hit a slot often can keep the
            // result.
            return (T)(object)Marshal.GetDelegateForFunctionPointer(fn, typeof(T));
        }

        public static void Release(ref IntPtr p)
        {
            // Zeroing the variable makes a second Release on it a no-op instead of an extra
            // decrement.
            if (p != IntPtr.Zero) { Marshal.Release(p); p = IntPtr.Zero; }
        }

        /// <summary>
        /// Every signature is StdCall with the this pointer first. Methods returning an HRESULT are
        /// declared int; the rest return void.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void FlushFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CopyResourceFn(IntPtr self, IntPtr dst, IntPtr src);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CopySubresourceRegionFn(IntPtr self, IntPtr dst, uint dstSub,
            uint x, uint y, uint z, IntPtr src, uint srcSub, ref Box box);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CreateTexture2DFn(IntPtr self, ref TexDesc desc, IntPtr init, out IntPtr tex);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void GetDescFn(IntPtr self, out TexDesc desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void UpdateSubFn(IntPtr self, IntPtr dst, uint dstSub, IntPtr box,
            IntPtr data, uint rowPitch, uint depthPitch);

        // IMFDXGIDeviceManager and IMF2DBuffer
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int ResetDeviceFn(IntPtr self, IntPtr dev, uint token);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int ContigLenFn(IntPtr self, out uint len);

        // makes the device's own context calls safe against our copy threads
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SetMtFn(IntPtr self, int on);
    }
}
