using System.Windows.Forms;
using Core;

namespace LantaRel
{
    /// <summary>
    /// Version details of the program, its libraries and store configurations, with the links to
    /// the licence agreement, privacy policy and terms, which open in the browser.
    /// </summary>
    public partial class AboutGUI : Form
    {
        public AboutGUI()
        {
            InitializeComponent();

            VersionInformationText.Text = (ApplicationLogic.DetailedVersionInformation ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            VersionInformationText.Select(0, 0);
            EULALink.Tag = ApplicationLogic.EULAPageURL;
            PrivacyLink.Tag = ApplicationLogic.PrivacyPolicyPageURL;
            TermsLink.Tag = ApplicationLogic.TermsAndConditionsPageURL;
        }

        private void LegalLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            NetworkHelper.OpenURLInBrowser((string)((Control)sender).Tag);
        }
    }
}
