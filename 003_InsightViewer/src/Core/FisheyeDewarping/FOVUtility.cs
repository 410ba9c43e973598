/*
 * Static geometry helpers and shared constants for the fisheye calibration circle. They provide
 * hit tests for the circle and its edge band, a resize cursor chosen from the pointer's angle, and
 * clamps that bound the radius and keep the circle within the displayed image and picture box.
 * Every method works only on its arguments and the constants.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InsightViewer.Core.FisheyeDewarping
{
    public class FOVUtility
    {
        public enum MouseStatus
        {
            None = 0,
            Drag,
            Resize
        }
       
        /// <summary>
        /// Margin factor used both to pad the calibration bitmap and to shrink the image inside the
        /// picture box.
        /// </summary>
        public static readonly float CalibrationImageExpandRatio = 1.2f;
        public static readonly Color CircleBorderNotHoverColor = Color.FromArgb(59, 152, 219);
        public static readonly Color CircleBorderHoverColor = Color.FromArgb(118, 183, 230);
        /// <summary>
        /// Translucent white (alpha 48 of 255).
        /// </summary>
        public static readonly Color CircleFillColor = Color.FromArgb(48, 255, 255, 255);
        public static readonly int CircleBorderSize = 4;

        public static Cursor GetMouseCursorByDirection(int pointx, int pointy, PointF circleCenter)
        {
            var cursorArray = new Cursor[] { Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE };
            var anglesRange = new double[] { 22.5, 67.5, 112.5, 157.5 };
            // Atan2 in degrees lies in (-180, 180]; adding 180 and folding values above 180 maps
            // opposite directions to the same angle in (0, 180]. For example, a pointer right of
            // center gives 180 (SizeWE), below gives 90 (SizeNS), and up-left gives 45 (SizeNWSE).
            double angle = (Math.Atan2(pointy - circleCenter.Y, pointx - circleCenter.X) * 180 / Math.PI) + 180;
            angle = angle > 180 ? angle - 180 : angle;
            int index = GetAngleIndex(anglesRange, angle);
            return cursorArray[index];
        }

        private static int GetAngleIndex(double[] anglesRange, double angle)
        {
            // Returns the slot before the first threshold above the angle: 22.5–67.5 gives 0,
            // 67.5–112.5 gives 1, and 112.5–157.5 gives 2. Below 22.5 yields -1, and at or above
            // 157.5 nothing matches; both fall through to the last slot, so near-horizontal angles
            // get the last cursor.
            int index = -1;
            for (int i = 0; i < anglesRange.Length; i++)
            {
                if (angle < anglesRange[i])
                {
                    index = i - 1;
                    break;
                }
            }

            if (index != -1)
            {
                return index;
            }

            return anglesRange.Length - 1;
        }

        public static double GetPointDistance(PointF point1, PointF point2)
        {
            return Math.Sqrt(Math.Pow(point1.X - point2.X, 2) + Math.Pow(point1.Y - point2.Y, 2));
        }

        public static bool IsMouseInCircle(PointF mousePoint, PointF circleCenter, float circleRadius)
        {
            if (FOVUtility.GetPointDistance(mousePoint, circleCenter) <= circleRadius)
            {
                return true;
            }
            return false;
        }

        public static bool IsMouseInCircleEdge(PointF mousePoint, PointF circleCenter, float circleRadius, int circleBorderSize)
        {
            var distance = FOVUtility.GetPointDistance(mousePoint, circleCenter);
            // The edge band runs from the radius out to radius plus border width, inclusive at
            // both ends, so a point exactly on the radius counts as both inside and on the edge.
            if (distance <= circleRadius + circleBorderSize && distance >= circleRadius)
            {
                return true;
            }
            return false;
        }

        public static bool IsMouseInRect(PointF mousePoint, RectangleF rect)
        {
            if (mousePoint.X >= rect.X && mousePoint.X <= rect.X + rect.Width && mousePoint.Y >= rect.Y && mousePoint.Y <= rect.Y + rect.Height)
            {
                return true;
            }
            return false;
        }

        public static int GetCircleRadius(PointF point, PointF circleCenter, RectangleF imageRect, int circleBorderSize)
        {
            // Values are truncated to whole pixels. For example, a 600-high box with border 4
            // allows radii from 56 to 296.
            int resizeRadius = (int)GetPointDistance(point, circleCenter);
            int maxRadius = (int)(imageRect.Height / 2 - circleBorderSize);
            int minRadius = (int)(imageRect.Height / 10 - circleBorderSize);
            return FOVUtility.Clamp(resizeRadius, minRadius, maxRadius);
        }

        public static PointF LimitCircleLocation(RectangleF imageRect, RectangleF originalImageRect, PointF circleCenter, float circleRadius, int circleBorderSize)
        {
            PointF limitCircleCenter = new PointF(circleCenter.X, circleCenter.Y);

            // 限制FOV中心在原始图片范围
            limitCircleCenter = LimitCircleCenterInOriginalImage(originalImageRect, limitCircleCenter);
            // Runs after the original-image clamp, so where the two conflict, keeping the whole
            // circle plus border inside the picture box wins.
            limitCircleCenter = LimitCircleInImage(imageRect, limitCircleCenter, circleRadius, circleBorderSize);

            return limitCircleCenter;
        }

        private static PointF LimitCircleInImage(RectangleF imageRect, PointF circleCenter, float circleRadius, int circleBorderSize)
        {
            // The center must stay at least radius plus border width away from each side.
            var fisheyeRadius = circleRadius + circleBorderSize;
            var limitCircleCenter = new PointF(circleCenter.X, circleCenter.Y);
            
            limitCircleCenter.X = Clamp(limitCircleCenter.X, imageRect.X + fisheyeRadius, imageRect.X + imageRect.Width - fisheyeRadius);
            limitCircleCenter.Y = Clamp(limitCircleCenter.Y, imageRect.Y + fisheyeRadius, imageRect.Y + imageRect.Height - fisheyeRadius);

            return limitCircleCenter;
        }

        private static PointF LimitCircleCenterInOriginalImage(RectangleF originalImageRect, PointF circleCenter)
        {
            var limitCircleCenter = new PointF(circleCenter.X, circleCenter.Y);
            limitCircleCenter.X = Clamp(limitCircleCenter.X, originalImageRect.X, originalImageRect.X + originalImageRect.Width);
            limitCircleCenter.Y = Clamp(limitCircleCenter.Y, originalImageRect.Y, originalImageRect.Y + originalImageRect.Height);
            return limitCircleCenter;
        }

        /// <summary>
        /// If min exceeds max, as when the circle is wider than the box, values below min return
        /// min and all others return max.
        /// </summary>
        private static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
            {
                return min;
            }
            else if (value.CompareTo(max) > 0)
            {
                return max;
            }
            else
            {
                return value;
            }
        }
    }
}
