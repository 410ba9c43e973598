/*
 * Opens a camera's live stream in BGR24, the one format NormalRenderer draws, and connects the
 * stream's frame and status events to the LiveSource handlers. Closing removes those handlers
 * before it closes and clears the stream.
 */
using System;
using VideoOS.Platform;
using VideoOS.Platform.Live;

namespace InsightViewer.Core.ViewItemUserControlManager.Video
{
    public partial class NormalLiveSource : LiveSource
    {
        public override void OpenVideoLive(Item camera)
        {
            try
            {
                // Errors from construction, subscription, Init or SingleFrameQueue are caught
                // below, so a failed open leaves no exception for the caller.
                _bitmapLiveSource = new BitmapLiveSource(camera, BitmapFormat.BGR24)
                {
                    Width = 0, Height = 0, FPS = 0
                };
                _bitmapLiveSource.LiveContentEvent += OnLiveContentEvent;
                _bitmapLiveSource.LiveStatusEvent += OnLiveStatusEvent;
                _bitmapLiveSource.Init();
                _bitmapLiveSource.SingleFrameQueue = true;
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// A no-op when nothing is open, so it can follow a failed open or be called more than
        /// once.
        /// </summary>
        public override void CloseVideoLive()
        {
            if (_bitmapLiveSource != null)
            {
                _bitmapLiveSource.LiveStatusEvent -= OnLiveStatusEvent;
                _bitmapLiveSource.LiveContentEvent -= OnLiveContentEvent;
                _bitmapLiveSource.Close();
                _bitmapLiveSource = null;
            }
        }
    }
}
