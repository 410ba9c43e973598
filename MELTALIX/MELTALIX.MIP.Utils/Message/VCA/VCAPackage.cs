using System;
using System.Linq;

namespace MELTALIX.MIP.Message.VCA
{
    /// <summary>
    /// The VCA package of a camera, described by its features string: the feature names the camera
    /// reports, separated by commas (e.g. "IntrusionDetection,Counting,DeepSearch").
    /// </summary>
    public static class VCAPackage
    {
        public const string DeepSearchFeature = "DeepSearch";

        /// <summary>
        /// "Invalid" marks features not known yet.
        /// </summary>
        public const string InvalidFeatures = "Invalid";

        /// <summary>
        /// True when the features name deep search; false for null, empty or "Invalid".
        /// </summary>
        public static bool IsDeepSearchFeatureSupported(string features)
        {
            if (string.IsNullOrEmpty(features) || features == InvalidFeatures)
            {
                return false;
            }
            return features.Split(',').Any(f => string.Equals(f.Trim(), DeepSearchFeature, StringComparison.OrdinalIgnoreCase));
        }
    }
}
