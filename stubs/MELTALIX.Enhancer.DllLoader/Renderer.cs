// Stand-in for the maker's native fisheye renderer (MELTALIX.Enhancer.DllLoader.Renderer): a plain
// managed renderer that paints the planar 4:2:0 input picture into the control with GDI+, with
// the VCA overlay, camera name and status text. It does no dewarping: the Region view shows the
// part of the picture its pan, tilt and zoom point at, the panoramas show the whole picture.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace MELTALIX.Enhancer.DllLoader
{
    /// <summary>
    /// Renders the input picture set by SetOption into the control given at construction.
    /// </summary>
    public class Renderer : IDisposable
    {
        private const float VcaUnits = 10000f;
        private const float MaxZoom = 8f;
        private const uint PresentRegion = 0;
        private const uint PresentOriginal = 6;

        private readonly Control _ctrl;
        private readonly bool _keepAspectRatio;
        private readonly object _sync = new object();
        private RendererOption _option;
        private RendererVCAOption _vcaOption = new RendererVCAOption();
        private List<RendererVCALineDetection> _lines = new List<RendererVCALineDetection>();
        private List<RendererVCAPolygon> _fields = new List<RendererVCAPolygon>();
        private List<RendererVCAPolygon> _exclusiveAreas = new List<RendererVCAPolygon>();
        private List<RendererVCAObject> _humans = new List<RendererVCAObject>();
        private List<RendererVCAObject> _vehicles = new List<RendererVCAObject>();
        private List<RendererVCAFace> _faces = new List<RendererVCAFace>();
        private RendererVCACellMotion _cellMotion = new RendererVCACellMotion();
        private Size _vcaOutputSize;
        private VcaOverlay _vcaOverlay;
        private string _statusText;
        private RendererVTextColor _statusColor;
        private RendererFisheyePTZ _ptz = new RendererFisheyePTZ { Zoom = 1 };
        private Point _mouseAnchor;
        private Bitmap _presented;
        private bool _presentPosted;
        private bool _disposed;

        public Renderer(Control ctrl, bool keepAspectRatio)
        {
            _ctrl = ctrl;
            _keepAspectRatio = keepAspectRatio;
            _option.FisheyeOption.PresentType = PresentOriginal;
        }

        /// <summary>
        /// The lens profile chosen by SetModelName.
        /// </summary>
        public string ModelName { get; private set; }

        /// <summary>
        /// The options as the renderer holds them.
        /// </summary>
        public RendererOption Option
        {
            get { lock (_sync) { return _option; } }
        }

        /// <summary>
        /// Applies the groups of the option that its Flags name.
        /// </summary>
        public void SetOption(RendererOption option)
        {
            lock (_sync)
            {
                if ((option.Flags & 1u) != 0)
                {
                    _option.InVPicture = option.InVPicture;
                    // A new header comes before its buffer: the old buffer no longer fits it.
                    _option.InVPicture.Buffer = IntPtr.Zero;
                }
                if ((option.Flags & 2u) != 0)
                {
                    _option.InVPicture.Buffer = option.InVPicture.Buffer;
                }
                if ((option.Flags & 28u) != 0)
                {
                    _option.OutVPicture = option.OutVPicture;
                    _option.OutRoi = option.OutRoi;
                }
                if ((option.Flags & 256u) != 0)
                {
                    RendererFisheyeOption fisheye = option.FisheyeOption;
                    uint flags = fisheye.Flags;
                    if ((flags & 1u) != 0) _option.FisheyeOption.bEnable = fisheye.bEnable;
                    if ((flags & 2u) != 0) _option.FisheyeOption.FOVCenter = fisheye.FOVCenter;
                    if ((flags & 4u) != 0) _option.FisheyeOption.FOVRadius = fisheye.FOVRadius;
                    if ((flags & 8u) != 0) _option.FisheyeOption.MountType = fisheye.MountType;
                    if ((flags & 16u) != 0) _option.FisheyeOption.PresentType = fisheye.PresentType;
                }
            }
        }

        /// <summary>
        /// Chooses the lens profile of a camera model; false for no name.
        /// </summary>
        public bool SetModelName(string modelName)
        {
            if (string.IsNullOrEmpty(modelName))
            {
                return false;
            }
            ModelName = modelName;
            return true;
        }

        public void SetLiveStatusText(string text, RendererVTextColor color)
        {
            lock (_sync)
            {
                _statusText = text;
                _statusColor = color;
            }
        }

        public void SetVCAOption(RendererVCAOption option)
        {
            lock (_sync) { _vcaOption = option ?? new RendererVCAOption(); }
        }

        public void SetVCALineDetection(List<RendererVCALineDetection> lines)
        {
            lock (_sync) { _lines = lines ?? new List<RendererVCALineDetection>(); }
        }

        public void SetVCAFieldDetection(List<RendererVCAPolygon> fields)
        {
            lock (_sync) { _fields = fields ?? new List<RendererVCAPolygon>(); }
        }

        public void SetVCAExclusiveArea(List<RendererVCAPolygon> areas)
        {
            lock (_sync) { _exclusiveAreas = areas ?? new List<RendererVCAPolygon>(); }
        }

        public void SetVCAHuman(List<RendererVCAObject> humans)
        {
            lock (_sync) { _humans = humans ?? new List<RendererVCAObject>(); }
        }

        public void SetVCAVehicle(List<RendererVCAObject> vehicles)
        {
            lock (_sync) { _vehicles = vehicles ?? new List<RendererVCAObject>(); }
        }

        public void SetVCAFace(List<RendererVCAFace> faces)
        {
            lock (_sync) { _faces = faces ?? new List<RendererVCAFace>(); }
        }

        public void SetVCACellMotion(RendererVCACellMotion cellMotion)
        {
            lock (_sync) { _cellMotion = cellMotion ?? new RendererVCACellMotion(); }
        }

        public void VcaSetOutputSize(Size size)
        {
            lock (_sync) { _vcaOutputSize = size; }
        }

        /// <summary>
        /// Takes the VCA shapes and option set so far as the overlay that frames are drawn with.
        /// </summary>
        public void VcaUpdateBitmap()
        {
            lock (_sync)
            {
                _vcaOverlay = new VcaOverlay
                {
                    Option = _vcaOption,
                    Lines = _lines,
                    Fields = _fields,
                    ExclusiveAreas = _exclusiveAreas,
                    Humans = _humans,
                    Vehicles = _vehicles,
                    Faces = _faces,
                    CellMotion = _cellMotion,
                };
            }
        }

        /// <summary>
        /// Renders the current picture with the given text (the camera name) and presents it.
        /// </summary>
        public void OneFrame(string text)
        {
            Bitmap frame;
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                Size size = _option.OutRoi.Size;
                if (size.Width <= 0 || size.Height <= 0)
                {
                    return;
                }
                frame = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(frame))
                {
                    g.Clear(Color.Black);
                    bool dewarp = _option.FisheyeOption.bEnable != 0;
                    if (HasPicture)
                    {
                        RectangleF source = dewarp && _option.FisheyeOption.PresentType == PresentRegion
                            ? RegionSource(size)
                            : new RectangleF(0, 0, _option.InVPicture.Width, _option.InVPicture.Height);
                        Rectangle destination = dewarp && _option.FisheyeOption.PresentType == PresentRegion
                            ? new Rectangle(Point.Empty, size)
                            : PictureDestination(size);
                        DrawPicture(frame, source, destination);
                    }
                    if (!dewarp && _vcaOverlay != null && _vcaOutputSize.Width > 0 && _vcaOutputSize.Height > 0)
                    {
                        DrawVca(g, _vcaOverlay, PictureDestination(_vcaOutputSize));
                    }
                    DrawTexts(g, size, text, dewarp);
                }
                _presented?.Dispose();
                _presented = frame;
                if (_presentPosted || !_ctrl.IsHandleCreated)
                {
                    return;
                }
                _presentPosted = true;
            }
            try
            {
                _ctrl.BeginInvoke(new MethodInvoker(Present));
            }
            catch (InvalidOperationException)
            {
                lock (_sync) { _presentPosted = false; }
            }
        }

        public bool SetMouseWheel(int delta)
        {
            lock (_sync)
            {
                float zoom = Math.Max(1f, Math.Min(MaxZoom, _ptz.Zoom * (float)Math.Pow(1.25, delta / 120.0)));
                bool changed = zoom != _ptz.Zoom;
                _ptz.Zoom = zoom;
                return changed;
            }
        }

        public void SetMouseDown(int x, int y)
        {
            lock (_sync) { _mouseAnchor = new Point(x, y); }
        }

        /// <summary>
        /// Drags the view: in Region the picture follows the mouse, in the panoramas it turns.
        /// </summary>
        public bool SetMouseMove(int x, int y)
        {
            lock (_sync)
            {
                int dx = x - _mouseAnchor.X;
                int dy = y - _mouseAnchor.Y;
                _mouseAnchor = new Point(x, y);
                Size size = _option.OutRoi.Size;
                if ((dx == 0 && dy == 0) || size.Width <= 0 || size.Height <= 0 || !HasPicture)
                {
                    return false;
                }
                if (_option.FisheyeOption.PresentType == PresentRegion)
                {
                    RectangleF source = RegionSource(size);
                    PointF centre = new PointF(source.X + source.Width / 2 - dx * source.Width / size.Width,
                                               source.Y + source.Height / 2 - dy * source.Height / size.Height);
                    RendererFisheyePTZ ptz = PanTiltAt(centre);
                    ptz.Zoom = _ptz.Zoom;
                    _ptz = ptz;
                }
                else
                {
                    _ptz.Pan = NormaliseDegrees(_ptz.Pan + dx * 360f / size.Width);
                }
                return true;
            }
        }

        public void SetMouseUp(int x, int y)
        {
            lock (_sync) { _mouseAnchor = new Point(x, y); }
        }

        /// <summary>
        /// The view that centres on a point of the input picture, at the current zoom.
        /// </summary>
        public RendererFisheyePTZ GetPanTiltZoomFromInVPicturePoint(int x, int y)
        {
            lock (_sync)
            {
                RendererFisheyePTZ ptz = PanTiltAt(new PointF(x, y));
                ptz.Zoom = _ptz.Zoom;
                return ptz;
            }
        }

        public void SetPanTiltZoom(RendererFisheyePTZ ptz)
        {
            lock (_sync)
            {
                _ptz = ptz;
                _ptz.Zoom = Math.Max(1f, Math.Min(MaxZoom, ptz.Zoom));
            }
        }

        public RendererFisheyePTZ GetPanTiltZoom()
        {
            lock (_sync) { return _ptz; }
        }

        public void ResetPanTiltZoom()
        {
            lock (_sync) { _ptz = new RendererFisheyePTZ { Zoom = 1 }; }
        }

        /// <summary>
        /// The input-picture point shown at an output point.
        /// </summary>
        public Point UpdatePolygon(int outX, int outY)
        {
            lock (_sync)
            {
                Size size = _option.OutRoi.Size;
                if (!HasPicture || size.Width <= 0 || size.Height <= 0)
                {
                    return Point.Empty;
                }
                if (_option.FisheyeOption.bEnable != 0 && _option.FisheyeOption.PresentType == PresentRegion)
                {
                    RectangleF source = RegionSource(size);
                    return new Point((int)(source.X + outX * source.Width / size.Width), (int)(source.Y + outY * source.Height / size.Height));
                }
                Rectangle destination = PictureDestination(size);
                return new Point((outX - destination.X) * (int)_option.InVPicture.Width / Math.Max(1, destination.Width),
                                 (outY - destination.Y) * (int)_option.InVPicture.Height / Math.Max(1, destination.Height));
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                _option.InVPicture.Buffer = IntPtr.Zero;
            }
        }

        private bool HasPicture
        {
            get
            {
                return _option.InVPicture.Buffer != IntPtr.Zero && _option.InVPicture.Width > 0 && _option.InVPicture.Height > 0 && _option.InVPicture.Format == 0;
            }
        }

        private void Present()
        {
            Bitmap frame;
            lock (_sync)
            {
                _presentPosted = false;
                if (_disposed || _ctrl.IsDisposed || _presented == null)
                {
                    return;
                }
                frame = (Bitmap)_presented.Clone();
            }
            using (frame)
            using (Graphics g = _ctrl.CreateGraphics())
            {
                g.DrawImageUnscaled(frame, 0, 0);
            }
        }

        /// <summary>
        /// The lens circle: the calibrated one, else the largest circle centred in the picture.
        /// </summary>
        private void Circle(out PointF centre, out float radius)
        {
            if (_option.FisheyeOption.FOVRadius > 0)
            {
                centre = _option.FisheyeOption.FOVCenter;
                radius = _option.FisheyeOption.FOVRadius;
                return;
            }
            centre = new PointF(_option.InVPicture.Width / 2f, _option.InVPicture.Height / 2f);
            radius = Math.Min(_option.InVPicture.Width, _option.InVPicture.Height) / 2f;
        }

        private RendererFisheyePTZ PanTiltAt(PointF point)
        {
            Circle(out PointF centre, out float radius);
            double dx = point.X - centre.X;
            double dy = point.Y - centre.Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            return new RendererFisheyePTZ
            {
                Pan = NormaliseDegrees((float)(Math.Atan2(dy, dx) * 180 / Math.PI)),
                Tilt = (float)Math.Min(90, 90 * distance / Math.Max(1, radius)),
            };
        }

        /// <summary>
        /// The part of the input picture the Region view shows: centred where pan and tilt point in
        /// the lens circle, a lens radius high at zoom 1, with the output's aspect ratio.
        /// </summary>
        private RectangleF RegionSource(Size output)
        {
            Circle(out PointF centre, out float radius);
            double angle = _ptz.Pan * Math.PI / 180;
            float offset = radius * Math.Max(0f, Math.Min(90f, _ptz.Tilt)) / 90f;
            float halfHeight = radius / Math.Max(1f, _ptz.Zoom);
            float halfWidth = halfHeight * output.Width / output.Height;
            float x = centre.X + offset * (float)Math.Cos(angle) - halfWidth;
            float y = centre.Y + offset * (float)Math.Sin(angle) - halfHeight;
            return new RectangleF(x, y, 2 * halfWidth, 2 * halfHeight);
        }

        /// <summary>
        /// Where the whole picture goes in the output: letterboxed when the aspect ratio is kept.
        /// </summary>
        private Rectangle PictureDestination(Size output)
        {
            if (!_keepAspectRatio || _option.InVPicture.Width == 0 || _option.InVPicture.Height == 0)
            {
                return new Rectangle(Point.Empty, output);
            }
            float scale = Math.Min((float)output.Width / _option.InVPicture.Width, (float)output.Height / _option.InVPicture.Height);
            int width = (int)(_option.InVPicture.Width * scale);
            int height = (int)(_option.InVPicture.Height * scale);
            return new Rectangle((output.Width - width) / 2, (output.Height - height) / 2, width, height);
        }

        /// <summary>
        /// Converts the source part of the 4:2:0 input to RGB, scaled into the destination.
        /// </summary>
        private unsafe void DrawPicture(Bitmap frame, RectangleF source, Rectangle destination)
        {
            destination.Intersect(new Rectangle(0, 0, frame.Width, frame.Height));
            if (destination.Width <= 0 || destination.Height <= 0)
            {
                return;
            }
            int width = (int)_option.InVPicture.Width;
            int height = (int)_option.InVPicture.Height;
            int stride = (int)_option.InVPicture.Stride;
            byte* y = (byte*)_option.InVPicture.Buffer;
            byte* u = y + stride * height;
            byte* v = u + (stride / 2) * (height / 2);
            BitmapData data = frame.LockBits(destination, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                for (int row = 0; row < destination.Height; row++)
                {
                    int sy = (int)(source.Y + (row + 0.5f) * source.Height / destination.Height);
                    byte* line = (byte*)data.Scan0 + row * data.Stride;
                    for (int column = 0; column < destination.Width; column++)
                    {
                        int sx = (int)(source.X + (column + 0.5f) * source.Width / destination.Width);
                        if (sx < 0 || sy < 0 || sx >= width || sy >= height)
                        {
                            // Outside the picture: black, as a write-only lock's bits start undefined.
                            line[column * 3] = line[column * 3 + 1] = line[column * 3 + 2] = 0;
                            continue;
                        }
                        int c = y[sy * stride + sx] - 16;
                        int d = u[(sy / 2) * (stride / 2) + sx / 2] - 128;
                        int e = v[(sy / 2) * (stride / 2) + sx / 2] - 128;
                        line[column * 3] = Clamp((298 * c + 516 * d + 128) >> 8);
                        line[column * 3 + 1] = Clamp((298 * c - 100 * d - 208 * e + 128) >> 8);
                        line[column * 3 + 2] = Clamp((298 * c + 409 * e + 128) >> 8);
                    }
                }
            }
            finally
            {
                frame.UnlockBits(data);
            }
        }

        private static void DrawVca(Graphics g, VcaOverlay vca, Rectangle picture)
        {
            RendererVCAOption option = vca.Option;
            if (!option.Enable)
            {
                return;
            }
            Func<Point, PointF> map = p => new PointF(picture.X + p.X * picture.Width / VcaUnits, picture.Y + p.Y * picture.Height / VcaUnits);
            Func<Rectangle, RectangleF> mapBox = r =>
            {
                PointF corner = map(r.Location);
                return new RectangleF(corner.X, corner.Y, r.Width * picture.Width / VcaUnits, r.Height * picture.Height / VcaUnits);
            };
            using (var font = new Font(FontFamily.GenericSansSerif, 8f))
            {
                if (option.ShowCellMotion && vca.CellMotion.Rows > 0 && vca.CellMotion.Columns > 0)
                {
                    using (var brush = new SolidBrush(Color.FromArgb(80, Color.Orange)))
                    {
                        float cellWidth = (float)picture.Width / vca.CellMotion.Columns;
                        float cellHeight = (float)picture.Height / vca.CellMotion.Rows;
                        for (int i = 0; i < vca.CellMotion.Cells.Length && i < vca.CellMotion.Rows * vca.CellMotion.Columns; i++)
                        {
                            if (vca.CellMotion.Cells[i])
                            {
                                g.FillRectangle(brush, picture.X + (i % vca.CellMotion.Columns) * cellWidth, picture.Y + (i / vca.CellMotion.Columns) * cellHeight, cellWidth, cellHeight);
                            }
                        }
                    }
                }
                if (option.ShowExclusiveArea)
                {
                    DrawPolygons(g, font, option, vca.ExclusiveAreas, Color.Gray, map);
                }
                if (option.ShowRule)
                {
                    DrawPolygons(g, font, option, vca.Fields, Color.Cyan, map);
                    using (var pen = new Pen(Color.Yellow, 2))
                    {
                        foreach (RendererVCALineDetection line in vca.Lines)
                        {
                            if (line.Points != null && line.Points.Length > 1)
                            {
                                PointF[] points = Array.ConvertAll(line.Points, p => map(p));
                                g.DrawLines(pen, points);
                                if (option.ShowRuleName && line.Name != null)
                                {
                                    g.DrawString(line.Name, font, Brushes.Yellow, points[0]);
                                }
                            }
                        }
                    }
                }
                DrawObjects(g, font, option, vca.Humans, Color.LimeGreen, mapBox, map);
                DrawObjects(g, font, option, vca.Vehicles, Color.Magenta, mapBox, map);
                if (option.ShowTrackingBlock)
                {
                    using (var pen = new Pen(Color.DeepSkyBlue, 2))
                    {
                        foreach (RendererVCAFace face in vca.Faces)
                        {
                            RectangleF box = mapBox(face.Box);
                            g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                        }
                    }
                }
            }
        }

        private static void DrawPolygons(Graphics g, Font font, RendererVCAOption option, List<RendererVCAPolygon> polygons, Color color, Func<Point, PointF> map)
        {
            using (var pen = new Pen(color, 2))
            using (var brush = new SolidBrush(color))
            {
                foreach (RendererVCAPolygon polygon in polygons)
                {
                    if (polygon.Points == null || polygon.Points.Length < 3)
                    {
                        continue;
                    }
                    PointF[] points = Array.ConvertAll(polygon.Points, p => map(p));
                    g.DrawPolygon(pen, points);
                    if (option.ShowRuleName && polygon.Name != null)
                    {
                        g.DrawString(polygon.Name, font, brush, points[0]);
                    }
                }
            }
        }

        private static void DrawObjects(Graphics g, Font font, RendererVCAOption option, List<RendererVCAObject> objects, Color color, Func<Rectangle, RectangleF> mapBox, Func<Point, PointF> map)
        {
            using (var pen = new Pen(color, 2))
            using (var alarmPen = new Pen(Color.Red, 2))
            using (var brush = new SolidBrush(color))
            {
                foreach (RendererVCAObject item in objects)
                {
                    RectangleF box = mapBox(item.Box);
                    if (option.ShowTrackingBlock)
                    {
                        g.DrawRectangle(item.Alarmed ? alarmPen : pen, box.X, box.Y, box.Width, box.Height);
                    }
                    if (option.ShowTrackingPosition)
                    {
                        PointF position = map(item.Position);
                        g.FillEllipse(brush, position.X - 3, position.Y - 3, 6, 6);
                    }
                    var label = new List<string>();
                    if (option.ShowObjectID) label.Add("#" + item.Id);
                    if (option.ShowObjectSpeed) label.Add(item.Speed + " km/h");
                    if (option.ShowObjectDuration) label.Add(item.Duration + " s");
                    if (label.Count > 0)
                    {
                        g.DrawString(string.Join(" ", label), font, brush, box.X, box.Bottom + 1);
                    }
                }
            }
        }

        private void DrawTexts(Graphics g, Size size, string text, bool dewarp)
        {
            using (var font = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold))
            {
                if (!string.IsNullOrEmpty(text))
                {
                    g.DrawString(text, font, Brushes.White, 4, 4);
                }
                if (!string.IsNullOrEmpty(_statusText))
                {
                    SizeF measured = g.MeasureString(_statusText, font);
                    using (var brush = new SolidBrush(StatusColor(_statusColor)))
                    {
                        g.DrawString(_statusText, font, brush, size.Width - measured.Width - 4, 4);
                    }
                }
                if (dewarp)
                {
                    string[] names = { "Region", "Panorama", "Dual-Panorama" };
                    uint type = _option.FisheyeOption.PresentType;
                    string mode = type < names.Length ? names[type] : "Type " + type;
                    g.DrawString(string.Format("{0}  pan {1:0}  tilt {2:0}  zoom {3:0.0}", mode, _ptz.Pan, _ptz.Tilt, _ptz.Zoom), font, Brushes.White, 4, size.Height - 22);
                }
            }
        }

        private static Color StatusColor(RendererVTextColor color)
        {
            switch (color)
            {
                case RendererVTextColor.VAL_RRENDERER_VTEXT_COLOR_RED:
                    return Color.Red;
                case RendererVTextColor.VAL_RRENDERER_VTEXT_COLOR_GREEN:
                    return Color.Lime;
                case RendererVTextColor.VAL_RRENDERER_VTEXT_COLOR_YELLOW:
                    return Color.Yellow;
                default:
                    return Color.White;
            }
        }

        private static float NormaliseDegrees(float degrees)
        {
            degrees %= 360f;
            return degrees < 0 ? degrees + 360f : degrees;
        }

        private static byte Clamp(int value)
        {
            return (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
        }

        /// <summary>
        /// The VCA shapes and option the frames are drawn with.
        /// </summary>
        private class VcaOverlay
        {
            public RendererVCAOption Option;
            public List<RendererVCALineDetection> Lines;
            public List<RendererVCAPolygon> Fields;
            public List<RendererVCAPolygon> ExclusiveAreas;
            public List<RendererVCAObject> Humans;
            public List<RendererVCAObject> Vehicles;
            public List<RendererVCAFace> Faces;
            public RendererVCACellMotion CellMotion;
        }
    }
}
