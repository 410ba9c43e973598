/*
 * Registers the InsightViewer view item type and owns one message-communication relay that is
 * shared by every manager it creates. Init connects the relay and then registers its filter, and
 * Close undoes these steps in the opposite order, because filter registration depends on an open
 * connection.
 */
using System;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using InsightViewer.Core;
using VideoOS.Platform.Data;

namespace InsightViewer.Client
{
    public class InsightViewerViewItemPlugin : ViewItemPlugin
    {
        /// <summary>
        /// A single instance is handed to each generated manager, so every view item shares one
        /// connection and one filter registration.
        /// </summary>
        public InsightViewerViewItemCommunication _pluginCommunication = new InsightViewerViewItemCommunication();

        public InsightViewerViewItemPlugin()
        {
        }
        public override void Init()
        {
            _pluginCommunication.Connect();
            _pluginCommunication.Register();
        }
        public override void Close()
        {
            _pluginCommunication.UnRegister();
            _pluginCommunication.Disconnect();
        }
        public override Guid Id
        {
            get { return InsightViewerDefinition.InsightViewerViewItemPlugin; }
        }
        public override System.Drawing.Image Icon
        {
            get { return InsightViewerDefinition.TreeNodeImage; }
        }
        public override string Name
        {
            get { return InsightViewerDefinition.InsightViewerPluginName; }
        }
        public override ViewItemManager GenerateViewItemManager()
        {
            // Each manager gets the shared relay rather than a copy.
            return new InsightViewerViewItemManager(_pluginCommunication);
        }
        public override bool IsPrintEnabled
        {
            get { return false; }
        }
    }
}
