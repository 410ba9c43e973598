/*
 * Tests when DeepSearchResultCache may be reused and how DeepSearchClientControl talks to the
 * event server through IDeepSearchCommunication, with FakeServer in the server's place. FakeServer
 * keeps a copy of the start request and the stop request it was given. After a start request it
 * runs the test's OnStart on a thread-pool thread, and OnStart answers by raising the batch or
 * completed event with JSON. Criteria and Reid build the search criteria, which always name the
 * Entrance camera. ResponseTimeout is static, so the test that lowers it puts the old value back
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DeepSearchClient.SearchAgent.Core;
using DeepSearchClient.SearchUserControl;
using MELTALIX.Enhancer.Config;
using MELTALIX.Search.QueryMessage;
using MELTALIX.Search.WPF.Models;
using Newtonsoft.Json;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.Errors;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>
    /// The rules of the object search that load without WPF: the result caches and the search
    /// control's exchange with the event server.
    /// </summary>
    [Collection("Server")]
    public class ClientSearchTests
    {
        /// <summary>
        /// A fixed one-hour UTC window, so equal and unequal times are exact.
        /// </summary>
        private static readonly DateTime From = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime To = From.AddHours(1);

        [Fact]
        public void ResultCache_IsReusedOnlyForTheSameCompletedSearch()
        {
            // Reuse needs the same From, To and criteria and a completed result. A To one minute
            // later, another object type, a default cache or an incomplete result each rule reuse
            // out.
            var cache = new DeepSearchResultCache { From = From, To = To, Criteria = Criteria("Human"), IsResultsCompleted = true };
            Assert.True(cache.IsReusable(From, To, Criteria("Human")));
            Assert.False(cache.IsReusable(From, To.AddMinutes(1), Criteria("Human")));
            Assert.False(cache.IsReusable(From, To, Criteria("Vehicle")));
            Assert.False(new DeepSearchResultCache().IsReusable(From, To, Criteria("Human")));
            cache.IsResultsCompleted = false;
            Assert.False(cache.IsReusable(From, To, Criteria("Human")));
        }

        [Fact]
        public void ReidCache_IsReusedWhenOnlyTheReSearchModeDiffers()
        {
            // Two reid criteria that differ only in ButtonReSearchMode fail IsReusable but pass
            // IsReidReusable. Another object id, or criteria that are not a reid search, fail
            // both.
            var cache = new DeepSearchResultCache { From = From, To = To, Criteria = Reid("obj-1", ReSearchMode.All), IsResultsCompleted = true };
            Assert.False(cache.IsReusable(From, To, Reid("obj-1", ReSearchMode.Face)));
            Assert.True(cache.IsReidReusable(From, To, Reid("obj-1", ReSearchMode.Face)));
            Assert.False(cache.IsReidReusable(From, To, Reid("obj-2", ReSearchMode.Face)));
            Assert.False(cache.IsReidReusable(From, To, Criteria("Human")));
        }

        [Fact]
        public void Control_CompletedReidSearch_ReportsOverLimitAndPostsReidEnd()
        {
            var server = new FakeServer();
            server.OnStart = request =>
            {
                // The first batch carries another request id. It comes before this request's batch
                // and the completed response with the over-limit and body-reid flags set.
                server.Reply(new QueryResponseData { SearchRequestId = "other" }, false);
                server.Reply(new QueryResponseData { SearchRequestId = request.SearchRequestId }, false);
                server.Reply(new SearchCompletedResponseData { SearchRequestId = request.SearchRequestId, Status = SearchCompletedResponseData.Completed, IsOverResultLimit = true, IsBodyReidExist = true }, true);
            };
            var reidEnd = new ManualResetEventSlim();
            SearchCompletedResponseData reidEndData = null;
            // The receiver for ReidSearchEnded is registered before Start so the control's post
            // cannot arrive unseen. The finally block unregisters it.
            object receiver = EnvironmentManager.Instance.RegisterReceiver((message, destination, sender) =>
            {
                reidEndData = (SearchCompletedResponseData)message.Data;
                reidEnd.Set();
                return null;
            }, new MessageIdFilter(DeepSearchClientSearchUserControlsPlugin.ReidSearchEnded));
            try
            {
                var errors = new List<SearchError>();
                var control = new DeepSearchClientControl(Guid.NewGuid(), server) { FireErrorOccurredEventCallback = (session, error) => errors.Add(error) };
                Assert.True(control.Init());
                Assert.True(control.Start(Guid.NewGuid(), From, To, new List<Item>(), Reid("obj-1", ReSearchMode.All), true, CancellationToken.None));
                control.Close();

                // Start must send the configured result limit and the window's start time.
                Assert.Equal(DeepSearchConfig.ResultLimit, server.Started.ResultLimit);
                Assert.Equal(From, server.Started.StartTime);
                // Exactly one error is reported for the whole search: the over-limit warning with
                // the configured limit.
                SearchError warning = Assert.Single(errors);
                Assert.Equal(SearchErrorType.Warning, warning.ErrorType);
                Assert.Equal(DeepSearchErrorMessage.GetOverResultLimitMessage(DeepSearchConfig.ResultLimit), warning.Message);
                // The body and face reid flags of the completed response are copied into the
                // control's cache: true and false here.
                Assert.True(control.SearchResultCache.IsBodyReidExist);
                Assert.False(control.SearchResultCache.IsFaceReidExist);
                Assert.True(reidEnd.Wait(5000));
                Assert.True(reidEndData.IsBodyReidExist);
            }
            finally
            {
                EnvironmentManager.Instance.UnRegisterReceiver(receiver);
            }
        }

        [Fact]
        public void Control_CancelledSearch_SendsStopForItsRequest()
        {
            var server = new FakeServer();
            var cancellation = new CancellationTokenSource();
            // Cancels from OnStart, which runs only after the start request was recorded. Start
            // must then return false and send a stop for the same SearchRequestId.
            server.OnStart = request => cancellation.Cancel();
            var control = new DeepSearchClientControl(Guid.NewGuid(), server);
            control.Init();
            Assert.False(control.Start(Guid.NewGuid(), From, To, new List<Item>(), Criteria("Human"), true, cancellation.Token));
            Assert.Equal(server.Started.SearchRequestId, server.Stopped.SearchRequestId);
        }

        [Fact]
        public void Control_SilentServer_TimesOutWithQueryFailed()
        {
            TimeSpan timeout = DeepSearchClientControl.ResponseTimeout;
            // With no OnStart the fake never replies, so after 300 ms Start must fail with a
            // single QueryFailed error and still send a stop.
            DeepSearchClientControl.ResponseTimeout = TimeSpan.FromMilliseconds(300);
            try
            {
                var server = new FakeServer();
                var errors = new List<SearchError>();
                var control = new DeepSearchClientControl(Guid.NewGuid(), server) { FireErrorOccurredEventCallback = (session, error) => errors.Add(error) };
                control.Init();
                Assert.False(control.Start(Guid.NewGuid(), From, To, new List<Item>(), Criteria("Human"), true, CancellationToken.None));
                Assert.Equal(DeepSearchErrorMessage.QueryFailed, Assert.Single(errors).Message);
                Assert.NotNull(server.Stopped);
            }
            finally
            {
                DeepSearchClientControl.ResponseTimeout = timeout;
            }
        }

        [Theory]
        [InlineData(QueryErrorType.DatabaseFile, "Some video files or object metadata recordings are not found.")]
        [InlineData(QueryErrorType.SQLiteEngine, "SQLite engine error.")]
        public void Control_ServerErrors_BecomeSearchErrors(QueryErrorType errorType, string text)
        {
            // Each server error type maps to an Error with fixed text, and QueryErrorType.None
            // maps to null.
            SearchError error = DeepSearchClientControl.ToSearchError(errorType);
            Assert.Equal(SearchErrorType.Error, error.ErrorType);
            Assert.Equal(text, error.Message);
            Assert.Null(DeepSearchClientControl.ToSearchError(QueryErrorType.None));
        }

        private static SearchCriteriaModel Criteria(string objectType)
        {
            return new SearchCriteriaModel { SelectDevices = { ClientHostTests.Entrance }, ObjectTypes = { objectType } };
        }

        private static SearchCriteriaModel Reid(string objectId, ReSearchMode mode)
        {
            SearchCriteriaModel criteria = Criteria("Human");
            criteria.IsReidSearch = true;
            criteria.ButtonReSearchMode = mode;
            criteria.ReidSearchCriteria.CameraID = ClientHostTests.Entrance;
            criteria.ReidSearchCriteria.ObjectID = objectId;
            return criteria;
        }

        /// <summary>
        /// The event server's side of the search channel, answering as the test says.
        /// </summary>
        private class FakeServer : IDeepSearchCommunication
        {
            public event Action<string> SearchBatchResultEvent;

            public event Action<string> SearchCompletedEvent;

            public Action<StartSearchRequestData> OnStart { get; set; }

            public StartSearchRequestData Started { get; private set; }

            public StopSearchRequestData Stopped { get; private set; }

            public bool SendStartSearchRequest(StartSearchRequestData requestData)
            {
                // The JSON round trip stores a separate copy, so later changes the control makes
                // to its request do not alter Started.
                Started = JsonConvert.DeserializeObject<StartSearchRequestData>(JsonConvert.SerializeObject(requestData));
                // OnStart runs on another thread after this returns true, so replies arrive
                // asynchronously, as they would from the server. When OnStart is null, nothing
                // replies.
                ThreadPool.QueueUserWorkItem(_ => OnStart?.Invoke(Started));
                return true;
            }

            public bool SendStopSearchRequest(StopSearchRequestData requestData)
            {
                // The stop request is kept as given, without a copy.
                Stopped = requestData;
                return true;
            }

            public void Reply(object data, bool completed)
            {
                // completed picks SearchCompletedEvent, otherwise SearchBatchResultEvent, and
                // nothing happens when that event has no subscriber.
                string json = JsonConvert.SerializeObject(data);
                (completed ? SearchCompletedEvent : SearchBatchResultEvent)?.Invoke(json);
            }
        }
    }
}
