// Stand-in for the host SDK (VideoOS.Platform): a tab the Management Client adds to an item's page.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VideoOS.Platform.Admin
{
    /// <summary>
    /// A tab on the pages of items of AssociatedKind, shown where IsVisible says so.
    /// </summary>
    public abstract class TabPlugin
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public abstract Guid AssociatedKind { get; }

        public virtual Image Icon
        {
            get { return null; }
        }

        public abstract void Init();

        public abstract void Close();

        public abstract TabUserControl GenerateUserControl(Item item);

        public virtual bool IsVisible(Item associatedItem)
        {
            return true;
        }
    }

    /// <summary>
    /// The WinForms control of a tab.
    /// </summary>
    public class TabUserControl : UserControl
    {
    }
}
