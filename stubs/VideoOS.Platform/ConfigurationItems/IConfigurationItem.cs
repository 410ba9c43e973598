// Stand-in for the host SDK (VideoOS.Platform.ConfigurationItems): configuration items read from the site file.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VideoOS.Platform.ConfigurationItems
{
    /// <summary>
    /// A configuration item of the site; its path is "&lt;Type&gt;[&lt;id&gt;]".
    /// </summary>
    public partial class IConfigurationItem
    {
        protected IConfigurationItem(string typeName, JObject raw)
        {
            if (raw == null)
            {
                throw new MIPException($"{typeName} not found");
            }
            Raw = raw;
            Path = $"{typeName}[{Id}]";
        }

        protected IConfigurationItem(string typeName, string path)
            : this(typeName, SiteFile.Instance.Item(IdOf(typeName, path)))
        {
        }

        /// <summary>
        /// The item's object in the site file, for the fields each stand-in reads.
        /// </summary>
        public JObject Raw { get; }

        public string Path { get; }

        public string Id
        {
            get { return ((Guid)Raw["Id"]).ToString(); }
        }

        public string Name
        {
            get { return (string)Raw["Name"]; }
        }

        public bool Enabled
        {
            get { return (bool?)Raw["Enabled"] ?? true; }
        }

        /// <summary>
        /// The path of the item that holds this one.
        /// </summary>
        public string ParentItemPath
        {
            get
            {
                JObject owner = SiteFile.Instance.Owner((Guid)Raw["Id"]);
                return owner == null ? null : $"{TypeOf(owner)}[{owner["Id"]}]";
            }
        }

        internal static Guid IdOf(string typeName, string path)
        {
            Guid id;
            string prefix = typeName + "[";
            if (path == null || !path.StartsWith(prefix) || !path.EndsWith("]") || !Guid.TryParse(path.Substring(prefix.Length, path.Length - prefix.Length - 1), out id))
            {
                throw new MIPException($"Not a {typeName} path: {path}");
            }
            return id;
        }

        internal static List<T> Children<T>(JObject parent, string name, Func<JObject, T> create)
        {
            return SiteFile.Children(parent, name).Select(create).ToList();
        }

        private static string TypeOf(JObject owner)
        {
            JObject site = SiteFile.Instance.ManagementServer;
            if (owner == site)
            {
                return "ManagementServer";
            }
            return SiteFile.Instance.RecordingServers.Contains(owner) ? "RecordingServer"
                : owner["Model"] != null ? "Hardware" : owner["RetainMinutes"] != null ? "Storage" : "Item";
        }
    }

    /// <summary>
    /// The management server: its recording servers.
    /// </summary>
    public partial class ManagementServer : IConfigurationItem
    {
        public ManagementServer(ServerId serverId)
            : base("ManagementServer", SiteFile.Instance.ManagementServer)
        {
            RecordingServerFolder = new RecordingServerFolder { RecordingServers = SiteFile.Instance.RecordingServers.Select(rs => new RecordingServer(rs)).ToList() };
        }

        public RecordingServerFolder RecordingServerFolder { get; }
    }

    public partial class RecordingServerFolder
    {
        public List<RecordingServer> RecordingServers { get; internal set; }
    }

    /// <summary>
    /// A recording server: its hardware and storages.
    /// </summary>
    public partial class RecordingServer : IConfigurationItem
    {
        internal RecordingServer(JObject raw)
            : base("RecordingServer", raw)
        {
            HardwareFolder = new HardwareFolder { Hardwares = Children(raw, "Hardware", hw => new Hardware(hw)) };
            StorageFolder = new StorageFolder { Storages = Children(raw, "Storages", s => new Storage(s)) };
        }

        public HardwareFolder HardwareFolder { get; }

        public StorageFolder StorageFolder { get; }
    }

    public partial class HardwareFolder
    {
        public List<Hardware> Hardwares { get; internal set; }
    }

    public partial class StorageFolder
    {
        public List<Storage> Storages { get; internal set; }
    }

    /// <summary>
    /// A device of the recording server (a camera body): its model and its cameras and metadata devices.
    /// </summary>
    public partial class Hardware : IConfigurationItem
    {
        public Hardware(ServerId serverId, string path)
            : base("Hardware", path)
        {
        }

        internal Hardware(JObject raw)
            : base("Hardware", raw)
        {
        }

        public string Model
        {
            get { return (string)Raw["Model"]; }
        }

        public string Address
        {
            get { return (string)Raw["Address"]; }
        }

        public CameraFolder CameraFolder
        {
            get { return new CameraFolder { Cameras = Children(Raw, "Cameras", c => new Camera(c)) }; }
        }

        public MetadataFolder MetadataFolder
        {
            get { return new MetadataFolder { Metadatas = Children(Raw, "Metadata", m => new Metadata(m)) }; }
        }
    }

    public partial class CameraFolder
    {
        public List<Camera> Cameras { get; internal set; }
    }

    public partial class MetadataFolder
    {
        public List<Metadata> Metadatas { get; internal set; }
    }

    /// <summary>
    /// A camera: its hardware (ParentItemPath), recording storage and related metadata devices.
    /// </summary>
    public partial class Camera : IConfigurationItem
    {
        public Camera(FQID fqid)
            : base("Camera", SiteFile.Instance.Camera(fqid.ObjectId))
        {
        }

        public Camera(ServerId serverId, string path)
            : base("Camera", path)
        {
        }

        internal Camera(JObject raw)
            : base("Camera", raw)
        {
        }

        public bool RecordingEnabled
        {
            get { return (bool?)Raw["RecordingEnabled"] ?? true; }
        }

        /// <summary>
        /// The path of the storage the camera records to.
        /// </summary>
        public string RecordingStorage
        {
            get { return $"Storage[{Raw["RecordingStorage"]}]"; }
        }

        /// <summary>
        /// The ids of the related metadata devices.
        /// </summary>
        public List<string> RelatedMetadata
        {
            get { return (Raw["Related"] ?? new JArray()).Select(t => ((Guid)t).ToString()).ToList(); }
        }
    }

    /// <summary>
    /// A metadata device; RecordingEnabled tells whether its (object) metadata is recorded.
    /// </summary>
    public partial class Metadata : IConfigurationItem
    {
        public Metadata(FQID fqid)
            : base("Metadata", SiteFile.Instance.Item(fqid.ObjectId))
        {
        }

        internal Metadata(JObject raw)
            : base("Metadata", raw)
        {
        }

        public bool RecordingEnabled
        {
            get { return (bool?)Raw["RecordingEnabled"] ?? false; }
        }

        public string MetadataType
        {
            get { return (string)Raw["MetadataType"]; }
        }
    }

    /// <summary>
    /// A storage of a recording server with its retention time and its archives.
    /// </summary>
    public partial class Storage : IConfigurationItem
    {
        internal Storage(JObject raw)
            : base("Storage", raw)
        {
        }

        public int RetainMinutes
        {
            get { return (int)Raw["RetainMinutes"]; }
        }

        public ArchiveStorageFolder ArchiveStorageFolder
        {
            get { return new ArchiveStorageFolder { ArchiveStorages = Children(Raw, "Archives", a => new ArchiveStorage(a)) }; }
        }
    }

    public partial class ArchiveStorageFolder
    {
        public List<ArchiveStorage> ArchiveStorages { get; internal set; }
    }

    /// <summary>
    /// An archive of a storage with its own retention time.
    /// </summary>
    public partial class ArchiveStorage : IConfigurationItem
    {
        internal ArchiveStorage(JObject raw)
            : base("ArchiveStorage", raw)
        {
        }

        public int RetainMinutes
        {
            get { return (int)Raw["RetainMinutes"]; }
        }
    }
}
