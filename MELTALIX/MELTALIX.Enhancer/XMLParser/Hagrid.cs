using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace MELTALIX.Enhancer.XMLParser
{
    /// <summary>
    /// The contents a VCA metadata document holds, in document order.
    /// </summary>
    public enum ContentType
    {
        Project,
        MetaData
    }

    /// <summary>
    /// The kind of object the analytics tracked.
    /// </summary>
    public enum MetaDataObjectType
    {
        Unknown,
        Human,
        Vehicle,
        Face
    }

    /// <summary>
    /// One content of a VCA metadata document.
    /// </summary>
    public abstract class VCAContent
    {
        public abstract ContentType Type { get; }
    }

    /// <summary>
    /// A VCA metadata document (root element "Hagrid"): the camera's project (calibration JSON and
    /// rules) and metadata frames of tracked objects. Coordinates are in VCA units, 0 to
    /// <see cref="VcaUnits"/> across the picture.
    /// </summary>
    public class Hagrid
    {
        public const string RootName = "Hagrid";

        public const int VcaUnits = 10000;

        private readonly bool _isValid;

        public Hagrid(string xml)
        {
            try
            {
                XElement root = XElement.Parse(xml);
                if (root.Name.LocalName != RootName)
                {
                    return;
                }
                foreach (XElement element in root.Elements())
                {
                    if (element.Name.LocalName == "Project")
                    {
                        Events.Add(Project.FromXml(element));
                    }
                    else if (element.Name.LocalName == "MetaData")
                    {
                        Events.Add(MetaData.FromXml(element));
                    }
                }
                _isValid = true;
            }
            catch (Exception)
            {
                Events.Clear();
            }
        }

        public List<VCAContent> Events { get; } = new List<VCAContent>();

        public bool IsValid()
        {
            return _isValid;
        }

        internal static Point ReadPoint(XElement element)
        {
            return new Point(ReadDouble(element, "X"), ReadDouble(element, "Y"));
        }

        internal static double ReadDouble(XElement element, string name)
        {
            string text = (string)element?.Attribute(name);
            return string.IsNullOrEmpty(text) ? 0 : double.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// One rule of the project: a line, a detection field or an exclusive area.
    /// </summary>
    public class VCARule
    {
        public string Name { get; set; }

        /// <summary>
        /// "LineDetection", "FieldDetection" or "ExclusiveArea".
        /// </summary>
        public string Type { get; set; }

        public List<Point> Points { get; set; } = new List<Point>();
    }

    /// <summary>
    /// The camera's analytics project: its calibration JSON and its rules.
    /// </summary>
    public class Project : VCAContent
    {
        public Project(string name, string creationTime)
        {
            Name = name;
            CreationTime = creationTime;
        }

        public override ContentType Type
        {
            get { return ContentType.Project; }
        }

        public string Name { get; }

        public string CreationTime { get; }

        public string JSON { get; set; }

        /// <summary>
        /// The project element as it came, kept with the view item.
        /// </summary>
        public string ProjectXml { get; set; }

        /// <summary>
        /// The Rules element as it came, kept with the view item.
        /// </summary>
        public string RuleXml { get; set; }

        public List<VCARule> Rules { get; set; } = new List<VCARule>();

        internal static Project FromXml(XElement element)
        {
            XElement rules = element.Element("Rules");
            return new Project((string)element.Attribute("Name"), (string)element.Attribute("CreationTime"))
            {
                JSON = (string)element.Element("JSON"),
                ProjectXml = element.ToString(SaveOptions.DisableFormatting),
                RuleXml = rules?.ToString(SaveOptions.DisableFormatting),
                Rules = ParseRules(rules),
            };
        }

        /// <summary>
        /// Reads the rules of a Rules element saved as text; null or broken text gives no rules.
        /// </summary>
        public static List<VCARule> ParseRules(string ruleXml)
        {
            if (string.IsNullOrEmpty(ruleXml))
            {
                return new List<VCARule>();
            }
            try
            {
                return ParseRules(XElement.Parse(ruleXml));
            }
            catch (Exception)
            {
                return new List<VCARule>();
            }
        }

        private static List<VCARule> ParseRules(XElement rules)
        {
            if (rules == null)
            {
                return new List<VCARule>();
            }
            return rules.Elements("Rule").Select(r => new VCARule
            {
                Name = (string)r.Attribute("Name"),
                Type = (string)r.Attribute("Type"),
                Points = r.Elements("Point").Select(Hagrid.ReadPoint).ToList(),
            }).ToList();
        }
    }

    /// <summary>
    /// One metadata packet: a frame of tracked objects.
    /// </summary>
    public class MetaData : VCAContent
    {
        public override ContentType Type
        {
            get { return ContentType.MetaData; }
        }

        public MetaDataFrame Frame { get; set; } = new MetaDataFrame();

        internal static MetaData FromXml(XElement element)
        {
            XElement frame = element.Element("Frame");
            var metadata = new MetaData();
            if (frame == null)
            {
                return metadata;
            }
            string time = (string)frame.Attribute("Time");
            if (!string.IsNullOrEmpty(time))
            {
                metadata.Frame.Time = DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
            metadata.Frame.Objects = frame.Elements("Object").Select(MetaDataObject.FromXml).ToList();
            XElement cells = frame.Element("CellMotion");
            if (cells != null)
            {
                metadata.Frame.CellRows = (int)cells.Attribute("Rows");
                metadata.Frame.CellColumns = (int)cells.Attribute("Columns");
                metadata.Frame.Cells = cells.Value.Trim();
            }
            return metadata;
        }
    }

    /// <summary>
    /// The objects and the motion cells of one frame.
    /// </summary>
    public class MetaDataFrame
    {
        public DateTime Time { get; set; }

        public List<MetaDataObject> Objects { get; set; } = new List<MetaDataObject>();

        public int CellRows { get; set; }

        public int CellColumns { get; set; }

        /// <summary>
        /// One character per cell, row by row: '1' where motion was seen.
        /// </summary>
        public string Cells { get; set; }
    }

    /// <summary>
    /// One tracked object of a frame.
    /// </summary>
    public class MetaDataObject
    {
        public int Id { get; set; }

        public MetaDataObjectType Type { get; set; }

        public Point Centroid { get; set; }

        /// <summary>
        /// Height in metres.
        /// </summary>
        public double Height { get; set; }

        public int? SpeedLevel { get; set; }

        /// <summary>
        /// Seconds the object has been tracked.
        /// </summary>
        public int Duration { get; set; }

        /// <summary>
        /// The names of the rules the object triggered.
        /// </summary>
        public List<string> RuleAttributes { get; set; } = new List<string>();

        public Point Origin { get; set; }

        /// <summary>
        /// The corners of its box; [0] and [2] are opposite corners.
        /// </summary>
        public List<Point> Pos2Ds { get; set; } = new List<Point>();

        public Point BasePoint { get; set; }

        public Point OriginBasePoint { get; set; }

        internal static MetaDataObject FromXml(XElement element)
        {
            MetaDataObjectType type;
            Enum.TryParse((string)element.Attribute("Type"), out type);
            return new MetaDataObject
            {
                Id = (int?)element.Attribute("Id") ?? 0,
                Type = type,
                Height = Hagrid.ReadDouble(element, "Height"),
                SpeedLevel = (int?)element.Attribute("Speed"),
                Duration = (int?)element.Attribute("Duration") ?? 0,
                Centroid = Hagrid.ReadPoint(element.Element("Centroid")),
                Origin = Hagrid.ReadPoint(element.Element("Origin")),
                BasePoint = Hagrid.ReadPoint(element.Element("BasePoint")),
                OriginBasePoint = Hagrid.ReadPoint(element.Element("OriginBasePoint")),
                Pos2Ds = element.Elements("Pos2D").Select(Hagrid.ReadPoint).ToList(),
                RuleAttributes = element.Elements("Rule").Select(r => r.Value).ToList(),
            };
        }
    }
}
