/*
 * Connects to the platform's message communication service on the master site's server and routes
 * incoming messages by id to the handlers supplied through the Set methods: capability requests,
 * database query requests, start and stop search requests, and current-state responses. Each
 * request path hands its handler a callback bound to the sender, so the JSON result goes back to
 * that requester as the matching response message. Init must run before any send, because the send
 * methods read the communication object it creates. Close unregisters the filters and detaches the
 * connection event. Each time the connection comes up, a current-state request is sent, and its
 * response updates the camera status handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using MELTALIX.Search.Query;
using MELTALIX.Search.QueryMessage;

namespace DeepSearchServer.Background.Core
{
    class DeepSearchMessageCommunication
    {
        /// <summary>
        /// These filters are static, so all instances share them. Each one selects incoming
        /// messages by a single message id.
        /// </summary>
        public static CommunicationIdFilter FilterVCACapabilityRequest = new CommunicationIdFilter(QueryMessageId.VCACapabilityRequest);
        public static CommunicationIdFilter FilterDatabaseQueryRequest = new CommunicationIdFilter(QueryMessageId.QueryRequest);
        public static CommunicationIdFilter FilterStartSearchRequest = new CommunicationIdFilter(QueryMessageId.StartSearchRequest);
        public static CommunicationIdFilter FilterStopSearchRequest = new CommunicationIdFilter(QueryMessageId.StopSearchRequest);
        public static CommunicationIdFilter FilterProvideCurrentStateResponse = new CommunicationIdFilter(MessageCommunicationIds.ProvideCurrentStateResponse);
        /// <summary>
        /// Stays null until Init succeeds and is set back to null by Close. Init uses this null
        /// check to decide whether it still has work to do.
        /// </summary>
        private MessageCommunication _messageCommunication;

        private VCACapsRequestHandler _vcaCapsRequestHandler;

        private DBQueryManager _dbQueryManager;
        private DBQueryRequestHandler _dbQueryRequestHandler; 

        private CurrentStateResponseHandler _currentStateMessageHandler;

        /// <summary>
        /// Holds the tokens returned by RegisterCommunicationFilter. Close passes each one back to
        /// UnRegisterCommunicationFilter.
        /// </summary>
        private readonly List<object> _filterRegistrations = new List<object>();

        #region VCA Capabilities Request-Response Handler
        /// <summary>
        /// Calling Init a second time does nothing while a connection object is held. After Close,
        /// calling Init starts and registers again.
        /// </summary>
        public void Init()
        {
            try
            {
                if (_messageCommunication == null)
                {
                    EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, string.Format("MessageCommunication: start {0}", EnvironmentManager.Instance.MasterSite.ServerId));

                    // Start has to run before Get so that Get returns the communication object for
                    // this server.
                    MessageCommunicationManager.Start(EnvironmentManager.Instance.MasterSite.ServerId);
                    _messageCommunication = MessageCommunicationManager.Get(EnvironmentManager.Instance.MasterSite.ServerId);

                    // The handler is attached before the filters are registered, so the first
                    // connect also triggers a current-state request.
                    _messageCommunication.ConnectionStateChangedEvent += MessageCommunication_ConnectionStateChangedEvent;

                    _filterRegistrations.Add(_messageCommunication.RegisterCommunicationFilter(OnVCACapabilityRequest, FilterVCACapabilityRequest));
                    _filterRegistrations.Add(_messageCommunication.RegisterCommunicationFilter(OnDatabaseQueryRequest, FilterDatabaseQueryRequest));

                    _filterRegistrations.Add(_messageCommunication.RegisterCommunicationFilter(OnStartSearchRequest, FilterStartSearchRequest));
                    _filterRegistrations.Add(_messageCommunication.RegisterCommunicationFilter(OnStopSearchRequest, FilterStopSearchRequest));

                    _filterRegistrations.Add(_messageCommunication.RegisterCommunicationFilter(OnProvideCurrentStateResponse, FilterProvideCurrentStateResponse));
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged and not rethrown, so the plugin keeps running without
                // message handling.
                EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, string.Format("MessageCommunication: connection failed: {0}", ex));
            }
        }

        public void Close()
        {
            if (_messageCommunication != null)
            {
                // Every registration made in Init is undone here, then the list is cleared so a
                // later Init starts from empty.
                foreach (var registration in _filterRegistrations)
                {
                    _messageCommunication.UnRegisterCommunicationFilter(registration);
                }
                _filterRegistrations.Clear();

                _messageCommunication.ConnectionStateChangedEvent -= MessageCommunication_ConnectionStateChangedEvent;
                _messageCommunication = null;
            }
        }

        private void MessageCommunication_ConnectionStateChangedEvent(object sender, EventArgs e)
        {
            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, String.Format("MessageCommunication: ConnectionState={0}", _messageCommunication.IsConnected)
                , null);

            // Only a transition to connected sends the request. A disconnect is just logged.
            if (_messageCommunication.IsConnected)
            {
                SendProvideCurrentStateRequest();
            }
        }

        private readonly object _lockVCA = new object();

        public void SetVCACapabilityRequestHandler(VCACapsRequestHandler handler)
        {
            _vcaCapsRequestHandler = handler;
        }

        /// <summary>
        /// The lock serialises capability requests, so a second request cannot replace the shared
        /// handler's callback while this call runs.
        /// </summary>
        private object OnVCACapabilityRequest(Message message, FQID destination, FQID sender)
        {
            lock (_lockVCA)
            {
                string jsonString = message.Data as string;
                if (!string.IsNullOrEmpty(jsonString))
                {
                    EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, "MessageCommunication: OnVCACapabilityRequest from " + sender.ToString() + ", Messasge=" + jsonString);
                    // The callback captures this request's sender, which routes the response back
                    // to whoever asked.
                    Action<string> fireCb = (jsonResponse) =>
                    {
                        SendVCACapabilityResponse(sender, jsonResponse);
                    };

                    if (_vcaCapsRequestHandler != null)
                    {
                        _vcaCapsRequestHandler.FireResultCallback = fireCb;
                        _vcaCapsRequestHandler.HandleVCACapsRequestMessage(jsonString);
                    }
                }
            }
            // Every filter callback in this class returns null. Replies are sent separately with
            // TransmitMessage.
            return null;
        }

        /// <summary>
        /// Sends nothing when not connected. Transmit exceptions are logged rather than thrown.
        /// </summary>
        private void SendVCACapabilityResponse(FQID destination, string jsonResponse)
        {
            if (_messageCommunication.IsConnected)
            {
                try
                {
                    EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, "MessageCommunication: Send VCACapabilityResponse: " + jsonResponse);
                    _messageCommunication.TransmitMessage(new Message(QueryMessageId.VCACapabilityResponse, jsonResponse), destination, null, null);
                }
                catch (Exception ex)
                {
                    EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, string.Format("MessageCommunication: Send VCACapabilityResponse failed {0}", ex));
                }
            }
        }
        #endregion End VCA Capabilities Request-Response Handler

        #region Database Query Request-Response Handler
        private readonly object _lockDBQuery = new object();

        public void SetDBQueryRequestHandler(DBQueryRequestHandler handler)
        {
            _dbQueryRequestHandler = handler;
        }

        /// <summary>
        /// Empty or non-string payloads are ignored. Nothing is sent back for them.
        /// </summary>
        private object OnDatabaseQueryRequest(Message message, FQID destination, FQID sender)
        {
            lock (_lockDBQuery)
            {
                string jsonString = message.Data as string;
                if (!string.IsNullOrEmpty(jsonString))
                {
                    Action<string> fireCb = (jsonResponse) =>
                    {
                        SendQueryResponse(sender, jsonResponse);
                    };

                    if (_dbQueryRequestHandler != null)
                    {
                        // The folder is read from the settings again for each request, so a
                        // changed path takes effect on the next query.
                        var databaseFolder = DeepSearchSrvGlobals.GetDatabaseFolder();
                        _dbQueryRequestHandler.DatabaseFolder = databaseFolder;
                        _dbQueryRequestHandler.FireResultCallback = fireCb;
                        // A default CancellationToken cannot be cancelled, so a direct query
                        // request always runs to completion.
                        _dbQueryRequestHandler.HandleQueryRequestMessage(jsonString, default(CancellationToken));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Like the capability reply, this stays silent when disconnected and only logs a transmit
        /// failure.
        /// </summary>
        private void SendQueryResponse(FQID destination, string jsonResponse)
        {
            if (_messageCommunication.IsConnected)
            {
                try
                {
                    _messageCommunication.TransmitMessage(new Message(QueryMessageId.QueryResponse, jsonResponse), destination, null, null);
                }
                catch (Exception ex)
                {
                    EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, string.Format("MessageCommunication: Send QueryResponse failed {0}", ex));
                }
            }
        }
        #endregion Database Query Request-Response Handler

        #region DB Search Request-Response Handler
        public void SetDBQueryManager(DBQueryManager dbQueryManager)
        {
            _dbQueryManager= dbQueryManager;
        }

        /// <summary>
        /// This path takes the query lock too, because it sets the same handler's folder and
        /// callback as database query requests do; StartSearch copies them and returns at once.
        /// </summary>
        private object OnStartSearchRequest(Message message, FQID destination, FQID sender)
        {
            // The request payload is a search request id. The id is checked before the lock is
            // taken, so an empty id returns without waiting.
            string searchRequestId = message.Data as string;
            if (string.IsNullOrEmpty(searchRequestId)) return null;

            lock (_lockDBQuery)
            {
                if (_dbQueryManager != null)
                {
                    var databaseFolder = DeepSearchSrvGlobals.GetDatabaseFolder();
                    _dbQueryRequestHandler.DatabaseFolder = databaseFolder;
                    _dbQueryRequestHandler.FireResultCallback = (jsonResponse) =>
                    {
                        SendQueryResponse(sender, jsonResponse);
                    };

                    // The manager receives the same handler the query path uses, now configured
                    // with this sender's callback. Query results go out as QueryResponse messages,
                    // and completion goes out as SearchCompletedResponse.
                    _dbQueryManager.DBQueryRequestHandler = _dbQueryRequestHandler;
                    _dbQueryManager.SearchCompleted = (jsonResponse) =>
                    {
                        SendSearchCompletedResponse(sender, jsonResponse);
                    };

                    // Searches are identified by the sender's ObjectId together with the request
                    // id. StopSearch uses the same pair.
                    _dbQueryManager.StartSearch(sender.ObjectId.ToString(), searchRequestId);
                }
            }

            return null;
        }

        /// <summary>
        /// Stop requests take no lock and do nothing when no manager has been set.
        /// </summary>
        private object OnStopSearchRequest(Message message, FQID destination, FQID sender)
        {
            string searchRequestId = message.Data as string;
            if (!string.IsNullOrEmpty(searchRequestId))
            {
                _dbQueryManager?.StopSearch(sender.ObjectId.ToString(), searchRequestId);
            }

            return null;
        }

        private void SendSearchCompletedResponse(FQID destination, string jsonResponse)
        {
            if (_messageCommunication.IsConnected)
            {
                try
                {
                    _messageCommunication.TransmitMessage(new Message(QueryMessageId.SearchCompletedResponse, jsonResponse), destination, null, null);
                }
                catch (Exception ex)
                {
                    EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, string.Format("MessageCommunication: Send SearchCompletedResponse failed {0}", ex));
                }
            }
        }
        #endregion End DB Search Request-Response Handler

        #region Current State Message Handler
        private readonly object _lockCurrentState = new object();

        public void SetCurrentStateMessageHandler(CurrentStateResponseHandler handler)
        {
            _currentStateMessageHandler = handler;
        }

        /// <summary>
        /// Returns true only after the request has been transmitted. It returns false when not
        /// connected, when no status handler is set, or when the transmit throws MIPException. Any
        /// other exception propagates to the caller.
        /// </summary>
        public bool SendProvideCurrentStateRequest()
        {
            if (_messageCommunication.IsConnected && _currentStateMessageHandler != null)
            {
                // A new config object is created on each call, so the camera list reflects the
                // configuration at the time of sending.
                DeepSearchSrvConfig deepSearchSrvConfig = new DeepSearchSrvConfig();
                var meltalixCameras = deepSearchSrvConfig.FindMELTALIXCameras();
                // The camera list is converted to ObjectId strings, the same form
                // CurrentStateResponseHandler uses for its keys.
                var cameraFqids = meltalixCameras.Select(cam => cam.FQID.ObjectId.ToString()).ToArray();

                try
                {
                    EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG,
                        $"MessageCommunication: Check provide current state. camera count: {meltalixCameras.Count}");
                    // A null destination sends the request without a specific target. The payload
                    // is the camera ObjectId strings from FindMELTALIXCameras.
                    _messageCommunication.TransmitMessage(new Message(MessageCommunicationIds.ProvideCurrentStateRequest, cameraFqids), null, null, null);
                    return true;
                }
                catch (MIPException)
                {
                    // A MIPException is logged and reported as false instead of being thrown. The
                    // caller can then try again later.
                    EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, "MessageCommunication: Unable to connect to EventServer's MessageCommunication service (default port 22333) - will retry later");
                }
            }
            return false;
        }

        /// <summary>
        /// Response handling is serialised with its own lock, separate from the request locks.
        /// </summary>
        private object OnProvideCurrentStateResponse(Message message, FQID destination, FQID sender)
        {
            lock (_lockCurrentState)
            {
                // Payloads that are not a Collection of ItemState are ignored.
                Collection<ItemState> itemStates = message.Data as Collection<ItemState>;
                if (itemStates != null && _currentStateMessageHandler != null)
                {
                    _currentStateMessageHandler.HandleProvideCurrentStateResponse(itemStates);
                }
            }
            return null;
        }
        #endregion End Current State Message Handler
    }
}
