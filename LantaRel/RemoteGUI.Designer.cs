namespace LantaRel
{
    public partial class RemoteGUI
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
            this.MediaPlayerContainer = new System.Windows.Forms.Panel();
            this.RemoteButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.PreviousButton = new System.Windows.Forms.Button();
            this.NextButton = new System.Windows.Forms.Button();
            this.SkipButton = new System.Windows.Forms.Button();
            this.NextArtistButton = new System.Windows.Forms.Button();
            this.NextLabelButton = new System.Windows.Forms.Button();
            this.LikeButton = new System.Windows.Forms.Button();
            this.FastListen = new System.Windows.Forms.CheckBox();
            this.RemoteButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // MediaPlayerContainer
            // 
            this.MediaPlayerContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MediaPlayerContainer.Name = "MediaPlayerContainer";
            // 
            // RemoteButtonsPanel
            // 
            this.RemoteButtonsPanel.AutoSize = true;
            this.RemoteButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.RemoteButtonsPanel.Name = "RemoteButtonsPanel";
            this.RemoteButtonsPanel.Controls.Add(this.PreviousButton);
            this.RemoteButtonsPanel.Controls.Add(this.NextButton);
            this.RemoteButtonsPanel.Controls.Add(this.SkipButton);
            this.RemoteButtonsPanel.Controls.Add(this.NextArtistButton);
            this.RemoteButtonsPanel.Controls.Add(this.NextLabelButton);
            this.RemoteButtonsPanel.Controls.Add(this.LikeButton);
            this.RemoteButtonsPanel.Controls.Add(this.FastListen);
            // 
            // PreviousButton
            // 
            this.PreviousButton.Name = "PreviousButton";
            this.PreviousButton.Size = new System.Drawing.Size(40, 23);
            this.PreviousButton.TabIndex = 0;
            this.PreviousButton.Text = "<";
            this.PreviousButton.UseVisualStyleBackColor = true;
            this.PreviousButton.Click += new System.EventHandler(this.PreviousButtonClick);
            // 
            // NextButton
            // 
            this.NextButton.Name = "NextButton";
            this.NextButton.Size = new System.Drawing.Size(50, 23);
            this.NextButton.TabIndex = 1;
            this.NextButton.Text = "Next";
            this.NextButton.UseVisualStyleBackColor = true;
            this.NextButton.Click += new System.EventHandler(this.NextButtonClick);
            // 
            // SkipButton
            // 
            this.SkipButton.Name = "SkipButton";
            this.SkipButton.Size = new System.Drawing.Size(50, 23);
            this.SkipButton.TabIndex = 2;
            this.SkipButton.Text = "Skip >";
            this.SkipButton.UseVisualStyleBackColor = true;
            this.SkipButton.Click += new System.EventHandler(this.SkipButtonClick);
            // 
            // NextArtistButton
            // 
            this.NextArtistButton.Name = "NextArtistButton";
            this.NextArtistButton.Size = new System.Drawing.Size(65, 23);
            this.NextArtistButton.TabIndex = 3;
            this.NextArtistButton.Text = "Artist >>";
            this.NextArtistButton.UseVisualStyleBackColor = true;
            this.NextArtistButton.Click += new System.EventHandler(this.NextArtistButtonClick);
            // 
            // NextLabelButton
            // 
            this.NextLabelButton.Name = "NextLabelButton";
            this.NextLabelButton.Size = new System.Drawing.Size(65, 23);
            this.NextLabelButton.TabIndex = 4;
            this.NextLabelButton.Text = "Label >>";
            this.NextLabelButton.UseVisualStyleBackColor = true;
            this.NextLabelButton.Click += new System.EventHandler(this.NextLabelButtonClick);
            // 
            // LikeButton
            // 
            this.LikeButton.Name = "LikeButton";
            this.LikeButton.Size = new System.Drawing.Size(100, 23);
            this.LikeButton.TabIndex = 5;
            this.LikeButton.Text = "Add to Shortlist";
            this.LikeButton.UseVisualStyleBackColor = true;
            this.LikeButton.Click += new System.EventHandler(this.LikeButtonClick);
            // 
            // FastListen
            // 
            this.FastListen.AutoSize = true;
            this.FastListen.Name = "FastListen";
            this.FastListen.TabIndex = 6;
            this.FastListen.Text = "Fast Listen";
            this.FastListen.UseVisualStyleBackColor = true;
            this.FastListen.CheckedChanged += new System.EventHandler(this.FastListenCheckedChanged);
            // 
            // RemoteGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(500, 90);
            this.Controls.Add(this.MediaPlayerContainer);
            this.Controls.Add(this.RemoteButtonsPanel);
            this.MaximizeBox = false;
            this.Name = "RemoteGUI";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Remote";
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.RemoteGUIShown);
            this.RemoteButtonsPanel.ResumeLayout(false);
            this.RemoteButtonsPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Panel MediaPlayerContainer;
        private System.Windows.Forms.FlowLayoutPanel RemoteButtonsPanel;
        private System.Windows.Forms.Button PreviousButton;
        private System.Windows.Forms.Button NextButton;
        private System.Windows.Forms.Button SkipButton;
        private System.Windows.Forms.Button NextArtistButton;
        private System.Windows.Forms.Button NextLabelButton;
        private System.Windows.Forms.Button LikeButton;
        private System.Windows.Forms.CheckBox FastListen;
    }
}
