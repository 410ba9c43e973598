/*
 * Checks the plug-in's rules in isolation, without a host. Each test builds day databases in its
 * own temp folder with MakeDatabase, then calls the database utilities, the handler that writes
 * the databases, or the query handler and manager directly. Human makes a camera-style object with
 * a two-point trace. Today and TodayMs give the start of the current UTC day as a DateTime and as
 * epoch milliseconds, so the objects made fall inside a same-day search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MELTALIX.Search.CameraDriver;
using MELTALIX.Search.ObjectDB;
using MELTALIX.Search.Query;
using MELTALIX.Search.QueryMessage;
using MELTALIX.Search.WPF.Models;
using Newtonsoft.Json;
using Xunit;
using static Plugins.Tests.ServerFixture;

namespace Plugins.Tests
{
    /// <summary>
    /// The rules the server's jobs rest on: retention, free space, the day switch, criteria
    /// filtering, re-identification scoring and search sessions.
    /// </summary>
    public class ServerRuleTests
    {
        /// <summary>
        /// Fixed when the class is first used, so all tests share one day start.
        /// </summary>
        private static readonly DateTime Today = DateTime.UtcNow.Date;
        /// <summary>
        /// Today keeps DateTimeKind.Utc, so the offset is zero and TodayMs is UTC midnight in epoch
        /// milliseconds.
        /// </summary>
        private static readonly long TodayMs = new DateTimeOffset(Today).ToUnixTimeMilliseconds();

        [Fact]
        public void Retention_DeletesOnlyDaysEndedBeforeTheRetainTime_ThatMayGo()
        {
            string root = TempFolder();
            // Databases for today and for two, five and six days back, each holding one object.
            // The array keeps that order.
            string[] days = new[] { 0, -2, -5, -6 }.Select(d => MakeDatabase(root, "cam", Today.AddDays(d), Human("1", 1000))).ToArray();

            // The cutoff is three days ago, so days -5 and -6 are old enough. The predicate
            // refuses days[3] (day -6), so only day -5 is deleted, and today and day -2 stay.
            DatabaseUtils.DeleteOldDatebases(Path.Combine(root, "cam"), DateTime.UtcNow.AddDays(-3), file => file != days[3]);

            Assert.Equal(new[] { true, true, false, true }, days.Select(File.Exists));
        }

        [Fact]
        public void FreeSpace_DeletesOldestFirstAcrossCameras_SkipsRefused_AndStopsWhenNoneLeft()
        {
            string root = TempFolder();
            // Made out of age order and in two camera folders, to show that ordering follows the
            // day and not the folder or the order of creation.
            string newest = MakeDatabase(root, "a", Today, Human("1", 1000));
            string oldest = MakeDatabase(root, "b", Today.AddDays(-3), Human("1", 1000));
            string middle = MakeDatabase(root, "a", Today.AddDays(-2), Human("1", 1000));
            var asked = new List<string>();

            // With 0 as the second argument, the predicate is never asked about any file.
            DatabaseUtils.DeleteOldDatabasesToFreeUpSpace(root, 0, file => { asked.Add(file); return true; });
            Assert.Empty(asked);

            DatabaseUtils.DeleteOldDatabasesToFreeUpSpace(root, 101, file => { asked.Add(file); return file != newest; });
            // With 101, each database is offered oldest first across both cameras. The newest is
            // refused and stays, and the loop ends when no file is left to offer.
            Assert.Equal(new[] { oldest, middle, newest }, asked);
            Assert.Equal(new[] { false, false, true }, new[] { oldest, middle, newest }.Select(File.Exists));
        }

        [Fact]
        public void DayDatabase_SwitchesAtUtcMidnight_AndMergesAnObjectSeenInSeveralWindows()
        {
            // One minute before today's UTC midnight, which falls on the previous day.
            DateTime now = Today.AddMinutes(-1);
            var handler = new ObjectMetaDBHandler { DatabaseRootFolderPath = TempFolder(), CameraInfo = new CameraInfo { Id = "cam", Name = "cam" }, UtcNow = () => now };
            // While a database is being created, the handler already counts it as its own and connected.
            const string created = ": created database ";
            // For each created-database message, records whether the handler reports the named
            // path as connected at that moment.
            var connectedWhileCreated = new List<bool>();
            handler.PrintMessage = message =>
            {
                if (message.Contains(created))
                {
                    // The path is the text that follows the marker.
                    connectedWhileCreated.Add(handler.IsDatabaseConnected(message.Substring(message.IndexOf(created) + created.Length)));
                }
            };
            // The first file is named for the previous day, because now is still before midnight.
            handler.CreateTodayDatabase();
            string yesterday = handler.DatabaseFullName;
            handler.InsertObjectMetadata("cam", JsonConvert.SerializeObject(new { Objects = new[] { Human("1", 1000) } }));
            // The same id 1 again, with a trace starting at 5000. It should extend the existing
            // row rather than add a second one.
            handler.InsertObjectMetadata("cam", JsonConvert.SerializeObject(new { Objects = new[] { Human("1", 5000) } }));

            // One second past midnight, so the next call must open a new day's file.
            now = Today.AddSeconds(1);
            handler.CreateTodayDatabase();
            handler.InsertObjectMetadata("cam", JsonConvert.SerializeObject(new { Objects = new[] { Human("2", 9000) } }));

            Assert.NotEqual(yesterday, handler.DatabaseFullName);
            // Both creations reported the new file as connected while it was being created.
            Assert.Equal(new[] { true, true }, connectedWhileCreated);
            // After the switch, the earlier day's file no longer counts as connected.
            Assert.False(handler.IsDatabaseConnected(yesterday));
            Assert.True(handler.IsDatabaseConnected(handler.DatabaseFullName));
            // The two windows' points are joined in time order: 1000 and 2000 from the first
            // insert, 5000 and 6000 from the second, each with the x and y that Human sets.
            Assert.Equal("LINESTRING Z(10 20 1000, 30 40 2000, 10 20 5000, 30 40 6000)", ReadObjects(yesterday).Single(o => o.Key == "1").Value);
            // Only the object inserted after midnight lands in the new day's file.
            Assert.Equal(new[] { "2" }, ReadObjects(handler.DatabaseFullName).Keys);
        }

        [Fact]
        public void Criteria_MatchTheTypeAndEveryNamedAttribute()
        {
            // The type must be Human, plus three attribute lists. The first assertion shows that
            // an empty list such as Age adds no constraint.
            var criteria = new SearchCriteriaModel { ObjectTypes = { "Human" } };
            criteria.Attributes["Gender"] = new List<string> { "male" };
            criteria.Attributes["UpperColor"] = new List<string> { "Red", "Black" };
            criteria.Attributes["Age"] = new List<string>();
            const string man = "{\"Gender\":\"Male\",\"UpperColor\":[\"Black\",\"White\"]}";

            // Matches: Gender compares male with Male regardless of case, and UpperColor needs
            // only one shared value (Black).
            Assert.True(DBQueryRequestHandler.Matches(criteria, "Human", man));
            Assert.False(DBQueryRequestHandler.Matches(criteria, "Vehicle", man));
            // Fails because no listed upper color is present.
            Assert.False(DBQueryRequestHandler.Matches(criteria, "Human", "{\"Gender\":\"Male\",\"UpperColor\":[\"Blue\"]}"));
            // Fails because Gender is absent.
            Assert.False(DBQueryRequestHandler.Matches(criteria, "Human", "{\"UpperColor\":[\"Red\"]}"));
            // Empty criteria match any type, even when the attributes are null.
            Assert.True(DBQueryRequestHandler.Matches(new SearchCriteriaModel(), "Vehicle", null));
        }

        [Fact]
        public void ReidSearch_ScoresObjectsByFeatureSimilarity_AndDropsUnrelatedOnes()
        {
            string root = TempFolder();
            // Scores are the cosine between each body feature and the target's. (2,0) gives 1.00,
            // and (1,1) gives 1/√2, about 0.71. (0,1) gives 0 and is dropped, along with the
            // object that has no feature.
            MakeDatabase(root, "cam", Today, Human("target", TodayMs, new[] { 1.0, 0.0 }), Human("same", TodayMs, new[] { 2.0, 0.0 }),
                Human("near", TodayMs, new[] { 1.0, 1.0 }), Human("other", TodayMs, new[] { 0.0, 1.0 }), Human("none", TodayMs, null));
            // The hour after today's midnight covers TodayMs.
            var request = new StartSearchRequestData { SearchRequestId = "r", CameraIds = { "cam" }, StartTime = Today, EndTime = Today.AddHours(1) };
            request.Criteria.IsReidSearch = true;
            request.Criteria.ReidSearchCriteria = new ReidSearchCriteriaModel { CameraID = "cam", ObjectID = "target" };
            var batches = new List<QueryResponseData>();

            // Called directly, Search passes each batch to the callback and returns the
            // completion.
            SearchCompletedResponseData completed = new DBQueryRequestHandler().Search(JsonConvert.SerializeObject(request), CancellationToken.None,
                json => batches.Add(JsonConvert.DeserializeObject<QueryResponseData>(json)), root);

            Dictionary<string, string> scores = batches.SelectMany(b => b.Results).ToDictionary(r => r.ObjectID, r => r.ReidBodyScore);
            Assert.Equal(new Dictionary<string, string> { ["target"] = "1.00", ["same"] = "1.00", ["near"] = "0.71" }, scores);
            // Body features were stored but face features were not, so only body re-identification
            // is reported.
            Assert.True(completed.IsBodyReidExist);
            Assert.False(completed.IsFaceReidExist);
        }

        [Fact]
        public void SearchSession_StopsOnItsStopRequest_AndCapsAtTheResultLimit()
        {
            string root = TempFolder();
            // 45 objects, one millisecond apart, all inside the searched hour.
            MakeDatabase(root, "cam", Today, Enumerable.Range(0, 45).Select(i => Human(i.ToString(), TodayMs + i)).ToArray());
            var manager = new DBQueryManager { DBQueryRequestHandler = new DBQueryRequestHandler { DatabaseFolder = root } };
            var done = new List<SearchCompletedResponseData>();
            manager.SearchCompleted = json => { lock (done) done.Add(JsonConvert.DeserializeObject<SearchCompletedResponseData>(json)); };
            // The first delivered batch sends a stop for the same request id, so that session is
            // expected to end as Cancelled.
            manager.DBQueryRequestHandler.FireResultCallback = json => manager.StopSearch("client", "{\"SearchRequestId\":\"stopped\"}");
            manager.StartSearch("client", JsonConvert.SerializeObject(new StartSearchRequestData { SearchRequestId = "stopped", CameraIds = { "cam" }, StartTime = Today, EndTime = Today.AddHours(1) }));
            // Swapped in before the second search, so that one streams without stopping.
            manager.DBQueryRequestHandler.FireResultCallback = json => { };
            // ResultLimit 30 is below the 45 stored objects, so the completion should report the
            // limit exceeded with exactly 30 results.
            manager.StartSearch("client", JsonConvert.SerializeObject(new StartSearchRequestData { SearchRequestId = "capped", CameraIds = { "cam" }, StartTime = Today, EndTime = Today.AddHours(1), ResultLimit = 30 }));

            // Completions arrive on other threads, so the list is read under the same lock the
            // callback uses.
            WaitFor(() => { lock (done) return done.Count == 2; });

            SearchCompletedResponseData stopped = done.Single(d => d.SearchRequestId == "stopped"), capped = done.Single(d => d.SearchRequestId == "capped");
            Assert.Equal(SearchCompletedResponseData.Cancelled, stopped.Status);
            // The stopped search had delivered exactly one batch of BatchSize when it was
            // cancelled.
            Assert.Equal(DBQueryRequestHandler.BatchSize, stopped.ResultCount);
            Assert.Equal(SearchCompletedResponseData.Completed, capped.Status);
            Assert.True(capped.IsOverResultLimit);
            Assert.Equal(30, capped.ResultCount);
        }

        /// <summary>
        /// A human as a camera reports it: two trace points from the given epoch ms, optional body feature.
        /// </summary>
        private static object Human(string id, long time, double[] bodyFeature = null)
        {
            // Each trace point is x, y and a time in epoch milliseconds, with the second point one
            // second after the first. A null BodyFeature is serialized as null.
            return new
            {
                ObjectID = id,
                ObjectType = "Human",
                Attributes = new { Gender = "Male" },
                Trace = new[] { new long[] { 10, 20, time }, new long[] { 30, 40, time + 1000 } },
                BodyFeature = bodyFeature
            };
        }
    }
}
