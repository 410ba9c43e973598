/*
 * Displays a single search hit. Init copies the camera, object id, trace, start time and base64
 * thumbnails from DeepSearchClientSearchResultData into a view model, which the XAML binds to
 * through the control itself. When the result carries no camera snapshot, a background task polls
 * SnapshotSearcher.SnapshotDict every 100 ms until a snapshot for that item and start time
 * appears. It then sets the snapshot on the UI thread and clears IsLoading. Close cancels that
 * polling. Clicking the view model's re-identification button posts a ReidSearchTriggered message
 * carrying the view model.
 */
using System;
using DeepSearchClient.SearchAgent;
using DeepSearchClient.SearchAgent.Core;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Search;
using MELTALIX.Search.WPF.ViewModels;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DeepSearchClient.SearchUserControl
{
    /// <summary>
    ///     Interaction logic for DeepSearchClientResultUserControl.xaml
    /// </summary>
    public partial class DeepSearchClientResultUserControl : SearchResultUserControl
    {
        /// <summary>
        /// Created only when polling starts. It stays null when the snapshot came with the result,
        /// which is why Close uses null-conditional calls.
        /// </summary>
        private CancellationTokenSource _cts;

        public DeepSearchClientResultUserControl()
        {
            InitializeComponent();
            // Binding to this lets the XAML reach both SearchResult and IsLoading.
            DataContext = this;

            SearchResult = new MilestoneSearchResultViewModel();
            SearchResult.OnReidSearchButtonClick += SearchResult_OnReidSearchButtonClick;
        }

        public MilestoneSearchResultViewModel SearchResult { get; private set; }

        public override void Close()
        {
            // The polling loop sees cancellation at its next check, which is at most one 100 ms
            // sleep later.
            _cts?.Cancel();
            _cts?.Dispose();
        }

        public override void Init(SearchResultData searchResultData)
        {
            IsLoading = true;

            // The cast throws InvalidCastException if any other SearchResultData type is passed.
            var result = (DeepSearchClientSearchResultData)searchResultData;
            SearchResult.ReidSearchCriteria.CameraID = result.CameraID;
            SearchResult.ReidSearchCriteria.ObjectID = result.ObjectID;
            SearchResult.WKTTrace = result.ObjectTrace;
            // Shown as 24-hour local time. For example, a UTC begin time of 12:05:09 on a UTC+2
            // machine displays "14:05:09".
            SearchResult.StartTime = result.BeginTime.ToLocalTime().ToString("HH:mm:ss");
            // Only "Human" hits get separate body and face thumbnails and the re-identification
            // option. Every other type gets a single thumbnail.
            if (result.ObjectType == "Human")
            {
                SearchResult.SupportReid = result.SupportReid;
                SearchResult.ReidSearchCriteria.ObjectThumbnail = result.ObjectThumbnail;
                SearchResult.ReidSearchCriteria.FaceThumbnail = result.FaceThumbnail;
                SearchResult.BodyThumbnail = MilestoneSearchResultViewModel.LoadBase64(result.ObjectThumbnail);
                SearchResult.FaceThumbnail = MilestoneSearchResultViewModel.LoadBase64(result.FaceThumbnail);
                // When a body score is present, the display is switched with
                // SetThumbnailDisplay(false).
                if(result.ReidBodyScore != null)
                    SearchResult.SetThumbnailDisplay(false);
            }
            else
            {
                SearchResult.ReidSearchCriteria.ObjectThumbnail = result.ObjectThumbnail;
                SearchResult.Thumbnail = MilestoneSearchResultViewModel.LoadBase64(result.ObjectThumbnail);
            }

            // With the snapshot already there loading ends here; otherwise the snapshot wait below ends it.
            if (result.CameraThumbnail != null)
            {
                SearchResult.CameraThumbnail = result.CameraThumbnail;
                IsLoading = false;
            }
            else
            {
                _cts = new CancellationTokenSource();
                Task.Run(() =>
                    {
                        while (!_cts.IsCancellationRequested)
                        {
                            // The dictionary is keyed first by the item's FQID and then by the
                            // TrimDate form of the local begin time.
                            var snapshotTime = SnapshotSearcher.TrimDate(result.BeginTime.ToLocalTime());
                            if (SnapshotSearcher.SnapshotDict.ContainsKey(result.Item.FQID) && SnapshotSearcher.SnapshotDict[result.Item.FQID].ContainsKey(snapshotTime))
                            {
                                // Invoke runs on the UI thread because the bound properties must
                                // change there. The break that follows ends the task.
                                Dispatcher.Invoke(() =>
                                {
                                    SearchResult.CameraThumbnail = SnapshotSearcher.SnapshotDict[result.Item.FQID][snapshotTime];
                                    IsLoading = false;
                                });
                                break;
                            }

                            // The loop has no timeout. It runs until a snapshot appears or Close
                            // cancels it.
                            Thread.Sleep(100);
                        }
                    }
                ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Any exception from building or posting the message is swallowed, so a click never throws
        /// into the UI.
        /// </summary>
        private void SearchResult_OnReidSearchButtonClick(object sender, EventArgs e)
        {
            try
            {
                // Receivers get the whole view model as Data, including the ReidSearchCriteria
                // filled in Init.
                Message message = new Message(DeepSearchClientSearchUserControlsPlugin.ReidSearchTriggered);
                message.Data = SearchResult;
                EnvironmentManager.Instance.PostMessage(message);
            }
            catch (Exception)
            {
            }
        }
    }
}
