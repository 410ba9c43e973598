namespace InsightViewer.Core.FisheyeDewarping
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using InsightViewer.Properties;

    public partial class FisheyeDewarpingUserControl
    {
        private IContainer components;
        private Label lblDewarpingCalibration;
        private Label lblMountType;
        private RadioButton mountTypeCeiling;
        private RadioButton mountTypeWall;
        private RadioButton mountTypeFloor;
        private Label remarkLabel;
        private PictureBox calibrationImage;
        private PictureBox statusImage;
        private Panel fisheyeDewarpingPanel;
        private Label refreshLabel;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblDewarpingCalibration = new Label();
            this.lblMountType = new Label();
            this.mountTypeCeiling = new RadioButton();
            this.mountTypeWall = new RadioButton();
            this.mountTypeFloor = new RadioButton();
            this.remarkLabel = new Label();
            this.fisheyeDewarpingPanel = new Panel();
            this.statusImage = new PictureBox();
            this.refreshLabel = new Label();
            this.calibrationImage = new PictureBox();
            this.fisheyeDewarpingPanel.SuspendLayout();
            ((ISupportInitialize)this.statusImage).BeginInit();
            ((ISupportInitialize)this.calibrationImage).BeginInit();
            this.SuspendLayout();

            // lblDewarpingCalibration
            this.lblDewarpingCalibration.AutoSize = true;
            this.lblDewarpingCalibration.Font = new Font("Microsoft JhengHei UI", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lblDewarpingCalibration.Location = new Point(20, 61);
            this.lblDewarpingCalibration.Name = "lblDewarpingCalibration";
            this.lblDewarpingCalibration.Size = new Size(163, 19);
            this.lblDewarpingCalibration.TabIndex = 1;
            this.lblDewarpingCalibration.Text = "Dewarping calibration";

            // lblMountType
            this.lblMountType.AutoSize = true;
            this.lblMountType.Font = new Font("Microsoft JhengHei UI", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lblMountType.Location = new Point(20, 18);
            this.lblMountType.Name = "lblMountType";
            this.lblMountType.Size = new Size(89, 19);
            this.lblMountType.TabIndex = 2;
            this.lblMountType.Text = "Mount type";

            // mountTypeCeiling
            this.mountTypeCeiling.AutoSize = true;
            this.mountTypeCeiling.Checked = true;
            this.mountTypeCeiling.Font = new Font("Microsoft JhengHei UI", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.mountTypeCeiling.Location = new Point(192, 16);
            this.mountTypeCeiling.Name = "mountTypeCeiling";
            this.mountTypeCeiling.Size = new Size(76, 23);
            this.mountTypeCeiling.TabIndex = 4;
            this.mountTypeCeiling.TabStop = true;
            this.mountTypeCeiling.Text = "Ceiling";
            this.mountTypeCeiling.UseVisualStyleBackColor = true;
            this.mountTypeCeiling.CheckedChanged += new System.EventHandler(this.MountType_CheckedChanged);

            // mountTypeWall
            this.mountTypeWall.AutoSize = true;
            this.mountTypeWall.Font = new Font("Microsoft JhengHei UI", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.mountTypeWall.Location = new Point(305, 16);
            this.mountTypeWall.Name = "mountTypeWall";
            this.mountTypeWall.Size = new Size(58, 23);
            this.mountTypeWall.TabIndex = 5;
            this.mountTypeWall.Text = "Wall";
            this.mountTypeWall.UseVisualStyleBackColor = true;
            this.mountTypeWall.CheckedChanged += new System.EventHandler(this.MountType_CheckedChanged);

            // mountTypeFloor
            this.mountTypeFloor.AutoSize = true;
            this.mountTypeFloor.Font = new Font("Microsoft JhengHei UI", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.mountTypeFloor.Location = new Point(402, 16);
            this.mountTypeFloor.Name = "mountTypeFloor";
            this.mountTypeFloor.Size = new Size(63, 23);
            this.mountTypeFloor.TabIndex = 6;
            this.mountTypeFloor.Text = "Floor";
            this.mountTypeFloor.UseVisualStyleBackColor = true;
            this.mountTypeFloor.CheckedChanged += new System.EventHandler(this.MountType_CheckedChanged);

            // remarkLabel
            this.remarkLabel.AutoSize = true;
            this.remarkLabel.Font = new Font("Microsoft JhengHei UI", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.remarkLabel.ForeColor = SystemColors.AppWorkspace;
            this.remarkLabel.Location = new Point(20, 87);
            this.remarkLabel.Name = "remarkLabel";
            this.remarkLabel.Size = new Size(661, 19);
            this.remarkLabel.TabIndex = 7;
            this.remarkLabel.Text = "* Adjust the location and size of blue circle so that it encloses the whole camera view precisely.";

            // fisheyeDewarpingPanel
            this.fisheyeDewarpingPanel.Controls.Add(this.statusImage);
            this.fisheyeDewarpingPanel.Controls.Add(this.remarkLabel);
            this.fisheyeDewarpingPanel.Controls.Add(this.mountTypeCeiling);
            this.fisheyeDewarpingPanel.Controls.Add(this.lblMountType);
            this.fisheyeDewarpingPanel.Controls.Add(this.calibrationImage);
            this.fisheyeDewarpingPanel.Controls.Add(this.mountTypeWall);
            this.fisheyeDewarpingPanel.Controls.Add(this.lblDewarpingCalibration);
            this.fisheyeDewarpingPanel.Controls.Add(this.mountTypeFloor);
            this.fisheyeDewarpingPanel.Location = new Point(3, 3);
            this.fisheyeDewarpingPanel.Name = "fisheyeDewarpingPanel";
            this.fisheyeDewarpingPanel.Size = new Size(685, 617);
            this.fisheyeDewarpingPanel.TabIndex = 14;

            // statusImage
            this.statusImage.Image = Resources.ConnectingToServer;
            this.statusImage.Location = new Point(24, 124);
            this.statusImage.Name = "statusImage";
            this.statusImage.Size = new Size(480, 480);
            this.statusImage.SizeMode = PictureBoxSizeMode.CenterImage;
            this.statusImage.TabIndex = 2;
            this.statusImage.TabStop = false;

            // refreshLabel
            this.refreshLabel.AutoSize = true;
            this.refreshLabel.Font = new Font("Microsoft JhengHei UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.refreshLabel.Location = new Point(123, 274);
            this.refreshLabel.Name = "refreshLabel";
            this.refreshLabel.Size = new Size(248, 38);
            this.refreshLabel.TabIndex = 7;
            this.refreshLabel.Text = "Camera thumbnail loading failed.\n          Please click to reload.";

            // calibrationImage
            this.calibrationImage.BackColor = Color.Black;
            this.calibrationImage.Location = new Point(24, 124);
            this.calibrationImage.Name = "calibrationImage";
            this.calibrationImage.Size = new Size(480, 480);
            this.calibrationImage.SizeMode = PictureBoxSizeMode.Zoom;
            this.calibrationImage.TabIndex = 9;
            this.calibrationImage.TabStop = false;
            this.calibrationImage.Paint += new PaintEventHandler(this.CalibrationImage_Paint);
            this.calibrationImage.MouseClick += new MouseEventHandler(this.CalibrationImage_RightMouseClick);
            this.calibrationImage.MouseDown += new MouseEventHandler(this.CalibrationImage_MouseDown);
            this.calibrationImage.MouseMove += new MouseEventHandler(this.CalibrationImage_MouseMove);
            this.calibrationImage.MouseUp += new MouseEventHandler(this.CalibrationImage_MouseUp);

            // FisheyeDewarpingUserControl
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.fisheyeDewarpingPanel);
            this.Name = "FisheyeDewarpingUserControl";
            this.Size = new Size(693, 629);
            this.fisheyeDewarpingPanel.ResumeLayout(false);
            this.fisheyeDewarpingPanel.PerformLayout();
            ((ISupportInitialize)this.statusImage).EndInit();
            ((ISupportInitialize)this.calibrationImage).EndInit();
            this.ResumeLayout(false);
        }
    }
}
