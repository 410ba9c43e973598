using System;
using System.Collections.Generic;
using MELTALIX.Search.QueryMessage;
using Newtonsoft.Json;

namespace MELTALIX.Search.Query
{
    /// <summary>
    /// Answers a VCA capability request: one {"CameraId", "Features"} entry per asked camera, the
    /// features from the getter the server sets ("Invalid" when it knows none).
    /// </summary>
    public class VCACapsRequestHandler
    {
        private Func<string, string> _getFeaturesByCameraId;

        /// <summary>
        /// Receives the response JSON; called before HandleVCACapsRequestMessage returns.
        /// </summary>
        public Action<string> FireResultCallback { get; set; }

        public void SetFeaturesGetter(Func<string, string> getFeaturesByCameraId)
        {
            _getFeaturesByCameraId = getFeaturesByCameraId;
        }

        public void HandleVCACapsRequestMessage(string json)
        {
            VCACapsRequestData request;
            try
            {
                request = JsonConvert.DeserializeObject<VCACapsRequestData>(json);
            }
            catch (JsonException)
            {
                return;
            }
            var response = new VCACapsResponseData();
            foreach (string cameraId in request?.CameraIds ?? new List<string>())
            {
                response.Results.Add(new Dictionary<string, string>
                {
                    ["CameraId"] = cameraId,
                    ["Features"] = _getFeaturesByCameraId?.Invoke(cameraId) ?? "Invalid"
                });
            }
            FireResultCallback?.Invoke(JsonConvert.SerializeObject(response));
        }
    }
}
