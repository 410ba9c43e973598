/*
 * Opens a camera's live stream as BitmapLiveSource frames in the YUV420on709 format and routes its
 * frame and status events into the shared LiveSource handlers. CloseVideoLive unhooks both
 * handlers, closes the stream and clears the field.
 */
using System;
using VideoOS.Platform;
using VideoOS.Platform.Live;

namespace InsightViewer.Core.ViewItemUserControlManager.Video
{
    public partial class EnhanceLiveSource : LiveSource
    {
        public override void OpenVideoLive(Item camera)
        {
            try
            {
                // Width, Height and FPS of zero are passed as given. If any step below throws, the
                // exception is swallowed, and _bitmapLiveSource may already hold the new stream
                // with only some of the later steps done.
                _bitmapLiveSource = new BitmapLiveSource(camera, BitmapFormat.YUV420on709)
                {
                    Width = 0, Height = 0, FPS = 0
                };
                _bitmapLiveSource.LiveContentEvent += OnLiveContentEvent;
                _bitmapLiveSource.LiveStatusEvent += OnLiveStatusEvent;
                _bitmapLiveSource.Init();
                // Set after Init, in the same order as in NormalLiveSource.
                _bitmapLiveSource.SingleFrameQueue = true;
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Handlers are removed before Close so no event reaches them during or after shutdown.
        /// Calling this twice is harmless because of the null check.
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
