// Stand-in for the host SDK (VideoOS.Platform): the manager behind a Management Client node.
using System.Collections.Generic;
using System.Windows.Forms;

namespace VideoOS.Platform.Admin
{
    /// <summary>
    /// Keeps a node's items and makes, fills and releases its detail control; the host calls Init
    /// before the control is made.
    /// </summary>
    public abstract class ItemManager
    {
        /// <summary>
        /// The item whose detail is shown.
        /// </summary>
        public Item CurrentItem { get; set; }

        public virtual void Init()
        {
        }

        public virtual void Close()
        {
        }

        /// <summary>
        /// The node's items; none unless the plug-in keeps some.
        /// </summary>
        public virtual List<Item> GetItems()
        {
            return new List<Item>();
        }

        public abstract UserControl GenerateDetailUserControl();

        public abstract void FillUserControl(Item item);

        public virtual void ReleaseUserControl()
        {
        }
    }
}
