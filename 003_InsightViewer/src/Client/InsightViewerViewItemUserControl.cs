/*
 * Shows one camera's video and metadata inside a Smart Client view item. A
 * ViewItemUserControlManager draws into a docked full-size panel and a picture-in-picture panel,
 * and this control keeps it in step with separate toolbars through platform messages. Init
 * subscribes to the view item manager's events and the message bus, builds the control manager,
 * applies stored VCA, PTZ and fisheye settings, starts the remote focus command object for the
 * target camera, and opens video and then metadata. Close takes these down again and writes the
 * settings back. Toolbar messages are matched against this instance's FQID, and panel mouse input
 * is forwarded for PTZ.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using static InsightViewer.Core.InsightViewerCommon;
using InsightViewer.Core.ViewItemUserControlManager;
using InsightViewer.Core;
using MELTALIX.Enhancer.Fisheye;
using static InsightViewer.Core.ViewItemUserControlManager.Video.VideoUtility;
using MELTALIX.MIP.Utils.DriverCommand;
using Message = VideoOS.Platform.Messaging.Message;

namespace InsightViewer.Client
{
    /// <summary>
    /// The platform constructs this control, calls Init, and calls Close when the view item is
    /// removed. The message handlers are registered in Init, so they only run after it. The panel
    /// paint and size handlers can run earlier, so they use null-conditional calls.
    /// </summary>
    public class InsightViewerViewItemUserControl : ViewItemUserControl
    {
        #region Variables
        /// <summary>
        /// Holds the selected camera, related metadata, dewarp type, fisheye info and the stored
        /// VCA and PTZ properties. Values are read from it on load and written back to it on Close
        /// and on mode changes.
        /// </summary>
        private InsightViewerViewItemManager _viewItemManager;
        private ViewItemUserControlManager _viewItemUserControlManager;
        /// <summary>
        /// Keeps the objects returned by RegisterReceiver so that exactly those can be
        /// unregistered. The list is cleared afterwards, so a second removal does nothing.
        /// </summary>
        private readonly List<object> _messageReceivers = new List<object>();
        /// <summary>
        /// The camera currently shown. UpdateTargetCam compares it with the manager's
        /// SelectedCamera to detect a camera change.
        /// </summary>
        private Item _targetCamera;
        /// <summary>
        /// Created in InitRemoteFocusCgiDriverCommand and set to null in
        /// CloseRemoteFocusCgiDriverCommand. The remote focus handlers use it directly, so they
        /// expect to run between those two calls.
        /// </summary>
        private RemoteFocusCgiDriverCmder _remoteFocusCgiDriverCmder;
        private System.ComponentModel.IContainer components;
        private Panel panel;
        /// <summary>
        /// Added to Controls before panel, so it is in front of the docked panel in WinForms
        /// z-order.
        /// </summary>
        private BorderPanel panelPIP;
        #endregion

        /// <summary>
        /// The subscription is made here, before Init, so it can fire before the control manager
        /// exists. Close removes it.
        /// </summary>
        public InsightViewerViewItemUserControl(InsightViewerViewItemManager viewItemManager)
        {
            _viewItemManager = viewItemManager;
            _viewItemManager.PropertiesLoadedEvent += OnPropertiesLoadedEvent;

            InitializeComponent();
        }

        /// <summary>
        /// This is async void, so the platform does not wait for the video to open. Parameters are
        /// loaded here only when properties are already loaded and a camera is selected; otherwise
        /// OnPropertiesLoadedEvent loads them later. Video is opened before metadata.
        /// </summary>
        public override async void Init()
        {
            SetUpApplicationEventListeners();
            SetUpCommunication();

            // Storing the camera here lets a later UpdateTargetCam call treat the same camera as
            // unchanged.
            _targetCamera = _viewItemManager.SelectedCamera;
            _viewItemUserControlManager = new ViewItemUserControlManager();
            _viewItemUserControlManager.Init(panel, panelPIP);
            // The size and current client mode are applied before any parameters or sources, so
            // the renderer starts with the panel's dimensions and the active mode.
            _viewItemUserControlManager?.HandleControlSizeChanged();
            _viewItemUserControlManager?.ModeChanged(EnvironmentManager.Instance.Mode);
            if (_viewItemManager.IsPropertiesLoaded && _targetCamera != null)
            {
                LoadViewItemMgrParameters();
            }

            // The remote focus toolbar is told to hide before the command object starts. A later
            // driver response can then show it.
            SendRemoteFocusVisibilityToRemoteFocusToolbar(false);
            InitRemoteFocusCgiDriverCommand();
            await _viewItemUserControlManager.OpenVideo(_viewItemManager.SelectedCamera);
            await _viewItemUserControlManager.OpenMetadata(_viewItemManager.RelatedMetadata);
        }

        /// <summary>
        /// The subscriptions are removed first so that no handler runs during teardown. Settings
        /// are saved while the control manager still holds them, and the control manager is closed
        /// last.
        /// </summary>
        public override void Close()
        {
            _viewItemManager.PropertiesLoadedEvent -= OnPropertiesLoadedEvent;
            RemoveApplicationEventListeners();
            RemoveCommunication();
            SaveViewItemMgrParameters();
            CloseRemoteFocusCgiDriverCommand();
            _viewItemUserControlManager.Close();
        }

        /// <summary>
        /// Each receiver is kept in _messageReceivers for removal. Two filters use string message
        /// IDs for Smart Client indications; the rest use typed IDs.
        /// </summary>
        private void SetUpApplicationEventListeners()
        {
            _viewItemManager.PropertyChangedEvent += ViewItemManagerPropertyChangedEvent;
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(
                new MessageReceiver(ThemeChangedIndicationHandler),
                new MessageIdFilter(MessageId.SmartClient.ThemeChangedIndication)));
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(
                new MessageReceiver(OnModeChangedIndication),
                new MessageIdFilter(MessageId.System.ModeChangedIndication)));
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(
                new MessageReceiver(OnToolbarDewarpTypeChanged),
                new MessageIdFilter(InsightViewerMessageId.SelectedDewarpTypeChanged)));
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(
                new MessageReceiver(OnRemoteFocusChanged),
                new MessageIdFilter(InsightViewerMessageId.RemoteFocusMotorChanged)));
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(
                new MessageReceiver(OnZoomSpeedChanged),
                new MessageIdFilter(InsightViewerMessageId.RemoteFocusZoomSpeedChanged)));
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(
                new MessageReceiver(OnFocusSpeedChanged),
                new MessageIdFilter(InsightViewerMessageId.RemoteFocusFocusSpeedChanged)));
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(
                new MessageReceiver(OnWindowStateChangedIndication),
                new MessageIdFilter("SmartClient.WindowStateChangedIndication")));
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(
                new MessageReceiver(OnVCADisplaySettingsChanged),
                new MessageIdFilter(InsightViewerMessageId.VCADisplaySettingsChanged)));
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(
                new MessageReceiver(OnSelectedViewItemChangedIndication),
                new MessageIdFilter("SmartClient.SelectedViewItemChangedIndication")));
        }

        /// <summary>
        /// Fisheye info changes arrive as a direct event from ViewItemCommunication, not through
        /// the message bus. When that object is null, this control receives no fisheye updates.
        /// </summary>
        private void SetUpCommunication()
        {
            if (_viewItemManager.ViewItemCommunication != null)
            {
                _viewItemManager.ViewItemCommunication.FisheyeInfoChangedEvent += OnFisheyeInfoChangedIndication;
            }
        }

        private void RemoveApplicationEventListeners()
        {
            foreach (var receiver in _messageReceivers)
            {
                EnvironmentManager.Instance.UnRegisterReceiver(receiver);
            }

            _messageReceivers.Clear();
            _viewItemManager.PropertyChangedEvent -= ViewItemManagerPropertyChangedEvent;
        }

        private void RemoveCommunication()
        {
            if (_viewItemManager.ViewItemCommunication != null)
            {
                _viewItemManager.ViewItemCommunication.FisheyeInfoChangedEvent -= OnFisheyeInfoChangedIndication;
            }
        }

        /// <summary>
        /// Posts visibility, dewarp type and mount type to the fisheye toolbar, addressed by this
        /// instance's FQID. Visibility is false when FisheyeInfo is null. Any exception in the
        /// lookup or posting is caught and ignored, so nothing is posted in that case.
        /// </summary>
        private void SendToolbarInfoToFisheyeToolBar()
        {
            try
            {
                // ObjectIdString is parsed as an integer position in the window's child list. For
                // example, "2" selects the third child.
                Item viewItemInstance = (WindowInformation.ViewAndLayoutItem as Item).GetChildren()[int.Parse(_viewItemManager.FQID.ObjectIdString)];
                var toolbarInfo = new FisheyeToolbarInfo
                {
                    ViewItemInstanceFQID = viewItemInstance.FQID,
                    IsVisible = _viewItemManager.FisheyeInfo?.IsFisheye ?? false,
                    DewarpType = _viewItemManager?.DewarpType,
                    MountType = _viewItemManager.FisheyeInfo?.MountType
                };
                var message = new Message(InsightViewerMessageId.SetFisheyeToolbarInfo, viewItemInstance.FQID, toolbarInfo);
                EnvironmentManager.Instance.PostMessage(message);
            }
            catch (Exception)
            {
            }
            
        }

        #region Message Handling

        // We're trying to find our ViewItemUserControl in the list of children viewitems of the main window
        private object OnToolbarDewarpTypeChanged(Message message, FQID dest, FQID sender)
        {
            Item viewItemInstance = (WindowInformation.ViewAndLayoutItem as Item).GetChildren()[int.Parse(_viewItemManager.FQID.ObjectIdString)];

            // Only a message whose RelatedFQID GUIDs match this instance is acted on.
            if (viewItemInstance.FQID.EqualGuids(message.RelatedFQID))
            {
                FisheyeToolbarInfo info = message.Data as FisheyeToolbarInfo;
                if (info != null)
                {
                    // The new dewarp type is stored first so that SetRendererFisheyeDewarpType
                    // reads it. The PTZ reset values are then saved back before the repaint.
                    _viewItemManager.DewarpType = info.DewarpType;
                    SetRendererFisheyeDewarpType();
                    ResetPTZParameters();
                    _viewItemUserControlManager.Repaint();
                }
            }

            return null;
        }

        /// <summary>
        /// The response handler is attached before Init and Start, so a visibility response raised
        /// while starting still reaches the toolbar.
        /// </summary>
        private void InitRemoteFocusCgiDriverCommand()
        {
            _remoteFocusCgiDriverCmder = new RemoteFocusCgiDriverCmder();
            _remoteFocusCgiDriverCmder.OnRemoteFocusVisibilityResponse += RemoteFocusCgiDriverHandler;
            _remoteFocusCgiDriverCmder.Init();
            _remoteFocusCgiDriverCmder.Start(_targetCamera);
        }

        /// <summary>
        /// Called only from Close. It detaches the handler before closing so that no response
        /// arrives on a closing object.
        /// </summary>
        private void CloseRemoteFocusCgiDriverCommand()
        {
            _remoteFocusCgiDriverCmder.OnRemoteFocusVisibilityResponse -= RemoteFocusCgiDriverHandler;
            _remoteFocusCgiDriverCmder.Close();
            _remoteFocusCgiDriverCmder = null;
        }

        private void RemoteFocusCgiDriverHandler(Item item, bool isVisible)
        {
            SendRemoteFocusVisibilityToRemoteFocusToolbar(isVisible);
        }

        /// <summary>
        /// Posts the visibility flag to the remote focus toolbar with this instance's FQID as the
        /// related FQID. Init and camera changes send false first.
        /// </summary>
        private void SendRemoteFocusVisibilityToRemoteFocusToolbar(bool isVisible)
        {
            Item viewItemInstance = (WindowInformation.ViewAndLayoutItem as Item).GetChildren()[int.Parse(_viewItemManager.FQID.ObjectIdString)];
            _viewItemUserControlManager.GetVCADisplayDict();

            var message = new Message(InsightViewerMessageId.SetRemoteFocusVisibility, viewItemInstance.FQID, isVisible);
            EnvironmentManager.Instance.PostMessage(message);
        }

        /// <summary>
        /// The message data is expected to be a motor name string; any other type is ignored. The
        /// name is passed along with the target camera to GetRemoteFocusCgiParam.
        /// </summary>
        private object OnRemoteFocusChanged(Message message, FQID dest, FQID sender)
        {
            Item viewItemInstance = (WindowInformation.ViewAndLayoutItem as Item).GetChildren()[int.Parse(_viewItemManager.FQID.ObjectIdString)];
            if (viewItemInstance.FQID.EqualGuids(message.RelatedFQID))
            {
                string motor = message.Data as string;
                if (motor != null)
                {
                    _remoteFocusCgiDriverCmder.GetRemoteFocusCgiParam(_targetCamera, motor);
                }
            }

            return null;
        }

        /// <summary>
        /// Only a boxed int is accepted. For example, Data of 5 sets ZoomSpeed to 5, while Data of
        /// "5" is ignored.
        /// </summary>
        private object OnZoomSpeedChanged(Message message, FQID dest, FQID sender)
        {
            Item viewItemInstance = (WindowInformation.ViewAndLayoutItem as Item).GetChildren()[int.Parse(_viewItemManager.FQID.ObjectIdString)];
            if (viewItemInstance.FQID.EqualGuids(message.RelatedFQID))
            {
                var data = message.Data;
                if (data is int)
                {
                    _remoteFocusCgiDriverCmder.ZoomSpeed = (int)data;
                }
            }

            return null;
        }

        /// <summary>
        /// Same rule as OnZoomSpeedChanged, applied to FocusSpeed.
        /// </summary>
        private object OnFocusSpeedChanged(Message message, FQID dest, FQID sender)
        {
            Item viewItemInstance = (WindowInformation.ViewAndLayoutItem as Item).GetChildren()[int.Parse(_viewItemManager.FQID.ObjectIdString)];
            if (viewItemInstance.FQID.EqualGuids(message.RelatedFQID))
            {
                var data = message.Data;
                if (data is int)
                {
                    _remoteFocusCgiDriverCmder.FocusSpeed = (int)data;
                }
            }

            return null;
        }

        /// <summary>
        /// Posts two messages with no destination. The first carries the current VCA display flags
        /// with the instance and window FQIDs; the second carries the current dewarp type with the
        /// instance FQID.
        /// </summary>
        private void SendVCASettingsToVCAToolbar()
        {
            Item viewItemInstance = (WindowInformation.ViewAndLayoutItem as Item).GetChildren()[int.Parse(_viewItemManager.FQID.ObjectIdString)];
            Dictionary<string, bool> vcaDisplay = _viewItemUserControlManager.GetVCADisplayDict();

            var settingsMessage = new Message(InsightViewerMessageId.SetVCADisplaySettings)
            {
                Data = new VCASettingsMessageData
                {
                    Settings = vcaDisplay,
                    ViewItemInstanceFQID = viewItemInstance.FQID,
                    WindowFQID = WindowInformation.Window.FQID
                }
            };
            EnvironmentManager.Instance.PostMessage(settingsMessage);

            var dewarpTypeMessage = new Message(InsightViewerMessageId.UpdateVCADewarpType)
            {
                Data = new VCADewarpTypeMessageData
                {
                    DewarpType = _viewItemManager.DewarpType,
                    ViewItemInstanceFQID = viewItemInstance.FQID
                }
            };
            EnvironmentManager.Instance.PostMessage(dewarpTypeMessage);
        }

        #endregion

        #region Visual Event Handling
        /// <summary>
        /// A left click goes to the base class through FireClickEvent. A right click raises
        /// RightClickEvent with the mouse arguments. Other buttons are ignored.
        /// </summary>
        private void ViewItemUserControlMouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                FireClickEvent();
            }
            else if (e.Button == MouseButtons.Right)
            {
                FireRightClickEvent(e);
            }
        }

        private void ViewItemUserControlMouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                FireDoubleClickEvent();
            }
        }

        public event EventHandler RightClickEvent;
        /// <summary>
        /// Passes the original MouseEventArgs as EventArgs, so subscribers can cast it back to read
        /// the position.
        /// </summary>
        protected virtual void FireRightClickEvent(EventArgs e)
        {
            RightClickEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Size and paint events can come from the panel before Init has created the control
        /// manager, hence the null-conditional calls.
        /// </summary>
        private void OnPanelSizeChanged(object sender, EventArgs e)
        {
            _viewItemUserControlManager?.HandleControlSizeChanged();
        }

        private void OnPanelPaint(object sender, PaintEventArgs e)
        {
            _viewItemUserControlManager?.Repaint();
        }
        #endregion

        #region VCA Functions
        /// <summary>
        /// Resets PTZ in the control manager, then copies the reset values into FisheyePTZProperty
        /// so the stored property matches what is shown.
        /// </summary>
        private void ResetPTZParameters()
        {
            _viewItemUserControlManager.ResetPTZParameters();
            _viewItemManager.FisheyePTZProperty = _viewItemUserControlManager.GetPTZParameters();
        }
        /// <summary>
        /// Manager properties are refreshed from the tab plugin first. Then VCA and PTZ go to the
        /// control manager and the dewarp type and fisheye info go to the renderer. The toolbars
        /// are told last, so their messages carry the refreshed values.
        /// </summary>
        private void LoadViewItemMgrParameters()
        {
            _viewItemManager.UpdatePropertyFromTabPlugin();
            _viewItemUserControlManager.SetVCAProperties(_viewItemManager.VCAProperty);
            _viewItemUserControlManager.SetPTZParameters(_viewItemManager.FisheyePTZProperty);
            SetRendererFisheyeDewarpType();
            SetRendererFisheyeInfo();
            SendVCASettingsToVCAToolbar();
            SendToolbarInfoToFisheyeToolBar();
        }

        /// <summary>
        /// Copies the camera, VCA and PTZ state into the view item manager. The dewarp type and
        /// fisheye info are not written here.
        /// </summary>
        private void SaveViewItemMgrParameters()
        {
            _viewItemManager.SelectedCamera = _targetCamera;
            _viewItemManager.VCAProperty = _viewItemUserControlManager.GetVCAProperties();
            _viewItemManager.FisheyePTZProperty = _viewItemUserControlManager.GetPTZParameters();
        }
        #endregion

        #region Application Event Handling
        /// <summary>
        /// Acts only when UpdateTargetCam reports a new camera. Remote focus restarts for that
        /// camera with the toolbar hidden. When properties are loaded, the dewarp type returns to
        /// original and PTZ is reset. Finally the video and metadata sources are reopened.
        /// </summary>
        private async void ViewItemManagerPropertyChangedEvent(object sender, EventArgs e)
        {
            if (UpdateTargetCam())
            {
                SendRemoteFocusVisibilityToRemoteFocusToolbar(false);
                _remoteFocusCgiDriverCmder.Start(_targetCamera);

                _viewItemUserControlManager.UpdateVCADisplay();
                if (_viewItemManager.IsPropertiesLoaded)
                {
                    _viewItemManager.DewarpType = DewarpTypeStr.DewarpTypeOriginal;
                    _viewItemUserControlManager.SetFisheyeDewarpType(_viewItemManager.DewarpType);
                    ResetPTZParameters();
                }
                SendVCASettingsToVCAToolbar();
                await _viewItemUserControlManager.ReopenVideoAndMetadataSources(_viewItemManager.SelectedCamera, _viewItemManager.RelatedMetadata);
            }
        }

        /// <summary>
        /// Returns true only when a camera is selected and either no target is set or the FQIDs
        /// differ; in that case the selection becomes the new target. A null selection leaves the
        /// target unchanged and returns false.
        /// </summary>
        private bool UpdateTargetCam()
        {
            bool updated = false;

            if (_viewItemManager.SelectedCamera == null)
            {
                return updated;
            }

            if (_targetCamera == null ||
                _targetCamera.FQID != _viewItemManager.SelectedCamera.FQID)
            {
                _targetCamera = _viewItemManager.SelectedCamera;
                updated = true;
            }
            return updated;
        }

        /// <summary>
        /// Reacts only when the fisheye info concerns the selected camera, matched by GUIDs on
        /// RelatedFQID.
        /// </summary>
        private void OnFisheyeInfoChangedIndication(Message message)
        {
            if (_viewItemManager.SelectedCamera != null && _viewItemManager.SelectedCamera.FQID.EqualGuids(message.RelatedFQID))
            {
                // Properties are refreshed before anything is sent, so the toolbar and renderer
                // receive the new fisheye info.
                _viewItemManager.UpdatePropertyFromTabPlugin();
                SendToolbarInfoToFisheyeToolBar();
                SetRendererFisheyeDewarpType();
                SetRendererFisheyeInfo();
                SendVCASettingsToVCAToolbar();
            }
        }

        private void SetRendererFisheyeDewarpType()
        {
            _viewItemUserControlManager.SetFisheyeDewarpType(_viewItemManager.DewarpType);
        }

        private void SetRendererFisheyeInfo()
        {
            _viewItemUserControlManager.SetFisheyeInfo(_viewItemManager.FisheyeInfo);
            
        }

        private void OnPropertiesLoadedEvent()
        {
            // Before Init there is no control manager yet; Init then loads the parameters itself.
            if (_viewItemUserControlManager == null)
            {
                return;
            }
            LoadViewItemMgrParameters();
            if (_viewItemManager.SelectedCamera != null)
            {
                SendToolbarInfoToFisheyeToolBar();
            }
        }

        /// <summary>
        /// Every instance receives each selection change. The instance whose ObjectId matches
        /// becomes selected, and all others deselect.
        /// </summary>
        private object OnSelectedViewItemChangedIndication(Message message, FQID destination, FQID source)
        {
            Item viewItemInstance = (WindowInformation.ViewAndLayoutItem as Item).GetChildren()[int.Parse(_viewItemManager.FQID.ObjectIdString)];
            if (message.RelatedFQID.ObjectId == viewItemInstance.FQID.ObjectId)
            {
                _viewItemUserControlManager.ChangeSelected(true);
            }
            else
            {
                _viewItemUserControlManager.ChangeSelected(false);
            }

            return null;
        }

        private object ThemeChangedIndicationHandler(Message message, FQID destination, FQID source)
        {
            // refresh color theme for the view item
            Selected = Selected;

            return null;
        }

        /// <summary>
        /// This handler returns a Task, which the message bus receives as its result, so the steps
        /// after the first await finish later. VCA properties are captured before the control
        /// manager changes mode.
        /// </summary>
        private async Task<object> OnModeChangedIndication(Message message, FQID destination, FQID source)
        {
            _viewItemManager.VCAProperty = _viewItemUserControlManager.GetVCAProperties();

            // The message data must be a Mode value; the cast throws for anything else.
            var mode = (Mode)message.Data;
            _viewItemUserControlManager.ModeChanged(mode);
            await _viewItemUserControlManager.StartVideo();
            await _viewItemUserControlManager.StartMetadata();

            // In ClientSetup or Alert the captured properties are applied as a VCA rule. In any
            // other mode the current parameters are saved to the manager.
            if (mode == Mode.ClientSetup || mode == Mode.Alert)
            {
                _viewItemUserControlManager.SetVCARule(_viewItemManager.VCAProperty);
            }
            else
            {
                SaveViewItemMgrParameters();
            }

            if (_viewItemManager.SelectedCamera != null)
            {
                if (mode == Mode.ClientSetup || mode == Mode.Alert)
                {
                    _viewItemManager.UpdatePropertyFromTabPlugin();
                    SendToolbarInfoToFisheyeToolBar();
                    SetRendererFisheyeDewarpType();
                    SetRendererFisheyeInfo();
                }
            }

            return null;
        }

        /// <summary>
        /// MaximizeWindow and RestoreWindow both pass false, and MinimizeWindow passes true. Other
        /// strings and non-string data are ignored.
        /// </summary>
        private object OnWindowStateChangedIndication(Message message, FQID destination, FQID source)
        {
            if (message.Data is string data)
            {
                switch (data)
                {
                    case "MaximizeWindow":
                    case "RestoreWindow":
                        _viewItemUserControlManager.SetWindowState(false);
                        break;
                    case "MinimizeWindow":
                        _viewItemUserControlManager.SetWindowState(true);
                        break;
                }
            }

            return null;
        }

        private object OnVCADisplaySettingsChanged(Message message, FQID destination, FQID source)
        {
            Item viewItemInstance = (WindowInformation.ViewAndLayoutItem as Item).GetChildren()[int.Parse(_viewItemManager.FQID.ObjectIdString)];
            VCASettingsMessageData data = message.Data as VCASettingsMessageData;
            if (data != null)
            {
                // A null instance FQID or window FQID acts as a wildcard. For example, data
                // carrying only Settings is applied by every instance that receives it.
                if (data.ViewItemInstanceFQID == null || data.ViewItemInstanceFQID.Equals(viewItemInstance.FQID))
                {
                    if (data.WindowFQID == null || data.WindowFQID.Equals(WindowInformation.Window.FQID))
                    {
                        _viewItemUserControlManager.UpdateVCADisplay(data.Settings);
                        _viewItemUserControlManager.Repaint();
                    }
                }
            }
            return null;
        }
        #endregion

        #region PTZ

        private void ViewItemUserControlMouseWheel(object sender, MouseEventArgs e)
        {
            // Wheel messages go to the focused control even when the cursor is elsewhere, so zoom
            // is applied only when the control under the cursor is the video panel or the
            // picture-in-picture panel. The panel is docked to fill at (0,0), so e.X and e.Y are
            // also panel coordinates.
            Control c = GetChildAtPoint(e.Location);
            if (c == panel || c == panelPIP)
            {
                _viewItemUserControlManager.MouseWheel(e.Delta, e.X, e.Y);
            }
        }

        /// <summary>
        /// Each panel handler acts only while the sender holds mouse capture. Focusing the panel on
        /// press lets PanelLostFocus report later when focus moves away.
        /// </summary>
        private void PanelMouseDown(object sender, MouseEventArgs e)
        {
            if ((sender as Control).Capture)
            {
                panel.Focus();
                _viewItemUserControlManager.MouseDown(e.Button, e.X, e.Y);
            }
        }

        private void PanelMouseUp(object sender, MouseEventArgs e)
        {
            if ((sender as Control).Capture)
            {
                _viewItemUserControlManager.MouseUp(e.Button, e.X, e.Y);
            }
        }

        private void PanelMouseMove(object sender, MouseEventArgs e)
        {
            if ((sender as Control).Capture)
            {
                _viewItemUserControlManager.MouseMove(e.Button, e.X, e.Y);
            }
        }

        private void PanelLostFocus(object sender, EventArgs e)
        {
            // Reached because PanelMouseDown gives the panel focus; the control manager is told
            // when that focus goes.
            _viewItemUserControlManager.PanelLostFocus();
        }
        #endregion

        #region Configuration

        public override bool Maximizable
        {
            get { return true; }
        }

        public override bool Selectable
        {
            get { return true; }
        }

        /// <summary>
        /// Passes straight through to the base. ThemeChangedIndicationHandler assigns Selected to
        /// itself so that the base setter runs again.
        /// </summary>
        public override bool Selected
        {
            get { return base.Selected; }
            set { base.Selected = value; }
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Disposes the designer components container, when present, before the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only panel receives mouse, paint, size and focus handlers here. panelPIP is created with
        /// defaults and gets none, and the wheel is handled at the control level.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel = new System.Windows.Forms.Panel();
            this.panel.SuspendLayout();
            this.SuspendLayout();
            this.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.ViewItemUserControlMouseWheel);
            // 
            // panel
            // 
            this.panel.BackColor = System.Drawing.Color.Black;
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(352, 338);
            this.panel.TabIndex = 0;
            this.panel.MouseClick += new System.Windows.Forms.MouseEventHandler(this.ViewItemUserControlMouseClick);
            this.panel.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.ViewItemUserControlMouseDoubleClick);
            this.panel.SizeChanged += new System.EventHandler(this.OnPanelSizeChanged);
            this.panel.Paint += new System.Windows.Forms.PaintEventHandler(this.OnPanelPaint);
            this.panel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.PanelMouseDown);
            this.panel.MouseUp += new System.Windows.Forms.MouseEventHandler(this.PanelMouseUp);
            this.panel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.PanelMouseMove);
            this.panel.LostFocus += new System.EventHandler(this.PanelLostFocus);
            // 
            // panelPIP
            // 
            this.panelPIP = new BorderPanel();
            // 
            // InsightViewerViewItemUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelPIP);
            this.Controls.Add(this.panel);
            this.BackColor = System.Drawing.Color.Transparent;
            this.Name = "InsightViewerViewItemUserControl";
            this.Size = new System.Drawing.Size(352, 338);
            this.panel.ResumeLayout(false);
            this.panel.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
