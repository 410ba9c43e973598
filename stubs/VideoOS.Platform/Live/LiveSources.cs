// Stand-in for the host SDK (VideoOS.Platform.Live): live video and live metadata of a camera,
// delivered on a thread of the source as the recording server would stream them.
using System;
using System.Drawing;
using System.Threading;
using Newtonsoft.Json.Linq;
using VideoOS.Platform.Data;
using VideoOS.Platform.Metadata;

namespace VideoOS.Platform.Live
{
    [Flags]
    public enum StatusFlags
    {
        None = 0,
        Motion = 1,
        Notification = 2,
        CameraConnectionLost = 4,
        Recording = 8,
        LiveFeed = 16,
        ClientLiveStopped = 32,
        DatabaseFail = 64,
        DatabaseDiskFull = 128
    }

    public class LiveStatusEventArgs : EventArgs
    {
        public StatusFlags CurrentStatusFlags { get; set; }
    }

    /// <summary>
    /// What a live source delivers; the receiver disposes it.
    /// </summary>
    public abstract class LiveSourceContent : IDisposable
    {
        public abstract void Dispose();
    }

    public class LiveContentEventArgs : EventArgs
    {
        public LiveContentEventArgs(LiveSourceContent liveContent)
        {
            LiveContent = liveContent;
        }

        public LiveSourceContent LiveContent { get; }
    }

    /// <summary>
    /// A decoded live frame.
    /// </summary>
    public class LiveSourceBitmapContent : LiveSourceContent
    {
        private readonly PlanarFrame _frame;

        internal LiveSourceBitmapContent(PlanarFrame frame)
        {
            _frame = frame;
        }

        public BitmapFormat Format
        {
            get { return _frame.Format; }
        }

        public DateTime BeginTime
        {
            get { return _frame.DateTime; }
        }

        public int GetPlaneWidth(int plane)
        {
            return _frame.GetPlaneWidth(plane);
        }

        public int GetPlaneHeight(int plane)
        {
            return _frame.GetPlaneHeight(plane);
        }

        public int GetPlaneStride(int plane)
        {
            return _frame.GetPlaneStride(plane);
        }

        public IntPtr GetPlanePointer(int plane)
        {
            return _frame.GetPlanePointer(plane);
        }

        public override void Dispose()
        {
            _frame.Dispose();
        }
    }

    /// <summary>
    /// A live metadata document.
    /// </summary>
    public class MetadataLiveContent : LiveSourceContent
    {
        public MetadataLiveContent(MetadataContent content)
        {
            Content = content;
        }

        public MetadataContent Content { get; }

        public override void Dispose()
        {
        }
    }

    /// <summary>
    /// The streaming thread both live sources share: it delivers one content a frame period while
    /// LiveModeStart is set.
    /// </summary>
    public abstract class LiveSourceBase
    {
        private readonly object _sync = new object();
        private Thread _thread;
        private bool _liveModeStart;
        private bool _closed;

        protected LiveSourceBase(Item item)
        {
            Item = item;
        }

        public Item Item { get; }

        public event EventHandler LiveContentEvent;

        public event EventHandler LiveStatusEvent;

        protected JObject Camera { get; private set; }

        public bool LiveModeStart
        {
            get { return _liveModeStart; }
            set
            {
                _liveModeStart = value;
                RaiseStatus();
            }
        }

        public virtual void Init()
        {
            Camera = MediaStandIn.CameraOf(Item);
            if (Camera == null)
            {
                throw new MIPException("No camera for " + Item.Name);
            }
            lock (_sync)
            {
                _closed = false;
                // Each source here runs its own background thread that makes content on a timer of
                // the camera's frame period. In the SDK, the content is streamed from the
                // recording server.
                _thread = new Thread(Stream) { IsBackground = true, Name = "Live " + Item.Name };
                _thread.Start();
            }
        }

        public void Close()
        {
            lock (_sync)
            {
                _closed = true;
                Monitor.PulseAll(_sync);
            }
        }

        protected abstract LiveSourceContent NextContent(DateTime frameTime);

        private void RaiseStatus()
        {
            StatusFlags flags;
            if (!MediaStandIn.IsUp(Camera))
            {
                flags = StatusFlags.CameraConnectionLost;
            }
            else if (!_liveModeStart)
            {
                flags = StatusFlags.ClientLiveStopped;
            }
            else
            {
                flags = StatusFlags.LiveFeed | ((bool?)Camera?["Recording"] == true ? StatusFlags.Recording : StatusFlags.None);
            }
            LiveStatusEvent?.Invoke(this, new LiveStatusEventArgs { CurrentStatusFlags = flags });
        }

        private void Stream()
        {
            TimeSpan period = MediaStandIn.FramePeriod(Camera);
            while (true)
            {
                lock (_sync)
                {
                    if (_closed)
                    {
                        return;
                    }
                    Monitor.Wait(_sync, period);
                    if (_closed)
                    {
                        return;
                    }
                }
                if (!_liveModeStart || !MediaStandIn.IsUp(Camera))
                {
                    continue;
                }
                LiveSourceContent content = NextContent(MediaStandIn.FrameTime(DateTime.UtcNow, period));
                if (content == null)
                {
                    continue;
                }
                EventHandler handler = LiveContentEvent;
                if (handler == null)
                {
                    content.Dispose();
                    continue;
                }
                handler(this, new LiveContentEventArgs(content));
            }
        }
    }

    /// <summary>
    /// A camera's live video as decoded frames of the asked format and size (0 = the camera's).
    /// </summary>
    public class BitmapLiveSource : LiveSourceBase
    {
        private readonly BitmapFormat _format;

        public BitmapLiveSource(Item camera, BitmapFormat format)
            : base(camera)
        {
            _format = format;
        }

        public int Width { get; set; }

        public int Height { get; set; }

        public int FPS { get; set; }

        /// <summary>
        /// Delivers only the newest frame; frames are made as they are delivered, so none queue.
        /// </summary>
        public bool SingleFrameQueue { get; set; }

        protected override LiveSourceContent NextContent(DateTime frameTime)
        {
            Size size = Width > 0 && Height > 0 ? new Size(Width, Height) : MediaStandIn.Resolution(Camera);
            // Each frame is a blank frame from MediaStandIn, in the asked format and stamped with
            // the frame time, sized Width by Height when both are above zero and to the camera's
            // resolution otherwise. No video is decoded in this stub, unlike the SDK's
            // BitmapLiveSource, which delivers the recording server's decoded images.
            return new LiveSourceBitmapContent(MediaStandIn.BlankFrame(size, _format, frameTime));
        }
    }

    /// <summary>
    /// A metadata device's live metadata documents.
    /// </summary>
    public class MetadataLiveSource : LiveSourceBase
    {
        public MetadataLiveSource(Item metadata)
            : base(metadata)
        {
        }

        protected override LiveSourceContent NextContent(DateTime frameTime)
        {
            // Metadata documents come from MediaStandIn for each frame time, and a null document
            // skips that period. The SDK's MetadataLiveSource instead passes on what the metadata
            // device streams through the recording server.
            string xml = MediaStandIn.MetadataAt(Camera, frameTime);
            return xml == null ? null : new MetadataLiveContent(new MetadataContent(xml));
        }
    }
}
