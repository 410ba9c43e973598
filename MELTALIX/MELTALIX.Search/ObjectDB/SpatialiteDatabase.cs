using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace MELTALIX.Search.ObjectDB
{
    /// <summary>
    /// Opens the per-camera, per-day object metadata databases (SQLite with SpatiaLite) and reads
    /// and writes their traces.
    /// </summary>
    internal static class SpatialiteDatabase
    {
        public const string FileExtension = ".sqlite";
        public const string DayFormat = "yyyyMMdd";

        /// <summary>
        /// The file of a camera's day: &lt;root&gt;/&lt;cameraId&gt;/&lt;yyyyMMdd&gt;.sqlite.
        /// </summary>
        public static string GetDatabaseFullName(string rootFolder, string cameraId, DateTime dayUtc)
        {
            return Path.GetFullPath(Path.Combine(rootFolder, cameraId, dayUtc.ToString(DayFormat, CultureInfo.InvariantCulture) + FileExtension));
        }

        /// <summary>
        /// The day of a database file, or null when the name is not a day.
        /// </summary>
        public static DateTime? GetDay(string databaseFullName)
        {
            DateTime day;
            if (Path.GetExtension(databaseFullName) == FileExtension &&
                DateTime.TryParseExact(Path.GetFileNameWithoutExtension(databaseFullName), DayFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out day))
            {
                return day;
            }
            return null;
        }

        /// <summary>
        /// Opens the file (created when writable) with the mod_spatialite extension loaded.
        /// </summary>
        public static SqliteConnection Open(string databaseFullName, bool readOnly)
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databaseFullName,
                Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            };
            var connection = new SqliteConnection(builder.ToString());
            try
            {
                connection.Open();
                connection.EnableExtensions(true);
                Execute(connection, "SELECT load_extension('mod_spatialite')");
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        public static object Execute(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
                }
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The points (x, y, epoch ms) of a "LINESTRING Z(x y z, ...)" text.
        /// </summary>
        public static List<double[]> ParseTrace(string wkt)
        {
            if (string.IsNullOrEmpty(wkt) || wkt.IndexOf('(') < 0)
            {
                return new List<double[]>();
            }
            string body = wkt.Substring(wkt.IndexOf('(') + 1).TrimEnd(')', ' ');
            return body.Split(',')
                .Select(p => p.Trim().Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
                .ToList();
        }

        /// <summary>
        /// The "LINESTRING Z" text of the points sorted by time; a single point is doubled, as a line needs two.
        /// </summary>
        public static string FormatTrace(IEnumerable<double[]> points)
        {
            List<double[]> sorted = points.GroupBy(p => p[2]).Select(g => g.First()).OrderBy(p => p[2]).ToList();
            if (sorted.Count == 1)
            {
                sorted.Add(sorted[0]);
            }
            return "LINESTRING Z(" + string.Join(", ", sorted.Select(p => string.Join(" ", p.Select(v => v.ToString("R", CultureInfo.InvariantCulture))))) + ")";
        }
    }
}
