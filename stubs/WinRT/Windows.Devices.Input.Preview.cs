// Stand-in for Windows.Devices.Input.Preview (WinRT), the eye-gaze devices: this PC has none. The
// watcher finishes its enumeration with no device added, and this program gets no gaze source.
using Windows.Foundation;

namespace Windows.Devices.Input.Preview
{
    public enum GazeDeviceConfigurationStatePreview { Unknown = 0, Ready = 1, Configuring = 2, ScreenSetupNeeded = 3, UserCalibrationNeeded = 4 }

    public sealed class GazeDevicePreview
    {
        internal GazeDevicePreview() { }
        public uint Id { get; internal set; }
        public bool CanTrackEyes { get; internal set; }
        public GazeDeviceConfigurationStatePreview ConfigurationState { get; internal set; }
    }

    public sealed class GazeDeviceWatcherAddedPreviewEventArgs
    {
        internal GazeDeviceWatcherAddedPreviewEventArgs() { }
        public GazeDevicePreview Device { get; internal set; }
    }

    public sealed class GazeDeviceWatcherPreview
    {
        internal GazeDeviceWatcherPreview() { }
        public event TypedEventHandler<GazeDeviceWatcherPreview, GazeDeviceWatcherAddedPreviewEventArgs> Added;
        public event TypedEventHandler<GazeDeviceWatcherPreview, object> EnumerationCompleted;

        // No device to add: the enumeration is complete at once.
        public void Start()
        {
            var done = EnumerationCompleted;
            if (done != null) done(this, null);
        }

        public void Stop() { }
    }

    public sealed class GazeInputSourcePreview
    {
        GazeInputSourcePreview() { }
        public static GazeDeviceWatcherPreview CreateWatcher() { return new GazeDeviceWatcherPreview(); }
        public static GazeInputSourcePreview GetForCurrentView() { return null; }
    }
}
