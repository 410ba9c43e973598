/*
 * Lets an administrator choose which cameras record, working through the embedded camera
 * configuration view. It keeps the last committed settings, which can be loaded from JSON and
 * written back to JSON. Refresh rebuilds the list from the cameras found, using features fetched
 * through the driver commander. Save commits the view's state and raises
 * ConfigurationChangedByUser, while Cancel restores the last committed state. Init must be called
 * before the view's buttons do anything, and Close unhooks them again.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using MELTALIX.MIP.Utils.Common;
using MELTALIX.MIP.Utils.DriverCommand;
using MELTALIX.Search.WPF.Models;
using MELTALIX.Search.WPF.ViewModels;
using VideoOS.Platform;

namespace DeepSearchClient.Admin
{
    public partial class DeepSearchConfigUserControl : UserControl
    {
        public DeepSearchConfigUserControl()
        {
            InitializeComponent();
        }

        internal event EventHandler ConfigurationChangedByUser;

        private readonly VCADriverCmder _driverCommander = new VCADriverCmder();
        /// <summary>
        /// Last committed configuration: Cancel restores the view from it, GetCameraConfigs
        /// serializes it, and Refresh reads each camera's saved active flag from it.
        /// </summary>
        private CameraConfigDataGridModel _savedCameraConfigs = new CameraConfigDataGridModel();
        /// <summary>
        /// Divisor for progress; set in Refresh before any camera row is added.
        /// </summary>
        private int _cameraCount;
        private int _cameraIndex;

        internal void Init()
        {
            _driverCommander.Init();

            cameraConfigView.HandleRefreshButtonClick += CameraConfigView_HandleRefreshButtonClick;
            cameraConfigView.HandleSaveButtonClick += CameraConfigView_HandleSaveButtonClick;
            cameraConfigView.HandleCancelButtonClick += CameraConfigView_HandleCancelButtonClick;
        }

        internal void Close()
        {
            _driverCommander.Close();

            cameraConfigView.HandleRefreshButtonClick -= CameraConfigView_HandleRefreshButtonClick;
            cameraConfigView.HandleSaveButtonClick -= CameraConfigView_HandleSaveButtonClick;
            cameraConfigView.HandleCancelButtonClick -= CameraConfigView_HandleCancelButtonClick;
        }

        internal void SetCameraConfigs(string configs)
        {
            try
            {
                // If deserialization or the view update throws, the error is only traced, so the
                // earlier saved set stays in place.
                _savedCameraConfigs = JsonConvert.DeserializeObject<CameraConfigDataGridModel>(configs);
                cameraConfigView.SetCameraConfigs(_savedCameraConfigs);
            }
            catch (Exception e)
            {
                Trace.WriteLine($"SetConfigs failed: {e}");
            }
        }

        internal string GetCameraConfigs()
        {
            return JsonConvert.SerializeObject(_savedCameraConfigs);
        }

        private void UpdateCameraConfigView(Item cameraItem, string features)
        {
            // Incremented before the percentage is computed, so the last camera reaches 100. With
            // 3 cameras, integer division gives 33, 66, then 100.
            _cameraIndex++;
            var cameraConfig = new CameraConfigDataViewModel
            {
                Id = cameraItem.FQID.ObjectId,
                Name = cameraItem.Name,
                Features = features,
            };

            // Cameras whose switch is enabled default to active; a saved entry below overrides
            // this default.
            if (cameraConfig.IsActiveSwitchEnabled)
            {
                cameraConfig.IsActive = true;
            }

            if (_savedCameraConfigs.Cameras != null && _savedCameraConfigs.Cameras.Count != 0)
            {
                // Saved entries are matched by comparing their CameraGuid string to the camera's
                // object id as text.
                var savedConfig = _savedCameraConfigs.Cameras.FirstOrDefault(x => x.CameraGuid == cameraItem.FQID.ObjectId.ToString());
                if (savedConfig != null)
                {
                    cameraConfig.IsActive = savedConfig.IsRecordingActive;
                }
            }

            cameraConfigView.AddCameraData(cameraConfig);
            cameraConfigView.SetProgressBarValue((_cameraIndex * 100 / _cameraCount));
        }

        private async void CameraConfigView_HandleRefreshButtonClick(object sender, EventArgs e)
        {
            EnvironmentManager.Instance.Log(false, DeepSearchClientPluginDefinition.DeepSearchCameraConfigs, "Update camera configurations");
            _cameraIndex = 0;
            _cameraCount = 0;
            // Progress is set to 1 before the asynchronous feature query so the bar shows work has
            // started.
            cameraConfigView.SetProgressBarValue(1);
            cameraConfigView.RemoveAllCameras();
            var cameras = MIPUtils.FindMELTALIXCameras();
            // Set before awaiting, because UpdateCameraConfigView divides by it for each returned
            // camera.
            _cameraCount = cameras.Count;
            var cameraConfigs = await _driverCommander.GetCameraFeaturesAsync(cameras);
            foreach (var config in cameraConfigs)
            {
                UpdateCameraConfigView(config.Key, config.Value);
            }
            EnvironmentManager.Instance.Log(false, DeepSearchClientPluginDefinition.DeepSearchCameraConfigs, $"Update camera configurations: {_cameraCount} cameras done");
        }

        private void CameraConfigView_HandleSaveButtonClick(object sender, EventArgs e)
        {
            // The view's current state becomes the committed set that GetCameraConfigs will
            // return.
            _savedCameraConfigs = cameraConfigView.GetCameraConfigs();
            ConfigurationChangedByUser?.Invoke(this, new EventArgs());
        }

        private void CameraConfigView_HandleCancelButtonClick(object sender, EventArgs e)
        {
            // Cancel discards unsaved edits by reloading the view from the last committed set.
            cameraConfigView.SetCameraConfigs(_savedCameraConfigs);
        }
    }
}
