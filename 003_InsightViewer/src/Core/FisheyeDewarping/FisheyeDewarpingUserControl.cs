namespace InsightViewer.Core.FisheyeDewarping
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;
    using InsightViewer.Properties;
    using MELTALIX.Enhancer.Fisheye;

    /// <summary>
    /// Define the FisheyeDewarpingUserControl class, which handles operations related to fisheye dewarping.
    /// </summary>
    public partial class FisheyeDewarpingUserControl : UserControl
    {
        private FOVController _fovController = new FOVController();

        public event EventHandler FOVModifiedEvent;

        /// <summary>
        /// Initializes a new instance of the FisheyeDewarpingUserControl class.
        /// </summary>
        public FisheyeDewarpingUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets the dewarping image for the calibration preview.
        /// </summary>
        /// <param name="image">The dewarping image to be set.</param>
        public void SetDewarpingImage(Bitmap image)
        {
            // The status picture lies at the same spot and size as calibrationImage and sits above
            // it, so hiding it reveals the black calibration area, even when no image follows.
            this.statusImage.Visible = false;
            if (image == null)
            {
                return;
            }

            // Bounds are the PictureBox's 480x480 client size, not the bitmap size, so circle
            // coordinates match mouse coordinates in the control.
            this._fovController.SetupImage(image, new RectangleF(0, 0, this.calibrationImage.Width, this.calibrationImage.Height));
            // Once Image is set, CheckImageValid passes and painting and mouse handling start.
            this.calibrationImage.Image = this._fovController.GetCalibrationBitmap(image);
        }

        /// <summary>
        /// Sets the connection status of the user control.
        /// </summary>
        /// <param name="connection">The connection status.</param>
        public void SetConnectionStatus(bool connection)
        {
            // Only the picture changes; visibility is not restored, so after SetDewarpingImage
            // hides statusImage this shows nothing.
            if (connection)
            {
                this.statusImage.Image = Resources.ConnectingToServer;
                return;
            }

            this.statusImage.Image = Resources.NoVideo;
        }

        /// <summary>
        /// Sets the fisheye information for dewarping calibration.
        /// </summary>
        /// <param name="fisheyeInfo">The fisheye information.</param>
        public void SetFisheyeInfo(FisheyeInfo fisheyeInfo)
        {
            this._fovController.SetFisheyeInfo(fisheyeInfo);
            this.calibrationImage.Invalidate();
            // Changing a radio button runs MountType_CheckedChanged, which writes MountType back
            // and can raise FOVModifiedEvent during this call.
            this.UpdateMountTypeRadioButtonChecked(this._fovController.MountType);
            this._fovController.UpdateCircleInformation();
        }

        /// <summary>
        /// Resets the fisheye information for dewarping calibration.
        /// </summary>
        public void ResetFisheyeInfo()
        {
            this._fovController.ResetFisheyeInfo();
        }

        /// <summary>
        /// Updates the checked state of the mount type radio buttons based on the specified mount type.
        /// </summary>
        /// <param name="mountType">The mount type to set the radio button checked state.</param>
        public void UpdateMountTypeRadioButtonChecked(string mountType)
        {
            // An unrecognised value leaves the current selection and the controller unchanged.
            switch (mountType)
            {
                case "Wall":
                    this.mountTypeWall.Checked = true;
                    break;
                case "Floor":
                    this.mountTypeFloor.Checked = true;
                    break;
                case "Ceiling":
                    this.mountTypeCeiling.Checked = true;
                    break;
            }
        }

        /// <summary>
        /// Retrieves the fisheye information from the FishEye Controller.
        /// </summary>
        /// <returns>The fisheye information.</returns>
        public FisheyeInfo GetFisheyeInfo()
        {
            return this._fovController.GetFisheyeInfo();
        }

        /// <summary>
        /// Handles the paint event for the calibration image.
        /// </summary>
        private void CalibrationImage_Paint(object sender, PaintEventArgs e)
        {
            RectangleF circleRect = this._fovController.GetCircleRect();
            // A zero-sized circle or a missing image means nothing is drawn.
            if (circleRect.Width == 0 || circleRect.Height == 0 || !this.CheckImageValid())
            {
                return;
            }

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush fillBrush = new SolidBrush(FOVUtility.CircleFillColor))
            using (Pen borderPen = new Pen(this._fovController.CircleBorderColor, FOVUtility.CircleBorderSize))
            {
                e.Graphics.FillEllipse(fillBrush, this._fovController.GetCircleRect());
                e.Graphics.DrawEllipse(borderPen, this._fovController.GetCircleBorderRect());
            }
        }

        /// <summary>
        /// Handles the MouseDown event of the calibration image.
        /// </summary>
        private void CalibrationImage_MouseDown(object sender, MouseEventArgs e)
        {
            if (!this.CheckImageValid())
            {
                return;
            }

            this._fovController.HandleMouseDown(e.X, e.Y);
            // The controller decides the cursor after each mouse event, for example while moving
            // or resizing.
            this.Cursor = this._fovController.Cursor;
        }

        /// <summary>
        /// Handles the MouseUp event of the calibration image.
        /// </summary>
        private void CalibrationImage_MouseUp(object sender, MouseEventArgs e)
        {
            if (!this.CheckImageValid())
            {
                return;
            }

            this._fovController.HandleMouseUp();
            this.Cursor = this._fovController.Cursor;
            // Raised on every mouse-up over a loaded image, even if the circle did not change.
            this.FOVModifiedEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Handles the mouse move event for the calibration image.
        /// </summary>
        private void CalibrationImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (!this.CheckImageValid())
            {
                return;
            }

            this._fovController.HandleMouseMove(e.X, e.Y);
            this.Cursor = this._fovController.Cursor;
            // Repaint on every move so the circle follows the drag.
            this.calibrationImage.Invalidate();
        }

        /// <summary>
        /// Handles the right mouse click event for the calibration image.
        /// </summary>
        private void CalibrationImage_RightMouseClick(object sender, MouseEventArgs e)
        {
            // No image check and no FOVModifiedEvent here.
            if (e.Button == MouseButtons.Right)
            {
                this._fovController.InitializeCircle();
                this.calibrationImage.Invalidate();
            }
        }

        /// <summary>
        /// Checks if the calibration image is valid.
        /// </summary>
        /// <returns>True if the image is valid, otherwise false.</returns>
        private bool CheckImageValid()
        {
            return this.calibrationImage.Image != null;
        }

        /// <summary>
        /// Handles the CheckedChanged event of the mount type radio buttons.
        /// </summary>
        private void MountType_CheckedChanged(object sender, EventArgs e)
        {
            // Runs for both the button being checked and the one being unchecked, so one switch
            // raises FOVModifiedEvent twice. If none is checked, MountType is left as it was but
            // the event is still raised.
            if (this.mountTypeWall.Checked)
            {
                this._fovController.MountType = "Wall";
            }
            else if (this.mountTypeFloor.Checked)
            {
                this._fovController.MountType = "Floor";
            }
            else if (this.mountTypeCeiling.Checked)
            {
                this._fovController.MountType = "Ceiling";
            }

            this.FOVModifiedEvent?.Invoke(this, e);
        }
    }
}
