/*
 * Shows the camera's fisheye calibration in the admin camera tab and writes every edit back to the
 * camera. The constructor reads the saved FisheyeInfo JSON from the camera's associated properties
 * and sets the checkbox from it. Once the window handle exists, a live source delivers one BGR24
 * frame. That frame is copied into a Bitmap, and on the UI thread the source is stopped and the
 * frame is shown with the saved circle. The _loading flag stops the saved values pushed into the
 * dewarping control from being written straight back. Each edit sends an indication only when
 * PluginCommunication has been set.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using InsightViewer.Core;
using InsightViewer.Core.FisheyeDewarping;
using MELTALIX.Enhancer.Fisheye;
using Newtonsoft.Json;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.ConfigurationItems;
using VideoOS.Platform.Live;

namespace InsightViewer.Admin
{
    /// <summary>
    /// The camera tab: fisheye calibration on a snapshot of the camera. Each change of the circle,
    /// the mount type or the fisheye box is saved at once to the camera's associated property
    /// "Fisheye.FisheyeInfo" and announced to the Smart Clients with FisheyeInfoChangedIndication.
    /// </summary>
    public class InsightViewerTabUserControl : TabUserControl
    {
        private readonly Item _camera;
        private readonly FisheyeDewarpingUserControl _dewarpingControl = new FisheyeDewarpingUserControl { Dock = DockStyle.Fill };
        private readonly CheckBox _isFisheyeCheckBox = new CheckBox { Text = "Fisheye lens", Dock = DockStyle.Top, Height = 24 };
        /// <summary>
        /// Last info read or written; null when the property is missing or its JSON does not parse.
        /// </summary>
        private FisheyeInfo _savedInfo;
        /// <summary>
        /// Non-null only from StartSnapshot until the first frame is handled, a start failure, or
        /// disposal.
        /// </summary>
        private BitmapLiveSource _snapshotSource;
        /// <summary>
        /// True only while SetSnapshot applies saved values, so that events the control raises
        /// during that time are not saved.
        /// </summary>
        private bool _loading;

        public InsightViewerTabUserControl(Item camera)
        {
            _camera = camera;
            Controls.Add(_dewarpingControl);
            Controls.Add(_isFisheyeCheckBox);
            _savedInfo = LoadFisheyeInfo();
            // The checkbox is set before its handler is attached on the next line, so loading the
            // saved value does not trigger a save.
            _isFisheyeCheckBox.Checked = _savedInfo?.IsFisheye ?? false;
            _isFisheyeCheckBox.CheckedChanged += (s, e) => SaveFisheyeInfo();
            _dewarpingControl.FOVModifiedEvent += (s, e) => SaveFisheyeInfo();
            _dewarpingControl.SetConnectionStatus(true);
            // Snapshot capture waits for the handle because OnSnapshotContent can only marshal the
            // frame to the UI thread with BeginInvoke once a handle exists.
            HandleCreated += (s, e) => StartSnapshot();
            Disposed += (s, e) => StopSnapshot();
        }

        internal InsightViewerTabPluginCommunication PluginCommunication { get; set; }

        /// <summary>
        /// Shows a snapshot, then the saved circle and mount type on it.
        /// </summary>
        public void SetSnapshot(Bitmap snapshot)
        {
            _loading = true;
            try
            {
                _dewarpingControl.SetDewarpingImage(snapshot);
                // ImageWidth > 0 is taken as the sign of a calibrated circle; otherwise only the
                // mount type is applied, "Ceiling" when nothing was saved.
                if (_savedInfo != null && _savedInfo.ImageWidth > 0)
                {
                    _dewarpingControl.SetFisheyeInfo(_savedInfo);
                }
                else
                {
                    _dewarpingControl.UpdateMountTypeRadioButtonChecked(_savedInfo?.MountType ?? "Ceiling");
                }
            }
            finally
            {
                _loading = false;
            }
        }

        private FisheyeInfo LoadFisheyeInfo()
        {
            AssociatedProperties properties = Configuration.Instance.GetAssociatedProperties(_camera, InsightViewerDefinition.InsightViewerTabPluginId);
            string json;
            // A missing property yields null, which leaves the checkbox unchecked and the mount
            // type at "Ceiling".
            if (!properties.Properties.TryGetValue(InsightViewerCommon.FisheyeInfoProperty, out json))
            {
                return null;
            }
            try
            {
                return JsonConvert.DeserializeObject<FisheyeInfo>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private void SaveFisheyeInfo()
        {
            if (_loading)
            {
                return;
            }
            FisheyeInfo info = _dewarpingControl.GetFisheyeInfo();
            info.IsFisheye = _isFisheyeCheckBox.Checked;
            // The hardware model is looked up only when the control's info carries no model name;
            // the camera's parent item path leads to its hardware on the current site.
            info.ModelName = info.ModelName ?? new Hardware(EnvironmentManager.Instance.CurrentSite.ServerId, new Camera(_camera.FQID).ParentItemPath).Model;
            // The whole property set is read first and only this one key is replaced, so the
            // camera's other associated properties are saved back unchanged.
            AssociatedProperties properties = Configuration.Instance.GetAssociatedProperties(_camera, InsightViewerDefinition.InsightViewerTabPluginId);
            properties.Properties[InsightViewerCommon.FisheyeInfoProperty] = JsonConvert.SerializeObject(info, Formatting.Indented);
            Configuration.Instance.SaveAssociatedProperties(properties);
            // Keeping the written info means a later SetSnapshot shows these values, not the ones
            // loaded at construction.
            _savedInfo = info;
            PluginCommunication?.SendFisheyeInfoChangedIndicationMessage();
        }

        /// <summary>
        /// Takes one live frame of the camera as the snapshot; without one it shows "no video".
        /// </summary>
        private void StartSnapshot()
        {
            try
            {
                // BGR24 matches the byte order GDI+ uses in memory for Format24bppRgb, so the rows
                // in OnSnapshotContent can be copied without swapping channels.
                _snapshotSource = new BitmapLiveSource(_camera, BitmapFormat.BGR24);
                _snapshotSource.LiveContentEvent += OnSnapshotContent;
                _snapshotSource.Init();
                _snapshotSource.LiveModeStart = true;
            }
            catch (Exception ex)
            {
                EnvironmentManager.Instance.Log(true, InsightViewerTabPlugin.LOGTAG, "Snapshot of " + _camera.Name + " failed: " + ex.Message);
                // Closes and releases a source that was only partly set up before the failure.
                StopSnapshot();
                _dewarpingControl.SetConnectionStatus(false);
            }
        }

        private void StopSnapshot()
        {
            // The null check lets this run more than once: from disposal, from a failed start and
            // from the first frame.
            if (_snapshotSource != null)
            {
                _snapshotSource.LiveContentEvent -= OnSnapshotContent;
                _snapshotSource.Close();
                _snapshotSource = null;
            }
        }

        private void OnSnapshotContent(object sender, EventArgs e)
        {
            // Content that is not a bitmap is ignored, and the source keeps running until a bitmap
            // frame arrives.
            var content = (e as LiveContentEventArgs)?.LiveContent as LiveSourceBitmapContent;
            if (content == null)
            {
                return;
            }
            Bitmap snapshot;
            try
            {
                int width = content.GetPlaneWidth(0);
                int height = content.GetPlaneHeight(0);
                int stride = content.GetPlaneStride(0);
                snapshot = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                BitmapData data = snapshot.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                // Rows are copied one at a time because the source and bitmap strides can differ:
                // a width of 1001 gives 3003 data bytes, but the bitmap stride is padded to 3004.
                var row = new byte[width * 3];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(content.GetPlanePointer(0) + y * stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
                snapshot.UnlockBits(data);
            }
            finally
            {
                // The frame content is disposed even when the copy throws; the exception then
                // still propagates.
                content.Dispose();
            }
            if (IsHandleCreated)
            {
                // On the UI thread the source is stopped so that only this frame is used; frames
                // already queued before the stop runs are each shown in turn.
                BeginInvoke(new MethodInvoker(() =>
                {
                    StopSnapshot();
                    SetSnapshot(snapshot);
                }));
            }
        }
    }
}
