// Stand-in for the host SDK (VideoOS.Platform.Data): recorded video of a camera as decoded frames.
using System;
using System.Drawing;
using Newtonsoft.Json.Linq;

namespace VideoOS.Platform.Data
{
    /// <summary>
    /// A decoded frame; its memory is freed on Dispose.
    /// </summary>
    public class BitmapData : IDisposable
    {
        private readonly PlanarFrame _frame;

        internal BitmapData(PlanarFrame frame)
        {
            _frame = frame;
        }

        public BitmapFormat Format
        {
            get { return _frame.Format; }
        }

        public DateTime DateTime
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

        public void Dispose()
        {
            _frame.Dispose();
        }
    }

    /// <summary>
    /// Reads a camera's recording frame by frame around a position. Frames are one frame period
    /// apart from the recording's begin (the storage's retention back) to now; sequences are minutes.
    /// </summary>
    public class BitmapVideoSource
    {
        private static readonly TimeSpan Sequence = TimeSpan.FromMinutes(1);
        private readonly Item _camera;
        private JObject _site;
        private TimeSpan _period;
        private DateTime _position;
        private bool _open;

        public BitmapVideoSource(Item camera)
        {
            _camera = camera;
        }

        public bool KeepAspectRatio { get; private set; }

        public void SetKeepAspectRatio(bool keepAspectRatio, bool keepAspectRatioForFisheye)
        {
            // The fisheye argument is ignored in this stub, so only KeepAspectRatio is kept; the
            // SDK's source applies that second setting to fisheye cameras.
            KeepAspectRatio = keepAspectRatio;
        }

        public void Init(int width, int height)
        {
            // Width and height are ignored in this stub: FrameAt always builds frames at the
            // camera's site-file resolution, while the SDK's source delivers bitmaps at the size
            // given to Init.
            _site = MediaStandIn.CameraOf(_camera);
            if (!MediaStandIn.IsUp(_site) || _site["RecordingStorage"] == null)
            {
                throw new MIPException("No recording of " + _camera.Name);
            }
            _period = MediaStandIn.FramePeriod(_site);
            _position = DateTime.UtcNow;
            _open = true;
        }

        /// <summary>
        /// Moves to a time; the mode ("Forward", "Reverse", "Stop") only says how the client plays.
        /// </summary>
        public void GoTo(DateTime time, string mode)
        {
            CheckOpen();
            _position = Clamp(time);
        }

        public object GetAtOrBefore(DateTime time)
        {
            CheckOpen();
            if (MediaStandIn.FrameTime(time, _period) < MediaStandIn.RecordingBegin(_site))
            {
                return null;
            }
            return FrameAt(time);
        }

        public BitmapData GetBegin()
        {
            CheckOpen();
            return FrameAt(MediaStandIn.RecordingBegin(_site).Add(_period));
        }

        public BitmapData GetEnd()
        {
            CheckOpen();
            return FrameAt(DateTime.UtcNow);
        }

        public object GetNext()
        {
            CheckOpen();
            return FrameAt(_position + _period);
        }

        public BitmapData GetPrevious()
        {
            CheckOpen();
            return FrameAt(_position - _period);
        }

        public BitmapData GetNextSequence()
        {
            CheckOpen();
            return FrameAt(_position + Sequence);
        }

        public BitmapData GetPreviousSequence()
        {
            CheckOpen();
            return FrameAt(_position - Sequence);
        }

        public void Close()
        {
            _open = false;
        }

        private BitmapData FrameAt(DateTime time)
        {
            _position = MediaStandIn.FrameTime(Clamp(time), _period);
            return new BitmapData(MediaStandIn.BlankFrame(MediaStandIn.Resolution(_site), BitmapFormat.YV12, _position));
        }

        private DateTime Clamp(DateTime time)
        {
            DateTime utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
            DateTime begin = MediaStandIn.RecordingBegin(_site);
            DateTime now = DateTime.UtcNow;
            return utc < begin ? begin : utc > now ? now : utc;
        }

        private void CheckOpen()
        {
            if (!_open)
            {
                throw new MIPException("Video source not initialized");
            }
        }
    }
}
