// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace VideoOS.Platform.Search.Results
{
    /// <summary>
    /// A shape the host draws over a result's image; coordinates are fractions of the frame (0..1).
    /// </summary>
    public abstract class BoundingShape
    {
        public Color LineColor { get; set; }

        public Color FillColor { get; set; }
    }

    /// <summary>
    /// A polygon through the given points.
    /// </summary>
    public class PolygonBoundingShape : BoundingShape
    {
        public PolygonBoundingShape(IEnumerable<Point> points)
        {
            Points = new Collection<Point>(new List<Point>(points));
        }

        public Collection<Point> Points { get; }
    }

    /// <summary>
    /// An ellipse in the rectangle X, Y, Width, Height.
    /// </summary>
    public class EllipseBoundingShape : BoundingShape
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }
    }
}
