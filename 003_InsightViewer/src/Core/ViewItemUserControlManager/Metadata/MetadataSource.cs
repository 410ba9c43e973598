/*
 * Wraps a live metadata reader and a playback metadata reader opened on the same configuration
 * item, and forwards the XML from either one to the single NewMetadataEvent callback. OpenMetadata
 * resolves the item, opens both readers one after the other on thread-pool threads, then starts
 * only the one that matches the current mode. ModeChanged only records the mode, which is read
 * solely by StartMetadata. A reader that fails to open stays null, and each later start, stop and
 * close step skips it. CloseMetadata stops both readers, then closes and unsubscribes each one and
 * clears its field.
 */
using System;
using System.Threading.Tasks;
using VideoOS.Platform;
using MELTALIX.MIP.Utils.Metadata;

namespace InsightViewer.Core.ViewItemUserControlManager.Metadata
{
    public class MetadataSource
    {
        /// <summary>
        /// Live reader; stays null when not yet opened, when Open threw, or after CloseMetadata.
        /// </summary>
        private MetadataLiveReader _metadataLiveReader;

        /// <summary>
        /// Playback reader; null under the same conditions as the live reader.
        /// </summary>
        private PlaybackMetadata _playbackMetadata;
        /// <summary>
        /// Public delegate field that receives raw XML from whichever reader fires; both handlers
        /// below drop null XML before it gets here.
        /// </summary>
        public Action<string> NewMetadataEvent;

        /// <summary>
        /// Defaults to live, so a StartMetadata call before any ModeChanged starts the live reader.
        /// </summary>
        private Mode _mode = Mode.ClientLive;
        public MetadataSource()
        {
        }

        /// <summary>
        /// Records the mode only: the running reader keeps running and nothing new is started until
        /// StartMetadata is called again.
        /// </summary>
        public void ModeChanged(Mode mode)
        {
            _mode = mode;
        }

        /// <summary>
        /// A null item, or one the configuration no longer returns, leaves both readers unopened
        /// and nothing started. Each open is awaited before the next begins, so live is fully
        /// opened before playback.
        /// </summary>
        public async Task OpenMetadata(Item relatedMetadata)
        {
            if (relatedMetadata != null)
            {
                var metadata = Configuration.Instance.GetItem(relatedMetadata.FQID);
                if (metadata != null)
                {
                    await Task.Run(() => OpenMetadataLive(metadata));
                    await Task.Run(() => OpenMetadataPlayback(metadata));
                    // The bool from StartMetadata is discarded here, so a failed start is not
                    // reported to the caller.
                    await StartMetadata();
                }
            }
        }

        /// <summary>
        /// Any exception from construction, Open or subscribing nulls the field, so later calls
        /// treat the live reader as absent.
        /// </summary>
        private void OpenMetadataLive(Item metadata)
        {
            try
            {
                _metadataLiveReader = new MetadataLiveReader();
                _metadataLiveReader.Open(metadata);
                _metadataLiveReader.PluginFrameMetadataEvent += MetadataLiveReader_PluginFrameMetadataEvent;
            }
            catch (Exception)
            {
                _metadataLiveReader = null;
            }
        }

        /// <summary>
        /// Same pattern as the live open: any failure leaves _playbackMetadata null.
        /// </summary>
        private void OpenMetadataPlayback(Item metadata)
        {
            try
            {
                _playbackMetadata = new PlaybackMetadata(metadata);
                _playbackMetadata.Init();
                _playbackMetadata.PlaybackMetadataEvent += PlaybackMetadataEvent;
            }
            catch (Exception)
            {
                _playbackMetadata = null;
            }
        }

        /// <summary>
        /// Returns false only when the selected start throws. A null reader, or a mode that is
        /// neither ClientPlayback nor ClientLive, starts nothing and still returns true. Example:
        /// in live mode with a failed live open, the call returns true.
        /// </summary>
        public async Task<bool> StartMetadata()
        {
            bool isStarted = true;

            await Task.Run(() =>
            {
                try
                {
                    if (_mode == Mode.ClientPlayback)
                    {
                        StartMetadataPlayback();
                    }
                    else if (_mode == Mode.ClientLive)
                    {
                        StartMetadataLive();
                    }
                }
                catch (Exception)
                {
                    // The lambda writes a captured local; it is read only after the awaited task
                    // has completed.
                    isStarted = false;
                }
            }).ConfigureAwait(false);

            return isStarted;
        }

        private void StartMetadataLive()
        {
            _metadataLiveReader?.Start();
        }

        private void StartMetadataPlayback()
        {
            _playbackMetadata?.StartMetadataPlayback();
        }

        /// <summary>
        /// The outer catch swallows whatever either stop throws, so callers never see a stop
        /// failure.
        /// </summary>
        public void StopMetadata()
        {
            try
            {
                // Both readers are stopped whatever the mode, since either one may have been
                // started; playback is stopped even when stopping live throws.
                try
                {
                    StopMetadataLive();
                }
                finally
                {
                    StopMetadataPlayback();
                }
            }
            catch (Exception)
            {

            }
        }

        private void StopMetadataLive()
        {
            _metadataLiveReader?.Stop();
        }

        /// <summary>
        /// Stopping playback goes through the reader's CloseMetadataPlayback. The reader object and
        /// its event subscription stay until CloseMetadataPlayback in this class calls Close.
        /// </summary>
        private void StopMetadataPlayback()
        {
            _playbackMetadata?.CloseMetadataPlayback();
        }

        /// <summary>
        /// The stop steps come before the close steps, so both readers are halted before either is
        /// closed and unsubscribed.
        /// </summary>
        public void CloseMetadata()
        {
            StopMetadata();
            CloseMetadataLive();
            CloseMetadataPlayback();
        }

        /// <summary>
        /// Close, then unsubscribe, then clear the field. Clearing makes a second CloseMetadata a
        /// no-op.
        /// </summary>
        private void CloseMetadataLive()
        {
            if (_metadataLiveReader != null)
            {
                _metadataLiveReader.Close();
                _metadataLiveReader.PluginFrameMetadataEvent -= MetadataLiveReader_PluginFrameMetadataEvent;
                _metadataLiveReader = null;
            }
        }

        private void CloseMetadataPlayback()
        {
            if (_playbackMetadata != null)
            {
                _playbackMetadata.Close();
                _playbackMetadata.PlaybackMetadataEvent -= PlaybackMetadataEvent;
                _playbackMetadata = null;
            }
        }

        /// <summary>
        /// Both the item and the XML must be non-null; only the XML is forwarded.
        /// </summary>
        private void MetadataLiveReader_PluginFrameMetadataEvent(Item arg1, string xml)
        {
            if (arg1 != null && xml != null)
            {
                NewMetadataEvent?.Invoke(xml);
            }
        }

        /// <summary>
        /// Null XML from the playback reader is dropped.
        /// </summary>
        private void PlaybackMetadataEvent(string xml)
        {
            if (xml != null)
            {
                NewMetadataEvent?.Invoke(xml);
            }
        }
    }
}
