/*
 * A WinForms control for editing the Deep Search camera list. A BindingList of row view models
 * feeds a three-column grid. The owner fills the grid with SetCameraConfigs or AddCameraData,
 * reads it back with GetCameraConfigs, and moves the progress bar. The buttons only raise events,
 * but Save first ends the cell edit in progress and Cancel first discards it, so the owner sees
 * the grid in a settled state. Check-box changes are committed as soon as the cell turns dirty.
 * Editing is refused on rows whose features do not support Deep Search.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MELTALIX.Search.WPF.Models;
using MELTALIX.Search.WPF.ViewModels;
using VideoOS.Platform;

namespace MELTALIX.Search.WinForms.Views
{
    /// <summary>
    /// The Deep Search camera grid with Refresh, Save and Cancel buttons and a progress bar; the
    /// owner handles the buttons through the three events.
    /// </summary>
    public class MilestoneCameraConfigView : UserControl
    {
        /// <summary>
        /// The grid's data source: rows added to or cleared from this list show up in the grid
        /// through the binding list's change notifications, so the methods below never touch grid
        /// rows directly.
        /// </summary>
        private readonly BindingList<CameraConfigDataViewModel> _cameras = new BindingList<CameraConfigDataViewModel>();
        private readonly DataGridView _grid;
        private readonly ProgressBar _progressBar;
        private readonly Button _refreshButton;
        private readonly Button _saveButton;
        private readonly Button _cancelButton;

        public MilestoneCameraConfigView()
        {
            _grid = new DataGridView
            {
                Name = "cameraGrid",
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            // With AutoGenerateColumns off, only these three columns appear. DataPropertyName
            // binds each one to a view model property. The fill weights sum to 100, so the columns
            // take 12, 28 and 60 percent of the width.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "IsActive", HeaderText = "Deep Search", DataPropertyName = "IsActive", FillWeight = 12 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CameraName", HeaderText = "Camera", DataPropertyName = "Name", ReadOnly = true, FillWeight = 28 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Features", HeaderText = "Features", DataPropertyName = "Features", ReadOnly = true, FillWeight = 60 });
            _grid.DataSource = _cameras;
            _grid.CellBeginEdit += Grid_CellBeginEdit;
            // A check-box cell otherwise commits only when the cell loses focus. Committing as
            // soon as it is dirty makes a click change IsActive at once.
            _grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_grid.IsCurrentCellDirty)
                {
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };

            _refreshButton = new Button { Name = "refreshButton", Text = "Refresh", Width = 90 };
            _saveButton = new Button { Name = "saveButton", Text = "Save", Width = 90 };
            _cancelButton = new Button { Name = "cancelButton", Text = "Cancel", Width = 90 };
            _progressBar = new ProgressBar { Name = "progressBar", Minimum = 0, Maximum = 100, Width = 300, Height = 23 };
            _refreshButton.Click += (s, e) => HandleRefreshButtonClick?.Invoke(this, EventArgs.Empty);
            _saveButton.Click += (s, e) =>
            {
                // Ends any edit still open, so the owner's handler reads the latest values through
                // GetCameraConfigs.
                _grid.EndEdit();
                HandleSaveButtonClick?.Invoke(this, EventArgs.Empty);
            };
            _cancelButton.Click += (s, e) =>
            {
                // Discards only the edit still pending. Restoring the saved list is left to the
                // owner's handler.
                _grid.CancelEdit();
                HandleCancelButtonClick?.Invoke(this, EventArgs.Empty);
            };

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(4) };
            buttons.Controls.Add(_refreshButton);
            buttons.Controls.Add(_saveButton);
            buttons.Controls.Add(_cancelButton);
            buttons.Controls.Add(_progressBar);
            var title = new Label { Dock = DockStyle.Top, Height = 28, Text = "Deep Search cameras", Font = new Font(Font, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };

            // Docked controls are laid out in reverse order of adding. The title takes the top
            // edge, the buttons sit beneath it, and the grid, added first, fills what remains.
            Controls.Add(_grid);
            Controls.Add(buttons);
            Controls.Add(title);
        }

        public event EventHandler HandleRefreshButtonClick;

        public event EventHandler HandleSaveButtonClick;

        public event EventHandler HandleCancelButtonClick;

        /// <summary>
        /// Shows exactly the given saved set, each camera under its name in the site's configuration.
        /// </summary>
        public void SetCameraConfigs(CameraConfigDataGridModel cameraConfigs)
        {
            // Snapshot of the current rows, taken before clearing, so that camera names already
            // resolved can be reused without asking the configuration again.
            var shown = _cameras.ToList();
            _cameras.Clear();
            // A null model or camera list leaves the grid empty.
            if (cameraConfigs?.Cameras == null)
            {
                return;
            }
            foreach (CameraConfigData config in cameraConfigs.Cameras)
            {
                Guid id;
                // If CameraGuid does not parse, id stays Guid.Empty, and GetCameraConfigs later
                // returns that id's string instead of the stored text.
                Guid.TryParse(config.CameraGuid, out id);
                // Name is chosen in order: the name of the row already shown with this id, then
                // the camera item's name from the configuration, then the raw CameraGuid text.
                CameraConfigDataViewModel known = shown.FirstOrDefault(x => x.Id == id);
                _cameras.Add(new CameraConfigDataViewModel
                {
                    Id = id,
                    Name = known?.Name ?? Configuration.Instance.GetItem(id, Kind.Camera)?.Name ?? config.CameraGuid,
                    Features = config.Features,
                    IsActive = config.IsRecordingActive
                });
            }
        }

        /// <summary>
        /// The grid as a saved set: each camera's id ("D" format), features and switch.
        /// </summary>
        public CameraConfigDataGridModel GetCameraConfigs()
        {
            // Guid.ToString() gives the "D" format that SetCameraConfigs parses back.
            return new CameraConfigDataGridModel
            {
                Cameras = _cameras.Select(x => new CameraConfigData
                {
                    CameraGuid = x.Id.ToString(),
                    Features = x.Features,
                    IsRecordingActive = x.IsActive
                }).ToList()
            };
        }

        public void AddCameraData(CameraConfigDataViewModel cameraConfig)
        {
            // Appends without checking for a row with the same Id, so calling it twice for one
            // camera shows two rows.
            _cameras.Add(cameraConfig);
        }

        public void SetProgressBarValue(int value)
        {
            // Clamps into the bar's range, because ProgressBar.Value throws outside
            // Minimum..Maximum. For example, 150 becomes 100 and -5 becomes 0.
            _progressBar.Value = Math.Max(_progressBar.Minimum, Math.Min(_progressBar.Maximum, value));
        }

        public void RemoveAllCameras()
        {
            _cameras.Clear();
        }

        /// <summary>
        /// The index check skips the header row (-1) and any row outside the list.
        /// </summary>
        private void Grid_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            // A camera whose features do not support Deep Search cannot be switched on.
            if (e.RowIndex >= 0 && e.RowIndex < _cameras.Count && !_cameras[e.RowIndex].IsActiveSwitchEnabled)
            {
                e.Cancel = true;
            }
        }
    }
}
