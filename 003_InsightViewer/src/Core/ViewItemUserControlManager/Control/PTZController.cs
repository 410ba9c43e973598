using MELTALIX.Enhancer.DllLoader;
using static InsightViewer.Core.ViewItemUserControlManager.Video.VideoUtility;

namespace InsightViewer.Core.ViewItemUserControlManager.Control
{
    /// <summary>
    /// Keeps the view's pan, tilt and zoom and hands them to the renderer under the renderer's
    /// lock. The wanted values are kept so that they can be given again when the renderer's input
    /// picture is made anew.
    /// </summary>
    public class PTZController
    {
        private readonly Renderer _renderer;
        private readonly object _lock;
        private FisheyePTZ _ptz;

        public PTZController(Renderer renderer, object rendererLock)
        {
            _renderer = renderer;
            _lock = rendererLock;
        }

        /// <summary>
        /// Null keeps the renderer's current view.
        /// </summary>
        public void SetPTZParameters(FisheyePTZ ptz)
        {
            _ptz = ptz;
            SetPTZParametersInternal();
        }

        /// <summary>
        /// Gives the kept values to the renderer again.
        /// </summary>
        public void SetPTZParametersInternal()
        {
            if (_ptz == null)
            {
                return;
            }
            lock (_lock)
            {
                _renderer.SetPanTiltZoom(new RendererFisheyePTZ { Pan = _ptz.Pan, Tilt = _ptz.Tilt, Zoom = _ptz.Zoom });
            }
        }

        /// <summary>
        /// The renderer's current view, with the drags, wheel turns and picture-in-picture clicks
        /// made since it was set.
        /// </summary>
        public FisheyePTZ GetPTZParameters()
        {
            RendererFisheyePTZ ptz;
            lock (_lock)
            {
                ptz = _renderer.GetPanTiltZoom();
            }
            return new FisheyePTZ { Pan = ptz.Pan, Tilt = ptz.Tilt, Zoom = ptz.Zoom };
        }

        /// <summary>
        /// Back to the default view: looking along the lens axis, not zoomed.
        /// </summary>
        public void ResetPTZParameters()
        {
            _ptz = null;
            lock (_lock)
            {
                _renderer.ResetPanTiltZoom();
            }
        }
    }
}
