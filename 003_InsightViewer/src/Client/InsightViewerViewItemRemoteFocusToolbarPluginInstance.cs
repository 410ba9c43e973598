/*
 * Adds an optical zoom and focus entry to a view item's toolbar. The entry stays hidden until a
 * SetRemoteFocusVisibility message carrying a bool arrives for its view item. Each generated
 * control gets a new view model, seeded with the last zoom and focus speeds. Changes to the view
 * model's speeds and motor commands are posted as messages tagged with the view item's FQID.
 * Posted speeds are also remembered, so a control generated later starts from them.
 */
using System.ComponentModel;

using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;

using InsightViewer.Core;
using InsightViewer.Core.RemoteFocus;
using static InsightViewer.Core.InsightViewerCommon;

namespace InsightViewer.Client
{
    class InsightViewerViewItemRemoteFocusToolbarPluginInstance : ViewItemToolbarPluginInstance
    {
        private Item _viewItemInstance;
        private Item _window;
        private object _objMsgReceiver;
        private RemoteFocusToolbarViewModel _remoteFocusToolbarViewModel;
        /// <summary>
        /// Starting speeds, replaced by each speed the user posts, and used to seed every new view
        /// model.
        /// </summary>
        private int _zoomSpeed = 4;
        private int _focusSpeed = 6;
        public override void Init(VideoOS.Platform.Item viewItemInstance, VideoOS.Platform.Item window)
        {
            _viewItemInstance = viewItemInstance;
            _window = window;

            Icon = Properties.Resources.btn_cell_remoteFocus_opticalZoom_selected;
            Visible = false;
            Title = "Optical zoom settings";
            Tooltip = "Optical zoom";

            _objMsgReceiver = EnvironmentManager.Instance.RegisterReceiver(
                new MessageReceiver(SetRemoteFocusVisibilityHandler),
                new MessageIdFilter(InsightViewerMessageId.SetRemoteFocusVisibility));
        }

        private object SetRemoteFocusVisibilityHandler(Message message, FQID destination, FQID sender)
        {
            if (_viewItemInstance != null && _window != null && _viewItemInstance.FQID.EqualGuids(message.RelatedFQID))
            {
                var data = message.Data;

                // Data that is not a bool leaves visibility unchanged.
                if (data is bool)
                {
                    Visible = (bool)data;
                }
            }

            return null;
        }

        public override ToolbarPluginWpfUserControl GenerateWpfUserControl()
        {
            InsightViewerRemoteFocusToolbarPluginWpfUserControl userControl =
                new InsightViewerRemoteFocusToolbarPluginWpfUserControl();
            // Each call creates a new view model and makes it the one that Close releases.
            _remoteFocusToolbarViewModel = new RemoteFocusToolbarViewModel();
            _remoteFocusToolbarViewModel.ZoomSpeed = _zoomSpeed;
            _remoteFocusToolbarViewModel.FocusSpeed = _focusSpeed;
            _remoteFocusToolbarViewModel.RemoteFocusChangedAction += NotifyRemoteFocusMotorChanged;
            _remoteFocusToolbarViewModel.PropertyChanged += OnRemoteFocusPropertyChanged;
            userControl.RemoteFocusToolbarView.DataContext = _remoteFocusToolbarViewModel;
            return userControl;
        }

        public override void Close()
        {
            EnvironmentManager.Instance.UnRegisterReceiver(_objMsgReceiver);
            _objMsgReceiver = null;
            // A null check is needed because Close can run before any control has been generated.
            if (_remoteFocusToolbarViewModel != null)
            {
                _remoteFocusToolbarViewModel.RemoteFocusChangedAction -= NotifyRemoteFocusMotorChanged;
                _remoteFocusToolbarViewModel.PropertyChanged -= OnRemoteFocusPropertyChanged;
                _remoteFocusToolbarViewModel = null;
            }
        }

        private void OnRemoteFocusPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the two speed properties are forwarded; changes to any other property are
            // ignored.
            if (e.PropertyName == "ZoomSpeed")
            {
                NotifyZoomSpeedChanged(_remoteFocusToolbarViewModel.ZoomSpeed);
            }
            else if (e.PropertyName == "FocusSpeed")
            {
                NotifyFocusSpeedChanged(_remoteFocusToolbarViewModel.FocusSpeed);
            }
        }

        private void NotifyRemoteFocusMotorChanged(string remoteFocusType)
        {
            // The motor command string is passed through as it is, and receivers match it by the
            // view item FQID.
            Message RemoteFocusMotorChangedMessage = new Message(InsightViewerMessageId.RemoteFocusMotorChanged, _viewItemInstance.FQID)
            {
                Data = remoteFocusType,
            };
            EnvironmentManager.Instance.PostMessage(RemoteFocusMotorChangedMessage);
        }

        private void NotifyZoomSpeedChanged(int zoomSpeed)
        {
            // The speed is stored before posting, so the next GenerateWpfUserControl seeds the
            // view model with this value.
            _zoomSpeed = zoomSpeed;
            Message ZoomSpeedChangedMessage = new Message(InsightViewerMessageId.RemoteFocusZoomSpeedChanged, _viewItemInstance.FQID)
            {
                Data = _zoomSpeed
            };
            EnvironmentManager.Instance.PostMessage(ZoomSpeedChangedMessage);
        }

        private void NotifyFocusSpeedChanged(int focusSpeed)
        {
            // Stored for the same reason: the next generated view model starts at the last focus
            // speed posted.
            _focusSpeed = focusSpeed;
            Message FocusSpeedChangedMessage = new Message(InsightViewerMessageId.RemoteFocusFocusSpeedChanged, _viewItemInstance.FQID)
            {
                Data = _focusSpeed
            };
            EnvironmentManager.Instance.PostMessage(FocusSpeedChangedMessage);
        }
    }
}
