namespace LantaRel
{
    public partial class SearchGUI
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
            this.SearchLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.ArtistLabel = new System.Windows.Forms.Label();
            this.ArtistTextBox = new System.Windows.Forms.TextBox();
            this.TitleLabel = new System.Windows.Forms.Label();
            this.TitleTextBox = new System.Windows.Forms.TextBox();
            this.PublishingLabelLabel = new System.Windows.Forms.Label();
            this.PublishingLabelTextBox = new System.Windows.Forms.TextBox();
            this.SearchProgressBar = new System.Windows.Forms.ProgressBar();
            this.SearchStatusLabel = new System.Windows.Forms.Label();
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.CloseSearchButton = new System.Windows.Forms.Button();
            this.SearchButton = new System.Windows.Forms.Button();
            this.SearchLayoutPanel.SuspendLayout();
            this.ButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // SearchLayoutPanel
            // 
            this.SearchLayoutPanel.AutoSize = true;
            this.SearchLayoutPanel.ColumnCount = 2;
            this.SearchLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SearchLayoutPanel.Padding = new System.Windows.Forms.Padding(6);
            this.SearchLayoutPanel.Name = "SearchLayoutPanel";
            this.SearchLayoutPanel.Controls.Add(this.ArtistLabel, 0, 0);
            this.SearchLayoutPanel.Controls.Add(this.ArtistTextBox, 1, 0);
            this.SearchLayoutPanel.Controls.Add(this.TitleLabel, 0, 1);
            this.SearchLayoutPanel.Controls.Add(this.TitleTextBox, 1, 1);
            this.SearchLayoutPanel.Controls.Add(this.PublishingLabelLabel, 0, 2);
            this.SearchLayoutPanel.Controls.Add(this.PublishingLabelTextBox, 1, 2);
            this.SearchLayoutPanel.Controls.Add(this.SearchProgressBar, 1, 3);
            this.SearchLayoutPanel.Controls.Add(this.SearchStatusLabel, 1, 4);
            // 
            // ArtistLabel
            // 
            this.ArtistLabel.AutoSize = true;
            this.ArtistLabel.Name = "ArtistLabel";
            this.ArtistLabel.Text = "Artist";
            // 
            // ArtistTextBox
            // 
            this.ArtistTextBox.Name = "ArtistTextBox";
            this.ArtistTextBox.Size = new System.Drawing.Size(240, 20);
            this.ArtistTextBox.TabIndex = 0;
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Text = "Title";
            // 
            // TitleTextBox
            // 
            this.TitleTextBox.Name = "TitleTextBox";
            this.TitleTextBox.Size = new System.Drawing.Size(240, 20);
            this.TitleTextBox.TabIndex = 1;
            // 
            // PublishingLabelLabel
            // 
            this.PublishingLabelLabel.AutoSize = true;
            this.PublishingLabelLabel.Name = "PublishingLabelLabel";
            this.PublishingLabelLabel.Text = "Label";
            // 
            // PublishingLabelTextBox
            // 
            this.PublishingLabelTextBox.Name = "PublishingLabelTextBox";
            this.PublishingLabelTextBox.Size = new System.Drawing.Size(240, 20);
            this.PublishingLabelTextBox.TabIndex = 2;
            // 
            // SearchProgressBar
            // 
            this.SearchProgressBar.Name = "SearchProgressBar";
            this.SearchProgressBar.Size = new System.Drawing.Size(240, 16);
            // 
            // SearchStatusLabel
            // 
            this.SearchStatusLabel.AutoSize = true;
            this.SearchStatusLabel.Name = "SearchStatusLabel";
            // 
            // ButtonsPanel
            // 
            this.ButtonsPanel.AutoSize = true;
            this.ButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.ButtonsPanel.Name = "ButtonsPanel";
            this.ButtonsPanel.Controls.Add(this.CloseSearchButton);
            this.ButtonsPanel.Controls.Add(this.SearchButton);
            // 
            // CloseSearchButton
            // 
            this.CloseSearchButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CloseSearchButton.Name = "CloseSearchButton";
            this.CloseSearchButton.TabIndex = 4;
            this.CloseSearchButton.Text = "Close";
            this.CloseSearchButton.UseVisualStyleBackColor = true;
            // 
            // SearchButton
            // 
            this.SearchButton.Name = "SearchButton";
            this.SearchButton.TabIndex = 3;
            this.SearchButton.Text = "Search";
            this.SearchButton.UseVisualStyleBackColor = true;
            this.SearchButton.Click += new System.EventHandler(this.SearchButtonClick);
            // 
            // SearchGUI
            // 
            this.AcceptButton = this.SearchButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.CloseSearchButton;
            this.Controls.Add(this.SearchLayoutPanel);
            this.Controls.Add(this.ButtonsPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SearchGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Search";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SearchGUIFormClosed);
            this.ButtonsPanel.ResumeLayout(false);
            this.SearchLayoutPanel.ResumeLayout(false);
            this.SearchLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel SearchLayoutPanel;
        private System.Windows.Forms.Label ArtistLabel;
        private System.Windows.Forms.TextBox ArtistTextBox;
        private System.Windows.Forms.Label TitleLabel;
        private System.Windows.Forms.TextBox TitleTextBox;
        private System.Windows.Forms.Label PublishingLabelLabel;
        private System.Windows.Forms.TextBox PublishingLabelTextBox;
        private System.Windows.Forms.ProgressBar SearchProgressBar;
        private System.Windows.Forms.Label SearchStatusLabel;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        private System.Windows.Forms.Button CloseSearchButton;
        private System.Windows.Forms.Button SearchButton;
    }
}
