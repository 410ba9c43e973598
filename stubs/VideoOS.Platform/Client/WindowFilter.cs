// Stand-in for the host SDK (VideoOS.Platform.Messaging): a filter for the messages of one window.
using VideoOS.Platform.Client;

namespace VideoOS.Platform.Messaging
{
    /// <summary>
    /// Lets through the messages of an id that concern no window in particular or the given one.
    /// </summary>
    public class WindowFilter : MessageFilter
    {
        private readonly string _messageId;
        private readonly WindowInformation _windowInformation;

        public WindowFilter(string messageId, WindowInformation windowInformation)
        {
            _messageId = messageId;
            _windowInformation = windowInformation;
        }

        public override bool Matches(Message message, FQID destination, FQID sender)
        {
            FQID window = _windowInformation?.Window?.FQID;
            return message.MessageId == _messageId && (destination == null || window == null || destination.EqualGuids(window));
        }
    }
}
