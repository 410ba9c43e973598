/*
 * Keeps the latest reported state string for each camera, keyed by the camera's ObjectId as a
 * string, taken from the item states in a current-state response.
 * HandleProvideCurrentStateResponse fills the shared dictionary and logs a warning for any camera
 * whose state is not "Responding". GetRespondingState then answers per camera from those stored
 * entries.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using VideoOS.Platform;
using VideoOS.Platform.ConfigurationItems;
using VideoOS.Platform.Messaging;

namespace DeepSearchServer.Background.Core
{
    class CurrentStateResponseHandler
    {
        /// <summary>
        /// This class only adds or overwrites entries. A camera therefore keeps its last known
        /// state even when later responses leave it out.
        /// </summary>
        public ConcurrentDictionary<string, string> CameraStatusDict = new ConcurrentDictionary<string, string>();

        public void HandleProvideCurrentStateResponse(Collection<ItemState> itemStates)
        {
            if (itemStates != null)
            {
                foreach (ItemState itemState in itemStates)
                {
                    FQID fqid = itemState.FQID;
                    string state = itemState.State;

                    // Items of other kinds are skipped, so only cameras get an entry.
                    if (fqid.Kind == Kind.Camera)
                    {
                        // The Camera object is built from the FQID only to put its name into the
                        // warning log.
                        Camera camera = new Camera(fqid);
                        if (state != "Responding")
                        {
                            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, "Warning: " + camera.Name + ", State=" + state);
                        }

                        // save devices status
                        if (!CameraStatusDict.ContainsKey(fqid.ObjectId.ToString()))
                        {
                            // Together with the overwrite in the else branch, the net effect is
                            // that the most recent state for a camera wins.
                            CameraStatusDict.TryAdd(fqid.ObjectId.ToString(), state);
                        }
                        else
                        {
                            CameraStatusDict[fqid.ObjectId.ToString()] = state;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for a camera with no recorded state. It returns true only when the last
        /// recorded state is exactly "Responding", compared case-sensitively.
        /// </summary>
        public bool GetRespondingState(string cameraId)
        {
            if (!CameraStatusDict.ContainsKey(cameraId)) return false;
            return CameraStatusDict[cameraId]=="Responding";
        }
    }
}
