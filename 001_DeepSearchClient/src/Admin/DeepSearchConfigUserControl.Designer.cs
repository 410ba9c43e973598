namespace DeepSearchClient.Admin
{
    partial class DeepSearchConfigUserControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.cameraConfigView = new MELTALIX.Search.WinForms.Views.MilestoneCameraConfigView();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.AutoScroll = true;
            this.flowLayoutPanel1.Controls.Add(this.cameraConfigView);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(1096, 785);
            this.flowLayoutPanel1.TabIndex = 4;
            // 
            // cameraConfigView
            // 
            this.cameraConfigView.Font = new System.Drawing.Font("Microsoft JhengHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.cameraConfigView.Location = new System.Drawing.Point(4, 4);
            this.cameraConfigView.Margin = new System.Windows.Forms.Padding(4);
            this.cameraConfigView.Name = "cameraConfigView";
            this.cameraConfigView.Size = new System.Drawing.Size(1071, 730);
            this.cameraConfigView.TabIndex = 2;
            // 
            // DeepSearchConfigUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.flowLayoutPanel1);
            this.Name = "DeepSearchConfigUserControl";
            this.Size = new System.Drawing.Size(1096, 785);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private MELTALIX.Search.WinForms.Views.MilestoneCameraConfigView cameraConfigView;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
    }
}
