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

namespace VideoOS.Platform.Client
{
    /// <summary>
    /// A view item's WPF control; the host sets WindowInformation before Init.
    /// </summary>
    public class ViewItemWpfUserControl : UserControl
    {
        public WindowInformation WindowInformation { get; set; }

        public virtual bool Maximizable
        {
            get { return false; }
        }

        public virtual bool Selectable
        {
            get { return false; }
        }

        public virtual bool Selected { get; set; }

        public event System.EventHandler ClickEvent;

        public event System.EventHandler DoubleClickEvent;

        public virtual void Init()
        {
        }

        public virtual void Close()
        {
        }

        public virtual void Print()
        {
        }

        /// <summary>
        /// Hands the item's name and details to the host's print job (here: the host log).
        /// </summary>
        public void Print(string name, string information)
        {
            EnvironmentManager.Instance.Log(false, "Print", name + ": " + information);
        }

        public void FireClickEvent()
        {
            ClickEvent?.Invoke(this, System.EventArgs.Empty);
        }

        public void FireDoubleClickEvent()
        {
            DoubleClickEvent?.Invoke(this, System.EventArgs.Empty);
        }
    }
}
