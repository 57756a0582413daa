// WASAPI capture in shared mode: the default microphone, or what the default output plays
// (loopback). The COM interfaces are declared in their vtable order, members up to the last one
// called.

using System;
using System.Runtime.InteropServices;

namespace EvviVia
{
    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioClient
    {
        void Initialize(int shareMode, uint streamFlags, long bufferDuration, long periodicity, IntPtr format, IntPtr sessionGuid);
        void GetBufferSize(out uint frames);
        void GetStreamLatency(out long latency);
        void GetCurrentPadding(out uint frames);
        [PreserveSig] int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest);
        void GetMixFormat(out IntPtr format);
        void GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        void Start();
        void Stop();
        void Reset();
        void SetEventHandle(IntPtr handle);
        void GetService([In] ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioCaptureClient
    {
        void GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong devicePosition, out ulong qpcPosition);
        void ReleaseBuffer(uint frames);
        void GetNextPacketSize(out uint frames);
    }

    internal static class Wasapi
    {
        [ComImport, Guid("A95664D2-9614-4F35-A746-DE8DB63617E6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IMMDeviceEnumerator
        {
            void EnumAudioEndpoints(int dataFlow, int stateMask, out IntPtr devices);
            void GetDefaultAudioEndpoint(int dataFlow, int role, out IMMDevice device);
        }

        [ComImport, Guid("D666063F-1587-4E43-81F1-B948E807363F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IMMDevice
        {
            void Activate([In] ref Guid iid, int clsCtx, IntPtr activationParams, [MarshalAs(UnmanagedType.IUnknown)] out object client);
        }

        [DllImport("ole32.dll")]
        static extern int CoCreateInstance([In] ref Guid clsid, IntPtr outer, int clsCtx, [In] ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object o);

        static readonly Guid MMDeviceEnumerator = new Guid("BCDE0395-E52F-467C-8E3D-C4579291692E");
        static readonly Guid FloatSubtype = new Guid("00000003-0000-0010-8000-00aa00389b71");   // KSDATAFORMAT_SUBTYPE_IEEE_FLOAT
        const int CLSCTX_ALL = 23;
        const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;

        /// <summary>
        /// An open, started stream and the shape of its samples (the device's mix format).
        /// </summary>
        public sealed class Capture
        {
            public IAudioClient Ac;
            public IAudioCaptureClient Cap;
            public int Rate, Channels, Bits;
            public bool IsFloat;
        }

        /// <summary>
        /// The default microphone, or the default output in loopback, in shared mode with a one
        /// second buffer, started. Null when there is no such device or it cannot be opened.
        /// </summary>
        public static Capture Open(bool loopback)
        {
            IAudioClient ac = null;
            IntPtr fmt = IntPtr.Zero;
            try
            {
                Guid clsid = MMDeviceEnumerator, iidEnum = typeof(IMMDeviceEnumerator).GUID;
                object e;
                Marshal.ThrowExceptionForHR(CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_ALL, ref iidEnum, out e));
                var en = (IMMDeviceEnumerator)e;
                IMMDevice dev;
                // eRender 0 / eCapture 1, role eConsole 0.
                en.GetDefaultAudioEndpoint(loopback ? 0 : 1, 0, out dev);
                if (dev == null) return null;
                Guid iidClient = typeof(IAudioClient).GUID;
                object o;
                dev.Activate(ref iidClient, CLSCTX_ALL, IntPtr.Zero, out o);
                ac = (IAudioClient)o;
                ac.GetMixFormat(out fmt);
                var c = new Capture { Ac = ac };
                // WAVEFORMATEX: tag at 0, channels at 2, rate at 4, bits at 14; a
                // WAVEFORMATEXTENSIBLE (tag 0xFFFE) names its subtype at 24.
                int tag = (ushort)Marshal.ReadInt16(fmt, 0);
                c.Channels = Marshal.ReadInt16(fmt, 2);
                c.Rate = Marshal.ReadInt32(fmt, 4);
                c.Bits = Marshal.ReadInt16(fmt, 14);
                if (tag == 3) c.IsFloat = true;
                else if (tag == 0xFFFE)
                {
                    byte[] g = new byte[16];
                    Marshal.Copy(new IntPtr(fmt.ToInt64() + 24), g, 0, 16);
                    c.IsFloat = new Guid(g) == FloatSubtype;
                }
                // Shared mode (0), buffer of 1 s in 100 ns units.
                ac.Initialize(0, loopback ? AUDCLNT_STREAMFLAGS_LOOPBACK : 0, 10000000, 0, fmt, IntPtr.Zero);
                Guid iidCapture = typeof(IAudioCaptureClient).GUID;
                ac.GetService(ref iidCapture, out o);
                c.Cap = (IAudioCaptureClient)o;
                ac.Start();
                return c;
            }
            catch (Exception)
            {
                if (ac != null) try { Marshal.ReleaseComObject(ac); } catch { }
                return null;
            }
            finally
            {
                if (fmt != IntPtr.Zero) Marshal.FreeCoTaskMem(fmt);
            }
        }

        /// <summary>
        /// One sample of a packet as -1..1: channel of frame, interleaved, in the stream's format
        /// (32-bit float, or 16, 24 or 32-bit integers).
        /// </summary>
        public static float Sample(Capture c, IntPtr data, long frame, int channel)
        {
            long idx = frame * c.Channels + channel;
            if (c.IsFloat) return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(data, (int)(idx * 4))), 0);
            if (c.Bits == 32) return Marshal.ReadInt32(data, (int)(idx * 4)) / 2147483648f;
            if (c.Bits == 24)
            {
                int at = (int)(idx * 3);
                return (Marshal.ReadByte(data, at) << 8 | Marshal.ReadByte(data, at + 1) << 16 | Marshal.ReadByte(data, at + 2) << 24) / 2147483648f;
            }
            return Marshal.ReadInt16(data, (int)(idx * 2)) / 32768f;
        }

        public static void Close(Capture c)
        {
            if (c == null) return;
            try { c.Ac.Stop(); } catch { }
            try { if (c.Cap != null) Marshal.ReleaseComObject(c.Cap); } catch { }
            try { Marshal.ReleaseComObject(c.Ac); } catch { }
        }
    }
}
