/*
 * Runs one search through an IDeepSearchCommunication channel and blocks the calling thread until
 * it ends. Init attaches the channel's two handlers, and Start resets the per-search state under
 * _lock, sends the start request with a fresh request id, then polls a ManualResetEventSlim while
 * watching for cancellation and the response time-out. While Start waits, OnSearchBatchResult
 * converts each batch of the current request, sorts it, appends it to SearchResultCache and
 * forwards it through FireEventCallback. OnSearchCompleted stores the completion and sets the
 * event, which ends the wait; Close detaches the handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using DeepSearchClient.SearchUserControl;
using MELTALIX.Enhancer.Config;
using MELTALIX.Search.QueryMessage;
using MELTALIX.Search.WPF.Models;
using Newtonsoft.Json;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.Errors;
using VideoOS.Platform.Util;

namespace DeepSearchClient.SearchAgent.Core
{
    /// <summary>
    /// Runs one search on the event server: sends the start request, turns each result batch of
    /// this request into search results, and ends with the server's completion, a cancellation or
    /// a time-out.
    /// </summary>
    internal class DeepSearchClientControl
    {
        /// <summary>
        /// The search fails when the server sends nothing for this long.
        /// </summary>
        internal static TimeSpan ResponseTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Batches are reported under this constructor id, while the errors raised in Start use
        /// Start's own sessionId argument.
        /// </summary>
        private readonly Guid _sessionId;
        private readonly IDeepSearchCommunication _communication;
        /// <summary>
        /// OnSearchCompleted sets this event, and Start resets it at the beginning of each search
        /// and polls it.
        /// </summary>
        private readonly ManualResetEventSlim _completedEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Guards the per-search fields that Start writes, and the response time and result list
        /// that the batch handler updates.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Start makes a new GUID string for each search; both handlers drop any message whose
        /// SearchRequestId differs, so answers to an earlier or stopped search are ignored.
        /// </summary>
        private string _searchRequestId;
        /// <summary>
        /// These are the cameras of the current search; ToSearchResult maps each result's CameraID
        /// back to one of them.
        /// </summary>
        private List<Item> _items = new List<Item>();
        private bool _isReidSearch;
        private bool _ascendingSortOrder;
        /// <summary>
        /// Start sets this time and each matching batch refreshes it, so a steady stream of batches
        /// keeps a long search alive; a completion message does not refresh it.
        /// </summary>
        private DateTime _lastResponseUtc;
        /// <summary>
        /// OnSearchCompleted writes this value before setting the event, and Start reads it after
        /// the wait returns.
        /// </summary>
        private SearchCompletedResponseData _completedResponse;

        public DeepSearchClientControl(Guid sessionId, IDeepSearchCommunication communication)
        {
            _sessionId = sessionId;
            _communication = communication;
        }

        /// <summary>
        /// Receives the session id and one sorted batch, and is called only for batches that keep
        /// at least one result.
        /// </summary>
        public Action<Guid, List<SearchResultData>> FireEventCallback { get; set; }

        /// <summary>
        /// Receives a connection failure, a time-out, a server database error or the result-limit
        /// warning.
        /// </summary>
        public Action<Guid, SearchError> FireErrorOccurredEventCallback { get; set; }

        /// <summary>
        /// The range, criteria and every result of the search; kept after Close.
        /// </summary>
        public DeepSearchResultCache SearchResultCache { get; private set; } = new DeepSearchResultCache();

        /// <summary>
        /// Returns false without subscribing when no channel was given.
        /// </summary>
        public bool Init()
        {
            if (_communication == null)
            {
                return false;
            }
            _communication.SearchBatchResultEvent += OnSearchBatchResult;
            _communication.SearchCompletedEvent += OnSearchCompleted;
            return true;
        }

        /// <summary>
        /// Detaches both handlers, so later messages no longer reach this instance.
        /// </summary>
        public void Close()
        {
            if (_communication != null)
            {
                _communication.SearchBatchResultEvent -= OnSearchBatchResult;
                _communication.SearchCompletedEvent -= OnSearchCompleted;
            }
        }

        /// <summary>
        /// Searches and blocks until the server completes the search (true), or it is cancelled,
        /// fails or times out (false).
        /// </summary>
        public bool Start(Guid sessionId, DateTime from, DateTime to, List<Item> items, SearchCriteriaModel criteria, bool ascendingSortOrder, CancellationToken cancellationToken)
        {
            // Resets all state in one locked step so that a handler never sees a half-started
            // search. Without the Reset, a Set left by the previous search would end the next wait
            // at once.
            lock (_lock)
            {
                _searchRequestId = Guid.NewGuid().ToString();
                // A null list becomes empty; the request then names no cameras, and any result
                // would get a null Item and be dropped.
                _items = items ?? new List<Item>();
                _isReidSearch = criteria.IsReidSearch;
                _ascendingSortOrder = ascendingSortOrder;
                _completedResponse = null;
                _completedEvent.Reset();
                // Starts the time-out clock at send time, so the server has ResponseTimeout to
                // deliver its first batch.
                _lastResponseUtc = DateTime.UtcNow;
                // The new cache replaces the earlier one; holders of the old cache object keep its
                // results.
                SearchResultCache = new DeepSearchResultCache { From = from, To = to, Criteria = criteria };
            }

            // Camera ids are sent as ObjectId GUID strings, the same form ToSearchResult matches
            // against, and the times are converted to UTC.
            var request = new StartSearchRequestData
            {
                SearchRequestId = _searchRequestId,
                CameraIds = _items.Select(item => item.FQID.ObjectId.ToString()).ToList(),
                StartTime = from.ToUniversalTime(),
                EndTime = to.ToUniversalTime(),
                Criteria = criteria,
                IsAscending = ascendingSortOrder,
                ResultLimit = DeepSearchConfig.ResultLimit
            };
            // A send returns false when the channel is not connected, not registered or the send
            // fails; the search then reports a connection failure and does not wait.
            if (!_communication.SendStartSearchRequest(request))
            {
                FireErrorOccurredEventCallback?.Invoke(sessionId, new CustomSearchError(DeepSearchErrorMessage.ConnectionFailed, SearchErrorType.Error));
                return false;
            }

            // Waiting in 100 ms steps means a cancellation or a time-out is noticed within about
            // 100 ms.
            while (!_completedEvent.Wait(100))
            {
                // A cancellation asks the server to stop and returns false without raising an
                // error.
                if (cancellationToken.IsCancellationRequested)
                {
                    _communication.SendStopSearchRequest(new StopSearchRequestData { SearchRequestId = _searchRequestId });
                    return false;
                }
                DateTime lastResponseUtc;
                lock (_lock)
                {
                    lastResponseUtc = _lastResponseUtc;
                }
                // With the default 30 s, a batch at t = 5 s followed by silence ends the search
                // just after t = 35 s with a stop request and a QueryFailed error.
                if (DateTime.UtcNow - lastResponseUtc > ResponseTimeout)
                {
                    _communication.SendStopSearchRequest(new StopSearchRequestData { SearchRequestId = _searchRequestId });
                    FireErrorOccurredEventCallback?.Invoke(sessionId, new CustomSearchError(DeepSearchErrorMessage.QueryFailed, SearchErrorType.Error));
                    return false;
                }
            }

            // The event is set only by OnSearchCompleted after it stores the completion of this
            // request, so the stored value belongs to this search.
            SearchCompletedResponseData completed = _completedResponse;
            // The over-limit flag wins over ErrorType: with IsOverResultLimit true and ErrorType
            // DatabaseFile, only the limit warning is reported.
            SearchError error = ToSearchError(completed.IsOverResultLimit ? QueryErrorType.OverResultLimit : completed.ErrorType);
            if (error != null)
            {
                FireErrorOccurredEventCallback?.Invoke(sessionId, error);
            }
            // Stores the face and body flags in the cache, so a later answer from this cache still
            // knows which matches exist.
            SearchResultCache.IsFaceReidExist = completed.IsFaceReidExist;
            SearchResultCache.IsBodyReidExist = completed.IsBodyReidExist;
            if (criteria.IsReidSearch)
            {
                PostReidSearchEndMessage(completed.IsFaceReidExist, completed.IsBodyReidExist);
            }
            // Returns true only for the Completed status; any other status returns false even when
            // batches were delivered.
            return completed.Status == SearchCompletedResponseData.Completed;
        }

        /// <summary>
        /// Tells the search workspace that a re-identification search ended and whether face and
        /// body matches exist, so it can offer re-searching by each.
        /// </summary>
        public static void PostReidSearchEndMessage(bool isFaceReidExist, bool isBodyReidExist)
        {
            // The message carries a SearchCompletedResponseData that holds only the two flags.
            EnvironmentManager.Instance.PostMessage(new Message(DeepSearchClientSearchUserControlsPlugin.ReidSearchEnded,
                new SearchCompletedResponseData { IsFaceReidExist = isFaceReidExist, IsBodyReidExist = isBodyReidExist }));
        }

        /// <summary>
        /// The re-identification results of one mode, in their order: Face keeps those with a face
        /// score, Body those with a body score, All keeps every one. A score of "0" is no score.
        /// </summary>
        public static List<SearchResultData> FilterReidResultsByMode(List<SearchResultData> results, ReSearchMode mode)
        {
            // Returns a copy, so the caller can change the list without touching the input.
            if (mode == ReSearchMode.All)
            {
                return new List<SearchResultData>(results);
            }
            // Only results of the plug-in's own type are kept, and any other kind is dropped. A
            // result with face score "0.82" and body score "0" is kept for Face and dropped for
            // Body.
            return results.OfType<DeepSearchClientSearchResultData>()
                .Where(result => HasScore(mode == ReSearchMode.Face ? result.ReidFaceScore : result.ReidBodyScore))
                .Cast<SearchResultData>()
                .ToList();
        }

        /// <summary>
        /// The search error a server error stands for, or null for none.
        /// </summary>
        internal static SearchError ToSearchError(QueryErrorType errorType)
        {
            // The two database errors are errors and the result limit is a warning. Any other type
            // maps to null, and Start then reports nothing.
            switch (errorType)
            {
                case QueryErrorType.DatabaseFile:
                    return new CustomSearchError(DeepSearchErrorMessage.ServerErrorOccurred_DatabaseFile, SearchErrorType.Error);
                case QueryErrorType.SQLiteEngine:
                    return new CustomSearchError(DeepSearchErrorMessage.ServerErrorOccurred_SQLiteEngine, SearchErrorType.Error);
                case QueryErrorType.OverResultLimit:
                    return new CustomSearchError(DeepSearchErrorMessage.GetOverResultLimitMessage(DeepSearchConfig.ResultLimit), SearchErrorType.Warning);
                default:
                    return null;
            }
        }

        private static bool HasScore(string score)
        {
            // Compares exact strings, so null, "" and "0" count as no score, while "0.0" counts as
            // a score.
            return !string.IsNullOrEmpty(score) && score != "0";
        }

        private void OnSearchBatchResult(string json)
        {
            var batch = JsonConvert.DeserializeObject<QueryResponseData>(json);
            // Ignores a batch that fails to parse or belongs to another request.
            if (batch == null || batch.SearchRequestId != _searchRequestId)
            {
                return;
            }
            // A result whose camera is not among the searched items gets a null Item and is
            // dropped here.
            List<SearchResultData> results = batch.Results.Select(ToSearchResult).Where(result => result.Item != null).ToList();
            // Sorts within this batch only; the cache appends batches in arrival order.
            results = (_ascendingSortOrder ? results.OrderBy(result => result.BeginTime) : results.OrderByDescending(result => result.BeginTime)).ToList();
            lock (_lock)
            {
                // Refreshes the time-out clock even when filtering leaves the batch empty.
                _lastResponseUtc = DateTime.UtcNow;
                SearchResultCache.Results.AddRange(results);
            }
            // An empty batch is not forwarded, but it still keeps the search alive.
            if (results.Count > 0)
            {
                FireEventCallback?.Invoke(_sessionId, results);
            }
        }

        private void OnSearchCompleted(string json)
        {
            var completed = JsonConvert.DeserializeObject<SearchCompletedResponseData>(json);
            if (completed == null || completed.SearchRequestId != _searchRequestId)
            {
                return;
            }
            // Stores the completion before Set, so Start finds it as soon as its wait returns.
            _completedResponse = completed;
            _completedEvent.Set();
        }

        /// <summary>
        /// One found object as a search result of the searched camera; re-identification scores
        /// are kept only for a re-identification search.
        /// </summary>
        private SearchResultData ToSearchResult(QueryResultData data)
        {
            // Matches with case-sensitive ordinal equality against the lowercase, hyphenated form
            // that Guid.ToString produces.
            Item camera = _items.FirstOrDefault(item => item.FQID.ObjectId.ToString() == data.CameraID);
            // The result id is created from the plug-in id, the object id, the camera id and the
            // round-trip ("o") start time.
            var result = new DeepSearchClientSearchResultData(GuidUtil.Create(DeepSearchClientSearchAgentPlugin.PluginId, new[] { data.ObjectID, data.CameraID, data.StartTime.ToString("o") }))
            {
                Title = "Object " + data.ObjectID,
                Item = camera,
                BeginTime = data.StartTime,
                EndTime = data.EndTime,
                TriggerTime = data.StartTime.AddTicks((data.EndTime - data.StartTime).Ticks / 2),
                CameraID = data.CameraID,
                ObjectID = data.ObjectID,
                ObjectType = data.ObjectType,
                ObjectAttribute = data.ObjectAttribute,
                ObjectThumbnail = data.ObjectThumbnail,
                FaceThumbnail = data.FaceThumbnail,
                ObjectTrace = data.ObjectTrace,
                SupportReid = data.SupportReid,
                ReidBodyScore = _isReidSearch ? data.ReidBodyScore : null,
                ReidFaceScore = _isReidSearch ? data.ReidFaceScore : null
            };
            Dictionary<DateTime, ImageSource> snapshots;
            ImageSource snapshot;
            // The thumbnail is looked up by camera FQID and then by the local begin time passed
            // through TrimDate; if either lookup misses, CameraThumbnail stays unset.
            if (camera != null && SnapshotSearcher.SnapshotDict.TryGetValue(camera.FQID, out snapshots) &&
                snapshots.TryGetValue(SnapshotSearcher.TrimDate(result.BeginTime.ToLocalTime()), out snapshot))
            {
                result.CameraThumbnail = snapshot;
            }
            return result;
        }
    }
}
