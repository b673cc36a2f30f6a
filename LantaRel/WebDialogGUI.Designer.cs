namespace LantaRel
{
    public partial class WebDialogGUI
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
            this.WebBrowserControl = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // WebBrowserControl
            // 
            this.WebBrowserControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.WebBrowserControl.Name = "WebBrowserControl";
            this.WebBrowserControl.ScriptErrorsSuppressed = true;
            this.WebBrowserControl.TabIndex = 0;
            this.WebBrowserControl.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.WebBrowserControlNavigated);
            this.WebBrowserControl.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.WebBrowserControlDocumentCompleted);
            // 
            // WebDialogGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(640, 520);
            this.Controls.Add(this.WebBrowserControl);
            this.MinimizeBox = false;
            this.Name = "WebDialogGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Load += new System.EventHandler(this.WebDialogGUILoad);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.WebDialogGUIFormClosed);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.WebBrowser WebBrowserControl;
    }
}
