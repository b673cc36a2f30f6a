namespace LantaRel
{
    public partial class AboutGUI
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
            this.VersionInformationText = new System.Windows.Forms.TextBox();
            this.LinksPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.EULALink = new System.Windows.Forms.LinkLabel();
            this.PrivacyLink = new System.Windows.Forms.LinkLabel();
            this.TermsLink = new System.Windows.Forms.LinkLabel();
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.OkButton = new System.Windows.Forms.Button();
            this.LinksPanel.SuspendLayout();
            this.ButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // VersionInformationText
            // 
            this.VersionInformationText.BackColor = System.Drawing.SystemColors.Window;
            this.VersionInformationText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VersionInformationText.Multiline = true;
            this.VersionInformationText.Name = "VersionInformationText";
            this.VersionInformationText.ReadOnly = true;
            this.VersionInformationText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.VersionInformationText.TabStop = false;
            // 
            // LinksPanel
            // 
            this.LinksPanel.AutoSize = true;
            this.LinksPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.LinksPanel.Name = "LinksPanel";
            this.LinksPanel.Controls.Add(this.EULALink);
            this.LinksPanel.Controls.Add(this.PrivacyLink);
            this.LinksPanel.Controls.Add(this.TermsLink);
            // 
            // EULALink
            // 
            this.EULALink.AutoSize = true;
            this.EULALink.Name = "EULALink";
            this.EULALink.TabIndex = 0;
            this.EULALink.TabStop = true;
            this.EULALink.Text = "Licence agreement";
            this.EULALink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LegalLinkClicked);
            // 
            // PrivacyLink
            // 
            this.PrivacyLink.AutoSize = true;
            this.PrivacyLink.Name = "PrivacyLink";
            this.PrivacyLink.TabIndex = 1;
            this.PrivacyLink.TabStop = true;
            this.PrivacyLink.Text = "Privacy";
            this.PrivacyLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LegalLinkClicked);
            // 
            // TermsLink
            // 
            this.TermsLink.AutoSize = true;
            this.TermsLink.Name = "TermsLink";
            this.TermsLink.TabIndex = 2;
            this.TermsLink.TabStop = true;
            this.TermsLink.Text = "Terms";
            this.TermsLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LegalLinkClicked);
            // 
            // ButtonsPanel
            // 
            this.ButtonsPanel.AutoSize = true;
            this.ButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.ButtonsPanel.Name = "ButtonsPanel";
            this.ButtonsPanel.Controls.Add(this.OkButton);
            // 
            // OkButton
            // 
            this.OkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OkButton.Name = "OkButton";
            this.OkButton.TabIndex = 3;
            this.OkButton.Text = "OK";
            this.OkButton.UseVisualStyleBackColor = true;
            // 
            // AboutGUI
            // 
            this.AcceptButton = this.OkButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.OkButton;
            this.ClientSize = new System.Drawing.Size(420, 300);
            this.Controls.Add(this.VersionInformationText);
            this.Controls.Add(this.LinksPanel);
            this.Controls.Add(this.ButtonsPanel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "About";
            this.LinksPanel.ResumeLayout(false);
            this.LinksPanel.PerformLayout();
            this.ButtonsPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TextBox VersionInformationText;
        private System.Windows.Forms.FlowLayoutPanel LinksPanel;
        private System.Windows.Forms.LinkLabel EULALink;
        private System.Windows.Forms.LinkLabel PrivacyLink;
        private System.Windows.Forms.LinkLabel TermsLink;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        private System.Windows.Forms.Button OkButton;
    }
}
