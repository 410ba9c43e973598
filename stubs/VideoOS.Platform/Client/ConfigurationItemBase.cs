// Stand-in for the host SDK (VideoOS.Platform.Data.Notification): a configuration item's properties,
// saved under the site's state folder.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace VideoOS.Platform.Data.Notification
{
    /// <summary>
    /// String properties that the host loads for an item and the item saves.
    /// </summary>
    public abstract class ConfigurationItemBase
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        /// <summary>
        /// The name the host keeps the properties under; nothing is saved without it.
        /// </summary>
        public string PropertiesKey { get; set; }

        public void SetProperty(string key, string value)
        {
            lock (_properties)
            {
                _properties[key] = value;
            }
        }

        /// <summary>
        /// The property's value, or null.
        /// </summary>
        public string GetProperty(string key)
        {
            lock (_properties)
            {
                string value;
                return _properties.TryGetValue(key, out value) ? value : null;
            }
        }

        /// <summary>
        /// Sets the given properties, then the ones saved for this item over them.
        /// </summary>
        public void LoadProperties(IDictionary<string, string> properties)
        {
            foreach (KeyValuePair<string, string> pair in properties)
            {
                SetProperty(pair.Key, pair.Value);
            }
            string path = PropertiesPath;
            if (path != null && File.Exists(path))
            {
                foreach (KeyValuePair<string, string> pair in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)))
                {
                    SetProperty(pair.Key, pair.Value);
                }
            }
        }

        public void SaveProperties()
        {
            string path = PropertiesPath;
            if (path == null)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            lock (_properties)
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(_properties, Formatting.Indented));
            }
        }

        private string PropertiesPath
        {
            get { return PropertiesKey == null ? null : Path.Combine(SiteFile.Instance.StateFolder, "properties", PropertiesKey + ".json"); }
        }
    }
}
