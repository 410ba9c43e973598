// Stand-in for the host SDK (VideoOS.Platform.UI.Controls): the Smart Client's small WPF check box.
using System.Windows.Controls;

namespace VideoOS.Platform.UI.Controls
{
    /// <summary>
    /// A check box in the Smart Client's style.
    /// </summary>
    public class VideoOSCheckBoxSmall : CheckBox
    {
    }
}
