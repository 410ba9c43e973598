/*
 * Properties panel where the user picks the camera for the view item. Init shows the stored
 * camera's name on the button and disables the button while the client is offline. A click opens a
 * camera-only item picker and stores an accepted pick on the view item manager.
 */
using InsightViewer.Core;
using System.Windows;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.UI;

namespace InsightViewer.Client
{
    /// <summary>
    /// Interaction logic for InsightViewerPropertiesWpfUserControl.xaml
    /// </summary>
    public partial class InsightViewerPropertiesWpfUserControl : PropertiesWpfUserControl
    {
        private InsightViewerViewItemManager _viewItemManager;

        public InsightViewerPropertiesWpfUserControl(InsightViewerViewItemManager viewItemManager)
        {
            this._viewItemManager = viewItemManager;

            InitializeComponent();
        }

        public override void Init()
        {
            if (_viewItemManager.SelectedCamera != null)
            {
                SelectCameraButton.Content = _viewItemManager.SelectedCamera.Name;
            }

            // In offline mode no picker can open, so the stored selection cannot change from this
            // panel.
            SelectCameraButton.IsEnabled = !EnvironmentManager.Instance.SmartClientInOfflineMode;
        }

        public override void Close()
        {
        }
        
        private void SelectCameraClick(object sender, RoutedEventArgs e)
        {
            ItemPickerForm f = new ItemPickerForm();
            f.KindFilter = Kind.Camera;
            f.AutoAccept = true;
            f.Init();
            // Cancelling the dialog leaves both the stored camera and the button text unchanged.
            if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // A pick that is not a Meltalix camera is ignored, so the earlier selection stays.
                if (f.SelectedItem != null && InsightViewerCommon.IsMeltalixCamera(f.SelectedItem))
                {
                    _viewItemManager.SelectedCamera = f.SelectedItem;
                    SelectCameraButton.Content = _viewItemManager.SelectedCamera.Name;
                }
            }
            // The picker is disposed on both the OK and the cancel path.
            f.Dispose();
        }
    }
}
