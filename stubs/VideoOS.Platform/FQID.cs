// Stand-in for the host SDK (VideoOS.Platform): the fully qualified id of an item of the site.
using System;
using System.Xml;

namespace VideoOS.Platform
{
    /// <summary>
    /// Whether an item is a folder.
    /// </summary>
    public enum FolderType
    {
        No,
        SystemDefined,
        UserDefined
    }

    /// <summary>
    /// Whether an item has children.
    /// </summary>
    public enum HasChildren
    {
        No,
        Yes,
        Maybe
    }

    /// <summary>
    /// The fully qualified id of an item; two ids are equal when server, object, kind and folder type are.
    /// </summary>
    public partial class FQID
    {
        public FQID()
        {
        }

        public FQID(ServerId serverId)
        {
            ServerId = serverId;
        }

        public FQID(ServerId serverId, Guid parentId, Guid objectId, FolderType folderType, Guid kind)
        {
            ServerId = serverId;
            ParentId = parentId;
            ObjectId = objectId;
            FolderType = folderType;
            Kind = kind;
        }

        public FQID(ServerId serverId, Guid parentId, string objectIdString, FolderType folderType, Guid kind)
            : this(serverId, parentId, Guid.Empty, folderType, kind)
        {
            ObjectIdString = objectIdString;
        }

        /// <summary>
        /// Reads the XML that <see cref="ToXmlNode"/> writes.
        /// </summary>
        public FQID(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            XmlElement root = document.DocumentElement;
            ServerId = new ServerId(Text(root, "ServerType"), Text(root, "Hostname"), int.Parse(Text(root, "Port") ?? "0"), Guid.Parse(Text(root, "ServerId") ?? Guid.Empty.ToString()));
            ParentId = Guid.Parse(Text(root, "ParentId") ?? Guid.Empty.ToString());
            ObjectId = Guid.Parse(Text(root, "ObjectId") ?? Guid.Empty.ToString());
            ObjectIdString = Text(root, "ObjectIdString");
            FolderType = (FolderType)Enum.Parse(typeof(FolderType), Text(root, "FolderType") ?? "No");
            Kind = Guid.Parse(Text(root, "Kind") ?? Guid.Empty.ToString());
        }

        public ServerId ServerId { get; set; }

        public Guid ParentId { get; set; }

        public Guid ObjectId { get; set; }

        public string ObjectIdString { get; set; }

        public Guid Kind { get; set; }

        public FolderType FolderType { get; set; }

        /// <summary>
        /// True when both name the same object of the same kind, whatever the server.
        /// </summary>
        public bool EqualGuids(FQID other)
        {
            return other != null && other.ObjectId == ObjectId && other.Kind == Kind && other.ObjectIdString == ObjectIdString;
        }

        public XmlNode ToXmlNode()
        {
            var document = new XmlDocument();
            XmlElement root = document.CreateElement("FQID");
            document.AppendChild(root);
            Add(root, "ServerType", ServerId?.ServerType);
            Add(root, "Hostname", ServerId?.ServerHostname);
            Add(root, "Port", ServerId?.Serverport.ToString());
            Add(root, "ServerId", ServerId?.Id.ToString());
            Add(root, "ParentId", ParentId.ToString());
            Add(root, "ObjectId", ObjectId.ToString());
            Add(root, "ObjectIdString", ObjectIdString);
            Add(root, "FolderType", FolderType.ToString());
            Add(root, "Kind", Kind.ToString());
            return root;
        }

        public override bool Equals(object obj)
        {
            return obj is FQID other && EqualGuids(other) && other.FolderType == FolderType && Equals(other.ServerId, ServerId);
        }

        public override int GetHashCode()
        {
            return ObjectId.GetHashCode() ^ Kind.GetHashCode() ^ (ObjectIdString ?? string.Empty).GetHashCode();
        }

        public static bool operator ==(FQID left, FQID right)
        {
            return ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && left.Equals(right));
        }

        public static bool operator !=(FQID left, FQID right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return $"FQID: {ServerId}, Kind={Kind}, ObjectId={ObjectId}{(ObjectIdString != null ? ", " + ObjectIdString : string.Empty)}";
        }

        private static string Text(XmlElement root, string name)
        {
            return root[name]?.InnerText;
        }

        private static void Add(XmlElement root, string name, string value)
        {
            if (value == null)
            {
                return;
            }
            XmlElement element = root.OwnerDocument.CreateElement(name);
            element.InnerText = value;
            root.AppendChild(element);
        }
    }
}
