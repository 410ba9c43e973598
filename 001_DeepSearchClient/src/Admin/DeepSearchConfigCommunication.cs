/*
 * Sends camera-configuration change notices from the admin side to the master site's server
 * through the platform's message communication. Connect starts and fetches one shared
 * MessageCommunication and subscribes to its connection-state changes.
 * SendCameraConfigsChangedIndication needs that instance to exist and report connected. Disconnect
 * unsubscribes and drops the reference.
 */
using System;
using System.Diagnostics;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using MELTALIX.Search;
using MELTALIX.Search.QueryMessage;

namespace DeepSearchClient.Admin
{
    internal class DeepSearchConfigCommunication
    {

        /// <summary>
        /// Null until Connect succeeds and again after Disconnect; the send method checks it first.
        /// </summary>
        MessageCommunication _messageCommunication;

        public bool Connect()
        {
            try
            {
                // Repeated Connect calls reuse the existing instance instead of subscribing the
                // handler twice.
                if (_messageCommunication == null)
                {
                    MessageCommunicationManager.Start(EnvironmentManager.Instance.MasterSite.ServerId);
                    _messageCommunication = MessageCommunicationManager.Get(EnvironmentManager.Instance.MasterSite.ServerId);
                    _messageCommunication.ConnectionStateChangedEvent += MessageCommunication_ConnectionStateChangedEvent;
                }
            }
            catch (Exception )
            {
                // Any exception while starting, fetching or subscribing is swallowed and reported
                // only as false.
                return false;
            }
            return true;
        }

        public bool Disconnect()
        {
            if (_messageCommunication != null)
            {
                // Unsubscribing before clearing the field keeps the handler, which reads the
                // field, from running against null.
                _messageCommunication.ConnectionStateChangedEvent -= MessageCommunication_ConnectionStateChangedEvent;
                _messageCommunication = null;
            }
            return true;
        }

        public bool SendCameraConfigsChangedIndication(string cameraConfigs)
        {
            // Returns false without logging, unlike the transmit failure below.
            if (_messageCommunication == null || !_messageCommunication.IsConnected)
            {
                return false;
            }
            try
            {
                EnvironmentManager.Instance.Log(false, "DeepSearchClient.Admin", "MessageCommunication: Send CameraConfigsChangedIndication: " + cameraConfigs);
                _messageCommunication.TransmitMessage(
                    new Message(QueryMessageId.CameraConfigsChangedIndication, cameraConfigs), null, null, null);
            }
            catch (Exception e)
            {
                EnvironmentManager.Instance.Log(false, "DeepSearchClient.Admin", string.Format("MessageCommunication: Send CameraConfigsChangedIndication failed {0}", e));
                return false;
            }
            return true;
        }

        private void MessageCommunication_ConnectionStateChangedEvent(object sender, EventArgs e)
        {
            Trace.WriteLine(string.Format("ConnectionState={0}", _messageCommunication.IsConnected));
        }
    }
}
