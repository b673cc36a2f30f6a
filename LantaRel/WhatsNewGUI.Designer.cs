namespace LantaRel
{
    public partial class WhatsNewGUI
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
            this.PreviousVersionLabel = new System.Windows.Forms.Label();
            this.WhatsNewText = new System.Windows.Forms.TextBox();
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.OkButton = new System.Windows.Forms.Button();
            this.ButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // PreviousVersionLabel
            // 
            this.PreviousVersionLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.PreviousVersionLabel.Name = "PreviousVersionLabel";
            this.PreviousVersionLabel.Padding = new System.Windows.Forms.Padding(4);
            this.PreviousVersionLabel.Size = new System.Drawing.Size(480, 24);
            // 
            // WhatsNewText
            // 
            this.WhatsNewText.BackColor = System.Drawing.SystemColors.Window;
            this.WhatsNewText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.WhatsNewText.Multiline = true;
            this.WhatsNewText.Name = "WhatsNewText";
            this.WhatsNewText.ReadOnly = true;
            this.WhatsNewText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.WhatsNewText.TabStop = false;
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
            this.OkButton.TabIndex = 0;
            this.OkButton.Text = "OK";
            this.OkButton.UseVisualStyleBackColor = true;
            // 
            // WhatsNewGUI
            // 
            this.AcceptButton = this.OkButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.OkButton;
            this.ClientSize = new System.Drawing.Size(480, 360);
            this.Controls.Add(this.WhatsNewText);
            this.Controls.Add(this.PreviousVersionLabel);
            this.Controls.Add(this.ButtonsPanel);
            this.MinimizeBox = false;
            this.Name = "WhatsNewGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "What's New";
            this.ButtonsPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label PreviousVersionLabel;
        private System.Windows.Forms.TextBox WhatsNewText;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        private System.Windows.Forms.Button OkButton;
    }
}
