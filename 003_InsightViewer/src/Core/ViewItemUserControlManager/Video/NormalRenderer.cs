/*
 * Draws live BGR24 frames on a WinForms control, scaled to fit and centered on black, with an
 * optional colored status text in the top-left corner. RenderImage builds each frame, keeps a
 * text-free copy in _bitmapBuffer and draws to the control unless the window is minimized. SetText
 * and Repaint redraw from that buffer, so the text can change between frames. One lock orders the
 * frame path against the buffer redraw path, and Init must supply the control before either runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using MELTALIX.Enhancer.DllLoader;
using MELTALIX.Enhancer.Fisheye;
using MELTALIX.Enhancer.Shapes.Shapes;
using InsightViewer.Core.ViewItemUserControlManager.Video.VideoRenderer;
using VideoOS.Platform.Data;
using BitmapData = VideoOS.Platform.Data.BitmapData;

namespace InsightViewer.Core.ViewItemUserControlManager.Video
{
    public class NormalRenderer : IVideoRenderer
    {
        /// <summary>
        /// Serializes RenderImage with UpdateRenderImageWithText so the buffer is not replaced
        /// while it is being copied and drawn.
        /// </summary>
        private readonly object _lock = new object();

        private System.Windows.Forms.Control _ctrl;

        private string _text;

        private Color _color;

        /// <summary>
        /// Last letterboxed frame at the control's size without text. It is null before the first
        /// frame and after Close.
        /// </summary>
        private Bitmap _bitmapBuffer;
        
        /// <summary>
        /// Assigned through the property and not read anywhere else in this class.
        /// </summary>
        private string _cameraName = string.Empty;
        public string CameraName { get => _cameraName; set => _cameraName = value; }

        /// <summary>
        /// Stores the control that frames are sized to and drawn on. The borderPanel argument is
        /// not stored.
        /// </summary>
        public void Init(System.Windows.Forms.Control ctrl, VideoUtility.BorderPanel borderPanel = null)
        {
            _ctrl = ctrl;
        }


        /// <summary>
        /// Only frees the buffer, so a later Repaint or SetText does not draw until a new frame
        /// arrives.
        /// </summary>
        public void Close()
        {
            if (_bitmapBuffer != null)
            {
                _bitmapBuffer.Dispose();
                _bitmapBuffer = null;
            }
        }

        public void RenderImage(VideoOS.Platform.Live.LiveSourceBitmapContent liveSourceBitmapContent,
            bool isWindowMinimized)
        {
            // Any failure in building or drawing the frame, for example while the control is being
            // disposed, drops that frame silently.
            try
            {
                lock (_lock)
                {
                    // Frames in other formats are skipped, so this renderer only shows streams
                    // opened as BGR24.
                    if (liveSourceBitmapContent.Format == VideoOS.Platform.BitmapFormat.BGR24)
                    {
                        int width = liveSourceBitmapContent.GetPlaneWidth(0);
                        int height = liveSourceBitmapContent.GetPlaneHeight(0);
                        int stride = liveSourceBitmapContent.GetPlaneStride(0);
                        // A zero width, height or stride means no usable image, so the frame is
                        // skipped and the previous buffer stays.
                        if (width != 0 && height != 0 && stride != 0)
                        {
                            IntPtr pointer = liveSourceBitmapContent.GetPlanePointer(0);

                            // The bitmap wraps the SDK's plane memory without copying it, so it
                            // must not outlive this call; both bitmaps are freed even when drawing throws.
                            using var bmpSource = new Bitmap(width, height, stride, PixelFormat.Format24bppRgb, pointer);
                            // Sized from the control at frame time, so after a resize the next
                            // frame fills the new area.
                            using var bmpOutput = new Bitmap(_ctrl.Width, _ctrl.Height);
                            using var g = Graphics.FromImage(bmpOutput);
                            g.FillRectangle(Brushes.Black, new Rectangle(0, 0, _ctrl.Width, _ctrl.Height));
                            // The black fill shows as bars wherever the frame's aspect ratio
                            // differs from the control's.
                            g.DrawImage(bmpSource, FitCenterRectangle(bmpSource.Width, bmpSource.Height, _ctrl.Width, _ctrl.Height));

                            // The buffer keeps the letterboxed frame without the status text. The
                            // text is added per paint so it can change without a new frame. The
                            // previous buffer is disposed when it is replaced.
                            _bitmapBuffer?.Dispose();
                            // Copied before any text is drawn on bmpOutput, so the buffer never
                            // contains text.
                            _bitmapBuffer = new Bitmap(bmpOutput);
                            // While minimized the buffer is still refreshed but nothing is drawn,
                            // so a later Repaint shows the newest frame.
                            if (!isWindowMinimized)
                            {
                                if (!string.IsNullOrEmpty(_text))
                                {
                                    using Brush brush = new SolidBrush(_color);
                                    using var font = new Font("Microsoft JhengHei UI", 11.25f);
                                    g.DrawString(_text, font, brush,
                                        new PointF(0f, 0f));
                                }

                                using Graphics ctrlGraphics = _ctrl.CreateGraphics();
                                // Draws at the control's origin with no scaling, since bmpOutput
                                // already matches the control size.
                                ctrlGraphics.DrawImage(bmpOutput, 0, 0);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Nothing to redraw before the first frame or after Close.
        /// </summary>
        public void Repaint()
        {
            if (_bitmapBuffer != null)
            {
                UpdateRenderImageWithText();
            }
        }

        /// <summary>
        /// Keeps the source aspect ratio by using the smaller scale factor and centers the result.
        /// Example: a 640x480 frame in an 800x300 control gives scales 1.25 and 0.625, s = 0.625,
        /// size 400x300 and position (200, 0). Sizes are truncated to whole pixels.
        /// </summary>
        private Rectangle FitCenterRectangle(int srcWidth, int srcHeight, int destWidth, int destHeight)
        {
            var xScale = (float)destWidth / srcWidth;
            var yScale = (float)destHeight / srcHeight;
            var s = Math.Min(xScale, yScale);

            var newDestWidth = (int)(srcWidth * s);
            var newDestHeight = (int)(srcHeight * s);

            var x = (destWidth - newDestWidth) / 2;
            var y = (destHeight - newDestHeight) / 2;
            return new Rectangle(x, y, newDestWidth, newDestHeight);
        }

        public void SetOutputOptions()
        {
        }

        /// <summary>
        /// Null or empty text clears the overlay on the next draw. With a buffered frame the
        /// control is redrawn at once, otherwise the text first appears with the next frame.
        /// </summary>
        public void SetText(string text, Color color)
        {
            _text = text;
            _color = color;

            if (_bitmapBuffer != null)
            {
                UpdateRenderImageWithText();
            }
        }

        /// <summary>
        /// Draws text on a copy so the buffer stays text-free. Unlike RenderImage, exceptions here
        /// are not caught and reach the SetText or Repaint caller.
        /// </summary>
        private void UpdateRenderImageWithText()
        {
            lock (_lock)
            {
                using Bitmap bmp = new Bitmap(_bitmapBuffer);
                using Graphics g = Graphics.FromImage(bmp);
                if (!string.IsNullOrEmpty(_text))
                {
                    using Brush brush = new SolidBrush(_color);
                    using var font = new Font("Microsoft JhengHei UI", 11.25f);
                    g.DrawString(_text, font,
                        brush, new PointF(0f, 0f));
                }

                using Graphics ctrlGraphics = _ctrl.CreateGraphics();
                ctrlGraphics.DrawImage(bmp, 0, 0);
            }
        }

        public void OneFrameText(string text)
        {
            
        }

        public void RenderImage(BitmapData bitmapData, bool isWindowMinimized)
        {
            
        }

        public void RepaintVCA()
        {
        }

        public void RendererSetVCAOptionSafe(RendererVCAOption option)
        {
        }

        public void RendererSetVCALineDetectionSafe(List<LineDetection> shapes)
        {
        }

        public void RendererSetVCAFieldDetectionSafe(List<FieldDetection> shapes)
        {
        }

        public void RendererSetVCAExclusiveAreaSafe(List<Polygon> shapes)
        {
        }

        public void RendererSetVCAHumanSafe(List<Human> shapes)
        {
        }

        public void RendererSetVCAFaceSafe(List<Face> shapes)
        {
        }

        public void RendererSetVCAVehicleSafe(List<Vehicle> shapes)
        {
        }

        public void RendererSetVCACellMotionSafe(CellMotion shapes)
        {
        }

        public void RendererVCAUpdateBitmapSafe()
        {
        }


        public void SetFisheyeDewarpType(string dewarpType)
        {
        }

        public void SetFisheyeInfo(FisheyeInfo fisheyeInfo)
        {
        }

        public void SetMouseWheel(int delta, int x, int y)
        {
        }

        public void SetMouseDown(MouseButtons button, int x, int y)
        {
        }


        public void SetMouseMove(MouseButtons button, int x, int y)
        {
        }

        public void SetMouseUp(MouseButtons button, int x, int y)
        {
        }

        public void ResetPTZParameters()
        {
        }

        public void SetPTZParameters(VideoUtility.FisheyePTZ fisheyePTZ)
        {
        }

        /// <summary>
        /// Returns null, so callers of this renderer get no PTZ state.
        /// </summary>
        public VideoUtility.FisheyePTZ GetPTZParameters()
        {
            return null;
        }

        public void ModeChanged()
        {
        }

        public void SizeChanged()
        {
        }

        public void PanelLostFocus()
        {
        }
    }
}
