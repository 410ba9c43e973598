// Stand-in for the host SDK (VideoOS.Platform): the host's environment, log and message hub.
// Other parts of the stand-in add their members in partial files beside their own classes.
using System;

namespace VideoOS.Platform
{
    /// <summary>
    /// The one environment of the host process.
    /// </summary>
    public partial class EnvironmentManager
    {
        private static readonly EnvironmentManager _instance = new EnvironmentManager();
        private readonly object _logLock = new object();

        /// <summary>
        /// The environment manager of this process.
        /// </summary>
        public static EnvironmentManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The host program this process stands for; the host sets it before loading the plug-ins.
        /// </summary>
        public EnvironmentType EnvironmentType { get; set; } = EnvironmentType.Service;

        /// <summary>
        /// Writes one line of the host log to standard output.
        /// </summary>
        public void Log(bool isError, string source, string message)
        {
            Log(isError, source, message, null);
        }

        /// <summary>
        /// Writes one line of the host log to standard output.
        /// </summary>
        public void Log(bool isError, string source, string message, object[] args)
        {
            string text = args != null && args.Length > 0 ? string.Format(message, args) : message;
            lock (_logLock)
            {
                Console.WriteLine("{0:HH:mm:ss} {1} [{2}] {3}", DateTime.Now, isError ? "ERROR" : "INFO ", source, text);
            }
        }
    }
}
