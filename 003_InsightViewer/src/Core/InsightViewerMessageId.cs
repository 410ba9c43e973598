/*
 * Holds the string ids under which the plug-in's parts exchange messages about fisheye toolbar
 * state, dewarp type, remote focus motor and speeds, and VCA display settings. A sender and its
 * receivers must use the same string, so renaming a value breaks every handler that matches on the
 * old one.
 */
namespace InsightViewer.Core
{
    public class InsightViewerMessageId
    {
        /// <summary>
        /// The id for fisheye px message  
        /// </summary>
        public static string FisheyeInfoChangedIndication = "InsightViewer.FisheyeInfoChangedIndication";

        public static string SetFisheyeToolbarInfo = "InsightViewer.SetFisheyeToolbarInfo";

        public static string SelectedDewarpTypeChanged = "InsightViewer.SelectedDewarpTypeChanged";

        /// <summary>
        /// The remote focus ids add a RemoteFocus segment after the common InsightViewer prefix.
        /// </summary>
        public static string RemoteFocusMotorChanged = "InsightViewer.RemoteFocus.MotorChanged";

        public static string RemoteFocusZoomSpeedChanged = "InsightViewer.RemoteFocus.ZoomSpeedChanged";

        public static string RemoteFocusFocusSpeedChanged = "InsightViewer.RemoteFocus.FocusSpeedChanged";

        public static string UpdateVCADewarpType = "InsightViewer.UpdateVCADewarpType";

        public static string SetVCADisplaySettings = "InsightViewer.SetVCADisplaySettings";

        public static string VCADisplaySettingsChanged = "InsightViewer.VCADisplaySettingsChanged";

        public static string SetRemoteFocusVisibility = "InsightViewer.SetRemoteFocusVisibility";
    }
}
