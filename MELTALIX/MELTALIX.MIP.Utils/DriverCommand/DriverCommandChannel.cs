using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace MELTALIX.MIP.Utils.DriverCommand
{
    /// <summary>
    /// The recording server's driver-command channel of one commander: posts commands to a camera
    /// and hands each answer to the callback of its request.
    /// </summary>
    internal class DriverCommandChannel
    {
        private readonly ConcurrentDictionary<string, Action<DriverCommandResponseData>> _pending = new ConcurrentDictionary<string, Action<DriverCommandResponseData>>();
        private object _receiver;

        public void Open()
        {
            if (_receiver == null)
            {
                _receiver = EnvironmentManager.Instance.RegisterReceiver(OnDriverCommandResponse, new MessageIdFilter(MessageId.Control.DriverCommandResponse));
            }
        }

        public void Close()
        {
            if (_receiver != null)
            {
                EnvironmentManager.Instance.UnRegisterReceiver(_receiver);
                _receiver = null;
            }
            _pending.Clear();
        }

        /// <summary>
        /// Posts the command to the camera; returns the request id.
        /// </summary>
        public string Post(Item camera, string command, Dictionary<string, string> parameters, Action<DriverCommandResponseData> onResponse)
        {
            var data = new DriverCommandData { Command = command, Parameters = parameters };
            _pending[data.RequestId] = onResponse;
            EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message(MessageId.Control.DriverCommand, camera.FQID, data));
            return data.RequestId;
        }

        /// <summary>
        /// Drops a request that is still waiting; false when its answer already came.
        /// </summary>
        public bool Cancel(string requestId)
        {
            Action<DriverCommandResponseData> ignored;
            return _pending.TryRemove(requestId, out ignored);
        }

        private object OnDriverCommandResponse(VideoOS.Platform.Messaging.Message message, FQID destination, FQID sender)
        {
            var response = message.Data as DriverCommandResponseData;
            Action<DriverCommandResponseData> onResponse;
            if (response?.RequestId != null && _pending.TryRemove(response.RequestId, out onResponse))
            {
                onResponse(response);
            }
            return null;
        }
    }
}
