using System.Collections.Generic;
using System.Windows.Forms;
using DeepSearchServer.Admin;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Background;

namespace DeepSearchServer
{
    /// <summary>
    /// Object responsible for registration of all plugin components.
    /// </summary>
    /// <remarks>
    /// One instance of this object is created for all clients on client startup. It is not
    /// given any dependency injected members, because it does not represent any actual objects 
    /// in complete system.
    /// </remarks>
    public class DeepSearchServerDefinition : PluginDefinition
    {
        /// <summary>
        /// Fixed identity of the plug-in; it is returned by Id, so changing it makes the system
        /// treat this as a different plug-in.
        /// </summary>
        internal static System.Guid DeepSearchServerPluginId = new System.Guid("9b8167d2-b307-433b-aedc-c67c39ae5306");
        internal static System.Guid DeepSearchServerKind = new System.Guid("a3dd4e40-0d15-4261-96d9-eab54bd0ce46");
        /// <summary>
        /// Must equal the Id returned by DeepSearchServerBackgroundPlugin, which reads this field
        /// directly.
        /// </summary>
        internal static System.Guid DeepSearchServerBackgroundPlugin = new System.Guid("4c9221c5-e0ab-4a44-a00f-1e115baf8267");
        internal static System.Guid DeepSearchServerTabPluginId = new System.Guid("fb5946fc-892d-4a04-8c12-f5fc97ece05f");
        /// <summary>
        /// Declared here but not referenced by any shown registration; the tools-options list stays
        /// empty.
        /// </summary>
        internal static System.Guid DeepSearchServerToolsOptionDialogPluginId = new System.Guid("44444444-4444-4444-4444-444444444444");

        internal static string LOGTAG = "DeepSearchServer";
        /// <summary>
        /// Both images are loaded from resources once, when the class is first touched, and shared
        /// by every instance.
        /// </summary>
        private static System.Drawing.Image _treeNodeImage = Properties.Resources.DummyItem;
        private static System.Drawing.Image _topTreeNodeImage = Properties.Resources.Server;
        private UserControl _treeNodeInfoUserControl;

        /// <summary>
        /// Filled in Init and emptied in Close; the platform reads this list through
        /// BackgroundPlugins.
        /// </summary>
        private List<BackgroundPlugin> _backgroundPlugins = new List<BackgroundPlugin>();
        /// <summary>
        /// Stays empty, so the plug-in declares no message ids of its own; the query message ids
        /// are handled by filters registered in DeepSearchMessageCommunication.
        /// </summary>
        private List<string> _messageIdStrings = new List<string>();
        private List<TabPlugin> _tabPlugins = new List<TabPlugin>();
        private List<ToolsOptionsDialogPlugin> _toolsOptionsDialogPlugins = new List<ToolsOptionsDialogPlugin>();
        
        internal static System.Drawing.Image TreeNodeImage
        {
            get
            {
                return _treeNodeImage;
            }
        }

        /// <summary>
        /// Called when the plugin is loaded. This is where PluginDefinedMessageIds
        /// is typically resolved Guid's from strings and BackgroundPlugins is created,
        /// if any.
        /// 
        /// </summary>
        public override void Init()
        {
            // Only one background plugin is created; its own TargetEnvironments limits it to the
            // service environment.
            _backgroundPlugins.Add(new DeepSearchServer.Background.DeepSearchServerBackgroundPlugin());
        }

        /// <summary>
        /// Called when the plugin is unloaded.  Use this to clear any
        /// state created in Init.
        /// </summary>
        public override void Close()
        {
            // Clearing the list does not stop the background plugin's threads; that plugin's own
            // Close sets its stop flag.
            _backgroundPlugins.Clear();
        }

        public override List<string> PluginDefinedMessageIds
        {
            get
            {
                return _messageIdStrings;
            }
        }

        /// <summary>
        /// Return a identifier unique for the plug-in
        /// </summary>
        public override System.Guid Id
        {
            get
            {
                return DeepSearchServerPluginId;
            }
        }

        /// <summary>
        /// Return a identifier that points to the the top level plugin node in an administrator application.
        /// </summary>
        public override System.Guid SharedNodeId
        {
            // An empty Guid means the plug-in does not share a top-level node with other plug-ins.
            get { return System.Guid.Empty; }
        }

        /// <summary>
        /// Return the name of the plug-in
        /// </summary>
        public override string Name
        {
            get
            {
                return AssemblyInfo.ProductName;
            }
        }

        /// <summary>
        /// Return the manufacturer of the plug-in
        /// </summary>
        public override string Manufacturer
        {
            get { return AssemblyInfo.CompanyName; }
        }

        /// <summary>
        /// Return a version string for the plug-in
        /// </summary>
        public override string VersionString
        {
            get { return AssemblyInfo.Version; }
        }

        /// <summary>
        /// Return an image that can be used in trees, links and on buttons
        /// </summary>
        public override System.Drawing.Image Icon
        {
            get { return _topTreeNodeImage; }
        }

        /// <summary>
        /// Return instance of place holder objects for place holders on the Administrator TabControl 
        /// </summary>
        public override ICollection<TabPlugin> TabPlugins
        {
            get { return _tabPlugins; }
        }

        public override List<ToolsOptionsDialogPlugin> ToolsOptionsDialogPlugins
        {
            get
            {
                return _toolsOptionsDialogPlugins;
            }
        }

        /// <summary>
        /// Generate a gui (UserControl) that can be used when the plug-in have been 
        /// selected, e.g. in tree.
        /// </summary>
        /// <returns>Return null if no specific UI is to be shown.</returns>
        public override UserControl GenerateUserControl()
        {
            // A new HelpPage is created on every call and replaces the previous reference; the
            // earlier control is not disposed here.
            _treeNodeInfoUserControl = new HelpPage();
            return _treeNodeInfoUserControl;
        }

        /// <summary>
        /// Return true to make the UserControl expand to use whole panel
        /// </summary>
        public override bool UserControlFillEntirePanel
        {
            get { return false; }
        }

        /// <summary>
        /// Return a place holder object or a List of place holder objects for BackgroundPlugins
        /// </summary>
        public override List<BackgroundPlugin> BackgroundPlugins
        {
            get { return _backgroundPlugins; }
        }
    }
}
