using System.Collections.Generic;
using System.Drawing;

namespace MELTALIX.Enhancer.Shapes.Shapes
{
    /// <summary>
    /// A detection line rule, in VCA units (0 to 10000 across the picture).
    /// </summary>
    public class LineDetection
    {
        public string Name { get; set; }

        public List<Point> Points { get; set; } = new List<Point>();
    }

    /// <summary>
    /// A detection field rule, in VCA units.
    /// </summary>
    public class FieldDetection
    {
        public string Name { get; set; }

        public List<Point> Points { get; set; } = new List<Point>();
    }

    /// <summary>
    /// An exclusive area, where the analytics ignore objects, in VCA units.
    /// </summary>
    public class Polygon
    {
        public string Name { get; set; }

        public List<Point> Points { get; set; } = new List<Point>();
    }

    /// <summary>
    /// A tracked object's box and position, in VCA units.
    /// </summary>
    public abstract class TrackedObject
    {
        public int Id { get; set; }

        public Rectangle Box { get; set; }

        public Point Position { get; set; }

        public int Speed { get; set; }

        public int Duration { get; set; }

        /// <summary>
        /// Whether the object triggered a rule.
        /// </summary>
        public bool Alarmed { get; set; }
    }

    public class Human : TrackedObject
    {
    }

    public class Vehicle : TrackedObject
    {
    }

    public class Face : TrackedObject
    {
    }

    /// <summary>
    /// Motion cells over the picture, row by row.
    /// </summary>
    public class CellMotion
    {
        public int Rows { get; set; }

        public int Columns { get; set; }

        public List<bool> Cells { get; set; } = new List<bool>();
    }
}
