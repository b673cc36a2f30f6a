using System;
using System.ComponentModel;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace LantaRel
{
    /// <summary>
    /// The compact remote window. It hosts its own player, which the main window binds the
    /// playlist to while this window is shown, and drives playlist playback through the
    /// controller. The title bar shows the playing track.
    /// </summary>
    public partial class RemoteGUI : Form
    {
        private readonly ApplicationLogic _applicationController;

        internal delegate void UpdateTitleBarCallback();

        public MediaPlayer MediaPlayer { get; private set; }

        public RemoteGUI(ApplicationLogic applicationController)
        {
            _applicationController = applicationController;
            InitializeComponent();

            MediaPlayer = new WinMediaPlayer("RemoteWindowsMediaPlayer", 2);
            ((ISupportInitialize)MediaPlayer.GetPlayerObject()).BeginInit();
            MediaPlayerContainer.Controls.Add(MediaPlayer.GetPlayerObject());
            MediaPlayer.GetPlayerObject().Dock = DockStyle.Fill;
            ((ISupportInitialize)MediaPlayer.GetPlayerObject()).EndInit();
            // Playback is handed over before the window is shown, and the player reports back
            // through its handle, so the handle is made now.
            IntPtr playerHandle = MediaPlayer.GetPlayerObject().Handle;
            MediaPlayer.ErrorEvent += _applicationController.MediaPlayerErrorHandler;

            FastListen.Checked = _applicationController.IsFastListenEnabled();
        }

        /// <summary>
        /// Shows the playing track in the title bar; safe to call from any thread.
        /// </summary>
        public void UpdateTitleBar()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new UpdateTitleBarCallback(UpdateTitleBar));
                return;
            }

            DLL_Track track = _applicationController.GetPlayingPlaylistTrack() ?? _applicationController.GetCurrentPlaylistTrack();
            Text = track == null ? "Remote" : track.Artist + " - " + track.Title + " [" + track.PublishingLabel + "]";
        }

        private void RemoteGUIShown(object sender, EventArgs e)
        {
            UpdateTitleBar();
        }

        private void AfterPlaybackChange()
        {
            _applicationController.ResetFastListenTimer();
            UpdateTitleBar();
        }

        private void PreviousButtonClick(object sender, EventArgs e)
        {
            if (!_applicationController.IsSkippingCurrentTrack())
            {
                _applicationController.StopFastListenTimer();
                _applicationController.PlayPreviousPlaylistTrack();
                AfterPlaybackChange();
            }
        }

        private void NextButtonClick(object sender, EventArgs e)
        {
            if (!_applicationController.IsSkippingCurrentTrack())
            {
                _applicationController.StopFastListenTimer();
                _applicationController.PlayNextPlaylistTrack();
                AfterPlaybackChange();
            }
        }

        private void SkipButtonClick(object sender, EventArgs e)
        {
            if (!_applicationController.IsSkippingCurrentTrack())
            {
                _applicationController.SkipCurrentTrack(_applicationController.GetPlayerButtonSkipAmount());
                _applicationController.ResetFastListenTimer();
            }
        }

        private void NextArtistButtonClick(object sender, EventArgs e)
        {
            if (!_applicationController.IsSkippingCurrentTrack())
            {
                _applicationController.StopFastListenTimer();
                _applicationController.PlayNextArtistPlaylistTrack();
                AfterPlaybackChange();
            }
        }

        private void NextLabelButtonClick(object sender, EventArgs e)
        {
            if (!_applicationController.IsSkippingCurrentTrack())
            {
                _applicationController.StopFastListenTimer();
                _applicationController.PlayNextLabelPlaylistTrack();
                AfterPlaybackChange();
            }
        }

        private void LikeButtonClick(object sender, EventArgs e)
        {
            _applicationController.LikeCurrentPlaylistTrack();
        }

        private void FastListenCheckedChanged(object sender, EventArgs e)
        {
            if (FastListen.Checked)
            {
                _applicationController.InvalidateFastListenSkipCountBuffer();
            }
            _applicationController.EnableFastListen(FastListen.Checked);
        }
    }
}
