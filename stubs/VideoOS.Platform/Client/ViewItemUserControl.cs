// Stand-in for the host SDK (VideoOS.Platform.Client): the WinForms control of a view item and the
// window it is shown in.
using System;
using System.Windows.Forms;

namespace VideoOS.Platform.Client
{
    /// <summary>
    /// Where a view item is shown: its view (whose children are the view item instances) and the
    /// window.
    /// </summary>
    public class WindowInformation
    {
        public Item ViewAndLayoutItem { get; set; }

        public Item Window { get; set; }
    }

    /// <summary>
    /// A view item's control; the host sets WindowInformation before Init.
    /// </summary>
    public class ViewItemUserControl : UserControl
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

        public event EventHandler ClickEvent;

        public event EventHandler DoubleClickEvent;

        public virtual void Init()
        {
        }

        public virtual void Close()
        {
        }

        public void FireClickEvent()
        {
            ClickEvent?.Invoke(this, EventArgs.Empty);
        }

        public void FireDoubleClickEvent()
        {
            DoubleClickEvent?.Invoke(this, EventArgs.Empty);
        }
    }
}
