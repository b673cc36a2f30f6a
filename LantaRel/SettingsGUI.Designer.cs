namespace LantaRel
{
    public partial class SettingsGUI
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
            this.SettingsLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.FastPreviewSecondsLabel = new System.Windows.Forms.Label();
            this.FastPreviewSeconds = new System.Windows.Forms.NumericUpDown();
            this.FastPreviewSkipPercentLabel = new System.Windows.Forms.Label();
            this.FastPreviewSkipPercent = new System.Windows.Forms.NumericUpDown();
            this.SkipTracksBySameArtistCheckbox = new System.Windows.Forms.CheckBox();
            this.SkipMixesOfSameTrackCheckbox = new System.Windows.Forms.CheckBox();
            this.PlayerSkipPercentLabel = new System.Windows.Forms.Label();
            this.PlayerSkipPercent = new System.Windows.Forms.NumericUpDown();
            this.DontStreamPlaybackCheckbox = new System.Windows.Forms.CheckBox();
            this.WarnOnStreamingPlaybackCheckbox = new System.Windows.Forms.CheckBox();
            this.ShowMessageOnPlaybackErrorsCheckbox = new System.Windows.Forms.CheckBox();
            this.CountryCodeLabel = new System.Windows.Forms.Label();
            this.CountryCode = new System.Windows.Forms.TextBox();
            this.CurrencyCodeLabel = new System.Windows.Forms.Label();
            this.CurrencyCode = new System.Windows.Forms.TextBox();
            this.MusicFormatLabel = new System.Windows.Forms.Label();
            this.MusicFormat = new System.Windows.Forms.ComboBox();
            this.AutoPreloadAfterGetLatestCheckbox = new System.Windows.Forms.CheckBox();
            this.DeleteOriginalFileAfterConversionCheckbox = new System.Windows.Forms.CheckBox();
            this.RemoveFileFromShortlistAfterTaggingCheckbox = new System.Windows.Forms.CheckBox();
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.CancelSettingsButton = new System.Windows.Forms.Button();
            this.SaveButton = new System.Windows.Forms.Button();
            this.SettingsLayoutPanel.SuspendLayout();
            this.ButtonsPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FastPreviewSeconds)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.FastPreviewSkipPercent)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.PlayerSkipPercent)).BeginInit();
            this.SuspendLayout();
            // 
            // SettingsLayoutPanel
            // 
            this.SettingsLayoutPanel.AutoSize = true;
            this.SettingsLayoutPanel.ColumnCount = 2;
            this.SettingsLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SettingsLayoutPanel.Padding = new System.Windows.Forms.Padding(6);
            this.SettingsLayoutPanel.Name = "SettingsLayoutPanel";
            this.SettingsLayoutPanel.Controls.Add(this.FastPreviewSecondsLabel, 0, 0);
            this.SettingsLayoutPanel.Controls.Add(this.FastPreviewSeconds, 1, 0);
            this.SettingsLayoutPanel.Controls.Add(this.FastPreviewSkipPercentLabel, 0, 1);
            this.SettingsLayoutPanel.Controls.Add(this.FastPreviewSkipPercent, 1, 1);
            this.SettingsLayoutPanel.Controls.Add(this.SkipTracksBySameArtistCheckbox, 1, 2);
            this.SettingsLayoutPanel.Controls.Add(this.SkipMixesOfSameTrackCheckbox, 1, 3);
            this.SettingsLayoutPanel.Controls.Add(this.PlayerSkipPercentLabel, 0, 4);
            this.SettingsLayoutPanel.Controls.Add(this.PlayerSkipPercent, 1, 4);
            this.SettingsLayoutPanel.Controls.Add(this.DontStreamPlaybackCheckbox, 1, 5);
            this.SettingsLayoutPanel.Controls.Add(this.WarnOnStreamingPlaybackCheckbox, 1, 6);
            this.SettingsLayoutPanel.Controls.Add(this.ShowMessageOnPlaybackErrorsCheckbox, 1, 7);
            this.SettingsLayoutPanel.Controls.Add(this.CountryCodeLabel, 0, 8);
            this.SettingsLayoutPanel.Controls.Add(this.CountryCode, 1, 8);
            this.SettingsLayoutPanel.Controls.Add(this.CurrencyCodeLabel, 0, 9);
            this.SettingsLayoutPanel.Controls.Add(this.CurrencyCode, 1, 9);
            this.SettingsLayoutPanel.Controls.Add(this.MusicFormatLabel, 0, 10);
            this.SettingsLayoutPanel.Controls.Add(this.MusicFormat, 1, 10);
            this.SettingsLayoutPanel.Controls.Add(this.AutoPreloadAfterGetLatestCheckbox, 1, 11);
            this.SettingsLayoutPanel.Controls.Add(this.DeleteOriginalFileAfterConversionCheckbox, 1, 12);
            this.SettingsLayoutPanel.Controls.Add(this.RemoveFileFromShortlistAfterTaggingCheckbox, 1, 13);
            // 
            // FastPreviewSecondsLabel
            // 
            this.FastPreviewSecondsLabel.AutoSize = true;
            this.FastPreviewSecondsLabel.Name = "FastPreviewSecondsLabel";
            this.FastPreviewSecondsLabel.Text = "Fast listen: skip after (seconds)";
            // 
            // FastPreviewSeconds
            // 
            this.FastPreviewSeconds.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.FastPreviewSeconds.Maximum = new decimal(new int[] { 120, 0, 0, 0 });
            this.FastPreviewSeconds.Name = "FastPreviewSeconds";
            this.FastPreviewSeconds.TabIndex = 0;
            // 
            // FastPreviewSkipPercentLabel
            // 
            this.FastPreviewSkipPercentLabel.AutoSize = true;
            this.FastPreviewSkipPercentLabel.Name = "FastPreviewSkipPercentLabel";
            this.FastPreviewSkipPercentLabel.Text = "Fast listen: skip amount (%)";
            // 
            // FastPreviewSkipPercent
            // 
            this.FastPreviewSkipPercent.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.FastPreviewSkipPercent.Maximum = new decimal(new int[] { 90, 0, 0, 0 });
            this.FastPreviewSkipPercent.Name = "FastPreviewSkipPercent";
            this.FastPreviewSkipPercent.TabIndex = 1;
            // 
            // SkipTracksBySameArtistCheckbox
            // 
            this.SkipTracksBySameArtistCheckbox.AutoSize = true;
            this.SkipTracksBySameArtistCheckbox.Name = "SkipTracksBySameArtistCheckbox";
            this.SkipTracksBySameArtistCheckbox.TabIndex = 2;
            this.SkipTracksBySameArtistCheckbox.Text = "Skip tracks by the same artist";
            // 
            // SkipMixesOfSameTrackCheckbox
            // 
            this.SkipMixesOfSameTrackCheckbox.AutoSize = true;
            this.SkipMixesOfSameTrackCheckbox.Name = "SkipMixesOfSameTrackCheckbox";
            this.SkipMixesOfSameTrackCheckbox.TabIndex = 3;
            this.SkipMixesOfSameTrackCheckbox.Text = "Skip mixes of the same track";
            // 
            // PlayerSkipPercentLabel
            // 
            this.PlayerSkipPercentLabel.AutoSize = true;
            this.PlayerSkipPercentLabel.Name = "PlayerSkipPercentLabel";
            this.PlayerSkipPercentLabel.Text = "Skip button amount (%)";
            // 
            // PlayerSkipPercent
            // 
            this.PlayerSkipPercent.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.PlayerSkipPercent.Maximum = new decimal(new int[] { 90, 0, 0, 0 });
            this.PlayerSkipPercent.Name = "PlayerSkipPercent";
            this.PlayerSkipPercent.TabIndex = 4;
            // 
            // DontStreamPlaybackCheckbox
            // 
            this.DontStreamPlaybackCheckbox.AutoSize = true;
            this.DontStreamPlaybackCheckbox.Name = "DontStreamPlaybackCheckbox";
            this.DontStreamPlaybackCheckbox.TabIndex = 5;
            this.DontStreamPlaybackCheckbox.Text = "Only play offline previews";
            // 
            // WarnOnStreamingPlaybackCheckbox
            // 
            this.WarnOnStreamingPlaybackCheckbox.AutoSize = true;
            this.WarnOnStreamingPlaybackCheckbox.Name = "WarnOnStreamingPlaybackCheckbox";
            this.WarnOnStreamingPlaybackCheckbox.TabIndex = 6;
            this.WarnOnStreamingPlaybackCheckbox.Text = "Warn when playing from the internet";
            // 
            // ShowMessageOnPlaybackErrorsCheckbox
            // 
            this.ShowMessageOnPlaybackErrorsCheckbox.AutoSize = true;
            this.ShowMessageOnPlaybackErrorsCheckbox.Name = "ShowMessageOnPlaybackErrorsCheckbox";
            this.ShowMessageOnPlaybackErrorsCheckbox.TabIndex = 7;
            this.ShowMessageOnPlaybackErrorsCheckbox.Text = "Show playback errors";
            // 
            // CountryCodeLabel
            // 
            this.CountryCodeLabel.AutoSize = true;
            this.CountryCodeLabel.Name = "CountryCodeLabel";
            this.CountryCodeLabel.Text = "Country code";
            // 
            // CountryCode
            // 
            this.CountryCode.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.CountryCode.MaxLength = 2;
            this.CountryCode.Name = "CountryCode";
            this.CountryCode.TabIndex = 8;
            // 
            // CurrencyCodeLabel
            // 
            this.CurrencyCodeLabel.AutoSize = true;
            this.CurrencyCodeLabel.Name = "CurrencyCodeLabel";
            this.CurrencyCodeLabel.Text = "Currency code";
            // 
            // CurrencyCode
            // 
            this.CurrencyCode.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.CurrencyCode.MaxLength = 3;
            this.CurrencyCode.Name = "CurrencyCode";
            this.CurrencyCode.TabIndex = 9;
            // 
            // MusicFormatLabel
            // 
            this.MusicFormatLabel.AutoSize = true;
            this.MusicFormatLabel.Name = "MusicFormatLabel";
            this.MusicFormatLabel.Text = "Preferred format";
            // 
            // MusicFormat
            // 
            this.MusicFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.MusicFormat.Name = "MusicFormat";
            this.MusicFormat.Size = new System.Drawing.Size(160, 21);
            this.MusicFormat.TabIndex = 10;
            // 
            // AutoPreloadAfterGetLatestCheckbox
            // 
            this.AutoPreloadAfterGetLatestCheckbox.AutoSize = true;
            this.AutoPreloadAfterGetLatestCheckbox.Name = "AutoPreloadAfterGetLatestCheckbox";
            this.AutoPreloadAfterGetLatestCheckbox.TabIndex = 11;
            this.AutoPreloadAfterGetLatestCheckbox.Text = "Download offline previews after getting latest";
            // 
            // DeleteOriginalFileAfterConversionCheckbox
            // 
            this.DeleteOriginalFileAfterConversionCheckbox.AutoSize = true;
            this.DeleteOriginalFileAfterConversionCheckbox.Name = "DeleteOriginalFileAfterConversionCheckbox";
            this.DeleteOriginalFileAfterConversionCheckbox.TabIndex = 12;
            this.DeleteOriginalFileAfterConversionCheckbox.Text = "Delete WAV file after converting to AIFF";
            // 
            // RemoveFileFromShortlistAfterTaggingCheckbox
            // 
            this.RemoveFileFromShortlistAfterTaggingCheckbox.AutoSize = true;
            this.RemoveFileFromShortlistAfterTaggingCheckbox.Name = "RemoveFileFromShortlistAfterTaggingCheckbox";
            this.RemoveFileFromShortlistAfterTaggingCheckbox.TabIndex = 13;
            this.RemoveFileFromShortlistAfterTaggingCheckbox.Text = "Remove track from shortlist after tagging";
            // 
            // ButtonsPanel
            // 
            this.ButtonsPanel.AutoSize = true;
            this.ButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.ButtonsPanel.Name = "ButtonsPanel";
            this.ButtonsPanel.Controls.Add(this.CancelSettingsButton);
            this.ButtonsPanel.Controls.Add(this.SaveButton);
            // 
            // CancelSettingsButton
            // 
            this.CancelSettingsButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelSettingsButton.Name = "CancelSettingsButton";
            this.CancelSettingsButton.TabIndex = 15;
            this.CancelSettingsButton.Text = "Cancel";
            this.CancelSettingsButton.UseVisualStyleBackColor = true;
            // 
            // SaveButton
            // 
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.TabIndex = 14;
            this.SaveButton.Text = "Save";
            this.SaveButton.UseVisualStyleBackColor = true;
            this.SaveButton.Click += new System.EventHandler(this.SaveButtonClick);
            // 
            // SettingsGUI
            // 
            this.AcceptButton = this.SaveButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.CancelSettingsButton;
            this.Controls.Add(this.SettingsLayoutPanel);
            this.Controls.Add(this.ButtonsPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "General Settings";
            ((System.ComponentModel.ISupportInitialize)(this.FastPreviewSeconds)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.FastPreviewSkipPercent)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.PlayerSkipPercent)).EndInit();
            this.ButtonsPanel.ResumeLayout(false);
            this.SettingsLayoutPanel.ResumeLayout(false);
            this.SettingsLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel SettingsLayoutPanel;
        private System.Windows.Forms.Label FastPreviewSecondsLabel;
        private System.Windows.Forms.NumericUpDown FastPreviewSeconds;
        private System.Windows.Forms.Label FastPreviewSkipPercentLabel;
        private System.Windows.Forms.NumericUpDown FastPreviewSkipPercent;
        private System.Windows.Forms.CheckBox SkipTracksBySameArtistCheckbox;
        private System.Windows.Forms.CheckBox SkipMixesOfSameTrackCheckbox;
        private System.Windows.Forms.Label PlayerSkipPercentLabel;
        private System.Windows.Forms.NumericUpDown PlayerSkipPercent;
        private System.Windows.Forms.CheckBox DontStreamPlaybackCheckbox;
        private System.Windows.Forms.CheckBox WarnOnStreamingPlaybackCheckbox;
        private System.Windows.Forms.CheckBox ShowMessageOnPlaybackErrorsCheckbox;
        private System.Windows.Forms.Label CountryCodeLabel;
        private System.Windows.Forms.TextBox CountryCode;
        private System.Windows.Forms.Label CurrencyCodeLabel;
        private System.Windows.Forms.TextBox CurrencyCode;
        private System.Windows.Forms.Label MusicFormatLabel;
        private System.Windows.Forms.ComboBox MusicFormat;
        private System.Windows.Forms.CheckBox AutoPreloadAfterGetLatestCheckbox;
        private System.Windows.Forms.CheckBox DeleteOriginalFileAfterConversionCheckbox;
        private System.Windows.Forms.CheckBox RemoveFileFromShortlistAfterTaggingCheckbox;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        private System.Windows.Forms.Button CancelSettingsButton;
        private System.Windows.Forms.Button SaveButton;
    }
}
