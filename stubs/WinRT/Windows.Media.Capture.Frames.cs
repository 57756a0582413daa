// Stand-in for Windows.Media.Capture.Frames (WinRT), the frame source and reader members the
// helpers call: this PC has no camera, so there is no source group, and none of the rest is made.
using System;
using System.Collections.Generic;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace Windows.Media.Capture.Frames
{
    public enum MediaFrameSourceKind { Custom = 0, Color = 1, Infrared = 2, Depth = 3, Audio = 4, Image = 5, Metadata = 6 }

    public enum MediaFrameReaderStartStatus
    {
        Success = 0, UnknownFailure = 1, DeviceNotAvailable = 2, OutputFormatNotSupported = 3, ExclusiveControlNotAvailable = 4
    }

    public sealed class MediaFrameSourceGroup
    {
        internal MediaFrameSourceGroup() { }
        public string Id { get; internal set; }
        public string DisplayName { get; internal set; }
        public IReadOnlyList<MediaFrameSourceInfo> SourceInfos { get; internal set; }

        public static IAsyncOperation<IReadOnlyList<MediaFrameSourceGroup>> FindAllAsync()
        {
            return new Done<IReadOnlyList<MediaFrameSourceGroup>>(new MediaFrameSourceGroup[0]);
        }
    }

    public sealed class MediaFrameSourceInfo
    {
        internal MediaFrameSourceInfo() { }
        public string Id { get; internal set; }
        public MediaFrameSourceKind SourceKind { get; internal set; }
        public MediaStreamType MediaStreamType { get; internal set; }
        public DeviceInformation DeviceInformation { get; internal set; }
    }

    public sealed class VideoMediaFrameFormat
    {
        internal VideoMediaFrameFormat() { }
        public uint Width { get; internal set; }
        public uint Height { get; internal set; }
    }

    public sealed class MediaFrameFormat
    {
        internal MediaFrameFormat() { }
        public string Subtype { get; internal set; }
        public VideoMediaFrameFormat VideoFormat { get; internal set; }
    }

    public sealed class MediaFrameSource
    {
        internal MediaFrameSource() { }
        public MediaFrameSourceInfo Info { get; internal set; }
        public IReadOnlyList<MediaFrameFormat> SupportedFormats { get; internal set; }
        public IAsyncAction SetFormatAsync(MediaFrameFormat format) { return new DoneAction(new NotSupportedException("no camera")); }
    }

    public sealed class VideoMediaFrame
    {
        internal VideoMediaFrame() { }
        public SoftwareBitmap SoftwareBitmap { get; internal set; }
    }

    public sealed class MediaFrameReference : IDisposable
    {
        internal MediaFrameReference() { }
        public TimeSpan? SystemRelativeTime { get; internal set; }
        public VideoMediaFrame VideoMediaFrame { get; internal set; }
        public void Dispose() { }
    }

    public sealed class MediaFrameReader : IDisposable
    {
        internal MediaFrameReader() { }
        public IAsyncOperation<MediaFrameReaderStartStatus> StartAsync()
        {
            return new Done<MediaFrameReaderStartStatus>(MediaFrameReaderStartStatus.DeviceNotAvailable);
        }
        public IAsyncAction StopAsync() { return new DoneAction(); }
        public MediaFrameReference TryAcquireLatestFrame() { return null; }
        public void Dispose() { }
    }
}
