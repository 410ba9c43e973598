/*
 * Answers a search by picking the existing day files of each requested camera and reading the rows
 * whose time span overlaps the range. It filters them by object type and attributes, scores them
 * against a re-identification target, then orders, limits and sends them in batches through the
 * given callback. Files are read through read-only connections cached per path and shared by all
 * searches; each connection's own lock serialises queries on it, and CloseDatabaseConntection
 * drops one so the file can be released. Errors found before any result is sent produce one
 * QueryResponseData carrying the ErrorType, and Search returns the SearchCompletedResponseData
 * that DBQueryManager reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MELTALIX.Search.ObjectDB;
using MELTALIX.Search.QueryMessage;
using MELTALIX.Search.WPF.Models;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTALIX.Search.Query
{
    /// <summary>
    /// Searches the object metadata databases under DatabaseFolder for a StartSearchRequestData
    /// (the same JSON as a QueryRequest): the objects of the cameras and time range that match the
    /// criteria, with re-identification scores, sent as QueryResponseData batches.
    /// </summary>
    public class DBQueryRequestHandler
    {
        /// <summary>
        /// Results per response when the search can be cancelled: 45 results go out as 20, 20 and
        /// 5.
        /// </summary>
        public const int BatchSize = 20;

        /// <summary>
        /// Keyed by full file path and guarded by locking the dictionary itself, while each
        /// connection is locked for the length of a query.
        /// </summary>
        private readonly Dictionary<string, SqliteConnection> _connections = new Dictionary<string, SqliteConnection>();

        public string DatabaseFolder { get; set; }

        /// <summary>
        /// Receives each QueryResponseData JSON.
        /// </summary>
        public Action<string> FireResultCallback { get; set; }

        /// <summary>
        /// Runs the search and sends its results before returning: in batches when the token can
        /// stop it, else in one response.
        /// </summary>
        public void HandleQueryRequestMessage(string json, CancellationToken cancellationToken)
        {
            // Called with CancellationToken.None, all results arrive in one response.
            Search(json, cancellationToken, FireResultCallback, DatabaseFolder);
        }

        /// <summary>
        /// Closes the search side's connection to the database, waiting for a query running on it.
        /// </summary>
        public void CloseDatabaseConntection(string databaseFullName)
        {
            SqliteConnection connection;
            lock (_connections)
            {
                if (!_connections.TryGetValue(databaseFullName, out connection))
                {
                    return;
                }
                // Removed under the dictionary lock so no new query picks it up; the next search
                // of that file opens a new connection.
                _connections.Remove(databaseFullName);
            }
            // Taking the connection's lock waits for a query running in Read to finish before
            // disposing.
            lock (connection)
            {
                connection.Dispose();
            }
        }

        internal SearchCompletedResponseData Search(string json, CancellationToken cancellationToken, Action<string> fireResult, string databaseFolder)
        {
            var request = JsonConvert.DeserializeObject<StartSearchRequestData>(json);
            var completed = new SearchCompletedResponseData { SearchRequestId = request.SearchRequestId, Status = SearchCompletedResponseData.Completed };
            SearchCriteriaModel criteria = request.Criteria ?? new SearchCriteriaModel();
            // Request times are taken as UTC whatever their Kind and turned into epoch
            // milliseconds, the unit of the StartTime and EndTime columns.
            long start = new DateTimeOffset(DateTime.SpecifyKind(request.StartTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            long end = new DateTimeOffset(DateTime.SpecifyKind(request.EndTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            // Each camera gets the files from the start day to the day after the end day, so a
            // range inside one day checks two files per camera. The writer picks its file by
            // clock, so an object written after UTC midnight sits in the next day's file, which
            // the extra day covers.
            List<string> files = request.CameraIds
                .SelectMany(id => Days(request.StartTime, request.EndTime.AddDays(1)).Select(day => SpatialiteDatabase.GetDatabaseFullName(databaseFolder, id, day)))
                .Where(File.Exists)
                .ToList();
            if (files.Count == 0)
            {
                // Finding no file at all is an error rather than an empty result.
                completed.Status = SearchCompletedResponseData.Error;
                completed.ErrorType = QueryErrorType.DatabaseFile;
                fireResult?.Invoke(JsonConvert.SerializeObject(new QueryResponseData { SearchRequestId = request.SearchRequestId, ErrorType = QueryErrorType.DatabaseFile }));
                return completed;
            }
            var rows = new List<Row>();
            Row target = null;
            try
            {
                // The target is looked up in all day files of its camera, whatever the request's
                // range.
                if (criteria.IsReidSearch)
                {
                    target = FindTarget(databaseFolder, criteria.ReidSearchCriteria);
                }
                foreach (string file in files)
                {
                    // The SQL narrows rows by time and type; Matches repeats the type check and
                    // adds the attributes stored as JSON.
                    rows.AddRange(Query(file, start, end, criteria).Where(row => Matches(criteria, row.Result.ObjectType, row.Result.ObjectAttribute)));
                }
            }
            catch (SqliteException)
            {
                // Only SqliteException is turned into a response here; other exceptions, such as
                // unparsable attribute JSON, leave Search and reach its caller.
                completed.Status = SearchCompletedResponseData.Error;
                completed.ErrorType = QueryErrorType.SQLiteEngine;
                fireResult?.Invoke(JsonConvert.SerializeObject(new QueryResponseData { SearchRequestId = request.SearchRequestId, ErrorType = QueryErrorType.SQLiteEngine }));
                return completed;
            }
            foreach (Row row in rows)
            {
                // Without a target every score is "0".
                row.Result.ReidBodyScore = FormatScore(Similarity(target?.BodyFeature, row.BodyFeature));
                row.Result.ReidFaceScore = FormatScore(Similarity(target?.FaceFeature, row.FaceFeature));
            }
            if (criteria.IsReidSearch)
            {
                // In a re-identification search a row stays only with a nonzero body or face
                // score; a positive score under 0.005 formats as "0.00" and so still counts.
                rows = rows.Where(row => row.Result.ReidBodyScore != "0" || row.Result.ReidFaceScore != "0").ToList();
                completed.IsBodyReidExist = rows.Any(row => row.Result.ReidBodyScore != "0");
                completed.IsFaceReidExist = rows.Any(row => row.Result.ReidFaceScore != "0");
            }
            // Sorting by object start time comes before the limit, so the limit keeps the first
            // results in the requested order.
            IEnumerable<Row> ordered = request.IsAscending ? rows.OrderBy(row => row.Result.StartTime) : rows.OrderByDescending(row => row.Result.StartTime);
            List<QueryResultData> results = ordered.Select(row => row.Result).ToList();
            // A ResultLimit of 0 or less means no limit; a search over the limit still sends the
            // first ResultLimit results, marked with OverResultLimit.
            if (request.ResultLimit > 0 && results.Count > request.ResultLimit)
            {
                completed.IsOverResultLimit = true;
                completed.ErrorType = QueryErrorType.OverResultLimit;
                results = results.Take(request.ResultLimit).ToList();
            }
            // An uncancellable search sends everything in one response.
            int batchSize = cancellationToken.CanBeCanceled ? BatchSize : Math.Max(1, results.Count);
            for (int i = 0; i < results.Count; i += batchSize)
            {
                // Checked before each batch, so a cancel stops further batches but not the reading
                // already done; ResultCount counts only the batches sent.
                if (cancellationToken.IsCancellationRequested)
                {
                    completed.Status = SearchCompletedResponseData.Cancelled;
                    break;
                }
                List<QueryResultData> batch = results.Skip(i).Take(batchSize).ToList();
                fireResult?.Invoke(JsonConvert.SerializeObject(new QueryResponseData { SearchRequestId = request.SearchRequestId, Results = batch }));
                completed.ResultCount += batch.Count;
            }
            // An empty answer still sends one response without results, so the client hears back
            // before the completion.
            if (results.Count == 0)
            {
                fireResult?.Invoke(JsonConvert.SerializeObject(new QueryResponseData { SearchRequestId = request.SearchRequestId }));
            }
            return completed;
        }

        /// <summary>
        /// True when the object's type is one of the criteria's (or any when none are named) and,
        /// for every attribute the criteria name, one of the object's values is accepted.
        /// </summary>
        internal static bool Matches(SearchCriteriaModel criteria, string objectType, string objectAttribute)
        {
            // Type names compare case-insensitively; an object with no type matches only an empty
            // name in the list.
            if (criteria.ObjectTypes.Count > 0 && !criteria.ObjectTypes.Contains(objectType ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            // An object without attributes fails every attribute criterion that names values.
            JObject attributes = string.IsNullOrEmpty(objectAttribute) ? new JObject() : JObject.Parse(objectAttribute);
            foreach (KeyValuePair<string, List<string>> wanted in criteria.Attributes.Where(a => a.Value != null && a.Value.Count > 0))
            {
                // The key lookup is case-sensitive and the values are not: criteria Color ["red"]
                // match stored {"Color":["Blue","Red"]}.
                JToken value = attributes[wanted.Key];
                // A stored value may be a single string or an array of strings.
                IEnumerable<string> values = value == null ? Enumerable.Empty<string>()
                    : value.Type == JTokenType.Array ? value.Values<string>() : new[] { (string)value };
                if (!values.Any(v => wanted.Value.Contains(v, StringComparer.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The cosine similarity of two feature vectors, 0 when either is missing or they differ in length.
        /// </summary>
        internal static double Similarity(double[] a, double[] b)
        {
            if (a == null || b == null || a.Length == 0 || a.Length != b.Length)
            {
                return 0;
            }
            double dot = 0, normA = 0, normB = 0;
            for (int i = 0; i < a.Length; i++)
            {
                dot += a[i] * b[i];
                normA += a[i] * a[i];
                normB += b[i] * b[i];
            }
            // Negative cosines are clamped to 0. For a=[1,0] and b=[1,1]: dot 1, norms 1 and 2,
            // 1/√2 ≈ 0.707, shown as "0.71".
            return normA == 0 || normB == 0 ? 0 : Math.Max(0, dot / Math.Sqrt(normA * normB));
        }

        private static string FormatScore(double score)
        {
            // "0" marks no score and is what the re-identification filter tests for.
            return score <= 0 ? "0" : score.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static IEnumerable<DateTime> Days(DateTime from, DateTime to)
        {
            // Yields the midnight of each date from the first to the last, both included; a start
            // later than the end yields nothing.
            for (DateTime day = from.Date; day <= to.Date; day = day.AddDays(1))
            {
                yield return day;
            }
        }

        /// <summary>
        /// The stored features of the re-identification target, from the days of its camera's databases.
        /// </summary>
        private Row FindTarget(string databaseFolder, ReidSearchCriteriaModel target)
        {
            string folder = Path.Combine(databaseFolder, target?.CameraID ?? string.Empty);
            // A null target or ObjectID, or a camera without a folder, gives no target, and every
            // score becomes "0".
            if (target?.ObjectID == null || !Directory.Exists(folder))
            {
                return null;
            }
            foreach (string file in Directory.GetFiles(folder, "*" + SpatialiteDatabase.FileExtension).Select(Path.GetFullPath))
            {
                // The first file holding the object wins, with files in Directory.GetFiles order;
                // only its features are used.
                Row row = Read(file, "WHERE CameraID = @camera AND ObjectID = @object", ("@camera", target.CameraID), ("@object", target.ObjectID)).FirstOrDefault();
                if (row != null)
                {
                    return row;
                }
            }
            return null;
        }

        private IEnumerable<Row> Query(string file, long start, long end, SearchCriteriaModel criteria)
        {
            var parameters = new List<(string, object)> { ("@start", start), ("@end", end) };
            // Overlap test: an object from 100 to 200 ms matches the range 150..300, because 100
            // <= 300 and 200 >= 150.
            string where = "WHERE StartTime <= @end AND EndTime >= @start";
            if (criteria.ObjectTypes.Count > 0)
            {
                where += " AND ObjectType COLLATE NOCASE IN (" + string.Join(", ", criteria.ObjectTypes.Select((t, i) => "@type" + i)) + ")";
                // Each type gets its own parameter, @type0, @type1 and so on, compared
                // case-insensitively.
                parameters.AddRange(criteria.ObjectTypes.Select((t, i) => ("@type" + i, (object)t)));
            }
            return Read(file, where, parameters.ToArray());
        }

        private List<Row> Read(string file, string where, params (string Name, object Value)[] parameters)
        {
            // The connection is shared with other searches; the lock below keeps one command on it
            // at a time and lets CloseDatabaseConntection wait.
            SqliteConnection connection = GetConnection(file);
            var rows = new List<Row>();
            lock (connection)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // This column order fixes the indices that Row reads.
                    command.CommandText = "SELECT CameraID, ObjectID, ObjectType, ObjectAttribute, StartTime, EndTime, ObjectThumbnail, FaceThumbnail, " +
                        "AsText(ObjectTrace), BodyFeature, FaceFeature FROM ObjectMeta " + where;
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Name, parameter.Value);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(new Row(reader));
                        }
                    }
                }
            }
            return rows;
        }

        private SqliteConnection GetConnection(string file)
        {
            lock (_connections)
            {
                SqliteConnection connection;
                if (!_connections.TryGetValue(file, out connection))
                {
                    // Opened read-only, so searching never creates a missing file; the open
                    // happens under the dictionary lock, so concurrent searches of a new file open
                    // it once.
                    connection = SpatialiteDatabase.Open(file, true);
                    _connections[file] = connection;
                }
                return connection;
            }
        }

        /// <summary>
        /// One matching row: the result sent to the client, plus the feature vectors kept for
        /// scoring.
        /// </summary>
        private class Row
        {
            public Row(SqliteDataReader reader)
            {
                string text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
                // Features are stored as JSON number arrays.
                BodyFeature = text(9) == null ? null : JsonConvert.DeserializeObject<double[]>(text(9));
                FaceFeature = text(10) == null ? null : JsonConvert.DeserializeObject<double[]>(text(10));
                // StartTime and EndTime are read as non-null epoch milliseconds and turned back
                // into UTC times; SupportReid holds when either feature exists.
                Result = new QueryResultData
                {
                    CameraID = text(0),
                    ObjectID = text(1),
                    ObjectType = text(2),
                    ObjectAttribute = text(3),
                    StartTime = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(4)).UtcDateTime,
                    EndTime = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(5)).UtcDateTime,
                    ObjectThumbnail = text(6),
                    FaceThumbnail = text(7),
                    ObjectTrace = text(8),
                    SupportReid = BodyFeature != null || FaceFeature != null
                };
            }

            public QueryResultData Result { get; }

            public double[] BodyFeature { get; }

            public double[] FaceFeature { get; }
        }
    }
}
