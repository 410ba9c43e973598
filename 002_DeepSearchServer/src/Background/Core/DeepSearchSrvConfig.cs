using System.Collections.Generic;
using System.Linq;
using MELTALIX.MIP.Utils.Common;
using MELTALIX.Search.ObjectDB;
using VideoOS.Platform;
using VideoOS.Platform.ConfigurationItems;

namespace DeepSearchServer.Background.Core
{
    /// <summary>
    /// Reads what the server plug-in needs from the host's configuration: the MELTALIX cameras,
    /// their metadata recording, the storages' retention and the database drive's free space.
    /// </summary>
    internal class DeepSearchSrvConfig
    {
        /// <summary>
        /// The enabled cameras whose hardware model is a MELTALIX one.
        /// </summary>
        public IList<Item> FindMELTALIXCameras()
        {
            return MIPUtils.FindMELTALIXCameras();
        }

        /// <summary>
        /// The ids of all MELTALIX cameras on the recording servers, disabled ones included; empty
        /// when the configuration cannot be read.
        /// </summary>
        public List<string> FindMELTALIXCamerasInRecordingServer()
        {
            try
            {
                var managementServer = new ManagementServer(EnvironmentManager.Instance.CurrentSite.ServerId);
                return managementServer.RecordingServerFolder.RecordingServers
                    .SelectMany(rs => rs.HardwareFolder.Hardwares)
                    .Where(hw => hw.Model != null && hw.Model.Contains("MELTALIX"))
                    .SelectMany(hw => hw.CameraFolder.Cameras)
                    .Select(camera => camera.Id)
                    .ToList();
            }
            catch (MIPException)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// The ids of the MELTALIX cameras whose related metadata device is enabled and recorded.
        /// </summary>
        public List<string> FindObjectMetadataRecordingCameras()
        {
            return FindMELTALIXCameras()
                .Where(camera => FindRelatedMetadata(camera).Any(IsRecording))
                .Select(camera => camera.FQID.ObjectId.ToString())
                .ToList();
        }

        public IList<Item> FindRelatedMetadata(Item camera)
        {
            return camera.GetRelated().Where(item => item.FQID.Kind == Kind.Metadata).ToList();
        }

        public long GetAvailableFreeSpace()
        {
            return DatabaseUtils.GetAvailableFreeSpace(DeepSearchSrvGlobals.GetDatabaseFolder());
        }

        public double GetAvailableFreeSpacePercentage()
        {
            return DatabaseUtils.GetAvailableFreeSpacePercentage(DeepSearchSrvGlobals.GetDatabaseFolder());
        }

        /// <summary>
        /// Storage path → the longest retention, in minutes, of the storage and its archives.
        /// </summary>
        public Dictionary<string, int> FindStorageRetainMinutes()
        {
            var retainMinutes = new Dictionary<string, int>();
            try
            {
                var managementServer = new ManagementServer(EnvironmentManager.Instance.CurrentSite.ServerId);
                foreach (Storage storage in managementServer.RecordingServerFolder.RecordingServers.SelectMany(rs => rs.StorageFolder.Storages))
                {
                    retainMinutes[storage.Path] = storage.ArchiveStorageFolder.ArchiveStorages.Select(a => a.RetainMinutes).Concat(new[] { storage.RetainMinutes }).Max();
                }
            }
            catch (MIPException)
            {
            }
            return retainMinutes;
        }

        /// <summary>
        /// The retention of the camera's recording storage, or -1 when unknown.
        /// </summary>
        public int GetMaxRetainMinutes(Dictionary<string, int> retainMinutes, Item camera)
        {
            try
            {
                int minutes;
                return retainMinutes.TryGetValue(new Camera(camera.FQID).RecordingStorage, out minutes) ? minutes : -1;
            }
            catch (MIPException)
            {
                return -1;
            }
        }

        private static bool IsRecording(Item metadataItem)
        {
            try
            {
                var metadata = new Metadata(metadataItem.FQID);
                return metadata.Enabled && metadata.RecordingEnabled;
            }
            catch (MIPException)
            {
                return false;
            }
        }
    }
}
