/*
 * Attaches frame-matched metadata to supported image viewers in the Smart Client. Init hooks
 * new-viewer creation and a criteria-response message, and starts a cancellable worker task; Close
 * cancels the task and removes the hooks. Each accepted viewer gets a MetadataStore built around a
 * metadata playback source. The stores live in _metadataStores, keyed by the viewer and guarded by
 * a lock. Recorded-image events fetch new metadata only when the frame time leaves the interval of
 * the last fetched record, and the viewer's close event stops its store and drops it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using VideoOS.Platform.ConfigurationItems;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using MELTALIX.MIP.Utils.Metadata;
using InsightViewer.Core;
using InsightViewer.Core.Background;

namespace InsightViewer.Background
{
    /// <summary>
    /// BackgroundPlugin for the InsightViewer feature.
    /// </summary>
    public class InsightViewerBackgroundPlugin : BackgroundPlugin
    {
        /// <summary>
        /// One store per viewer; every read and write of this map takes a lock on the map itself.
        /// </summary>
        private readonly Dictionary<ImageViewerAddOn, MetadataStore> _metadataStores = new Dictionary<ImageViewerAddOn, MetadataStore>();
        private readonly List<object> _messageReceivers = new List<object>();
        /// <summary>
        /// Static, and replaced by a fresh source on each Init, so Close cancels the source created
        /// by the most recent Init.
        /// </summary>
        private static CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Replaced as a whole by OnCriteriaResponse. It stays null until the first such message,
        /// and until then FindRelatedSearchCriteria yields null.
        /// </summary>
        private Dictionary<FQID, object> _criteriaDictionary;


        public override Guid Id
        {
            get { return InsightViewerDefinition.InsightViewerBackgroundPlugin; }
        }

        public override string Name
        {
            get { return "InsightViewer BackgroundPlugin"; }
        }

        public override List<EnvironmentType> TargetEnvironments
        {
            // The plugin is only loaded into the Smart Client.
            get { return new List<EnvironmentType>() { EnvironmentType.SmartClient }; }
        }

        public override void Init()
        {
            // Each receiver token is kept so Close can unregister it; the filter matches a fixed
            // message id whose payload is handled as a dictionary keyed by camera FQID.
            ClientControl.Instance.NewImageViewerControlEvent += OnNewImageViewerControlEvent;
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(OnCriteriaResponse, new MessageIdFilter("EVNORO.SmartSearch2.CriteriaResponse")));

            // A new source on each Init means a Close followed by Init restarts the worker rather
            // than reusing a cancelled token.
            _cts = new CancellationTokenSource();
            // The token is also passed to Task.Run, so a source cancelled before the task starts
            // skips the body.
            Task.Run(() =>
            {
                Thread.CurrentThread.Name = "InsightViewer Background Thread";
                BackgroundMetadataThread(_cts.Token);
            }, _cts.Token);
        }

        public override void Close()
        {
            // Cancelling first lets the worker's pending wait end and the loop exit.
            _cts.Cancel();

            ClientControl.Instance.NewImageViewerControlEvent -= OnNewImageViewerControlEvent;

            foreach (var item in _messageReceivers)
            {
                EnvironmentManager.Instance.UnRegisterReceiver(item);
            }
            _messageReceivers.Clear();
        }

        /// <summary>
        /// Returns null instead of throwing when the source cannot be created or initialised. The
        /// store is kept anyway, and the image handler skips stores whose source is null.
        /// </summary>
        private MetadataPlaybackSource OpenMetadataPlayback(Item metadata)
        {
            MetadataPlaybackSource playbackSource = null;
            try
            {
                playbackSource = new MetadataPlaybackSource(metadata);
                playbackSource.Init();
            }
            catch (Exception)
            {
                playbackSource = null;
            }

            return playbackSource;
        }

        /// <summary>
        /// Wakes every 2000 ms until cancelled; cancellation is observed both by the loop test and
        /// by the caught OperationCanceledException from the wait.
        /// </summary>
        private void BackgroundMetadataThread(CancellationToken token)
        {
            EnvironmentManager.Instance.Log(false, "InsightViewer background thread", "Now starting...", new object[0]);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    Task.Delay(2000, token).Wait(token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            EnvironmentManager.Instance.Log(false, "InsightViewer background thread", "Now stopping...", new object[0]);
        }

        /// <summary>
        /// Returns null when no criteria message has arrived yet or the dictionary has no entry for
        /// this camera.
        /// </summary>
        private object FindRelatedSearchCriteria(FQID cameraFQID)
        {
            object value;
            if (_criteriaDictionary != null && _criteriaDictionary.TryGetValue(cameraFQID, out value))
            {
                return value;
            }

            return null;
        }

        #region Application Event

        /// <summary>
        /// Order for a new viewer: reject unsupported viewers, subscribe to its close and
        /// recorded-image events, then build a store only if the camera has related metadata. For
        /// such viewers the built-in metadata overlay is switched off.
        /// </summary>
        private void OnNewImageViewerControlEvent(ImageViewerAddOn addon)
        {
            if (CheckSupported(addon) == false)
            {
                return;
            }

            // Subscribed even when no metadata item is found; the close handler then only
            // unsubscribes, and the image handler finds no store.
            addon.CloseEvent += OnImageViewerAddOnCloseEvent;
            addon.RecordedImageReceivedEvent += OnImageViewerAddOnRecordedImageReceivedEvent;

            Item cameraItem = Configuration.Instance.GetItem(addon.CameraFQID);
            Item metadataItem = MetadataItemFinder.FindFirstRelatedMetadata(cameraItem);
            if (metadataItem != null)
            {
                addon.ShowMetadataOverlay = false;

                MetadataPlaybackSource source = OpenMetadataPlayback(metadataItem);
                object searchCriteria = FindRelatedSearchCriteria(addon.CameraFQID);

                // The store is started before the lock is taken, so the duplicate branch below has
                // to undo that start.
                MetadataStore store = new MetadataStore();
                store.AddOn = addon;
                store.PlaybackSource = source;
                store.SearchCriteria = searchCriteria;
                store.Start();

                lock (_metadataStores)
                {
                    // A viewer that is already present keeps its first store; the new store has
                    // already been started, so it is stopped and its source closed.
                    if (_metadataStores.ContainsKey(addon) == false)
                    {
                        _metadataStores.Add(addon, store);
                    }
                    else
                    {
                        source?.Close();
                        store.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes first, then closes the source and stops the store under the lock. The map
        /// entry is removed even when the stored value is null.
        /// </summary>
        private void OnImageViewerAddOnCloseEvent(object sender, EventArgs e)
        {
            ImageViewerAddOn addon = sender as ImageViewerAddOn;
            if (addon != null)
            {
                addon.CloseEvent -= OnImageViewerAddOnCloseEvent;
                addon.RecordedImageReceivedEvent -= OnImageViewerAddOnRecordedImageReceivedEvent;

                lock (_metadataStores)
                {
                    MetadataStore store;
                    if (_metadataStores.TryGetValue(addon, out store))
                    {
                        if (store != null)
                        {
                            if (store.PlaybackSource != null)
                            {
                                store.PlaybackSource.Close();
                            }
                            store.Stop();
                        }
                        _metadataStores.Remove(addon);
                    }
                }
            }
        }

        /// <summary>
        /// Fetches only when the frame time falls outside the open interval (PreviousTime,
        /// NextTime) of the last fetched record. Example: after a record at 5 s with neighbours at
        /// 4 s and 6 s, a frame at 5.5 s reuses it, while a frame at exactly 6 s triggers a new
        /// fetch.
        /// </summary>
        private void OnImageViewerAddOnRecordedImageReceivedEvent(object sender, RecordedImageReceivedEventArgs e)
        {
            ImageViewerAddOn addon = sender as ImageViewerAddOn;
            if (addon != null)
            {
                lock (_metadataStores)
                {
                    MetadataStore store;
                    if (_metadataStores.TryGetValue(addon, out store) && store != null && store.PlaybackSource != null)
                    {
                        // Frame times of kind Local are converted to UTC; Utc and Unspecified
                        // values pass through unchanged.
                        DateTime time = e.DateTime.Kind == DateTimeKind.Local ? e.DateTime.ToUniversalTime() : e.DateTime;
                        if (!(store.PlaybackMetadataTimeInfo != null
                            && time < store.PlaybackMetadataTimeInfo.NextTime
                            && time > store.PlaybackMetadataTimeInfo.PreviousTime))
                        {
                            // This fetch runs while the map lock is held, so events from every
                            // other viewer wait for it. A record with null Content leaves the time
                            // info unchanged, so the next frame fetches again.
                            MetadataPlaybackData metadata = MetadataPlaybackSourceUtils.GetFrameBaseMetadata(store.PlaybackSource, time);
                            if (metadata != null)
                            {
                                if (metadata.Content != null)
                                {
                                    store.SetMetadata(metadata.Content);

                                    // A missing neighbour is replaced by a 1 ms margin. Example: a
                                    // record at 5 s with no next record gives the interval (4 s,
                                    // 5.001 s), so a frame at 5.002 s fetches again.
                                    store.PlaybackMetadataTimeInfo = new PlaybackTimeInformationData()
                                    {
                                        PreviousTime = metadata.PreviousDateTime ?? metadata.DateTime.AddMilliseconds(-1),
                                        CurrentTime = metadata.DateTime,
                                        NextTime = metadata.NextDateTime ?? metadata.DateTime.AddMilliseconds(1),
                                    };
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the latest dictionary reference and ignores payloads of any other type. Only
        /// stores created after this point pick up the new criteria.
        /// </summary>
        private object OnCriteriaResponse(Message message, FQID dest, FQID sender)
        {
            if (message.Data is Dictionary<FQID, object> criteria)
            {
                _criteriaDictionary = criteria;
            }

            return null;
        }

        #endregion

        #region Utility

        /// <summary>
        /// Checks in order: one of the two search filters must be selected, the camera id must be
        /// non-empty, and the hardware model must contain a fixed marker string. Emergency and
        /// alarm viewers then pass. A main-view viewer passes only if the built-in overlay option
        /// is off, the viewer is in playback, and its layout is named exactly "Dynamic View Layout
        /// (1 x 1)". Every other viewer type is rejected.
        /// </summary>
        private bool CheckSupported(ImageViewerAddOn addOn)
        {
            if (MELTALIX.Enhancer.Config.OverlayConfig.SmartSearchFilterSelected == false &&
                MELTALIX.Enhancer.Config.OverlayConfig.DeepSearchFilterSelected == false)
            {
                return false;
            }

            if (addOn.CameraFQID == null || addOn.CameraFQID.ObjectId == Guid.Empty)
            {
                return false;
            }

            Camera camera = new Camera(addOn.CameraFQID);
            Hardware hardware = new Hardware(EnvironmentManager.Instance.CurrentSite.ServerId, camera.ParentItemPath);
            // Only hardware whose model contains "MELTALIX" is handled.
            if (hardware.Model.Contains("MELTALIX") == false)
            {
                return false;
            }

            if (addOn.ImageViewerType == ImageViewerType.EmergencyView || addOn.ImageViewerType == ImageViewerType.AlarmView)
            {
                return true;
            }

            if (addOn.ImageViewerType == ImageViewerType.MainView)
            {
                if(MELTALIX.Enhancer.Config.OverlayConfig.ShowBuildInMetadataOverlay == true)
                {
                    return false;
                }

                // string.Equals is ordinal and case-sensitive, so a layout with any other name or
                // size is rejected.
                return (!addOn.InLiveMode) && (((Item)addOn.WindowInformation.ViewAndLayoutItem).Name.Equals("Dynamic View Layout (1 x 1)"));
            }
            
            return false;
        }

        #endregion
    }
}
