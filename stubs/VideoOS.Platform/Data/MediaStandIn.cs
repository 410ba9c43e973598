// Stand-in for the cameras' media as the recording server serves it: blank placeholder frames at
// the camera's resolution and frame rate, and the VCA metadata documents of the camera's data file.
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using VideoOS.Platform.StandIn;

namespace VideoOS.Platform.Data
{
    /// <summary>
    /// The site-file camera behind a camera or metadata item, its frames and its metadata.
    /// </summary>
    internal static class MediaStandIn
    {
        private static readonly ConcurrentDictionary<string, XElement> _documents = new ConcurrentDictionary<string, XElement>();

        /// <summary>
        /// The camera of a camera item, or the camera a metadata item is related to.
        /// </summary>
        public static JObject CameraOf(Item item)
        {
            Guid id = item.FQID.ObjectId;
            return SiteFile.Instance.Camera(id)
                ?? SiteFile.Instance.Cameras.FirstOrDefault(c => (c["Related"] ?? new JArray()).Any(r => (Guid)r == id));
        }

        public static Size Resolution(JObject camera)
        {
            string[] parts = ((string)camera?["Resolution"] ?? "640x480").Split('x');
            return new Size(int.Parse(parts[0]), int.Parse(parts[1]));
        }

        public static TimeSpan FramePeriod(JObject camera)
        {
            return TimeSpan.FromMilliseconds(1000.0 / ((int?)camera?["Fps"] ?? 5));
        }

        /// <summary>
        /// The time of the frame shown at a time: times are whole frame periods.
        /// </summary>
        public static DateTime FrameTime(DateTime time, TimeSpan period)
        {
            DateTime utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
            return new DateTime(utc.Ticks - utc.Ticks % period.Ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// The first recorded time: the storage's retention back from now.
        /// </summary>
        public static DateTime RecordingBegin(JObject camera)
        {
            Guid storageId = (Guid?)camera?["RecordingStorage"] ?? Guid.Empty;
            JObject storage = SiteFile.Instance.Item(storageId);
            return DateTime.UtcNow.AddMinutes(-((double?)storage?["RetainMinutes"] ?? 60));
        }

        /// <summary>
        /// A blank frame: planar 4:2:0 (Y, then U, then V) or, for BGR24, one packed plane.
        /// </summary>
        public static PlanarFrame BlankFrame(Size size, BitmapFormat format, DateTime time)
        {
            return new PlanarFrame(size, format == BitmapFormat.BGR24 ? BitmapFormat.BGR24 : BitmapFormat.YV12, time);
        }

        /// <summary>
        /// The camera's VCA metadata document at a time: the data file's project with the frame of
        /// that time (the file's frames repeat, one a frame period), or null without a data file.
        /// </summary>
        public static string MetadataAt(JObject camera, DateTime frameTime)
        {
            string file = (string)camera?["VcaMetadataFile"];
            if (file == null)
            {
                return null;
            }
            XElement source = _documents.GetOrAdd(file, f => XElement.Load(SiteFile.Instance.GetPath(f)));
            XElement[] frames = source.Elements("MetaData").ToArray();
            var document = new XElement(source.Name, source.Attributes(), source.Elements("Project"));
            if (frames.Length > 0)
            {
                long index = frameTime.Ticks / FramePeriod(camera).Ticks % frames.Length;
                var metadata = new XElement(frames[index]);
                metadata.Element("Frame")?.SetAttributeValue("Time", frameTime.ToString("o"));
                document.Add(metadata);
            }
            return document.ToString(SaveOptions.DisableFormatting);
        }

        public static bool IsUp(JObject camera)
        {
            return CameraStandIn.IsUp(camera);
        }
    }

    /// <summary>
    /// A frame in unmanaged memory, freed on Dispose.
    /// </summary>
    internal sealed class PlanarFrame : IDisposable
    {
        private const byte BlankLuma = 96;
        private const byte BlankChroma = 128;
        private readonly IntPtr[] _planes;
        private readonly int[] _widths;
        private readonly int[] _heights;
        private readonly int[] _strides;

        public PlanarFrame(Size size, BitmapFormat format, DateTime time)
        {
            Format = format;
            DateTime = time;
            if (format == BitmapFormat.BGR24)
            {
                _widths = new[] { size.Width };
                _heights = new[] { size.Height };
                _strides = new[] { size.Width * 3 };
            }
            else
            {
                _widths = new[] { size.Width, size.Width / 2, size.Width / 2 };
                _heights = new[] { size.Height, size.Height / 2, size.Height / 2 };
                _strides = new[] { size.Width, size.Width / 2, size.Width / 2 };
            }
            _planes = new IntPtr[_widths.Length];
            for (int i = 0; i < _planes.Length; i++)
            {
                int length = _strides[i] * _heights[i];
                _planes[i] = Marshal.AllocHGlobal(length);
                byte value = format == BitmapFormat.BGR24 || i == 0 ? BlankLuma : BlankChroma;
                Fill(_planes[i], value, length);
            }
        }

        public BitmapFormat Format { get; }

        public DateTime DateTime { get; }

        public int GetPlaneWidth(int plane)
        {
            return _widths[plane];
        }

        public int GetPlaneHeight(int plane)
        {
            return _heights[plane];
        }

        public int GetPlaneStride(int plane)
        {
            return _strides[plane];
        }

        public IntPtr GetPlanePointer(int plane)
        {
            return _planes[plane];
        }

        public void Dispose()
        {
            for (int i = 0; i < _planes.Length; i++)
            {
                if (_planes[i] != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_planes[i]);
                    _planes[i] = IntPtr.Zero;
                }
            }
        }

        private static void Fill(IntPtr memory, byte value, int length)
        {
            var bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                bytes[i] = value;
            }
            Marshal.Copy(bytes, 0, memory, length);
        }
    }
}
