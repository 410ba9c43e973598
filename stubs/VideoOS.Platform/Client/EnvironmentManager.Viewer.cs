// Stand-in for the host SDK (VideoOS.Platform): the Smart Client's mode and its error handler.
using System;

namespace VideoOS.Platform
{
    /// <summary>
    /// The Smart Client's mode.
    /// </summary>
    public enum Mode
    {
        ClientLive,
        ClientPlayback,
        ClientSetup,
        Alert
    }

    public partial class EnvironmentManager
    {
        /// <summary>
        /// The client's current mode; the host sets it and sends ModeChangedIndication.
        /// </summary>
        public Mode Mode { get; set; } = Mode.ClientLive;

        /// <summary>
        /// True while the client has no connection to its server.
        /// </summary>
        public bool SmartClientInOfflineMode { get; set; }

        /// <summary>
        /// Logs an exception a plug-in did not handle.
        /// </summary>
        public void ExceptionHandler(string source, Exception exception)
        {
            Log(true, source, exception.ToString());
        }
    }
}
