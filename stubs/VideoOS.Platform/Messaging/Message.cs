// Stand-in for the host SDK (VideoOS.Platform.Messaging): messages, their filters and the ids the host uses.
using System;

namespace VideoOS.Platform
{
    /// <summary>
    /// Receives a message; what it returns is collected by SendMessage.
    /// </summary>
    public delegate object MessageReceiver(Messaging.Message message, FQID destination, FQID sender);
}

namespace VideoOS.Platform.Messaging
{
    /// <summary>
    /// A message between plug-ins and the host: an id, an optional related item and data.
    /// </summary>
    public partial class Message
    {
        public Message(string messageId)
        {
            MessageId = messageId;
        }

        public Message(string messageId, object data)
            : this(messageId)
        {
            Data = data;
        }

        public Message(string messageId, FQID relatedFQID)
            : this(messageId)
        {
            RelatedFQID = relatedFQID;
        }

        public Message(string messageId, FQID relatedFQID, object data)
            : this(messageId, relatedFQID)
        {
            Data = data;
        }

        public string MessageId { get; set; }

        public FQID RelatedFQID { get; set; }

        public object Data { get; set; }
    }

    /// <summary>
    /// Chooses the messages a receiver gets.
    /// </summary>
    public abstract partial class MessageFilter
    {
        public abstract bool Matches(Message message, FQID destination, FQID sender);
    }

    /// <summary>
    /// Passes the messages with one id.
    /// </summary>
    public partial class MessageIdFilter : MessageFilter
    {
        public MessageIdFilter(string messageId)
        {
            MessageId = messageId;
        }

        public string MessageId { get; }

        public override bool Matches(Message message, FQID destination, FQID sender)
        {
            return message.MessageId == MessageId;
        }
    }

    /// <summary>
    /// Passes the messages with one id that arrive through the message communication service.
    /// </summary>
    public partial class CommunicationIdFilter
    {
        public CommunicationIdFilter(string messageId)
        {
            MessageId = messageId;
        }

        public string MessageId { get; }
    }

    /// <summary>
    /// The state of one item as the event server reports it.
    /// </summary>
    public partial class ItemState
    {
        public FQID FQID { get; set; }

        public string State { get; set; }
    }

    /// <summary>
    /// Ids of the messages the message communication service itself answers.
    /// </summary>
    public static partial class MessageCommunicationIds
    {
        public const string ProvideCurrentStateRequest = "Server.ProvideCurrentStateRequest";
        public const string ProvideCurrentStateResponse = "Server.ProvideCurrentStateResponse";
    }

    /// <summary>
    /// Ids of the messages the host sends or answers.
    /// </summary>
    public static partial class MessageId
    {
        public static partial class System
        {
            public const string ModeChangedIndication = "System.ModeChangedIndication";
        }

        public static partial class SmartClient
        {
            public const string ThemeChangedIndication = "SmartClient.ThemeChangedIndication";
            public const string PlaybackIndication = "SmartClient.PlaybackIndication";
            public const string PlaybackCurrentTimeIndication = "SmartClient.PlaybackCurrentTimeIndication";
            public const string GetCurrentPlaybackTimeRequest = "SmartClient.GetCurrentPlaybackTimeRequest";
            public const string PlaybackCommand = "SmartClient.PlaybackCommand";
        }

        public static partial class Control
        {
            /// <summary>
            /// A command for a device's driver; Data is a <see cref="DriverCommandData"/>, the related item the camera.
            /// </summary>
            public const string DriverCommand = "Control.DriverCommand";

            /// <summary>
            /// The device's answer to a posted driver command; Data is a <see cref="DriverCommandResponseData"/>.
            /// </summary>
            public const string DriverCommandResponse = "Control.DriverCommandResponse";
        }
    }
}
