/*
 * Shows a 120 by 120 picture-in-picture thumbnail of the whole fisheye input picture and lets the
 * user steer the dewarped view from it. UpdateBackgroundImage converts the renderer's planar YUV
 * 4:2:0 buffer to RGB under the lock it shares with the renderer, and Paint outlines on the
 * thumbnail the part of the picture the current output region covers. A press or drag maps its
 * point into picture coordinates, gets a pan, tilt and zoom from the renderer and passes it to the
 * two callbacks. Init must run before the timer methods, Close or any mouse event.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static InsightViewer.Core.ViewItemUserControlManager.Video.VideoUtility;
using MELTALIX.Enhancer.DllLoader;
using VideoOS.Platform;

namespace InsightViewer.Core.ViewItemUserControlManager
{
    public class PIPPanel
    {
        /// <summary>
        /// Both callbacks are invoked without a null check, so they must be assigned before a press
        /// reaches the panel.
        /// </summary>
        public Action<RendererFisheyePTZ> SetPanTiltZoom;
        public Action RendererOneFrame;
        private readonly BorderPanel _borderPanel;
        private readonly System.Windows.Forms.Control _ctrl;
        /// <summary>
        /// Shared with the renderer; PropertyBitmap_YV12toRGB reads the input picture buffer only
        /// while holding it.
        /// </summary>
        private readonly object _lock;
        /// <summary>
        /// When true, the next UpdateBackgroundImage builds the thumbnail even if the panel is
        /// hidden or the view is not in picture-in-picture mode.
        /// </summary>
        private bool _pipFirstImg = true;
        private RendererOption _rrOption;
        private readonly Renderer _renderer;
        /// <summary>
        /// Sized 120 × 120 × 3 = 43200 bytes, one BGR triple per thumbnail pixel; reused across
        /// frames and reallocated only when the needed size differs.
        /// </summary>
        private byte[] _pipRGBData = new byte[43200];
        private bool _bClickPanelPIP;
        private Timer _pipTimer;
        private const int PANEL_PIP_WIDTH = 120;
        private const int PANEL_PIP_HEIGHT = 120;
        /// <summary>
        /// Present type under which the panel may be shown and take input; any other type keeps it
        /// hidden.
        /// </summary>
        private const uint PIP_PRESENT_TYPE = 0;



        /// <summary>
        /// The renderer option is kept as given; UpdateRendererOption must be called when it
        /// changes so mapping and drawing use the current picture.
        /// </summary>
        public PIPPanel(System.Windows.Forms.Control ctrl, BorderPanel borderPanel, Renderer renderer, RendererOption rrOption, object rendererLock)
        {
            _ctrl = ctrl;
            _borderPanel = borderPanel;
            _renderer = renderer;
            _rrOption = rrOption;
            _lock = rendererLock;
        }


        public void Init()
        {
            _borderPanel.Paint += Paint;
            _borderPanel.MouseDown += MouseDown;
            _borderPanel.MouseUp += MouseUp;
            _borderPanel.MouseMove += MouseMove;
            _borderPanel.Visible = false;
            _borderPanel.BackgroundImageLayout = ImageLayout.Stretch;
            _borderPanel.BackColor = Color.Black;
            _borderPanel.BorderColor = Color.FromArgb(255, 255, 255, 255);
            _borderPanel.Size = new Size(PANEL_PIP_WIDTH, PANEL_PIP_HEIGHT);

            // Each tick hides the panel, so while the timer runs a shown panel stays up for at
            // most about three seconds.
            _pipTimer = new Timer() { Interval = 3000, Enabled = true };
            _pipTimer.Tick += VisibleHandler;
            _pipTimer.Start();
        }

        public void Close()
        {
            // Clearing the flag means a later UpdateBackgroundImage does not rebuild the thumbnail
            // for a hidden panel.
            _pipFirstImg = false;
            _borderPanel.Paint -= Paint;
            _borderPanel.MouseDown -= MouseDown;
            _borderPanel.MouseUp -= MouseUp;
            _borderPanel.MouseMove -= MouseMove;
            _borderPanel.Visible = false;
            _pipTimer.Stop();
            _pipTimer.Enabled = false;
            _pipTimer.Tick -= VisibleHandler;
        }

        public void TimerStart()
        {
            _pipTimer.Start();
        }

        public void TimerStop()
        {
            _pipTimer.Stop();
        }


        public void UpdateRendererOption(RendererOption rrOption)
        {
            _rrOption = rrOption;
        }


        /// <summary>
        /// Scales the panel point to picture pixels, multiplying before dividing to keep integer
        /// precision: with a 120 px panel and a 1920 px wide picture, x = 60 becomes 60 * 1920 /
        /// 120 = 960. The callbacks then apply the pan, tilt and zoom and render one frame, and the
        /// repaint moves the outline.
        /// </summary>
        private void PointControlPTZ(Point point)
        {
            int inPicturePointX = point.X * (int)_rrOption.InVPicture.Width / _borderPanel.Size.Width;
            int inPicturePointY = point.Y * (int)_rrOption.InVPicture.Height / _borderPanel.Size.Height;
            RendererFisheyePTZ ptz = _renderer.GetPanTiltZoomFromInVPicturePoint(inPicturePointX, inPicturePointY);

            SetPanTiltZoom.Invoke(ptz);
            RendererOneFrame.Invoke();

            Refresh();
        }

        public void Refresh()
        {
            _borderPanel.Refresh();
        }


        /// <summary>
        /// Shows the panel only in picture-in-picture mode and only when the host control is at
        /// least 120 by 120; every other case hides it.
        /// </summary>
        public void SetVisible(bool bVisible)
        {
            if (_rrOption.FisheyeOption.PresentType == PIP_PRESENT_TYPE)
            {
                if (bVisible && (_ctrl.Width >= PANEL_PIP_WIDTH && _ctrl.Height >= PANEL_PIP_HEIGHT))
                {
                    _borderPanel.Visible = true;
                    Refresh();
                }
                else
                {
                    _borderPanel.Visible = false;
                }
            }
            else
            {
                _borderPanel.Visible = false;
            }
        }


        private void VisibleHandler(object sender, EventArgs e)
        {
            SetVisible(false);
        }


        /// <summary>
        /// Anchors the panel 15 px from the right and 50 px from the bottom: for 640 by 480, Left =
        /// 640 - 120 - 15 = 505 and Top = 480 - 120 - 50 = 310. Too small a size hides the panel
        /// without moving it, and a later larger size moves it but does not show it again.
        /// </summary>
        public void UpdateLocation(Size size)
        {
            if (size.Width < PANEL_PIP_WIDTH || size.Height < PANEL_PIP_HEIGHT)
            {
                _borderPanel.Visible = false;
                return;
            }

            _borderPanel.Left = size.Width - _borderPanel.Width - 15;
            _borderPanel.Top = size.Height - _borderPanel.Height - 50;
        }


        private void MouseDown(object sender, MouseEventArgs e)
        {
            // No renderer, another present type or an empty input picture leaves nothing to map
            // the press onto.
            if (_renderer == null || _rrOption.FisheyeOption.PresentType != PIP_PRESENT_TYPE ||
                _rrOption.InVPicture.Width == 0 || _rrOption.InVPicture.Height == 0)
            {
                return;
            }

            // Stopping the timer keeps the panel from hiding during a drag; MouseUp starts it
            // again.
            _pipTimer.Stop();
            _bClickPanelPIP = true;
            PointControlPTZ(e.Location);
        }

        private void MouseUp(object sender, MouseEventArgs e)
        {
            _bClickPanelPIP = false;
            _pipTimer.Start();
        }

        private void MouseMove(object sender, MouseEventArgs e)
        {
            if (_renderer == null || _rrOption.FisheyeOption.PresentType != PIP_PRESENT_TYPE ||
                _rrOption.InVPicture.Width == 0 || _rrOption.InVPicture.Height == 0)
            {
                 return;
            }

            // Only a drag that began with an accepted press keeps steering the view.
            if (_bClickPanelPIP)
            {
                PointControlPTZ(e.Location);
            }
        }


        public void ResetBackgroundImage()
        {
            // Makes the next UpdateBackgroundImage rebuild the thumbnail regardless of visibility
            // or mode.
            _pipFirstImg = true;
        }

        public void UpdateBackgroundImage()
        {
            // From another thread the update is queued to the panel's thread with BeginInvoke and
            // runs there later, so the caller does not wait.
            if (_borderPanel.InvokeRequired)
            {
                _borderPanel.BeginInvoke(new MethodInvoker(() =>
                {
                    UpdateBackgroundImage();
                }));
                return;
            }
            if (_pipFirstImg || ((_borderPanel.Visible) && (_rrOption.FisheyeOption.PresentType == PIP_PRESENT_TYPE)))
            {
                // The old image is disposed only after the new one is assigned, so the panel never
                // holds a disposed image; a failed conversion returns null and leaves the
                // background empty.
                Image previous = _borderPanel.BackgroundImage;
                _borderPanel.BackgroundImage = PropertyBitmap_YV12toRGB(PANEL_PIP_WIDTH, PANEL_PIP_HEIGHT);
                previous?.Dispose();
                _pipFirstImg = false;
            }
            else
            {
                // Hidden or out of picture-in-picture mode, no thumbnail is built and the panel
                // stays hidden.
                SetVisible(false);
            }
        }

        private void Paint(object sender, PaintEventArgs e)
        {
            if (!_borderPanel.Visible)
            {
                return;
            }
            if (_renderer == null || _rrOption.FisheyeOption.PresentType != PIP_PRESENT_TYPE ||
                            _rrOption.InVPicture.Width == 0 || _rrOption.InVPicture.Height == 0)
            {
                return;
            }

            // The outline walks the output region's border clockwise with 8 samples per edge, 32
            // points in all: top left to right, right top to bottom, bottom right to left, left
            // bottom to top. For a region 800 wide, stepX = 100, so the top samples x = 0, 100,
            // ..., 700 and the right edge starts at x = 800; the polygon closes back to the first
            // point.
            Graphics g = e.Graphics;
            Point[] pointsPIP = new Point[32];
            int count = 8;
            int roiWidth = (int)(_rrOption.OutRoi.Right - _rrOption.OutRoi.Left);
            int roiHeight = (int)(_rrOption.OutRoi.Bottom - _rrOption.OutRoi.Top);
            int stepX = roiWidth / count;
            int stepY = roiHeight / count;
            Point point;
            for (int i = 0; i < count; i++)
            {
                int x = i * stepX;
                // The renderer returns each sample in input-picture pixels, as the scaling below
                // assumes.
                point = _renderer.UpdatePolygon(x, 0);
                pointsPIP[i] = new Point(point.X, point.Y);
            }

            for (int i = 0; i < count; i++)
            {
                int y = i * stepY;
                point = _renderer.UpdatePolygon(roiWidth, y);
                pointsPIP[i + count] = new Point(point.X, point.Y);
            }

            for (int i = 0; i < count; i++)
            {
                int x = roiWidth - i * stepX;
                point = _renderer.UpdatePolygon(x, roiHeight);
                pointsPIP[i + count * 2] = new Point(point.X, point.Y);
            }

            for (int i = 0; i < count; i++)
            {
                int y = roiHeight - i * stepY;
                point = _renderer.UpdatePolygon(0, y);
                pointsPIP[i + count * 3] = new Point(point.X, point.Y);
            }

            for (int i = 0; i < 32; i++)
            {
                // Scales picture pixels to the panel: X = 960 in a 1920 px wide picture becomes
                // 960 * 120 / 1920 = 60.
                pointsPIP[i].X = pointsPIP[i].X * _borderPanel.Size.Width / (int)_rrOption.InVPicture.Width;
                pointsPIP[i].Y = pointsPIP[i].Y * _borderPanel.Size.Height / (int)_rrOption.InVPicture.Height;
            }
            // Translucent white fill (alpha 120) under a 2 px blue outline; brush and pen are
            // disposed once drawn.
            SolidBrush fillBrush = new SolidBrush(Color.FromArgb(120, 255, 255, 255));
            g.FillPolygon(fillBrush, pointsPIP);

            Pen pen = new Pen(Color.FromArgb(220, 60, 159, 230), 2);
            g.DrawPolygon(pen, pointsPIP);

            pen.Dispose();
            fillBrush.Dispose();
        }

        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// Builds an iDstW by iDstH bitmap of the input picture, scaled to the full width with its
        /// aspect ratio kept and centred vertically.
        /// </summary>
        private Bitmap PropertyBitmap_YV12toRGB(int iDstW, int iDstH)
        {
            try
            {
                int iBytePerPixel_RGB = 3;
                int strideRGB = iDstW * iBytePerPixel_RGB;
                int iMallocSize = (iDstH * iDstW) * iBytePerPixel_RGB;

                // A fresh buffer starts black; pixels outside the picture band are never written,
                // so they keep their earlier buffer contents.
                if (_pipRGBData.Length != iMallocSize)
                {
                    _pipRGBData = new byte[iMallocSize];
                    Array.Clear(_pipRGBData, 0, _pipRGBData.Length);
                }
                lock (_lock)
                {
                    // Without a picture the conversion is skipped and the bitmap is built from the
                    // last converted frame.
                    if (_pipRGBData != null && _rrOption.InVPicture.Width != 0 && _rrOption.InVPicture.Height != 0 && _rrOption.InVPicture.Buffer != IntPtr.Zero)
                    {
                        int width = (int)_rrOption.InVPicture.Width;
                        int height = (int)_rrOption.InVPicture.Height;
                        int stride = (int)_rrOption.InVPicture.Stride;
                        int strideHalf = stride / 2;
                        // The planes follow one another at the stride, as the renderer copies them.
                        int offsetU = height * stride;
                        // Each chroma plane has height/2 rows of stride/2 bytes, a quarter of the
                        // luma plane: for height 1080 and stride 1920 the first starts at
                        // 2,073,600 and the second at 2,592,000.
                        int offsetV = height * stride * 5 / 4;

                        // For 1920 by 1080 into 120 wide, heightYuv420 = 1080 * 120 / 1920 = 67
                        // and topGap = (120 - 67) / 2 = 26, so rows 26 to 92 hold the picture. A
                        // picture taller than wide gives a negative gap and shows only its middle
                        // rows.
                        int heightYuv420 = height * iDstW / width;

                        int topGap = (iDstH - heightYuv420) / 2;

                        unsafe
                        {
                            fixed (byte* pRGBData = _pipRGBData)
                            {
                                byte* buffer = (byte*)_rrOption.InVPicture.Buffer;

                                for (int y = 0; y < iDstH; y++)
                                {
                                    // Rows in the gap map outside the picture, row 25 to -1 * 1080
                                    // / 67 = -16 and row 93 to 67 * 1080 / 67 = 1080, and the
                                    // bounds check skips them.
                                    int srcY = (y - topGap) * height / heightYuv420;
                                    int srcLineY = srcY * stride;
                                    for (int x = 0; x < iDstW; x++)
                                    {
                                        int srcX = x * width / iDstW;
                                        if (srcX < 0 || srcY < 0 || srcX >= width || srcY >= height)
                                        {
                                            continue;
                                        }
                                        int Y = buffer[srcLineY + srcX];
                                        // One chroma sample serves a 2 by 2 block of luma samples.
                                        int U = buffer[offsetU + (srcY / 2) * strideHalf + srcX / 2];
                                        int V = buffer[offsetV + (srcY / 2) * strideHalf + srcX / 2];
                                        int C = Y - 16;
                                        int D = U - 128;
                                        int E = V - 128;

                                        // Integer BT.601 limited-range conversion with
                                        // coefficients scaled by 256: Y = 235 with U = V = 128
                                        // gives C = 219 and R = (298 * 219 + 128) >> 8 = 255,
                                        // white, while Y = 16 gives 0, black.
                                        int R = (298 * C + 409 * E + 128) >> 8;
                                        int G = (298 * C - 100 * D - 208 * E + 128) >> 8;
                                        int B = (298 * C + 516 * D + 128) >> 8;

                                        R = Clamp(R, 0, 255);
                                        G = Clamp(G, 0, 255);
                                        B = Clamp(B, 0, 255);
                                        int index = y * strideRGB + x * iBytePerPixel_RGB;
                                        // Bytes are stored in B, G, R order, the memory layout
                                        // GDI+ uses for 24-bit RGB.
                                        pRGBData[index] = (byte)(B);
                                        pRGBData[index + 1] = (byte)(G);
                                        pRGBData[index + 2] = (byte)(R);
                                    }
                                }
                            }
                        }
                    }
                }

                // The 24-bit rows are copied into a 32-bit bitmap of its own: GDI+ under Mono draws a
                // bitmap made over outside memory, or a copy of one, as black, and a 24-bit
                // background image of the double-buffered panel as black too.
                var bitmap = new Bitmap(iDstW, iDstH);
                System.Drawing.Imaging.BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, iDstW, iDstH), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Copied row by row because the locked bitmap's Stride may be padded beyond
                // strideRGB.
                for (int y = 0; y < iDstH; y++)
                {
                    Marshal.Copy(_pipRGBData, y * strideRGB, bits.Scan0 + y * bits.Stride, strideRGB);
                }
                bitmap.UnlockBits(bits);
                return bitmap;
            }
            catch (Exception ex)
            {
                // Any failure is logged and yields null, which UpdateBackgroundImage assigns as
                // the background.
                EnvironmentManager.Instance.Log(false, Admin.InsightViewerTabPlugin.LOGTAG, string.Format("PropertyBitmap_YV12toRGB {0}", ex));
                return null;
            }
        }
    }
}
