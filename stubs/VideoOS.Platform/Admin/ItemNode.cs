// Stand-in for the host SDK (VideoOS.Platform): a node of the Management Client's tree.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace VideoOS.Platform.Admin
{
    /// <summary>
    /// Where the Management Client lists a node.
    /// </summary>
    public enum Category
    {
        Unknown,
        Server,
        Layout,
        VideoIn,
        MaintenanceSettings
    }

    /// <summary>
    /// How many items a node may hold.
    /// </summary>
    public enum ItemsAllowed
    {
        None,
        One,
        Many
    }

    /// <summary>
    /// A kind of plug-in item shown in the Management Client; its ItemManager makes the detail control.
    /// </summary>
    public class ItemNode
    {
        public ItemNode(Guid kind, Guid parentKind, string name, Image image, string namePlural, Image imagePlural,
            Category category, bool includeInExport, ItemsAllowed itemsAllowed, ItemManager itemManager, List<ItemNode> children)
        {
            Kind = kind;
            ParentKind = parentKind;
            Name = name;
            Image = image;
            NamePlural = namePlural;
            ImagePlural = imagePlural;
            Category = category;
            IncludeInExport = includeInExport;
            ItemsAllowed = itemsAllowed;
            ItemManager = itemManager;
            Children = children ?? new List<ItemNode>();
        }

        public Guid Kind { get; }

        public Guid ParentKind { get; }

        public string Name { get; }

        public Image Image { get; }

        public string NamePlural { get; }

        public Image ImagePlural { get; }

        public Category Category { get; }

        public bool IncludeInExport { get; }

        public ItemsAllowed ItemsAllowed { get; }

        public ItemManager ItemManager { get; }

        public List<ItemNode> Children { get; }
    }
}
