/*
 * Carries the search protocol over the platform's message communication with the master site.
 * Connect starts the communication once and registers two filters by message id, one for result
 * batches and one for completions; their handlers pass each non-empty string payload on as raw
 * JSON through an event. Callers must call WaitForCommunicationFilterRegistration after Connect,
 * because Send refuses to transmit until that call has succeeded. Disconnect unregisters
 * everything and clears the fields, so a later Connect sets up again.
 */
using System;
using System.Diagnostics;
using MELTALIX.Search.QueryMessage;
using Newtonsoft.Json;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace DeepSearchClient.SearchAgent.Core
{
    /// <summary>
    /// The client's search channel to the event server: sends start and stop requests and raises
    /// the result batches and the completion it answers with.
    /// </summary>
    internal class DeepSearchMessageCommunication : IDeepSearchCommunication
    {
        /// <summary>
        /// The same filter instances are used for registration and for the registration wait.
        /// </summary>
        private readonly CommunicationIdFilter _batchFilter = new CommunicationIdFilter(QueryMessageId.QueryResponse);
        private readonly CommunicationIdFilter _completedFilter = new CommunicationIdFilter(QueryMessageId.SearchCompletedResponse);
        private MessageCommunication _messageCommunication;
        /// <summary>
        /// These handles come from RegisterCommunicationFilter, and Disconnect needs them to
        /// unregister.
        /// </summary>
        private object _batchRegistration;
        private object _completedRegistration;
        /// <summary>
        /// Becomes true only after both waits return without an exception; Send requires it, and
        /// Disconnect clears it.
        /// </summary>
        private bool _isMessageCommunicationRegistered;

        public event Action<string> SearchBatchResultEvent;

        public event Action<string> SearchCompletedEvent;

        public bool IsConnected
        {
            // False before Connect and after Disconnect.
            get { return _messageCommunication != null && _messageCommunication.IsConnected; }
        }

        /// <summary>
        /// Starts communication with the master site once; later calls do nothing while connected.
        /// </summary>
        public bool Connect()
        {
            // Any exception while starting the communication or registering the filters makes
            // Connect return false.
            try
            {
                if (_messageCommunication == null)
                {
                    MessageCommunicationManager.Start(EnvironmentManager.Instance.MasterSite.ServerId);
                    _messageCommunication = MessageCommunicationManager.Get(EnvironmentManager.Instance.MasterSite.ServerId);
                    _messageCommunication.ConnectionStateChangedEvent += MessageCommunication_ConnectionStateChangedEvent;
                    _batchRegistration = _messageCommunication.RegisterCommunicationFilter(OnSearchBatchResult, _batchFilter);
                    _completedRegistration = _messageCommunication.RegisterCommunicationFilter(OnSearchCompleted, _completedFilter);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public bool Disconnect()
        {
            // Does nothing and returns true when not connected.
            if (_messageCommunication != null)
            {
                _messageCommunication.ConnectionStateChangedEvent -= MessageCommunication_ConnectionStateChangedEvent;
                _messageCommunication.UnRegisterCommunicationFilter(_batchRegistration);
                _messageCommunication.UnRegisterCommunicationFilter(_completedRegistration);
                _messageCommunication = null;
                _batchRegistration = null;
                _completedRegistration = null;
                _isMessageCommunicationRegistered = false;
            }

            return true;
        }

        /// <summary>
        /// Waits up to 5 seconds for each filter; skipped after one successful registration.
        /// </summary>
        public void WaitForCommunicationFilterRegistration()
        {
            if (_isMessageCommunicationRegistered || _messageCommunication == null)
                return;
            try
            {
                TimeSpan waitTime = TimeSpan.FromSeconds(5);
                _messageCommunication.WaitForCommunicationFilterRegistration(_batchFilter, waitTime);
                _messageCommunication.WaitForCommunicationFilterRegistration(_completedFilter, waitTime);
                _isMessageCommunicationRegistered = true;
            }
            catch (Exception)
            {
                // A failed wait leaves the flag false, so the next call tries the wait again.
                _isMessageCommunicationRegistered = false;
            }
        }

        public bool SendStartSearchRequest(StartSearchRequestData requestData)
        {
            return Send(QueryMessageId.StartSearchRequest, requestData);
        }

        public bool SendStopSearchRequest(StopSearchRequestData requestData)
        {
            return Send(QueryMessageId.StopSearchRequest, requestData);
        }

        /// <summary>
        /// Sends with this endpoint as sender, so the server answers here; false when not
        /// connected, not registered or the send fails.
        /// </summary>
        private bool Send(string messageId, object requestData)
        {
            if (_messageCommunication == null || !_isMessageCommunicationRegistered || !_messageCommunication.IsConnected)
                return false;
            try
            {
                // The request is sent as JSON text in the message data, the form the handlers
                // below also expect.
                string json = JsonConvert.SerializeObject(requestData);
                _messageCommunication.TransmitMessage(new Message(messageId, json), null, null, MessageCommunicationManager.EndPointFQID);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private void MessageCommunication_ConnectionStateChangedEvent(object sender, EventArgs e)
        {
            // Only traces the new state; it does not reconnect or change any field.
            Trace.WriteLine(string.Format("ConnectionState={0}", IsConnected));
        }

        private object OnSearchBatchResult(Message message, FQID destination, FQID sender)
        {
            // A payload that is not a string, or is empty, is ignored; returning null sends no
            // reply.
            var data = message.Data as string;
            if (!string.IsNullOrEmpty(data))
            {
                SearchBatchResultEvent?.Invoke(data);
            }
            return null;
        }

        private object OnSearchCompleted(Message message, FQID destination, FQID sender)
        {
            var data = message.Data as string;
            if (!string.IsNullOrEmpty(data))
            {
                SearchCompletedEvent?.Invoke(data);
            }
            return null;
        }
    }
}
