/*
 * Holds one message-communication link to the master site's server and relays
 * FisheyeInfoChangedIndication messages to whoever assigned FisheyeInfoChangedEvent. Connect must
 * run before Register, because registering a filter goes through the link that Connect obtains.
 * UnRegister must come before Disconnect, because Disconnect drops that link. A connection-state
 * handler only logs the state, from a single read of the field.
 */
using System;
using System.Diagnostics;

using VideoOS.Platform;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;
using InsightViewer.Core;
using static InsightViewer.Core.InsightViewerCommon;

namespace InsightViewer.Client
{
    public class InsightViewerViewItemCommunication
    {
        /// <summary>
        /// The filter matches only FisheyeInfoChangedIndication, so this relay sees no other
        /// message ids.
        /// </summary>
        private readonly CommunicationIdFilter _communicationIdFilterFisheyeInfoChangedIndication = new CommunicationIdFilter(InsightViewerMessageId.FisheyeInfoChangedIndication);

        private MessageCommunication _messageCommunication;
        /// <summary>
        /// Each instance keeps its own registration handle, so UnRegister removes only its own filter.
        /// </summary>
        private object _objMsgCommunication;

        /// <summary>
        /// This is a plain delegate field, so assigning to it replaces any earlier handler; it is
        /// invoked on the thread that delivers the message.
        /// </summary>
        public Action<Message> FisheyeInfoChangedEvent;

        public bool Connect()
        {
            try
            {
                // The null check makes repeated calls harmless: the manager is started and the
                // handler hooked only once per connection.
                if (_messageCommunication == null)
                {
                    EnvironmentManager.Instance.Log(false, "ViewItemCommunication", "MessageCommunication: start");

                    MessageCommunicationManager.Start(VideoOS.Platform.EnvironmentManager.Instance.MasterSite.ServerId);

                    _messageCommunication = MessageCommunicationManager.Get(VideoOS.Platform.EnvironmentManager.Instance.MasterSite.ServerId);

                    _messageCommunication.ConnectionStateChangedEvent += MessageCommunication_ConnectionStateChangedEvent;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed, and the method still returns true, so callers
                // cannot detect it from the result.
                EnvironmentManager.Instance.Log(false, "ViewItemCommunication", string.Format("MessageCommunication: connection failed: {0}", ex));
            }

            return true;
        }

        public bool Disconnect()
        {
            if (_messageCommunication != null)
            {
                // The handler is unhooked before the reference is dropped, so no state-change
                // callback reaches this instance afterwards.
                _messageCommunication.ConnectionStateChangedEvent -= MessageCommunication_ConnectionStateChangedEvent;
                _messageCommunication = null;
                EnvironmentManager.Instance.Log(false, "ViewItemCommunication", "MessageCommunication: disconnected");
            }

            return true;
        }

        public void Register()
        {
            // The handle is kept because it is the only way to remove this filter later.
            _objMsgCommunication = RegisterCommunicationFilter(
            new MessageReceiver(OnFisheyeInfoChangedIndication), _communicationIdFilterFisheyeInfoChangedIndication);
        }

        public void UnRegister()
        {
            UnRegisterCommunicationFilter(_objMsgCommunication);
            _objMsgCommunication = null;
        }

        private object OnFisheyeInfoChangedIndication(Message message, FQID destination, FQID sender)
        {
            FisheyeInfoChangedEvent?.Invoke(message);
            // A null return means no reply is sent back for the indication.
            return null;
        }

        private void MessageCommunication_ConnectionStateChangedEvent(object sender, EventArgs e)
        {
            // One read of the field, since Disconnect may clear it on another thread.
            var messageCommunication = _messageCommunication;
            Trace.WriteLine(string.Format("ConnectionState={0}", messageCommunication?.IsConnected));
            EnvironmentManager.Instance.Log(false, "ViewItemCommunication", string.Format("MessageCommunication: ConnectionState={0}", messageCommunication?.IsConnected));
        }

        public object RegisterCommunicationFilter(VideoOS.Platform.MessageReceiver obj, CommunicationIdFilter communicationIdFilter)
        {
            // This relies on Connect having set _messageCommunication.
            return _messageCommunication.RegisterCommunicationFilter(obj, communicationIdFilter);
        }

        public void UnRegisterCommunicationFilter(object obj)
        {
            _messageCommunication.UnRegisterCommunicationFilter(obj);
        }
    }
}
