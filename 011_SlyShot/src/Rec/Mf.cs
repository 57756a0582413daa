/*
 * Declares the Media Foundation attribute keys, format identifiers, reader stream constants and
 * the mfplat and mfreadwrite entry points that the reader and recorder code calls. Every import
 * uses PreserveSig false, so a failing HRESULT comes back as a .NET exception instead of a return
 * value. SetVideo fills a media type with the video major type, a subtype, frame size, frame rate
 * and square pixels. Up and Down share one process-wide counter. MFStartup runs on the Up that
 * takes the count from zero to one, and MFShutdown runs on the Down that brings it back to zero,
 * so each Up needs a matching Down.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SlyShot.Rec
{
    /// <summary>
    /// Media Foundation plumbing. The SDK object model is COM-vtable heavy;
    /// rather than MarshalAs a few of the COM lifetimes get ours and are
    /// released deterministically by the callers.
    /// </summary>
    static class Mf
    {
        /// <summary>
        /// These are static readonly fields, and C# will not pass them by ref to the attribute
        /// setters and getters. Callers therefore copy a key or value into a local first.
        /// </summary>
        public static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        public static readonly Guid MF_MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public static readonly Guid MFMediaType_Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        public static readonly Guid MFMediaType_Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        public static readonly Guid MFVideoFormat_H264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
        public static readonly Guid MFVideoFormat_RGB32 = new Guid("00000016-0000-0010-8000-00AA00389B71");
        public static readonly Guid MFVideoFormat_ARGB32 = new Guid("00000015-0000-0010-8000-00AA00389B71");
        public static readonly Guid MF_MT_AVG_BITRATE = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        public static readonly Guid MF_MT_INTERLACE_MODE = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        public static readonly Guid MF_MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        public static readonly Guid MF_MT_FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        public static readonly Guid MF_MT_DEFAULT_STRIDE = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
        public static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new Guid("a634a91c-822b-41b9-a494-4de4643612b0");
        public static readonly Guid MF_SINK_WRITER_DISABLE_THROTTLING = new Guid("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
        public static readonly Guid MF_SINK_WRITER_D3D_MANAGER = new Guid("ec822da2-e1e9-4b29-a0d8-563c719f5269");
        public static readonly Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING = new Guid("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
        public static readonly Guid MF_PD_DURATION = new Guid("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
        public static readonly Guid CODECAPI_AVEncMPVGOPSize = new Guid("95f31b26-95a4-41aa-9303-246a7fc6eef1");
        public static readonly Guid MFSampleExtension_CleanPoint = new Guid("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
        public static readonly Guid MFAudioFormat_AAC = new Guid("00001610-0000-0010-8000-00AA00389B71");
        public static readonly Guid MFAudioFormat_PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");
        public static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new Guid("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
        public static readonly Guid MF_MT_AUDIO_NUM_CHANNELS = new Guid("37e48bf5-645e-4c5b-89de-ada9e29b696a");
        public static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new Guid("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
        public static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new Guid("1aab75c8-cfef-451c-ab95-ac034b8e1731");
        public static readonly Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new Guid("322de230-9eeb-43bd-ab7a-ff412251541d");
        public static readonly Guid MF_MT_AAC_PAYLOAD_TYPE = new Guid("bfbabe79-7434-4d1c-94f0-72a3b9e17188");

        /// <summary>
        /// These are pseudo stream indices that a source reader accepts in place of a real index.
        /// MEDIASOURCE names the source itself, which is how Probe reads the duration through
        /// GetPresentationAttribute.
        /// </summary>
        public const uint FIRST_VIDEO_STREAM = 0xFFFFFFFC;  // MF_SOURCE_READER_FIRST_VIDEO_STREAM
        public const uint FIRST_AUDIO_STREAM = 0xFFFFFFFD;
        public const uint MEDIASOURCE = 0xFFFFFFFF;
        /// <summary>
        /// This is an alias holding the same value as FIRST_VIDEO_STREAM.
        /// </summary>
        public const uint MF_SOURCE_READER_FIRST_VIDEO_STREAM = FIRST_VIDEO_STREAM;
        public const uint MF_SOURCE_READER_ALL_STREAMS = 0xFFFFFFFE;
        public const uint MF_SOURCE_READERF_ENDOFSTREAM = 2;   // a flag ReadSample returns

        /// <summary>
        /// With PreserveSig false the HRESULT is not returned. Any failure code is thrown as an
        /// exception, so callers put these calls inside try blocks.
        /// </summary>
        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFStartup(uint version, uint flags);
        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFShutdown();
        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFCreateMediaType(out IMFMediaType mt);
        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFCreateAttributes(out IMFAttributes attrs, uint size);
        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFCreateSample(out IMFSample sample);
        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFCreateMemoryBuffer(uint size, out IMFMediaBuffer buf);
        /// <summary>
        /// The manager comes back as a raw pointer, not a wrapped interface, so whoever receives it
        /// releases it by hand.
        /// </summary>
        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFCreateDXGIDeviceManager(out uint token, out IntPtr manager);
        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFCreateDXGISurfaceBuffer(ref Guid riid, IntPtr surface,
            uint subresource, [MarshalAs(UnmanagedType.Bool)] bool bottomUp, out IMFMediaBuffer buffer);
        /// <summary>
        /// This copies lines rows of widthBytes each between two buffers whose strides may differ.
        /// Probe calls it one row at a time with lines set to 1.
        /// </summary>
        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFCopyImage(IntPtr dst, int dstStride, IntPtr src, int srcStride, uint widthBytes, uint lines);
        [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        public static extern void MFCreateSinkWriterFromURL(string url, IntPtr byteStream, IMFAttributes attrs, out IMFSinkWriter writer);
        [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        public static extern void MFCreateSourceReaderFromURL(string url, IMFAttributes attrs, out IMFSourceReader reader);

        // convenience typed setters take the attribute key and value pieces
        public static void SetVideo(IMFMediaType t, Guid subtype, int w, int h, int fps)
        {
            // The two locals k and v are reused for every key, because the readonly fields cannot
            // be passed by ref directly.
            Guid k = MF_MT_MAJOR_TYPE; Guid v = MFMediaType_Video;
            t.SetGUID(ref k, ref v);
            k = MF_MT_SUBTYPE; v = subtype;
            t.SetGUID(ref k, ref v);
            k = MF_MT_INTERLACE_MODE; t.SetUINT32(ref k, 2);
            // Width goes in the high 32 bits and height in the low 32. For example, 1920x1080
            // packs as (1920 << 32) | 1080. The uint cast keeps each half to 32 bits before the
            // shift.
            k = MF_MT_FRAME_SIZE; t.SetUINT64(ref k, ((ulong)(uint)w << 32) | (uint)h);
            // Frame rate is stored as a numerator over a denominator of 1. For example, fps 30
            // becomes (30 << 32) | 1.
            k = MF_MT_FRAME_RATE; t.SetUINT64(ref k, ((ulong)(uint)fps << 32) | 1);
            // This sets a 1:1 pixel aspect ratio, with the same high-over-low packing as the frame
            // size.
            k = MF_MT_PIXEL_ASPECT_RATIO; t.SetUINT64(ref k, (1UL << 32) | 1);
        }

        /// <summary>
        /// The number of outstanding Up calls, shared by every caller in the process.
        /// </summary>
        static int started;
        /// <summary>
        /// Interlocked makes the increment atomic, so only one caller sees the count become 1 and
        /// calls MFStartup.
        /// </summary>
        public static void Up() { if (Interlocked.Increment(ref started) == 1) MFStartup(0x00020070, 0); }
        /// <summary>
        /// Only the Down that brings the count to zero calls MFShutdown. Any earlier Down leaves
        /// Media Foundation running for the remaining users.
        /// </summary>
        public static void Down() { if (Interlocked.Decrement(ref started) == 0) MFShutdown(); }
    }
}
