namespace LantaRel
{
    public partial class NetworkSettingsGUI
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
            this.NetworkLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.UseProxyCheckbox = new System.Windows.Forms.CheckBox();
            this.ProxyAddressLabel = new System.Windows.Forms.Label();
            this.ProxyAddress = new System.Windows.Forms.TextBox();
            this.ProxyUsernameLabel = new System.Windows.Forms.Label();
            this.ProxyUsername = new System.Windows.Forms.TextBox();
            this.ProxyPasswordLabel = new System.Windows.Forms.Label();
            this.ProxyPassword = new System.Windows.Forms.TextBox();
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.CancelNetworkButton = new System.Windows.Forms.Button();
            this.SaveButton = new System.Windows.Forms.Button();
            this.NetworkLayoutPanel.SuspendLayout();
            this.ButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // NetworkLayoutPanel
            // 
            this.NetworkLayoutPanel.AutoSize = true;
            this.NetworkLayoutPanel.ColumnCount = 2;
            this.NetworkLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NetworkLayoutPanel.Padding = new System.Windows.Forms.Padding(6);
            this.NetworkLayoutPanel.Name = "NetworkLayoutPanel";
            this.NetworkLayoutPanel.Controls.Add(this.UseProxyCheckbox, 1, 0);
            this.NetworkLayoutPanel.Controls.Add(this.ProxyAddressLabel, 0, 1);
            this.NetworkLayoutPanel.Controls.Add(this.ProxyAddress, 1, 1);
            this.NetworkLayoutPanel.Controls.Add(this.ProxyUsernameLabel, 0, 2);
            this.NetworkLayoutPanel.Controls.Add(this.ProxyUsername, 1, 2);
            this.NetworkLayoutPanel.Controls.Add(this.ProxyPasswordLabel, 0, 3);
            this.NetworkLayoutPanel.Controls.Add(this.ProxyPassword, 1, 3);
            // 
            // UseProxyCheckbox
            // 
            this.UseProxyCheckbox.AutoSize = true;
            this.UseProxyCheckbox.Name = "UseProxyCheckbox";
            this.UseProxyCheckbox.TabIndex = 0;
            this.UseProxyCheckbox.Text = "Use a proxy server";
            this.UseProxyCheckbox.CheckedChanged += new System.EventHandler(this.UseProxyCheckboxCheckedChanged);
            // 
            // ProxyAddressLabel
            // 
            this.ProxyAddressLabel.AutoSize = true;
            this.ProxyAddressLabel.Name = "ProxyAddressLabel";
            this.ProxyAddressLabel.Text = "Address (host:port)";
            // 
            // ProxyAddress
            // 
            this.ProxyAddress.Name = "ProxyAddress";
            this.ProxyAddress.Size = new System.Drawing.Size(220, 20);
            this.ProxyAddress.TabIndex = 1;
            // 
            // ProxyUsernameLabel
            // 
            this.ProxyUsernameLabel.AutoSize = true;
            this.ProxyUsernameLabel.Name = "ProxyUsernameLabel";
            this.ProxyUsernameLabel.Text = "User name";
            // 
            // ProxyUsername
            // 
            this.ProxyUsername.Name = "ProxyUsername";
            this.ProxyUsername.Size = new System.Drawing.Size(220, 20);
            this.ProxyUsername.TabIndex = 2;
            // 
            // ProxyPasswordLabel
            // 
            this.ProxyPasswordLabel.AutoSize = true;
            this.ProxyPasswordLabel.Name = "ProxyPasswordLabel";
            this.ProxyPasswordLabel.Text = "Password";
            // 
            // ProxyPassword
            // 
            this.ProxyPassword.Name = "ProxyPassword";
            this.ProxyPassword.PasswordChar = '*';
            this.ProxyPassword.Size = new System.Drawing.Size(220, 20);
            this.ProxyPassword.TabIndex = 3;
            // 
            // ButtonsPanel
            // 
            this.ButtonsPanel.AutoSize = true;
            this.ButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.ButtonsPanel.Name = "ButtonsPanel";
            this.ButtonsPanel.Controls.Add(this.CancelNetworkButton);
            this.ButtonsPanel.Controls.Add(this.SaveButton);
            // 
            // CancelNetworkButton
            // 
            this.CancelNetworkButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelNetworkButton.Name = "CancelNetworkButton";
            this.CancelNetworkButton.TabIndex = 5;
            this.CancelNetworkButton.Text = "Cancel";
            this.CancelNetworkButton.UseVisualStyleBackColor = true;
            // 
            // SaveButton
            // 
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.TabIndex = 4;
            this.SaveButton.Text = "Save";
            this.SaveButton.UseVisualStyleBackColor = true;
            this.SaveButton.Click += new System.EventHandler(this.SaveButtonClick);
            // 
            // NetworkSettingsGUI
            // 
            this.AcceptButton = this.SaveButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.CancelNetworkButton;
            this.Controls.Add(this.NetworkLayoutPanel);
            this.Controls.Add(this.ButtonsPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NetworkSettingsGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Network Settings";
            this.ButtonsPanel.ResumeLayout(false);
            this.NetworkLayoutPanel.ResumeLayout(false);
            this.NetworkLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel NetworkLayoutPanel;
        private System.Windows.Forms.CheckBox UseProxyCheckbox;
        private System.Windows.Forms.Label ProxyAddressLabel;
        private System.Windows.Forms.TextBox ProxyAddress;
        private System.Windows.Forms.Label ProxyUsernameLabel;
        private System.Windows.Forms.TextBox ProxyUsername;
        private System.Windows.Forms.Label ProxyPasswordLabel;
        private System.Windows.Forms.TextBox ProxyPassword;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        private System.Windows.Forms.Button CancelNetworkButton;
        private System.Windows.Forms.Button SaveButton;
    }
}
