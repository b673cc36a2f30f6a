/*
 * Pre-fills editable boxes from the given track, lets the user pick the audio file and
 * destination, and on Tag converts a WAV file, optionally downloads cover art, then tags and moves
 * the file through ApplicationLogic. Picking a file drives the WAV checkbox and a default
 * destination. Only after tagging succeeds is TrackTaggedEvent raised and the form closed with
 * DialogResult.OK, and each failure shows a message and leaves the form open.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using log4net;

namespace LantaRel
{
    /// <summary>
    /// Tags a bought audio file with the track's details and cover art and moves it to the chosen
    /// folder. Only AIFF files can be tagged, so a WAV file is converted first. Listeners of
    /// TrackTaggedEvent hear about every track tagged successfully.
    /// </summary>
    public partial class TaggingGUI : Form
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void TrackTaggedEventHandler(DLL_Track trackTagged);
        /// <summary>
        /// Static, so subscribers hear about tags from every instance of the form and stay
        /// subscribed after it closes.
        /// </summary>
        public static event TrackTaggedEventHandler TrackTaggedEvent;

        private readonly DLL_Track _track;
        private readonly ApplicationLogic _applicationController;

        public TaggingGUI(DLL_Track track, ApplicationLogic applicationController)
        {
            _track = track;
            _applicationController = applicationController;
            InitializeComponent();

            TrackTitle.Text = track.Title;
            Artist.Text = track.Artist;
            Remixer.Text = track.Remixer;
            PublishingLabel.Text = track.PublishingLabel;
            // Only the first genre is offered, and an empty list gives an empty box.
            Genre.Text = track.Genres.Count > 0 ? track.Genres[0] : "";
            // DateTime.MinValue is taken as no release date, giving an empty Year rather than "1".
            Year.Text = track.ReleaseDate > DateTime.MinValue ? track.ReleaseDate.Year.ToString() : "";
        }

        private static bool IsWav(string path)
        {
            // Checks the extension case-insensitively, so "Mix.WAV" counts but "mix.wave" does
            // not.
            return path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase);
        }

        private void FilePathTextChanged(object sender, EventArgs e)
        {
            // The convert checkbox starts ticked, so enabling it for a WAV path means conversion
            // happens unless the user unticks it.
            ConvertWavCheckbox.Enabled = IsWav(FilePath.Text.Trim());
            // The destination is filled in only while it is empty and the path names an existing
            // file, so a folder the user chose is never overwritten.
            if (MoveToFolder.Text.Length == 0 && File.Exists(FilePath.Text.Trim()))
            {
                MoveToFolder.Text = Path.GetDirectoryName(FilePath.Text.Trim());
            }
        }

        private void BrowseFileButtonClick(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "Audio files (*.aif;*.aiff;*.wav)|*.aif;*.aiff;*.wav|All files (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    FilePath.Text = dialog.FileName;
                }
            }
        }

        private void BrowseFolderButtonClick(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = MoveToFolder.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    MoveToFolder.Text = dialog.SelectedPath;
                }
            }
        }

        private void TagButtonClick(object sender, EventArgs e)
        {
            string path = FilePath.Text.Trim();
            if (!File.Exists(path))
            {
                GUIHelper.ShowMessage("Tag file", "Please choose the audio file to tag", MessageType.Exclamation, MessageButtons.Ok);
                return;
            }
            // A WAV file can't be tagged directly, so refusing conversion stops here before any
            // work is done.
            if (IsWav(path) && !ConvertWavCheckbox.Checked)
            {
                GUIHelper.ShowMessage("Tag file", "Only AIFF files can be tagged, please let the WAV file be converted first", MessageType.Exclamation, MessageButtons.Ok);
                return;
            }

            Cursor = Cursors.WaitCursor;
            try
            {
                if (IsWav(path))
                {
                    // Conversion returns the new AIFF path, which replaces path for tagging and
                    // moving, and null means it failed.
                    path = _applicationController.ConvertWavToAiff(path);
                    if (path == null)
                    {
                        GUIHelper.ShowMessage("Tag file", "Failed converting the WAV file to AIFF", MessageType.Error, MessageButtons.Ok);
                        return;
                    }
                }

                // Either an unticked box or a null download ends up as an empty CoverArt string.
                string coverArt = AddCoverArtCheckbox.Checked ? _applicationController.DownloadCoverArt(_track) : null;

                var tags = new TrackTAGS
                {
                    Title = TrackTitle.Text,
                    Artist = Artist.Text,
                    Remixer = Remixer.Text,
                    Label = PublishingLabel.Text,
                    Genre = Genre.Text,
                    Year = Year.Text,
                    CoverArt = coverArt ?? ""
                };

                // A false result returns before the event, so listeners only ever hear about files
                // that were actually tagged.
                if (!ApplicationLogic.TagFile(path, tags, MoveToFolder.Text.Trim()))
                {
                    GUIHelper.ShowMessage("Tag file", "Failed tagging [" + path + "], is it a valid AIFF file?", MessageType.Error, MessageButtons.Ok);
                    return;
                }
            }
            finally
            {
                // Restores the cursor on the early returns inside try as well as on exceptions.
                Cursor = Cursors.Default;
            }

            LogWriter.Info("Tagged track [" + _track.Artist + " - " + _track.Title + "]");
            if (TrackTaggedEvent != null)
            {
                TrackTaggedEvent(_track);
            }

            // Tells a ShowDialog caller that tagging succeeded, whereas CancelTagButton gives
            // Cancel.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
