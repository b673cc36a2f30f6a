using System.Windows.Forms;

namespace LantaRel
{
    /// <summary>
    /// A ListView that paints through a back buffer, so that recolouring rows one by one does not
    /// flicker.
    /// </summary>
    public class ListViewEx : ListView
    {
        public ListViewEx()
        {
            DoubleBuffered = true;
        }
    }
}
