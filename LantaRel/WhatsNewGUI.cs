using System.Windows.Forms;

namespace LantaRel
{
    /// <summary>
    /// Shows the release notes, saying which version the user is coming from when it is known.
    /// </summary>
    public partial class WhatsNewGUI : Form
    {
        public WhatsNewGUI(string whatsNewText, string previousVersion)
        {
            InitializeComponent();
            PreviousVersionLabel.Text = string.IsNullOrEmpty(previousVersion) ? "Release notes" : "Changes since version " + previousVersion;
            WhatsNewText.Text = (whatsNewText ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            WhatsNewText.Select(0, 0);
        }
    }
}
