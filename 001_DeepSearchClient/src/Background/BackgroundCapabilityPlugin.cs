/*
 * The static DeepSearchFeaturesDict is filled inside the Smart Client, mapping camera Guid strings
 * to feature strings. Init first tries the saved configuration item, which holds a
 * CameraConfigDataGridModel as JSON. Only when that yields nothing does it connect to the
 * capability service through VCACapsCommunicationClient. It then walks the camera tree for cameras
 * whose hardware model contains "MELTALIX" and requests their capabilities. Responses arrive
 * through OnFeaturesResponse and go into the same dictionary. Close tears down the messaging path,
 * but only when Init chose it.
 */
using DeepSearchClient.Background.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.ConfigurationItems;
using MELTALIX.Search.WPF.Models;

namespace DeepSearchClient.Background
{
    public class BackgroundCapabilityPlugin : BackgroundPlugin
    {
        /// <summary>
        /// Created with the plugin, but connected only when no saved configuration supplies the
        /// features.
        /// </summary>
        private VCACapsCommunicationClient _vcaCapsCommunicationClient = new VCACapsCommunicationClient();
        /// <summary>
        /// Records which source Init used, so Close only undoes messaging that Init set up.
        /// </summary>
        private bool _useItemConfiguration;

        public override Guid Id => new Guid("2C167B03-C1FA-4C83-9937-A652C4BAEACE");

        public override string Name => "MELTALIX Deep Search Plug-in";      
        
        /// <summary>
        /// Runs in the Smart Client, which keeps DeepSearchFeaturesDict in its own process.
        /// </summary>
        public override List<EnvironmentType> TargetEnvironments => new List<EnvironmentType>() { EnvironmentType.SmartClient };

        public override void Init()
        {
            _useItemConfiguration = LoadFeaturesFromItemConfiguration();

            if (!_useItemConfiguration)
            {
                // When messaging cannot be started, nothing is asked of the capability service; a
                // connection that is started is checked later through IsConnected.
                if (!_vcaCapsCommunicationClient.Connect())
                {
                    EnvironmentManager.Instance.Log(false, DeepSearchClientPluginDefinition.LOGTAG, "Communicate to VCA capability srv failed");
                    return;
                }
                // The handler is attached before the request is sent, so responses to that request
                // already have a subscriber.
                _vcaCapsCommunicationClient.OnFeaturesResponse += VCACapsCommunicationClient_OnFeaturesResponse;
                GetCameraVCACapabilitiesFromServer();
            }
        }

        /// <summary>
        /// Static and shared by everything in this process: each camera Guid string maps to that
        /// camera's feature string, whether taken from the saved configuration or from capability
        /// responses.
        /// </summary>
        public static ConcurrentDictionary<string, string> DeepSearchFeaturesDict = new ConcurrentDictionary<string, string>();

        public override void Close()
        {
            if (!_useItemConfiguration)
            {
                _vcaCapsCommunicationClient.OnFeaturesResponse -= VCACapsCommunicationClient_OnFeaturesResponse;
                _vcaCapsCommunicationClient.Disconnect();
            }
        }

        /// <summary>
        /// Returns true only when the first stored item has the camera-config property and its JSON
        /// is processed without an exception; in that case the server is never asked. Any exception
        /// is logged and yields false, including JSON that deserializes to null, which fails on
        /// reading Cameras. Cameras added before the failure stay in the dictionary.
        /// </summary>
        private bool LoadFeaturesFromItemConfiguration()
        {
            try
            {
                var itemConfigurations = Configuration.Instance.GetItemConfigurations(DeepSearchClientPluginDefinition.DeepSearchClientPluginId, null, DeepSearchClientPluginDefinition.DeepSearchClientPluginKind);
                if (itemConfigurations.Count > 0)
                {
                    Item item = itemConfigurations[0];
                    if (item.Properties.ContainsKey(DeepSearchClientPluginDefinition.DeepSearchCameraConfigs))
                    {
                        string properties = item.Properties[DeepSearchClientPluginDefinition.DeepSearchCameraConfigs];
                        EnvironmentManager.Instance.Log(false, DeepSearchClientPluginDefinition.LOGTAG, "LoadFeaturesFromItemConfiguration: " + properties);
                        var displayCameraConfigs = JsonConvert.DeserializeObject<CameraConfigDataGridModel>(properties);
                        foreach (var config in displayCameraConfigs.Cameras)
                        {
                            AddFeaturesToDictionary(config.CameraGuid, config.Features);
                        }
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                EnvironmentManager.Instance.Log(false, DeepSearchClientPluginDefinition.LOGTAG, string.Format("LoadFeaturesFromItemConfiguration failed: {0}", e));
            }
            return false;
        }

        private void GetCameraVCACapabilitiesFromServer()
        {
            // Blocks for up to five seconds while the response filter registers; if registration
            // never completes, GetVCACaps declines to send.
            _vcaCapsCommunicationClient.WaitForCommunicationFilterRegistration();
            if (!_vcaCapsCommunicationClient.IsConnected)
            {
                EnvironmentManager.Instance.Log(false, DeepSearchClientPluginDefinition.LOGTAG, "Communicate to VCA capability srv timeout");
                return;
            }
            // Camera ids are sent as ObjectId Guid strings. An empty list is still sent when no
            // camera matches.
            List<string> cameraIds = FindMELTALIXCameras().Select(camera =>
            {
                return camera.FQID.ObjectId.ToString();
            }).ToList();
            if (!_vcaCapsCommunicationClient.GetVCACaps(cameraIds))
            {
                EnvironmentManager.Instance.Log(false, DeepSearchClientPluginDefinition.LOGTAG, "Request to VCA capability srv failed");
            }
        }

        private void VCACapsCommunicationClient_OnFeaturesResponse(string cameraId, string features)
        {
            AddFeaturesToDictionary(cameraId, features);
        }

        /// <summary>
        /// Adds or overwrites, so the latest feature string for a camera wins, whether it came from
        /// the configuration or from a later response.
        /// </summary>
        private void AddFeaturesToDictionary(string cameraId, string features)
        {
            if (!DeepSearchFeaturesDict.ContainsKey(cameraId))
            {
                DeepSearchFeaturesDict.TryAdd(cameraId, features);
            }
            else
            {
                DeepSearchFeaturesDict[cameraId] = features;
            }
        }

        /// <summary>
        /// Starts from the items GetItemsByKind returns and searches only their descendants; those
        /// starting items are not themselves tested as cameras. A null result gives an empty list.
        /// </summary>
        private IList<Item> FindMELTALIXCameras()
        {
            List<Item> cameras = new List<Item>();
            var rootItems = Configuration.Instance.GetItemsByKind(Kind.Camera);
            rootItems?.ForEach(camera =>
            {
                var result = FindMELTALIXCameras(camera);
                cameras.AddRange(result);
            });
            return cameras;
        }

        private IList<Item> FindMELTALIXCameras(Item parent)
        {
            List<Item> cameras = new List<Item>();
            var children = parent?.GetChildren();
            if (children == null) return cameras;
            children.ForEach(child =>
            {
                // A camera that is not a folder is kept when its parent hardware's model name
                // contains "MELTALIX", matched case-sensitively. A camera whose Camera or Hardware
                // lookup throws MIPException is skipped rather than ending the search.
                if (child.FQID.Kind == Kind.Camera && child.FQID.FolderType == FolderType.No)
                {
                    try
                    {
                        var cameraItem = new Camera(child.FQID);
                        var hw = new Hardware(EnvironmentManager.Instance.CurrentSite.ServerId, cameraItem.ParentItemPath);
                        if (hw.Model.Contains("MELTALIX"))
                        {
                            cameras.Add(child);
                        }
                    }
                    catch (MIPException) { }
                }
                else
                {
                    // Any other node that has, or may have, children is searched recursively, so
                    // cameras nested at any depth under groups are found.
                    if (child.HasChildren != HasChildren.No)
                    {
                        var result = FindMELTALIXCameras(child);
                        cameras.AddRange(result);
                    }
                }
            });
            return cameras;
        }
    }
}
