/*
 * Capability requests and responses are carried over the platform's messaging with the master
 * site. Connect starts messaging once and registers a filter for VCACapabilityResponse messages.
 * WaitForCommunicationFilterRegistration then waits for that filter to become active. Only after
 * that will GetVCACaps serialize the camera ids to JSON and transmit a VCACapabilityRequest.
 * Incoming responses are parsed in OnResponseMessage, which raises OnFeaturesResponse once per
 * camera result. Calls must go Connect, wait, then request; Disconnect clears all state so Connect
 * can start over.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using MELTALIX.Search.QueryMessage;

namespace DeepSearchClient.Background.Core
{
    class VCACapsCommunicationClient
    {        
        public event Action<string, string> OnFeaturesResponse;
        private readonly CommunicationIdFilter _communicationIdFilter = new CommunicationIdFilter(QueryMessageId.VCACapabilityResponse);
        private MessageCommunication _messageCommunication;
        /// <summary>
        /// Handle returned by the filter registration, needed to unregister the filter in
        /// Disconnect.
        /// </summary>
        private object _filterRegistration;

        public bool IsConnected
        {
            // Reads the messaging object directly, so it may only be called after a successful
            // Connect and before Disconnect.
            get { return _messageCommunication.IsConnected; }
        }
        /// <summary>
        /// Set only after a successful wait for the filter registration; GetVCACaps sends nothing
        /// until it is true.
        /// </summary>
        private bool _isMessageCommunicationRegistered = false;

        public bool Connect()
        {
            try
            {
                // The null check turns repeat calls into no-ops that return true, so the filter is
                // registered once per connection.
                if (_messageCommunication == null)
                {
                    MessageCommunicationManager.Start(EnvironmentManager.Instance.MasterSite.ServerId);
                    _messageCommunication = MessageCommunicationManager.Get(EnvironmentManager.Instance.MasterSite.ServerId);
                    _messageCommunication.ConnectionStateChangedEvent += MessageCommunication_ConnectionStateChangedEvent;
                    _filterRegistration = _messageCommunication.RegisterCommunicationFilter(OnResponseMessage, _communicationIdFilter);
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
            if (_messageCommunication != null)
            {
                _messageCommunication.ConnectionStateChangedEvent -= MessageCommunication_ConnectionStateChangedEvent;
                _messageCommunication.UnRegisterCommunicationFilter(_filterRegistration);
                _messageCommunication = null;
                _filterRegistration = null;
                // Clearing every field lets a later Connect start messaging and register the
                // filter again.
                _isMessageCommunicationRegistered = false;
            }

            return true;
        }

        public void WaitForCommunicationFilterRegistration()
        {
            if (_isMessageCommunicationRegistered)
                return;
            try
            {
                // 50,000,000 ticks of 100 ns each gives a five-second limit.
                TimeSpan waitTime = new TimeSpan(50000000L);
                _messageCommunication.WaitForCommunicationFilterRegistration(_communicationIdFilter, waitTime);
                _isMessageCommunicationRegistered = true;
            }
            catch (Exception)
            {
                _isMessageCommunicationRegistered = false;
            }
        }

        /// <summary>
        /// Request capability features for specified cameras
        /// </summary>
        /// <param name="cameraIds">Guid string list</param>
        public bool GetVCACaps(List<string> cameraIds) 
        {
            // Sending requires Connect, a completed filter registration and a live connection;
            // without all three, it returns false and sends nothing.
            if (_messageCommunication == null || !_isMessageCommunicationRegistered ||
                !_messageCommunication.IsConnected)
                return false;

            var data = new VCACapsRequestData {
                CameraIds = cameraIds
            };
            var requestData = JsonConvert.SerializeObject(data);
            try
            {
                _messageCommunication.TransmitMessage(new VideoOS.Platform.Messaging.Message(QueryMessageId.VCACapabilityRequest, requestData), null, null, MessageCommunicationManager.EndPointFQID);
            }
            catch (Exception) { 
                return false;
            }           
            return true;
        }

        private void MessageCommunication_ConnectionStateChangedEvent(object sender, EventArgs e)
        {
            Trace.WriteLine(string.Format("ConnectionState={0}", _messageCommunication.IsConnected));
        }

        private object OnResponseMessage(VideoOS.Platform.Messaging.Message message, FQID destination, FQID sender)
        {
            var responseData = message.Data as string;
            // Data that is not a non-empty string is ignored. Each result raises
            // OnFeaturesResponse once with its CameraId and Features values, and returning null
            // sends no reply.
            if (string.IsNullOrEmpty(responseData)) return null;

            var data = JsonConvert.DeserializeObject<VCACapsResponseData>(responseData);
            foreach (var result in data.Results)
            {
                string cameraId = result["CameraId"];
                string features = result["Features"];
                OnFeaturesResponse?.Invoke(cameraId, features);
            }
            return null;
        }
    }
}
