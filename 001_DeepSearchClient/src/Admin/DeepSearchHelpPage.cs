/*
 * Wraps a fill-docked help view as a user control.
 */
using System.Windows.Forms;

namespace DeepSearchClient.Admin
{
    public partial class DeepSearchHelpPage : UserControl
    {
        public DeepSearchHelpPage()
        {
            InitializeComponent();
        }
    }
}
