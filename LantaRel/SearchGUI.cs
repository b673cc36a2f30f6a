/*
 * Lets the user start a track search from artist, title and label text and shows its progress. The
 * constructor subscribes to the controller's progress event, and closing the form unsubscribes.
 * The search button resets the count and bar before asking the controller to start. Each progress
 * callback is moved onto the UI thread and adds to a running total of new tracks.
 */
using System;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace LantaRel
{
    /// <summary>
    /// Searches the searchable stores by artist, title and label. Found tracks reach the playlist
    /// through the controller's usual events; this window shows the search's own progress.
    /// </summary>
    public partial class SearchGUI : Form
    {
        private readonly ApplicationLogic _applicationController;
        /// <summary>
        /// Running total of new tracks for the current search, summed over progress callbacks and
        /// reset to zero when a search is started.
        /// </summary>
        private int _tracksFound;

        internal delegate void SearchTracksProgressCallback(int progress, int newTrackCount);

        public SearchGUI(ApplicationLogic applicationController)
        {
            _applicationController = applicationController;
            InitializeComponent();
            _applicationController.SearchTracksProgressEvent += SearchTracksProgress;
        }

        private void SearchButtonClick(object sender, EventArgs e)
        {
            string artist = ArtistTextBox.Text.Trim();
            string title = TitleTextBox.Text.Trim();
            string label = PublishingLabelTextBox.Text.Trim();

            if (artist.Length == 0 && title.Length == 0 && label.Length == 0)
            {
                GUIHelper.ShowMessage("Search", "Please enter an artist, title or label to search for", MessageType.Exclamation, MessageButtons.Ok);
                return;
            }

            _tracksFound = 0;
            SearchProgressBar.Value = 0;
            // A false return means the controller did not start a search because another job is
            // still running; the bar and counter have already been reset.
            if (_applicationController.SearchForTracks(new SearchCriteria(artist, title, label, false)))
            {
                SearchStatusLabel.Text = "Searching..";
            }
            else
            {
                GUIHelper.ShowMessage("Search", "Please wait for the current job to finish before searching", MessageType.Information, MessageButtons.Ok);
            }
        }

        private void SearchTracksProgress(int progress, int newTrackCount)
        {
            // Drops callbacks that reach a disposed form, since its controls and BeginInvoke can
            // no longer be used.
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new SearchTracksProgressCallback(SearchTracksProgress), progress, newTrackCount);
                return;
            }

            _tracksFound += newTrackCount;
            // Kept within 0–100, so 120 gives a full bar and -5 an empty one; the text reads
            // Finished for any value of 100 or more.
            SearchProgressBar.Value = Math.Max(0, Math.Min(100, progress));
            SearchStatusLabel.Text = (progress >= 100 ? "Finished, " : "Searching.. ") + _tracksFound + " new tracks added to the playlist";
        }

        private void SearchGUIFormClosed(object sender, FormClosedEventArgs e)
        {
            _applicationController.SearchTracksProgressEvent -= SearchTracksProgress;
        }
    }
}
