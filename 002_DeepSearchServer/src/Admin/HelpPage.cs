/*
 * Shows a fixed help text for the server plug-in: a white user control filled by one padded label,
 * with no input and no behaviour beyond display.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DeepSearchServer.Admin
{
    /// <summary>
    /// The server plug-in's page in the Management Client: what the event server plug-in does.
    /// </summary>
    public class HelpPage : UserControl
    {
        private readonly Label _label = new Label();

        public HelpPage()
        {
            // The label fills the control, so the text wraps to whatever size the host gives it.
            _label.Dock = DockStyle.Fill;
            _label.Padding = new Padding(12);
            _label.Text = "MELTALIX Deep Search Server Plug-in\r\n\r\n" +
                "Runs in the event server. Every minute it collects the object metadata of the MELTALIX cameras " +
                "that respond, record object metadata and support deep search, into one database per camera per day.\r\n" +
                "It deletes the databases of removed cameras, those older than the storage's retention time and, " +
                "while free space is low, the oldest ones.\r\n" +
                "It answers the Smart Client's capability requests and deep searches.\r\n\r\n" +
                "The database folder and the free space to keep are set in DeepSearchSettings.ini beside the plug-in.";
            BackColor = Color.White;
            Name = "HelpPage";
            // This is only the starting size; the docked label follows any later resize.
            Size = new Size(828, 593);
            Controls.Add(_label);
        }
    }
}
