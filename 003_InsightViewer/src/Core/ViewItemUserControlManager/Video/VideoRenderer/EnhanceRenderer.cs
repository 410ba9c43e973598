/*
 * Renders YV12 video frames through a native renderer, adding fisheye dewarping, PTZ, a
 * picture-in-picture panel and VCA overlays. Init builds the memory manager, renderer, PTZ
 * controller and PIP panel on a Windows Forms control, then sizes the output picture to that
 * control. Each frame goes through SetInputOptions, which reallocates the internal YUV buffer when
 * the frame size changes, is copied into that buffer, and is drawn with OneFrame unless the window
 * is minimized. All settings live in _rrOption; before each SetOptionSafe push, a Flags value is
 * set that differs by the kind of change. One lock, shared with the PTZ controller and PIP panel,
 * serializes renderer calls and buffer swaps.
 */
using System;
using System.Collections.Generic;
using MELTALIX.Enhancer.DllLoader;
using VideoOS.Platform.Live;
using VideoOS.Platform;
using System.Windows.Forms;
using System.Drawing;
using MELTALIX.Enhancer.Shapes;
using static InsightViewer.Core.ViewItemUserControlManager.Video.VideoUtility;
using Shapes = MELTALIX.Enhancer.Shapes.Shapes;
using VideoOS.Platform.Data;
using InsightViewer.Core.ViewItemUserControlManager.Control;
using MELTALIX.Enhancer.Fisheye;

namespace InsightViewer.Core.ViewItemUserControlManager.Video.VideoRenderer
{
    public class EnhanceRenderer : IVideoRenderer
    {
        /// <summary>
        /// Allocates, copies into and frees both native picture buffers.
        /// </summary>
        private MManager _mmanager;
        private Renderer _renderer;
        private RendererOption _rrOption;
        /// <summary>
        /// Internal copy of the latest input frame. It stays zero until the first nonzero frame
        /// size arrives and is sized stride*height*3/2.
        /// </summary>
        private nint _yuvBuffer = IntPtr.Zero;
        private System.Windows.Forms.Control _ctrl;
        private PIPPanel _pipPanel;
        /// <summary>
        /// Handed to PTZController and PIPPanel in Init, so their renderer access is serialized
        /// with this class's.
        /// </summary>
        private readonly object _lock = new object();
        private PTZController _ptzController;
        /// <summary>
        /// Starts non-null; SetFisheyeInfo may replace it with null, which makes UpdateFisheyeFOV
        /// return early.
        /// </summary>
        private FisheyeInfo _fisheyeInfo = new FisheyeInfo();
        private string _cameraName = string.Empty;
        public string CameraName { get => _cameraName; set => _cameraName = value; }

        public EnhanceRenderer()
        {

        }

        /// <summary>
        /// Must run before any other member. Many members dereference _pipPanel and _renderer
        /// without a null check. _rrOption is handed to the panel here, and later changes reach the
        /// panel through UpdateRendererOption in SetOptionSafe.
        /// </summary>
        public void Init(System.Windows.Forms.Control ctrl, BorderPanel borderPanel)
        {
            _ctrl = ctrl;
            _mmanager = new MManager();
            _renderer = new Renderer(_ctrl, true);
            _ptzController = new PTZController(_renderer, _lock);
            _pipPanel = new PIPPanel(ctrl, borderPanel, _renderer, _rrOption,_lock);
            _pipPanel.Init();
            _pipPanel.SetPanTiltZoom += OnSetPanTiltZoom;
            _pipPanel.RendererOneFrame += OneFrame;
            // If the control has zero width or height at this point, no output buffer is allocated
            // yet.
            SetOutputOptions();
        }

        /// <summary>
        /// The whole teardown holds the lock so no render can use a buffer while it is freed.
        /// Handlers come off first so the panel cannot trigger OneFrame or PTZ changes during
        /// teardown.
        /// </summary>
        public void Close()
        {
            lock(_lock)
            {
                _pipPanel.SetPanTiltZoom -= OnSetPanTiltZoom;
                _pipPanel.RendererOneFrame -= OneFrame;
                _pipPanel.Close();
                ReleaseInternalYUVBuffer();
                ReleaseOutputBuffer();
                _renderer.Dispose();
                _mmanager.Dispose();
            }
        }

        /// <summary>
        /// Non-YV12 frames, and frames with a zero width, height or stride, are ignored, and every
        /// exception is swallowed. The copy also runs when minimized, so the internal buffer always
        /// holds the latest frame for Repaint.
        /// </summary>
        public void RenderImage(BitmapData bitmapData, bool isWindowMinimized)
        {
            try
            {
                if (bitmapData.Format == BitmapFormat.YV12)
                {
                    int inputWidth = bitmapData.GetPlaneWidth(0);
                    int inputHeight = bitmapData.GetPlaneHeight(0);
                    int inputStride = bitmapData.GetPlaneStride(0);

                    if (inputWidth != 0 && inputHeight != 0 && inputStride != 0)
                    {
                        // May reallocate the internal buffer, so this must run before the copy.
                        SetInputOptions(inputWidth, inputHeight, inputStride);

                        CopyContentBuffer(bitmapData.GetPlanePointer(0), bitmapData.GetPlanePointer(1), bitmapData.GetPlanePointer(2),
                                             bitmapData.GetPlaneStride(0), bitmapData.GetPlaneStride(1), bitmapData.GetPlaneStride(2));

                        if (!isWindowMinimized)
                        {
                            OneFrame();
                            _pipPanel.UpdateBackgroundImage();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Same path as the BitmapData overload, for live source content.
        /// </summary>
        public void RenderImage(LiveSourceBitmapContent liveSourceBitmapContent, bool isWindowMinimized)
        {
            try
            {
                if (liveSourceBitmapContent.Format == BitmapFormat.YV12)
                {
                    int inputWidth = liveSourceBitmapContent.GetPlaneWidth(0);
                    int inputHeight = liveSourceBitmapContent.GetPlaneHeight(0);
                    int inputStride = liveSourceBitmapContent.GetPlaneStride(0);

                    if (inputWidth != 0 && inputHeight != 0 && inputStride != 0)
                    {
                        SetInputOptions(inputWidth, inputHeight, inputStride);

                        CopyContentBuffer(liveSourceBitmapContent.GetPlanePointer(0), liveSourceBitmapContent.GetPlanePointer(1), liveSourceBitmapContent.GetPlanePointer(2),
                                             liveSourceBitmapContent.GetPlaneStride(0), liveSourceBitmapContent.GetPlaneStride(1), liveSourceBitmapContent.GetPlaneStride(2));                        

                        if (!isWindowMinimized)
                        {
                            OneFrame();
                            _pipPanel.UpdateBackgroundImage();
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Redraws from the internal buffer; no new frame is needed.
        /// </summary>
        public void Repaint()
        {
            OneFrame();
        }

        /// <summary>
        /// Redraws only for present type 6, which ConvertToInternalDewarpType maps from the
        /// original (non-dewarped) view.
        /// </summary>
        public void RepaintVCA()
        {
            if (6u == _rrOption.FisheyeOption.PresentType)
            {
                OneFrame();
            }
        }

        /// <summary>
        /// Draws with the given text in place of the camera name that OneFrame uses.
        /// </summary>
        public void OneFrameText(string text)
        {
            lock (_lock)
            {
                _renderer?.OneFrame(text);
            }
        }

        private void OneFrame()
        {
            lock (_lock)
            {
                _renderer?.OneFrame(_cameraName);
            }
        }

        /// <summary>
        /// Only width and height are compared. For example, 1920x1080 followed by 1280x720 rebuilds
        /// the buffer, while a repeated 1920x1080 does nothing.
        /// </summary>
        private void SetInputOptions(int inputWidth, int inputHeight, int inputStride)
        {
            if (inputWidth != _rrOption.InVPicture.Width || inputHeight != _rrOption.InVPicture.Height)
            {
                // Order matters: the header sets the stride and height the allocation is sized
                // from, and the new pointer must be pushed before FOV and PTZ are recomputed. The
                // three steps hold the lock together, so no render sees the new size with the old
                // buffer.
                lock (_lock)
                {
                    SetInVPictureHeader(inputWidth, inputHeight, inputStride);
                    AllocateInternalBuffers();
                    SetInVPictureBuffer(_yuvBuffer);
                }
                // FOV and PTZ are updated outside this lock; each pushes options through
                // SetOptionSafe, which takes the lock itself.
                UpdateFisheyeFOV();
                SetPTZParametersInternal();
            }
        }

        /// <summary>
        /// Returns before the first frame has set a size, and when no fisheye info is set.
        /// </summary>
        private void UpdateFisheyeFOV()
        {
            if(_rrOption.InVPicture.Width == 0 || _rrOption.InVPicture.Height == 0 || _fisheyeInfo == null)
            {
                return;
            }

            // Integer division, so the rescale runs only when height is at least width but less
            // than twice it. 1080/1920 is 0 and skips; 1920/1920 is 1 and runs.
            if (1 == _rrOption.InVPicture.Height / _rrOption.InVPicture.Width)
            {
                // Scales from fisheye-info image coordinates to the frame, multiplying before
                // dividing to keep integer precision. For example, FOVCenterX 1000 on ImageWidth
                // 2000 with a 1000-wide frame gives 500.
                _rrOption.FisheyeOption.FOVCenter.X = (_fisheyeInfo.FOVCenterX * (int)_rrOption.InVPicture.Width) / _fisheyeInfo.ImageWidth;
                _rrOption.FisheyeOption.FOVCenter.Y = (_fisheyeInfo.FOVCenterY * (int)_rrOption.InVPicture.Height) / _fisheyeInfo.ImageHeight;
                _rrOption.FisheyeOption.FOVRadius = (uint)((_fisheyeInfo.FOVRadius * (int)_rrOption.InVPicture.Width) / _fisheyeInfo.ImageWidth);
            }
            // Set whether or not the rescale ran, so the current FOV values are sent either way.
            _rrOption.FisheyeOption.Flags |= 6u;
                        
            _rrOption.FisheyeOption.MountType = ConvertToInternalMountType(_fisheyeInfo.MountType);
            _rrOption.FisheyeOption.Flags |= 8u;
            // The overall Flags is replaced, not ORed, so this push carries only the fisheye
            // marker.
            _rrOption.Flags = 256u;
            SetOptionSafe();
        }

        /// <summary>
        /// Format 0 is the only format that AllocateInternalBuffers and CopyContentBuffer act on.
        /// </summary>
        private void SetInVPictureHeader(int inputWidth, int inputHeight, int inputStride)
        {
            _rrOption.InVPicture.Width = (uint)inputWidth;
            _rrOption.InVPicture.Height = (uint)inputHeight;
            _rrOption.InVPicture.Stride = (uint)inputStride;
            _rrOption.InVPicture.Format = 0u;

            _rrOption.Flags = 1u;
            SetOptionSafe();
        }

        /// <summary>
        /// Copies only when the input format is 0. The lock keeps SetInputOptions from swapping the
        /// buffer mid-copy.
        /// </summary>
        private void CopyContentBuffer(nint ptrY, nint ptrU, nint ptrV,int strideY, int strideU, int strideV)
        {
            try
            {
                if (0u == _rrOption.InVPicture.Format)
                {
                    lock (_lock)
                    {
                        ReloadYV12(ptrY, ptrU, ptrV, strideY, strideU, strideV);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// A zero pointer throws. A pointer equal to the current one skips the push, so an
        /// unchanged buffer is not sent again.
        /// </summary>
        private void SetInVPictureBuffer(nint buffer)
        {
            if (IntPtr.Zero != buffer)
            {
                if (buffer != _rrOption.InVPicture.Buffer)
                {

                    _rrOption.InVPicture.Buffer = buffer;
                    _rrOption.Flags = 2u;
                    SetOptionSafe();
                }
            }
            else
            {
                throw new ArgumentNullException("The input buffer can not be null.");
            }
        }

        /// <summary>
        /// Also clears InVPicture.Buffer, which makes the mouse handlers' buffer checks fail until
        /// a new frame arrives.
        /// </summary>
        private unsafe void ReleaseInternalYUVBuffer()
        {
            if (IntPtr.Zero != _yuvBuffer)
            {
                _mmanager.FreeMemory(((IntPtr)_yuvBuffer).ToPointer());

                _yuvBuffer = IntPtr.Zero;
                _rrOption.InVPicture.Buffer = _yuvBuffer;
            }
        }
        /// <summary>
        /// The size is the Y plane (stride*height) plus two quarter-size chroma planes. For
        /// example, stride 1920 and height 1080 give 2,073,600*3/2 = 3,110,400 bytes.
        /// </summary>
        private unsafe void ReallocInternalYUVBuffer()
        {
            if (IntPtr.Zero != _yuvBuffer)
            {
                _mmanager.FreeMemory(((IntPtr)_yuvBuffer).ToPointer());
            }
            _yuvBuffer = (IntPtr)(_mmanager.AllocMemory(((int)(_rrOption.InVPicture.Stride * _rrOption.InVPicture.Height) * 3) >> 1));
        }

        /// <summary>
        /// Called inside SetInputOptions' lock; Monitor locks are re-entrant on the same thread, so
        /// nesting is allowed.
        /// </summary>
        private void AllocateInternalBuffers()
        {
            if (0u == _rrOption.InVPicture.Format)
            {
                lock (_lock)
                {
                    ReallocInternalYUVBuffer();
                }
            }
        }

        /// <summary>
        /// Packs the three source planes contiguously: plane 0 at offset 0, plane 1 at sizeY, plane
        /// 2 at sizeY*5/4. For example, at 1920x1080 with stride 1920 the offsets are 0, 2,073,600
        /// and 2,592,000. A zero source pointer, or a missing internal buffer, copies nothing and
        /// raises nothing.
        /// </summary>
        private unsafe void ReloadYV12(nint ptrY, nint ptrU, nint ptrV,int strideY,int strideU,int strideV)
        {
            try
            {
                if (IntPtr.Zero != ptrY && IntPtr.Zero != ptrU && IntPtr.Zero != ptrV
                    && IntPtr.Zero != _yuvBuffer)
                {
                    byte*[] srcPads = new byte*[3] { (byte*)ptrY, (byte*)ptrU, (byte*)ptrV };
                    byte*[] dstPads = new byte*[3];

                    byte* ptr = (byte*)_yuvBuffer;
                    int sizeY = (int)(_rrOption.InVPicture.Stride * _rrOption.InVPicture.Height);
                    int offsetV = (sizeY * 5) >> 2;

                    dstPads[0] = ptr;
                    dstPads[1] = ptr + sizeY;
                    dstPads[2] = ptr + offsetV;

                    int dstStride = (int)_rrOption.InVPicture.Stride;
                    Size sz = new Size((int)_rrOption.InVPicture.Width, (int)_rrOption.InVPicture.Height);
                    uint flag = (int)MemoryCopyFlag.MEMORY_COPY_FLAG_NONE;

                    _mmanager.CopyMemoryManagedByte(dstPads[0], dstStride, srcPads[0],strideY, sz.Width, sz.Height, flag);

                    // The chroma planes are half size in both directions with half the stride,
                    // e.g. 960x540 at stride 960. An odd width is truncated by the shift.
                    dstStride >>= 1;
                    sz.Width >>= 1;
                    sz.Height >>= 1;
                    _mmanager.CopyMemoryManagedByte(dstPads[1], dstStride, srcPads[1],strideU , sz.Width, sz.Height, flag);
                    _mmanager.CopyMemoryManagedByte(dstPads[2], dstStride, srcPads[2],strideV , sz.Width, sz.Height, flag);
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Pushes the same settings to the renderer and the PIP panel under the lock. _pipPanel is
        /// not null-checked, so this requires Init.
        /// </summary>
        private void SetOptionSafe()
        {
            lock (_lock)
            {
                _renderer?.SetOption(_rrOption);
                _pipPanel.UpdateRendererOption(_rrOption);
            }
        }

        public void RendererSetVCAOptionSafe(RendererVCAOption option)
        {
            lock (_lock)
            {
                _renderer?.SetVCAOption(option);
            }
        }

        /// <summary>
        /// Each VCA setter converts its shapes and applies them under the lock, and does nothing
        /// when there is no renderer.
        /// </summary>
        public void RendererSetVCALineDetectionSafe(List<Shapes.LineDetection> shapes)
        {
            lock (_lock)
            {
                if (null != _renderer)
                {
                    List<RendererVCALineDetection> rendererVCALineDetection = MELTALIX.Enhancer.Shapes.ShapesConverter.ConvertLineDetection(shapes);
                    _renderer.SetVCALineDetection(rendererVCALineDetection);
                }
            }
        }

        public void RendererSetVCAFieldDetectionSafe(List<Shapes.FieldDetection> shapes)
        {
            lock (_lock)
            {
                if (null != _renderer)
                {
                    // _renderer is passed by ref, so the converter receives the field itself, not
                    // a copy of the reference.
                    MELTALIX.Enhancer.Shapes.ShapesConverter.ConvertFieldDetection(shapes, ref _renderer);
                }
            }
        }


        public void RendererSetVCAExclusiveAreaSafe(List<Shapes.Polygon> shapes)
        {
            lock (_lock)
            {
                if (null != _renderer)
                {
                    MELTALIX.Enhancer.Shapes.ShapesConverter.ConvertExclusiveArea(shapes, ref _renderer);
                }
            }
        }

        public void RendererSetVCAHumanSafe(List<Shapes.Human> shapes)
        {
            lock (_lock)
            {
                if (null != _renderer)
                {
                    MELTALIX.Enhancer.Shapes.ShapesConverter.ConvertHuman(shapes, ref _renderer);
                }
            }
        }

        public void RendererSetVCAFaceSafe(List<Shapes.Face> shapes)
        {
            lock (_lock)
            {
                if (null != _renderer)
                {
                    List<RendererVCAFace> rendererVCAFace = MELTALIX.Enhancer.Shapes.ShapesConverter.ConvertFace(shapes);
                    _renderer.SetVCAFace(rendererVCAFace);
                }
            }
        }

        public void RendererSetVCAVehicleSafe(List<Shapes.Vehicle> shapes)
        {
            lock (_lock)
            {
                if (null != _renderer)
                {
                    MELTALIX.Enhancer.Shapes.ShapesConverter.ConvertVehicle(shapes, ref _renderer);
                }
            }
        }

        public void RendererSetVCACellMotionSafe(Shapes.CellMotion shapes)
        {
            lock (_lock)
            {
                if (null != _renderer)
                {
                    RendererVCACellMotion rendererVCACellMotion = MELTALIX.Enhancer.Shapes.ShapesConverter.ConvertCellMotion(shapes);
                    _renderer.SetVCACellMotion(rendererVCACellMotion);
                }
            }
        }

        /// <summary>
        /// Done under the lock, like the VCA setters.
        /// </summary>
        public void RendererVCAUpdateBitmapSafe()
        {
            lock (_lock)
            {
                _renderer?.VcaUpdateBitmap();
            }
        }

        public void SetText(string text, Color color)
        {
            lock (_lock)
            {
                _renderer?.SetLiveStatusText(text, ConvertToRendererVTextColor(color));
            }
        }

        /// <summary>
        /// Matches on Color.Name only. Red, Green and Yellow map to their own values; White, any
        /// other name, and unnamed ARGB colors (whose Name is a hex string) all give white.
        /// </summary>
        RendererVTextColor ConvertToRendererVTextColor(Color color)
        {
            switch (color.Name)
            {
                case "Red":
                    return RendererVTextColor.VAL_RRENDERER_VTEXT_COLOR_RED;
                case "Green":
                    return RendererVTextColor.VAL_RRENDERER_VTEXT_COLOR_GREEN;
                case "Yellow":
                    return RendererVTextColor.VAL_RRENDERER_VTEXT_COLOR_YELLOW;
                case "White":
                    return RendererVTextColor.VAL_RRENDERER_VTEXT_COLOR_WHITE;
                default:
                    return RendererVTextColor.VAL_RRENDERER_VTEXT_COLOR_WHITE;
            }
        }

        /// <summary>
        /// Throws when there is no control, i.e. before Init. A zero-size control leaves the output
        /// picture unchanged. SetOutVPicture's SetOptionSafe re-enters the lock already held here.
        /// </summary>
        public void SetOutputOptions()
        {
            try
            {
                if (_ctrl == null)
                {
                    throw new ArgumentNullException("Control cannot be null.");
                }

                lock (_lock)
                {
                    int outputWidth = _ctrl.Width;
                    int outputHeight = _ctrl.Height;

                    if (outputWidth != 0 && outputHeight != 0)
                    {
                        SetOutVPicture(outputWidth, outputHeight);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Zeroing the field makes a second release a no-op.
        /// </summary>
        private unsafe void ReleaseOutputBuffer()
        {
            if (IntPtr.Zero != _rrOption.OutVPicture.Buffer)
            {
                _mmanager.FreeMemory(_rrOption.OutVPicture.Buffer.ToPointer());
                _rrOption.OutVPicture.Buffer = IntPtr.Zero;
            }
        }
        /// <summary>
        /// Fills the whole buffer with 128, then the Y plane alone with 0, giving a black YUV
        /// picture until the first render. Reversing the two fills would leave the Y plane at 128.
        /// </summary>
        private unsafe void ReallocOutputBuffer()
        {
            uint sizeY = _rrOption.OutVPicture.Stride * _rrOption.OutVPicture.Height;
            uint size = ((sizeY) * 3) >> 1;
            if (IntPtr.Zero != _rrOption.OutVPicture.Buffer)
            {
                _mmanager.FreeMemory(_rrOption.OutVPicture.Buffer.ToPointer());
            }
            _rrOption.OutVPicture.Buffer = (IntPtr)(_mmanager.AllocMemory((int)size));

            //inital buffer for start
            byte* ptr = (byte*)_rrOption.OutVPicture.Buffer;
            _mmanager.SetMemoryByte(128, ptr, (int)size);
            _mmanager.SetMemoryByte(0, ptr, (int)sizeY);
        }

        /// <summary>
        /// Odd sizes are rounded up to even so the half-size chroma planes are whole: 641x481
        /// becomes 642x482. The comparison uses the rounded values, so a resize from 641 to 642
        /// changes nothing.
        /// </summary>
        private void SetOutVPicture(int width, int height)
        {
            width = width + (width % 2);
            height = height + (height % 2);

            if (width != _rrOption.OutVPicture.Width || height != _rrOption.OutVPicture.Height)
            {
                if (null != _renderer && null != _ctrl)
                {
                    _rrOption.OutVPicture.Width = (uint)width;
                    _rrOption.OutVPicture.Height = (uint)height;
                    // The output stride equals the rounded width, matching the size computed in
                    // ReallocOutputBuffer.
                    _rrOption.OutVPicture.Stride = (uint)width;
                    _rrOption.OutVPicture.Format = 0u;

                    ReallocOutputBuffer();

                    // The ROI is the control's own client rectangle, not the rounded size.
                    _rrOption.OutRoi = _ctrl.ClientRectangle;
                    _rrOption.Flags = 28u;

                    SetOptionSafe();

                    Size outputSize = new Size(width, height);
                    // VCA overlays are given the rounded output size.
                    _renderer.VcaSetOutputSize(outputSize);
                }
            }
        }
        /// <summary>
        /// Any string not in DewarpTypeStr maps to 6, the same as the original view.
        /// </summary>
        public void SetFisheyeDewarpType(string dewarpType)
        {
            _rrOption.FisheyeOption.PresentType = ConvertToInternalDewarpType(dewarpType);
            SetFisheyeDewarpTypeInternal();
        }
        /// <summary>
        /// For types other than 6, the fisheye Flags are replaced with 16, dropping earlier bits,
        /// and then 1 is added. For type 6, earlier bits are kept and 1 is added. bEnable is 0 only
        /// for type 6.
        /// </summary>
        private void SetFisheyeDewarpTypeInternal()
        {
            if (6u != _rrOption.FisheyeOption.PresentType)
            {
                _rrOption.FisheyeOption.Flags = 16u;
            }

            _rrOption.FisheyeOption.bEnable = (uint)((6u == _rrOption.FisheyeOption.PresentType) ? 0 : 1);
            _rrOption.FisheyeOption.Flags |= 1u;
            _rrOption.Flags = 256u;
            SetOptionSafe();
        }

        uint ConvertToInternalDewarpType(string dewarpType)
        {
            switch (dewarpType)
            {
                case DewarpTypeStr.DewarpTypeOriginal:
                    return 6u;
                case DewarpTypeStr.DewarpTypeRegion:
                    return 0u;
                case DewarpTypeStr.DewarpTypePanorama:
                    return 1u;
                case DewarpTypeStr.DewarpTypeDualPanorama:
                    return 2u;
                default:
                    return 6u;
            }
        }

        /// <summary>
        /// Unknown or null mount types map to 0, the same as "Wall".
        /// </summary>
        uint ConvertToInternalMountType(string mountType)
        {
            switch (mountType)
            {
                case "Wall":
                    return 0u;
                case "Ceiling":
                    return 1u;
                case "Floor":
                    return 2u;
                default:
                    return 0u;
            }
        }

        /// <summary>
        /// Info that is null or not fisheye is still stored. Because UpdateFisheyeFOV checks only
        /// for null, it applies the stored info on the next frame-size change. The renderer is
        /// asked for the extended model name first and falls back to the plain model name if that
        /// is rejected.
        /// </summary>
        public void SetFisheyeInfo(FisheyeInfo fisheyeInfo)
        {
            _fisheyeInfo = fisheyeInfo;

            if (_fisheyeInfo != null && _fisheyeInfo.IsFisheye)
            {
                if(!_renderer.SetModelName(fisheyeInfo.ExtendedModelName))
                {
                    _renderer.SetModelName(fisheyeInfo.ModelName);
                }
                UpdateFisheyeFOV();
            }
        }
        /// <summary>
        /// Pauses the PIP timer and shows the panel for the duration, then restarts the timer. Zoom
        /// applies only for present type 0 and only once both input and output buffers exist. A
        /// redraw happens only when the renderer reports a change.
        /// </summary>
        public void SetMouseWheel(int delta, int x, int y)
        {
            _pipPanel.TimerStop();
            _pipPanel.SetVisible(true);

            if (IntPtr.Zero != _rrOption.InVPicture.Buffer && IntPtr.Zero != _rrOption.OutVPicture.Buffer)
            {
                if (0u == _rrOption.FisheyeOption.PresentType
                  && _renderer.SetMouseWheel(delta))
                {
                    OneFrame();
                    _pipPanel.Refresh();
                }
            }
            _pipPanel.TimerStart();
        }
        /// <summary>
        /// Stops the PIP timer and shows the panel; SetMouseUp restarts the timer.
        /// </summary>
        public void SetMouseDown(MouseButtons button, int x, int y)
        {
            _pipPanel.TimerStop();
            _pipPanel.SetVisible(true);

            _renderer?.SetMouseDown(x, y);
        }
        /// <summary>
        /// Ignored for present types 6 and 3 and before both buffers exist. Only a left-button drag
        /// moves the view. The panel refreshes even when the renderer reports no change.
        /// </summary>
        public void SetMouseMove(MouseButtons button, int x, int y)
        {
            if (6u == _rrOption.FisheyeOption.PresentType
                || 3u == _rrOption.FisheyeOption.PresentType)
            {
                return;
            }

            if (IntPtr.Zero == _rrOption.InVPicture.Buffer || IntPtr.Zero == _rrOption.OutVPicture.Buffer)
            {
                return;
            }

            if (MouseButtons.Left == button)
            {
                if (_renderer.SetMouseMove(x, y))
                {
                    OneFrame();
                }
                _pipPanel.Refresh();
            }
        }
        public void SetMouseUp(MouseButtons button, int x, int y)
        {
            _pipPanel.TimerStart();

            _renderer?.SetMouseUp(x, y);
        }
        public void ResetPTZParameters()
        {
            _ptzController.ResetPTZParameters();
        }

        /// <summary>
        /// Converts the panel's renderer PTZ into FisheyePTZ so panel-driven moves follow the same
        /// path as external SetPTZParameters calls.
        /// </summary>
        private void OnSetPanTiltZoom(RendererFisheyePTZ rendererFisheyePTZ)
        {
            FisheyePTZ ptz = new FisheyePTZ { Pan = rendererFisheyePTZ.Pan, Tilt = rendererFisheyePTZ.Tilt, Zoom = rendererFisheyePTZ.Zoom };
            SetPTZParameters(ptz);
        }

        public void SetPTZParameters(FisheyePTZ fisheyePTZ)
        {
            _ptzController.SetPTZParameters(fisheyePTZ);
        }

        /// <summary>
        /// Runs after each frame-size change so the PTZ state is reapplied to the new input
        /// geometry.
        /// </summary>
        private void SetPTZParametersInternal()
        {
            _ptzController.SetPTZParametersInternal();
        }

        public FisheyePTZ GetPTZParameters()
        {
            return _ptzController.GetPTZParameters();
        }

        /// <summary>
        /// Clears the PIP background and hides the panel, so stale content from the previous mode
        /// is not shown.
        /// </summary>
        public void ModeChanged()
        {
            _pipPanel.ResetBackgroundImage();
            _pipPanel.SetVisible(false);
        }

        /// <summary>
        /// The output is resized before the panel moves to the new control size, and the final
        /// OneFrame draws into the new buffer.
        /// </summary>
        public void SizeChanged()
        {
            SetOutputOptions();
            _pipPanel.UpdateLocation(_ctrl.Size);
            _pipPanel.Refresh();
            OneFrame();
        }

        public void PanelLostFocus()
        {
            _pipPanel.SetVisible(false);
        }
    }
}
