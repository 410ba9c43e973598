// Stand-in for the host SDK (VideoOS.Platform): the sites and the in-process message hub of the environment manager.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.StandIn;

namespace VideoOS.Platform
{
    public partial class EnvironmentManager
    {
        private readonly List<Registration> _receivers = new List<Registration>();

        /// <summary>
        /// The management server of the site this process is logged in to.
        /// </summary>
        public FQID MasterSite
        {
            get { return Configuration.Instance.MasterSite; }
        }

        /// <summary>
        /// The site this process works on (the master site; the stand-in site has one).
        /// </summary>
        public FQID CurrentSite
        {
            get { return Configuration.Instance.MasterSite; }
        }

        /// <summary>
        /// Registers a receiver for the messages the filter passes; returns the registration object.
        /// </summary>
        public object RegisterReceiver(MessageReceiver receiver, MessageFilter filter)
        {
            var registration = new Registration { Receiver = receiver, Filter = filter };
            lock (_receivers)
            {
                _receivers.Add(registration);
            }
            return registration;
        }

        public void UnRegisterReceiver(object registration)
        {
            lock (_receivers)
            {
                _receivers.Remove(registration as Registration);
            }
        }

        /// <summary>
        /// Delivers the message to the matching receivers on a worker thread and returns at once.
        /// </summary>
        public object PostMessage(Message message, FQID destination = null, FQID sender = null)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Collection<object> results = Deliver(message, destination, sender);
                if (message.MessageId == MessageId.Control.DriverCommand)
                {
                    // The device's answer to a posted command comes back as a message of its own.
                    Deliver(new Message(MessageId.Control.DriverCommandResponse, message.RelatedFQID, results[0]), sender, destination);
                }
            });
            return null;
        }

        /// <summary>
        /// Delivers the message to the matching receivers and returns what they answered.
        /// </summary>
        public Collection<object> SendMessage(Message message, FQID destination = null, FQID sender = null)
        {
            return Deliver(message, destination, sender);
        }

        private Collection<object> Deliver(Message message, FQID destination, FQID sender)
        {
            var results = new Collection<object>();
            if (message.MessageId == MessageId.Control.DriverCommand)
            {
                // The recording server hands driver commands to the camera (the related item).
                results.Add(CameraStandIn.Handle(message, destination, sender));
                return results;
            }
            List<Registration> receivers;
            lock (_receivers)
            {
                receivers = _receivers.Where(r => r.Filter == null || r.Filter.Matches(message, destination, sender)).ToList();
            }
            foreach (Registration registration in receivers)
            {
                try
                {
                    object result = registration.Receiver(message, destination, sender);
                    if (result != null)
                    {
                        results.Add(result);
                    }
                }
                catch (Exception ex)
                {
                    Log(true, "EnvironmentManager", $"Receiver of {message.MessageId} failed: {ex}");
                }
            }
            return results;
        }

        private class Registration
        {
            public MessageReceiver Receiver { get; set; }

            public MessageFilter Filter { get; set; }
        }
    }
}
