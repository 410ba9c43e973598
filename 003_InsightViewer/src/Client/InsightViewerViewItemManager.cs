/*
 * Keeps one InsightViewer view item's per-view settings: the camera, its related metadata item,
 * fisheye info, dewarp type, VCA property and fisheye PTZ. Each setter that receives a non-null
 * value persists it through TrySetProperty. Strings are stored as they are, other objects as
 * indented JSON, and each write is followed by a save. Setting a value to null changes only the
 * field and leaves the saved value in place. PropertiesLoaded restores the camera first, because
 * the tab-plugin lookup depends on it. It then reconciles the fisheye info with the camera's
 * associated properties. Finally it signals PropertiesLoadedEvent only when a camera was found.
 */
using System;

using VideoOS.Platform.Client;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Data.Notification;

using MELTALIX.Enhancer.Fisheye;

using InsightViewer.Core;

using static InsightViewer.Core.ViewItemUserControlManager.Video.VideoUtility;

using Newtonsoft.Json;

namespace InsightViewer.Client
{
    public class InsightViewerViewItemManager : ViewItemManager
    {
        public InsightViewerViewItemCommunication ViewItemCommunication { get; set; }


        public InsightViewerViewItemManager(InsightViewerViewItemCommunication viewItemCommunication) : base("InsightViewerViewItemManager")
        {
            ViewItemCommunication = viewItemCommunication;
        }

        private Item _selectedCamera;
        private Item _relatedMetadata;
        private FisheyeInfo _fisheyeInfo;
        /// <summary>
        /// Starts as the original dewarp mode, but PropertiesLoaded can overwrite it with null when
        /// nothing is stored.
        /// </summary>
        private string _dewarpType = DewarpTypeStr.DewarpTypeOriginal;
        private VCAProperty _vcaProperty;
        private FisheyePTZ _fisheyePTZproperty;
        private bool _isPropertiesLoaded = false;

        public Action PropertiesLoadedEvent;

        public bool IsPropertiesLoaded { get { return _isPropertiesLoaded; } }
        public Item SelectedCamera
        {
            get { return _selectedCamera; }
            set
            {
                _selectedCamera = value;
                if (_selectedCamera != null)
                {
                    // The camera's related metadata item is looked up again whenever a non-null
                    // camera is assigned; null is stored if none is found.
                    _relatedMetadata = this.FindRelatedMetadata(_selectedCamera);
                    TrySetProperty(VideoOS.Platform.ClientControl.EmbeddedCameraFQIDProperty, _selectedCamera.FQID.ToXmlNode().OuterXml);
                }
            }
        }

        public FisheyeInfo FisheyeInfo
        {
            get { return _fisheyeInfo; }
            set
            {
                _fisheyeInfo = value;
                if (_fisheyeInfo != null)
                {
                    TrySetProperty(InsightViewerCommon.FisheyeInfoProperty, _fisheyeInfo);
                }
            }
        }

        public string DewarpType
        {
            get { return _dewarpType; }
            set
            {
                _dewarpType = value;
                if (_dewarpType != null)
                {
                    TrySetProperty(InsightViewerCommon.FisheyeDewarpTypeProperty, _dewarpType);
                }
            }
        }

        public VCAProperty VCAProperty
        {
            get { return _vcaProperty; }
            set
            {
                _vcaProperty = value;
                if(_vcaProperty != null)
                {
                    TrySetProperty(InsightViewerCommon.MetadataVCAProperty, _vcaProperty);
                }
            }
        }

        public Item RelatedMetadata { get => _relatedMetadata; set => _relatedMetadata = value; }

        public FisheyePTZ FisheyePTZProperty
        {
            get { return _fisheyePTZproperty; }
            set
            {
                _fisheyePTZproperty = value;
                if (_fisheyePTZproperty != null)
                {
                    TrySetProperty(InsightViewerCommon.FisheyePTZProperty, _fisheyePTZproperty);
                }
            }
        }

        private void TrySetProperty(string key, object value)
        {
            if (EnvironmentManager.Instance.SmartClientInOfflineMode)
                return;

            try
            {
                // A string value is saved unchanged; any other value is turned into indented JSON,
                // which PropertiesLoaded later parses back.
                string valueStr = value is string ? (string)value : JsonConvert.SerializeObject(value, Formatting.Indented);

                // Failures here are swallowed, so a value that cannot be serialized or saved is
                // lost without notice.
                this.SetProperty(key, valueStr);
                SaveProperties();
            }
            catch (Exception) { }
        }

        private Item FindRelatedMetadata(Item selectedItem)
        {
            Item metadata = null;
            // Each top-level camera item is searched in turn, and the search stops at the first
            // metadata item found.
            foreach(Item rootItem in Configuration.Instance.GetItemsByKind(Kind.Camera))
            {
                metadata = FindRelatedMetadata(rootItem, selectedItem.FQID);
                if (metadata != null) break;
            }
            return metadata;
        }
        private Item FindRelatedMetadata(Item parent, FQID cameraFQID)
        {
            Item metadata = null;

            foreach(Item item in parent.GetChildren())
            {
                // Once a match is found, the loop exits at the start of the next child.
                if (metadata != null)
                {
                    break;
                } 
                else if(item.FQID.Kind == Kind.Camera && item.FQID.FolderType == FolderType.No)
                {
                    // Only a camera leaf whose GUIDs match the wanted FQID is checked, and the
                    // first related item of kind Metadata wins.
                    if (item.FQID.EqualGuids(cameraFQID))
                    {
                        foreach (Item metadataItem in item.GetRelated())
                        {
                            if(metadataItem.FQID.Kind == Kind.Metadata)
                            {
                                metadata = metadataItem;
                                break;
                            }
                        }

                    }
                } 
                else if(item.HasChildren != HasChildren.No)
                {
                    // Group and folder items are searched recursively; a null result lets the loop
                    // go on to the next sibling.
                    metadata = FindRelatedMetadata(item, cameraFQID);
                }
            }
            return metadata;
        }
 
        public override void PropertiesLoaded()
        {
            var cameraFQIDString = GetProperty(VideoOS.Platform.ClientControl.EmbeddedCameraFQIDProperty);
            if (!string.IsNullOrEmpty(cameraFQIDString))
            {
                // Assigning through the property also finds the related metadata and saves the
                // camera again.
                FQID fqid = new FQID(cameraFQIDString);
                SelectedCamera = Configuration.Instance.GetItem(fqid);
            }

            string fisheyeInfoStr = GetProperty(InsightViewerCommon.FisheyeInfoProperty);
            try
            {
                // A missing or malformed string ends up as null, either from the parser or from
                // the catch below.
                FisheyeInfo = JsonConvert.DeserializeObject<FisheyeInfo>(fisheyeInfoStr);
            }
            catch (Exception)
            {
                FisheyeInfo = null;
            }

            DewarpType = GetProperty(InsightViewerCommon.FisheyeDewarpTypeProperty);
            // Must run after the camera and dewarp type are restored, because it reads both.
            UpdatePropertyFromTabPlugin();
           
            string vcaPropertyStr = GetProperty(InsightViewerCommon.MetadataVCAProperty);
            try
            {
                VCAProperty = JsonConvert.DeserializeObject<VCAProperty>(vcaPropertyStr);
            }
            catch (Exception)
            {
                VCAProperty = null;
            }

            string fisheyePTZPropertyStr = GetProperty(InsightViewerCommon.FisheyePTZProperty);
            try
            {
                FisheyePTZProperty = JsonConvert.DeserializeObject<FisheyePTZ>(fisheyePTZPropertyStr);
            }
            catch (Exception)
            {
                FisheyePTZProperty = null;
            }

            // Subscribers are told only when a camera was restored; the flag below is set in
            // either case.
            if (SelectedCamera != null)
            {
                PropertiesLoadedEvent?.Invoke();
            }

            _isPropertiesLoaded = true;
        }

        public override ViewItemUserControl GenerateViewItemUserControl()
        {
            return new InsightViewerViewItemUserControl(this);
        }

        public override PropertiesWpfUserControl GeneratePropertiesWpfUserControl()
        {
            return new InsightViewerPropertiesWpfUserControl(this);
        }

        public void UpdatePropertyFromTabPlugin()
        {
            if (EnvironmentManager.Instance.SmartClientInOfflineMode) return;

            FisheyeInfo fisheyeInfo = LoadAssociatedPropertyFromTabPlugin();
            // The dewarp type and PTZ are reset to defaults when no dewarp type is stored, or when
            // both infos exist and their mount types differ. For example, a stored mount A against
            // a tab-plugin mount B resets the dewarp type to original and clears PTZ.
            if (DewarpType == null || (FisheyeInfo != null && fisheyeInfo != null && fisheyeInfo.MountType != FisheyeInfo.MountType))
            {
                DewarpType = DewarpTypeStr.DewarpTypeOriginal;
                FisheyePTZProperty = null;
            }
            // The tab plugin's info always replaces the current one; when it is null only the
            // field is cleared and the saved value stays.
            FisheyeInfo = fisheyeInfo;
        }

        private FisheyeInfo LoadAssociatedPropertyFromTabPlugin()
        {
            if (SelectedCamera == null) return null;

            // The item is fetched fresh from the configuration instead of using the cached
            // SelectedCamera item.
            Item camera = Configuration.Instance.GetItem(SelectedCamera.FQID);

            VideoOS.Platform.Admin.AssociatedProperties associatedProperties;
            try
            {
                associatedProperties = Configuration.Instance.GetAssociatedProperties(camera, InsightViewerDefinition.InsightViewerTabPluginId);
            }
            catch (Exception)
            {
                return null;
            }

            FisheyeInfo fisheyeInfo = null;
            // A missing key or unparsable JSON both give null.
            if (associatedProperties.Properties.ContainsKey(InsightViewerCommon.FisheyeInfoProperty))
            {
                try
                {
                    fisheyeInfo = JsonConvert.DeserializeObject<FisheyeInfo>(associatedProperties.Properties[InsightViewerCommon.FisheyeInfoProperty]);

                }
                catch (Exception) { }
            }
            return fisheyeInfo;
        }
    }
}
