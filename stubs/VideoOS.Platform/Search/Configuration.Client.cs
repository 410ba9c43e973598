// Stand-in for the host SDK (VideoOS.Platform): plug-in item and option configurations, kept as
// files of the stand-in site under VIDEOOS_SITE_STATE so that they are there at the next start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VideoOS.Platform
{
    public partial class Configuration
    {
        private readonly object _itemConfigurationLock = new object();

        /// <summary>
        /// The saved items of a plug-in of this kind; with a parent, only its children.
        /// </summary>
        public List<Item> GetItemConfigurations(Guid pluginId, Item parent, Guid kind)
        {
            lock (_itemConfigurationLock)
            {
                return ReadItemConfigurations(pluginId).Children<JObject>()
                    .Select(ToItem)
                    .Where(item => item.FQID.Kind == kind && (parent == null || item.FQID.ParentId == parent.FQID.ObjectId))
                    .ToList();
            }
        }

        /// <summary>
        /// Saves the item with its properties, replacing the saved item with the same id.
        /// </summary>
        public void SaveItemConfiguration(Guid pluginId, Item item)
        {
            lock (_itemConfigurationLock)
            {
                JArray items = ReadItemConfigurations(pluginId);
                foreach (JObject saved in items.Children<JObject>().Where(o => ToItem(o).FQID.ObjectId == item.FQID.ObjectId).ToList())
                {
                    saved.Remove();
                }
                items.Add(new JObject
                {
                    ["FQID"] = item.FQID.ToXmlNode().OuterXml,
                    ["Name"] = item.Name,
                    ["Properties"] = JObject.FromObject(item.Properties ?? new Dictionary<string, string>())
                });
                string file = ItemConfigurationFile(pluginId);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, items.ToString(Newtonsoft.Json.Formatting.Indented));
            }
        }

        /// <summary>
        /// The options of a plug-in (machine or shared), as the root element of its options file, or null when none is saved.
        /// </summary>
        public XmlNode GetOptionsConfiguration(Guid pluginId, bool machineOrShared)
        {
            string file = Path.Combine(SiteFile.Instance.StateFolder, "options", pluginId.ToString("D") + (machineOrShared ? ".machine" : ".shared") + ".xml");
            if (!File.Exists(file))
            {
                return null;
            }
            var document = new XmlDocument();
            document.Load(file);
            return document.DocumentElement;
        }

        private static string ItemConfigurationFile(Guid pluginId)
        {
            return Path.Combine(SiteFile.Instance.StateFolder, "items", pluginId.ToString("D") + ".json");
        }

        private static JArray ReadItemConfigurations(Guid pluginId)
        {
            string file = ItemConfigurationFile(pluginId);
            return File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
        }

        private static Item ToItem(JObject saved)
        {
            return new Item(new FQID((string)saved["FQID"]), (string)saved["Name"])
            {
                Properties = saved["Properties"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>()
            };
        }
    }
}
