namespace MELTALIX.Enhancer.Fisheye
{
    /// <summary>
    /// The names of the fisheye display modes, as the toolbar sends them, the view item stores them
    /// and the renderer reads them.
    /// </summary>
    public static class DewarpTypeStr
    {
        public const string DewarpTypeOriginal = "Original";

        public const string DewarpTypeRegion = "Region";

        public const string DewarpTypePanorama = "Panorama";

        public const string DewarpTypeDualPanorama = "DualPanorama";
    }
}
