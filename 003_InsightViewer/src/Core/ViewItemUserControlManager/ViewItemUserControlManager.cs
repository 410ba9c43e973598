/*
 * Connects a view item's renderer, video sources and VCA metadata. Live and playback frames go to
 * the renderer, live status flags become a colored status text, and metadata XML goes to
 * VCAMetadata, whose option and shape events are fed back into the renderer's VCA setters. The
 * other public methods pass UI actions such as mouse, PTZ, fisheye, selection and mode changes to
 * the matching component. Init must run first, since many calls use the fields without a null
 * check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using InsightViewer.Core.ViewItemUserControlManager.Metadata;
using InsightViewer.Core.ViewItemUserControlManager.Video;
using InsightViewer.Core.ViewItemUserControlManager.Video.VideoRenderer;
using InsightViewer.Core.ViewItemUserControlManager.Video.VideoSource;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using MELTALIX.Enhancer.DllLoader;
using MELTALIX.Enhancer.Fisheye;
using MELTALIX.Enhancer.Shapes;
using MELTALIX.Enhancer.Shapes.Shapes;
using static InsightViewer.Core.ViewItemUserControlManager.Video.VideoUtility;

namespace InsightViewer.Core.ViewItemUserControlManager
{
    public class ViewItemUserControlManager
    {
        /// <summary>
        /// Set by the host through SetWindowState. While true, frames still reach the renderer, but
        /// Repaint here returns at once.
        /// </summary>
        private bool _isWindowMinimized;

        private VideoSourceController _videoSourceController;

        private IVideoRenderer _renderer;

        private VCAMetadata _vcaMetadata;

        private MetadataSource _metadatasource;

        /// <summary>
        /// Imports user32's WindowFromPoint, which returns the handle of the window at a screen
        /// point.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
        private static extern IntPtr WindowFromPoint(Point pt);

        public ViewItemUserControlManager()
        {
        }

        /// <summary>
        /// The renderer is created first, so it already exists when metadata or video callbacks,
        /// subscribed later, call into it.
        /// </summary>
        public void Init(Panel panel, BorderPanel borderPanel)
        {
            _renderer = new EnhanceRenderer();
            _renderer.Init(panel, borderPanel);
            _vcaMetadata = new VCAMetadata();
            // The null check cannot fire here because the object was created on the line above.
            _vcaMetadata?.Init();
            AddVCAMetadataEvent();
            _videoSourceController = new VideoSourceController();
            AddVideoSourceControllerEvent();
            _metadatasource = new MetadataSource();
            _metadatasource.NewMetadataEvent += OnNewMetadataEvent;
        }

        /// <summary>
        /// Unsubscribes from the metadata and video components before closing anything, so no
        /// callback reaches a closed renderer.
        /// </summary>
        public void Close()
        {
            RemoveVCAMetadataEvent();
            RemoveVideoSourceControllerEvent();
            _renderer.Close();
            _videoSourceController?.Close();
            _metadatasource.NewMetadataEvent -= OnNewMetadataEvent;
            _metadatasource?.CloseMetadata();
            _vcaMetadata?.Close();
        }

        private void AddVCAMetadataEvent()
        {
            _vcaMetadata.UpdateVCAOptionEvent += OnUpdateVCAOptionEvent;
            _vcaMetadata.UpdateVCAShapesEvent += OnUpdateVCAShapesEvent;
            _vcaMetadata.RepaintVCATimeoutEvent += OnRepaintVCATimeoutEvent;
        }

        private void AddVideoSourceControllerEvent()
        {
            _videoSourceController.LiveSourceEvent += OnLiveSourceEvent;
            _videoSourceController.LiveStatusEvent += OnLiveStatusEvent;
            _videoSourceController.PlaybackSourceEvent += OnPlaybackSourceEvent;
            _videoSourceController.LiveModeChangedEvent += OnVideoLiveModeChangedEvent;
        }

        private void RemoveVCAMetadataEvent()
        {
            _vcaMetadata.UpdateVCAOptionEvent -= OnUpdateVCAOptionEvent;
            _vcaMetadata.UpdateVCAShapesEvent -= OnUpdateVCAShapesEvent;
            _vcaMetadata.RepaintVCATimeoutEvent -= OnRepaintVCATimeoutEvent;
        }

        private void RemoveVideoSourceControllerEvent()
        {
            _videoSourceController.LiveSourceEvent -= OnLiveSourceEvent;
            _videoSourceController.LiveStatusEvent -= OnLiveStatusEvent;
            _videoSourceController.PlaybackSourceEvent -= OnPlaybackSourceEvent;
            _videoSourceController.LiveModeChangedEvent -= OnVideoLiveModeChangedEvent;
        }

        private void OnLiveSourceEvent(LiveSourceBitmapContent content)
        {
            _renderer.RenderImage(content, _isWindowMinimized);
        }

        /// <summary>
        /// Status text appears only in ClientLive, read from the platform's global mode. In any
        /// other mode a null message clears the overlay. Checks run in order, so Recording|LiveFeed
        /// shows a red Recording. When no branch matches, such as Motion alone, the text is
        /// cleared.
        /// </summary>
        private void OnLiveStatusEvent(TLiveStatusFlags liveStatusFlags)
        {
            string statusMessage = null;
            Color statusColor = Color.White;
            if (EnvironmentManager.Instance.Mode == VideoOS.Platform.Mode.ClientLive)
            {
                if (liveStatusFlags.bLiveStatusRec)
                {
                    statusMessage = "Recording";
                    statusColor = Color.Red;
                }
                else if (liveStatusFlags.bLiveStatusLiveFeed || liveStatusFlags.bLiveStatusNone)
                {
                    // No flags at all also counts as live.
                    statusMessage = "Live";
                    statusColor = Color.Green;
                }
                else if (liveStatusFlags.bLiveStatusOffline || liveStatusFlags.bLiveStatusClientLive)
                {
                    // Covers both a lost camera connection and ClientLiveStopped.
                    statusMessage = "Stopped";
                    statusColor = Color.Yellow;
                }
            }
            _renderer.SetText(statusMessage, statusColor);
        }

        /// <summary>
        /// The frame is rendered before VCAMetadata receives it.
        /// </summary>
        private void OnPlaybackSourceEvent(BitmapData bitmapData)
        {
            _renderer.RenderImage(bitmapData, _isWindowMinimized);
            _vcaMetadata?.ClearPlaybackMetadata(bitmapData);
        }

        private void OnNewMetadataEvent(string xml)
        {
            _vcaMetadata?.ProcessMetadataString(xml);
        }

        private void OnVideoLiveModeChangedEvent(bool isLive)
        {
            _vcaMetadata?.ChangeLiveMetadataClearTimerMode(isLive);
        }

        public void SetVCAProperties(VCAProperty vcaProperty)
        {
            _vcaMetadata?.SetVCAProperties(vcaProperty);
        }

        public void SetVCARule(VCAProperty vcaProperty)
        {
            _vcaMetadata?.SetVCARule(vcaProperty);
        }

        public VCAProperty GetVCAProperties()
        {
            return _vcaMetadata?.GetVCAProperties();
        }

        public void ResetPTZParameters()
        {
            _renderer.ResetPTZParameters();
        }

        public void SetPTZParameters(FisheyePTZ ptzParameters)
        {
            _renderer.SetPTZParameters(ptzParameters);
        }

        public FisheyePTZ GetPTZParameters()
        {
            return _renderer.GetPTZParameters();
        }

        /// <summary>
        /// Awaiting the null that ?. gives for a missing controller throws NullReferenceException,
        /// so this wrapper and the async ones below still need Init.
        /// </summary>
        public async Task StartVideo()
        {
            await _videoSourceController?.StartVideo();
        }

        /// <summary>
        /// A null camera leaves the camera name and video unchanged.
        /// </summary>
        public async Task OpenVideo(Item selectedCamera)
        {
            if (selectedCamera != null)
            {
                _renderer.CameraName = selectedCamera.Name;
                await _videoSourceController?.OpenVideo(selectedCamera);
            }
        }

        public async Task OpenMetadata(Item relatedMetadata)
        {
            if (relatedMetadata != null)
            {
                await _metadatasource?.OpenMetadata(relatedMetadata);
            }
        }

        /// <summary>
        /// Resets VCA state and stops and closes video and metadata before reopening. A null camera
        /// leaves everything closed. Unlike OpenMetadata, relatedMetadata is passed on without a
        /// null check.
        /// </summary>
        public async Task ReopenVideoAndMetadataSources(Item selectedCamera, Item relatedMetadata)
        {
            _vcaMetadata?.ResetParameters();
            _videoSourceController?.StopVideo();
            _videoSourceController?.CloseVideo();
            _metadatasource?.CloseMetadata();
            if (selectedCamera != null)
            {
                _renderer.CameraName = selectedCamera.Name;
                await _videoSourceController?.OpenVideo(selectedCamera);
                await _metadatasource?.OpenMetadata(relatedMetadata);
            }
        }

        public void StopVideo()
        {
            _videoSourceController?.StopVideo();
        }

        public void SetWindowState(bool isWindowMinimized)
        {
            _isWindowMinimized = isWindowMinimized;
        }

        public void ChangeSelected(bool isSelected)
        {
            _videoSourceController?.ChangeSelected(isSelected);
        }

        /// <summary>
        /// Each component learns the new mode before shapes are cleared and video and metadata
        /// stop. Nothing restarts here, so video stays stopped until a later start or open call.
        /// </summary>
        public void ModeChanged(VideoOS.Platform.Mode mode)
        {
            _videoSourceController.ModeChanged(mode);
            _metadatasource.ModeChanged(mode);
            _vcaMetadata.ModeChanged(mode);
            _renderer.ModeChanged();
            ClearAndUpdateMetadataShapes();
            StopVideo();
            StopMetadata();
        }

        public void HandleControlSizeChanged()
        {
            _renderer.SizeChanged();
        }

        /// <summary>
        /// Skipped while minimized, because the renderer draws straight to the control.
        /// </summary>
        public void Repaint()
        {
            if (_isWindowMinimized)
                return;
            _renderer.Repaint();
        }

        public void OnDisconnectedEvent()
        {
            _renderer.OneFrameText("Connection lost to server ...");
        }

        public async Task StartMetadata()
        {
            // Checks for null explicitly, since awaiting a null task would throw.
            if (_metadatasource != null)
                await _metadatasource?.StartMetadata();
        }

        public void StopMetadata()
        {
            _metadatasource?.StopMetadata();
        }

        /// <summary>
        /// Resets VCA parameters, then pushes the shapes and the display option to the renderer
        /// again.
        /// </summary>
        public void UpdateVCADisplay()
        {
            _vcaMetadata?.ResetParameters();
            _vcaMetadata?.UpdateShapesToRenderer(false);
            _vcaMetadata?.UpdateVCAOptionToRenderer();
        }

        public void ClearAndUpdateMetadataShapes()
        {
            _vcaMetadata?.ClearMetadataAll();

            _vcaMetadata?.ProcessMetadataString("");
            _vcaMetadata?.UpdateShapesToRenderer(false);
        }

        /// <summary>
        /// Stores the display settings and pushes the option to the renderer. The repaint after it
        /// is skipped while minimized.
        /// </summary>
        public void UpdateVCADisplay(Dictionary<string, bool> settings)
        {
            _vcaMetadata?.SetVCADisplayDict(settings);
            _vcaMetadata?.UpdateVCAOptionToRenderer();
            Repaint();
        }
        
        public Dictionary<string, bool> GetVCADisplayDict()
        {
            return _vcaMetadata?.GetVCADisplayDict();
        }
        /// <summary>
        /// Acts only when the option changed. It then sends the option and all seven shape sets and
        /// rebuilds the VCA bitmap once at the end.
        /// </summary>
        private void OnUpdateVCAOptionEvent(VCAShape vcaShape)
        {
            if (vcaShape.VCAOptionChanged)
            {
                _renderer.RendererSetVCAOptionSafe(vcaShape.VCAOption);

                _renderer.RendererSetVCALineDetectionSafe(vcaShape.LineDetectionShapes);
                _renderer.RendererSetVCAFieldDetectionSafe(vcaShape.FieldDetectionShapes);
                _renderer.RendererSetVCAExclusiveAreaSafe(vcaShape.ExclusiveAreaShapes);
                _renderer.RendererSetVCAHumanSafe(vcaShape.HumanShapes);
                _renderer.RendererSetVCAFaceSafe(vcaShape.FaceShapes);
                _renderer.RendererSetVCAVehicleSafe(vcaShape.VehicleShapes);
                _renderer.RendererSetVCACellMotionSafe(vcaShape.CellMotionShapes);
                _renderer.RendererVCAUpdateBitmapSafe();
            }
        }

        /// <summary>
        /// Rule shapes follow RuleChanged, and object shapes are sent only when the metadata is
        /// complete. The bitmap is rebuilt whenever either flag is set and repainted only when
        /// repaint is true. Example: RuleChanged false, MetaDataChanged true, IsMetaDataCompleted
        /// false sends no shapes but still rebuilds the bitmap.
        /// </summary>
        private void OnUpdateVCAShapesEvent(VCAShape vcaShape, bool repaint)
        {
            var hasChanged = vcaShape.RuleChanged || vcaShape.MetaDataChanged;
            if (vcaShape.RuleChanged)
            {
                _renderer.RendererSetVCALineDetectionSafe(vcaShape.LineDetectionShapes);
                _renderer.RendererSetVCAFieldDetectionSafe(vcaShape.FieldDetectionShapes);
                _renderer.RendererSetVCAExclusiveAreaSafe(vcaShape.ExclusiveAreaShapes);
            }

            if (vcaShape.MetaDataChanged && vcaShape.IsMetaDataCompleted)
            {
                _renderer.RendererSetVCAHumanSafe(vcaShape.HumanShapes);
                _renderer.RendererSetVCAFaceSafe(vcaShape.FaceShapes);
                _renderer.RendererSetVCAVehicleSafe(vcaShape.VehicleShapes);
                _renderer.RendererSetVCACellMotionSafe(vcaShape.CellMotionShapes);
            }

            if (hasChanged)
            {
                _renderer.RendererVCAUpdateBitmapSafe();
                if (repaint)
                {
                    _renderer.RepaintVCA();
                }
            }
        }

        /// <summary>
        /// Sends only line and field detection shapes again, then repaints through Repaint, which
        /// does nothing while minimized.
        /// </summary>
        private void OnRepaintVCATimeoutEvent(VCAShape vcaShape)
        {
            _renderer.RendererSetVCALineDetectionSafe(vcaShape.LineDetectionShapes);
            _renderer.RendererSetVCAFieldDetectionSafe(vcaShape.FieldDetectionShapes);
            _renderer.RendererVCAUpdateBitmapSafe();
            Repaint();
        }

        public void SetFisheyeDewarpType(string dewarpType)
        {
            _renderer.SetFisheyeDewarpType(dewarpType);
        }

        public void SetFisheyeInfo(FisheyeInfo fisheyeInfo)
        {
            _renderer.SetFisheyeInfo(fisheyeInfo);
        }

        /// <summary>
        /// Panel coordinates are passed on unchanged, and the mouse methods below do the same.
        /// </summary>
        public void MouseWheel(int delta, int pointx, int pointy)
        {
            _renderer.SetMouseWheel(delta, pointx, pointy);
        }

        public void MouseDown(MouseButtons button, int pointx, int pointy)
        {
            _renderer.SetMouseDown(button, pointx, pointy);
        }


        public void MouseMove(MouseButtons button, int pointx, int pointy)
        {
            _renderer.SetMouseMove(button, pointx, pointy);
        }

        public void MouseUp(MouseButtons button, int pointx, int pointy)
        {
            _renderer.SetMouseUp(button, pointx, pointy);
        }

        public void PanelLostFocus()
        {
            _renderer.PanelLostFocus();
        }
    }
}
