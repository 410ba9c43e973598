using System;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace MELTALIX.MIP.Utils.DriverCommand
{
    /// <summary>
    /// Drives a MELTALIX camera's motorised zoom and focus through the recording server's
    /// driver-command channel with the camera's remote-focus CGI, and tells whether the camera has
    /// them.
    /// </summary>
    public class RemoteFocusCgiDriverCmder
    {
        public const string CapabilityCommand = "GetRemoteFocusCapability";
        public const string RemoteFocusCommand = "RemoteFocusCgi";

        private readonly DriverCommandChannel _channel = new DriverCommandChannel();
        private Item _camera;

        /// <summary>
        /// Raised with the camera and whether it has remote focus, once it answered Start.
        /// </summary>
        public event Action<Item, bool> OnRemoteFocusVisibilityResponse;

        /// <summary>
        /// Zoom motor speed, 1 to 7.
        /// </summary>
        public int ZoomSpeed { get; set; } = 4;

        /// <summary>
        /// Focus motor speed, 1 to 7.
        /// </summary>
        public int FocusSpeed { get; set; } = 6;

        public void Init()
        {
            _channel.Open();
        }

        public void Close()
        {
            _channel.Close();
            _camera = null;
        }

        /// <summary>
        /// Asks the camera whether it has remote focus; a later Start replaces the camera.
        /// </summary>
        public void Start(Item camera)
        {
            _camera = camera;
            if (camera == null)
            {
                return;
            }
            _channel.Post(camera, CapabilityCommand, new Dictionary<string, string>(), response =>
            {
                if (_camera != null && _camera.FQID.EqualGuids(camera.FQID))
                {
                    OnRemoteFocusVisibilityResponse?.Invoke(camera, response.Success && response.Response == "true");
                }
            });
        }

        /// <summary>
        /// Sends a motor command ("ZoomIn", "ZoomOut", "FocusNear", "FocusFar", "AutoFocus" or
        /// "Stop") to the camera and returns the CGI parameters sent.
        /// </summary>
        public string GetRemoteFocusCgiParam(Item camera, string motor)
        {
            string parameters = CgiParameters(motor, ZoomSpeed, FocusSpeed);
            if (camera != null && parameters != null)
            {
                _channel.Post(camera, RemoteFocusCommand, new Dictionary<string, string> { ["Cgi"] = parameters }, response =>
                {
                    if (!response.Success)
                    {
                        EnvironmentManager.Instance.Log(true, "RemoteFocusCgiDriverCmder", camera.Name + ": " + response.Response);
                    }
                });
            }
            return parameters;
        }

        /// <summary>
        /// The CGI parameters of a motor command, or null for an unknown motor.
        /// </summary>
        public static string CgiParameters(string motor, int zoomSpeed, int focusSpeed)
        {
            switch (motor)
            {
                case "ZoomIn":
                    return "function=zoom&direction=tele&speed=" + zoomSpeed;
                case "ZoomOut":
                    return "function=zoom&direction=wide&speed=" + zoomSpeed;
                case "FocusNear":
                    return "function=focus&direction=near&speed=" + focusSpeed;
                case "FocusFar":
                    return "function=focus&direction=far&speed=" + focusSpeed;
                case "AutoFocus":
                    return "function=autofocus";
                case "Stop":
                    return "function=stop";
                default:
                    return null;
            }
        }
    }
}
