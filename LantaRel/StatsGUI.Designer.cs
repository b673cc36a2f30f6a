namespace LantaRel
{
    public partial class StatsGUI
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.StatsList = new System.Windows.Forms.ListView();
            this.StatName = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.TrackCount = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.CloseStatsButton = new System.Windows.Forms.Button();
            this.ButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // StatsList
            // 
            this.StatsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.StatName,
            this.TrackCount});
            this.StatsList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.StatsList.FullRowSelect = true;
            this.StatsList.Name = "StatsList";
            this.StatsList.TabIndex = 0;
            this.StatsList.View = System.Windows.Forms.View.Details;
            // 
            // StatName
            // 
            this.StatName.Text = "Playlist";
            this.StatName.Width = 240;
            // 
            // TrackCount
            // 
            this.TrackCount.Text = "Tracks";
            this.TrackCount.Width = 80;
            // 
            // ButtonsPanel
            // 
            this.ButtonsPanel.AutoSize = true;
            this.ButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.ButtonsPanel.Name = "ButtonsPanel";
            this.ButtonsPanel.Controls.Add(this.CloseStatsButton);
            // 
            // CloseStatsButton
            // 
            this.CloseStatsButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CloseStatsButton.Name = "CloseStatsButton";
            this.CloseStatsButton.TabIndex = 1;
            this.CloseStatsButton.Text = "Close";
            this.CloseStatsButton.UseVisualStyleBackColor = true;
            // 
            // StatsGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CloseStatsButton;
            this.ClientSize = new System.Drawing.Size(360, 420);
            this.Controls.Add(this.StatsList);
            this.Controls.Add(this.ButtonsPanel);
            this.MinimizeBox = false;
            this.Name = "StatsGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Stats";
            this.ButtonsPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ListView StatsList;
        private System.Windows.Forms.ColumnHeader StatName;
        private System.Windows.Forms.ColumnHeader TrackCount;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        private System.Windows.Forms.Button CloseStatsButton;
    }
}
