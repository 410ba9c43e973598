/*
 * Adds a fisheye display-mode entry to the InsightViewer view item's toolbar overflow in the live
 * and playback workspaces. Each instance starts hidden and listens for SetFisheyeToolbarInfo. When
 * the message targets its own view item, the instance keeps the info and uses its IsVisible flag.
 * The user control it generates gets that info, and it reports a new dewarp choice through
 * NotifyDewarpTypeChanged. That method writes the choice into the same info object and posts
 * SelectedDewarpTypeChanged tagged with the view item's FQID.
 */
using System;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using InsightViewer.Core;
using static InsightViewer.Core.InsightViewerCommon;

namespace InsightViewer.Client
{
    class InsightViewerViewItemFisheyeToolbarPluginInstance : ViewItemToolbarPluginInstance
    {
        private Item _viewItemInstance;
        private Item _window;
        private object _objMsgReceiver;
        /// <summary>
        /// The last accepted info, or null until a matching message has arrived.
        /// </summary>
        private FisheyeToolbarInfo _fisheyeToolbarInfo;

        public override void Init(VideoOS.Platform.Item viewItemInstance, VideoOS.Platform.Item window)
        {
            _viewItemInstance = viewItemInstance;
            _window = window;

            Icon = Properties.Resources.FisheyeToolBar;
            Visible = false;
            Title = "Fisheye display mode";
            Tooltip = "Select Fisheye display mode";

            // The receiver listens across the whole environment, so the handler filters by view
            // item itself; Close must release the handle.
            _objMsgReceiver = EnvironmentManager.Instance.RegisterReceiver(
                new MessageReceiver(SetFisheyeToolbarInfoHandler),
                new MessageIdFilter(InsightViewerMessageId.SetFisheyeToolbarInfo));
        }

        public override ToolbarPluginWpfUserControl GenerateWpfUserControl()
        {
            // The control receives whatever info was last accepted, which can be null if no
            // message has arrived yet.
            return new InsightViewerFisheyeToolbarPluginWpfUserControl(this, _fisheyeToolbarInfo);
        }

        public override void Close()
        {
            EnvironmentManager.Instance.UnRegisterReceiver(_objMsgReceiver);
            _objMsgReceiver = null;
        }

        private object SetFisheyeToolbarInfoHandler(Message message, FQID dest, FQID sender)
        {
            // Two checks must both pass: the message's RelatedFQID must match this view item, and
            // so must the ObjectId carried inside the data. Data of any other type is ignored.
            if (_viewItemInstance != null && _window != null && _viewItemInstance.FQID.EqualGuids(message.RelatedFQID))
            {
                FisheyeToolbarInfo fisheyeToolbarInfo = message.Data as FisheyeToolbarInfo;

                if (fisheyeToolbarInfo != null && fisheyeToolbarInfo.ViewItemInstanceFQID.ObjectId == _viewItemInstance.FQID.ObjectId)
                {
                    _fisheyeToolbarInfo = fisheyeToolbarInfo;
                    Visible = fisheyeToolbarInfo.IsVisible;
                }
            }

            return null;
        }

        public void NotifyDewarpTypeChanged(string dewarpType)
        {
            // This changes the stored info object itself, and that same instance is posted as the
            // message data.
            _fisheyeToolbarInfo.DewarpType = dewarpType;

            Message SelectedDewarpTypeChangedMessage = new Message(InsightViewerMessageId.SelectedDewarpTypeChanged, _viewItemInstance.FQID)
            {
                Data = _fisheyeToolbarInfo
            };

            EnvironmentManager.Instance.PostMessage(SelectedDewarpTypeChangedMessage);
        }
    }

    class InsightViewerViewItemFisheyeToolbarPlugin : ViewItemToolbarPlugin
    {
        public override Guid Id
        {
            get { return InsightViewerDefinition.InsightViewerViewItemFisheyeToolbarPluginId; }
        }

        public override string Name
        {
            get { return "InsightViewerFisheyeToolbarPlugin"; }
        }

        public override ToolbarPluginOverflowMode ToolbarPluginOverflowMode
        {
            get { return ToolbarPluginOverflowMode.AlwaysInOverflow; }
        }

        public override ToolbarPluginType ToolbarPluginType
        {
            get { return ToolbarPluginType.UserControl; }
        }

        public override void Init()
        {
            // These three lists limit the toolbar entry to InsightViewer view items, in the
            // built-in live and playback workspaces, in the Normal workspace state.
            ViewItemToolbarPlaceDefinition.ViewItemIds = new System.Collections.Generic.List<Guid>
                {
                    InsightViewerDefinition.InsightViewerViewItemPlugin
                };

            ViewItemToolbarPlaceDefinition.WorkSpaceIds = new System.Collections.Generic.List<Guid>
                {
                    ClientControl.LiveBuildInWorkSpaceId,
                    ClientControl.PlaybackBuildInWorkSpaceId
                };

            ViewItemToolbarPlaceDefinition.WorkSpaceStates = new System.Collections.Generic.List<WorkSpaceState> { WorkSpaceState.Normal };
        }

        public override void Close()
        {
        }

        public override ViewItemToolbarPluginInstance GenerateViewItemToolbarPluginInstance()
        {
            return new InsightViewerViewItemFisheyeToolbarPluginInstance();
        }
    }
}
