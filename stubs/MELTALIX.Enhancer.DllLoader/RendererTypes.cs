// Stand-in for the maker's native renderer wrapper (MELTALIX.Enhancer.DllLoader): the option
// structs and shape records the renderer is given.
using System;
using System.Drawing;

namespace MELTALIX.Enhancer.DllLoader
{
    /// <summary>
    /// A picture buffer: planar 4:2:0 when Format is 0 (Y, then U, then V at half stride).
    /// </summary>
    public struct RendererVPicture
    {
        public uint Width;
        public uint Height;
        public uint Stride;
        public uint Format;
        public IntPtr Buffer;
    }

    /// <summary>
    /// Fisheye settings. Flags name the fields a SetOption applies: 1 bEnable, 2 FOVCenter,
    /// 4 FOVRadius, 8 MountType, 16 PresentType.
    /// </summary>
    public struct RendererFisheyeOption
    {
        public uint Flags;
        public uint bEnable;
        /// <summary>
        /// 0 Region, 1 Panorama, 2 Dual-Panorama, 6 Original.
        /// </summary>
        public uint PresentType;
        /// <summary>
        /// 0 Wall, 1 Ceiling, 2 Floor.
        /// </summary>
        public uint MountType;
        public uint FOVRadius;
        public Point FOVCenter;
    }

    /// <summary>
    /// Renderer options. Flags name the groups a SetOption applies: 1 input header, 2 input buffer,
    /// 4/8/16 output picture and region, 256 fisheye.
    /// </summary>
    public struct RendererOption
    {
        public uint Flags;
        public RendererVPicture InVPicture;
        public RendererVPicture OutVPicture;
        public Rectangle OutRoi;
        public RendererFisheyeOption FisheyeOption;
    }

    /// <summary>
    /// A dewarped view: pan and tilt in degrees, zoom from 1.
    /// </summary>
    public struct RendererFisheyePTZ
    {
        public float Pan;
        public float Tilt;
        public float Zoom;
    }

    public enum RendererVTextColor
    {
        VAL_RRENDERER_VTEXT_COLOR_WHITE,
        VAL_RRENDERER_VTEXT_COLOR_RED,
        VAL_RRENDERER_VTEXT_COLOR_GREEN,
        VAL_RRENDERER_VTEXT_COLOR_YELLOW
    }

    public enum MemoryCopyFlag
    {
        MEMORY_COPY_FLAG_NONE = 0
    }

    /// <summary>
    /// What the VCA overlay shows.
    /// </summary>
    public class RendererVCAOption
    {
        public bool Enable = true;
        public bool ShowRule = true;
        public bool ShowRuleName = true;
        public bool ShowTrackingBlock = true;
        public bool ShowTrackingPosition;
        public bool ShowObjectID;
        public bool ShowObjectSpeed;
        public bool ShowObjectDuration;
        public bool ShowExclusiveArea = true;
        public bool ShowCellMotion;
    }

    /// <summary>
    /// A detection line, in VCA units (0 to 10000 across the picture).
    /// </summary>
    public class RendererVCALineDetection
    {
        public string Name;
        public Point[] Points;
    }

    /// <summary>
    /// A detection field or an exclusive area, in VCA units.
    /// </summary>
    public class RendererVCAPolygon
    {
        public string Name;
        public Point[] Points;
    }

    /// <summary>
    /// A tracked human or vehicle, in VCA units.
    /// </summary>
    public class RendererVCAObject
    {
        public int Id;
        public Rectangle Box;
        public Point Position;
        public int Speed;
        public int Duration;
        public bool Alarmed;
    }

    /// <summary>
    /// A detected face, in VCA units.
    /// </summary>
    public class RendererVCAFace
    {
        public int Id;
        public Rectangle Box;
    }

    /// <summary>
    /// Motion cells over the picture, row by row.
    /// </summary>
    public class RendererVCACellMotion
    {
        public int Rows;
        public int Columns;
        public bool[] Cells = new bool[0];
    }
}
