/*
 * Keeps one messaging connection to the master site's event server and uses it to announce that a
 * camera's fisheye information has changed. Connect opens the connection and subscribes to
 * connection-state changes, and Disconnect drops both. Whenever the connection reports itself
 * connected, the state handler sends the indication for CameraItem.
 * SendFisheyeInfoChangedIndicationMessage can also be called directly, and it does nothing until
 * Connect has succeeded and CameraItem is set.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.UI;
using MELTALIX.MIP.Utils;
using InsightViewer.Core;

namespace InsightViewer.Admin
{
    class InsightViewerTabPluginCommunication
    {
        /// <summary>
        /// Null until Connect succeeds and again after Disconnect; every send and the state handler
        /// check it first.
        /// </summary>
        private VideoOS.Platform.Messaging.MessageCommunication _messageCommunication;

        /// <summary>
        /// Camera named in each indication; while it is null, no message is sent.
        /// </summary>
        public VideoOS.Platform.Item CameraItem
        {
            get;
            set;
        }

        /// <summary>
        /// The result is true on every path, so a failed start shows only in the log.
        /// </summary>
        public bool Connect()
        {
            try
            {
                // Only the first successful call starts the manager and subscribes, so repeated
                // calls never attach the handler twice.
                if (_messageCommunication == null)
                {
                    // Connect to event server
                    VideoOS.Platform.EnvironmentManager.Instance.Log(false, InsightViewerTabPlugin.LOGTAG, "MessageCommunication: start");

                    VideoOS.Platform.Messaging.MessageCommunicationManager.Start(VideoOS.Platform.EnvironmentManager.Instance.MasterSite.ServerId);
                    _messageCommunication = VideoOS.Platform.Messaging.MessageCommunicationManager.Get(VideoOS.Platform.EnvironmentManager.Instance.MasterSite.ServerId);
                    // Subscribing here means each reconnect resends the indication through the
                    // state handler.
                    _messageCommunication.ConnectionStateChangedEvent += MessageCommunication_ConnectionStateChangedEvent;
                }
            }
            catch (Exception e)
            {
                VideoOS.Platform.EnvironmentManager.Instance.Log(false, InsightViewerTabPlugin.LOGTAG, string.Format("MessageCommunication: connection failed: {0}", e));
            }

            return true;
        }

        /// <summary>
        /// Returns true whether or not a connection existed; a later Connect will start the manager
        /// again.
        /// </summary>
        public bool Disconnect()
        {
            if (_messageCommunication != null)
            {
                // Unsubscribe before clearing the field so the handler stops firing for a
                // connection this object no longer holds.
                _messageCommunication.ConnectionStateChangedEvent -= MessageCommunication_ConnectionStateChangedEvent;
                _messageCommunication = null;

                VideoOS.Platform.EnvironmentManager.Instance.Log(false, InsightViewerTabPlugin.LOGTAG, "MessageCommunication: disconnected");
            }
            return true;
        }

        private void MessageCommunication_ConnectionStateChangedEvent(object sender, EventArgs e)
        {
            // One read of the field, since Disconnect may clear it on another thread.
            var messageCommunication = _messageCommunication;
            Trace.WriteLine(string.Format("ConnectionState={0}", messageCommunication?.IsConnected));
            VideoOS.Platform.EnvironmentManager.Instance.Log(false, InsightViewerTabPlugin.LOGTAG, string.Format("MessageCommunication: ConnectionState={0}", messageCommunication?.IsConnected));
            // Send only once connected, because the send method returns early otherwise.
            if (messageCommunication != null && messageCommunication.IsConnected)
            {
                SendFisheyeInfoChangedIndicationMessage();
            }
        }

        public void SendFisheyeInfoChangedIndicationMessage()
        {
            // Silently skips the send when there is no live connection or no camera to name.
            if (_messageCommunication == null || !_messageCommunication.IsConnected || CameraItem == null)
            {
                return;
            }

            // The transmit runs on a thread-pool task so the caller does not wait on the network,
            // and any failure is only logged.
            Task.Run(() =>
            {
                try
                {
                    VideoOS.Platform.EnvironmentManager.Instance.Log(false, InsightViewerTabPlugin.LOGTAG, "MessageCommunication: TransmitMessage " + InsightViewerMessageId.FisheyeInfoChangedIndication + " to " + CameraItem.Name);
                    // The message carries the indication id and the camera's FQID as its data,
                    // with no destination, source or sender given.
                    _messageCommunication.TransmitMessage(new VideoOS.Platform.Messaging.Message(InsightViewerMessageId.FisheyeInfoChangedIndication, CameraItem.FQID), null, null, null);
                }
                catch (Exception e)
                {
                    VideoOS.Platform.EnvironmentManager.Instance.Log(false, InsightViewerTabPlugin.LOGTAG, string.Format("MessageCommunication: TransmitMessage {0} to {1} failed: {2}", InsightViewerMessageId.FisheyeInfoChangedIndication, CameraItem.Name, e));
                }
            });
        }
    }
}
