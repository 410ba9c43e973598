// Stand-in for the host SDK (VideoOS.Platform.Data): recorded metadata of a metadata device.
using System;
using Newtonsoft.Json.Linq;
using VideoOS.Platform.Metadata;

namespace VideoOS.Platform.Data
{
    /// <summary>
    /// One recorded metadata document with the times of the records around it.
    /// </summary>
    public class MetadataPlaybackData
    {
        public MetadataContent Content { get; set; }

        public DateTime DateTime { get; set; }

        public DateTime? PreviousDateTime { get; set; }

        public DateTime? NextDateTime { get; set; }
    }

    /// <summary>
    /// Reads a metadata device's recording: one document a frame period, up to now, nothing when the
    /// device does not record.
    /// </summary>
    public class MetadataPlaybackSource
    {
        private readonly Item _metadata;
        private JObject _camera;
        private TimeSpan _period;
        private DateTime _position;
        private bool _recorded;

        public MetadataPlaybackSource(Item metadata)
        {
            _metadata = metadata;
        }

        public void Init()
        {
            _camera = MediaStandIn.CameraOf(_metadata);
            if (_camera == null)
            {
                throw new MIPException("No camera for " + _metadata.Name);
            }
            JObject device = SiteFile.Instance.Item(_metadata.FQID.ObjectId);
            _recorded = (bool?)device?["RecordingEnabled"] ?? true;
            _period = MediaStandIn.FramePeriod(_camera);
        }

        /// <summary>
        /// The record at or after the time.
        /// </summary>
        public MetadataPlaybackData Get(DateTime time)
        {
            DateTime frameTime = MediaStandIn.FrameTime(time, _period);
            if (frameTime.Ticks != (time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time).Ticks)
            {
                frameTime += _period;
            }
            return At(frameTime);
        }

        public MetadataPlaybackData GetNext()
        {
            return At(_position + _period);
        }

        public void Close()
        {
            _recorded = false;
        }

        private MetadataPlaybackData At(DateTime frameTime)
        {
            _position = frameTime;
            string xml = _recorded && frameTime <= DateTime.UtcNow ? MediaStandIn.MetadataAt(_camera, frameTime) : null;
            if (xml == null)
            {
                return null;
            }
            return new MetadataPlaybackData
            {
                Content = new MetadataContent(xml),
                DateTime = frameTime,
                PreviousDateTime = frameTime - _period,
                NextDateTime = frameTime + _period <= DateTime.UtcNow ? frameTime + _period : (DateTime?)null,
            };
        }
    }
}
