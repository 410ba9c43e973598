// Stand-in for the maker's native analytics library wrapper (libvca): the projection of a 3-D
// object box with the camera's calibration.
using System;
using Newtonsoft.Json.Linq;

namespace MELTALIX.Enhancer.DllLoader
{
    /// <summary>
    /// A point in VCA units.
    /// </summary>
    public struct LibvcaPoint2I
    {
        public int x;
        public int y;

        public LibvcaPoint2I(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>
    /// Projects 3-D boxes with a calibration JSON holding "UnitsPerMetre" (VCA units per metre at
    /// the object) and "Depth" (box depth in metres).
    /// </summary>
    public class LibvcaWrapper : IDisposable
    {
        /// <summary>
        /// Returns the eight corners (four at the base, then four at the top) of a box of the given
        /// height standing on basePoint, or null when the calibration is missing.
        /// </summary>
        public LibvcaPoint2I[] ProjectBox3D(string calibrationJson, LibvcaPoint2I basePoint, double heightMetres)
        {
            double unitsPerMetre;
            double depth;
            try
            {
                JObject calibration = JObject.Parse(calibrationJson);
                unitsPerMetre = (double)calibration["UnitsPerMetre"];
                depth = (double?)calibration["Depth"] ?? 0.4;
            }
            catch (Exception)
            {
                return null;
            }
            int half = (int)(depth * unitsPerMetre / 2);
            int skew = half / 2;
            int top = (int)(heightMetres * unitsPerMetre);
            var corners = new LibvcaPoint2I[8];
            int[] dx = { -half, half, half + skew, -half + skew };
            int[] dy = { 0, 0, -skew, -skew };
            for (int i = 0; i < 4; i++)
            {
                corners[i] = new LibvcaPoint2I(basePoint.x + dx[i], basePoint.y + dy[i]);
                corners[i + 4] = new LibvcaPoint2I(basePoint.x + dx[i], basePoint.y + dy[i] - top);
            }
            return corners;
        }

        public void Dispose()
        {
        }
    }
}
