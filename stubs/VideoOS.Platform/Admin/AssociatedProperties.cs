// Stand-in for the host SDK (VideoOS.Platform): properties a plug-in keeps with an item of the site
// (a camera), saved under the site's state folder so that every host process sees them.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using VideoOS.Platform.Admin;

namespace VideoOS.Platform.Admin
{
    /// <summary>
    /// One plug-in's properties on one item.
    /// </summary>
    public class AssociatedProperties
    {
        public FQID AssociatedFQID { get; set; }

        public Guid PluginId { get; set; }

        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }
}

namespace VideoOS.Platform
{
    public partial class Configuration
    {
        /// <summary>
        /// The plug-in's properties on the item, empty when it has none.
        /// </summary>
        public AssociatedProperties GetAssociatedProperties(Item item, Guid pluginId)
        {
            var properties = new AssociatedProperties { AssociatedFQID = item.FQID, PluginId = pluginId };
            string path = AssociatedPropertiesPath(item.FQID, pluginId);
            if (File.Exists(path))
            {
                properties.Properties = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            }
            return properties;
        }

        public void SaveAssociatedProperties(AssociatedProperties properties)
        {
            string path = AssociatedPropertiesPath(properties.AssociatedFQID, properties.PluginId);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Written beside the file and then put in its place, so that a reader never sees a partial file.
            string written = path + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(written, JsonConvert.SerializeObject(properties.Properties, Formatting.Indented));
            if (File.Exists(path))
            {
                File.Replace(written, path, null);
            }
            else
            {
                File.Move(written, path);
            }
        }

        private static string AssociatedPropertiesPath(FQID fqid, Guid pluginId)
        {
            return Path.Combine(SiteFile.Instance.StateFolder, "associated", fqid.ObjectId + "_" + pluginId + ".json");
        }
    }
}
