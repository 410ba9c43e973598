/*
 * Defines a view-item toolbar plugin that restricts its placement, in Init, to the InsightViewer
 * view item in the built-in live workspace in its normal state, and keeps its button always in the
 * overflow menu. Each requested toolbar instance is a new remote-focus instance, which carries the
 * button's behaviour.
 */
using System;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Live;

namespace InsightViewer.Client
{
    class InsightViewerViewItemRemoteFocusToolbarPlugin : ViewItemToolbarPlugin
    {

        public override System.Guid Id
        {
            get { return InsightViewerDefinition.InsightViewerViewItemRemoteFocusToolbarPluginId; }
        }

        public override string Name
        {
            get { return "InsightViewerRemoteFocusToolbarPlugin"; }
        }


        public override ToolbarPluginOverflowMode ToolbarPluginOverflowMode
        {
            get { return ToolbarPluginOverflowMode.AlwaysInOverflow; }
        }
        public override ToolbarPluginType ToolbarPluginType
        {
            get { return ToolbarPluginType.View;}
        }

       

        /// <summary>
        /// Each of the three placement lists holds a single entry, so the toolbar is limited to
        /// that one view item, workspace and state.
        /// </summary>
        public override void Init()
        {
            ViewItemToolbarPlaceDefinition.ViewItemIds = new List<Guid> { InsightViewerDefinition.InsightViewerViewItemPlugin };
            ViewItemToolbarPlaceDefinition.WorkSpaceIds = new List<Guid> { ClientControl.LiveBuildInWorkSpaceId };
            ViewItemToolbarPlaceDefinition.WorkSpaceStates = new List<WorkSpaceState> { WorkSpaceState.Normal};
        }

        /// <inheritdoc/>
        public override void Close()
        {
        }

        /// <inheritdoc/>
        public override ViewItemToolbarPluginInstance GenerateViewItemToolbarPluginInstance()
        {
            // This class holds no fields, so each new instance starts without state from the
            // plugin.
            return new InsightViewerViewItemRemoteFocusToolbarPluginInstance();
        }
    }
}
