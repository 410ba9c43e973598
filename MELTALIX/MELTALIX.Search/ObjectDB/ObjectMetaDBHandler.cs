/*
 * Keeps one open SQLite connection with SpatiaLite per handler, to the current UTC day's file of
 * its camera, and merges incoming object metadata into it. CreateTodayDatabase must run before
 * InsertObjectMetadata, which drops messages while no connection is open; calling it again after
 * UTC midnight moves the handler to the new day's file. One lock guards the connection and
 * DatabaseFullName, so opening, inserting, checking and closing never overlap. Each message is
 * written in one transaction, and an object already in the file is merged into its stored row
 * rather than added twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELTALIX.Search.CameraDriver;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTALIX.Search.ObjectDB
{
    /// <summary>
    /// Writes one camera's object metadata into its database of the day (UTC):
    /// &lt;DatabaseRootFolderPath&gt;/&lt;CameraInfo.Id&gt;/&lt;yyyyMMdd&gt;.sqlite, table ObjectMeta,
    /// the trace a LINESTRING Z of x, y (0..10000) and epoch-ms time.
    /// </summary>
    public class ObjectMetaDBHandler
    {
        /// <summary>
        /// The UNIQUE pair keeps one row for each object of a camera, which Upsert relies on when
        /// it chooses between INSERT and UPDATE; the trace column is added separately through
        /// AddGeometryColumn.
        /// </summary>
        private const string CreateTableSql =
            "CREATE TABLE ObjectMeta (" +
            "Id INTEGER PRIMARY KEY AUTOINCREMENT, CameraID TEXT NOT NULL, ObjectID TEXT NOT NULL, ObjectType TEXT, " +
            "ObjectAttribute TEXT, StartTime INTEGER, EndTime INTEGER, ObjectThumbnail TEXT, FaceThumbnail TEXT, " +
            "BodyFeature TEXT, FaceFeature TEXT, UNIQUE (CameraID, ObjectID))";

        /// <summary>
        /// Guards _connection and DatabaseFullName; every public member that touches either takes
        /// it.
        /// </summary>
        private readonly object _lock = new object();
        private SqliteConnection _connection;

        public string DatabaseRootFolderPath { get; set; }

        public CameraInfo CameraInfo { get; set; }

        public Action<string> PrintMessage { get; set; }

        /// <summary>
        /// The full path of the database of the day, from the moment the handler opens it.
        /// </summary>
        public string DatabaseFullName { get; private set; }

        /// <summary>
        /// The clock the day is taken from.
        /// </summary>
        internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        public string GetDatabaseFolder()
        {
            return Path.GetFullPath(Path.Combine(DatabaseRootFolderPath, CameraInfo.Id));
        }

        /// <summary>
        /// Opens the database of the day, creating it with its schema when new; on a new day the
        /// previous day's connection is closed.
        /// </summary>
        public bool CreateTodayDatabase()
        {
            lock (_lock)
            {
                // The day comes from the replaceable clock, so the file name changes at UTC
                // midnight and the next call opens the new file.
                string fullName = SpatialiteDatabase.GetDatabaseFullName(DatabaseRootFolderPath, CameraInfo.Id, UtcNow().Date);
                // Same file and still open: reuse it. A failed earlier open leaves _connection
                // null, so the next call retries.
                if (_connection != null && fullName == DatabaseFullName)
                {
                    return true;
                }
                // Closing before switching keeps at most one file open per handler;
                // DatabaseFullName is set even if the open then fails, so it names the file that
                // was tried.
                CloseConnection();
                DatabaseFullName = fullName;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fullName));
                    _connection = SpatialiteDatabase.Open(fullName, false);
                    // Counting ObjectMeta in sqlite_master tells a new file from one created
                    // earlier, so reopening an existing day never runs the schema again.
                    if (Convert.ToInt64(SpatialiteDatabase.Execute(_connection, "SELECT count(*) FROM sqlite_master WHERE name = 'ObjectMeta'")) == 0)
                    {
                        // Runs before BeginTransaction: with argument 1, SpatiaLite wraps its
                        // metadata setup in its own transaction, and SQLite transactions cannot
                        // nest.
                        SpatialiteDatabase.Execute(_connection, "SELECT InitSpatialMetaData(1, 'NONE')");
                        // The table, its trace column and the index commit together, so a failure
                        // leaves no partial ObjectMeta that the count above would take as
                        // complete.
                        using (SqliteTransaction transaction = _connection.BeginTransaction())
                        {
                            SpatialiteDatabase.Execute(_connection, CreateTableSql);
                            SpatialiteDatabase.Execute(_connection, "SELECT AddGeometryColumn('ObjectMeta', 'ObjectTrace', 0, 'LINESTRING', 'XYZ')");
                            // This index serves the time-overlap filter that searches apply to
                            // StartTime and EndTime.
                            SpatialiteDatabase.Execute(_connection, "CREATE INDEX ix_ObjectMeta_Time ON ObjectMeta (StartTime, EndTime)");
                            transaction.Commit();
                        }
                        PrintMessage?.Invoke($"[DB] {CameraInfo.Name}: created database {fullName}");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // Any failure, including a missing mod_spatialite, closes the connection and
                    // returns false; the next call tries again.
                    PrintMessage?.Invoke($"[DB] {CameraInfo.Name}: cannot open {fullName}: {ex.Message}");
                    CloseConnection();
                    return false;
                }
            }
        }

        /// <summary>
        /// Stores the objects of a camera's object metadata answer; an object already stored (same
        /// ObjectID) gets the new trace points and a longer time span.
        /// </summary>
        public void InsertObjectMetadata(string cameraId, string objectMetaJson)
        {
            lock (_lock)
            {
                if (_connection == null)
                {
                    return;
                }
                try
                {
                    // A message without "Objects" stores nothing but is still logged; an "Objects"
                    // value that is not an array throws and is caught below.
                    JArray objects = (JArray)JObject.Parse(objectMetaJson)["Objects"] ?? new JArray();
                    // One transaction per message: if any object fails, disposing without Commit
                    // rolls back every object of that message.
                    using (SqliteTransaction transaction = _connection.BeginTransaction())
                    {
                        foreach (JObject item in objects.Children<JObject>())
                        {
                            // cameraId goes into the CameraID column, while the file was chosen by
                            // CameraInfo.Id.
                            Upsert(cameraId, item);
                        }
                        transaction.Commit();
                    }
                    PrintMessage?.Invoke($"[DB] {CameraInfo.Name}: metadata collected, {objects.Count} objects into {DatabaseFullName}");
                }
                catch (Exception ex)
                {
                    PrintMessage?.Invoke($"[DB] {CameraInfo.Name}: insert failed: {ex.Message}");
                }
            }
        }

        public bool IsDatabaseConnected(string databaseFullName)
        {
            lock (_lock)
            {
                // True only while open on exactly that path; the names are compared as ordinal
                // strings, so the caller must pass the full path that GetDatabaseFullName builds.
                return _connection != null && DatabaseFullName == databaseFullName;
            }
        }

        /// <summary>
        /// Closes the database of the day; CreateTodayDatabase opens it again.
        /// </summary>
        public void CloseDatabaseConntection()
        {
            lock (_lock)
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Callers hold _lock; it works when nothing is open.
        /// </summary>
        private void CloseConnection()
        {
            _connection?.Dispose();
            _connection = null;
        }

        private void Upsert(string cameraId, JObject item)
        {
            string objectId = (string)item["ObjectID"];
            // Each trace point is read as [x, y, time in ms]; a missing "Trace" gives no points.
            List<double[]> points = (item["Trace"] ?? new JArray()).Select(p => p.Select(v => (double)v).ToArray()).ToList();
            // Missing times fall back to the trace: points [10,20,1000] and [30,40,2000] give
            // start 1000 and end 2000. With neither times nor points, Min throws and the whole
            // message is rolled back.
            long start = (long?)item["StartTime"] ?? (long)points.Min(p => p[2]);
            long end = (long?)item["EndTime"] ?? (long)points.Max(p => p[2]);
            // null means no row yet; an empty string means a row whose trace is NULL, which
            // ParseTrace reads as no points but which still takes the UPDATE path.
            string existing = null;
            using (SqliteCommand select = _connection.CreateCommand())
            {
                select.CommandText = "SELECT AsText(ObjectTrace) FROM ObjectMeta WHERE CameraID = @camera AND ObjectID = @object";
                select.Parameters.AddWithValue("@camera", cameraId);
                select.Parameters.AddWithValue("@object", objectId);
                using (SqliteDataReader reader = select.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        existing = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                    }
                }
            }
            // New points come first, so when a stored point has the same time, FormatTrace keeps
            // the new one; the merged line is sorted by time.
            string trace = SpatialiteDatabase.FormatTrace(points.Concat(SpatialiteDatabase.ParseTrace(existing)));
            var parameters = new (string, object)[]
            {
                ("@camera", cameraId), ("@object", objectId), ("@type", (string)item["ObjectType"]),
                ("@attribute", item["Attributes"]?.ToString(Formatting.None)), ("@start", start), ("@end", end),
                ("@thumbnail", (string)item["ObjectThumbnail"]), ("@face", (string)item["FaceThumbnail"]),
                ("@body", item["BodyFeature"]?.ToString(Formatting.None)), ("@faceFeature", item["FaceFeature"]?.ToString(Formatting.None)),
                ("@trace", trace)
            };
            if (existing == null)
            {
                SpatialiteDatabase.Execute(_connection,
                    "INSERT INTO ObjectMeta (CameraID, ObjectID, ObjectType, ObjectAttribute, StartTime, EndTime, ObjectThumbnail, FaceThumbnail, BodyFeature, FaceFeature, ObjectTrace) " +
                    "VALUES (@camera, @object, @type, @attribute, @start, @end, @thumbnail, @face, @body, @faceFeature, GeomFromText(@trace, 0))", parameters);
            }
            else
            {
                // Widens the span with min and max and replaces the trace; coalesce keeps the
                // thumbnails and features stored first, and ObjectType and ObjectAttribute are not
                // updated.
                SpatialiteDatabase.Execute(_connection,
                    "UPDATE ObjectMeta SET StartTime = min(StartTime, @start), EndTime = max(EndTime, @end), ObjectTrace = GeomFromText(@trace, 0), " +
                    "ObjectThumbnail = coalesce(ObjectThumbnail, @thumbnail), FaceThumbnail = coalesce(FaceThumbnail, @face), " +
                    "BodyFeature = coalesce(BodyFeature, @body), FaceFeature = coalesce(FaceFeature, @faceFeature) " +
                    "WHERE CameraID = @camera AND ObjectID = @object", parameters);
            }
        }
    }
}
