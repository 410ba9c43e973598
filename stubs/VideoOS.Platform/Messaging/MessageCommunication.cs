// Stand-in for the host SDK (VideoOS.Platform.Messaging): message communication between host processes,
// through the event server's message service on the loopback port of the site file.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using VideoOS.Platform.StandIn;

namespace VideoOS.Platform.Messaging
{
    /// <summary>
    /// Starts and hands out the message communication of this process; in the event server
    /// (EnvironmentType.Service) it also starts the message service the others connect to.
    /// </summary>
    public static partial class MessageCommunicationManager
    {
        private static readonly Dictionary<ServerId, MessageCommunication> _communications = new Dictionary<ServerId, MessageCommunication>();

        /// <summary>
        /// This process's end point: messages sent with it as destination come here.
        /// </summary>
        public static FQID EndPointFQID { get; } = new FQID(null, Guid.Empty, Guid.NewGuid(), FolderType.No, Kind.Server);

        public static void Start(ServerId serverId)
        {
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Service)
            {
                MessageService.Start(MessageService.Port);
            }
            lock (_communications)
            {
                if (!_communications.ContainsKey(serverId))
                {
                    EndPointFQID.ServerId = serverId;
                    _communications[serverId] = new MessageCommunication(serverId, EndPointFQID);
                }
            }
        }

        public static MessageCommunication Get(ServerId serverId)
        {
            lock (_communications)
            {
                MessageCommunication communication;
                if (!_communications.TryGetValue(serverId, out communication))
                {
                    throw new MIPException("MessageCommunicationManager.Start has not been called for " + serverId);
                }
                return communication;
            }
        }

        /// <summary>
        /// Closes the communication with the server.
        /// </summary>
        public static void Stop(ServerId serverId)
        {
            lock (_communications)
            {
                MessageCommunication communication;
                if (_communications.TryGetValue(serverId, out communication))
                {
                    communication.Dispose();
                    _communications.Remove(serverId);
                }
            }
        }
    }

    /// <summary>
    /// One connection to the message service: filters registered by message id, messages
    /// transmitted to an end point (or to every end point that registered the id when none is given).
    /// </summary>
    public partial class MessageCommunication : IDisposable
    {
        private readonly ServerId _serverId;
        private readonly FQID _endPoint;
        private readonly List<Registration> _registrations = new List<Registration>();
        private readonly HashSet<string> _acknowledged = new HashSet<string>();
        private readonly BlockingCollection<MessageFrame> _inbox = new BlockingCollection<MessageFrame>();
        private readonly object _writeLock = new object();
        private TcpClient _client;
        private StreamWriter _writer;
        private volatile bool _closed;

        internal MessageCommunication(ServerId serverId, FQID endPoint)
        {
            _serverId = serverId;
            _endPoint = endPoint;
            new Thread(ConnectLoop) { IsBackground = true, Name = "MessageCommunication" }.Start();
            new Thread(DispatchLoop) { IsBackground = true, Name = "MessageCommunication dispatch" }.Start();
        }

        public event EventHandler ConnectionStateChangedEvent;

        public bool IsConnected { get; private set; }

        public object RegisterCommunicationFilter(MessageReceiver receiver, CommunicationIdFilter filter)
        {
            var registration = new Registration { Receiver = receiver, MessageId = filter.MessageId };
            lock (_registrations)
            {
                _registrations.Add(registration);
            }
            TrySend(new MessageFrame { Type = MessageFrame.Register, MessageId = filter.MessageId });
            return registration;
        }

        public void UnRegisterCommunicationFilter(object registration)
        {
            var removed = registration as Registration;
            bool last;
            lock (_registrations)
            {
                _registrations.Remove(removed);
                last = removed != null && !_registrations.Any(r => r.MessageId == removed.MessageId);
            }
            if (last)
            {
                lock (_acknowledged)
                {
                    _acknowledged.Remove(removed.MessageId);
                }
                TrySend(new MessageFrame { Type = MessageFrame.Unregister, MessageId = removed.MessageId });
            }
        }

        /// <summary>
        /// Waits until the service has taken the filter; throws MIPException after the timeout.
        /// </summary>
        public void WaitForCommunicationFilterRegistration(CommunicationIdFilter filter, TimeSpan timeout)
        {
            DateTime until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until)
            {
                lock (_acknowledged)
                {
                    if (_acknowledged.Contains(filter.MessageId))
                    {
                        return;
                    }
                }
                Thread.Sleep(20);
            }
            throw new MIPException("Filter not registered with the message service: " + filter.MessageId);
        }

        /// <summary>
        /// Sends the message through the service; a null destination reaches every end point that
        /// registered its id, a null sender is this end point.
        /// </summary>
        public void TransmitMessage(Message message, FQID destinationEndpoint, FQID destinationObject, FQID sender)
        {
            var frame = new MessageFrame
            {
                Type = MessageFrame.Message,
                MessageId = message.MessageId,
                Data = message.Data,
                RelatedFQID = message.RelatedFQID,
                Destination = destinationEndpoint,
                DestinationObject = destinationObject,
                Sender = sender ?? _endPoint
            };
            if (!TrySend(frame))
            {
                throw new MIPException("Not connected to the message service");
            }
        }

        public void Dispose()
        {
            _closed = true;
            _client?.Close();
            _inbox.CompleteAdding();
        }

        private bool TrySend(MessageFrame frame)
        {
            lock (_writeLock)
            {
                if (_writer == null)
                {
                    return false;
                }
                try
                {
                    _writer.WriteLine(MessageFrame.Serialize(frame));
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        private void ConnectLoop()
        {
            while (!_closed)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(MessageService.Address, MessageService.Port);
                        _client = client;
                        var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                        lock (_writeLock)
                        {
                            _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                        }
                        TrySend(new MessageFrame { Type = MessageFrame.Hello, Sender = _endPoint });
                        List<string> ids;
                        lock (_registrations)
                        {
                            ids = _registrations.Select(r => r.MessageId).Distinct().ToList();
                        }
                        ids.ForEach(id => TrySend(new MessageFrame { Type = MessageFrame.Register, MessageId = id }));
                        SetConnected(true);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            MessageFrame frame = MessageFrame.Deserialize(line);
                            if (frame.Type == MessageFrame.Registered)
                            {
                                lock (_acknowledged)
                                {
                                    _acknowledged.Add(frame.MessageId);
                                }
                            }
                            else if (frame.Type == MessageFrame.Message && !_inbox.IsAddingCompleted)
                            {
                                _inbox.Add(frame);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                lock (_writeLock)
                {
                    _writer = null;
                }
                lock (_acknowledged)
                {
                    _acknowledged.Clear();
                }
                SetConnected(false);
                Thread.Sleep(1000);
            }
        }

        private void SetConnected(bool connected)
        {
            if (IsConnected != connected)
            {
                IsConnected = connected;
                ConnectionStateChangedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        private void DispatchLoop()
        {
            foreach (MessageFrame frame in _inbox.GetConsumingEnumerable())
            {
                List<Registration> receivers;
                lock (_registrations)
                {
                    receivers = _registrations.Where(r => r.MessageId == frame.MessageId).ToList();
                }
                var message = new Message(frame.MessageId, frame.RelatedFQID, frame.Data);
                foreach (Registration registration in receivers)
                {
                    try
                    {
                        registration.Receiver(message, frame.Destination, frame.Sender);
                    }
                    catch (Exception ex)
                    {
                        EnvironmentManager.Instance.Log(true, "MessageCommunication", $"Receiver of {frame.MessageId} failed: {ex}");
                    }
                }
            }
        }

        private class Registration
        {
            public MessageReceiver Receiver { get; set; }

            public string MessageId { get; set; }
        }
    }
}
