// Stand-in for Windows.Media.Capture (WinRT), the MediaCapture members the helpers call: this PC
// has no camera, so initializing a capture fails as it does there, and it has no frame sources.
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Media.Capture.Frames;

namespace Windows.Media.Capture
{
    public enum MediaStreamType { VideoPreview = 0, VideoRecord = 1, Audio = 2, Photo = 3, Metadata = 4 }
    public enum MediaCaptureSharingMode { ExclusiveControl = 0, SharedReadOnly = 1 }
    public enum MediaCaptureMemoryPreference { Auto = 0, Cpu = 1 }
    public enum StreamingCaptureMode { AudioAndVideo = 0, Audio = 1, Video = 2 }

    public sealed class MediaCaptureInitializationSettings
    {
        public MediaFrameSourceGroup SourceGroup { get; set; }
        public MediaCaptureSharingMode SharingMode { get; set; }
        public MediaCaptureMemoryPreference MemoryPreference { get; set; }
        public StreamingCaptureMode StreamingCaptureMode { get; set; }
    }

    public sealed class MediaCapture : IDisposable
    {
        static readonly Exception NoCamera = new Exception("No capture devices are available.");

        public IReadOnlyDictionary<string, MediaFrameSource> FrameSources { get; } = new Dictionary<string, MediaFrameSource>();

        public IAsyncAction InitializeAsync(MediaCaptureInitializationSettings settings) { return new DoneAction(NoCamera); }

        public IAsyncOperation<MediaFrameReader> CreateFrameReaderAsync(MediaFrameSource source) { return new Done<MediaFrameReader>(NoCamera); }
        public IAsyncOperation<MediaFrameReader> CreateFrameReaderAsync(MediaFrameSource source, string outputSubtype) { return new Done<MediaFrameReader>(NoCamera); }

        public void Dispose() { }
    }
}
