/*
 * Gets metadata for a camera. The finder gives the camera's metadata device. The live reader
 * raises the XML of each document streamed from that device and needs Open, then Start and Stop,
 * then Close. The playback follower needs Init, then StartMetadataPlayback. Its receiver turns
 * each playback-time indication from the client into a fetch of the recorded document at that
 * time, which is then raised. Close releases the receiver and the source.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;

namespace MELTALIX.MIP.Utils.Metadata
{
    /// <summary>
    /// Finds the metadata device that belongs to a camera.
    /// </summary>
    public static class MetadataItemFinder
    {
        /// <summary>
        /// The camera's first related metadata item, or null.
        /// </summary>
        public static Item FindFirstRelatedMetadata(Item camera)
        {
            // A null camera gives null. Otherwise the related items are searched in order and the
            // first of Kind.Metadata is returned.
            return camera?.GetRelated().FirstOrDefault(item => item.FQID.Kind == Kind.Metadata);
        }
    }

    /// <summary>
    /// Reads a metadata device's live stream and raises each document.
    /// </summary>
    public class MetadataLiveReader
    {
        private MetadataLiveSource _source;
        /// <summary>
        /// Kept only to tag each raised event with the device it came from.
        /// </summary>
        private Item _metadata;

        /// <summary>
        /// Raised with the metadata item and the document's XML.
        /// </summary>
        public event Action<Item, string> PluginFrameMetadataEvent;

        public void Open(Item metadata)
        {
            _metadata = metadata;
            _source = new MetadataLiveSource(metadata);
            _source.LiveContentEvent += OnLiveContent;
            _source.Init();
        }

        /// <summary>
        /// Start and Stop do nothing until Open has created a source.
        /// </summary>
        public void Start()
        {
            if (_source != null)
            {
                // Setting LiveModeStart starts live delivery. Stop clears it but leaves the source
                // open.
                _source.LiveModeStart = true;
            }
        }

        public void Stop()
        {
            if (_source != null)
            {
                _source.LiveModeStart = false;
            }
        }

        public void Close()
        {
            if (_source != null)
            {
                // The handler is detached, the source closed and _source cleared, so Start and
                // Stop do nothing again until the next Open.
                _source.LiveContentEvent -= OnLiveContent;
                _source.Close();
                _source = null;
            }
        }

        private void OnLiveContent(object sender, EventArgs e)
        {
            // Content that is not metadata is ignored.
            var content = (e as LiveContentEventArgs)?.LiveContent as MetadataLiveContent;
            if (content != null)
            {
                // The XML string is taken before the content is disposed, so handlers get a string
                // that is still usable after the release.
                PluginFrameMetadataEvent?.Invoke(_metadata, content.Content.GetMetadataString());
                content.Dispose();
            }
        }
    }

    /// <summary>
    /// Follows the client's playback time and raises the recorded metadata document of each time.
    /// </summary>
    public class PlaybackMetadata
    {
        private readonly Item _metadata;
        /// <summary>
        /// Guards _source between Raise, which runs on the message callback, and Close.
        /// </summary>
        private readonly object _sync = new object();
        private MetadataPlaybackSource _source;
        private object _receiver;
        /// <summary>
        /// Gates playback-time indications: the receiver stays registered while this is false, and
        /// those messages are dropped.
        /// </summary>
        private bool _started;

        public PlaybackMetadata(Item metadata)
        {
            _metadata = metadata;
        }

        /// <summary>
        /// Raised with the document's XML.
        /// </summary>
        public event Action<string> PlaybackMetadataEvent;

        public void Init()
        {
            _source = new MetadataPlaybackSource(_metadata);
            _source.Init();
            // From Init onward indications arrive, but they raise nothing until
            // StartMetadataPlayback sets _started.
            _receiver = EnvironmentManager.Instance.RegisterReceiver(OnPlaybackCurrentTime, new MessageIdFilter(MessageId.SmartClient.PlaybackCurrentTimeIndication));
        }

        /// <summary>
        /// Starts following, from the client's current playback time.
        /// </summary>
        public void StartMetadataPlayback()
        {
            _started = true;
            // Asks the client for its current playback time. Only a first answer that is a
            // DateTime is used; otherwise nothing is raised until the next indication.
            Collection<object> answers = EnvironmentManager.Instance.SendMessage(new VideoOS.Platform.Messaging.Message(MessageId.SmartClient.GetCurrentPlaybackTimeRequest, (FQID)null));
            if (answers != null && answers.Count > 0 && answers[0] is DateTime)
            {
                Raise((DateTime)answers[0]);
            }
        }

        public void CloseMetadataPlayback()
        {
            // Only stops raising; the source and the receiver stay in place for a later start.
            _started = false;
        }

        public void Close()
        {
            _started = false;
            if (_receiver != null)
            {
                EnvironmentManager.Instance.UnRegisterReceiver(_receiver);
                _receiver = null;
            }
            // Taking the lock means a Get in progress finishes before the source is closed.
            lock (_sync)
            {
                _source?.Close();
                _source = null;
            }
        }

        private object OnPlaybackCurrentTime(VideoOS.Platform.Messaging.Message message, FQID destination, FQID sender)
        {
            if (_started && message.Data is DateTime)
            {
                Raise((DateTime)message.Data);
            }
            return null;
        }

        private void Raise(DateTime time)
        {
            MetadataPlaybackData data;
            lock (_sync)
            {
                // The lock covers only Get. The event is raised after the lock is released, so a
                // slow handler does not hold up Close.
                data = _source?.Get(time);
            }
            // When no recorded document exists at that time, data or its Content is null and
            // nothing is raised.
            if (data?.Content != null)
            {
                PlaybackMetadataEvent?.Invoke(data.Content.GetMetadataString());
            }
        }
    }
}
