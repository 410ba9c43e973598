// Stand-in for the host SDK (VideoOS.Platform): the error the host SDK throws.
using System;

namespace VideoOS.Platform
{
    /// <summary>
    /// Thrown by the host SDK when a call cannot be served (item not found, not connected, ...).
    /// </summary>
    public partial class MIPException : Exception
    {
        public MIPException(string message)
            : base(message)
        {
        }

        public MIPException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
