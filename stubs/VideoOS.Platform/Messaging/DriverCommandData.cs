// Stand-in for the host SDK (VideoOS.Platform.Messaging): a command sent through the recording server to a device's driver.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.Messaging
{
    /// <summary>
    /// A driver command: its name (a CGI path or a command name) and its parameters.
    /// </summary>
    public partial class DriverCommandData
    {
        public string RequestId { get; set; } = Guid.NewGuid().ToString();

        public string Command { get; set; }

        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// A device's answer to a driver command.
    /// </summary>
    public partial class DriverCommandResponseData
    {
        public string RequestId { get; set; }

        public string Command { get; set; }

        public bool Success { get; set; }

        public string Response { get; set; }
    }
}
