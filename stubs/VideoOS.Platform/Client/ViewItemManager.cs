// Stand-in for the host SDK (VideoOS.Platform.Client): one view item's properties and the controls
// the host asks it for.
using System;
using VideoOS.Platform.Data.Notification;

namespace VideoOS.Platform.Client
{
    /// <summary>
    /// The host sets FQID and the saved properties, then calls PropertiesLoaded.
    /// </summary>
    public abstract class ViewItemManager : ConfigurationItemBase
    {
        protected ViewItemManager(string type)
        {
            Type = type;
        }

        public string Type { get; }

        /// <summary>
        /// The view item's id; ObjectIdString is its place among the view's items.
        /// </summary>
        public FQID FQID { get; set; }

        /// <summary>
        /// Raised when the item's properties were changed in setup.
        /// </summary>
        public event EventHandler PropertyChangedEvent;

        public virtual void PropertiesLoaded()
        {
        }

        public virtual ViewItemUserControl GenerateViewItemUserControl()
        {
            return null;
        }

        public virtual PropertiesWpfUserControl GeneratePropertiesWpfUserControl()
        {
            return null;
        }
    }
}
