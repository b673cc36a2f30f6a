/*
 * Partial main window that keeps the track list tabs, player buttons and menus in step with the
 * application controller. It reads counts, current tracks and settings from
 * `_applicationController` and turns user actions into controller calls. Methods that background
 * code may call first marshal onto the UI thread through `Invoke`. The shortlist context menu is
 * rebuilt on every opening, and each entry carries its track, track list, filter or URL in its
 * `Tag` for the click handler. Startup, the remote window hand-over and the play-next timer each
 * rely on a fixed order of controller calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using AxWMPLib;
using LantaRel;
using APICommon.Common;
using APICommon.InAppMessaging;
using Core;

using MediaPlayerPlayState = Core.MediaPlayerPlayState;

namespace LantaRel 
{
	public partial class MainGUI : Form
	{
        /// <summary>
        /// Signature of `UpdateTabHeadings`, so that the method can be passed to `Invoke` when it
        /// is called from a non-UI thread.
        /// </summary>
        internal delegate void UpdateTabHeadingsCallback();

        /// <summary>
        /// Rebuilds both tab captions from controller counts. With 3 unlistened of 10 playlist
        /// tracks the caption becomes "Playlist (3/10)" followed by three spaces and the
        /// remaining-time string; the shortlist caption shows only its track count.
        /// </summary>
        public void UpdateTabHeadings() 
        {
            // Windows Forms controls may only be touched on the thread that created them, so a
            // call from another thread is re-run synchronously on the UI thread and this call
            // returns.
            if (InvokeRequired)
            {
                Invoke(new UpdateTabHeadingsCallback(UpdateTabHeadings), new object[] { });
                return;
            }

            string remainingString = _applicationController.GetRemainingPlaylistTimeString();

            TrackListTabs.TabPages["PlaylistTab"].Text = "Playlist (" + _applicationController.GetPlaylistUnlistenedTrackCount() + "/" + _applicationController.GetPlaylistTrackCount() + ")" + "   " +  remainingString;
            TrackListTabs.TabPages["ShortlistTab"].Text = "Shortlist (" + _applicationController.GetShortlistTrackCount() + ")";
        }

        internal delegate void AlignPlaylistColumnsToFitCallback();

        /// <summary>
        /// Stretches column 1 of the playlist so that all columns together fill the list's width;
        /// it marshals to the UI thread the same way as `UpdateTabHeadings`.
        /// </summary>
        private void AlignPlaylistColumnsToFit ()
        {
            if (InvokeRequired)
            {
                Invoke(new AlignPlaylistColumnsToFitCallback(AlignPlaylistColumnsToFit), new object[] {  });
                return;
            }

            PlaylistTrackList.Columns[1].Width = GetHorizontalSpaceAvailableForTracklist(PlaylistTrackList, 1);
        }


        internal delegate void AlignShortlistColumnsToFitCallback();

        /// <summary>
        /// Same as `AlignPlaylistColumnsToFit` for the shortlist, with a `Refresh` so the new width
        /// is repainted at once.
        /// </summary>
        private void AlignShortlistColumnsToFit()
        {
            if (InvokeRequired)
            {
                Invoke(new AlignShortlistColumnsToFitCallback(AlignShortlistColumnsToFit), new object[] { });
                return;
            }

            ShortlistTrackList.Columns[1].Width = GetHorizontalSpaceAvailableForTracklist(ShortlistTrackList, 1);
            ShortlistTrackList.Refresh();
        }


        /// <summary>
        /// Returns the width left for one column after subtracting every other column and a fixed
        /// 25-pixel margin. For example, a 600-pixel list with other columns of 40, 100 and 80
        /// gives 600 - 220 - 25 = 355. The result can be zero or negative if the other columns are
        /// wider than the list.
        /// </summary>
        private int GetHorizontalSpaceAvailableForTracklist(ListView trackList, int columnToResize)
        {
            int availableWidth = trackList.Width;

            // The column being resized is skipped, so its current width does not count against
            // itself.
            for (int columnIndex = 0; columnIndex < trackList.Columns.Count; columnIndex++)
            {
                if (columnIndex != columnToResize)
                {
                    availableWidth -= trackList.Columns[columnIndex].Width;
                }
            }


            availableWidth -= 25;

            return availableWidth;
        }


		internal delegate void UpdateTrackListGUIControlsCallback();

		/// <summary>
		/// Sets the caption, enabled state and visibility of the player and list buttons for
		/// whichever tab has focus. The playlist and shortlist branches are separate `if` blocks,
		/// so when neither check is true nothing changes.
		/// </summary>
		public void UpdateTrackListGUIControls()
		{
			if (InvokeRequired)
			{
				Invoke (new UpdateTrackListGUIControlsCallback(UpdateTrackListGUIControls), new object [] {});
				return;
			}

			if (PlaylistIsFocussed())
			{
				LikeRemoveButton.Text = "Add to Shortlist";

                // The remote button and the skip-by-artist/label controls appear only while the
                // playlist is also the list being played, not merely the visible tab.
                RemoteButton.Visible = _applicationController.GetActiveTrackList().Equals(TrackListType.Playlist);

                UpdateSkipArtistLabelButtonsVisibility(_applicationController.GetActiveTrackList().Equals(TrackListType.Playlist));

				// With no current track the next button starts playback, so previous and skip have
				// nothing to act on and are disabled.
				if (_applicationController.GetCurrentPlaylistTrack() == null)
				{
					NextButton.Text = "Play >";

					PreviousButton.Enabled = false;
					SkipButton.Enabled = false;
				}
				else
				{					
					NextButton.Text = "Next >>";

					PreviousButton.Enabled = true;	
					SkipButton.Enabled = true;
				}
				
				// Next stays usable as long as the playlist has any track, whether or not one is
				// playing.
				NextButton.Enabled = _applicationController.GetPlaylistTrackCount() != 0;

                EnableSkipArtistLabelButtons(_applicationController.GetPlaylistTrackCount() != 0);

                // Add to Shortlist needs a target: either a selected row or the current track. It
                // is disabled only when both are missing.
                if ((PlaylistTrackList.SelectedItems.Count == 0) && (_applicationController.GetCurrentPlaylistTrack() == null))
				{
					LikeRemoveButton.Enabled = false;
				}
				else
				{
					LikeRemoveButton.Enabled = true;
				}
			}
			// The shortlist has no remote and no skip-by-artist/label controls, so those are
			// hidden. The button acts as Remove here.
			if (ShortlistIsFocussed()) 
			{
				LikeRemoveButton.Text = "Remove";
				RemoteButton.Visible = false;

                UpdateSkipArtistLabelButtonsVisibility(false);
				
				if (_applicationController.GetCurrentShortlistTrack() == null)
				{
					NextButton.Text = "Play >";

					PreviousButton.Enabled = false;
					SkipButton.Enabled = false;
				}
				else
				{					
					NextButton.Text = "Next >>";

					PreviousButton.Enabled = true;
					SkipButton.Enabled = true;
				}

				NextButton.Enabled = _applicationController.GetShortlistTrackCount() != 0;
				
				// Remove is enabled when there is a selected row or a current shortlist track,
				// following the same rule as the playlist branch.
				if ((ShortlistTrackList.SelectedItems.Count == 0) && (_applicationController.GetCurrentShortlistTrack() == null))
				{
                    LikeRemoveButton.Enabled = false;
                }
				else
				{
					LikeRemoveButton.Enabled = true;
				}
			}
        }

        /// <summary>
        /// Shows or hides the next-artist and next-label buttons together with their "ignore when
        /// skipping" checkboxes, so each pair always appears together.
        /// </summary>
        private void UpdateSkipArtistLabelButtonsVisibility(bool visible)
        {
            NextArtistButton.Visible = visible;
            IgnoreArtistWhenSkippingCheckbox.Visible = visible;
            
            NextLabelButton.Visible = visible;
            IgnoreLabelWhenSkippingCheckbox.Visible = visible;
        }

        private void EnableSkipArtistLabelButtons(bool enabled)
        {
            NextArtistButton.Enabled = enabled;
            IgnoreArtistWhenSkippingCheckbox.Enabled = enabled;

            NextLabelButton.Enabled = enabled;
            IgnoreLabelWhenSkippingCheckbox.Enabled = enabled;
        }

        /// <summary>
        /// Copies the two "ignore when skipping" flags from the application settings into their
        /// checkboxes.
        /// </summary>
        private void UpdateSkipArtistLabelCheckboxState()
        {
            DLL_Settings settings = _applicationController.GetApplicationSettings();

            IgnoreArtistWhenSkippingCheckbox.Checked = settings.IgnoreArtistWhenSkipping;
            IgnoreLabelWhenSkippingCheckbox.Checked = settings.IgnoreLabelWhenSkipping;
        }

		internal delegate void ShowShortlistShareWindowCallback();

		/// <summary>
		/// Rebuilds the shortlist context menu from scratch on each opening. The first selected row
		/// supplies the track for single-track entries, while Remove and Clear offline preview
		/// carry every selected track. When there is no selection and the sender is not a
		/// `ListViewItem`, the opening is cancelled so no menu appears.
		/// </summary>
		private void ShortlistContextMenuStripOpening(object sender, CancelEventArgs e)
		{
			ListViewItem senderAsSingleItem = sender as ListViewItem;

			// A selected row replaces whatever the sender cast produced, so the selection decides
			// which track the menu acts on.
			if (ShortlistTrackList.SelectedItems.Count > 0)
			{
				senderAsSingleItem = ShortlistTrackList.SelectedItems[0];
			}

			ListView.SelectedListViewItemCollection senderAsMultiItem = sender as ListView.SelectedListViewItemCollection;

			if (ShortlistTrackList.SelectedItems.Count > 0)
			{
				senderAsMultiItem = ShortlistTrackList.SelectedItems;
			}
					
			// only show for tracklists
			if (senderAsSingleItem != null)
			{
				// Entries from the previous opening are removed first; without this the menu would
				// grow on every right-click.
				ShortlistContextMenuStrip.Items.Clear();

				DLL_Track selectedTrack = senderAsSingleItem.Tag as DLL_Track;

				List<DLL_Track> tracks = new List<DLL_Track>();

				// With a selection, `tracks` holds the `Tag` of every selected row in selection
				// order; otherwise it holds only the single track.
				if (senderAsMultiItem != null)
				{
					foreach (ListViewItem item in senderAsMultiItem)
					{
						tracks.Add(item.Tag as DLL_Track);
					}
				}
				else
				{
					tracks.Add(selectedTrack);
				}

                // Share
                ToolStripButton shareButton = new ToolStripButton { Text = "Share", AutoSize = true, Tag = selectedTrack };
                shareButton.Click += ShareMenuButtonClick;
                ShortlistContextMenuStrip.Items.Add(shareButton);

				// The "Get more by" submenu is always added, even when the track has no artist or
				// label to offer.
				ToolStripMenuItem getMoreByMenuItem = new ToolStripMenuItem();
				getMoreByMenuItem.Text = "Get more by";
				ShortlistContextMenuStrip.Items.Add(getMoreByMenuItem);

				// Artist
				if ((selectedTrack != null) && (String.IsNullOrEmpty (selectedTrack.Artist) == false))
				{
					// Each entry keeps the whole track in `Tag`, and its click handler reads the
					// artist or label back from it.
					ToolStripButton getMoreByArtistMenuButton = new ToolStripButton { Text = "Artist \"" + selectedTrack.Artist + "\"", Tag = selectedTrack };
					getMoreByArtistMenuButton.Click += GetMoreByArtistMenuButtonClick;
				 	getMoreByMenuItem.DropDownItems.Add (getMoreByArtistMenuButton);
				}

				// Label
				if ((selectedTrack != null) && (String.IsNullOrEmpty(selectedTrack.PublishingLabel) == false) && 
                    selectedTrack.PublishingLabel.Equals("Direct from artist") == false && selectedTrack.PublishingLabel.Equals("Soundcloud") == false)
				{
					ToolStripButton getMoreByLabelMenuButton = new ToolStripButton { Text = "Label \"" + selectedTrack.PublishingLabel + "\"", Tag = selectedTrack };
					getMoreByLabelMenuButton.Click += GetMoreByLabelMenuButtonClick;
				 	getMoreByMenuItem.DropDownItems.Add (getMoreByLabelMenuButton);
				}

				// dummy button to make as last item
				ToolStripButton dummyButton = new ToolStripButton { Text = "DummyButton", Visible = false };
				getMoreByMenuItem.DropDownItems.Add (dummyButton);

				ToolStripMenuItem addFilterMenuItem = new ToolStripMenuItem();
				addFilterMenuItem.Text = "Follow";
				ShortlistContextMenuStrip.Items.Add (addFilterMenuItem);

				// Artist
				if ((selectedTrack != null) && (String.IsNullOrEmpty (selectedTrack.Artist) == false))
				{
					// Follow entries carry a ready-built include/contains filter in `Tag` rather
					// than the track, so `IncludeFilterMenuButtonClick` receives the filter
					// itself.
					DLL_Filter followArtistOfSelectedTrack = new DLL_Filter("artist", "include", selectedTrack.Artist, "contains");
					ToolStripButton addArtistFilterButton = new ToolStripButton { Text = "Artist \"" + selectedTrack.Artist + "\"", Tag = followArtistOfSelectedTrack };
					addArtistFilterButton.Click += IncludeFilterMenuButtonClick;
				 	addFilterMenuItem.DropDownItems.Add (addArtistFilterButton);
				}

				// Remixer
				if ((selectedTrack != null) && (String.IsNullOrEmpty (selectedTrack.Remixer) == false))
				{
					DLL_Filter followRemixerOfSelectedTrack = new DLL_Filter("remixer", "include", selectedTrack.Remixer, "contains");
					ToolStripButton addRemixerFilterMenuButton = new ToolStripButton { Text = "Remixer \"" + selectedTrack.Remixer + "\"", Tag = followRemixerOfSelectedTrack };
					addRemixerFilterMenuButton.Click += IncludeFilterMenuButtonClick;
				 	addFilterMenuItem.DropDownItems.Add (addRemixerFilterMenuButton);
				}

				// label
				if ((selectedTrack != null) && (String.IsNullOrEmpty (selectedTrack.PublishingLabel) == false))
				{
					DLL_Filter followLabelOfSelectedTrack = new DLL_Filter("label", "include", selectedTrack.PublishingLabel, "contains");
					ToolStripButton addLabelFilterMenuButton = new ToolStripButton { Text = "Label \"" + selectedTrack.PublishingLabel + "\"", Tag = followLabelOfSelectedTrack };
					addLabelFilterMenuButton.Click += IncludeFilterMenuButtonClick;
				 	addFilterMenuItem.DropDownItems.Add (addLabelFilterMenuButton);
				}

				// dummy button to make as last item
				dummyButton = new ToolStripButton { Text = "DummyButton", Visible = false };
				// Like the "Get more by" submenu, the Follow submenu always ends with a hidden
				// item, so it never has an empty drop-down.
				addFilterMenuItem.DropDownItems.Add (dummyButton);

				// see it on
				ToolStripMenuItem seeItOnMenuItem = new ToolStripMenuItem();
				seeItOnMenuItem.Text = "See it on";
				seeItOnMenuItem.AutoSize = true;
				ShortlistContextMenuStrip.Items.Add (seeItOnMenuItem);

				if ((selectedTrack != null) && (selectedTrack.Sources != null))
				{
					foreach (DLL_TrackSource source in selectedTrack.Sources)
					{
						// The store URL is built now, while the menu is constructed, and kept in
						// `Tag`; clicking only opens it.
						ToolStripButton seeItOnMenuButton = new ToolStripButton { Text = source.Source, Width = 80, AutoSize = true, Tag = _applicationController.BuildSeeItOnURL(source) };
						seeItOnMenuButton.Click += SeeItOnMenuButtonClick;
					 	seeItOnMenuItem.DropDownItems.Add (seeItOnMenuButton);
					}
				}

                // find it on
                ToolStripMenuItem findItOnMenuItem = new ToolStripMenuItem();
                findItOnMenuItem.Text = "Find it on";
                findItOnMenuItem.AutoSize = true;
                ShortlistContextMenuStrip.Items.Add(findItOnMenuItem);

                if ((selectedTrack != null) && (selectedTrack.Sources != null))
				{
                    // Entries 0 and 1 of the custom link array are read without a length check, so
                    // at least two custom links must exist whenever the track has sources. Their
                    // URLs are built for the selected track at this point.
                    ToolStripButton findItOnSoundCloudMenuButton = new ToolStripButton { Text = _applicationController.GetCustomFindItOnLinks()[0].Label, Tag = _applicationController.GetCustomFindItOnLinks()[0].GetURL(selectedTrack) };
                    findItOnSoundCloudMenuButton.Click += SeeItOnMenuButtonClick;
                    findItOnMenuItem.DropDownItems.Add(findItOnSoundCloudMenuButton);

                    ToolStripButton findItOnYouTubeMenuButton = new ToolStripButton { Text = _applicationController.GetCustomFindItOnLinks()[1].Label, Tag = _applicationController.GetCustomFindItOnLinks()[1].GetURL(selectedTrack) };
                    findItOnYouTubeMenuButton.Click += SeeItOnMenuButtonClick;
                    findItOnMenuItem.DropDownItems.Add(findItOnYouTubeMenuButton);
                    

					// The order is fixed: the first two custom links, then one entry for each
					// searchable datasource, then the remaining custom links from index 2 on. All
					// of them share the same URL-opening click handler.
					foreach (TrackDatasource source in _applicationController.GetFindFriendlyDatasources())
					{
						ToolStripButton findItOnMenuButton = new ToolStripButton { Text = source.GetName(), Width = 80, AutoSize = true, Tag = source.BuildFindItOnURL(selectedTrack) };
						findItOnMenuButton.Click += SeeItOnMenuButtonClick;
					 	findItOnMenuItem.DropDownItems.Add (findItOnMenuButton);
					}

                    // custom urls
                    for (int customIndex = 2; customIndex < _applicationController.GetCustomFindItOnLinks().Length; customIndex++ )
                    {
                        ToolStripButton findItOnCustomMenuButton = new ToolStripButton { Text = _applicationController.GetCustomFindItOnLinks()[customIndex].Label, Tag = _applicationController.GetCustomFindItOnLinks()[customIndex].GetURL(selectedTrack) };
                        findItOnCustomMenuButton.Click += SeeItOnMenuButtonClick;
                        findItOnMenuItem.DropDownItems.Add(findItOnCustomMenuButton);
                    }
				}

                // play (starts playing track from the selected track)
                if (selectedTrack != null)
                {
                    // Play, Tag, Remove, Clear offline preview and Cancel are added only when the
                    // first selected row carries a track.
                    ToolStripButton playMenuButton = new ToolStripButton { Text = "Play from here", AutoSize = true, Tag = selectedTrack };
                    playMenuButton.Click += ShortlistPlayMenuButtonClick;
                    ShortlistContextMenuStrip.Items.Add(playMenuButton);

                    // tag
                    ToolStripButton tagMenuButton = new ToolStripButton { Text = "Tag", AutoSize = true, Tag = selectedTrack };
                    tagMenuButton.Click += ShortlistTagMenuButtonClick;
                    ShortlistContextMenuStrip.Items.Add(tagMenuButton);
                    
                    // remove
                    ToolStripButton removeMenuButton = new ToolStripButton { Text = "Remove", AutoSize = true, Tag = tracks };
                    removeMenuButton.Click += ShortlistRemoveMenuButtonClick;
                    ShortlistContextMenuStrip.Items.Add(removeMenuButton);

                    // clear preload
                    ToolStripButton clearPreloadMenuButton = new ToolStripButton { Text = "Clear offline preview", Tag = tracks };
                    clearPreloadMenuButton.Click += ClearPreloadMenuButtonClick;
                    // Enabling depends only on the first selected track, so with several rows
                    // selected the entry can be disabled even though other rows are preloaded.
                    if (!selectedTrack.IsPreloaded())
                    {
                        clearPreloadMenuButton.Enabled = false;
                    }
                    ShortlistContextMenuStrip.Items.Add(clearPreloadMenuButton);

                    // cancel
                    ToolStripButton cancelMenuButton = new ToolStripButton { Text = "Cancel", AutoSize = true };
                    cancelMenuButton.Click += ShortlistCancelMenuButtonClick;
                    ShortlistContextMenuStrip.Items.Add(cancelMenuButton);
                }

				e.Cancel = false;
			}
			else
			{
				e.Cancel = true;
			}
		}

        /// <summary>
        /// Asks the controller for more tracks from the label of the track stored in the button's
        /// `Tag`. It does nothing if the sender, track or label is missing.
        /// </summary>
        private void GetMoreByLabelMenuButtonClick(object sender, EventArgs e)
        {
            ToolStripButton senderAsMenuItem = sender as ToolStripButton;

            if (senderAsMenuItem != null)
            {
                // get sender info
                DLL_Track senderTrack = senderAsMenuItem.Tag as DLL_Track;

                if (senderTrack != null)
                {
                    if (String.IsNullOrEmpty(senderTrack.PublishingLabel) == false)
                    {
                        _applicationController.GetMoreByPublishingLabel(senderTrack.PublishingLabel);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the label handler, but for the track's artist.
        /// </summary>
        private void GetMoreByArtistMenuButtonClick(object sender, EventArgs e)
        {
            ToolStripButton senderAsMenuItem = sender as ToolStripButton;

            if (senderAsMenuItem != null)
            {
                // get sender info
                DLL_Track senderTrack = senderAsMenuItem.Tag as DLL_Track;

                if (senderTrack != null)
                {
                    if (String.IsNullOrEmpty(senderTrack.Artist) == false)
                    {
                        _applicationController.GetMoreByArtist(senderTrack.Artist);
                    }
                }
            }
        }

        private void ShareMenuButtonClick(object sender, EventArgs e)
        {
            ToolStripButton senderAsMenuItem = sender as ToolStripButton;
            ShareTrackOnFacebook(senderAsMenuItem.Tag as DLL_Track);
        }

        /// <summary>
        /// Opens the URL that was built when the menu was constructed. It then clears the selection
        /// in both lists, because this handler serves both menus.
        /// </summary>
        private void SeeItOnMenuButtonClick(object sender, EventArgs e)
        {
            ToolStripButton senderAsMenuItem = sender as ToolStripButton;
            if (senderAsMenuItem != null)
            {
                string url = senderAsMenuItem.Tag as string;

                NetworkHelper.OpenURLInBrowser(url, ApplicationLogic.ApplicationInstanceId);
            }
			ShortlistTrackList.SelectedItems.Clear();
			PlaylistTrackList.SelectedItems.Clear();
		}

		/// <summary>
		/// Starts shortlist playback at the chosen track, then refreshes the shortlist view and the
		/// buttons so they show the new current track.
		/// </summary>
		private void ShortlistPlayMenuButtonClick(object sender, EventArgs e)
		{
			ToolStripButton senderAsMenuItem = sender as ToolStripButton;

			if (senderAsMenuItem != null)
			{
				// get sender info
				
				DLL_Track selectedTrack = senderAsMenuItem.Tag as DLL_Track;

                
                _applicationController.PlayFromShortlistTrack(selectedTrack);
                UpdateShortlistGUI();
                UpdateTrackListGUIControls();
			}

			ShortlistTrackList.SelectedItems.Clear();
		}

		/// <summary>
		/// Opens the tagging dialog modally for the chosen track. The selection is cleared only
		/// after the dialog closes.
		/// </summary>
		private void ShortlistTagMenuButtonClick(object sender, EventArgs e)
		{
			ToolStripButton senderAsMenuItem = sender as ToolStripButton;

			if (senderAsMenuItem != null)
			{
				// get sender info
				
				DLL_Track selectedTrack = senderAsMenuItem.Tag as DLL_Track;

                using (TaggingGUI tagGui = new TaggingGUI(selectedTrack, _applicationController))
                {
                    tagGui.ShowDialog();
                }
			}

			ShortlistTrackList.SelectedItems.Clear();
		}

		/// <summary>
		/// One track goes through `RemoveTrackFromShortlist` with flags (false, true), and several
		/// go through `RemoveTracksFromShortlist` with (true, true). An empty or missing list
		/// removes nothing, and the selection is cleared in every case.
		/// </summary>
		private void ShortlistRemoveMenuButtonClick(object sender, EventArgs e)
		{
			ToolStripButton senderAsMenuItem = sender as ToolStripButton;

			if (senderAsMenuItem != null)
			{
				List<DLL_Track> senderTracks = senderAsMenuItem.Tag as List<DLL_Track>;

				if (senderTracks != null)
				{
					if (senderTracks.Count > 0)
					{
						if (senderTracks.Count == 1)
						{
							_applicationController.RemoveTrackFromShortlist(senderTracks[0], false, true);
						}
						else
						{
							_applicationController.RemoveTracksFromShortlist(senderTracks, true, true);
						}
					}
				}
			}

			ShortlistTrackList.SelectedItems.Clear();
		}

		private void ShortlistCancelMenuButtonClick(object sender, EventArgs e)
		{
			ShortlistTrackList.SelectedItems.Clear();
        }


		/// <summary>
		/// Updates the buttons for the newly shown tab first, then stretches the column of
		/// whichever list is now visible.
		/// </summary>
		private void TrackListTabsSelectedIndexChanged(object sender, EventArgs e)
		{	
			UpdateTrackListGUIControls();

            if (PlaylistIsFocussed())
            {
                AlignPlaylistColumnsToFit();
            }
            else
            {
                AlignShortlistColumnsToFit();
            }
        }


        private void PreloadToolStripMenuItemClick(object sender, EventArgs e)
		{
			_applicationController.PreloadTracks();
		}

		private void GetLatestToolStripMenuItemClick(object sender, EventArgs e)
		{
			// Both fetch commands pass -1 to the controller unchanged.
			_applicationController.GetLatestTracks(-1);
		}

        private void GetLatestFollowedToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(-1);
        }

		/// <summary>
		/// Ignores the click while a skip is still running, so rapid clicks cannot start
		/// overlapping skips. After skipping, the fast-listen timer is reset so the new track gets
		/// its full interval.
		/// </summary>
		private void SkipButtonClick(object sender, EventArgs e)
		{
            if (!_applicationController.IsSkippingCurrentTrack())
            {
                _applicationController.SkipCurrentTrack(_applicationController.GetPlayerButtonSkipAmount());
                _applicationController.ResetFastListenTimer();
            }
		}

		/// <summary>
		/// Moves playlist playback into the remote window and shows that window modally. The order
		/// matters: the playlist is made active, the main window is hidden, and position and play
		/// state are read from the main player before playback is stopped. Then the playlist is
		/// bound to the remote player, resumed at the same position and given the same volume.
		/// `ShowDialog` blocks until the remote window closes, after which `ReturnFromRemoteGUI`
		/// runs.
		/// </summary>
		private void RemoteButtonClick(object sender, EventArgs e)
		{
            _applicationController.SetActiveTrackList(TrackListType.Playlist);

            this._remoteWindow = new RemoteGUI(_applicationController);

			Visible = false;

            // Position and play state are captured before `StopPlaylistPlaying`, so the values
            // describe where playback was, not the stopped player.
            double startPos = _mediaPlayer.GetCurrentMediaPosition();

            bool isPlaying = _mediaPlayer.GetPlayState().Equals(MediaPlayerPlayState.Playing);

            if (isPlaying)
            {
                _applicationController.StopPlaylistPlaying();
            }

            _applicationController.BindPlaylistMediaPlayer(_remoteWindow.MediaPlayer);
            

            if (isPlaying)
            {
                _applicationController.PlayPlaylistFromCursor();
                // The position is restored only after playback has started again on the newly
                // bound player.
                _remoteWindow.MediaPlayer.SetCurrentMediaPosition(startPos);
            }

            _remoteWindow.MediaPlayer.SetMediaVolume(_mediaPlayer.GetMediaVolume());

            _applicationController.SetContinuousPlay(_applicationController.GetPlaylistMediaPlayer(), true);

            DLL_Track playingTrack = _applicationController.GetCurrentPlaylistTrack();

            // The playing row in the main list loses its highlight while playback continues in the
            // remote window.
            if (playingTrack != null)
            {
                ListViewItem currentItem = FindPlaylistGUIItemByTrack(playingTrack);
                DeHighlightTrackListItem(currentItem, playingTrack.Listened);
            }

            UpdateTabHeadings();
            _remoteWindow.ShowDialog();

            ReturnFromRemoteGUI(_remoteWindow);
        }

		/// <summary>
		/// When fast listen is switched on, the skip-count buffer is invalidated before fast listen
		/// is enabled. The tab captions are then refreshed because the remaining-time text depends
		/// on this mode.
		/// </summary>
		private void FastListenCheckedChanged(object sender, EventArgs e)
		{
            if (FastListen.Checked)
            {
                _applicationController.InvalidateFastListenSkipCountBuffer();
            }

			_applicationController.EnableFastListen(FastListen.Checked);
            UpdateTabHeadings();
		}

		private void ClearListenedToolStripMenuItemClick(object sender, EventArgs e)
		{
			// The playlist view is rebuilt only when the controller reports that it removed
			// something.
			if (_applicationController.ClearListenedPlaylistTracks())
			{
				RebuildGUIPlaylist();
				UpdateTrackListGUIControls();
			}
		}

		private void CancelJobButtonClick(object sender, EventArgs e)
		{
            // Only a running job can be stopped. The button is disabled right away so that a
            // second click cannot mark the job again while it winds down.
            if (BackgroundJobManager.IsProcessing(false))
			{
                BackgroundJobManager.MarkToStop();
				CancelJobButton.Enabled = false;
			}
		}

		private void AboutToolStripMenuItemClick(object sender, EventArgs e)
        {
			AboutGUI win = new AboutGUI();
			win.ShowDialog();
		}

		/// <summary>
		/// Runs the startup sequence once the window is first shown. If the update check handles
		/// startup, nothing else runs. If storage needs migrating, migration starts in the
		/// background and track lists are not loaded here. Otherwise track lists are loaded, the
		/// splash screen closes, first-run setup and then either the what's-new text or an in-app
		/// message is shown, and the startup checks run last.
		/// </summary>
		private void MainGUIShown(object sender, EventArgs e)
        {
            UpdateAccountConnectionLabels();

            // Lets pending paint and status messages be processed before the update check, which
            // runs on the UI thread.
            Application.DoEvents ();

			bool handled = _applicationController.CheckForUpdates();
			
			if (handled == false)
			{
                if (_applicationController.StorageMigrationRequired())
                {
                    // The splash screen is closed before the modal message so the message is the
                    // window the user sees.
                    SplashScreen.UpdateStatus("Done");
                    SplashScreen.CloseScreen();

                    GUIHelper.ShowMessage("Storage migration", "Some of your data needs to be migrated into a new format which may take some time depending on how much data there is to migrate.\n\nPlease do not switch off your computer or shutdown Trackhunter until it has finished or you may lose some of your data permanently.", MessageType.Information, MessageButtons.OK);
                    _applicationController.StartBackgroundMigrateStorage();
                }
                else
                {
                    SplashScreen.UpdateStatus("Loading tracklists..");
                    _applicationController.LoadTrackListData();

                    SplashScreen.UpdateStatus("Done");
                    SplashScreen.CloseScreen();

                    bool runBefore = _applicationController.HasApplicationRunBefore();

                    // The setup wizard is shown only on the first run, and modally, so the later
                    // steps wait until it is closed.
                    if (runBefore == false)
                    {
                        _configWizardUI = new ConfigWizardGUI(_applicationController, true);
                        _configWizardUI.ShowDialog();
                        _configWizardUI = null;
                    }

                    string whatsNewMessage = _applicationController.GetWhatsNewText(runBefore, true);

                    // The what's-new text takes priority; an in-app message is fetched and shown
                    // only when there is no what's-new text.
                    if (string.IsNullOrEmpty(whatsNewMessage) == false)
                    {
                        WhatsNewGUI win = new WhatsNewGUI(whatsNewMessage, _applicationController.GetApplicationSettings().PreviousVersion);

                        win.ShowDialog();
                    }
                    else
                    {
                        InAppMessage inAppMessage = _applicationController.GetInAppMessage();

                        if (inAppMessage != null)
                        {
                            InAppMessageGUI iamUi = new InAppMessageGUI(_applicationController, inAppMessage);

                            iamUi.ShowDialog();
                        }
                    }

                    _applicationController.StartupChecks();
                }
			}
		}

		private void MarkAllAsListenedToolStripMenuItemClick(object sender, EventArgs e)
		{
            // Asks for confirmation first. The playlist view is rebuilt only when the controller
            // reports that it made a change.
            if (GUIHelper.ShowMessageAndGetResponse("Confirm mark all as listened", "Are you sure you want to mark all your playlist as listened?", 
                MessageType.Confirmation, MessageButtons.YesNo) == MessageResult.Yes)
            {
                if (_applicationController.MarkAllPlaylistListened(true))
                {
                    RebuildGUIPlaylist();
                }
            }
            
		}

		/// <summary>
		/// Clearing the selection when a menu closes means the next opening reads a fresh
		/// selection, not a stale one.
		/// </summary>
		private void PlaylistContextMenuStripClosed(object sender, ToolStripDropDownClosedEventArgs e)
		{
			PlaylistTrackList.SelectedItems.Clear();
		}

		private void ShortlistContextMenuStripClosed(object sender, ToolStripDropDownClosedEventArgs e)
		{
			ShortlistTrackList.SelectedItems.Clear();
		}

		// For Preload Tracks menu button
		private void TracksToolStripMenuItemDropDownOpening(object sender, EventArgs e)
		{
			// Menu states are recomputed each time the menu opens, so counts, sort check marks and
			// enabled flags reflect the current lists.
			UpdatePreloadMenuItemStatus();
            UpdateSortMenuCheckedState();

            UpdateShortlistBasedControls();

            getLatestFollowedToolStripMenuItem.Enabled = _applicationController.IsFollowingSomething();
		}


		/// <summary>
		/// Enabling is based on the rows shown in the shortlist view, not on a controller count;
		/// buying and price rechecks both need at least one row.
		/// </summary>
		private void UpdateShortlistBasedControls()
		{
			bool anyShortlistTracks = ShortlistTrackList.Items.Count > 0;

			buyShortlistToolStripMenuItem.Enabled = anyShortlistTracks;
            			
			recheckPricesToolStripMenuItem1.Enabled = anyShortlistTracks;
			RecheckPricesButton	.Enabled = anyShortlistTracks;

            BuyShortlistButton.Enabled = anyShortlistTracks;
		}

        internal delegate void UpdatePreloadMenuItemStatusCallback();

        /// <summary>
        /// Shows how many tracks in each list still lack an offline preview, plus their total in
        /// the menu. For example, 4 and 6 give "Listen Offline (4)", "Listen Offline (6)" and
        /// "Listen &amp;Offline (10 to load)", where the `&amp;` marks the menu shortcut letter. It
        /// marshals to the UI thread like `UpdateTabHeadings`.
        /// </summary>
        public void UpdatePreloadMenuItemStatus()
        {
            if (this.InvokeRequired)
            {
                Invoke(new UpdatePreloadMenuItemStatusCallback(UpdatePreloadMenuItemStatus), new object[] {});
                return;
            }

            int playlistTracksToPreload = _applicationController.GetPlaylistNonPreloadedTracksCount();
            int shortlistTracksToPreload = _applicationController.GetShortlistNonPreloadedTracksCount();

            ListenOfflinePlaylistButton.Text = "Listen Offline (" + playlistTracksToPreload + ")";
            ListenOfflineShortlistButton.Text = "Listen Offline (" + shortlistTracksToPreload + ")";

            preloadToolStripMenuItem1.Text = "Listen &Offline (" + (playlistTracksToPreload + shortlistTracksToPreload) + " to load)";
        }

        // Checks the relevant menu item for sorting the current tracklist
        public void UpdateSortMenuCheckedState()
        {
            // Every item is unchecked first, so at most one stays checked; a sort key that matches
            // no case leaves all of them unchecked.
            byTitleToolStripMenuItem.Checked = false;
            byArtistToolStripMenuItem.Checked = false;
            byLabelToolStripMenuItem.Checked = false;
            byGenreToolStripMenuItem.Checked = false;
            byReleaseDateToolStripMenuItem.Checked = false;
            byTimeAddedToolStripMenuItem.Checked = false;

            switch (_applicationController.GetCurrentTracklistSortKey())
            {
                case ("Title"):
                    byTitleToolStripMenuItem.Checked = true;
                    break;
                case ("Artist"):
                    byArtistToolStripMenuItem.Checked = true;
                    break;
                case ("PublishingLabel"):
                    byLabelToolStripMenuItem.Checked = true;
                    break;
                case ("Genres"):
                    byGenreToolStripMenuItem.Checked = true;
                    break;
                case ("ReleaseDate"):
                    byReleaseDateToolStripMenuItem.Checked = true;
                    break;
                case ("DateTimeAdded"):
                    byTimeAddedToolStripMenuItem.Checked = true;
                    break;
            }
        }

        private void RecheckPricesToolStripMenuItemClick(object sender, EventArgs e)
		{
			PerformRecheckPrices();
		}

		private void PerformRecheckPrices()
		{
			_applicationController.RecheckPrices();
		}

		private void TrackListSelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateTrackListGUIControls();
		}

		/// <summary>
		/// `Application.Exit` closes the forms, which raises `FormClosing`, so `MainGUIClosing` can
		/// still cancel the exit.
		/// </summary>
		public void ExitApplication()
		{
			Application.Exit();
		}

        public delegate void HandleApplicationExit();

        /// <summary>
        /// The window stays open whenever the controller's `CloseApplication` returns false;
        /// otherwise the tray icon goes while the window system is still there.
        /// </summary>
        private void MainGUIClosing(object sender, FormClosingEventArgs e)
        {
            if (!_applicationController.CloseApplication())
            {
                e.Cancel = true;
            }
            else
            {
                notifyIcon.Dispose();
            }
        }

		/// <summary>
		/// Advances to the next track of the active list when the play-next timer fires. The timer
		/// is turned off first so it cannot fire again while the next track is starting. The active
		/// list is read again for the shortlist check.
		/// </summary>
		private void PlayNextTrackTimerTick()
		{
            if (InvokeRequired) { BeginInvoke(new MethodInvoker(PlayNextTrackTimerTick)); return; }
            _applicationController.EnablePlayNextTrackTimer(false);
			
			if (_applicationController.GetActiveTrackList().Equals(TrackListType.Playlist))
			{
				_applicationController.PlayNextPlaylistTrack();
				UpdatePlaylistGUI();
			}
			if (_applicationController.GetActiveTrackList().Equals(TrackListType.Shortlist))
			{
				_applicationController.PlayNextShortlistTrack();
				UpdateShortlistGUI();
			}

            // While the remote window is visible, only its title bar is refreshed. The main
            // window's captions and buttons are brought up to date later, through the other update
            // paths.
            if ((_remoteWindow == null) || !_remoteWindow.Visible)
            {
                UpdateTabHeadings();
                UpdateTrackListGUIControls();
            }
            else
            {
                _remoteWindow.UpdateTitleBar ();
            }
		}

		private void NotifyUserOfUpdate()
		{
            SplashScreen.CloseScreen();

            // The message is modal and only informs the user; it does not start the download.
            GUIHelper.ShowMessage("New version available", "A new version of Trackhunter is available, Trackhunter will download the update and will need to restart to apply the changes", MessageType.Information, MessageButtons.OK);
		}

		/// <summary>
		/// Finishes the download job in a fixed order (show finished, pause, clean up) before the
		/// update is installed.
		/// </summary>
		private void DownloadUpdateFinished()
		{
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();    
            BackgroundJobManager.CleanupJob();

            _applicationController.InstallUpdate();
		}

        /// <summary>
        /// Opens settings modally and afterwards applies only what the dialog reports as changed.
        /// Fast-preview or player changes recalculate the skip buffer and reset the fast-listen
        /// interval. International changes redo geo-location and exchange rates. Format or
        /// international changes rebuild the shortlist view.
        /// </summary>
        private void GeneralToolStripMenuItemClick(object sender, EventArgs e)
        {
            using (SettingsGUI win = new SettingsGUI(_applicationController))
            {
                win.ShowDialog();

                if (win.FastPreviewSettingsChanged || win.PlayerSettingsChanged)
                {
                    _applicationController.RecalculatePlaylistSkipBuffer();

                    int fastListenDelay = _applicationController.GetFastListenSkipDelay();
    				// The delay is scaled by 1000 before it is passed on as the interval, so a delay
    				// of 5 becomes 5000.
    				_applicationController.UpdateFastListenInterval(fastListenDelay * 1000);

    				UpdateTabHeadings();
                }

                if (win.InternationalSettingsChanged)
                {
                    _applicationController.SetupGeoLocation();
                    _applicationController.RefreshExchangeRates();
                }

                if (win.MusicFormatSettingsChanged || win.InternationalSettingsChanged)
                {
                    // The shortlist rows are rebuilt because the format and international settings
                    // both feed into what those rows display.
                    RebuildGUIShortlist();
                }
            }
        }

        private void FiltersToolStripMenuItemClick(object sender, EventArgs e)
        {
            using (FiltersGUI win = new FiltersGUI(_applicationController))
            {
                win.ShowDialog();
            }
        }

        private void SourcesToolStripMenuItemClick(object sender, EventArgs e)
        {
            SourcesGUI win = new SourcesGUI(_applicationController);
            win.ShowDialog();
        }
	}
}
