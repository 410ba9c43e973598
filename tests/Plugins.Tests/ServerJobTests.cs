/*
 * Exercises the event server plug-in's jobs inside the shared Server fixture: metadata collection,
 * camera status, cleanup of old databases, capability requests, and searches over the collected
 * day database. Most tests first call EnsureCollected, so camera A's database for today exists and
 * holds what CameraStandIn served. They then either read and drive the agent's private state
 * through Get and Call, or talk to the plug-in through a TestEndPoint. Search sends a request from
 * a fresh endpoint and gathers the answers until a closing message id arrives, or, when there is
 * none, until three quiet seconds pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DeepSearchServer.Background.SearchMessage;
using MELTALIX.Search.Query;
using MELTALIX.Search.QueryMessage;
using MELTALIX.Search.WPF.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.StandIn;
using Xunit;
using static Plugins.Tests.ServerFixture;

namespace Plugins.Tests
{
    /// <summary>
    /// The event server plug-in's jobs, with the plug-in loaded by the stand-in host.
    /// </summary>
    [Collection("Server")]
    public class ServerJobTests
    {
        private readonly ServerFixture _server;

        /// <summary>
        /// xUnit passes in the collection's single fixture, so every test here shares one host and
        /// one agent.
        /// </summary>
        public ServerJobTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void MetadataCollection_FillsTheDayDatabaseOfTheDeepSearchCameraOnly()
        {
            Dictionary<string, string> served = _server.EnsureCollected();

            // Only ids CameraStandIn served are checked. The file may hold more ids from the
            // plug-in's own passes.
            Dictionary<string, string> stored = ReadObjects(_server.TodayDatabase(CameraA));
            Assert.NotEmpty(served);
            // Each served id must have a row whose trace reads as a 3D line string in well-known
            // text. A missing id throws KeyNotFoundException.
            Assert.All(served.Keys, id => Assert.StartsWith("LINESTRING Z(", stored[id]));
            // B does not record object metadata, C has no deep search feature, D is no MELTALIX camera.
            Assert.All(new[] { CameraB, CameraC, CameraD }, id => Assert.False(Directory.Exists(Path.Combine(_server.DatabaseFolder, id))));
        }

        [Fact]
        public void MetadataCollection_EachPassAsksFromWhereTheLastOneEnded()
        {
            _server.EnsureCollected();
            // Only camera A's commands are recorded, because the same passes also poll the other
            // cameras.
            var asked = new BlockingCollection<DriverCommandData>();
            // The current handler is kept so the wrapper can forward to it and the finally block
            // can put it back even if the waits fail.
            Func<JObject, DriverCommandData, string> answer = CameraStandIn.Commands["GetVCAObjectMeta"];
            CameraStandIn.Commands["GetVCAObjectMeta"] = (camera, command) =>
            {
                if ((string)camera["Id"] == CameraA)
                {
                    asked.Add(command);
                }
                return answer(camera, command);
            };
            try
            {
                // Two of the plug-in's own passes; each lasts sixty one-second sleeps plus its work.
                DriverCommandData first, second = null;
                // Waits on the plug-in's own timer rather than Call, to see two passes in a row.
                // Ninety seconds each covers a sixty-second pass with margin. Because of &&, the
                // second wait runs only if the first one succeeded.
                Assert.True(asked.TryTake(out first, TimeSpan.FromSeconds(90)) && asked.TryTake(out second, TimeSpan.FromSeconds(90)));
                // Consecutive windows must touch: the EndTime of one pass is the StartTime of the
                // next, so no span is skipped or asked for twice.
                Assert.Equal(first.Parameters["EndTime"], second.Parameters["StartTime"]);
            }
            finally
            {
                CameraStandIn.Commands["GetVCAObjectMeta"] = answer;
            }
        }

        [Fact]
        public void CameraStatus_RequestIsAnsweredAndTheStatusKept()
        {
            _server.EnsureCollected();

            // Goes down two private levels: the agent's status handler, then its map from camera
            // id to status text.
            var status = (ConcurrentDictionary<string, string>)Get(Get(_server.Agent, "_currentStateResponseHandler"), "CameraStatusDict");
            // Camera D is left out of this check.
            Assert.All(new[] { CameraA, CameraB, CameraC }, id => Assert.Equal("Responding", status[id]));
        }

        [Fact]
        public void CleanUp_DeletesDatabasesPastRetentionAndUnknownFoldersButKeepsTheDay()
        {
            _server.EnsureCollected();
            string today = _server.TodayDatabase(CameraA);
            // Same camera folder, but dated ten days back. The copy is a valid database, so only
            // its date decides whether it is removed.
            string old = Path.Combine(Path.GetDirectoryName(today), DateTime.UtcNow.AddDays(-10).ToString("yyyyMMdd") + ".sqlite");
            File.Copy(today, old, true);
            // A folder that names no configured camera and has a file inside, to show that cleanup
            // removes the whole folder.
            string unknown = Path.Combine(_server.DatabaseFolder, "no-camera");
            Directory.CreateDirectory(unknown);
            File.WriteAllText(Path.Combine(unknown, "20200101.sqlite"), string.Empty);

            // Runs the cleanup pass directly. Today's file must survive, while the old copy and
            // the unknown folder go.
            Call(_server.Agent, "DeleteDatabase");

            Assert.False(File.Exists(old));
            Assert.False(Directory.Exists(unknown));
            Assert.True(File.Exists(today));
        }

        [Fact]
        public void CapabilityRequest_FromAnotherEndPoint_GetsFeaturesOrInvalid_AndFeaturesArePersisted()
        {
            _server.EnsureCollected();
            // A random GUID that matches no configured camera, so its answer should be Invalid.
            string unknown = Guid.NewGuid().ToString();
            // The endpoint registers the response id before it sends, so the answer cannot be
            // missed.
            using (var client = new TestEndPoint(QueryMessageId.VCACapabilityResponse))
            {
                client.Send(QueryMessageId.VCACapabilityRequest, new VCACapsRequestData { CameraIds = { CameraA, unknown } });

                // Next returns null on a timeout, and .Value then throws, which fails the test if
                // no answer comes within 20 seconds.
                var response = JsonConvert.DeserializeObject<VCACapsResponseData>(client.Next().Value.Value);
                Assert.Contains("DeepSearch", response.Results.Single(r => r["CameraId"] == CameraA)["Features"]);
                Assert.Equal("Invalid", response.Results.Single(r => r["CameraId"] == unknown)["Features"]);
            }
            // A new handler reads the capabilities file from disk after Init, which shows the
            // features were written and not only cached in memory.
            var file = new VCACapsFileHandler();
            file.Init();
            Assert.Contains("DeepSearch", file.GetData(CameraA).Features);
        }

        [Fact]
        public void FeaturesResponse_OfACameraNoLongerCached_IsSkipped()
        {
            _server.EnsureCollected();
            // Camera D is never cached, as a camera that a refresh dropped after its features were asked for.
            Call(_server.Agent, "DriverCommander_OnVCAPackageFeaturesResponse", Configuration.Instance.GetItem(new Guid(CameraD), Kind.Camera), "DeepSearch");

            // Handing D's item to the features callback must not add it to the cache, so the
            // lookup still gives Invalid.
            Assert.Equal("Invalid", (string)Call(_server.Agent, "GetCachedFeaturesByCameraId", CameraD));
        }

        [Fact]
        public void StartSearch_StreamsTheMatchingStoredObjects_ThenCompletes()
        {
            Dictionary<string, string> served = _server.EnsureCollected();
            // From one hour back to one minute ahead, which covers the window EnsureCollected
            // gathered.
            var request = Request(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(1));
            request.Criteria.ObjectTypes.Add("Human");

            // Collects QueryResponse batches up to SearchCompletedResponse, so the last message in
            // the list is the completion.
            List<KeyValuePair<string, string>> messages = Search(QueryMessageId.StartSearchRequest, request, QueryMessageId.SearchCompletedResponse);

            List<QueryResultData> results = messages.Where(m => m.Key == QueryMessageId.QueryResponse)
                .SelectMany(m => JsonConvert.DeserializeObject<QueryResponseData>(m.Value).Results).ToList();
            var completed = JsonConvert.DeserializeObject<SearchCompletedResponseData>(messages.Last().Value);
            Assert.All(results, r => Assert.Equal("Human", r.ObjectType));
            // Every Human that CameraStandIn served must appear in the results. The results may
            // also hold objects stored by the plug-in's own passes.
            Assert.Subset(new HashSet<string>(results.Select(r => r.ObjectID)), new HashSet<string>(served.Where(o => o.Value == "Human").Select(o => o.Key)));
            Assert.Equal(SearchCompletedResponseData.Completed, completed.Status);
            // The completion's count must equal the total of results streamed across all batches.
            Assert.Equal(results.Count, completed.ResultCount);
        }

        [Fact]
        public void StartSearch_WhileAQueryRequestIsHandled_LeavesThatRequestsCallback()
        {
            _server.EnsureCollected();
            // The agent's private communication object, whose handler method and lock are used
            // directly below.
            object communication = Get(_server.Agent, "_messageCommunication");
            var handler = (DBQueryRequestHandler)Get(_server.Agent, "_dbQueryRequestHandler");
            var message = new Message(QueryMessageId.StartSearchRequest, JsonConvert.SerializeObject(Request(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow)));
            var sender = new FQID(EnvironmentManager.Instance.MasterSite.ServerId, Guid.Empty, Guid.NewGuid(), FolderType.No, Kind.Server);
            // A distinct delegate instance, so it can be compared by reference afterward.
            Action<string> queryCallback = json => { };
            // Runs the start-search handler on its own thread, because it will block on the lock
            // held below.
            var start = new Thread(() => Call(communication, "OnStartSearchRequest", message, null, sender));
            // Holding _lockDBQuery plays the part of a query request in progress. The start-search
            // handler must leave FireResultCallback alone while it waits for this lock.
            lock (Get(communication, "_lockDBQuery"))
            {
                // A query request from another end point is being handled: its callback is set.
                handler.FireResultCallback = queryCallback;
                start.Start();
                // Gives the handler up to one second to reach the lock. If it changed the callback
                // before locking, the next assertion fails.
                start.Join(1000);
                Assert.Same(queryCallback, handler.FireResultCallback);
            }
            // Once the lock is released the handler finishes, and joining keeps its thread from
            // outliving the test.
            start.Join();
        }

        [Fact]
        public void StartSearch_OfADayWithoutDatabase_ReportsTheMissingDatabase()
        {
            _server.EnsureCollected();

            // A day for which camera A's folder has no database file.
            List<KeyValuePair<string, string>> messages = Search(QueryMessageId.StartSearchRequest, Request(new DateTime(2000, 1, 1), new DateTime(2000, 1, 1, 1, 0, 0)), QueryMessageId.SearchCompletedResponse);

            // Both the first batch and the completion must report the DatabaseFile error type.
            Assert.Equal(QueryErrorType.DatabaseFile, JsonConvert.DeserializeObject<QueryResponseData>(messages.First().Value).ErrorType);
            Assert.Equal(QueryErrorType.DatabaseFile, JsonConvert.DeserializeObject<SearchCompletedResponseData>(messages.Last().Value).ErrorType);
        }

        [Fact]
        public void QueryRequest_AnswersInOneResponse()
        {
            Dictionary<string, string> served = _server.EnsureCollected();

            // With no closing id, collection ends after three seconds without a message.
            List<KeyValuePair<string, string>> messages = Search(QueryMessageId.QueryRequest, Request(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(1)), null);

            // A query request gets exactly one message that holds all the results.
            Assert.Single(messages);
            Assert.Subset(new HashSet<string>(JsonConvert.DeserializeObject<QueryResponseData>(messages[0].Value).Results.Select(r => r.ObjectID)), new HashSet<string>(served.Keys));
        }

        [Fact]
        public void HelpPage_IsTheUserControlOfThePluginNode()
        {
            System.Windows.Forms.UserControl page = null;
            // The control is built on the shared UI thread, because Windows Forms controls belong
            // to the thread that creates them. Single requires exactly one loaded definition.
            UiThread.Invoke(() => page = _server.Session.Definitions.Single().GenerateUserControl());

            Assert.IsType<DeepSearchServer.Admin.HelpPage>(page);
            Assert.Contains("Deep Search Server", page.Controls[0].Text);
        }

        private static StartSearchRequestData Request(DateTime start, DateTime end)
        {
            // Camera A only, with empty criteria. Callers add criteria afterward.
            return new StartSearchRequestData { SearchRequestId = Guid.NewGuid().ToString(), CameraIds = { CameraA }, StartTime = start, EndTime = end, Criteria = new SearchCriteriaModel() };
        }

        /// <summary>
        /// Sends the request and collects the answers until the last id arrives (or, without one, until quiet).
        /// </summary>
        private static List<KeyValuePair<string, string>> Search(string requestId, StartSearchRequestData request, string lastId)
        {
            // Registers both response ids before the request goes out.
            using (var client = new TestEndPoint(QueryMessageId.QueryResponse, QueryMessageId.SearchCompletedResponse))
            {
                client.Send(requestId, request);
                var messages = new List<KeyValuePair<string, string>>();
                KeyValuePair<string, string>? next;
                // With a closing id each wait may take 20 seconds. Without one, three quiet
                // seconds end the loop. A timeout before the closing id returns what was gathered
                // so far.
                while ((next = client.Next(lastId == null ? 3 : 20)) != null)
                {
                    messages.Add(next.Value);
                    if (next.Value.Key == lastId)
                    {
                        // The closing message stays as the last list item, which callers read with
                        // Last().
                        break;
                    }
                }
                return messages;
            }
        }
    }
}
