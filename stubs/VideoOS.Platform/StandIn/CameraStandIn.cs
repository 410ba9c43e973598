// Stand-in for the cameras of the site: each answers the driver commands sent to it through the host
// API from its entry in site.json and its data file. Other parts add commands in partial files
// (AddClientCommands, AddViewerCommands).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform.StandIn
{
    /// <summary>
    /// The camera stand-ins: a camera is up when it is enabled and not marked "Online": false;
    /// it answers the commands of <see cref="Commands"/>.
    /// </summary>
    public static partial class CameraStandIn
    {
        /// <summary>
        /// The command table: command name → answer made from the camera's site entry and the command.
        /// </summary>
        public static readonly Dictionary<string, Func<JObject, DriverCommandData, string>> Commands = new Dictionary<string, Func<JObject, DriverCommandData, string>>(StringComparer.OrdinalIgnoreCase);

        static CameraStandIn()
        {
            AddServerCommands(Commands);
            AddClientCommands(Commands);
            AddViewerCommands(Commands);
        }

        /// <summary>
        /// The moment the host started: the data files' time offsets are laid from here.
        /// </summary>
        public static DateTime HostStartUtc { get; set; } = DateTime.UtcNow;

        static partial void AddClientCommands(Dictionary<string, Func<JObject, DriverCommandData, string>> commands);

        static partial void AddViewerCommands(Dictionary<string, Func<JObject, DriverCommandData, string>> commands);

        /// <summary>
        /// True when the camera's stand-in is up.
        /// </summary>
        public static bool IsUp(JObject camera)
        {
            return camera != null && ((bool?)camera["Enabled"] ?? true) && ((bool?)camera["Online"] ?? true);
        }

        /// <summary>
        /// Answers a driver command message whose related item is the camera.
        /// </summary>
        public static DriverCommandResponseData Handle(Message message, FQID destination, FQID sender)
        {
            var command = message.Data as DriverCommandData;
            var response = new DriverCommandResponseData { RequestId = command?.RequestId, Command = command?.Command };
            JObject camera = message.RelatedFQID == null ? null : SiteFile.Instance.Camera(message.RelatedFQID.ObjectId);
            Func<JObject, DriverCommandData, string> answer;
            if (!IsUp(camera))
            {
                response.Response = "Camera not responding";
            }
            else if (command == null || !Commands.TryGetValue(command.Command ?? string.Empty, out answer))
            {
                response.Response = "Unknown command";
            }
            else
            {
                try
                {
                    response.Response = answer(camera, command);
                    response.Success = true;
                }
                catch (Exception ex)
                {
                    response.Response = ex.Message;
                }
            }
            return response;
        }

        /// <summary>
        /// The camera's data file (the site entry's "DataFile"), parsed.
        /// </summary>
        public static JObject ReadDataFile(JObject camera, string field = "DataFile")
        {
            return JObject.Parse(File.ReadAllText(SiteFile.Instance.GetPath((string)camera[field])));
        }

        private static void AddServerCommands(Dictionary<string, Func<JObject, DriverCommandData, string>> commands)
        {
            commands["GetVCAPackageFeatures"] = (camera, command) => (string)ReadDataFile(camera)["Features"];
            commands["GetVCAObjectMeta"] = GetObjectMetadata;
        }

        /// <summary>
        /// The objects whose trace has points in [StartTime, EndTime) (epoch ms), with those points.
        /// The data file's objects repeat every CycleSeconds from the host's start; an object's id is
        /// its start time in epoch ms.
        /// </summary>
        private static string GetObjectMetadata(JObject camera, DriverCommandData command)
        {
            long start = long.Parse(command.Parameters["StartTime"]);
            long end = long.Parse(command.Parameters["EndTime"]);
            JObject data = ReadDataFile(camera);
            long cycle = (long)data["CycleSeconds"] * 1000;
            long origin = new DateTimeOffset(HostStartUtc).ToUnixTimeMilliseconds();
            var objects = new JArray();
            for (long k = (long)Math.Floor((start - origin) / (double)cycle) - 1; origin + k * cycle < end; k++)
            {
                long cycleStart = origin + k * cycle;
                foreach (JObject item in data["Objects"].Children<JObject>())
                {
                    List<long[]> trace = item["Trace"].Select(p => new[] { (long)p[0], (long)p[1], cycleStart + (long)p[2] }).ToList();
                    List<long[]> inRange = trace.Where(p => p[2] >= start && p[2] < end).ToList();
                    if (inRange.Count == 0)
                    {
                        continue;
                    }
                    var result = (JObject)item.DeepClone();
                    result["ObjectID"] = trace[0][2].ToString();
                    result["StartTime"] = trace[0][2];
                    result["EndTime"] = trace[trace.Count - 1][2];
                    result["Trace"] = JArray.FromObject(inRange);
                    objects.Add(result);
                }
            }
            var answer = new JObject
            {
                ["CameraId"] = ((Guid)camera["Id"]).ToString(),
                ["StartTime"] = start,
                ["EndTime"] = end,
                ["Objects"] = objects
            };
            return answer.ToString(Formatting.None);
        }
    }
}
