using System;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace LantaRel
{
    /// <summary>
    /// Proxy settings. NetworkSettingsChanged tells the main window to set the proxy up again.
    /// </summary>
    public partial class NetworkSettingsGUI : Form
    {
        private readonly ApplicationLogic _applicationController;

        public bool NetworkSettingsChanged { get; private set; }

        public NetworkSettingsGUI(ApplicationLogic applicationController)
        {
            _applicationController = applicationController;
            InitializeComponent();

            DLL_Settings settings = _applicationController.GetApplicationSettings();
            UseProxyCheckbox.Checked = settings.UseProxy;
            ProxyAddress.Text = settings.ProxyAddress ?? "";
            ProxyUsername.Text = settings.ProxyUsername ?? "";
            ProxyPassword.Text = settings.ProxyPassword ?? "";
            UseProxyCheckboxCheckedChanged(this, EventArgs.Empty);
        }

        private void UseProxyCheckboxCheckedChanged(object sender, EventArgs e)
        {
            ProxyAddress.Enabled = ProxyUsername.Enabled = ProxyPassword.Enabled = UseProxyCheckbox.Checked;
        }

        private void SaveButtonClick(object sender, EventArgs e)
        {
            string address = ProxyAddress.Text.Trim();
            if (UseProxyCheckbox.Checked && address.Length == 0)
            {
                GUIHelper.ShowMessage("Network settings", "Please enter the address of the proxy server", MessageType.Exclamation, MessageButtons.Ok);
                return;
            }

            DLL_Settings settings = _applicationController.GetApplicationSettings();
            NetworkSettingsChanged = settings.UseProxy != UseProxyCheckbox.Checked
                                     || !address.Equals(settings.ProxyAddress)
                                     || !ProxyUsername.Text.Equals(settings.ProxyUsername)
                                     || !ProxyPassword.Text.Equals(settings.ProxyPassword);

            if (NetworkSettingsChanged)
            {
                settings.UseProxy = UseProxyCheckbox.Checked;
                settings.ProxyAddress = address;
                settings.ProxyUsername = ProxyUsername.Text;
                settings.ProxyPassword = ProxyPassword.Text;
                _applicationController.SaveApplicationSettings();
            }

            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
