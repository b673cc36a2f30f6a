/*
 * Shows StatsHelper's playlist statistics as one list group per section, named by the section's
 * key. Each entry becomes a row of name and track count, in the order the helper returns them.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Core;

namespace LantaRel
{
    /// <summary>
    /// The playlist's track counts by store, release date, genre, label and artist.
    /// </summary>
    public partial class StatsGUI : Form
    {
        public StatsGUI()
        {
            InitializeComponent();

            foreach (KeyValuePair<string, List<KeyValuePair<string, int>>> section in StatsHelper.GetPlaylistStats())
            {
                var group = new ListViewGroup(section.Key);
                StatsList.Groups.Add(group);
                foreach (KeyValuePair<string, int> count in section.Value)
                {
                    StatsList.Items.Add(new ListViewItem(new[] { count.Key, count.Value.ToString() }, group));
                }
            }
        }
    }
}
