namespace LantaRel
{
    public partial class ConfigWizardGUI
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
            this.StoresPage = new System.Windows.Forms.Panel();
            this.StoresList = new System.Windows.Forms.CheckedListBox();
            this.StoresHeadingLabel = new System.Windows.Forms.Label();
            this.GenresPage = new System.Windows.Forms.Panel();
            this.GenresList = new System.Windows.Forms.CheckedListBox();
            this.GenresHeadingLabel = new System.Windows.Forms.Label();
            this.PreferencesPage = new System.Windows.Forms.TableLayoutPanel();
            this.MusicFormatLabel = new System.Windows.Forms.Label();
            this.MusicFormat = new System.Windows.Forms.ComboBox();
            this.FetchTimespanLabel = new System.Windows.Forms.Label();
            this.FetchTimespan = new System.Windows.Forms.ComboBox();
            this.AccountPage = new System.Windows.Forms.FlowLayoutPanel();
            this.AccountHeadingLabel = new System.Windows.Forms.Label();
            this.ConnectToFacebookButton = new System.Windows.Forms.Button();
            this.AccountStatusLabel = new System.Windows.Forms.Label();
            this.FinishPage = new System.Windows.Forms.Panel();
            this.FinishHeadingLabel = new System.Windows.Forms.Label();
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.CancelWizardButton = new System.Windows.Forms.Button();
            this.NextButton = new System.Windows.Forms.Button();
            this.BackButton = new System.Windows.Forms.Button();
            this.StoresPage.SuspendLayout();
            this.GenresPage.SuspendLayout();
            this.PreferencesPage.SuspendLayout();
            this.AccountPage.SuspendLayout();
            this.FinishPage.SuspendLayout();
            this.ButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // StoresPage
            // 
            this.StoresPage.Controls.Add(this.StoresList);
            this.StoresPage.Controls.Add(this.StoresHeadingLabel);
            this.StoresPage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.StoresPage.Name = "StoresPage";
            this.StoresPage.Padding = new System.Windows.Forms.Padding(6);
            // 
            // StoresList
            // 
            this.StoresList.CheckOnClick = true;
            this.StoresList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.StoresList.Name = "StoresList";
            this.StoresList.TabIndex = 0;
            // 
            // StoresHeadingLabel
            // 
            this.StoresHeadingLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.StoresHeadingLabel.Name = "StoresHeadingLabel";
            this.StoresHeadingLabel.Size = new System.Drawing.Size(400, 24);
            this.StoresHeadingLabel.Text = "Which stores would you like to get new tracks from?";
            // 
            // GenresPage
            // 
            this.GenresPage.Controls.Add(this.GenresList);
            this.GenresPage.Controls.Add(this.GenresHeadingLabel);
            this.GenresPage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GenresPage.Name = "GenresPage";
            this.GenresPage.Padding = new System.Windows.Forms.Padding(6);
            this.GenresPage.Visible = false;
            // 
            // GenresList
            // 
            this.GenresList.CheckOnClick = true;
            this.GenresList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GenresList.MultiColumn = true;
            this.GenresList.ColumnWidth = 180;
            this.GenresList.Name = "GenresList";
            this.GenresList.TabIndex = 0;
            // 
            // GenresHeadingLabel
            // 
            this.GenresHeadingLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.GenresHeadingLabel.Name = "GenresHeadingLabel";
            this.GenresHeadingLabel.Size = new System.Drawing.Size(400, 24);
            this.GenresHeadingLabel.Text = "Which genres are you interested in?";
            // 
            // PreferencesPage
            // 
            this.PreferencesPage.ColumnCount = 2;
            this.PreferencesPage.Controls.Add(this.MusicFormatLabel, 0, 0);
            this.PreferencesPage.Controls.Add(this.MusicFormat, 1, 0);
            this.PreferencesPage.Controls.Add(this.FetchTimespanLabel, 0, 1);
            this.PreferencesPage.Controls.Add(this.FetchTimespan, 1, 1);
            this.PreferencesPage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.PreferencesPage.Name = "PreferencesPage";
            this.PreferencesPage.Padding = new System.Windows.Forms.Padding(6);
            this.PreferencesPage.Visible = false;
            // 
            // MusicFormatLabel
            // 
            this.MusicFormatLabel.AutoSize = true;
            this.MusicFormatLabel.Name = "MusicFormatLabel";
            this.MusicFormatLabel.Text = "Which format do you buy?";
            // 
            // MusicFormat
            // 
            this.MusicFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.MusicFormat.Name = "MusicFormat";
            this.MusicFormat.Size = new System.Drawing.Size(160, 21);
            this.MusicFormat.TabIndex = 0;
            // 
            // FetchTimespanLabel
            // 
            this.FetchTimespanLabel.AutoSize = true;
            this.FetchTimespanLabel.Name = "FetchTimespanLabel";
            this.FetchTimespanLabel.Text = "Get tracks released in the last";
            // 
            // FetchTimespan
            // 
            this.FetchTimespan.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.FetchTimespan.Name = "FetchTimespan";
            this.FetchTimespan.Size = new System.Drawing.Size(160, 21);
            this.FetchTimespan.TabIndex = 1;
            // 
            // AccountPage
            // 
            this.AccountPage.Controls.Add(this.AccountHeadingLabel);
            this.AccountPage.Controls.Add(this.ConnectToFacebookButton);
            this.AccountPage.Controls.Add(this.AccountStatusLabel);
            this.AccountPage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.AccountPage.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.AccountPage.Name = "AccountPage";
            this.AccountPage.Padding = new System.Windows.Forms.Padding(6);
            this.AccountPage.Visible = false;
            // 
            // AccountHeadingLabel
            // 
            this.AccountHeadingLabel.AutoSize = true;
            this.AccountHeadingLabel.MaximumSize = new System.Drawing.Size(400, 0);
            this.AccountHeadingLabel.Name = "AccountHeadingLabel";
            this.AccountHeadingLabel.Text = "Connect to Facebook to create your free account, which keeps your installations in sync.";
            // 
            // ConnectToFacebookButton
            // 
            this.ConnectToFacebookButton.AutoSize = true;
            this.ConnectToFacebookButton.Name = "ConnectToFacebookButton";
            this.ConnectToFacebookButton.TabIndex = 0;
            this.ConnectToFacebookButton.Text = "Connect to Facebook";
            this.ConnectToFacebookButton.UseVisualStyleBackColor = true;
            this.ConnectToFacebookButton.Click += new System.EventHandler(this.ConnectToFacebookButtonClick);
            // 
            // AccountStatusLabel
            // 
            this.AccountStatusLabel.AutoSize = true;
            this.AccountStatusLabel.Name = "AccountStatusLabel";
            // 
            // FinishPage
            // 
            this.FinishPage.Controls.Add(this.FinishHeadingLabel);
            this.FinishPage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FinishPage.Name = "FinishPage";
            this.FinishPage.Padding = new System.Windows.Forms.Padding(6);
            this.FinishPage.Visible = false;
            // 
            // FinishHeadingLabel
            // 
            this.FinishHeadingLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.FinishHeadingLabel.Name = "FinishHeadingLabel";
            this.FinishHeadingLabel.Size = new System.Drawing.Size(400, 40);
            this.FinishHeadingLabel.Text = "All done. Click Finish to save your choices, then use Tracks > Get Latest to fetch new tracks.";
            // 
            // ButtonsPanel
            // 
            this.ButtonsPanel.AutoSize = true;
            this.ButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.ButtonsPanel.Name = "ButtonsPanel";
            this.ButtonsPanel.Controls.Add(this.CancelWizardButton);
            this.ButtonsPanel.Controls.Add(this.NextButton);
            this.ButtonsPanel.Controls.Add(this.BackButton);
            // 
            // CancelWizardButton
            // 
            this.CancelWizardButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelWizardButton.Name = "CancelWizardButton";
            this.CancelWizardButton.TabIndex = 12;
            this.CancelWizardButton.Text = "Cancel";
            this.CancelWizardButton.UseVisualStyleBackColor = true;
            // 
            // NextButton
            // 
            this.NextButton.Name = "NextButton";
            this.NextButton.TabIndex = 11;
            this.NextButton.Text = "Next >";
            this.NextButton.UseVisualStyleBackColor = true;
            this.NextButton.Click += new System.EventHandler(this.NextButtonClick);
            // 
            // BackButton
            // 
            this.BackButton.Name = "BackButton";
            this.BackButton.TabIndex = 10;
            this.BackButton.Text = "< Back";
            this.BackButton.UseVisualStyleBackColor = true;
            this.BackButton.Click += new System.EventHandler(this.BackButtonClick);
            // 
            // ConfigWizardGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CancelWizardButton;
            this.ClientSize = new System.Drawing.Size(420, 360);
            this.Controls.Add(this.StoresPage);
            this.Controls.Add(this.GenresPage);
            this.Controls.Add(this.PreferencesPage);
            this.Controls.Add(this.AccountPage);
            this.Controls.Add(this.FinishPage);
            this.Controls.Add(this.ButtonsPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigWizardGUI";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Setup Wizard";
            this.StoresPage.ResumeLayout(false);
            this.GenresPage.ResumeLayout(false);
            this.PreferencesPage.ResumeLayout(false);
            this.PreferencesPage.PerformLayout();
            this.AccountPage.ResumeLayout(false);
            this.AccountPage.PerformLayout();
            this.FinishPage.ResumeLayout(false);
            this.ButtonsPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Panel StoresPage;
        private System.Windows.Forms.CheckedListBox StoresList;
        private System.Windows.Forms.Label StoresHeadingLabel;
        private System.Windows.Forms.Panel GenresPage;
        private System.Windows.Forms.CheckedListBox GenresList;
        private System.Windows.Forms.Label GenresHeadingLabel;
        private System.Windows.Forms.TableLayoutPanel PreferencesPage;
        private System.Windows.Forms.Label MusicFormatLabel;
        private System.Windows.Forms.ComboBox MusicFormat;
        private System.Windows.Forms.Label FetchTimespanLabel;
        private System.Windows.Forms.ComboBox FetchTimespan;
        private System.Windows.Forms.FlowLayoutPanel AccountPage;
        private System.Windows.Forms.Label AccountHeadingLabel;
        private System.Windows.Forms.Button ConnectToFacebookButton;
        private System.Windows.Forms.Label AccountStatusLabel;
        private System.Windows.Forms.Panel FinishPage;
        private System.Windows.Forms.Label FinishHeadingLabel;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        private System.Windows.Forms.Button CancelWizardButton;
        private System.Windows.Forms.Button NextButton;
        private System.Windows.Forms.Button BackButton;
    }
}
