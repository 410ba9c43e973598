// Stand-in for the host SDK (VideoOS.Platform): an item of the site's configuration.
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.Platform
{
    /// <summary>
    /// An item of the configuration (server, camera, metadata device, folder, ...) or one a plug-in makes.
    /// </summary>
    public partial class Item
    {
        public Item()
        {
        }

        public Item(FQID fqid, string name)
        {
            FQID = fqid;
            Name = name;
        }

        public FQID FQID { get; set; }

        public string Name { get; set; }

        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The child items; the site loader fills them.
        /// </summary>
        internal List<Item> Children { get; } = new List<Item>();

        /// <summary>
        /// The related items (a camera's metadata devices); the site loader fills them.
        /// </summary>
        internal List<FQID> Related { get; } = new List<FQID>();

        public virtual HasChildren HasChildren
        {
            get { return Children.Count > 0 ? HasChildren.Yes : HasChildren.No; }
        }

        public virtual List<Item> GetChildren()
        {
            return new List<Item>(Children);
        }

        public virtual List<Item> GetRelated()
        {
            return Related.Select(fqid => Configuration.Instance.GetItem(fqid)).Where(item => item != null).ToList();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
