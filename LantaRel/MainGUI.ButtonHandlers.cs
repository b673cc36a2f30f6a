/*
 * Event handlers for the main window that turn clicks and checkbox changes into calls on
 * _applicationController. The five remove-by buttons share one context menu. Each opens it under
 * itself and writes a filter kind into its Tag, which the menu's handlers can read. Label and
 * artist menu buttons carry their value in their own Tag. The offline and skip-setting handlers
 * call the controller directly, and setting changes are saved at once.
 */
using System;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace LantaRel {
	public partial class MainGUI : Form {
		private void LabelMenuButtonClick(object sender, EventArgs e) {
			// `as string` yields null when Tag holds no string, and that null is passed on
			// unchanged.
			_applicationController.RemoveTracksFromPlaylistByLabel(((ToolStripButton) sender).Tag as string);
		}

		private void ArtistMenuButtonClick(object sender, EventArgs e) {
			_applicationController.RemoveTracksFromPlaylistByArtist(((ToolStripButton) sender).Tag as string);
		}

		private void RemoveBySourceButtonClick(object sender, EventArgs e) {
			var button = (Button) sender;
			// (0, Height) in button coordinates is its bottom-left corner, e.g. (0, 23) for a
			// 23-pixel button; converting it to screen coordinates makes the menu open just below
			// the button.
			var point = new System.Drawing.Point(0, button.Height);
			point = button.PointToScreen(point);
			button.Enabled = false;
			// The shared menu's Tag is overwritten on every open, so it always reflects the last
			// button used.
			playlistRemoveByXContextMenuStrip.Tag = "source";
			playlistRemoveByXContextMenuStrip.Show(point);
			button.Enabled = true;
		}

		private void RemoveByGenreButtonClick(object sender, EventArgs e) {
			var button = (Button) sender;
			var point = new System.Drawing.Point(0, button.Height);
			point = button.PointToScreen(point);
			button.Enabled = false;
			playlistRemoveByXContextMenuStrip.Tag = "genre";
			playlistRemoveByXContextMenuStrip.Show(point);
			button.Enabled = true;
		}

		private void RemoveByLabelButtonClick(object sender, EventArgs e) {
			var button = (Button) sender;
			var point = new System.Drawing.Point(0, button.Height);
			point = button.PointToScreen(point);
			button.Enabled = false;
			playlistRemoveByXContextMenuStrip.Tag = "label";
			playlistRemoveByXContextMenuStrip.Show(point);
			button.Enabled = true;
		}

		private void RemoveByArtistButtonClick(object sender, EventArgs e) {
			var button = (Button) sender;
			var point = new System.Drawing.Point(0, button.Height);
			point = button.PointToScreen(point);
			button.Enabled = false;
			playlistRemoveByXContextMenuStrip.Tag = "artist";
			playlistRemoveByXContextMenuStrip.Show(point);
			button.Enabled = true;
		}

		private void RemoveByAgeButtonClick(object sender, EventArgs e) {
			var button = (Button) sender;
			var point = new System.Drawing.Point(0, button.Height);
			point = button.PointToScreen(point);
			button.Enabled = false;
			playlistRemoveByXContextMenuStrip.Tag = "age";
			playlistRemoveByXContextMenuStrip.Show(point);
			button.Enabled = true;
		}

		private void ListenOfflinePlaylistButtonClick(object sender, EventArgs e) {
			// Preloading starts only when at least one track is not yet preloaded; a count of zero
			// does nothing.
			if (_applicationController.GetPlaylistNonPreloadedTracksCount() > 0)
				_applicationController.PreloadTracks(TrackListType.Playlist);
		}

		private void ListenOfflineShortlistButtonClick(object sender, EventArgs e) {
			if (_applicationController.GetShortlistNonPreloadedTracksCount() > 0)
				_applicationController.PreloadTracks(TrackListType.Shortlist);
		}

		private void IgnoreArtistWhenSkippingCheckboxCheckedChanged(object sender, EventArgs e) {
			// CheckedChanged fires for changes made in code as well as by the user, so either kind
			// triggers a save.
			var applicationSettings = _applicationController.GetApplicationSettings();
			applicationSettings.IgnoreArtistWhenSkipping =
				IgnoreArtistWhenSkippingCheckbox.Checked;
			_applicationController.SaveApplicationSettings();
		}

		private void IgnoreLabelWhenSkippingCheckboxCheckedChanged(object sender, EventArgs e) {
			var applicationSettings = _applicationController.GetApplicationSettings();
			applicationSettings.IgnoreLabelWhenSkipping =
				IgnoreLabelWhenSkippingCheckbox.Checked;
			_applicationController.SaveApplicationSettings();
		}

		private void DigToolStripMenuItemClick(object sender, EventArgs e) {
			using (var getMusicGui = new GetMusicGUI()) {
				// ShowDialog is modal and blocks this handler until the window closes.
				getMusicGui.ShowDialog();
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing)
			{
				BackgroundJobManager.UpdateGUIEvent -= UpdateGUIForBackgroundJob;
				BackgroundJobManager.ShowMessageEvent -= HandleGUIMessage;
				ApplicationLogic.UpdateJobLabelEvent -= UpdateGUIJobLabel;
				ApplicationLogic.AutoSyncPollStarted -= HandleAutoSyncPollStartedEvent;
				ApplicationLogic.AutoSyncPollFinished -= HandleAutoSyncPollFinishedEvent;
				TaggingGUI.TrackTaggedEvent -= TaggingGUITrackTaggedEvent;
			}
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}
	}
}
