using System;
using System.Xml.Linq;

namespace MELTALIX.Enhancer.XMLParser
{
    /// <summary>
    /// The kind of a metadata document.
    /// </summary>
    public enum XMLType
    {
        Unknown,
        HagridType,
        PluginType
    }

    /// <summary>
    /// The tag of the JSON raw data a plug-in metadata document carries.
    /// </summary>
    public enum MetaDataJsonTag
    {
        None,
        FisheyeDewarpTypeV1,
        PerspectiveTransformTypeV1
    }

    /// <summary>
    /// Reads the header of a metadata document: a Hagrid document whose root says Source="Plugin"
    /// is plug-in metadata, and its JsonRawDataTag names the JSON it carries.
    /// </summary>
    public class XMLParser
    {
        public XMLType XMLType { get; private set; }

        public MetaDataJsonTag JsonRawDataTag { get; private set; }

        /// <summary>
        /// Returns null when the text is not XML.
        /// </summary>
        public static XMLParser Parse(string xml)
        {
            XElement root;
            try
            {
                root = XElement.Parse(xml);
            }
            catch (Exception)
            {
                return null;
            }
            var parser = new XMLParser { XMLType = XMLType.Unknown, JsonRawDataTag = MetaDataJsonTag.None };
            if (root.Name.LocalName == Hagrid.RootName)
            {
                parser.XMLType = (string)root.Attribute("Source") == "Plugin" ? XMLType.PluginType : XMLType.HagridType;
                MetaDataJsonTag tag;
                if (Enum.TryParse((string)root.Attribute("JsonRawDataTag"), out tag))
                {
                    parser.JsonRawDataTag = tag;
                }
            }
            return parser;
        }
    }
}
