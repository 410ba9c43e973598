// Stand-in for the host SDK (VideoOS.Platform.Client): the WPF panels the Smart Client hosts for
// plug-ins (view item properties, toolbar panels). WPF does not run under Mono.
using System.Windows.Controls;

namespace VideoOS.Platform.Client
{
    /// <summary>
    /// A view item's properties panel in setup.
    /// </summary>
    public class PropertiesWpfUserControl : UserControl
    {
        public virtual void Init()
        {
        }

        public virtual void Close()
        {
        }
    }

    /// <summary>
    /// The panel of a view item toolbar button.
    /// </summary>
    public class ToolbarPluginWpfUserControl : UserControl
    {
        public virtual void Init()
        {
        }

        public virtual void Close()
        {
        }
    }
}
