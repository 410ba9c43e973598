/*
 * Base for live camera sources that share one BitmapLiveSource. A subclass creates that stream in
 * OpenVideoLive and subscribes it to the two protected handlers, which turn SDK events into plain
 * delegate callbacks. Frame content is handed to LiveContentEvent and disposed as soon as the
 * callback returns, so subscribers must finish with it inside the call. Start and stop only toggle
 * LiveModeStart on an open stream and do nothing before OpenVideoLive or after CloseVideoLive.
 */
using System;
using VideoOS.Platform;
using VideoOS.Platform.Live;

namespace InsightViewer.Core.ViewItemUserControlManager.Video
{
    public abstract class LiveSource
    {
        /// <summary>
        /// Null until a subclass opens a stream and again after CloseVideoLive. StartVideoLive and
        /// StopVideoLive check it for null.
        /// </summary>
        protected BitmapLiveSource _bitmapLiveSource;

        /// <summary>
        /// Public delegate fields rather than events, so any holder can assign or invoke them
        /// directly.
        /// </summary>
        public Action<LiveSourceBitmapContent> LiveContentEvent;

        public Action<VideoUtility.TLiveStatusFlags> LiveStatusEvent;

        public abstract void OpenVideoLive(Item camera);

        public abstract void CloseVideoLive();

        public LiveSource()
        {
        }

        /// <summary>
        /// Stops live mode first, then lets the subclass unhook, close and clear the stream.
        /// </summary>
        public void Close()
        {
            StopVideoLive();
            CloseVideoLive();
        }

        public void StartVideoLive()
        {
            if (_bitmapLiveSource != null)
            {
                _bitmapLiveSource.LiveModeStart = true;
            }
        }

        public void StopVideoLive()
        {
            if (_bitmapLiveSource != null)
            {
                _bitmapLiveSource.LiveModeStart = false;
            }
        }

        /// <summary>
        /// Hands each decoded live frame on, then frees it.
        /// </summary>
        protected void OnLiveContentEvent(object sender, EventArgs e)
        {
            // Other argument types or content kinds are dropped without a callback or a dispose.
            if (e is LiveContentEventArgs args && args.LiveContent is LiveSourceBitmapContent content)
            {
                try
                {
                    LiveContentEvent?.Invoke(content);
                }
                finally
                {
                    // Runs even when a subscriber throws, and that exception still propagates to
                    // the caller of this handler.
                    content.Dispose();
                }
            }
        }

        protected void OnLiveStatusEvent(object sender, EventArgs e)
        {
            if (e is LiveStatusEventArgs statusArgs)
            {
                // Each boolean is true only when its whole flag bit is set, and bLiveStatusNone
                // only when no flag is set at all. For example, Motion|Recording gives
                // bLiveStatusMotion and bLiveStatusRec true and every other field false.
                // bLiveStatusClientLive follows ClientLiveStopped.
                var liveStatusFlags = new VideoUtility.TLiveStatusFlags
                {
                    bLiveStatusNone = statusArgs.CurrentStatusFlags == StatusFlags.None,
                    bLiveStatusMotion = (statusArgs.CurrentStatusFlags & StatusFlags.Motion) == StatusFlags.Motion,
                    bLiveStatusNotification = (statusArgs.CurrentStatusFlags & StatusFlags.Notification) ==
                                              StatusFlags.Notification,
                    bLiveStatusOffline = (statusArgs.CurrentStatusFlags & StatusFlags.CameraConnectionLost) == StatusFlags.CameraConnectionLost,
                    bLiveStatusRec = (statusArgs.CurrentStatusFlags & StatusFlags.Recording) == StatusFlags.Recording,
                    bLiveStatusLiveFeed = (statusArgs.CurrentStatusFlags & StatusFlags.LiveFeed) == StatusFlags.LiveFeed,
                    bLiveStatusClientLive = (statusArgs.CurrentStatusFlags & StatusFlags.ClientLiveStopped) == StatusFlags.ClientLiveStopped,
                    bLiveStatusDBFail = (statusArgs.CurrentStatusFlags & StatusFlags.DatabaseFail) ==
                                        StatusFlags.DatabaseFail,
                    bLiveStatusDiskFull = (statusArgs.CurrentStatusFlags & StatusFlags.DatabaseDiskFull) == StatusFlags.DatabaseDiskFull
                };
                // Raised for every LiveStatusEventArgs, even when the flags match the previous
                // ones.
                LiveStatusEvent?.Invoke(liveStatusFlags);
            }
        }
    }
}
