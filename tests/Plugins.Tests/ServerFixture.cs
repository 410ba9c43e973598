/*
 * Starts one host session with the event server plug-in loaded and shares it across the Server
 * test collection, reading the plug-in's private agent by reflection so tests can run its passes
 * on demand. EnsureCollected runs the status, capability and metadata steps once, under a lock,
 * and caches what camera A served, so later tests reuse the same filled day database. The static
 * helpers ask CameraStandIn directly, build and read day databases, and poll conditions for up to
 * 20 seconds. TestEndPoint opens a separate message endpoint that queues every message matching
 * the ids it registered, so tests can send requests and wait for the answers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Host;
using MELTALIX.MIP.Message.VCA;
using MELTALIX.Search.CameraDriver;
using MELTALIX.Search.ObjectDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.StandIn;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>
    /// xUnit creates one ServerFixture for all test classes marked [Collection("Server")] and
    /// disposes it after the last of them, so those tests share one host and one agent.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// The event server host with 002 loaded as the stand-in host loads it; the tests drive its
    /// agent's passes directly instead of waiting for the plug-in's minute ticks.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Fixed camera ids. The tests treat A as the camera whose metadata is collected, and B, C
        /// and D as cameras that must get no database folder.
        /// </summary>
        public const string CameraA = "c0000000-0000-4000-8000-00000000000a";
        public const string CameraB = "c0000000-0000-4000-8000-00000000000b";
        public const string CameraC = "c0000000-0000-4000-8000-00000000000c";
        public const string CameraD = "c0000000-0000-4000-8000-00000000000d";

        /// <summary>
        /// Guards _collected, so callers of EnsureCollected run the collection sequence at most
        /// once between them.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Null until EnsureCollected first succeeds. After that it holds camera A's served objects
        /// and is returned to every later caller.
        /// </summary>
        private Dictionary<string, string> _collected;

        public ServerFixture()
        {
            // The plug-in DLL is expected beside the test assembly. CodeBase is a URI, so it is
            // turned into a local path before its directory is taken.
            string dll = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ServerFixture).Assembly.CodeBase).LocalPath), "DeepSearchServer.dll");
            Session = HostSession.Start(EnvironmentType.Service, new[] { dll });
            // Single throws unless exactly one loaded background plug-in has this type name, so a
            // missing or doubled plug-in fails the fixture's construction.
            BackgroundPlugin plugin = Session.Definitions.SelectMany(d => d.BackgroundPlugins).Single(p => p.GetType().Name == "DeepSearchServerBackgroundPlugin");
            // The plug-in's private _agent field. Tests invoke the agent's non-public methods
            // through Call instead of waiting for the plug-in's own timer.
            Agent = Get(plugin, "_agent");
            // Read once here. TodayDatabase and the cleanup test build their paths under this
            // folder.
            DatabaseFolder = new SettingsIniManager().GetDatabasePath();
        }

        public HostSession Session { get; }

        public object Agent { get; }

        public string DatabaseFolder { get; }

        public string TodayDatabase(string cameraId)
        {
            // Builds the path as folder, camera id, then the current UTC date as eight digits
            // (yyyyMMdd) plus .sqlite. Because it reads the clock on each call, calls on either
            // side of UTC midnight name different files.
            return Path.Combine(DatabaseFolder, cameraId, DateTime.UtcNow.ToString("yyyyMMdd") + ".sqlite");
        }

        /// <summary>
        /// Runs one status, configuration and collection pass; returns the objects camera A's stand-in served (id → type).
        /// </summary>
        public Dictionary<string, string> EnsureCollected()
        {
            // Concurrent callers wait here, and those that arrive after a success get the cached
            // result.
            lock (_lock)
            {
                if (_collected != null)
                {
                    return _collected;
                }
                // Each step waits for the effect of the one before: the status pass must report
                // true, and camera A must be seen responding before metadata sources and
                // capabilities are collected.
                WaitFor(() => (bool)Call(Agent, "CollectCameraStatus"));
                object status = Get(Agent, "_currentStateResponseHandler");
                WaitFor(() => (bool)Call(status, "GetRespondingState", CameraA));
                Call(Agent, "CollectMetadataSources");
                Call(Agent, "GetCameraVCACapabilityFromCamera");
                // Capabilities arrive asynchronously, so this polls the agent's feature cache
                // until camera A's features pass IsDeepSearchFeatureSupported.
                WaitFor(() => VCAPackage.IsDeepSearchFeatureSupported((string)Call(Agent, "GetCachedFeaturesByCameraId", CameraA)));
                Call(Agent, "CreateTodayDatabase");
                // A one-minute window ending now. The same window is asked of CameraStandIn
                // directly and of the agent, so both should see the same objects.
                DateTimeOffset end = DateTimeOffset.UtcNow;
                DateTimeOffset start = end.AddMinutes(-1);
                Dictionary<string, string> served = Served(CameraA, start, end);
                Call(Agent, "GetObjectMetaFromCamera", start, end);
                // Passes once today's file exists and holds every served id. Extra rows written by
                // the plug-in's own passes do not matter.
                WaitFor(() => File.Exists(TodayDatabase(CameraA)) && served.Keys.All(ReadObjects(TodayDatabase(CameraA)).ContainsKey));
                // Cached only after the whole sequence succeeds. A timed-out assertion leaves it
                // null, so the next caller starts over.
                _collected = served;
                return _collected;
            }
        }

        public void Dispose()
        {
            // Closes the session started in the constructor. Agent and everything reached through
            // it belong to that session.
            Session.Close();
        }

        /// <summary>
        /// The ids (with their types) of the objects a camera's stand-in serves for the time range.
        /// </summary>
        public static Dictionary<string, string> Served(string cameraId, DateTimeOffset start, DateTimeOffset end)
        {
            // Looks up the configured camera item, then builds the driver command with start and
            // end written as Unix epoch milliseconds in text.
            Item camera = Configuration.Instance.GetItem(new Guid(cameraId), Kind.Camera);
            var command = new DriverCommandData { Command = "GetVCAObjectMeta" };
            command.Parameters["StartTime"] = start.ToUnixTimeMilliseconds().ToString();
            command.Parameters["EndTime"] = end.ToUnixTimeMilliseconds().ToString();
            // CameraStandIn.Handle answers without going through the plug-in, so the result is
            // what the camera side reports for the range.
            DriverCommandResponseData response = CameraStandIn.Handle(new Message(MessageId.Control.DriverCommand, camera.FQID, command), null, null);
            // Expects a JSON object with an Objects array. ToDictionary throws on a repeated
            // ObjectID, and it also throws when Objects is missing.
            return JObject.Parse(response.Response)["Objects"].ToDictionary(o => (string)o["ObjectID"], o => (string)o["ObjectType"]);
        }

        /// <summary>
        /// ObjectID → trace text of a database.
        /// </summary>
        public static Dictionary<string, string> ReadObjects(string databaseFullName)
        {
            using (var connection = SpatialiteDatabase.Open(databaseFullName, true))
            using (var command = connection.CreateCommand())
            {
                // Reads every ObjectMeta row and turns the trace geometry into well-known text
                // with AsText.
                command.CommandText = "SELECT ObjectID, AsText(ObjectTrace) FROM ObjectMeta";
                var objects = new Dictionary<string, string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Uses the indexer, so a repeated ObjectID keeps its last row instead of
                        // throwing.
                        objects[reader.GetString(0)] = reader.GetString(1);
                    }
                }
                return objects;
            }
        }

        /// <summary>
        /// A day database made by the plug-in's own writer, holding the objects (JSON of a camera answer).
        /// </summary>
        public static string MakeDatabase(string root, string cameraId, DateTime dayUtc, params object[] objects)
        {
            // UtcNow is replaced so the handler names and dates the database by dayUtc rather than
            // by the clock.
            var handler = new ObjectMetaDBHandler { DatabaseRootFolderPath = root, CameraInfo = new CameraInfo { Id = cameraId, Name = cameraId }, UtcNow = () => dayUtc };
            Assert.True(handler.CreateTodayDatabase());
            // Wraps the objects as { Objects: [...] }, the same shape that Served parses from the
            // camera answer.
            handler.InsertObjectMetadata(cameraId, JsonConvert.SerializeObject(new { Objects = objects }));
            // Closes the connection before the path is returned.
            handler.CloseDatabaseConntection();
            return handler.DatabaseFullName;
        }

        public static string TempFolder()
        {
            // A new folder on each call, named with a 32-digit hex GUID, so tests that build
            // databases never share files. Nothing here deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Finds an instance method by name, public or not. An overloaded name throws
            // AmbiguousMatchException, and a missing one leaves null, which fails at Invoke.
            // Argument types must fit the parameters.
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);
        }

        public static object Get(object target, string field)
        {
            // Finds only fields the runtime type itself declares or makes visible. A private field
            // of a base class is not found, unlike ViewerFixture.Get, which walks base types.
            return target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms for up to 20 seconds. An exception from the condition is not
            // caught, so it ends the wait.
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Another host process's end point on the message service (its own connection and end point FQID).
    /// </summary>
    public sealed class TestEndPoint : IDisposable
    {
        private readonly MessageCommunication _communication;
        /// <summary>
        /// Filled by the filter handlers and drained by Next. Each entry pairs the message id with
        /// its data as a string.
        /// </summary>
        private readonly BlockingCollection<KeyValuePair<string, string>> _received = new BlockingCollection<KeyValuePair<string, string>>();

        public TestEndPoint(params string[] messageIds)
        {
            // A fresh random endpoint id on the master site's server, separate from the plug-in's
            // own endpoint.
            EndPoint = new FQID(EnvironmentManager.Instance.MasterSite.ServerId, Guid.Empty, Guid.NewGuid(), FolderType.No, Kind.Server);
            _communication = new MessageCommunication(EnvironmentManager.Instance.MasterSite.ServerId, EndPoint);
            foreach (string id in messageIds)
            {
                var filter = new CommunicationIdFilter(id);
                // The handler casts Data to string, so it expects text data like Send produces.
                // Returning null sends no reply.
                _communication.RegisterCommunicationFilter((m, d, s) =>
                {
                    _received.Add(new KeyValuePair<string, string>(m.MessageId, (string)m.Data));
                    return null;
                }, filter);
                // Blocks for up to 20 seconds per id, so each filter is in place before any
                // request is sent.
                _communication.WaitForCommunicationFilterRegistration(filter, TimeSpan.FromSeconds(20));
            }
        }

        public FQID EndPoint { get; }

        public void Send(string messageId, object data)
        {
            // Data travels as JSON text, and this endpoint's FQID goes with the message.
            _communication.TransmitMessage(new Message(messageId, JsonConvert.SerializeObject(data)), null, null, EndPoint);
        }

        /// <summary>
        /// The next message received, or null after the timeout.
        /// </summary>
        public KeyValuePair<string, string>? Next(int seconds = 20)
        {
            KeyValuePair<string, string> message;
            // TryTake blocks until the timeout. On a timeout the result is null, which ends the
            // collection loops in callers.
            return _received.TryTake(out message, TimeSpan.FromSeconds(seconds)) ? message : (KeyValuePair<string, string>?)null;
        }

        public void Dispose()
        {
            // Releases the message connection opened in the constructor.
            _communication.Dispose();
        }
    }
}
