namespace ZenriDex;
using System;
using System.Runtime.InteropServices;
 
// Direct3D 11 through raw COM, with the calls made by vtable slot.
internal static class D3D {
  public const int DRIVER_TYPE_HARDWARE=1;
  public const uint CREATE_DEVICE_BGRA_SUPPORT=0x20;
  public const uint SDK_VERSION=7;
  public const uint FORMAT_B8G8R8A8_UNORM=87;
  public const uint USAGE_STAGING=3;
  public const uint CPU_ACCESS_READ=0x20000;
  public const int MAP_READ=1;
  [DllImport("d3d11.dll")] public static extern int D3D11CreateDevice(IntPtr adapter,int driverType,IntPtr software,uint flags,IntPtr levels,uint numLevels,uint sdk,out IntPtr device,out int level,out IntPtr context);
  [DllImport("d3d11.dll")] public static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice,out IntPtr graphicsDevice);
  /// <summary>
  /// The first pointer-sized field of a COM object is its vtable. Slot 3 on 64-bit is byte offset
  /// 24. No reference is added, so obj must stay alive while the delegate is used.
  /// </summary>
  public static T Slot<T>(IntPtr obj,int slot) where T:class {
    IntPtr vtbl=Marshal.ReadIntPtr(obj);
    return (T)(object)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(vtbl,slot*IntPtr.Size),typeof(T));
  }
  // Texture description, and mapping a resource for reading.
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void GetDescFn(IntPtr self,out TexDesc desc);
  /// <summary>
  /// Returns an HRESULT, where negative means the map failed and m is not usable.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int MapFn(IntPtr self,IntPtr res,uint sub,int type,uint flags,out Mapped m);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void UnmapFn(IntPtr self,IntPtr res,uint sub);
  // ID3D11DeviceContext::CopySubresourceRegion and ID3D11Device::CreateTexture2D.
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void CopyRegionFn(IntPtr self,IntPtr dst,uint dstSub,uint dx,uint dy,uint dz,IntPtr src,uint srcSub,ref Box box);
  /// <summary>
  /// Returns an HRESULT; tex is only valid when it is not negative.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateTexture2DFn(IntPtr self,ref TexDesc desc,IntPtr init,out IntPtr tex);
}
// D3D11_TEXTURE2D_DESC, with its DXGI_SAMPLE_DESC laid out inline.
[StructLayout(LayoutKind.Sequential)] internal struct TexDesc {
  public uint Width,Height,MipLevels,ArraySize,Format,SampleCount,SampleQuality,Usage,BindFlags,CpuAccessFlags,MiscFlags;
}
// D3D11_BOX: the region a copy takes, right, bottom and back exclusive.
[StructLayout(LayoutKind.Sequential)] internal struct Box {
  public uint Left,Top,Front,Right,Bottom,Back;
}
// D3D11_MAPPED_SUBRESOURCE: where a mapped resource's rows are and how far apart.
[StructLayout(LayoutKind.Sequential)] internal struct Mapped {
  public IntPtr Data; public uint RowPitch,DepthPitch;
}
