using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace MELTALIX.MIP.Utils.DriverCommand
{
    /// <summary>
    /// Sends VCA commands to MELTALIX cameras through the recording server's driver-command channel
    /// and raises the cameras' answers: the VCA package features and the object metadata of a time range.
    /// </summary>
    public class VCADriverCmder
    {
        public const string GetFeaturesCommand = "GetVCAPackageFeatures";
        public const string GetObjectMetaCommand = "GetVCAObjectMeta";

        private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);
        private readonly DriverCommandChannel _channel = new DriverCommandChannel();

        /// <summary>
        /// Raised with a camera and its features string when the camera answered.
        /// </summary>
        public event Action<Item, string> OnVCAPackageFeaturesResponse;

        /// <summary>
        /// Raised with a camera and its object metadata JSON when the camera answered.
        /// </summary>
        public event Action<Item, string> OnVCAObjectMetaResponse;

        public Action<string> LogPrint { get; set; }

        public void Init()
        {
            _channel.Open();
        }

        public void Close()
        {
            _channel.Close();
        }

        /// <summary>
        /// Asks each camera for its features; each camera that answers raises OnVCAPackageFeaturesResponse.
        /// </summary>
        public async Task ValidateCameraFeaturesAsync(List<Item> cameras)
        {
            Dictionary<Item, string> features = await GetCameraFeaturesAsync(cameras).ConfigureAwait(false);
            foreach (KeyValuePair<Item, string> pair in features.Where(p => p.Value != "Invalid"))
            {
                OnVCAPackageFeaturesResponse?.Invoke(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// The features of each camera; "Invalid" for a camera that does not answer in time.
        /// </summary>
        public async Task<Dictionary<Item, string>> GetCameraFeaturesAsync(IList<Item> cameras)
        {
            var requests = cameras.Select(camera => new { Camera = camera, Task = SendAsync(camera, GetFeaturesCommand, new Dictionary<string, string>()) }).ToList();
            var result = new Dictionary<Item, string>();
            foreach (var request in requests)
            {
                DriverCommandResponseData response = await request.Task.ConfigureAwait(false);
                result[request.Camera] = response != null && response.Success && !string.IsNullOrEmpty(response.Response) ? response.Response : "Invalid";
            }
            return result;
        }

        /// <summary>
        /// Asks the camera for its object metadata of [startTime, endTime); the answer raises OnVCAObjectMetaResponse.
        /// </summary>
        public void PostMessageToGetVCAObjectMeta(Item camera, DateTimeOffset startTime, DateTimeOffset endTime)
        {
            var parameters = new Dictionary<string, string>
            {
                ["StartTime"] = startTime.ToUnixTimeMilliseconds().ToString(),
                ["EndTime"] = endTime.ToUnixTimeMilliseconds().ToString()
            };
            _channel.Post(camera, GetObjectMetaCommand, parameters, response =>
            {
                if (response.Success)
                {
                    OnVCAObjectMetaResponse?.Invoke(camera, response.Response);
                }
                else
                {
                    LogPrint?.Invoke($"[Driver] {camera.Name}: {GetObjectMetaCommand} failed: {response.Response}");
                }
            });
        }

        private Task<DriverCommandResponseData> SendAsync(Item camera, string command, Dictionary<string, string> parameters)
        {
            var completion = new TaskCompletionSource<DriverCommandResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
            string requestId = _channel.Post(camera, command, parameters, response => completion.TrySetResult(response));
            Task.Delay(_timeout).ContinueWith(_ =>
            {
                if (_channel.Cancel(requestId))
                {
                    LogPrint?.Invoke($"[Driver] {camera.Name}: {command} timed out");
                    completion.TrySetResult(null);
                }
            });
            return completion.Task;
        }
    }
}
