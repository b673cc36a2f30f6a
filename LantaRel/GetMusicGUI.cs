using System.Windows.Forms;

namespace LantaRel
{
    /// <summary>
    /// The "Dig!" window of the Tracks menu, whose menu item is hidden and disabled.
    /// </summary>
    public partial class GetMusicGUI : Form
    {
        public GetMusicGUI()
        {
            InitializeComponent();
        }
    }
}
