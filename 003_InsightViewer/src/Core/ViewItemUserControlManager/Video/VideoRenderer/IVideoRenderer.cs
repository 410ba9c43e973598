/*
 * Defines what the video view asks of a renderer: binding to a host control, drawing frames and
 * text, drawing video-analytics overlays, and fisheye dewarping with mouse-driven pan, tilt and
 * zoom. Frames arrive through two overloads, one for each source type. Each overlay setter takes a
 * single kind of shape, and a separate call refreshes the overlay bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics; //Trace用
using System.Windows.Forms;
using System.Drawing.Imaging;
using GeneratedGUIDString = System.String;
using MELTALIX.Enhancer;
using MELTALIX.Enhancer.Shapes;
using MELTALIX.Enhancer.Shapes.Shapes;
using MELTALIX.Enhancer.Fisheye;
using static InsightViewer.Core.ViewItemUserControlManager.Video.VideoUtility;
using Newtonsoft.Json.Linq;
using VideoOS.Platform.Live;
using MELTALIX.MIP.Utils;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.UI;

namespace InsightViewer.Core.ViewItemUserControlManager.Video.VideoRenderer
{
    public interface IVideoRenderer
    {
        string CameraName { get; set; }

        /// <summary>
        /// Gives the renderer the control it draws into and the border panel around it.
        /// </summary>
        void Init(System.Windows.Forms.Control ctrl, VideoUtility.BorderPanel borderPanel);
        void Close();

        void SetOutputOptions();

        void SetText(string text, System.Drawing.Color color);
        /// <summary>
        /// Takes frames given as BitmapData together with the window's minimized state.
        /// </summary>
        void RenderImage(VideoOS.Platform.Data.BitmapData bitmapData, bool isWindowMinimized);
        /// <summary>
        /// Takes frames from a live source, with the same minimized flag.
        /// </summary>
        void RenderImage(VideoOS.Platform.Live.LiveSourceBitmapContent liveSourceBitmapContent, bool isWindowMinimized);
        void OneFrameText(string text);
        void Repaint();

        void RepaintVCA();
        void RendererSetVCAOptionSafe(MELTALIX.Enhancer.DllLoader.RendererVCAOption option);
        void RendererSetVCALineDetectionSafe(List<LineDetection> shapes);
        void RendererSetVCAFieldDetectionSafe(List<FieldDetection> shapes);
        void RendererSetVCAExclusiveAreaSafe(List<Polygon> shapes);
        void RendererSetVCAHumanSafe(List<Human> shapes);
        void RendererSetVCAFaceSafe(List<Face> shapes);
        void RendererSetVCAVehicleSafe(List<Vehicle> shapes);
        /// <summary>
        /// Cell motion comes as one object, while the other overlay kinds come as lists.
        /// </summary>
        void RendererSetVCACellMotionSafe(CellMotion shapes);
        void RendererVCAUpdateBitmapSafe();

        void SetFisheyeDewarpType(string dewarpType);
        void SetFisheyeInfo(FisheyeInfo fisheyeInfo);
        /// <summary>
        /// Mouse input arrives as control coordinates, plus the wheel delta or the pressed button.
        /// </summary>
        void SetMouseWheel(int delta, int x, int y);
        void SetMouseDown(MouseButtons button, int x, int y);
        void SetMouseMove(MouseButtons button, int x, int y);
        void SetMouseUp(MouseButtons button, int x, int y);
        void ResetPTZParameters();
        /// <summary>
        /// Together with GetPTZParameters, lets a caller read the current pan, tilt and zoom and
        /// apply it again later.
        /// </summary>
        void SetPTZParameters(FisheyePTZ fisheyePTZ);
        FisheyePTZ GetPTZParameters();
        void ModeChanged();
        void SizeChanged();
        void PanelLostFocus();
    }
}
