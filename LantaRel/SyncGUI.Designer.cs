namespace LantaRel
{
    public partial class SyncGUI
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
            this.SyncLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.DirectionLabel = new System.Windows.Forms.Label();
            this.DataTypesList = new System.Windows.Forms.CheckedListBox();
            this.FilesystemRadioButton = new System.Windows.Forms.RadioButton();
            this.FolderPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.FolderPath = new System.Windows.Forms.TextBox();
            this.BrowseFolderButton = new System.Windows.Forms.Button();
            this.NetworkRadioButton = new System.Windows.Forms.RadioButton();
            this.WriteActionPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.MergeRadioButton = new System.Windows.Forms.RadioButton();
            this.OverwriteRadioButton = new System.Windows.Forms.RadioButton();
            this.SyncStatusLabel = new System.Windows.Forms.Label();
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.CloseSyncButton = new System.Windows.Forms.Button();
            this.SyncButton = new System.Windows.Forms.Button();
            this.SyncLayoutPanel.SuspendLayout();
            this.FolderPanel.SuspendLayout();
            this.WriteActionPanel.SuspendLayout();
            this.ButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // SyncLayoutPanel
            // 
            this.SyncLayoutPanel.AutoSize = true;
            this.SyncLayoutPanel.ColumnCount = 1;
            this.SyncLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SyncLayoutPanel.Padding = new System.Windows.Forms.Padding(6);
            this.SyncLayoutPanel.Name = "SyncLayoutPanel";
            this.SyncLayoutPanel.Controls.Add(this.DirectionLabel, 0, 0);
            this.SyncLayoutPanel.Controls.Add(this.DataTypesList, 0, 1);
            this.SyncLayoutPanel.Controls.Add(this.FilesystemRadioButton, 0, 2);
            this.SyncLayoutPanel.Controls.Add(this.FolderPanel, 0, 3);
            this.SyncLayoutPanel.Controls.Add(this.NetworkRadioButton, 0, 4);
            this.SyncLayoutPanel.Controls.Add(this.WriteActionPanel, 0, 5);
            this.SyncLayoutPanel.Controls.Add(this.SyncStatusLabel, 0, 6);
            // 
            // DirectionLabel
            // 
            this.DirectionLabel.AutoSize = true;
            this.DirectionLabel.Name = "DirectionLabel";
            // 
            // DataTypesList
            // 
            this.DataTypesList.CheckOnClick = true;
            this.DataTypesList.Name = "DataTypesList";
            this.DataTypesList.Size = new System.Drawing.Size(300, 100);
            this.DataTypesList.TabIndex = 0;
            // 
            // FilesystemRadioButton
            // 
            this.FilesystemRadioButton.AutoSize = true;
            this.FilesystemRadioButton.Checked = true;
            this.FilesystemRadioButton.Name = "FilesystemRadioButton";
            this.FilesystemRadioButton.TabIndex = 1;
            this.FilesystemRadioButton.TabStop = true;
            this.FilesystemRadioButton.Text = "Through a folder";
            this.FilesystemRadioButton.CheckedChanged += new System.EventHandler(this.TransferMethodCheckedChanged);
            // 
            // FolderPanel
            // 
            this.FolderPanel.AutoSize = true;
            this.FolderPanel.Name = "FolderPanel";
            this.FolderPanel.Controls.Add(this.FolderPath);
            this.FolderPanel.Controls.Add(this.BrowseFolderButton);
            // 
            // FolderPath
            // 
            this.FolderPath.Name = "FolderPath";
            this.FolderPath.Size = new System.Drawing.Size(220, 20);
            this.FolderPath.TabIndex = 2;
            // 
            // BrowseFolderButton
            // 
            this.BrowseFolderButton.Name = "BrowseFolderButton";
            this.BrowseFolderButton.TabIndex = 3;
            this.BrowseFolderButton.Text = "Browse..";
            this.BrowseFolderButton.UseVisualStyleBackColor = true;
            this.BrowseFolderButton.Click += new System.EventHandler(this.BrowseFolderButtonClick);
            // 
            // NetworkRadioButton
            // 
            this.NetworkRadioButton.AutoSize = true;
            this.NetworkRadioButton.Name = "NetworkRadioButton";
            this.NetworkRadioButton.TabIndex = 4;
            this.NetworkRadioButton.Text = "Through your account";
            // 
            // WriteActionPanel
            // 
            this.WriteActionPanel.AutoSize = true;
            this.WriteActionPanel.Name = "WriteActionPanel";
            this.WriteActionPanel.Controls.Add(this.MergeRadioButton);
            this.WriteActionPanel.Controls.Add(this.OverwriteRadioButton);
            // 
            // MergeRadioButton
            // 
            this.MergeRadioButton.AutoSize = true;
            this.MergeRadioButton.Checked = true;
            this.MergeRadioButton.Name = "MergeRadioButton";
            this.MergeRadioButton.TabIndex = 5;
            this.MergeRadioButton.TabStop = true;
            this.MergeRadioButton.Text = "Merge with my data";
            // 
            // OverwriteRadioButton
            // 
            this.OverwriteRadioButton.AutoSize = true;
            this.OverwriteRadioButton.Name = "OverwriteRadioButton";
            this.OverwriteRadioButton.TabIndex = 6;
            this.OverwriteRadioButton.Text = "Overwrite my data";
            // 
            // SyncStatusLabel
            // 
            this.SyncStatusLabel.AutoSize = true;
            this.SyncStatusLabel.MaximumSize = new System.Drawing.Size(300, 0);
            this.SyncStatusLabel.Name = "SyncStatusLabel";
            // 
            // ButtonsPanel
            // 
            this.ButtonsPanel.AutoSize = true;
            this.ButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.ButtonsPanel.Name = "ButtonsPanel";
            this.ButtonsPanel.Controls.Add(this.CloseSyncButton);
            this.ButtonsPanel.Controls.Add(this.SyncButton);
            // 
            // CloseSyncButton
            // 
            this.CloseSyncButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CloseSyncButton.Name = "CloseSyncButton";
            this.CloseSyncButton.TabIndex = 8;
            this.CloseSyncButton.Text = "Close";
            this.CloseSyncButton.UseVisualStyleBackColor = true;
            // 
            // SyncButton
            // 
            this.SyncButton.Name = "SyncButton";
            this.SyncButton.TabIndex = 7;
            this.SyncButton.UseVisualStyleBackColor = true;
            this.SyncButton.Click += new System.EventHandler(this.SyncButtonClick);
            // 
            // SyncGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.CloseSyncButton;
            this.Controls.Add(this.SyncLayoutPanel);
            this.Controls.Add(this.ButtonsPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SyncGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.FolderPanel.ResumeLayout(false);
            this.FolderPanel.PerformLayout();
            this.WriteActionPanel.ResumeLayout(false);
            this.WriteActionPanel.PerformLayout();
            this.ButtonsPanel.ResumeLayout(false);
            this.SyncLayoutPanel.ResumeLayout(false);
            this.SyncLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel SyncLayoutPanel;
        private System.Windows.Forms.Label DirectionLabel;
        private System.Windows.Forms.CheckedListBox DataTypesList;
        private System.Windows.Forms.RadioButton FilesystemRadioButton;
        private System.Windows.Forms.FlowLayoutPanel FolderPanel;
        private System.Windows.Forms.TextBox FolderPath;
        private System.Windows.Forms.Button BrowseFolderButton;
        private System.Windows.Forms.RadioButton NetworkRadioButton;
        private System.Windows.Forms.FlowLayoutPanel WriteActionPanel;
        private System.Windows.Forms.RadioButton MergeRadioButton;
        private System.Windows.Forms.RadioButton OverwriteRadioButton;
        private System.Windows.Forms.Label SyncStatusLabel;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        private System.Windows.Forms.Button CloseSyncButton;
        private System.Windows.Forms.Button SyncButton;
    }
}
