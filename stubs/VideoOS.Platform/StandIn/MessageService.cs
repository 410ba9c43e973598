// Stand-in for the event server's message communication service: routes messages between the
// host processes over loopback TCP (one JSON frame a line) and answers ProvideCurrentStateRequest.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform.StandIn
{
    /// <summary>
    /// One frame of the message service's protocol.
    /// </summary>
    public class MessageFrame
    {
        public const string Hello = "Hello";
        public const string Register = "Register";
        public const string Registered = "Registered";
        public const string Unregister = "Unregister";
        public const string Message = "Message";

        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        public string Type { get; set; }

        public string MessageId { get; set; }

        public object Data { get; set; }

        public FQID RelatedFQID { get; set; }

        public FQID Destination { get; set; }

        public FQID DestinationObject { get; set; }

        public FQID Sender { get; set; }

        public static string Serialize(MessageFrame frame)
        {
            return JsonConvert.SerializeObject(frame, Formatting.None, _settings);
        }

        public static MessageFrame Deserialize(string line)
        {
            return JsonConvert.DeserializeObject<MessageFrame>(line, _settings);
        }
    }

    /// <summary>
    /// The message service the event server host holds; the port and address come from the site file.
    /// </summary>
    public static class MessageService
    {
        private static readonly List<Session> _sessions = new List<Session>();
        private static TcpListener _listener;

        public static string Address
        {
            get { return (string)SiteFile.Instance.ManagementServer["Address"] ?? "127.0.0.1"; }
        }

        /// <summary>
        /// The site file's port, unless VIDEOOS_MESSAGE_PORT names another (several sites on one machine).
        /// </summary>
        public static int Port
        {
            get
            {
                int port;
                return int.TryParse(Environment.GetEnvironmentVariable("VIDEOOS_MESSAGE_PORT"), out port) ? port : (int)SiteFile.Instance.ManagementServer["MessageServicePort"];
            }
        }

        /// <summary>
        /// Starts listening once per process.
        /// </summary>
        public static void Start(int port)
        {
            lock (_sessions)
            {
                if (_listener != null)
                {
                    return;
                }
                _listener = new TcpListener(IPAddress.Parse(Address), port);
                _listener.Start();
            }
            EnvironmentManager.Instance.Log(false, "MessageService", $"Listening on {Address}:{port}");
            new Thread(AcceptLoop) { IsBackground = true, Name = "MessageService" }.Start();
        }

        private static void AcceptLoop()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                var session = new Session(client);
                lock (_sessions)
                {
                    _sessions.Add(session);
                }
                new Thread(() => Serve(session)) { IsBackground = true, Name = "MessageService session" }.Start();
            }
        }

        private static void Serve(Session session)
        {
            try
            {
                var reader = new StreamReader(session.Client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    MessageFrame frame = MessageFrame.Deserialize(line);
                    switch (frame.Type)
                    {
                        case MessageFrame.Hello:
                            session.EndPoint = frame.Sender;
                            break;
                        case MessageFrame.Register:
                            lock (session.Filters)
                            {
                                session.Filters.Add(frame.MessageId);
                            }
                            session.Send(new MessageFrame { Type = MessageFrame.Registered, MessageId = frame.MessageId });
                            break;
                        case MessageFrame.Unregister:
                            lock (session.Filters)
                            {
                                session.Filters.Remove(frame.MessageId);
                            }
                            break;
                        case MessageFrame.Message:
                            frame.Sender = frame.Sender ?? session.EndPoint;
                            if (frame.MessageId == MessageCommunicationIds.ProvideCurrentStateRequest)
                            {
                                Route(ProvideCurrentState(frame));
                            }
                            else
                            {
                                Route(frame);
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (_sessions)
            {
                _sessions.Remove(session);
            }
            session.Client.Close();
        }

        /// <summary>
        /// Sends the frame to the destination end point, or to every end point that registered its id.
        /// </summary>
        private static void Route(MessageFrame frame)
        {
            List<Session> sessions;
            lock (_sessions)
            {
                sessions = _sessions.Where(s => s.Wants(frame.MessageId) && (frame.Destination == null || frame.Destination.ObjectId == s.EndPoint?.ObjectId)).ToList();
            }
            sessions.ForEach(s => s.Send(frame));
        }

        /// <summary>
        /// The state of the asked cameras (all cameras when none are named): "Responding" when the
        /// camera's stand-in is up, else "Not Responding".
        /// </summary>
        private static MessageFrame ProvideCurrentState(MessageFrame request)
        {
            var ids = new HashSet<string>((request.Data as IEnumerable<string>) ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var states = new Collection<ItemState>();
            foreach (Item folder in Configuration.Instance.GetItemsByKind(Kind.Camera))
            {
                foreach (Item camera in folder.GetChildren().Where(c => ids.Count == 0 || ids.Contains(c.FQID.ObjectId.ToString())))
                {
                    bool up = CameraStandIn.IsUp(SiteFile.Instance.Camera(camera.FQID.ObjectId));
                    states.Add(new ItemState { FQID = camera.FQID, State = up ? "Responding" : "Not Responding" });
                }
            }
            return new MessageFrame { Type = MessageFrame.Message, MessageId = MessageCommunicationIds.ProvideCurrentStateResponse, Data = states, Destination = request.Sender };
        }

        private class Session
        {
            public Session(TcpClient client)
            {
                Client = client;
                Writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            }

            public TcpClient Client { get; }

            public StreamWriter Writer { get; }

            public FQID EndPoint { get; set; }

            public HashSet<string> Filters { get; } = new HashSet<string>();

            public bool Wants(string messageId)
            {
                lock (Filters)
                {
                    return Filters.Contains(messageId);
                }
            }

            public void Send(MessageFrame frame)
            {
                lock (Writer)
                {
                    try
                    {
                        Writer.WriteLine(MessageFrame.Serialize(frame));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
