// Stand-in for the host SDK (VideoOS.Platform): recorded video of a camera as decoded frames. The
// camera stand-ins record blank placeholder frames, one a second, up to the present.
using System;
using System.Runtime.InteropServices;

namespace VideoOS.Platform.Data
{
    public enum BitmapFormat
    {
        YV12,
        BGR24,
        BGRA32
    }

    /// <summary>
    /// A decoded frame in unmanaged memory: planes Y, U, V (YV12).
    /// </summary>
    public class BitmapData : IDisposable
    {
        private IntPtr[] _planes;
        private readonly int[] _widths;
        private readonly int[] _heights;

        public BitmapData(DateTime dateTime, int width, int height)
        {
            DateTime = dateTime;
            Format = BitmapFormat.YV12;
            _widths = new[] { width, width / 2, width / 2 };
            _heights = new[] { height, height / 2, height / 2 };
            _planes = new IntPtr[3];
            for (int i = 0; i < 3; i++)
            {
                int size = _widths[i] * _heights[i];
                _planes[i] = Marshal.AllocHGlobal(size);
                byte[] blank = new byte[size];
                for (int j = 0; j < size; j++)
                {
                    blank[j] = (byte)(i == 0 ? 16 : 128);
                }
                Marshal.Copy(blank, 0, _planes[i], size);
            }
        }

        public DateTime DateTime { get; }

        public BitmapFormat Format { get; }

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
            return _widths[plane];
        }

        public IntPtr GetPlanePointer(int plane)
        {
            return _planes[plane];
        }

        public void Dispose()
        {
            if (_planes != null)
            {
                foreach (IntPtr plane in _planes)
                {
                    Marshal.FreeHGlobal(plane);
                }
                _planes = null;
            }
        }
    }

    /// <summary>
    /// Reads a camera's recorded frames (times in UTC).
    /// </summary>
    public class BitmapVideoSource
    {
        private const int FrameWidth = 320;
        private const int FrameHeight = 240;
        private bool _isOpen;

        public BitmapVideoSource(Item item)
        {
            Item = item;
        }

        public Item Item { get; }

        public void Init(int width, int height)
        {
            _isOpen = true;
        }

        /// <summary>
        /// The frame at or just before the time, or null when none was recorded then.
        /// </summary>
        public object GetAtOrBefore(DateTime dateTime)
        {
            DateTime utc = dateTime.ToUniversalTime();
            return _isOpen && utc <= DateTime.UtcNow ? new BitmapData(Truncate(utc), FrameWidth, FrameHeight) : null;
        }

        /// <summary>
        /// The recorded frame nearest to the time, or null when there is none.
        /// </summary>
        public object GetNearest(DateTime dateTime)
        {
            DateTime utc = dateTime.ToUniversalTime();
            return _isOpen ? new BitmapData(Truncate(utc <= DateTime.UtcNow ? utc : DateTime.UtcNow), FrameWidth, FrameHeight) : null;
        }

        public void Close()
        {
            _isOpen = false;
        }

        private static DateTime Truncate(DateTime utc)
        {
            return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }
    }
}
