/*
 * WPF body of the view item. It shows the selected camera's name and its fisheye state, and keeps
 * the fisheye toolbar in step. Init registers platform message receivers and a server
 * communication filter, then posts the current fisheye info to the toolbar if a camera is
 * selected; Close undoes both registrations. Fisheye-info indications and switches to playback or
 * setup mode reload the manager's properties and repost toolbar info. Dewarp-type changes coming
 * back from the toolbar are written into the manager, and mouse clicks are forwarded as click,
 * double-click and right-click events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using InsightViewer.Core;

namespace InsightViewer.Client
{
    /// <summary>
    /// Interaction logic for InsightViewerViewItemWpfUserControl.xaml
    /// </summary>
    public partial class InsightViewerViewItemWpfUserControl : ViewItemWpfUserControl
    {
        private InsightViewerViewItemManager _viewItemManager;
        /// <summary>
        /// Receiver tokens from RegisterReceiver, kept so Close can unregister each one.
        /// </summary>
        private List<object> _objReceiverList = new List<object>();
        private MessageCommunication _messageCommunication;
        private object _objMsgCommunication;

        /// <summary>
        /// Kept as a field because the same filter object is both registered and then awaited for
        /// registration.
        /// </summary>
        private readonly CommunicationIdFilter _communicationIdFilterFisheyeInfoChangedIndication = new CommunicationIdFilter(InsightViewerMessageId.FisheyeInfoChangedIndication);

        /// <summary>
        /// Lets UpdateUIFisheyeInfo invoke itself again through the dispatcher.
        /// </summary>
        private delegate void UpdateUIFisheyeInfoDelegate(InsightViewerCommon.FisheyeToolbarInfo toolbarInfo);

        public event EventHandler RightClickEvent;

        protected virtual void FireRightClickEvent(EventArgs e)
        {
            RightClickEvent?.Invoke(this, e);
        }

        public override bool Maximizable => true;

        public override bool Selectable => true;

        public override bool Selected
        {
            get => base.Selected;
            set => base.Selected = value;
        }

        public InsightViewerViewItemWpfUserControl(InsightViewerViewItemManager viewItemManager)
        {
            _viewItemManager = viewItemManager;
            InitializeComponent();
        }

        private void SetUpApplicationEventListeners()
        {
            // get reference event
            _viewItemManager.PropertyChangedEvent += new EventHandler(ViewItemManagerPropertyChangedEvent);
            // Mode-change messages are filtered to this window only. The dewarp and theme filters
            // match by message id alone, so every instance receives them and checks relevance
            // itself.
            _objReceiverList.Add(EnvironmentManager.Instance.RegisterReceiver(ApplicationModeChangedMessage, new WindowFilter(MessageId.System.ModeChangedIndication, WindowInformation)));
            _objReceiverList.Add(EnvironmentManager.Instance.RegisterReceiver(OnToolbarDewarpTypeChanged, new MessageIdFilter(InsightViewerMessageId.SelectedDewarpTypeChanged)));
            _objReceiverList.Add (EnvironmentManager.Instance.RegisterReceiver (new MessageReceiver(ThemeChangedIndicationHandler), new MessageIdFilter(MessageId.SmartClient.ThemeChangedIndication)));
        }

        private void RemoveApplicationEventListeners()
        {
            // A new delegate for the same method removes the earlier subscription, because
            // delegate equality compares target and method.
            _viewItemManager.PropertyChangedEvent -= new EventHandler(ViewItemManagerPropertyChangedEvent);
            foreach (var item in _objReceiverList)
            {
                EnvironmentManager.Instance.UnRegisterReceiver(item);
            }
            _objReceiverList.Clear();
        }

        /// <summary>
        /// Starts communication with the master site's server and registers the fisheye-info
        /// filter. The wait for registration, up to 5 s, runs on its own thread so Init does not
        /// block, and any exception from that wait is discarded.
        /// </summary>
        private void SetUpMessageCommunication()
        {
            MessageCommunicationManager.Start(EnvironmentManager.Instance.MasterSite.ServerId);
            _messageCommunication = MessageCommunicationManager.Get(EnvironmentManager.Instance.MasterSite.ServerId);

            _objMsgCommunication = _messageCommunication.RegisterCommunicationFilter(OnFisheyeInfoChangedIndication, _communicationIdFilterFisheyeInfoChangedIndication);

            Thread filterRegistrationWaitThread = new Thread(
              delegate ()
              {
                  TimeSpan waitMax = new TimeSpan(0, 0, 5);
                  try
                  {
                      _messageCommunication.WaitForCommunicationFilterRegistration(_communicationIdFilterFisheyeInfoChangedIndication, waitMax);
                  }
                  catch (Exception)
                  { }
              });
            filterRegistrationWaitThread.Start();
        }

        /// <summary>
        /// The null check makes a second call do nothing.
        /// </summary>
        private void RemoveMessageCommunication()
        {
            if(_messageCommunication != null)
            {
                _messageCommunication.UnRegisterCommunicationFilter(_objMsgCommunication);
                _messageCommunication = null;
                _objMsgCommunication = null;
            }
        }

        // Note: since we are part of a designer we are not allowed to write anything in the constructor
        // Initialization code are instead placed in the Init() method
        public override void Init()
        {
            SetUpApplicationEventListeners();
            SetUpMessageCommunication();

            if (_viewItemManager.SelectedCamera != null)
            {
                _cameraNameTextBlock.Text = _viewItemManager.SelectedCamera.Name;
                SendToolbarInfoToToolBar();
            }
        }

        public override void Close()
        {
            RemoveApplicationEventListeners();
            RemoveMessageCommunication();
        }

        private void SendToolbarInfoToToolBar()
        {
            // The manager's ObjectIdString is parsed as an integer index into the layout's child
            // cells, so it must be numeric and within range. That cell's FQID is what toolbar and
            // dewarp messages are matched against.
            Item viewItemInstanceCell = ((Item)WindowInformation.ViewAndLayoutItem).GetChildren()[int.Parse(_viewItemManager.FQID.ObjectIdString)];

            // Without fisheye info, IsVisible falls back to false and MountType is null.
            InsightViewerCommon.FisheyeToolbarInfo toolbarInfo = new InsightViewerCommon.FisheyeToolbarInfo
            {
                ViewItemInstanceFQID = viewItemInstanceCell.FQID,
                IsVisible = (_viewItemManager.FisheyeInfo?.IsFisheye) ?? false,
                DewarpType = _viewItemManager?.DewarpType,
                MountType = _viewItemManager.FisheyeInfo?.MountType,
            };

            // Posted with the cell FQID as the related id; the local labels are then refreshed
            // from the same data.
            Message message = new Message(InsightViewerMessageId.SetFisheyeToolbarInfo, viewItemInstanceCell.FQID, toolbarInfo);
            EnvironmentManager.Instance.PostMessage(message);

            UpdateUIFisheyeInfo(toolbarInfo);
        }

        private void UpdateUIFisheyeInfo(InsightViewerCommon.FisheyeToolbarInfo toolbarInfo)
        {
            // When called off the UI thread, it re-invokes itself synchronously through the
            // dispatcher and returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new UpdateUIFisheyeInfoDelegate(UpdateUIFisheyeInfo), toolbarInfo);
                return;
            }

            if (_viewItemManager.FisheyeInfo != null)
            {
                _isFisheyeTextBlock.Text = _viewItemManager.FisheyeInfo.IsFisheye.ToString();
            }
            else
            {
                _isFisheyeTextBlock.Text = "False";
            }
            _mountTypeTextBlock.Text = toolbarInfo.MountType;
            _dewarpTypeTextBlock.Text = toolbarInfo.DewarpType;
        }

        private object OnToolbarDewarpTypeChanged(Message message, FQID dest, FQID sender)
        {
            // Uses the same cell lookup as SendToolbarInfoToToolBar; messages for any other cell
            // are ignored.
            Item viewItemCell = ((Item)WindowInformation.ViewAndLayoutItem).GetChildren()[int.Parse(_viewItemManager.FQID.ObjectIdString)];

            if (viewItemCell.FQID.EqualGuids(message.RelatedFQID))
            {
                if (message.Data is InsightViewerCommon.FisheyeToolbarInfo toolbarInfo)
                {
                     _viewItemManager.DewarpType = toolbarInfo.DewarpType;
                    _dewarpTypeTextBlock.Text = _viewItemManager.DewarpType;
                }
            }

            return null;
        }

        public override void Print()
        {
            Print("Name of this item", "Some extra information");
        }

        /// <summary>
        /// Only playback and setup modes reload from the tab plugin settings and update the
        /// toolbar. Live mode, and any message while no camera is selected, are ignored.
        /// </summary>
        private object ApplicationModeChangedMessage(Message message, FQID destination, FQID sender)
        {
            if (_viewItemManager.SelectedCamera != null)
            {
                if (message.Data is Mode)
                {
                    Mode mode = (Mode)message.Data;
                    if (mode == Mode.ClientPlayback || mode == Mode.ClientSetup)
                    {
                        _viewItemManager.UpdatePropertyFromTabPlugin();
                        SendToolbarInfoToToolBar();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Arrives through the server communication filter and acts only when its related FQID has
        /// the same GUIDs as the selected camera.
        /// </summary>
        private object OnFisheyeInfoChangedIndication(Message message, FQID dest, FQID sender)
        {
            if (_viewItemManager.SelectedCamera != null)
            {
                if (_viewItemManager.SelectedCamera.FQID.EqualGuids(message.RelatedFQID))
                {
                    _viewItemManager.UpdatePropertyFromTabPlugin();
                    SendToolbarInfoToToolBar();
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// The left button raises the platform click event and the right button raises
        /// RightClickEvent with the mouse arguments; other buttons are ignored.
        /// </summary>
        private void ViewItemWpfUserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                FireClickEvent();
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                FireRightClickEvent(e);
            }
        }

        private void ViewItemWpfUserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                FireDoubleClickEvent();
            }
        }

        private void ViewItemManagerPropertyChangedEvent(object sender, EventArgs e)
        {
            if (_viewItemManager.SelectedCamera != null)
                _cameraNameTextBlock.Text = _viewItemManager.SelectedCamera.Name;
        }

        /// <summary>
        /// Registered for theme-change indications but takes no action.
        /// </summary>
        private object ThemeChangedIndicationHandler(Message message, FQID destination, FQID source)
        {
            return null;
        }
    }
}
