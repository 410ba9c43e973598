/*
 * Registers a settings-type toolbar button for this plugin's own view item. Init limits placement
 * to the built-in live and playback workspaces in their normal state, and the per-instance
 * behaviour lives in the instances produced by the factory method.
 */
using System;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Client;

namespace InsightViewer.Client
{
    /// <summary>
    /// ToolbarPlugin for the Viewitem - VCA toolbar on client.
    /// </summary>
    class InsightViewerViewItemVCAToolbarPlugin : ViewItemToolbarPlugin
    {
        public override Guid Id
        {
            get { return InsightViewerDefinition.InsightViewerViewItemVCAToolbarPluginId; }
        }

        public override string Name
        {
            get { return "InsightViewerViewItemVCAToolbarPlugin"; }
        }

        public override ToolbarPluginOverflowMode ToolbarPluginOverflowMode
        {
            get
            {
                return ToolbarPluginOverflowMode.Category;
            }
        }

        public override ToolbarPluginType ToolbarPluginType
        {
            get
            {
                return ToolbarPluginType.Setting;
            }
        }

        /// <summary>
        /// The placement lists are filled here, and only view items with the plugin's view item id
        /// get this toolbar.
        /// </summary>
        public override void Init()
        {
            ViewItemToolbarPlaceDefinition.ViewItemIds = new List<Guid>()
            {
                InsightViewerDefinition.InsightViewerViewItemPlugin
            };
            ViewItemToolbarPlaceDefinition.WorkSpaceIds = new List<Guid>()
            {
                ClientControl.LiveBuildInWorkSpaceId,
                ClientControl.PlaybackBuildInWorkSpaceId,
            };
            ViewItemToolbarPlaceDefinition.WorkSpaceStates = new List<WorkSpaceState>()
            {
                WorkSpaceState.Normal,
            };
        }

        public override void Close()
        {
        }

        /// <summary>
        /// A fresh instance on each call, so state such as the checkbox settings is not shared
        /// between view items.
        /// </summary>
        public override ViewItemToolbarPluginInstance GenerateViewItemToolbarPluginInstance()
        {
            return new InsightViewerViewItemVCAToolbarPluginInstance();
        }
    }
}
