// Stand-in for the host SDK (VideoOS.Platform): what a plug-in tells the host it offers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using VideoOS.Platform.Search;

namespace VideoOS.Platform
{
    /// <summary>
    /// The entry class of a plug-in; the host creates it, calls Init and then reads the lists.
    /// </summary>
    public abstract class PluginDefinition
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public virtual Guid SharedNodeId
        {
            get { return Guid.Empty; }
        }

        public virtual string Manufacturer
        {
            get { return string.Empty; }
        }

        public virtual string VersionString
        {
            get { return "1.0.0.0"; }
        }

        public virtual Image Icon
        {
            get { return null; }
        }

        public virtual List<string> PluginDefinedMessageIds
        {
            get { return new List<string>(); }
        }

        public virtual AdminPlacementHint AdminPlacementHint
        {
            get { return AdminPlacementHint.Management; }
        }

        public virtual bool UserControlFillEntirePanel
        {
            get { return false; }
        }

        public virtual bool IncludeInExport
        {
            get { return false; }
        }

        public abstract void Init();

        public abstract void Close();

        public virtual UserControl GenerateUserControl()
        {
            return null;
        }

        public virtual ExportManager GenerateExportManager(ExportParameters exportParameters)
        {
            return null;
        }

        public virtual List<BackgroundPlugin> BackgroundPlugins
        {
            get { return new List<BackgroundPlugin>(); }
        }

        public virtual ICollection<TabPlugin> TabPlugins
        {
            get { return new List<TabPlugin>(); }
        }

        public virtual List<ToolsOptionsDialogPlugin> ToolsOptionsDialogPlugins
        {
            get { return new List<ToolsOptionsDialogPlugin>(); }
        }

        public virtual List<ItemNode> ItemNodes
        {
            get { return new List<ItemNode>(); }
        }

        public virtual List<ViewItemPlugin> ViewItemPlugins
        {
            get { return new List<ViewItemPlugin>(); }
        }

        public virtual List<ViewItemToolbarPlugin> ViewItemToolbarPlugins
        {
            get { return new List<ViewItemToolbarPlugin>(); }
        }

        public virtual IEnumerable<SearchAgentPlugin> SearchAgentPlugins
        {
            get { return new List<SearchAgentPlugin>(); }
        }

        public virtual IEnumerable<SearchToolbarPlugin> SearchToolbarPlugins
        {
            get { return new List<SearchToolbarPlugin>(); }
        }

        public virtual IEnumerable<SearchUserControlsPlugin> SearchUserControlsPlugins
        {
            get { return new List<SearchUserControlsPlugin>(); }
        }
    }
}
