/*
 * Keeps a per-camera cache of related metadata, responding and recording state, and VCA feature
 * strings, and drives the server's background work from it. CollectMetadataSources builds the
 * cache from configuration and the state replies asked for by CollectCameraStatus. The other
 * collection and database methods read only that cache, so it must be filled first. Feature and
 * object-metadata requests go out through the driver commander, and the replies come back on its
 * two events, which Init subscribes and Close removes. _camerasLock guards the cache, including
 * inside those callbacks. _dbHandlers holds one database handler per camera: CreateTodayDatabase
 * fills it, metadata inserts need an entry there, and DeleteDatabase prunes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform;
using System.IO;
using System.Reflection;
using MELTALIX.MIP.Message;
using MELTALIX.MIP.Message.VCA;
using MELTALIX.MIP.Utils.DriverCommand;
using MELTALIX.Search.ObjectDB;
using MELTALIX.Search.CameraDriver;
using MELTALIX.Search.Query;
using static MELTALIX.Search.ObjectDB.DatabaseUtils;
using DeepSearchServer.Background;
using DeepSearchServer.Background.SearchMessage;

namespace DeepSearchServer.Background.Core
{
    /// <summary>
    /// Must be initialised with Init before any other call, because the message and driver
    /// components are wired up only there.
    /// </summary>
    internal class DeepSearchSrvAgent
    {
        public void Init()
        {
            // Runs before the database and driver components are initialised, so the process Path
            // already holds the native library folder when they start.
            SetSpatialiteEnvironment();
            // database
            _vcaCapsFileHandler.Init();
            _dbQueryManager.LogPrint = EnvironmentManagerLogPrint;

            // search message
            _messageCommunication.Init();
            _messageCommunication.SetDBQueryManager(_dbQueryManager);
            _messageCommunication.SetDBQueryRequestHandler(_dbQueryRequestHandler);
            _messageCommunication.SetVCACapabilityRequestHandler(_vcaCapsRequestHandler);
            _messageCommunication.SetCurrentStateMessageHandler(_currentStateResponseHandler);
            // Capability requests are answered from the in-memory cache through
            // GetCachedFeaturesByCameraId, not by asking the camera again.
            _vcaCapsRequestHandler.SetFeaturesGetter(GetCachedFeaturesByCameraId);

            // driver command
            _driverCommander.Init();
            _driverCommander.OnVCAPackageFeaturesResponse += DriverCommander_OnVCAPackageFeaturesResponse;
            _driverCommander.OnVCAObjectMetaResponse += DriverCommander_OnVCAObjectMetaResponse;
            _driverCommander.LogPrint = EnvironmentManagerLogPrint;
        }

        public void Close()
        {
            // The handlers are removed before the commander is closed, so no late response reaches
            // a half-closed agent.
            _driverCommander.OnVCAPackageFeaturesResponse -= DriverCommander_OnVCAPackageFeaturesResponse;
            _driverCommander.OnVCAObjectMetaResponse -= DriverCommander_OnVCAObjectMetaResponse;
            _driverCommander.Close();
            _messageCommunication.Close();
            _messageReceivers?.ForEach(recv => EnvironmentManager.Instance.UnRegisterReceiver(recv));
            _messageReceivers.Clear();
            _vcaCapsFileHandler.Close();
        }

        public bool CollectCameraStatus()
        {
            // The replies land in _currentStateResponseHandler, and CollectMetadataSources reads
            // each camera's responding state from it, so this should run first.
            return _messageCommunication.SendProvideCurrentStateRequest();
        }

        // Get metadata sources
        public int CollectMetadataSources()
        {
            // Returns the size of the cache after refreshing and pruning it.
            int cameraRelatedMetadataCount = 0;

            // get camera's related metadata
            var config = new DeepSearchSrvConfig();
            // Holds the ids of every camera on the recording server. It is used for pruning
            // capability records, not for filling the cache, which comes from the active camera
            // items below.
            var cameraIds = config.FindMELTALIXCamerasInRecordingServer();
            var cameras = config.FindMELTALIXCameras() as List<Item>;
            var recordingCameraIds = config.FindObjectMetadataRecordingCameras();
            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, $"Config: find camera count: {cameraIds.Count}, active: {cameras.Count}, object metadata recording: {recordingCameraIds.Count}");

            // An existing entry keeps its Features value and has only its metadata and state
            // refreshed. A new entry is seeded from the capability file.
            cameras?.ForEach(camera =>
            {
                // update related metadata and features
                var relatedMetadata = config.FindRelatedMetadata(camera);
                var isResponding = _currentStateResponseHandler.GetRespondingState(camera.FQID.ObjectId.ToString());
                var isObjectMetadataRecording = recordingCameraIds.Contains(camera.FQID.ObjectId.ToString());
                lock (_camerasLock)
                {
                    if (_cameraRelatedMetadatas.ContainsKey(camera.FQID))
                    {
                        _cameraRelatedMetadatas[camera.FQID].Metadata = relatedMetadata;
                        _cameraRelatedMetadatas[camera.FQID].IsResponding = isResponding;
                        _cameraRelatedMetadatas[camera.FQID].IsMetadataRecording = isObjectMetadataRecording;
                    }
                    else
                    {
                        // "Invalid" marks a camera with no stored capability yet. It is also what
                        // GetCachedFeaturesByCameraId returns for an unknown camera.
                        var features = "Invalid";
                        var vcacap = _vcaCapsFileHandler.GetData(camera.FQID.ObjectId.ToString());
                        if (vcacap != null && !string.IsNullOrEmpty(vcacap.Features))
                            features = vcacap.Features;
                        _cameraRelatedMetadatas.Add(camera.FQID, new CameraItemInfo()
                        {
                            Camera = camera,
                            Metadata = relatedMetadata,
                            Features = features,
                            IsResponding = isResponding,
                            IsMetadataRecording = isObjectMetadataRecording
                        });
                    }
                }
            });

            lock (_camerasLock)
            {
                // remove the deleted item; an empty camera list is taken as a failed lookup, as in
                // the database folder clean-up, so no record is deleted then
                _vcaCapsFileHandler.VCACapabilities
                    .Where(vcaCap => cameraIds.Count > 0 && !cameraIds.Exists(x => x.Equals(vcaCap.CameraId, StringComparison.CurrentCultureIgnoreCase)))
                    .Select(vcaCap => vcaCap.CameraId)
                    .ToList()
                    ?.ForEach(key =>
                    {
                        EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, $"Delete vca capability of {key} since camera has been removed");
                        _vcaCapsFileHandler.RemoveData(key);
                    });
                // Cache entries are pruned against the active camera list, not the recording
                // server ids. With 4 cached cameras and 3 active ones, one entry is removed and 3
                // is returned.
                _cameraRelatedMetadatas.
                    Where(pair => !cameras.Exists(x => (x.FQID == pair.Key)))
                    .Select(pair => pair.Key)
                    .ToList()
                    ?.ForEach(key => _cameraRelatedMetadatas.Remove(key));

                cameraRelatedMetadataCount = _cameraRelatedMetadatas.Count();
            }
            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, $"Config: camera with related metadatas count: {cameraRelatedMetadataCount}");
            return cameraRelatedMetadataCount;
        }

        public void GetCameraVCACapabilityFromCamera()
        {
            lock (_camerasLock)
            {
                // Only cameras marked responding by the last state refresh are asked for their
                // features.
                var respondingCameras = _cameraRelatedMetadatas
                    .Where(pair => pair.Value.IsResponding)
                    .Select(pair => pair.Value.Camera)
                    .ToList();
                // Feature checks are asynchronous; each result comes back through
                // OnVCAPackageFeaturesResponse, which takes _camerasLock again.
                _driverCommander.ValidateCameraFeaturesAsync(respondingCameras);
            }
        }

        private void DriverCommander_OnVCAPackageFeaturesResponse(Item cameraItem, string features)
        {
            if (cameraItem == null)
                return;
            lock (_camerasLock)
            {
                // A camera dropped from the cache by CollectMetadataSources after its request was
                // posted is skipped. Only a changed feature string is written through to the
                // capability file.
                CameraItemInfo cameraInfo;
                if (_cameraRelatedMetadatas.TryGetValue(cameraItem.FQID, out cameraInfo) && cameraInfo.Features != features)
                {
                    // The cache is updated before the file, so later reads through
                    // GetCachedFeaturesByCameraId see the new value at once.
                    cameraInfo.Features = features;
                    var vcaCapability = new VCACaps()
                    {
                        CameraId = cameraItem.FQID.ObjectId.ToString(),
                        Features = features
                    };
                    _vcaCapsFileHandler.SetData(vcaCapability);
                }
            }
        }

        private string GetCachedFeaturesByCameraId(string cameraId)
        {
            lock (_camerasLock)
            {
                // This is a linear scan comparing the ObjectId text with a case-sensitive ordinal
                // comparison. A miss leaves cameraInfo null.
                var cameraInfo = _cameraRelatedMetadatas.FirstOrDefault(pair => string.Equals(pair.Key.ObjectId.ToString(), cameraId)).Value;

                if (cameraInfo != null && !string.IsNullOrEmpty(cameraInfo.Features))
                    return cameraInfo.Features;
                else
                    return "Invalid";
            }
        }

        // Get camera vca meta
        public void GetObjectMetaFromCamera(DateTimeOffset startTime, DateTimeOffset endTime)
        {
            // Requests are posted only for cameras that are both responding and recording object
            // metadata. The replies are stored only for cameras that already have a database
            // handler, so CreateTodayDatabase must have run for them.
            lock (_camerasLock)
            {
                foreach (var item in _cameraRelatedMetadatas)
                {
                    if (item.Value.IsResponding && item.Value.IsMetadataRecording)
                    {
                        var cameraItem = item.Value.Camera;
                        GetObjectMeta(cameraItem, startTime, endTime);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true whenever it completes; failures inside the per-camera creation are not
        /// reported back through the result.
        /// </summary>
        public bool CreateTodayDatabase()
        {
            var databasePath = DeepSearchSrvGlobals.GetDatabaseFolder();
            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, $"[DB] Database path: {databasePath}");
            var cameraItems = new List<Item>();
            // Only the selection is made under the lock; databases are created outside it, so slow
            // file work does not block the driver callbacks that take _camerasLock.
            lock (_camerasLock)
            {
                foreach (var item in _cameraRelatedMetadatas)
                {
                    // A camera needs to be responding, recording metadata and have a feature
                    // string that passes the deep-search check. So
                    // GetCameraVCACapabilityFromCamera must have stored a usable feature string
                    // first.
                    if (item.Value.IsResponding && item.Value.IsMetadataRecording &&
                        VCAPackage.IsDeepSearchFeatureSupported(item.Value.Features))
                    {
                        cameraItems.Add(item.Value.Camera);
                    }
                }
            }
            foreach (var cameraItem in cameraItems)
            {
                CreateTodayDatabaseByCamera(cameraItem, databasePath);
            }
            return true;
        }

        public bool DeleteDatabase()
        {
            // Runs four clean-up passes in order and returns true whenever it completes.
            // Removed-camera folders go first and their handlers are dropped, so the retention
            // pass then finds no handler for them and skips them.
            var config = new DeepSearchSrvConfig();

            // free space and percentage
            var freeSpace = config.GetAvailableFreeSpace();
            var freePercent = config.GetAvailableFreeSpacePercentage();
            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, $"Config: Available free space: {freeSpace} ({freePercent} %)");

            // get all cameras in recording server
            var cameraIds = config.FindMELTALIXCamerasInRecordingServer();
            var cameraItems = new List<Item>();
            lock (_camerasLock)
            {
                foreach (var item in _cameraRelatedMetadatas)
                {
                    // This is a snapshot of the cached cameras, taken under the lock, so the
                    // clean-up passes below can run without holding it.
                    cameraItems.Add(item.Value.Camera);
                }
            }

            // delete removed camera's database folder
            DeleteRemovedCameraDatabaseFolder(cameraIds);

            // delete unknown folder under database folder
            DeleteUnknownCameraDatabaseFolder(cameraIds);

            // delete old database by retention minutes setting
            DeleteOldDatabasesByRetentionTime(cameraItems);

            // if free space not enough, delete old databases to free up space until satisfied
            DeleteOldDatabasesToFreeUpSpace();

            return true;
        }

        void GetObjectMeta(Item camera, DateTimeOffset startTime, DateTimeOffset endTime)
        {
            // Fire-and-forget: the metadata arrives later through
            // DriverCommander_OnVCAObjectMetaResponse.
            _driverCommander.PostMessageToGetVCAObjectMeta(camera, startTime, endTime);
        }

        private void DriverCommander_OnVCAObjectMetaResponse(Item camera, string objectMetaJson)
        {
            // Metadata for a camera without a database handler is dropped silently by
            // InsertObjectMetadataByCamera.
            InsertObjectMetadataByCamera(camera, objectMetaJson);
        }

        private void EnvironmentManagerLogPrint(string message)
        {
            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, message);
        }

        // spatialite
        private void SetSpatialiteEnvironment()
        {
            var location = Assembly.GetAssembly(typeof(DeepSearchSrvAgent)).Location;
            var folder = Path.GetDirectoryName(location);
            var postfix = Environment.Is64BitProcess ? "x64" : "x86";
            var path = Path.Combine(folder, postfix);
            var sysPath = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) + $";{path}";
            Environment.SetEnvironmentVariable("Path", sysPath, EnvironmentVariableTarget.Process);

            // This path is only logged; nothing here loads the library.
            var libspatialitePath = $"{path}\\mod_spatialite.dll";
            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, $"[DB] Spatialite path: {libspatialitePath}");
        }

        /// <summary>
        /// The handler for a camera is created once and reused. CreateTodayDatabase is called on
        /// every pass, whether the handler is new or existing.
        /// </summary>
        private void CreateTodayDatabaseByCamera(Item camera, string databasePath)
        {
            // an object meta database handler for a camera
            if (!_dbHandlers.ContainsKey(camera.FQID))
            {
                // If another thread added the same key since the ContainsKey check, TryAdd leaves
                // the existing handler in place.
                _dbHandlers.TryAdd(camera.FQID, new ObjectMetaDBHandler
                {
                    DatabaseRootFolderPath = databasePath,
                    CameraInfo = new CameraInfo()
                    {
                        Name = camera.Name,
                        Id = camera.FQID.ObjectId.ToString()
                    },
                    PrintMessage = EnvironmentManagerLogPrint
                });
            }

            // create the database for camera
            _dbHandlers[camera.FQID].CreateTodayDatabase();
        }

        private void InsertObjectMetadataByCamera(Item camera, string objectMetadata)
        {
            // Without a handler the metadata is discarded, not queued.
            if (_dbHandlers.ContainsKey(camera.FQID))
            {
                _dbHandlers[camera.FQID].InsertObjectMetadata(camera.FQID.ObjectId.ToString(), objectMetadata);
            }
        }

        // if any cameras are not in recording server camera list
        private void DeleteRemovedCameraDatabaseFolder(List<string> cameraIds)
        {
            // An empty id list is treated as a failed lookup, so nothing is deleted rather than
            // every folder.
            if (cameraIds.Count == 0)
                return;

            // Enumerating a ConcurrentDictionary does not fail when TryRemove runs inside the
            // loop, so entries can be removed while iterating.
            foreach (var dbHandler in _dbHandlers)
            {
                var cameraId = dbHandler.Key.ObjectId.ToString();

                // if exists can not be deleted, we need to close it

                if ((cameraIds.Find(x => x.Equals(cameraId, StringComparison.CurrentCultureIgnoreCase)) == null))
                {
                    var key = dbHandler.Key;
                    var value = dbHandler.Value;
                    // The callback closes both the handler's connection and the query handler's
                    // connection for the named database, then returns true for every name it is
                    // given.
                    Func<string, bool> safeDelete = (databaseFullName) =>
                    {
                        value.CloseDatabaseConntection();
                        _dbQueryRequestHandler.CloseDatabaseConntection(databaseFullName);
                        EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, $"[DB] delete {databaseFullName} since camera has been removed");
                        return true;
                    };
                    var folder = value.GetDatabaseFolder();
                    if (DeleteDatabaseFolder(folder, safeDelete))
                    {
                        // The handler is dropped only when the folder deletion reports success. A
                        // failed deletion keeps it, so the folder is tried again on the next
                        // DeleteDatabase call.
                        _dbHandlers.TryRemove(key, out value);
                        EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG,
                            $"[DB] delete removed camera folder: {folder} successfully. (remain {_dbHandlers.Count} connections)");
                    }
                }
            }
        }

        // if any folders are not in recording server camera list
        private void DeleteUnknownCameraDatabaseFolder(List<string> cameraIds)
        {
            // An empty id list skips this pass, for the same reason as in
            // DeleteRemovedCameraDatabaseFolder.
            if (cameraIds.Count == 0)
                return;

            // search database folder all directories
            try
            {
                string[] folders = Directory.GetDirectories(DeepSearchSrvGlobals.GetDatabaseFolder());
                foreach (var folder in folders)
                {
                    // Each subfolder name is taken as a camera id and compared without regard to
                    // case. A folder whose name matches no recording server camera is deleted.
                    var cameraId = Path.GetFileName(folder);
                    if ((cameraIds.Find(x => x.Equals(cameraId, StringComparison.CurrentCultureIgnoreCase)) == null))
                    {
                        // No connection is closed here, because these folders have no handler in
                        // _dbHandlers.
                        Func<string, bool> alwaysDelete = (databaseFullName) =>
                        {
                            return true;
                        };
                        if (DeleteDatabaseFolder(folder, alwaysDelete))
                        {
                            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, $"[DB] delete unknown folder: {folder} successfully.");
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // delete old folder by configuration setting 'retain'
        private void DeleteOldDatabasesByRetentionTime(List<Item> cameraItems)
        {
            // Only cameras in the cache that also have a database handler are handled. Cameras
            // skipped by CreateTodayDatabase are never aged out here.
            var config = new DeepSearchSrvConfig();

            var retainDict = config.FindStorageRetainMinutes();
            foreach (var item in cameraItems)
            {
                ObjectMetaDBHandler dbHandler;
                if (_dbHandlers.ContainsKey(item.FQID))
                {
                    dbHandler = _dbHandlers[item.FQID];
                    Func<string, bool> isRetainedDatabase = (databaseFullName) =>
                    {
                        // A database that the camera's handler reports as connected is kept, since
                        // the callback returns false for it.
                        if (dbHandler.IsDatabaseConnected(databaseFullName))
                            return false;

                        _dbQueryRequestHandler.CloseDatabaseConntection(databaseFullName);
                        EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, $"[DB] delete {databaseFullName} that exceeds the retention time.");
                        return true;
                    };
                    var folder = dbHandler.GetDatabaseFolder();
                    var retainMins = config.GetMaxRetainMinutes(retainDict, item);
                    // A negative retention value means no age limit for that camera. For example,
                    // 1440 minutes sets the cut-off to 24 hours before the current UTC time.
                    if (retainMins >= 0)
                    {
                        var retainTime = DateTime.UtcNow.AddMinutes(-retainMins);
                        DeleteOldDatebases(folder, retainTime, isRetainedDatabase);
                    }
                }
            }
        }

        // if any database is free space is not enough, delete old database to free up space
        private void DeleteOldDatabasesToFreeUpSpace()
        {
            // Runs for each database that the free-space routine considers for deletion.
            Func<string, bool> deleteCondition = (databaseFullName) =>
            {
                // if delete the database that is still writing, skip it
                try
                {
                    // First throws when no handler has this database as its current one. The catch
                    // then falls through, so such a database goes on to the close-and-return-true
                    // path.
                    var dbHandler = _dbHandlers.First(kvp => kvp.Value.DatabaseFullName == databaseFullName);

                    // if database opened, don't delete
                    if (dbHandler.Value.IsDatabaseConnected(databaseFullName))
                        return false;
                }
                catch (Exception)
                {
                }

                _dbQueryRequestHandler.CloseDatabaseConntection(databaseFullName);
                EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, $"[DB] delete {databaseFullName} to free up space.");
                return true;
            };

            // The free-space pass uses the keep-free percentage from globals, not the free-space
            // figures logged in DeleteDatabase.
            var keepFreePercentage = DeepSearchSrvGlobals.GetKeepFreeSpacePercentage();
            DatabaseUtils.DeleteOldDatabasesToFreeUpSpace(DeepSearchSrvGlobals.GetDatabaseFolder(), keepFreePercentage, deleteCondition);
        }

        /// <summary>
        /// A ConcurrentDictionary because it is read and changed outside _camerasLock: by the
        /// metadata callback, database creation and the clean-up passes.
        /// </summary>
        private readonly ConcurrentDictionary<FQID, ObjectMetaDBHandler> _dbHandlers = new ConcurrentDictionary<FQID, ObjectMetaDBHandler>();

        /// <summary>
        /// Guards _cameraRelatedMetadatas, and only that field. Every reader and writer of the
        /// cache, including the driver callbacks, takes it.
        /// </summary>
        private object _camerasLock = new object();
        /// <summary>
        /// One cache entry per camera. The state flags and Features are rewritten in place by
        /// CollectMetadataSources and the feature callback.
        /// </summary>
        private class CameraItemInfo
        {
            public Item Camera { get; set; }
            public IList<Item> Metadata { get; set; }
            public string Features { get; set; }
            public bool IsResponding { get; internal set; }
            public bool IsMetadataRecording { get; internal set; }
        }
        /// <summary>
        /// Keyed by camera FQID. This is not thread-safe on its own, so every access goes through
        /// _camerasLock.
        /// </summary>
        private Dictionary<FQID, CameraItemInfo> _cameraRelatedMetadatas = new Dictionary<FQID, CameraItemInfo>();

        private List<object> _messageReceivers = new List<object>();
        private readonly DeepSearchMessageCommunication _messageCommunication = new DeepSearchMessageCommunication();

        private readonly DBQueryManager _dbQueryManager = new DBQueryManager();
        private readonly DBQueryRequestHandler _dbQueryRequestHandler = new DBQueryRequestHandler();
        private readonly VCACapsRequestHandler _vcaCapsRequestHandler = new VCACapsRequestHandler();
        private readonly CurrentStateResponseHandler _currentStateResponseHandler = new CurrentStateResponseHandler();

        /// <summary>
        /// Its two response events are subscribed in Init and removed in Close.
        /// </summary>
        private VCADriverCmder _driverCommander = new VCADriverCmder();
        private VCACapsFileHandler _vcaCapsFileHandler = new VCACapsFileHandler();

    }
}
