/*
 * Pairs one live source and one playback source for a single view item and passes their frames and
 * status on as delegate callbacks. The constructor creates and wires both sources, and Close
 * unhooks and closes them. OpenVideo opens both for a camera, then StartVideo starts live for
 * ClientLive and ClientSetup and playback for any other mode, using the mode last given to
 * ModeChanged. StopVideo and CloseVideo shut the sources down but keep the wiring, so the
 * controller can open another camera.
 */
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using InsightViewer.Core.ViewItemUserControlManager.Video.VideoSource;
using System;
using System.Threading.Tasks;

namespace InsightViewer.Core.ViewItemUserControlManager.Video
{
    public class VideoSourceController
    {
        private LiveSource _liveSource;

        private PlaybackSource _playbackSource;

        public Action<LiveSourceBitmapContent> LiveSourceEvent;

        public Action<VideoUtility.TLiveStatusFlags> LiveStatusEvent;

        public Action<BitmapData> PlaybackSourceEvent;

        public Action<bool> LiveModeChangedEvent;
        
         /// <summary>
         /// Defaults to ClientLive, so until ModeChanged is called StartVideo starts live video.
         /// </summary>
         private VideoOS.Platform.Mode _mode = VideoOS.Platform.Mode.ClientLive;

        public VideoSourceController()
        {
            // The live path uses EnhanceLiveSource, so live frames arrive in the YUV420on709
            // format.
            _liveSource = new EnhanceLiveSource();
            _liveSource.LiveContentEvent += OnLiveContentEvent;
            _liveSource.LiveStatusEvent += OnLiveStatusEvent;

            _playbackSource = new PlaybackSource();
            // Init runs before the playback handler is attached.
            _playbackSource.Init();
            _playbackSource.VideoPlaybackContent += OnPlaybackContentEvent;
        }

        /// <summary>
        /// Unhooks before closing so no frame reaches subscribers during teardown. The live
        /// source's Close stops live mode before closing the stream.
        /// </summary>
        public void Close()
        {
            _liveSource.LiveContentEvent -= OnLiveContentEvent;
            _liveSource.LiveStatusEvent -= OnLiveStatusEvent;
            _liveSource.Close();

            _playbackSource.VideoPlaybackContent -= OnPlaybackContentEvent;
            _playbackSource.Close();
        }

        /// <summary>
        /// Only the playback source is told about selection changes.
        /// </summary>
        public void ChangeSelected(bool isSelected)
        {
            _playbackSource.ChangeSelected(isSelected);
        }

        private void OnLiveStatusEvent(VideoUtility.TLiveStatusFlags liveStatusFlags)
        {
            LiveStatusEvent?.Invoke(liveStatusFlags);
        }

        private void OnLiveContentEvent(LiveSourceBitmapContent liveSourceBitmapContent)
        {
            LiveSourceEvent?.Invoke(liveSourceBitmapContent);
        }

        private void OnPlaybackContentEvent(BitmapData bitmapData)
        {
            PlaybackSourceEvent?.Invoke(bitmapData);
        }
        
        public void ModeChanged(VideoOS.Platform.Mode mode)
        {
            _mode = mode;
        }

        /// <summary>
        /// A null camera does nothing. Otherwise each open runs on a thread-pool task and finishes
        /// before the next begins.
        /// </summary>
        public async Task OpenVideo(Item selectedCamera)
        {
            if (selectedCamera != null)
            {
                // OpenVideoLive swallows its own errors, so a failed live open still lets playback
                // open and StartVideo run.
                await Task.Run(() => { _liveSource.OpenVideoLive(selectedCamera); });
                await Task.Run(() => { _playbackSource.OpenVideoPlayback(selectedCamera); });
                // The bool result of StartVideo is not checked, so a failed start does not fail
                // OpenVideo.
                await StartVideo();
            }
        }

        public async Task<bool> StartVideo()
        {
            var isStarted = true;
            // _mode is read inside the task, so the mode in effect when the task runs decides
            // which source starts.
            await Task.Run(() =>
            {
                try
                {
                    if (_mode == VideoOS.Platform.Mode.ClientLive || _mode == VideoOS.Platform.Mode.ClientSetup)
                    {
                        StartVideoLive();
                        // Only the live branch reports a mode change. Starting playback raises
                        // nothing here.
                        LiveModeChangedEvent?.Invoke(true);
                    }
                    else
                    {
                        StartVideoPlayback();
                    }
                }
                catch (Exception)
                {
                    // A throw from either start, or from a LiveModeChangedEvent subscriber,
                    // becomes false instead of an exception.
                    isStarted = false;
                }
            }).ConfigureAwait(false);
            return isStarted;
        }

        private void StartVideoLive()
        {
            _liveSource.StartVideoLive();
        }

        private void StartVideoPlayback()

        {
            _playbackSource.StartVideoPlayback();
        }

        /// <summary>
        /// Stopping also reports live mode as true, so the metadata clear timer returns to live
        /// behaviour while video is idle. Errors are ignored so that teardown can continue, and
        /// playback is closed and the mode reported even when stopping live throws.
        /// </summary>
        public void StopVideo()
        {
            try
            {
                try
                {
                    _liveSource.StopVideoLive();
                }
                finally
                {
                    _playbackSource.CloseVideoPlayback();
                    LiveModeChangedEvent?.Invoke(true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the live stream and playback but keeps the subscriptions, unlike Close.
        /// </summary>
        public void CloseVideo()
        {
            _liveSource.CloseVideoLive();
            _playbackSource.CloseVideoPlayback();
        }
    }
}
