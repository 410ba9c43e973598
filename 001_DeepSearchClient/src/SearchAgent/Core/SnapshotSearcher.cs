/*
 * One snapshot per hour is fetched for each camera across a time range. The work runs on
 * background tasks and is cached in the static SnapshotDict, keyed by camera FQID and then by
 * local hour start. Start cancels any earlier run and launches one task per camera. Each task
 * opens a BitmapVideoSourceWrapper, fills the hours that are missing and closes the source. Stop
 * cancels, waits for every task and disposes the token source; the finalizer calls Stop as well.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VideoOS.Platform;
using MELTALIX.Search.WPF.Models;

namespace DeepSearchClient.SearchAgent.Core
{
    class SnapshotSearcher
    {
        /// <summary>
        /// Static cache shared across instances. Nothing here removes entries, so later runs reuse
        /// earlier snapshots.
        /// </summary>
        public static ConcurrentDictionary<FQID, Dictionary<DateTime, ImageSource>> SnapshotDict = new ConcurrentDictionary<FQID, Dictionary<DateTime, ImageSource>>();
        private readonly List<Task> _tasks = new List<Task>();
        private CancellationTokenSource _cts;

        ~SnapshotSearcher()
        {
            Stop();
        }

        /// <summary>
        /// Truncates to the whole hour and keeps Kind: 14:37:12 becomes 14:00:00.
        /// </summary>
        public static DateTime TrimDate(DateTime from)
        {
            return new DateTime(from.Year, from.Month, from.Day, from.Hour, 0, 0, from.Kind);
        }

        public void Start(List<Item> cameraItems, DateTime from, DateTime to)
        {
            // A second Start cancels and waits for the previous run before launching new tasks.
            if (_cts != null)
            {
                Stop();
            }

            _cts = new CancellationTokenSource();

            foreach (Item cameraItem in cameraItems)
            {
                _tasks.Add(Task.Run(() =>
                {
                    ReadBitmapVideoSource(cameraItem, from, to, _cts);
                }, _cts.Token));
            }
        }

        private void ReadBitmapVideoSource(Item cameraItem, DateTime from, DateTime to, CancellationTokenSource cts)
        {
            BitmapVideoSourceWrapper videoSource = null;
            try
            {
                videoSource = new BitmapVideoSourceWrapper(cameraItem);
                videoSource.Init();

                if (!SnapshotDict.ContainsKey(cameraItem.FQID))
                {
                    SnapshotDict.TryAdd(cameraItem.FQID, new Dictionary<DateTime, ImageSource>());
                }

                // Both ends are converted to local time and truncated, so 09:15 to 11:40 visits
                // 09:00, 10:00 and 11:00, including the last hour.
                DateTime oneHourFrom = TrimDate(from.ToLocalTime());
                DateTime oneHourTo = TrimDate(to.ToLocalTime());
                DateTime now = oneHourFrom;

                while (!_cts.IsCancellationRequested)
                {
                    if (now > oneHourTo)
                    {
                        break;
                    }

                    // Hours already cached for this camera are skipped, so overlapping ranges are
                    // fetched only once.
                    if (!SnapshotDict[cameraItem.FQID].ContainsKey(now))
                    {
                        BitmapSource bitmapSource = videoSource.Get(now);
                        if (bitmapSource == null)
                        {
                            // When there is no frame at the exact hour, the nearest frame is used;
                            // whatever comes back is stored, even null.
                            bitmapSource = videoSource.GetNearest(now);
                        }
                        
                        SnapshotDict[cameraItem.FQID].Add(now, bitmapSource);
                    }
                    now = now.AddMinutes(60);
                }
            }
            catch (Exception)//Should not happen
            {
            }
            finally
            {
                videoSource?.Close();
            }
        }

        public void Stop()
        {
            try
            {
                if (_cts != null)
                {
                    _cts.Cancel();
                }
            }
            catch (Exception)
            {
                //ignore exception
            }

            try
            {
                // Cancelled or failed tasks surface as an AggregateException, which is ignored.
                // The token source is then disposed and cleared so the next Start creates a fresh
                // one.
                Task.WaitAll(_tasks.ToArray());
            }
            catch (AggregateException)
            {
            }
            finally
            {
                _cts?.Dispose();
                _cts = null;
            }
            _tasks.Clear();
        }
    }
}
