/*
 * Holds one detected object's data, mostly as strings, and turns it into display data on request.
 * Properties become name/value rows: the object type, each entry of a JSON attribute map, and any
 * nonzero re-identification scores. Bounding shapes are built from a WKT line trace: the trace
 * itself, a marker at its first point and an arrowhead past its last point. All shape coordinates
 * are divided by 10000.
 */
using Newtonsoft.Json;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Point = System.Windows.Point;
using VideoOS.Platform.Search.Results;
using VideoOS.Platform.Search;

namespace DeepSearchClient.SearchAgent
{
    public class DeepSearchClientSearchResultData : SearchResultData
    {
        public static Guid ResultType = new Guid("EB79C29E-EC7E-4A7D-A2B1-866B50F526B7");

        public DeepSearchClientSearchResultData(Guid id) : base(id)
        {
            // Binds this result to the user control registered under ResultType.
            SearchResultUserControlType = ResultType;
        }

        public String CameraID { get; set; }
        public String ObjectID { get; set; }

        public Boolean SupportReid { get; set; }

        public ImageSource CameraThumbnail { get; set; }

        public String ObjectThumbnail { get; set; }

        public String FaceThumbnail { get; set; }

        public String ObjectTrace { get; set; }

        public String ObjectType { get; set; }

        public String ObjectAttribute { get; set; }

        public String ReidBodyScore { get; set; }

        public String ReidFaceScore { get; set; }

        protected override Task<ICollection<ResultProperty>> GetPropertiesAsync(CancellationToken token)
        {
            Collection<ResultProperty> resultProperties = new Collection<ResultProperty>  {
                new ResultProperty("Object type", this.ObjectType)        
            };

            if (!String.IsNullOrEmpty(this.ObjectAttribute)) {
                var attrs = JsonConvert.DeserializeObject<Dictionary<string, object>>(this.ObjectAttribute);
                
                foreach (var kv in attrs) {
                    // Any "Height" entry is left out of the property rows.
                    if (kv.Key != "Height") { 
                        // String values become rows as they are. Array values are joined with ",
                        // ", so {"Color":["red","blue"]} gives "Color: red, blue". Numbers and
                        // booleans are neither strings nor enumerable, so they get no row.
                        string val = kv.Value as string;
                        if (val != null) {
                            resultProperties.Add(new ResultProperty(kv.Key, val));
                        }
                        else {
                            var lst = kv.Value as System.Collections.IEnumerable;
                            if (lst != null) {
                                List<string> lst_val = new List<string>();
                                foreach (Object item in lst) {
                                    lst_val.Add(item.ToString());
                                }
                                resultProperties.Add(new ResultProperty(kv.Key, String.Join(", ", lst_val.ToArray())));
                            }
                        }
                    }
                }
            }

            // A score of exactly "0" counts as no score. The check is a string comparison, so
            // "0.0" would still be shown.
            if (!String.IsNullOrEmpty(this.ReidBodyScore) && this.ReidBodyScore != "0") {
                resultProperties.Add(new ResultProperty("Body score", ReidBodyScore));
            }

            if (!String.IsNullOrEmpty(this.ReidFaceScore) && this.ReidFaceScore != "0") {
                resultProperties.Add(new ResultProperty("Face score", ReidFaceScore));
            }

            return Task.FromResult<ICollection<ResultProperty>>(resultProperties);
        }

        protected override Task<ICollection<BoundingShape>> GetBoundingShapesAsync(DateTime time, CancellationToken cancellationToken)
        {
            Collection<BoundingShape> shapes = new Collection<BoundingShape>();

            // Shapes are added only after every step has succeeded. A null, unparsable or
            // single-point trace therefore returns an empty collection.
            try
            {
                Collection<Point> path = new Collection<Point>();
                WKTReader wkt = new WKTReader();
                // Scales each coordinate by 1/10000, so (5000, 2500) becomes (0.5, 0.25).
                foreach (Coordinate d in wkt.Read(this.ObjectTrace).Coordinates) {
                    path.Add(new Point(d.X / 10000.0, d.Y / 10000.0));
                }
                // Appends the points in reverse order, so A,B,C becomes A,B,C,C,B,A. The polygon's
                // closing edge then runs from A back to A instead of cutting across the trace.
                for (int i = path.Count - 1; i >= 0; i--) {
                    path.Add(path[i]);
                }

                var shape_path = new PolygonBoundingShape(path)
                {
                    LineColor = Color.FromRgb(32, 244, 212)
                };

                // A small ellipse anchored at the first scaled point marks where the trace begins.
                var shape_ellipse = new EllipseBoundingShape()
                {
                    X = path[0].X,
                    Y = path[0].Y,
                    Width = 0.0075,
                    Height = 0.013,
                    LineColor = Color.FromRgb(32, 244, 212),
                    FillColor = Color.FromRgb(255, 255, 255)
                };


                Collection<Point> arrow_path = new Collection<Point>();
                // Works in unscaled coordinates. The direction angle, in degrees, is taken from
                // the second-to-last point to the last point.
                Point new_point = new Point(wkt.Read(this.ObjectTrace).Coordinates[wkt.Read(this.ObjectTrace).Coordinates.Length - 1].X, wkt.Read(this.ObjectTrace).Coordinates[wkt.Read(this.ObjectTrace).Coordinates.Length - 1].Y);
                double angle = Math.Atan2(new_point.Y - wkt.Read(this.ObjectTrace).Coordinates[wkt.Read(this.ObjectTrace).Coordinates.Length - 2].Y, new_point.X - wkt.Read(this.ObjectTrace).Coordinates[wkt.Read(this.ObjectTrace).Coordinates.Length - 2].X) * 180.0 / Math.PI;

                // Arrow size in unscaled units, which is 0.025 after scaling.
                double length = 250.0;

                // The tip lies 250 units beyond the last point. Each barb steps back 250 from the
                // tip at ±20°. For a last point of (1000,1000) with angle 0, the tip is
                // (1250,1000), the left barb about (1015,914.5) and the right barb about
                // (1015,1085.5).
                Point new_point_middle = new Point(new_point.X + length * Math.Cos((angle) * Math.PI / 180.0), new_point.Y + length * Math.Sin((angle) * Math.PI / 180.0));
                Point new_point_left = new Point(new_point_middle.X - length * Math.Cos((angle + 20) * Math.PI / 180.0), new_point_middle.Y - length * Math.Sin((angle + 20) * Math.PI / 180.0));
                Point new_point_right = new Point(new_point_middle.X - length * Math.Cos((angle - 20) * Math.PI / 180.0), new_point_middle.Y - length * Math.Sin((angle - 20) * Math.PI / 180.0));

                // The outline runs last point, left barb, tip, right barb and back to the last
                // point, scaled like the trace.
                arrow_path.Add(new Point(new_point.X / 10000.0, new_point.Y / 10000.0));
                arrow_path.Add(new Point(new_point_left.X / 10000.0, new_point_left.Y / 10000.0));
                arrow_path.Add(new Point(new_point_middle.X / 10000.0, new_point_middle.Y / 10000.0));
                arrow_path.Add(new Point(new_point_right.X / 10000.0, new_point_right.Y / 10000.0));
                arrow_path.Add(new Point(new_point.X / 10000.0, new_point.Y / 10000.0));


                var shape_arrow = new PolygonBoundingShape(arrow_path)
                {
                    LineColor = Color.FromRgb(32, 244, 212),
                    FillColor = Color.FromRgb(32, 244, 212)
                };

                shapes.Add(shape_path);
                shapes.Add(shape_ellipse);
                shapes.Add(shape_arrow);

            }
            catch (Exception)
            {
            }

            return Task.FromResult<ICollection<BoundingShape>>(shapes);
        }
    }
}
