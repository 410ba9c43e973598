// Stand-in for the cameras of the site: the remote-focus CGI of cameras whose site entry says
// "RemoteFocus": true. Each camera keeps its zoom and focus motor positions (0 to 1000).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform.StandIn
{
    public static partial class CameraStandIn
    {
        private static readonly ConcurrentDictionary<Guid, int[]> _lensPositions = new ConcurrentDictionary<Guid, int[]>();

        static partial void AddViewerCommands(Dictionary<string, Func<JObject, DriverCommandData, string>> commands)
        {
            commands["GetRemoteFocusCapability"] = (camera, command) => ((bool?)camera["RemoteFocus"] == true) ? "true" : "false";
            commands["RemoteFocusCgi"] = RemoteFocusCgi;
        }

        /// <summary>
        /// Moves the zoom or focus motor one step of its speed (or focuses automatically) and answers
        /// the motors' positions.
        /// </summary>
        private static string RemoteFocusCgi(JObject camera, DriverCommandData command)
        {
            if ((bool?)camera["RemoteFocus"] != true)
            {
                throw new InvalidOperationException("Remote focus not supported");
            }
            Dictionary<string, string> cgi = command.Parameters["Cgi"].Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty);
            int[] position = _lensPositions.GetOrAdd((Guid)camera["Id"], id => new[] { 0, 500 });
            int speed = cgi.ContainsKey("speed") ? int.Parse(cgi["speed"]) : 0;
            lock (position)
            {
                switch (cgi["function"])
                {
                    case "zoom":
                        position[0] = Math.Max(0, Math.Min(1000, position[0] + (cgi["direction"] == "tele" ? speed : -speed) * 10));
                        break;
                    case "focus":
                        position[1] = Math.Max(0, Math.Min(1000, position[1] + (cgi["direction"] == "far" ? speed : -speed) * 10));
                        break;
                    case "autofocus":
                        position[1] = 500;
                        break;
                    case "stop":
                        break;
                    default:
                        throw new ArgumentException("Unknown function " + cgi["function"]);
                }
                return "zoom=" + position[0] + "&focus=" + position[1];
            }
        }
    }
}
