namespace LantaRel
{
    public partial class TaggingGUI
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
            this.TaggingLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.FilePathLabel = new System.Windows.Forms.Label();
            this.FilePath = new System.Windows.Forms.TextBox();
            this.BrowseFileButton = new System.Windows.Forms.Button();
            this.TrackTitleLabel = new System.Windows.Forms.Label();
            this.TrackTitle = new System.Windows.Forms.TextBox();
            this.ArtistLabel = new System.Windows.Forms.Label();
            this.Artist = new System.Windows.Forms.TextBox();
            this.RemixerLabel = new System.Windows.Forms.Label();
            this.Remixer = new System.Windows.Forms.TextBox();
            this.PublishingLabelLabel = new System.Windows.Forms.Label();
            this.PublishingLabel = new System.Windows.Forms.TextBox();
            this.GenreLabel = new System.Windows.Forms.Label();
            this.Genre = new System.Windows.Forms.TextBox();
            this.YearLabel = new System.Windows.Forms.Label();
            this.Year = new System.Windows.Forms.TextBox();
            this.ConvertWavCheckbox = new System.Windows.Forms.CheckBox();
            this.AddCoverArtCheckbox = new System.Windows.Forms.CheckBox();
            this.MoveToLabel = new System.Windows.Forms.Label();
            this.MoveToFolder = new System.Windows.Forms.TextBox();
            this.BrowseFolderButton = new System.Windows.Forms.Button();
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.CancelTagButton = new System.Windows.Forms.Button();
            this.TagButton = new System.Windows.Forms.Button();
            this.TaggingLayoutPanel.SuspendLayout();
            this.ButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // TaggingLayoutPanel
            // 
            this.TaggingLayoutPanel.AutoSize = true;
            this.TaggingLayoutPanel.ColumnCount = 3;
            this.TaggingLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.TaggingLayoutPanel.Padding = new System.Windows.Forms.Padding(6);
            this.TaggingLayoutPanel.Name = "TaggingLayoutPanel";
            this.TaggingLayoutPanel.Controls.Add(this.FilePathLabel, 0, 0);
            this.TaggingLayoutPanel.Controls.Add(this.FilePath, 1, 0);
            this.TaggingLayoutPanel.Controls.Add(this.BrowseFileButton, 2, 0);
            this.TaggingLayoutPanel.Controls.Add(this.TrackTitleLabel, 0, 1);
            this.TaggingLayoutPanel.Controls.Add(this.TrackTitle, 1, 1);
            this.TaggingLayoutPanel.Controls.Add(this.ArtistLabel, 0, 2);
            this.TaggingLayoutPanel.Controls.Add(this.Artist, 1, 2);
            this.TaggingLayoutPanel.Controls.Add(this.RemixerLabel, 0, 3);
            this.TaggingLayoutPanel.Controls.Add(this.Remixer, 1, 3);
            this.TaggingLayoutPanel.Controls.Add(this.PublishingLabelLabel, 0, 4);
            this.TaggingLayoutPanel.Controls.Add(this.PublishingLabel, 1, 4);
            this.TaggingLayoutPanel.Controls.Add(this.GenreLabel, 0, 5);
            this.TaggingLayoutPanel.Controls.Add(this.Genre, 1, 5);
            this.TaggingLayoutPanel.Controls.Add(this.YearLabel, 0, 6);
            this.TaggingLayoutPanel.Controls.Add(this.Year, 1, 6);
            this.TaggingLayoutPanel.Controls.Add(this.ConvertWavCheckbox, 1, 7);
            this.TaggingLayoutPanel.Controls.Add(this.AddCoverArtCheckbox, 1, 8);
            this.TaggingLayoutPanel.Controls.Add(this.MoveToLabel, 0, 9);
            this.TaggingLayoutPanel.Controls.Add(this.MoveToFolder, 1, 9);
            this.TaggingLayoutPanel.Controls.Add(this.BrowseFolderButton, 2, 9);
            // 
            // FilePathLabel
            // 
            this.FilePathLabel.AutoSize = true;
            this.FilePathLabel.Name = "FilePathLabel";
            this.FilePathLabel.Text = "Audio file";
            // 
            // FilePath
            // 
            this.FilePath.Name = "FilePath";
            this.FilePath.Size = new System.Drawing.Size(280, 20);
            this.FilePath.TabIndex = 0;
            this.FilePath.TextChanged += new System.EventHandler(this.FilePathTextChanged);
            // 
            // BrowseFileButton
            // 
            this.BrowseFileButton.Name = "BrowseFileButton";
            this.BrowseFileButton.TabIndex = 1;
            this.BrowseFileButton.Text = "Browse..";
            this.BrowseFileButton.UseVisualStyleBackColor = true;
            this.BrowseFileButton.Click += new System.EventHandler(this.BrowseFileButtonClick);
            // 
            // TrackTitleLabel
            // 
            this.TrackTitleLabel.AutoSize = true;
            this.TrackTitleLabel.Name = "TrackTitleLabel";
            this.TrackTitleLabel.Text = "Title";
            // 
            // TrackTitle
            // 
            this.TrackTitle.Name = "TrackTitle";
            this.TrackTitle.Size = new System.Drawing.Size(280, 20);
            this.TrackTitle.TabIndex = 2;
            // 
            // ArtistLabel
            // 
            this.ArtistLabel.AutoSize = true;
            this.ArtistLabel.Name = "ArtistLabel";
            this.ArtistLabel.Text = "Artist";
            // 
            // Artist
            // 
            this.Artist.Name = "Artist";
            this.Artist.Size = new System.Drawing.Size(280, 20);
            this.Artist.TabIndex = 3;
            // 
            // RemixerLabel
            // 
            this.RemixerLabel.AutoSize = true;
            this.RemixerLabel.Name = "RemixerLabel";
            this.RemixerLabel.Text = "Remixer";
            // 
            // Remixer
            // 
            this.Remixer.Name = "Remixer";
            this.Remixer.Size = new System.Drawing.Size(280, 20);
            this.Remixer.TabIndex = 4;
            // 
            // PublishingLabelLabel
            // 
            this.PublishingLabelLabel.AutoSize = true;
            this.PublishingLabelLabel.Name = "PublishingLabelLabel";
            this.PublishingLabelLabel.Text = "Label";
            // 
            // PublishingLabel
            // 
            this.PublishingLabel.Name = "PublishingLabel";
            this.PublishingLabel.Size = new System.Drawing.Size(280, 20);
            this.PublishingLabel.TabIndex = 5;
            // 
            // GenreLabel
            // 
            this.GenreLabel.AutoSize = true;
            this.GenreLabel.Name = "GenreLabel";
            this.GenreLabel.Text = "Genre";
            // 
            // Genre
            // 
            this.Genre.Name = "Genre";
            this.Genre.Size = new System.Drawing.Size(280, 20);
            this.Genre.TabIndex = 6;
            // 
            // YearLabel
            // 
            this.YearLabel.AutoSize = true;
            this.YearLabel.Name = "YearLabel";
            this.YearLabel.Text = "Year";
            // 
            // Year
            // 
            this.Year.Name = "Year";
            this.Year.Size = new System.Drawing.Size(60, 20);
            this.Year.TabIndex = 7;
            // 
            // ConvertWavCheckbox
            // 
            this.ConvertWavCheckbox.AutoSize = true;
            this.ConvertWavCheckbox.Checked = true;
            this.ConvertWavCheckbox.Enabled = false;
            this.ConvertWavCheckbox.Name = "ConvertWavCheckbox";
            this.ConvertWavCheckbox.TabIndex = 8;
            this.ConvertWavCheckbox.Text = "Convert WAV to AIFF before tagging";
            // 
            // AddCoverArtCheckbox
            // 
            this.AddCoverArtCheckbox.AutoSize = true;
            this.AddCoverArtCheckbox.Checked = true;
            this.AddCoverArtCheckbox.Name = "AddCoverArtCheckbox";
            this.AddCoverArtCheckbox.TabIndex = 9;
            this.AddCoverArtCheckbox.Text = "Add cover art";
            // 
            // MoveToLabel
            // 
            this.MoveToLabel.AutoSize = true;
            this.MoveToLabel.Name = "MoveToLabel";
            this.MoveToLabel.Text = "Move to folder";
            // 
            // MoveToFolder
            // 
            this.MoveToFolder.Name = "MoveToFolder";
            this.MoveToFolder.Size = new System.Drawing.Size(280, 20);
            this.MoveToFolder.TabIndex = 10;
            // 
            // BrowseFolderButton
            // 
            this.BrowseFolderButton.Name = "BrowseFolderButton";
            this.BrowseFolderButton.TabIndex = 11;
            this.BrowseFolderButton.Text = "Browse..";
            this.BrowseFolderButton.UseVisualStyleBackColor = true;
            this.BrowseFolderButton.Click += new System.EventHandler(this.BrowseFolderButtonClick);
            // 
            // ButtonsPanel
            // 
            this.ButtonsPanel.AutoSize = true;
            this.ButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.ButtonsPanel.Name = "ButtonsPanel";
            this.ButtonsPanel.Controls.Add(this.CancelTagButton);
            this.ButtonsPanel.Controls.Add(this.TagButton);
            // 
            // CancelTagButton
            // 
            this.CancelTagButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelTagButton.Name = "CancelTagButton";
            this.CancelTagButton.TabIndex = 13;
            this.CancelTagButton.Text = "Cancel";
            this.CancelTagButton.UseVisualStyleBackColor = true;
            // 
            // TagButton
            // 
            this.TagButton.Name = "TagButton";
            this.TagButton.TabIndex = 12;
            this.TagButton.Text = "Tag";
            this.TagButton.UseVisualStyleBackColor = true;
            this.TagButton.Click += new System.EventHandler(this.TagButtonClick);
            // 
            // TaggingGUI
            // 
            this.AcceptButton = this.TagButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.CancelTagButton;
            this.Controls.Add(this.TaggingLayoutPanel);
            this.Controls.Add(this.ButtonsPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TaggingGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Tag File";
            this.ButtonsPanel.ResumeLayout(false);
            this.TaggingLayoutPanel.ResumeLayout(false);
            this.TaggingLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel TaggingLayoutPanel;
        private System.Windows.Forms.Label FilePathLabel;
        private System.Windows.Forms.TextBox FilePath;
        private System.Windows.Forms.Button BrowseFileButton;
        private System.Windows.Forms.Label TrackTitleLabel;
        private System.Windows.Forms.TextBox TrackTitle;
        private System.Windows.Forms.Label ArtistLabel;
        private System.Windows.Forms.TextBox Artist;
        private System.Windows.Forms.Label RemixerLabel;
        private System.Windows.Forms.TextBox Remixer;
        private System.Windows.Forms.Label PublishingLabelLabel;
        private System.Windows.Forms.TextBox PublishingLabel;
        private System.Windows.Forms.Label GenreLabel;
        private System.Windows.Forms.TextBox Genre;
        private System.Windows.Forms.Label YearLabel;
        private System.Windows.Forms.TextBox Year;
        private System.Windows.Forms.CheckBox ConvertWavCheckbox;
        private System.Windows.Forms.CheckBox AddCoverArtCheckbox;
        private System.Windows.Forms.Label MoveToLabel;
        private System.Windows.Forms.TextBox MoveToFolder;
        private System.Windows.Forms.Button BrowseFolderButton;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        private System.Windows.Forms.Button CancelTagButton;
        private System.Windows.Forms.Button TagButton;
    }
}
