using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MELTALIX.Search.ObjectDB
{
    /// <summary>
    /// Deletes object metadata databases. Each method asks mayDelete(fullPath) just before deleting
    /// a file; mayDelete closes what holds the file and says whether it may go.
    /// </summary>
    public static class DatabaseUtils
    {
        /// <summary>
        /// Deletes the folder's databases that may go, then the folder when no database is left;
        /// true when the folder is gone.
        /// </summary>
        public static bool DeleteDatabaseFolder(string folder, Func<string, bool> mayDelete)
        {
            if (!Directory.Exists(folder))
            {
                return true;
            }
            foreach (string file in GetDatabaseFiles(folder))
            {
                DeleteDatabase(file, mayDelete);
            }
            if (GetDatabaseFiles(folder).Any())
            {
                return false;
            }
            try
            {
                Directory.Delete(folder, true);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the day databases of the folder whose day ended before retainTimeUtc; true when any went.
        /// </summary>
        public static bool DeleteOldDatebases(string folder, DateTime retainTimeUtc, Func<string, bool> mayDelete)
        {
            if (!Directory.Exists(folder))
            {
                return false;
            }
            bool deleted = false;
            foreach (string file in GetDatabaseFiles(folder))
            {
                DateTime? day = SpatialiteDatabase.GetDay(file);
                if (day.HasValue && day.Value.AddDays(1) <= retainTimeUtc)
                {
                    deleted |= DeleteDatabase(file, mayDelete);
                }
            }
            return deleted;
        }

        /// <summary>
        /// While the free space of the drive holding rootFolder is under keepFreePercentage, deletes
        /// the oldest day database of all camera folders; stops when none is left that may go.
        /// </summary>
        public static bool DeleteOldDatabasesToFreeUpSpace(string rootFolder, int keepFreePercentage, Func<string, bool> mayDelete)
        {
            if (!Directory.Exists(rootFolder))
            {
                return false;
            }
            var candidates = new Queue<string>(Directory.GetDirectories(rootFolder)
                .SelectMany(GetDatabaseFiles)
                .Where(file => SpatialiteDatabase.GetDay(file).HasValue)
                .OrderBy(file => SpatialiteDatabase.GetDay(file).Value));
            bool deleted = false;
            while (candidates.Count > 0 && GetAvailableFreeSpacePercentage(rootFolder) < keepFreePercentage)
            {
                deleted |= DeleteDatabase(candidates.Dequeue(), mayDelete);
            }
            return deleted;
        }

        /// <summary>
        /// The free bytes of the drive (mount point) holding the path.
        /// </summary>
        public static long GetAvailableFreeSpace(string path)
        {
            return GetDrive(path)?.AvailableFreeSpace ?? 0;
        }

        /// <summary>
        /// The free share, in percent, of the drive (mount point) holding the path.
        /// </summary>
        public static double GetAvailableFreeSpacePercentage(string path)
        {
            DriveInfo drive = GetDrive(path);
            return drive == null || drive.TotalSize == 0 ? 100 : 100.0 * drive.AvailableFreeSpace / drive.TotalSize;
        }

        private static DriveInfo GetDrive(string path)
        {
            string fullPath = Path.GetFullPath(path);
            StringComparison comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return DriveInfo.GetDrives()
                .Where(d => d.IsReady && fullPath.StartsWith(d.RootDirectory.FullName, comparison))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
        }

        private static IEnumerable<string> GetDatabaseFiles(string folder)
        {
            return Directory.GetFiles(folder, "*" + SpatialiteDatabase.FileExtension).Select(Path.GetFullPath).ToList();
        }

        private static bool DeleteDatabase(string file, Func<string, bool> mayDelete)
        {
            if (!mayDelete(file))
            {
                return false;
            }
            try
            {
                File.Delete(file);
                File.Delete(file + "-journal");
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
