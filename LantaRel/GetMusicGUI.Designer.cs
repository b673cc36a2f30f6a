namespace LantaRel
{
    public partial class GetMusicGUI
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
            this.CloseDigButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // CloseDigButton
            // 
            this.CloseDigButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CloseDigButton.Location = new System.Drawing.Point(197, 95);
            this.CloseDigButton.Name = "CloseDigButton";
            this.CloseDigButton.TabIndex = 0;
            this.CloseDigButton.Text = "Close";
            this.CloseDigButton.UseVisualStyleBackColor = true;
            // 
            // GetMusicGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CloseDigButton;
            this.ClientSize = new System.Drawing.Size(284, 130);
            this.Controls.Add(this.CloseDigButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GetMusicGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Dig!";
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Button CloseDigButton;
    }
}
