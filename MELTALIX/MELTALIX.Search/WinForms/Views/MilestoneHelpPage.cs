/*
 * A plain help page: a read-only, borderless, multiline text box fills the control and shows a
 * fixed text about the set-up, the event server and searching, with 12 pixels of white padding
 * around it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MELTALIX.Search.WinForms.Views
{
    /// <summary>
    /// The help page of the Deep Search plug-ins: what they do and where they are set up.
    /// </summary>
    public class MilestoneHelpPage : UserControl
    {
        /// <summary>
        /// Lines are broken with "\r\n" because a multiline TextBox starts a new line only at a
        /// carriage return followed by a line feed.
        /// </summary>
        private const string HelpText =
            "MELTALIX Deep Search\r\n\r\n" +
            "Deep Search finds people and vehicles in the object metadata that MELTALIX cameras record.\r\n\r\n" +
            "Set-up (Management Client)\r\n" +
            "  1. Open \"Deep Search Configuration\".\r\n" +
            "  2. Press Refresh to list the MELTALIX cameras and the features each one reports.\r\n" +
            "  3. Switch Deep Search on or off per camera (only cameras that support it can be switched on).\r\n" +
            "  4. Press Save to keep the list, or Cancel to go back to the last saved list.\r\n\r\n" +
            "Event server\r\n" +
            "  The Deep Search server plug-in collects the object metadata of the cameras every minute into one database per camera and day, " +
            "removes databases past the storage's retention time, and answers the clients' capability and search requests.\r\n\r\n" +
            "Search (Smart Client)\r\n" +
            "  In the Search workspace choose the \"Deep Search\" filter, pick the cameras and the object attributes, and search. " +
            "A person found can be searched again across the cameras (re-identification) by body or face.";

        private readonly TextBox _text;

        public MilestoneHelpPage()
        {
            // There is only a vertical scroll bar, and WordWrap stays at its default of on, so
            // long paragraphs wrap to the width instead of scrolling sideways.
            _text = new TextBox
            {
                Name = "helpText",
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Text = HelpText
            };
            // The control's own background matches the text box, so the padding around it does not
            // show as a frame.
            BackColor = Color.White;
            Padding = new Padding(12);
            Controls.Add(_text);
        }
    }
}
