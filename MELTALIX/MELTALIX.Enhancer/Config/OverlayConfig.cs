namespace MELTALIX.Enhancer.Config
{
    /// <summary>
    /// Process-wide switches of the metadata overlay in the client's image viewers: which search
    /// filter is selected, and whether the client's own metadata overlay is shown instead.
    /// </summary>
    public static class OverlayConfig
    {
        public static bool SmartSearchFilterSelected { get; set; }

        public static bool DeepSearchFilterSelected { get; set; }

        public static bool ShowBuildInMetadataOverlay { get; set; }
    }
}
