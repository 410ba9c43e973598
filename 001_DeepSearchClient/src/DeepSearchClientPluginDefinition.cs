/*
 * Registers this plug-in with the video platform. Init adds one configuration tree node type
 * backed by DeepSearchConfigItemManager. Only when running inside the Smart Client, it also adds
 * one search agent, one result user control, one toolbar and one background plug-in. The platform
 * reads these through the overridden list properties, so they are empty until Init runs and are
 * emptied again by Close. One embedded icon, turned into bitmaps in the constructor, serves both
 * the tree nodes and the plug-in's own icon. GenerateUserControl supplies the help page shown for
 * the node.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DeepSearchClient.Admin;
using DeepSearchClient.Background;
using DeepSearchClient.Properties;
using DeepSearchClient.SearchAgent;
using DeepSearchClient.SearchToolbar;
using DeepSearchClient.SearchUserControl;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Background;
using VideoOS.Platform.Search;

namespace DeepSearchClient
{
    public class DeepSearchClientPluginDefinition : PluginDefinition
    {
        /// <summary>
        /// Shared tag string, readable from anywhere in the assembly without an instance.
        /// </summary>
        internal static string LOGTAG = "DeepSearchClient";
        /// <summary>
        /// Returned by Id. It holds the same value as the assembly Guid attribute.
        /// </summary>
        internal static System.Guid DeepSearchClientPluginId = new Guid("c8c01ae4-637a-47a9-bf8b-ce1471526a73");
        /// <summary>
        /// Kind of the configuration tree node registered in Init.
        /// </summary>
        internal static System.Guid DeepSearchClientPluginKind = new Guid("D540F288-FB89-416B-B82B-1CFC4940D489");
        internal static string DeepSearchCameraConfigs = "MELTALIX.DeepSearch.CameraConfigs";

        /// <summary>
        /// Static so TreeNodeImage can hand it out without an instance. Each new definition
        /// instance replaces both images with fresh bitmaps.
        /// </summary>
        private static Image _treeNodeImage;
        private static Image _topTreeNodeImage;

        private UserControl _treeNodeInfoUserControl;

        /// <summary>
        /// These lists are exposed as they are through the plug-in properties. They stay empty
        /// until Init fills them.
        /// </summary>
        private readonly List<SearchAgentPlugin> _searchAgentPlugins = new List<SearchAgentPlugin>();
        private readonly List<SearchUserControlsPlugin> _searchUserControlsPlugins = new List<SearchUserControlsPlugin>();
        private readonly List<SearchToolbarPlugin> _searchToolbarPlugins = new List<SearchToolbarPlugin>();
        private readonly List<BackgroundPlugin> _backgroundPlugins = new List<BackgroundPlugin>();

        private readonly string DeepSearchConfigNodeText = "Deep Search Configuration";
        private readonly string DeepSearchConfigNodeTextMultiple = "Deep Search Configurations";
        private readonly List<ItemNode> _itemNodes = new List<ItemNode>();

        public DeepSearchClientPluginDefinition()
        {
            var treeNodeIcon = Resource.MeltalixDeepSearch;
            _treeNodeImage = treeNodeIcon.ToBitmap();
            _topTreeNodeImage = treeNodeIcon.ToBitmap();
        }

        internal static Image TreeNodeImage
        {
            get { return _treeNodeImage; }
        }

        public override void Init()
        {
            // The node allows only one configuration item and uses the same bitmap for its single
            // and plural labels.
            _itemNodes.Add(new ItemNode(DeepSearchClientPluginKind, Guid.Empty, DeepSearchConfigNodeText, _treeNodeImage, DeepSearchConfigNodeTextMultiple, _treeNodeImage, Category.MaintenanceSettings, false, ItemsAllowed.One, new DeepSearchConfigItemManager(), null));

            // Outside the Smart Client, for example in an administration environment, only the
            // configuration node is exposed and the search lists stay empty.
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
            {
                _searchAgentPlugins.Add(new DeepSearchClientSearchAgentPlugin());
                _searchUserControlsPlugins.Add(new DeepSearchClientSearchUserControlsPlugin());
                _searchToolbarPlugins.Add(new DeepSearchClientSearchToolbarPlugin());
                _backgroundPlugins.Add(new BackgroundCapabilityPlugin());
            }
        }

        /// <summary>
        /// Clearing here means a later Init starts from empty lists. Calling Init twice without
        /// Close would register every entry twice.
        /// </summary>
        public override void Close()
        {
            _itemNodes.Clear();
            _searchAgentPlugins.Clear();
            _searchUserControlsPlugins.Clear();
            _searchToolbarPlugins.Clear();
            _backgroundPlugins.Clear();
        }

        public override System.Guid Id
        {
            get { return DeepSearchClientPluginId; }
        }

        public override string Name
        {
            get { return AssemblyInfo.ProductName; }
        }

        public override string Manufacturer
        {
            get { return AssemblyInfo.CompanyName; }
        }

        public override string VersionString
        {
            get { return AssemblyInfo.Version; }
        }

        public override Image Icon
        {
            get { return _topTreeNodeImage; }
        }

        public override IEnumerable<SearchAgentPlugin> SearchAgentPlugins
        {
            get { return _searchAgentPlugins; }
        }

        public override IEnumerable<SearchUserControlsPlugin> SearchUserControlsPlugins
        {
            get { return _searchUserControlsPlugins; }
        }

        public override IEnumerable<SearchToolbarPlugin> SearchToolbarPlugins
        {
            get { return _searchToolbarPlugins; }
        }

        /// <summary>
        /// The mutable list itself is returned, so callers see later changes made by Init or Close.
        /// </summary>
        public override List<BackgroundPlugin> BackgroundPlugins
        {
            get { return _backgroundPlugins; }
        }

        public override AdminPlacementHint AdminPlacementHint
        {
            get { return AdminPlacementHint.Management; }
        }

        public override List<ItemNode> ItemNodes
        {
            get { return _itemNodes; }
        }

        /// <summary>
        /// Each call builds a new help page and keeps only the latest one in the field.
        /// </summary>
        public override UserControl GenerateUserControl()
        {
            _treeNodeInfoUserControl = new DeepSearchHelpPage();
            return _treeNodeInfoUserControl;
        }

        public override bool UserControlFillEntirePanel
        {
            get { return true; }
        }
    }
}
