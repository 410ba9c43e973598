/*
 * Converts VCA shape lists into the renderer's record types. Line detections and faces come back
 * as lists, and a null cell motion becomes an empty record. Field detections, exclusive areas,
 * humans and vehicles are converted and handed straight to the matching setter on the renderer. A
 * null list is treated as an empty one throughout, and humans and vehicles share one generic
 * mapper.
 */
using System.Collections.Generic;
using System.Linq;
using MELTALIX.Enhancer.DllLoader;
using MELTALIX.Enhancer.Shapes.Shapes;

namespace MELTALIX.Enhancer.Shapes
{
    /// <summary>
    /// Turns VCA shapes into the renderer's records; some it hands to the renderer itself.
    /// </summary>
    public static class ShapesConverter
    {
        public static List<RendererVCALineDetection> ConvertLineDetection(List<LineDetection> shapes)
        {
            // The shape's Points are copied into a new array by ToArray, so later changes to the
            // shape's list do not reach the record.
            return (shapes ?? new List<LineDetection>()).Select(s => new RendererVCALineDetection { Name = s.Name, Points = s.Points.ToArray() }).ToList();
        }

        public static void ConvertFieldDetection(List<FieldDetection> shapes, ref Renderer renderer)
        {
            // A null list still reaches the setter, as an empty list, rather than skipping the
            // call.
            renderer.SetVCAFieldDetection((shapes ?? new List<FieldDetection>()).Select(s => new RendererVCAPolygon { Name = s.Name, Points = s.Points.ToArray() }).ToList());
        }

        public static void ConvertExclusiveArea(List<Polygon> shapes, ref Renderer renderer)
        {
            renderer.SetVCAExclusiveArea((shapes ?? new List<Polygon>()).Select(s => new RendererVCAPolygon { Name = s.Name, Points = s.Points.ToArray() }).ToList());
        }

        public static void ConvertHuman(List<Human> shapes, ref Renderer renderer)
        {
            // Humans and vehicles go through the same mapper and differ only in which renderer
            // setter gets the result.
            renderer.SetVCAHuman(ConvertObjects(shapes));
        }

        public static void ConvertVehicle(List<Vehicle> shapes, ref Renderer renderer)
        {
            renderer.SetVCAVehicle(ConvertObjects(shapes));
        }

        public static List<RendererVCAFace> ConvertFace(List<Face> shapes)
        {
            return (shapes ?? new List<Face>()).Select(s => new RendererVCAFace { Id = s.Id, Box = s.Box }).ToList();
        }

        public static RendererVCACellMotion ConvertCellMotion(CellMotion shapes)
        {
            // With no cell motion, the renderer gets a default-constructed record whose Rows,
            // Columns and Cells keep their default values.
            if (shapes == null)
            {
                return new RendererVCACellMotion();
            }
            return new RendererVCACellMotion { Rows = shapes.Rows, Columns = shapes.Columns, Cells = shapes.Cells.ToArray() };
        }

        /// <summary>
        /// Accepts any TrackedObject subtype and copies only the six fields listed below; any other
        /// field of the shape is not carried over.
        /// </summary>
        private static List<RendererVCAObject> ConvertObjects<T>(List<T> shapes) where T : TrackedObject
        {
            return (shapes ?? new List<T>()).Select(s => new RendererVCAObject
            {
                Id = s.Id,
                Box = s.Box,
                Position = s.Position,
                Speed = s.Speed,
                Duration = s.Duration,
                Alarmed = s.Alarmed,
            }).ToList();
        }
    }
}
