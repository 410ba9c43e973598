/*
 * Keeps a fisheye field-of-view circle in picture-box coordinates over an image scaled to fit the
 * picture box with a 1.2 margin, and converts it to and from FisheyeInfo values in original-image
 * pixels. SetupImage lays out the displayed image rectangle, then places the circle from whatever
 * FisheyeInfo was stored before it, or at a default size. SetFisheyeInfo must therefore come first
 * for a stored circle to appear. Mouse handlers drag the circle or resize it from its edge band,
 * clamp it through FOVUtility, and set Cursor and CircleBorderColor for the caller to show.
 * GetFisheyeInfo maps the circle back to original-image pixels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MELTALIX.Enhancer.Fisheye;

namespace InsightViewer.Core.FisheyeDewarping
{
    public class FOVController
    {
        public Cursor Cursor { get; set; } = Cursors.Default;
        public Color CircleBorderColor { get; set; } = FOVUtility.CircleBorderNotHoverColor;
        public string MountType { get; set; } = "Ceiling";
        public bool IsFisheye { get; set; }
        public PointF Center { get { return _center; } }
        public float Radius { get { return _radius; } }
        /// <summary>
        /// Area of the scaled image inside the picture box; an empty rect means no image has been
        /// laid out since construction or ResetFisheyeInfo.
        /// </summary>
        private RectangleF _originalImageRect = new RectangleF(0, 0, 0, 0);

        /// <summary>
        /// Original image pixel size, used as the scale source when mapping the circle back in
        /// GetFisheyeInfo.
        /// </summary>
        private float _originImageWidth;
        private float _originImageHeight;
        private RectangleF _pictureBoxRect;
        private PointF _center;
        private float _radius;
        /// <summary>
        /// Last pointer position seen during mouse moves; drags are applied as deltas from it.
        /// </summary>
        private Point _dragStartPoint;
        private FOVUtility.MouseStatus _mouseStatus;
        private FisheyeInfo _fisheyeInfo;

        public void InitializeCircle()
        {
            _center = new PointF(_pictureBoxRect.Width / 2, _pictureBoxRect.Height / 2);
            // Default circle is centered on the picture box size, not offset by its X/Y, with
            // diameter equal to the height divided by 1.2. For example, height 600 gives radius
            // 250.
            _radius = _pictureBoxRect.Height / FOVUtility.CalibrationImageExpandRatio / 2;
        }

        public void UpdateCircleInformation()
        {
            if (_fisheyeInfo == null)
            {
                InitializeCircle();
                return;
            }
            // The width ratio is used for both axes. For example, ImageWidth 1920 shown 600 wide
            // gives ratio 3.2, so FOVCenterX 960 lands 300 right of the rect's X and FOVRadius 960
            // becomes 300.
            float ratio = _fisheyeInfo.ImageWidth / _originalImageRect.Width;
            float centerX = _fisheyeInfo.FOVCenterX / ratio + _originalImageRect.X;
            float centerY = _fisheyeInfo.FOVCenterY / ratio + _originalImageRect.Y;
            _center = new PointF(centerX, centerY);
            _radius = _fisheyeInfo.FOVRadius / ratio;
        }

        // 设置图片，把筛选框出 1.2 倍的图片盖住整个pictureBox，避免出现空白
        public void SetupImage(Bitmap image, RectangleF pictureBoxRect)
        {
            _pictureBoxRect = pictureBoxRect;
            _originImageWidth = image.Width;
            _originImageHeight = image.Height;
            // Must run before UpdateCircleInformation, which divides by the laid-out rect's width.
            SetOriginalImageRect();
            UpdateCircleInformation();
        }

        public Bitmap GetCalibrationBitmap(Bitmap image)
        {
            // Returns a new square bitmap whose side is the longer edge times 1.2, with the image
            // centered on black. For example, 1920x1080 gives 2304x2304 with the image at (192,
            // 612); the caller owns the returned bitmap.
            int longerEdge = Math.Max(image.Width, image.Height);
            var calibrationBitmap = new Bitmap(
                (int)(longerEdge * FOVUtility.CalibrationImageExpandRatio), 
                (int)(longerEdge * FOVUtility.CalibrationImageExpandRatio)
               );

            using (Graphics g = Graphics.FromImage(calibrationBitmap))
            {
                g.Clear(Color.Black);
                g.DrawImage(image, new Rectangle((calibrationBitmap.Width - image.Width) / 2, (calibrationBitmap.Height - image.Height) / 2, image.Width, image.Height));
            }
            return calibrationBitmap;
        }

        private void SetOriginalImageRect()
        {
            _originalImageRect = new RectangleF();
            // Fits the image into a box 1/1.2 of the picture box's width and centers it. For
            // example, a 720x720 box and a 1920x1080 image give 600x337.5 at offsets 60 and
            // 191.25. Portrait or square images also take their height from the picture box's
            // width.
            var ratio = _originImageWidth / _originImageHeight;
            if (ratio > 1)   
            {
                _originalImageRect.Width = _pictureBoxRect.Width / FOVUtility.CalibrationImageExpandRatio;
                _originalImageRect.Height = _originalImageRect.Width / ratio;
            }
            else
            {
                _originalImageRect.Height = _pictureBoxRect.Width / FOVUtility.CalibrationImageExpandRatio;
                _originalImageRect.Width = _originalImageRect.Height * ratio;
            }

            _originalImageRect.X = _pictureBoxRect.X + (_pictureBoxRect.Width - _originalImageRect.Width) / 2;
            _originalImageRect.Y = _pictureBoxRect.Y + (_pictureBoxRect.Height - _originalImageRect.Height) / 2;
        }

        public void SetFisheyeInfo(FisheyeInfo fisheyeInfo)
        {
            _fisheyeInfo = fisheyeInfo;
            // Passing null forgets the stored circle values but keeps the current MountType and
            // IsFisheye.
            if (_fisheyeInfo == null)
            {
                return;
            }

            MountType = fisheyeInfo.MountType;
            IsFisheye = fisheyeInfo.IsFisheye;
        }

        public void ResetFisheyeInfo()
        {
            // Afterwards GetFisheyeInfo returns only IsFisheye and MountType; center, radius,
            // MountType and IsFisheye themselves are left as they were.
            _originalImageRect = new RectangleF(0, 0, 0, 0);
            _fisheyeInfo = null;
            _originImageWidth = 0;
            _originImageHeight = 0;
        }

        public FisheyeInfo GetFisheyeInfo()
        {
            var fisheyeInfo = new FisheyeInfo()
            {
                IsFisheye = IsFisheye,
                MountType = MountType
            };
            if (_fisheyeInfo != null) 
            {
                fisheyeInfo.ModelName = _fisheyeInfo.ModelName;
                fisheyeInfo.ExtendedModelName = _fisheyeInfo.ExtendedModelName;
            }

            // With no laid-out image the circle cannot be mapped, so any stored values pass
            // through unchanged.
            if (_originalImageRect.Width == 0 ||  _originalImageRect.Height == 0)
            {
                if (_fisheyeInfo != null)
                {
                    fisheyeInfo.FOVCenterX = _fisheyeInfo.FOVCenterX;
                    fisheyeInfo.FOVCenterY = _fisheyeInfo.FOVCenterY;
                    fisheyeInfo.FOVRadius = _fisheyeInfo.FOVRadius;
                    fisheyeInfo.ImageWidth = _fisheyeInfo.ImageWidth;
                    fisheyeInfo.ImageHeight = _fisheyeInfo.ImageHeight;
                }
                return fisheyeInfo;
            }

            // Reverses the screen scaling. For example, a 1920-wide image shown 600 wide gives
            // ratio 3.2, so a center 300 right of the rect's X becomes FOVCenterX 960. Results are
            // rounded to whole pixels.
            var ratio = _originImageWidth / _originalImageRect.Width;
            fisheyeInfo.FOVCenterX = (int)Math.Round((_center.X - _originalImageRect.X) * ratio);
            fisheyeInfo.FOVCenterY = (int)Math.Round((_center.Y - _originalImageRect.Y) * ratio);
            fisheyeInfo.FOVRadius = (int)Math.Round(_radius * ratio);
            fisheyeInfo.ImageWidth = (int)_originImageWidth;
            fisheyeInfo.ImageHeight = (int)_originImageHeight;
            return fisheyeInfo;
        }

        private void UpdateMouseCursorAndCircleBorderColor(int pointx, int pointy)
        {
            // Drag keeps the move cursor, while resize and edge hover get a resize cursor chosen
            // from the pointer's direction from the center.
            bool mouseInCircleEdge = FOVUtility.IsMouseInCircleEdge(new PointF(pointx, pointy), _center, _radius, FOVUtility.CircleBorderSize);
            switch (_mouseStatus)
            {
                case FOVUtility.MouseStatus.Drag:
                    Cursor = Cursors.SizeAll;
                    break;
                case FOVUtility.MouseStatus.Resize:
                    Cursor = FOVUtility.GetMouseCursorByDirection(pointx, pointy, _center);
                    break;
                default:
                    if (mouseInCircleEdge)
                    {
                        Cursor = FOVUtility.GetMouseCursorByDirection(pointx, pointy, _center);
                    }
                    else
                    {
                        Cursor = Cursors.Default;
                    }
                    break;
            }
            // The border takes the hover color while resizing or hovering the edge, and during a
            // drag only when the pointer also lies on the edge band.
            if (Cursor == Cursors.Default || (Cursor == Cursors.SizeAll && !mouseInCircleEdge))
            {
                CircleBorderColor = FOVUtility.CircleBorderNotHoverColor;
                return;
            }
            CircleBorderColor = FOVUtility.CircleBorderHoverColor;
        }

        public RectangleF GetCircleRect()
        {
            return new RectangleF()
            {
                X = _center.X - _radius,
                Y = _center.Y - _radius,
                Width = _radius * 2,
                Height = _radius * 2
            };
        }

        public RectangleF GetCircleBorderRect()
        {
            // Grown by half the border width on each side, so a pen of CircleBorderSize centered
            // on this outline would span from the radius to radius plus border, the band
            // IsMouseInCircleEdge tests.
            return new RectangleF {
                X = _center.X - _radius - FOVUtility.CircleBorderSize / 2, 
                Y = _center.Y - _radius - FOVUtility.CircleBorderSize / 2, 
                Width = _radius * 2 + FOVUtility.CircleBorderSize, 
                Height = _radius * 2 + FOVUtility.CircleBorderSize 
            };

        }

        public void HandleMouseDown(int pointx, int pointy)
        {
            // The edge band is tested first, so a press exactly on the radius resizes rather than
            // drags. A press outside both leaves the status unchanged.
            if (FOVUtility.IsMouseInCircleEdge(new PointF(pointx, pointy), _center, _radius, FOVUtility.CircleBorderSize))
            {
                _mouseStatus = FOVUtility.MouseStatus.Resize;
                return;
            }

            if (FOVUtility.IsMouseInCircle(new PointF(pointx, pointy), _center, _radius))
            {
                _mouseStatus = FOVUtility.MouseStatus.Drag;
                _dragStartPoint = new Point(pointx, pointy);
                UpdateMouseCursorAndCircleBorderColor(pointx, pointy);
            }
        }

        public void HandleMouseMove(int pointx, int pointy)
        {
            // Leaving the picture box cancels any drag or resize and restores the default cursor
            // and border color.
            if (FOVUtility.IsMouseInRect(new PointF(pointx, pointy), _pictureBoxRect) == false)
            {
                ResetMouseStatusAndStyle();
                return;
            }
            UpdateMouseCursorAndCircleBorderColor(pointx, pointy);
            UpdateCircleCenterAndRadius(pointx, pointy);
            
            // Storing the current point makes each move apply only its own delta. Moves from x 100
            // to 105 to 108 shift the center by 5 and then by 3.
            _dragStartPoint.X = pointx;
            _dragStartPoint.Y = pointy;
        }

        public void HandleMouseUp()
        {
            ResetMouseStatusAndStyle();
        }

        private void ResetMouseStatusAndStyle()
        {
            _mouseStatus = FOVUtility.MouseStatus.None;
            CircleBorderColor = FOVUtility.CircleBorderNotHoverColor;
            Cursor = Cursors.Default;
        }

        private void UpdateCircleCenterAndRadius(int pointx, int pointy)
        {
            switch (_mouseStatus)
            {
                case FOVUtility.MouseStatus.Drag:
                    UpdateCircleCenter(pointx, pointy);
                    break;
                case FOVUtility.MouseStatus.Resize:
                    UpdateCircleRadius(pointx, pointy);
                    break;
            }

            // Clamping runs on every move, including plain hover, and after a resize, so a larger
            // radius pushes the center back inside.
            _center = FOVUtility.LimitCircleLocation(_pictureBoxRect, _originalImageRect, _center, _radius, FOVUtility.CircleBorderSize);
        }

        private void UpdateCircleCenter(int pointx, int pointy)
        {
            _center = new PointF(_center.X + pointx - _dragStartPoint.X, _center.Y + pointy - _dragStartPoint.Y);
        }

        private void UpdateCircleRadius(int pointx, int pointy)
        {
            // The radius follows the pointer's distance from the center, bounded by the picture
            // box height as computed in GetCircleRadius.
            _radius = FOVUtility.GetCircleRadius(new PointF(pointx, pointy), _center, _pictureBoxRect, FOVUtility.CircleBorderSize);
        }
    }
}
