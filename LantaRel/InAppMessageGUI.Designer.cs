namespace LantaRel
{
    public partial class InAppMessageGUI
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
            this.MessageBrowser = new System.Windows.Forms.WebBrowser();
            this.ActionButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.CloseMessageButton = new System.Windows.Forms.Button();
            this.ActionButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // MessageBrowser
            // 
            this.MessageBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MessageBrowser.Name = "MessageBrowser";
            this.MessageBrowser.ScriptErrorsSuppressed = true;
            this.MessageBrowser.TabIndex = 0;
            // 
            // ActionButtonsPanel
            // 
            this.ActionButtonsPanel.AutoSize = true;
            this.ActionButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ActionButtonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.ActionButtonsPanel.Name = "ActionButtonsPanel";
            this.ActionButtonsPanel.Controls.Add(this.CloseMessageButton);
            // 
            // CloseMessageButton
            // 
            this.CloseMessageButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CloseMessageButton.Name = "CloseMessageButton";
            this.CloseMessageButton.TabIndex = 1;
            this.CloseMessageButton.Text = "Close";
            this.CloseMessageButton.UseVisualStyleBackColor = true;
            // 
            // InAppMessageGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CloseMessageButton;
            this.ClientSize = new System.Drawing.Size(560, 440);
            this.Controls.Add(this.MessageBrowser);
            this.Controls.Add(this.ActionButtonsPanel);
            this.MinimizeBox = false;
            this.Name = "InAppMessageGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Message";
            this.Load += new System.EventHandler(this.InAppMessageGUILoad);
            this.ActionButtonsPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.WebBrowser MessageBrowser;
        private System.Windows.Forms.FlowLayoutPanel ActionButtonsPanel;
        private System.Windows.Forms.Button CloseMessageButton;
    }
}
