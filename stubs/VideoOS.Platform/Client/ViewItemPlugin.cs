// Stand-in for the host SDK (VideoOS.Platform.Client): a kind of view item the Smart Client offers.
using System;
using System.Drawing;

namespace VideoOS.Platform.Client
{
    public abstract class ViewItemPlugin
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public virtual Image Icon
        {
            get { return null; }
        }

        public virtual bool IsPrintEnabled
        {
            get { return false; }
        }

        public abstract void Init();

        public abstract void Close();

        /// <summary>
        /// The host asks for one manager per view item of this kind in a view.
        /// </summary>
        public abstract ViewItemManager GenerateViewItemManager();
    }
}
