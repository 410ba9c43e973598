/*
 * Registers the plug-in with the VideoOS platform: its ids, name, manufacturer, version, icon and
 * the parts it contributes. Init fills the part lists by environment: the Smart Client gets the
 * view item plug-in and its fisheye, remote focus and VCA toolbar plug-ins, Administration gets
 * the tab plug-in, and every environment gets the background plug-in. The platform reads these
 * lists through the overridden properties, and Close empties them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;

namespace InsightViewer
{
    public class InsightViewerDefinition : PluginDefinition
    {
        internal static string InsightViewerPluginName = "MELTALIX Vision Enhancer";
        /// <summary>
        /// Loaded once with the class; TreeNodeImage hands out the VCA image and Icon the Server
        /// image.
        /// </summary>
        private static Image _treeNodeImage = Properties.Resources.VCA;
        private static Image _topTreeNodeImage = Properties.Resources.Server;

        /// <summary>
        /// Each id names the plug-in or one of its parts to the platform, so it has to stay the
        /// same from one release to the next.
        /// </summary>
        internal static Guid InsightViewerPluginId = new Guid("6c4b2758-6792-425b-9d5b-066ec8670716");
        internal static Guid InsightViewerKind = new Guid("88a7bc8f-0254-44cd-8b0f-7a99cacba08c");
        internal static Guid InsightViewerViewItemPlugin = new Guid("5943b76b-08ad-478b-9c32-0d7a3744beb3");
        internal static Guid InsightViewerBackgroundPlugin = new Guid("8a5dc4a5-fd58-4656-8289-a79b766ea0fb");
        internal static Guid InsightViewerTabPluginId = new Guid("40931348-1033-426b-9437-fe805c269893");
        internal static Guid InsightViewerViewItemFisheyeToolbarPluginId = new Guid("34F7A07C-C359-47A6-AB23-B8DAC226298F");
        internal static Guid InsightViewerViewItemRemoteFocusToolbarPluginId = new Guid("0EB4E068-CD2B-4951-83D2-F8A959CDDBE1");
        internal static Guid InsightViewerViewItemVCAToolbarPluginId = new Guid("E746F690-FC97-49E0-997B-242454E0DD80");

        /// <summary>
        /// The lists stay empty until Init runs and are read by the platform through the properties
        /// below.
        /// </summary>
        private List<BackgroundPlugin> _backgroundPlugins = new List<BackgroundPlugin>();
        private List<ViewItemPlugin> _viewItemPlugins = new List<ViewItemPlugin>();
        private List<TabPlugin> _tabPlugins = new List<TabPlugin>();
        private List<ViewItemToolbarPlugin> _viewItemToolbarPlugins = new List<ViewItemToolbarPlugin>();

        internal static Image TreeNodeImage
        {
            get { return _treeNodeImage; }
        }

        public override void Init()
        {
            // Both checks run, but an environment has a single type, so at most one of the two
            // branches adds anything.
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
            {
                _viewItemPlugins.Add(new Client.InsightViewerViewItemPlugin());
                _viewItemToolbarPlugins.Add(new Client.InsightViewerViewItemFisheyeToolbarPlugin());
                _viewItemToolbarPlugins.Add(new Client.InsightViewerViewItemRemoteFocusToolbarPlugin());
                _viewItemToolbarPlugins.Add(new Client.InsightViewerViewItemVCAToolbarPlugin());
            }
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Administration)
            {
                _tabPlugins.Add(new Admin.InsightViewerTabPlugin());
            }
            // Added in every environment, outside both checks.
            _backgroundPlugins.Add(new Background.InsightViewerBackgroundPlugin());
        }

        /// <summary>
        /// Only empties the lists; the part objects get no further call here.
        /// </summary>
        public override void Close()
        {
            _viewItemPlugins.Clear();
            _backgroundPlugins.Clear();
            _tabPlugins.Clear();
            _viewItemToolbarPlugins.Clear();
        }

        public override Guid Id
        {
            get { return InsightViewerPluginId; }
        }

        public override Guid SharedNodeId
        {
            get { return Guid.Empty; }
        }

        public override string Name
        {
            get { return "MELTALIX Vision Enhancer Plug-in"; }
        }

        public override string Manufacturer
        {
            get { return "MELTALIX Inc."; }
        }

        public override string VersionString
        {
            // Taken from AssemblyInfo so the reported version follows the assembly's version
            // constants.
            get { return AssemblyInfo.Version; }
        }

        public override Image Icon
        {
            get { return _topTreeNodeImage; }
        }

        public override ICollection<TabPlugin> TabPlugins
        {
            get { return _tabPlugins; }
        }

        public override bool IncludeInExport
        {
            get { return true; }
        }

        public override List<ViewItemPlugin> ViewItemPlugins
        {
            get { return _viewItemPlugins; }
        }

        public override List<ViewItemToolbarPlugin> ViewItemToolbarPlugins
        {
            get { return _viewItemToolbarPlugins; }
        }

        public override List<BackgroundPlugin> BackgroundPlugins
        {
            get { return _backgroundPlugins; }
        }

        public override ExportManager GenerateExportManager(ExportParameters exportParameters)
        {
            // A new export manager is built on each call, carrying the caller's export parameters.
            return new Client.InsightViewerExportManager(exportParameters);
        }
    }
}
