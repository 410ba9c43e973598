namespace DeepSearchClient.Admin
{
    partial class DeepSearchHelpPage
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
            this.milestoneHelpPage1 = new MELTALIX.Search.WinForms.Views.MilestoneHelpPage();
            this.SuspendLayout();
            // 
            // milestoneHelpPage1
            // 
            this.milestoneHelpPage1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.milestoneHelpPage1.Location = new System.Drawing.Point(0, 0);
            this.milestoneHelpPage1.Name = "milestoneHelpPage1";
            this.milestoneHelpPage1.Size = new System.Drawing.Size(828, 593);
            this.milestoneHelpPage1.TabIndex = 0;
            // 
            // DeepSearchHelpPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.milestoneHelpPage1);
            this.Name = "DeepSearchHelpPage";
            this.Size = new System.Drawing.Size(828, 593);
            this.ResumeLayout(false);
        }

        private MELTALIX.Search.WinForms.Views.MilestoneHelpPage milestoneHelpPage1;
    }
}
