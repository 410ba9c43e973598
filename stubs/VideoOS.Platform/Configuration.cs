// Stand-in for the host SDK (VideoOS.Platform): the site's configuration, built from the site file.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VideoOS.Platform
{
    /// <summary>
    /// The items of the site: one system folder per recording server for cameras, metadata devices
    /// and hardware, holding the enabled devices of that server.
    /// </summary>
    public partial class Configuration
    {
        private static readonly Lazy<Configuration> _instance = new Lazy<Configuration>(() => new Configuration());
        private readonly Dictionary<Guid, List<Item>> _roots = new Dictionary<Guid, List<Item>>();
        private readonly Dictionary<Guid, Item> _items = new Dictionary<Guid, Item>();

        private Configuration()
        {
            SiteFile site = SiteFile.Instance;
            JObject ms = site.ManagementServer;
            ManagementServerId = new ServerId("XPCO", (string)ms["Address"], (int?)ms["Port"] ?? 80, (Guid)ms["Id"]);
            MasterSite = new FQID(ManagementServerId, Guid.Empty, ManagementServerId.Id, FolderType.No, Kind.Server);
            var siteItem = new Item(MasterSite, (string)ms["Name"]);
            _items[MasterSite.ObjectId] = siteItem;
            _roots[Kind.Server] = new List<Item> { siteItem };
            foreach (JObject rs in site.RecordingServers)
            {
                var serverId = new ServerId("XPCORS", (string)rs["Address"], (int?)rs["Port"] ?? 7563, (Guid)rs["Id"]);
                var rsItem = new Item(new FQID(serverId, MasterSite.ObjectId, serverId.Id, FolderType.No, Kind.Server), (string)rs["Name"]);
                siteItem.Children.Add(rsItem);
                _items[serverId.Id] = rsItem;
                Item hardwareFolder = AddFolder(Kind.Hardware, serverId, rsItem.Name);
                Item cameraFolder = AddFolder(Kind.Camera, serverId, rsItem.Name);
                Item metadataFolder = AddFolder(Kind.Metadata, serverId, rsItem.Name);
                foreach (JObject hw in SiteFile.Children(rs, "Hardware").Where(IsEnabled))
                {
                    Item hwItem = AddItem(hardwareFolder, hw, serverId, serverId.Id, Kind.Hardware);
                    foreach (JObject camera in SiteFile.Children(hw, "Cameras").Where(IsEnabled))
                    {
                        Item item = AddItem(cameraFolder, camera, serverId, hwItem.FQID.ObjectId, Kind.Camera);
                        hwItem.Children.Add(item);
                        foreach (JToken related in camera["Related"] ?? new JArray())
                        {
                            item.Related.Add(new FQID(serverId, hwItem.FQID.ObjectId, (Guid)related, FolderType.No, Kind.Metadata));
                        }
                    }
                    foreach (JObject metadata in SiteFile.Children(hw, "Metadata").Where(IsEnabled))
                    {
                        hwItem.Children.Add(AddItem(metadataFolder, metadata, serverId, hwItem.FQID.ObjectId, Kind.Metadata));
                    }
                }
            }
        }

        public static Configuration Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// The management server of the site.
        /// </summary>
        public FQID MasterSite { get; }

        internal ServerId ManagementServerId { get; }

        /// <summary>
        /// The top items of a kind: one system folder per recording server holding its devices.
        /// </summary>
        public List<Item> GetItemsByKind(Guid kind)
        {
            List<Item> roots;
            return _roots.TryGetValue(kind, out roots) ? new List<Item>(roots) : new List<Item>();
        }

        /// <summary>
        /// The item with the id and kind of this FQID, or null.
        /// </summary>
        public Item GetItem(FQID fqid)
        {
            return fqid == null ? null : GetItem(fqid.ObjectId, fqid.Kind);
        }

        /// <summary>
        /// The item with this id and kind, or null.
        /// </summary>
        public Item GetItem(Guid id, Guid kind)
        {
            Item item;
            return _items.TryGetValue(id, out item) && item.FQID.Kind == kind ? item : null;
        }

        /// <summary>
        /// This stub ignores the server id and finds the item by id and kind alone; the SDK's
        /// overload uses the server id in the lookup.
        /// </summary>
        public Item GetItem(Guid serverId, Guid id, Guid kind)
        {
            return GetItem(id, kind);
        }

        private static bool IsEnabled(JObject item)
        {
            return (bool?)item["Enabled"] ?? true;
        }

        private Item AddFolder(Guid kind, ServerId serverId, string name)
        {
            var folder = new Item(new FQID(serverId, MasterSite.ObjectId, serverId.Id, FolderType.SystemDefined, kind), name);
            if (!_roots.ContainsKey(kind))
            {
                _roots[kind] = new List<Item>();
            }
            _roots[kind].Add(folder);
            return folder;
        }

        private Item AddItem(Item folder, JObject raw, ServerId serverId, Guid parentId, Guid kind)
        {
            var item = new Item(new FQID(serverId, parentId, (Guid)raw["Id"], FolderType.No, kind), (string)raw["Name"]);
            folder.Children.Add(item);
            _items[item.FQID.ObjectId] = item;
            return item;
        }
    }
}
