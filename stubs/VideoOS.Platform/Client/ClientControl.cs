// Stand-in for the host SDK (VideoOS.Platform.ClientControl): the Smart Client's UI thread, its
// image viewers and its built-in workspaces.
using System;
using System.Windows.Forms;
using VideoOS.Platform.Client;

namespace VideoOS.Platform
{
    public delegate void NewImageViewerControlHandler(ImageViewerAddOn imageViewerAddOn);

    /// <summary>
    /// The Smart Client seen from a plug-in.
    /// </summary>
    public partial class ClientControl
    {
        /// <summary>
        /// The view item property under which the host keeps a view item's camera.
        /// </summary>
        public static string EmbeddedCameraFQIDProperty = "EmbeddedCameraFQID";

        public static Guid LiveBuildInWorkSpaceId = new Guid("2d3d9a11-0b23-4a43-a5b1-6b2e7a3f0001");

        public static Guid PlaybackBuildInWorkSpaceId = new Guid("2d3d9a11-0b23-4a43-a5b1-6b2e7a3f0002");

        public static ClientControl Instance { get; } = new ClientControl();

        /// <summary>
        /// Raised by the host for each image viewer it opens.
        /// </summary>
        public event NewImageViewerControlHandler NewImageViewerControlEvent;

        /// <summary>
        /// A control of the host's UI thread; the host sets it when its window opens.
        /// </summary>
        public Control UiThreadControl { get; set; }

        /// <summary>
        /// Runs the action on the UI thread and returns when it is done.
        /// </summary>
        public void CallOnUiThread(Action action)
        {
            Control control = UiThreadControl;
            if (control != null && control.IsHandleCreated && control.InvokeRequired)
            {
                control.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Tells the plug-ins about a new image viewer.
        /// </summary>
        public void OnNewImageViewerControl(ImageViewerAddOn imageViewerAddOn)
        {
            NewImageViewerControlEvent?.Invoke(imageViewerAddOn);
        }
    }
}
