// Stand-in for the VMS site: reads stubs/site/site.json, the configuration that the host SDK stand-in serves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VideoOS.Platform
{
    /// <summary>
    /// The stand-in site: its folder (env var VIDEOOS_SITE, else found by walking up from this
    /// assembly to stubs/site), the folder where runs save state (VIDEOOS_SITE_STATE, default
    /// &lt;site&gt;/saved) and the raw JSON object of every item, so each part reads its own fields.
    /// </summary>
    public partial class SiteFile
    {
        private static readonly Lazy<SiteFile> _instance = new Lazy<SiteFile>(() => new SiteFile(FindFolder()));
        private readonly Dictionary<Guid, JObject> _items = new Dictionary<Guid, JObject>();

        public SiteFile(string folder)
        {
            Folder = Path.GetFullPath(folder);
            Root = JObject.Parse(File.ReadAllText(Path.Combine(Folder, "site.json")));
            StateFolder = Environment.GetEnvironmentVariable("VIDEOOS_SITE_STATE");
            if (string.IsNullOrEmpty(StateFolder))
            {
                StateFolder = Path.Combine(Folder, "saved");
                Environment.SetEnvironmentVariable("VIDEOOS_SITE_STATE", StateFolder);
            }
            Directory.CreateDirectory(StateFolder);
            foreach (JObject item in Root.Descendants().OfType<JObject>().Where(o => o["Id"] != null))
            {
                _items[(Guid)item["Id"]] = item;
            }
        }

        public static SiteFile Instance
        {
            get { return _instance.Value; }
        }

        public string Folder { get; }

        public string StateFolder { get; }

        public JObject Root { get; }

        public JObject ManagementServer
        {
            get { return (JObject)Root["ManagementServer"]; }
        }

        public IEnumerable<JObject> RecordingServers
        {
            get { return Root["RecordingServers"]?.Children<JObject>() ?? Enumerable.Empty<JObject>(); }
        }

        public IEnumerable<JObject> Cameras
        {
            get { return RecordingServers.SelectMany(rs => Children(rs, "Hardware")).SelectMany(hw => Children(hw, "Cameras")); }
        }

        /// <summary>
        /// The raw object of the item with this id (any kind), or null.
        /// </summary>
        public JObject Item(Guid id)
        {
            JObject item;
            return _items.TryGetValue(id, out item) ? item : null;
        }

        /// <summary>
        /// The raw object of the camera with this id, or null.
        /// </summary>
        public JObject Camera(Guid id)
        {
            return Cameras.FirstOrDefault(c => (Guid)c["Id"] == id);
        }

        /// <summary>
        /// The raw object that holds the item with this id (its hardware, recording server, ...), or null.
        /// </summary>
        public JObject Owner(Guid id)
        {
            JToken token = Item(id)?.Parent;
            while (token != null && !(token is JObject owner && owner["Id"] != null))
            {
                token = token.Parent;
            }
            return token as JObject;
        }

        /// <summary>
        /// A path relative to the site folder made full.
        /// </summary>
        public string GetPath(string relativePath)
        {
            return Path.GetFullPath(Path.Combine(Folder, relativePath));
        }

        public static IEnumerable<JObject> Children(JObject parent, string name)
        {
            return parent?[name]?.Children<JObject>() ?? Enumerable.Empty<JObject>();
        }

        private static string FindFolder()
        {
            string folder = Environment.GetEnvironmentVariable("VIDEOOS_SITE");
            if (!string.IsNullOrEmpty(folder))
            {
                return folder;
            }
            // The assembly's own folder (its code base, should the runner have copied it), then the
            // application's and the current folder.
            var starts = new[] { Path.GetDirectoryName(new Uri(typeof(SiteFile).Assembly.CodeBase).LocalPath), AppDomain.CurrentDomain.BaseDirectory, Environment.CurrentDirectory };
            foreach (string start in starts)
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "stubs", "site");
                    if (File.Exists(Path.Combine(candidate, "site.json")))
                    {
                        return candidate;
                    }
                }
            }
            throw new MIPException("Site file not found: set VIDEOOS_SITE to the folder of site.json");
        }
    }
}
