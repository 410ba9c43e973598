// Stand-in for the host SDK (VideoOS.Platform.Client): the buttons plug-ins add to view item toolbars.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace VideoOS.Platform.Client
{
    public enum ToolbarPluginOverflowMode
    {
        AsNeeded,
        NeverInOverflow,
        AlwaysInOverflow,
        Category
    }

    public enum ToolbarPluginType
    {
        Action,
        UserControl,
        View,
        Setting
    }

    public enum WorkSpaceState
    {
        Normal,
        Setup
    }

    /// <summary>
    /// Where a toolbar button shows: on which view items, in which workspaces and states.
    /// </summary>
    public class ViewItemToolbarPlaceDefinition
    {
        public List<Guid> ViewItemIds { get; set; } = new List<Guid>();

        public List<Guid> WorkSpaceIds { get; set; } = new List<Guid>();

        public List<WorkSpaceState> WorkSpaceStates { get; set; } = new List<WorkSpaceState>();
    }

    /// <summary>
    /// A toolbar button kind; the host asks it for one instance per view item it shows on.
    /// </summary>
    public abstract class ViewItemToolbarPlugin
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public virtual ToolbarPluginOverflowMode ToolbarPluginOverflowMode
        {
            get { return ToolbarPluginOverflowMode.AsNeeded; }
        }

        public virtual ToolbarPluginType ToolbarPluginType
        {
            get { return ToolbarPluginType.Action; }
        }

        public ViewItemToolbarPlaceDefinition ViewItemToolbarPlaceDefinition { get; } = new ViewItemToolbarPlaceDefinition();

        public abstract void Init();

        public abstract void Close();

        public abstract ViewItemToolbarPluginInstance GenerateViewItemToolbarPluginInstance();
    }

    /// <summary>
    /// A toolbar button on one view item.
    /// </summary>
    public abstract class ViewItemToolbarPluginInstance
    {
        private bool _visible = true;

        public Image Icon { get; set; }

        public string Title { get; set; }

        public string Tooltip { get; set; }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Lets the host follow Visible.
        /// </summary>
        public event EventHandler VisibleChanged;

        public abstract void Init(Item viewItemInstance, Item window);

        public abstract void Close();

        public virtual ToolbarPluginWpfUserControl GenerateWpfUserControl()
        {
            return null;
        }
    }
}
