// Stand-in for the host SDK (VideoOS.Platform.Messaging): the payloads of the Smart Client's
// playback messages.
using System;

namespace VideoOS.Platform.Messaging
{
    /// <summary>
    /// A playback command: "Begin", "End", "Previous", "Next", "PreviousSequence", "NextSequence",
    /// "PlayForward", "PlayReverse", "PlayStop" or "Goto" with its DateTime.
    /// </summary>
    public class PlaybackCommandData
    {
        public string Command { get; set; }

        public DateTime DateTime { get; set; }
    }

    /// <summary>
    /// A playback position with the times of the records before and after it.
    /// </summary>
    public class PlaybackTimeInformationData
    {
        public DateTime PreviousTime { get; set; }

        public DateTime CurrentTime { get; set; }

        public DateTime NextTime { get; set; }
    }
}
