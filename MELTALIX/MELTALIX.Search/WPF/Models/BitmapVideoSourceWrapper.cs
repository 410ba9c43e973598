using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VideoOS.Platform;
using VideoOS.Platform.Data;

namespace MELTALIX.Search.WPF.Models
{
    /// <summary>
    /// A camera's recorded frames as frozen WPF images, for snapshots; times may be local or UTC.
    /// </summary>
    public class BitmapVideoSourceWrapper
    {
        private readonly BitmapVideoSource _source;

        public BitmapVideoSourceWrapper(Item camera)
        {
            _source = new BitmapVideoSource(camera);
        }

        public void Init()
        {
            _source.Init(0, 0);
        }

        /// <summary>
        /// The frame at or just before the time, or null.
        /// </summary>
        public BitmapSource Get(DateTime time)
        {
            return ToBitmapSource(_source.GetAtOrBefore(time.ToUniversalTime()) as BitmapData);
        }

        /// <summary>
        /// The frame nearest to the time: the one at or before it, or the first recorded one when
        /// the time is before the recording.
        /// </summary>
        public BitmapSource GetNearest(DateTime time)
        {
            return ToBitmapSource((_source.GetAtOrBefore(time.ToUniversalTime()) as BitmapData) ?? _source.GetBegin());
        }

        public void Close()
        {
            _source.Close();
        }

        /// <summary>
        /// Converts a YV12 frame to a frozen BGR image, so any thread may show it.
        /// </summary>
        private static BitmapSource ToBitmapSource(BitmapData frame)
        {
            if (frame == null)
            {
                return null;
            }
            try
            {
                int width = frame.GetPlaneWidth(0);
                int height = frame.GetPlaneHeight(0);
                byte[][] planes = new byte[3][];
                for (int i = 0; i < 3; i++)
                {
                    planes[i] = new byte[frame.GetPlaneStride(i) * frame.GetPlaneHeight(i)];
                    Marshal.Copy(frame.GetPlanePointer(i), planes[i], 0, planes[i].Length);
                }
                int strideY = frame.GetPlaneStride(0);
                int strideV = frame.GetPlaneStride(1);
                int strideU = frame.GetPlaneStride(2);
                byte[] bgr = new byte[width * height * 3];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        double luma = planes[0][y * strideY + x] - 16;
                        double v = planes[1][(y / 2) * strideV + x / 2] - 128;
                        double u = planes[2][(y / 2) * strideU + x / 2] - 128;
                        int o = (y * width + x) * 3;
                        bgr[o] = Clamp(1.164 * luma + 2.018 * u);
                        bgr[o + 1] = Clamp(1.164 * luma - 0.813 * v - 0.391 * u);
                        bgr[o + 2] = Clamp(1.164 * luma + 1.596 * v);
                    }
                }
                BitmapSource image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr24, null, bgr, width * 3);
                image.Freeze();
                return image;
            }
            finally
            {
                frame.Dispose();
            }
        }

        private static byte Clamp(double value)
        {
            return (byte)Math.Max(0, Math.Min(255, value));
        }
    }
}
