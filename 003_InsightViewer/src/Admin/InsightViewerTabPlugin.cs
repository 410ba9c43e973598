using System;
using System.Drawing;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.ConfigurationItems;

namespace InsightViewer.Admin
{
    /// <summary>
    /// TabPlugin for camera.
    /// The AssociatedKind is set to Camera, and it will appear on camera.
    /// </summary>
    public class InsightViewerTabPlugin : VideoOS.Platform.Admin.TabPlugin
    {
        internal static string LOGTAG = "InsightViewerTabPlugin";

        public override Guid AssociatedKind
        {
            get { return VideoOS.Platform.Kind.Camera; }
        }

        public override Guid Id
        {
            get { return InsightViewerDefinition.InsightViewerTabPluginId; }
        }

        public override Image Icon
        {
            get { return InsightViewerDefinition.TreeNodeImage; }
        }

        public override string Name
        {
            get { return "MELTALIX Vision Enhancer"; }
        }

        public override void Init()
        {
            _pluginCommunication.Connect();
        }

        /// <summary>
        ///  Part of the TabPlugin takedown. This call is called when the integration is dismantled.
        /// </summary>
        public override void Close()
        {
            _pluginCommunication.Disconnect();
        }

        /// <summary>
        /// One communication object is shared by every control this plug-in generates;
        /// GenerateUserControl sets its camera to the latest item.
        /// </summary>
        private InsightViewerTabPluginCommunication _pluginCommunication = new InsightViewerTabPluginCommunication();

        public override TabUserControl GenerateUserControl(Item item)
        {
            _pluginCommunication.CameraItem = item;
            InsightViewerTabUserControl tabUserControl = new InsightViewerTabUserControl(item);
            tabUserControl.PluginCommunication = _pluginCommunication;
            return tabUserControl;
        }

        /// <summary>
        /// The tab appears only on cameras whose hardware model contains "MELTALIX".
        /// </summary>
        public override bool IsVisible(Item associatedItem)
        {
            Camera camera = new Camera(associatedItem.FQID);
            Hardware hardware = new Hardware(EnvironmentManager.Instance.CurrentSite.ServerId, camera.ParentItemPath);

            if (hardware.Model.Contains("MELTALIX"))
			{
				return true;
			}
			return false;
        }
    }
}
