/*
 * Runs each search request on its own long-running task and keeps one cancellation source per
 * sender and SearchRequestId. StartSearch takes the handler, its result callback, the database
 * folder and SearchCompleted at start, so later changes to these properties do not affect searches
 * already running. A finished or failed search removes its entry and reports once through
 * SearchCompleted; StopSearch only signals the token and leaves the report to the task.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using MELTALIX.Search.QueryMessage;
using Newtonsoft.Json;

namespace MELTALIX.Search.Query
{
    /// <summary>
    /// Runs searches in the background, one per (client end point, SearchRequestId): each streams its
    /// batches through the request handler's callback of the moment it started and ends with one
    /// SearchCompleted call; StopSearch cancels it.
    /// </summary>
    public class DBQueryManager
    {
        /// <summary>
        /// Keyed "senderId/SearchRequestId", so the same request id from two senders runs as two
        /// searches.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _sessions = new ConcurrentDictionary<string, CancellationTokenSource>();

        public Action<string> LogPrint { get; set; }

        public DBQueryRequestHandler DBQueryRequestHandler { get; set; }

        /// <summary>
        /// Receives the SearchCompletedResponseData JSON of a search.
        /// </summary>
        public Action<string> SearchCompleted { get; set; }

        /// <summary>
        /// Starts the search of a StartSearchRequestData JSON and returns at once.
        /// </summary>
        public void StartSearch(string senderId, string requestJson)
        {
            // An unreadable request or a missing handler starts nothing and sends no
            // SearchCompleted.
            string searchRequestId = ReadSearchRequestId<StartSearchRequestData>(requestJson, r => r.SearchRequestId);
            DBQueryRequestHandler handler = DBQueryRequestHandler;
            if (searchRequestId == null || handler == null)
            {
                return;
            }
            Action<string> fireResult = handler.FireResultCallback;
            Action<string> searchCompleted = SearchCompleted;
            string databaseFolder = handler.DatabaseFolder;
            string key = senderId + "/" + searchRequestId;
            var cancellation = new CancellationTokenSource();
            // A second start with the same key cancels the running search and takes its place; the
            // cancelled search still sends its own completion.
            _sessions.AddOrUpdate(key, cancellation, (k, running) =>
            {
                running.Cancel();
                return cancellation;
            });
            LogPrint?.Invoke($"[Search] start {key}");
            // LongRunning gives the blocking search its own thread instead of a pool thread.
            Task.Factory.StartNew(() =>
            {
                SearchCompletedResponseData result;
                try
                {
                    result = handler.Search(requestJson, cancellation.Token, fireResult, databaseFolder);
                }
                catch (Exception ex)
                {
                    LogPrint?.Invoke($"[Search] {key} failed: {ex.Message}");
                    // Any exception, whatever its source, is reported as an SQLiteEngine error
                    // with no results.
                    result = new SearchCompletedResponseData { SearchRequestId = searchRequestId, Status = SearchCompletedResponseData.Error, ErrorType = QueryErrorType.SQLiteEngine };
                }
                // The entry is removed before reporting, so a StopSearch that arrives after this
                // finds nothing to cancel.
                _sessions.TryRemove(key, out _);
                LogPrint?.Invoke($"[Search] {key} {result.Status}: {result.ResultCount} results, error {result.ErrorType}");
                searchCompleted?.Invoke(JsonConvert.SerializeObject(result));
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Cancels the running search named by a StopSearchRequestData JSON.
        /// </summary>
        public void StopSearch(string senderId, string requestJson)
        {
            // With an unreadable request the key ends in "/" and matches no session, because
            // starts without an id are never stored.
            string key = senderId + "/" + ReadSearchRequestId<StopSearchRequestData>(requestJson, r => r.SearchRequestId);
            CancellationTokenSource cancellation;
            if (_sessions.TryGetValue(key, out cancellation))
            {
                LogPrint?.Invoke($"[Search] stop {key}");
                // Search checks the token only between result batches, so the search ends before
                // its next batch with status Cancelled.
                cancellation.Cancel();
            }
        }

        private string ReadSearchRequestId<T>(string json, Func<T, string> id)
        {
            try
            {
                T request = JsonConvert.DeserializeObject<T>(json);
                // Returns null for unparsable JSON, with the JsonException logged, and for a
                // "null" document.
                return request == null ? null : id(request);
            }
            catch (JsonException ex)
            {
                LogPrint?.Invoke($"[Search] bad request: {ex.Message}");
                return null;
            }
        }
    }
}
