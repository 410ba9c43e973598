using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.ConfigurationItems;

namespace InsightViewer.Core
{
    /// <summary>
    /// Shared property keys, message payload types and the camera-model check used by the plug-in's
    /// view items and toolbars.
    /// </summary>
    public static class InsightViewerCommon
    {
        public const string FisheyeInfoProperty = "Fisheye.FisheyeInfo";
        public const string FisheyeDewarpTypeProperty = "Fisheye.DewarpType";
        public const string MetadataVCAProperty = "Metadata.VCAProperty";
        public const string FisheyePTZProperty = "Fisheye.PTZProperty";

        /// <summary>
        /// Checks whether the camera hardware model is a MELTALIX model or not.
        /// </summary>
        /// <param name="associatedItem">Associated camera.</param>
        /// <returns>true if MELTALIX camera.</returns>
        public static bool IsMeltalixCamera(Item associatedItem)
        {
            // Reads the camera and its parent hardware from the configuration on every call, so
            // callers should not run this per frame.
            Camera camera = new Camera(associatedItem.FQID);
            // string.Contains is ordinal and case-sensitive, so only a model name with this exact
            // uppercase text counts as a match.
            if (!(new Hardware(EnvironmentManager.Instance.CurrentSite.ServerId, camera.ParentItemPath)).Model.Contains("MELTALIX"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps each display-setting key to its checkbox label. The keys are the ones carried in
        /// VCASettingsMessageData.Settings.
        /// </summary>
        public static Dictionary<string, string> CheckBoxesNameTextMap = new Dictionary<string, string>
        {
            {"Enable", "Enable" },
            {"ShowRule", "Show Rule" },
            {"ShowRuleName", "Show Rule Name" },
            {"ShowTrackingBlock", "Show Tracking Block" },
            {"ShowTrackingPosition", "Show Tracking Position" },
            {"ShowObjectID", "Show Object ID" },
            {"ShowObjectDetailInfo", "Show Object Detail Infomation" },
            {"ShowExclusiveArea", "Show Exclusive Area" },
            {"ShowCellMotion", "Show Cell Motion" },
        };

        /// <summary>
        /// Payload for InsightViewerMessageId.SetFisheyeToolbarInfo.
        /// </summary>
        public class FisheyeToolbarInfo
        {
            /// <summary>
            /// Indicate which view item this message is assigned to. 
            /// ViewItemInstanceFQID is unique in Client.            
            /// This property must be set.
            /// </summary>
            public FQID ViewItemInstanceFQID { get; set; }

            public bool IsVisible { get; set; }

            public string DewarpType { get; set; }

            public string MountType { get; set; }
        }

        /// <summary>
        /// Payload for the VCA display-settings messages. Settings is keyed like
        /// CheckBoxesNameTextMap.
        /// </summary>
        public class VCASettingsMessageData
        {
            public Dictionary<string, bool> Settings { get; set; }

            /// <summary>
            /// Indicate which view item this message is assigned to. 
            /// ViewItemInstanceFQID is unique in Client.            
            /// This property must be set.
            /// </summary>
            public FQID ViewItemInstanceFQID { get; set; }

            /// <summary>
            /// Indicate which window of client this message is assigned to.
            /// WindowFQID is unique in Client.            
            /// </summary>
            public FQID WindowFQID { get; set; }
        }

        public class VCADewarpTypeMessageData
        {
            public string DewarpType { get; set; }

            /// <summary>
            /// Indicate which view item this message is assigned to. 
            /// ViewItemInstanceFQID is unique in Client.            
            /// This property must be set.
            /// </summary>
            public FQID ViewItemInstanceFQID { get; set; }
        }
    }
}
