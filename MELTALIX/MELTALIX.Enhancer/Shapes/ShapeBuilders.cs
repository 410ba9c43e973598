/*
 * A subclass's Build fills Outlines through SetOutlines, which scales each VCA point to display
 * pixels. BuildShapes then turns each outline into one stroked shape. Build reports whether the
 * geometry could be made; BuildShapes draws whatever Outlines holds at that moment.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using MELTALIX.Enhancer.DllLoader;
using MELTALIX.Enhancer.XMLParser;

namespace MELTALIX.Enhancer.Shapes
{
    /// <summary>
    /// Builds WPF overlay shapes from VCA coordinates (0 to 10000 across the picture) for a display
    /// of DisplaySize pixels. Build works out the display geometry on any thread; BuildShapes makes
    /// the shapes and must run on the UI thread.
    /// </summary>
    public abstract class ShapeBuilder
    {
        /// <summary>
        /// A width or height of zero or less makes every Build through SetOutlines return false.
        /// </summary>
        public System.Drawing.Size DisplaySize { get; set; }

        public Color DisplayColor { get; set; } = Colors.LimeGreen;

        public List<Shape> Shapes { get; } = new List<Shape>();

        protected List<PointCollection> Outlines { get; } = new List<PointCollection>();

        protected bool Closed { get; set; }

        public abstract bool Build();

        public void BuildShapes()
        {
            // Each call replaces the earlier shapes, and all shapes of one call share a single
            // brush.
            Shapes.Clear();
            var brush = new SolidColorBrush(DisplayColor);
            foreach (PointCollection outline in Outlines)
            {
                // Closed builders draw polygons, which join the last point back to the first; the
                // others draw open polylines.
                Shape shape = Closed ? (Shape)new System.Windows.Shapes.Polygon { Points = outline } : new Polyline { Points = outline };
                shape.Stroke = brush;
                shape.StrokeThickness = 2;
                Shapes.Add(shape);
            }
        }

        protected Point ToDisplay(Point vca)
        {
            // The arithmetic is in double, so nothing is rounded: on a display 640 pixels wide, an
            // X of half of VcaUnits maps to 320.
            return new Point(vca.X * DisplaySize.Width / Hagrid.VcaUnits, vca.Y * DisplaySize.Height / Hagrid.VcaUnits);
        }

        protected bool SetOutlines(params IEnumerable<Point>[] outlines)
        {
            // Clearing comes first, so a failed size check leaves no outlines from an earlier
            // Build.
            Outlines.Clear();
            if (DisplaySize.Width <= 0 || DisplaySize.Height <= 0)
            {
                return false;
            }
            foreach (IEnumerable<Point> outline in outlines)
            {
                Outlines.Add(new PointCollection(outline.Select(ToDisplay)));
            }
            // False when any outline has fewer than two points; with no outlines passed at all,
            // the result is true.
            return Outlines.All(o => o.Count > 1);
        }
    }

    /// <summary>
    /// A detection line.
    /// </summary>
    public class LineDetectionBuilder : ShapeBuilder
    {
        public List<Point> Line { get; set; } = new List<Point>();

        public override bool Build()
        {
            return SetOutlines(Line);
        }
    }

    /// <summary>
    /// A detection field.
    /// </summary>
    public class FieldDetectionBuilder : ShapeBuilder
    {
        public FieldDetectionBuilder()
        {
            Closed = true;
        }

        public List<Point> Field { get; set; } = new List<Point>();

        public override bool Build()
        {
            // A field needs at least three points; with fewer, Build returns false without calling
            // SetOutlines.
            return Field.Count > 2 && SetOutlines(Field);
        }
    }

    /// <summary>
    /// The 2-D box of an object.
    /// </summary>
    public class BoundingBox2DBuilder : ShapeBuilder
    {
        public BoundingBox2DBuilder()
        {
            Closed = true;
        }

        public Rect Rectangle { get; set; }

        public List<Point> Pos2Ds { get; set; } = new List<Point>();

        public Point BasePoint { get; set; }

        public Point OriginBasePoint { get; set; }

        public override bool Build()
        {
            Rect box = Rectangle;
            // Rect.IsEmpty is true only for Rect.Empty, so a zero-size box passes and gives four
            // equal corners. The corners go round the box in order.
            return !box.IsEmpty && SetOutlines(new[] { box.TopLeft, box.TopRight, box.BottomRight, box.BottomLeft });
        }
    }

    /// <summary>
    /// The 3-D box of a human, projected with the project's calibration JSON.
    /// </summary>
    public class BoundingBox3DBuilder : ShapeBuilder
    {
        public BoundingBox3DBuilder()
        {
            Closed = true;
        }

        public string JSON { get; set; }

        public LibvcaWrapper Libvca { get; set; }

        public int ID { get; set; }

        public Point Centroid { get; set; }

        /// <summary>
        /// Height in metres.
        /// </summary>
        public double Height { get; set; }

        public int Speed { get; set; }

        public List<string> Attributes { get; set; } = new List<string>();

        public Point Origin { get; set; }

        /// <summary>
        /// False without a calibration or a library to project with.
        /// </summary>
        public override bool Build()
        {
            // A height of zero or below is refused along with a missing library or calibration.
            if (Libvca == null || string.IsNullOrEmpty(JSON) || Height <= 0)
            {
                return false;
            }
            // Origin is cut to whole VCA units; for example, 12.7 becomes 12.
            LibvcaPoint2I[] corners = Libvca.ProjectBox3D(JSON, new LibvcaPoint2I((int)Origin.X, (int)Origin.Y), Height);
            if (corners == null)
            {
                return false;
            }
            Point[] points = corners.Select(c => new Point(c.x, c.y)).ToArray();
            // The eight corners are read as two four-point faces, and corner i of the first face
            // is joined to corner i+4 of the second. This gives six outlines in all.
            return SetOutlines(points.Take(4), points.Skip(4),
                new[] { points[0], points[4] }, new[] { points[1], points[5] }, new[] { points[2], points[6] }, new[] { points[3], points[7] });
        }
    }
}
