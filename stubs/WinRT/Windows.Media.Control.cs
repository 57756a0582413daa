// Stand-in for Windows.Media.Control (WinRT): the global media session manager that tells which
// player plays what and presses its buttons. It answers as a PC with no media session: the manager
// has no sessions, so there is no current one.
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.Control
{
    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        GlobalSystemMediaTransportControlsSessionManager() { }

        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            return new Done<GlobalSystemMediaTransportControlsSessionManager>(new GlobalSystemMediaTransportControlsSessionManager());
        }

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() { return new GlobalSystemMediaTransportControlsSession[0]; }

        public GlobalSystemMediaTransportControlsSession GetCurrentSession() { return null; }
    }

    // A player's session: closed, nothing playing, no button enabled; a press is not taken.
    public sealed class GlobalSystemMediaTransportControlsSession
    {
        internal GlobalSystemMediaTransportControlsSession() { }

        public string SourceAppUserModelId { get { return ""; } }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() { return new GlobalSystemMediaTransportControlsSessionPlaybackInfo(); }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() { return new GlobalSystemMediaTransportControlsSessionTimelineProperties(); }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            return new Done<GlobalSystemMediaTransportControlsSessionMediaProperties>(new GlobalSystemMediaTransportControlsSessionMediaProperties());
        }

        public IAsyncOperation<bool> TryTogglePlayPauseAsync() { return new Done<bool>(false); }
        public IAsyncOperation<bool> TryPlayAsync() { return new Done<bool>(false); }
        public IAsyncOperation<bool> TryPauseAsync() { return new Done<bool>(false); }
        public IAsyncOperation<bool> TrySkipNextAsync() { return new Done<bool>(false); }
        public IAsyncOperation<bool> TrySkipPreviousAsync() { return new Done<bool>(false); }
    }

    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed = 0, Opened = 1, Changing = 2, Stopped = 3, Playing = 4, Paused = 5 }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        internal GlobalSystemMediaTransportControlsSessionPlaybackInfo() { Controls = new GlobalSystemMediaTransportControlsSessionPlaybackControls(); }
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; private set; }
        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; private set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls
    {
        internal GlobalSystemMediaTransportControlsSessionPlaybackControls() { }
        public bool IsPlayEnabled { get; private set; }
        public bool IsPauseEnabled { get; private set; }
        public bool IsNextEnabled { get; private set; }
        public bool IsPreviousEnabled { get; private set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        internal GlobalSystemMediaTransportControlsSessionTimelineProperties() { }
        public TimeSpan Position { get; private set; }
        public TimeSpan EndTime { get; private set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        internal GlobalSystemMediaTransportControlsSessionMediaProperties() { Title = ""; Artist = ""; AlbumTitle = ""; }
        public string Title { get; private set; }
        public string Artist { get; private set; }
        public string AlbumTitle { get; private set; }
        public IRandomAccessStreamReference Thumbnail { get; private set; }
    }
}
