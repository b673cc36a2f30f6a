/*
 * Keeps the form's playlist and shortlist views and its job progress bar in step with the
 * application controller, and turns context-menu and toolbar clicks into controller calls. Each
 * public updater can be called from any thread: it checks InvokeRequired and re-invokes itself
 * through a matching delegate, so control changes run on the UI thread. The controller owns the
 * track data and reports 1-based positions of rows to repaint, plus a 1-based cursor for the
 * current track; the Update*GUI methods turn those into ListView row indexes and apply highlight
 * colours and scrolling. Rebuild methods clear and refill a list before redrawing it, so
 * highlights land on the fresh rows. Click handlers read the tracks or filters stored in each menu
 * button's Tag, call the controller, then refresh the affected list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Core;
using APICommon.Common;
using System.Collections.Generic;
using APICommon;

namespace LantaRel
{
    public partial class MainGUI : Form
    {
        /// <summary>
        /// Linear scan that returns the first shortlist row whose Tag is a DLL_Track equal to
        /// trackToFind; rows whose Tag is not a DLL_Track are skipped, and null comes back when
        /// nothing matches.
        /// </summary>
        private ListViewItem FindShortlistGUIItemByTrack(DLL_Track trackToFind)
        {
            foreach (ListViewItem listItem in ShortlistTrackList.Items)
            {
                var track = listItem.Tag as DLL_Track;
                if ((track != null) && track.Equals(trackToFind))
                {
                    return listItem;
                }
            }
            return null;
        }

        private void AddFullListToPlaylistGUI()
        {
            // Clearing first makes the playlist view a full copy of the controller's playlist
            // array rather than an append to the rows already shown.
            PlaylistTrackList.Items.Clear();
            AddTracksToPlaylistGUI(_applicationController.GetPlaylistArray());
        }

        private void AddFullListToShortlistGUI()
        {
            // Same full refill for the shortlist: each track is added in array order, so ListView
            // row index follows array position, which the index-based redraws below rely on.
            ShortlistTrackList.Items.Clear();
            foreach (var track in _applicationController.GetShortlistArray())
            {
                AddTrackToShortlistGUI(track);
            }
        }

        public void UpdateProgressBar(int newValue)
        {
            // Clamps to the bar's current range before marshalling, because Value outside
            // Minimum..Maximum is rejected by the control; with a range of 0..100, 150 becomes 100
            // and -5 becomes 0.
            if (newValue > JobProgressBar.Maximum)
            {
                newValue = JobProgressBar.Maximum;
            }
            if (newValue < JobProgressBar.Minimum)
            {
                newValue = JobProgressBar.Minimum;
            }
            // Off the UI thread the clamped value is handed to Invoke, which waits while the UI
            // thread runs this method again; that second pass takes the else branch.
            if (InvokeRequired)
            {
                Invoke(new UpdateProgressBarCallback(UpdateProgressBar), new object[] { newValue });
            }
            else
            {
                JobProgressBar.Value = newValue;
                // Refresh repaints the bar straight away instead of waiting for a later paint
                // message.
                JobProgressBar.Refresh();
            }
        }

        public void SetProgressBarMaximum(int newValue)
        {
            if (InvokeRequired)
            {
                Invoke(new SetProgressBarMaximumCallback(SetProgressBarMaximum), new object[] { newValue });
            }
            else
            {
                // Later UpdateProgressBar calls clamp against this new maximum.
                JobProgressBar.Maximum = newValue;
            }
        }

        #region Playlist

        public void UpdatePlaylistGUI()
        {
            if (InvokeRequired)
            {
                // Returns after re-invoking so the redraw does not also run on the calling thread.
                Invoke(new UpdatePlaylistGUICallback(UpdatePlaylistGUI));
                return;
            }

            // The controller reports 1-based positions of rows whose colours need restoring; 0
            // means no row and is skipped, so position 3 is ListView row 2.
            var indexesToRedraw = _applicationController.GetPlaylistTrackItemsToRedraw();

            foreach (var index in indexesToRedraw)
            {
                if (index > 0)
                {
                    UpdateSingleGUIPlaylistItem(index - 1, UpdateTracklistItemType.UpdateItemHighlight);
                }
            }

            // The cursor uses the same 1-based scheme, with 0 meaning nothing is current. Doing
            // this after the loop leaves the current row highlighted even if its position was also
            // in the redraw list.
            if (_applicationController.GetPlaylistCursor() > 0)
            {
                UpdateSingleGUIPlaylistItem(_applicationController.GetPlaylistCursor() - 1, UpdateTracklistItemType.UpdateItemPosition);
            }

            UpdateTabHeadings();
        }

        private void UpdateSingleGUIPlaylistItem(int itemIndex, UpdateTracklistItemType updateType)
        {
            // Rows the view does not have are ignored: with 9 rows, index 9 (controller position
            // 10) returns without change. Callers here only pass values of 0 or more.
            if (itemIndex >= PlaylistTrackList.Items.Count) return;
            var listItem = PlaylistTrackList.Items[itemIndex];
            var track = listItem.Tag as DLL_Track;
            // Rows without a DLL_Track Tag are left alone, because the restored text colour
            // depends on the track's Listened flag.
            if (track != null)
            {
                if (updateType.Equals(UpdateTracklistItemType.UpdateItemPosition))
                {
                    // Position update paints the row as current, scrolls it into view, then
                    // scrolls to the row TracklistEnsureVisibleOffset further down when that row
                    // exists, so rows after the current one are shown too; near the end of the
                    // list the second scroll is skipped.
                    HighlightTrackListItem(listItem);
                    PlaylistTrackList.EnsureVisible(listItem.Index);
                    if ((listItem.Index + TracklistEnsureVisibleOffset) < PlaylistTrackList.Items.Count)
                    {
                        PlaylistTrackList.EnsureVisible(listItem.Index + TracklistEnsureVisibleOffset);
                    }
                }
                if (updateType.Equals(UpdateTracklistItemType.UpdateItemHighlight))
                {
                    // Highlight update restores normal colours, picking the listened or
                    // not-listened text colour from the track.
                    DeHighlightTrackListItem(listItem, track.Listened);
                }
            }
        }

        /// <summary>
        /// Finds rows by track ID string rather than by index and applies the update to every
        /// matching row, not only the first. BeginUpdate and EndUpdate hold off repainting while
        /// the whole list is scanned.
        /// </summary>
        private void UpdateGUIPlaylistItem(string trackId, UpdateTracklistItemType updateType)
        {
            PlaylistTrackList.BeginUpdate();
            foreach (ListViewItem listItem in PlaylistTrackList.Items)
            {
                var track = listItem.Tag as DLL_Track;
                // The key compared is StringHelper.GetTrackID of the row's track; string.Equals
                // here is ordinal and case-sensitive.
                if ((track != null) && StringHelper.GetTrackID(track).Equals(trackId))
                {
                    if (updateType.Equals(UpdateTracklistItemType.UpdateItemPosition))
                    {
                        HighlightTrackListItem(listItem);
                        PlaylistTrackList.EnsureVisible(listItem.Index);
                        if ((listItem.Index + TracklistEnsureVisibleOffset) < PlaylistTrackList.Items.Count)
                        {
                            PlaylistTrackList.EnsureVisible(listItem.Index + TracklistEnsureVisibleOffset);
                        }
                    }
                    if (updateType.Equals(UpdateTracklistItemType.UpdateItemHighlight))
                    {
                        DeHighlightTrackListItem(listItem, track.Listened);
                    }
                }
            }
            PlaylistTrackList.EndUpdate();
        }

        #endregion

        #region Shortlist

        public void UpdateShortlistGUI()
        {
            if (InvokeRequired)
            {
                // Returns after re-invoking so the redraw does not also run on the calling thread.
                Invoke(new UpdateShortlistGUICallback(UpdateShortlistGUI));
                return;
            }

            // Same 1-based scheme as the playlist: 0 entries are skipped and the rest map to
            // position minus one.
            var indexesToRedraw = _applicationController.GetShortlistTrackItemsToRedraw();

            foreach (var index in indexesToRedraw)
            {
                if (index > 0)
                {
                    UpdateSingleGUIShortlistItem(index - 1, UpdateTracklistItemType.UpdateItemHighlight);
                }
            }

            if (_applicationController.GetShortlistCursor() > 0)
            {
                UpdateSingleGUIShortlistItem(_applicationController.GetShortlistCursor() - 1, UpdateTracklistItemType.UpdateItemPosition);
            }

            // The shortlist redraw ends by refreshing shortlist-dependent controls rather than tab
            // headings.
            UpdateShortlistBasedControls();
        }

        private void UpdateSingleGUIShortlistItem(int itemIndex, UpdateTracklistItemType updateType)
        {
            if (itemIndex >= ShortlistTrackList.Items.Count) return;
            var listItem = ShortlistTrackList.Items[itemIndex];
            // The Tag is read only for the price at the end, so the row is recoloured whatever its
            // Tag holds.
            if (updateType.Equals(UpdateTracklistItemType.UpdateItemPosition))
            {
                HighlightTrackListItem(listItem);
                ShortlistTrackList.EnsureVisible(listItem.Index);
                if ((listItem.Index + TracklistEnsureVisibleOffset) < ShortlistTrackList.Items.Count)
                {
                    ShortlistTrackList.EnsureVisible(listItem.Index + TracklistEnsureVisibleOffset);
                }
            }
            if (updateType.Equals(UpdateTracklistItemType.UpdateItemHighlight))
            {
                // Restored shortlist rows always get the not-listened text colour.
                DeHighlightTrackListItem(listItem, false);
            }
            // For both update types the last column is rewritten with the controller's
            // cheapest-price string for the row's track, so every redraw of a row also refreshes
            // its price.
            listItem.SubItems[listItem.SubItems.Count - 1].Text = _applicationController.GetCheapestPriceForTrackAsString(listItem.Tag as DLL_Track);
        }

        public void RebuildGUIShortlist()
        {
            // Off the UI thread the whole rebuild is re-invoked; on it the list is refilled first
            // so UpdateShortlistGUI's index-based highlights land on the new rows.
            if (InvokeRequired)
            {
                Invoke(new RebuildGUIShortlistCallback(RebuildGUIShortlist));
            }
            else
            {
                AddFullListToShortlistGUI();
                UpdateShortlistGUI();
                UpdateTabHeadings();
            }
        }

        #endregion

        public void RebuildGUIPlaylist()
        {
            // Refilling before UpdatePlaylistGUI matters because the redraw works by row index; on
            // the old rows it would colour whichever tracks sat at those positions.
            if (InvokeRequired)
            {
                Invoke(new RebuildGUIPlaylistCallback(RebuildGUIPlaylist));
            }
            else
            {
                AddFullListToPlaylistGUI();
                UpdatePlaylistGUI();
                UpdateTabHeadings();
            }
        }

        #region Invoked

        /// <summary>
        /// These delegates give each public updater a signature it can pass to Control.Invoke when
        /// called off the UI thread.
        /// </summary>
        public delegate void UpdateProgressBarCallback(int newValue);

        public delegate void SetProgressBarMaximumCallback(int newValue);

        public delegate void UpdateProgressBarColourCallback(JobActionResult actionResult);

        public delegate void RebuildGUIShortlistCallback();

        public delegate void UpdatePlaylistGUICallback();

        public delegate void RebuildGUIPlaylistCallback();

        public delegate void UpdatePlaylistGUIItemCallback(string trackId, UpdateTracklistItemType updateType);

        public delegate void UpdateShortlistGUICallback();

        public delegate void UpdateShortlistGUIItemCallback(string trackId, UpdateTracklistItemType updateType);

        /// <summary>
        /// These return bool so the object that Invoke returns can be cast back for a caller on
        /// another thread.
        /// </summary>
        public delegate bool PlaylistIsFocussedCallback();

        public delegate bool ShortlistIsFocussedCallback();

        /// <summary>
        /// UpdateItemHighlight restores a row's normal colours; UpdateItemPosition marks it as the
        /// current track and scrolls to it.
        /// </summary>
        public enum UpdateTracklistItemType { UpdateItemHighlight, UpdateItemPosition }

        #endregion

        public void UpdateProgressBarColour(JobActionResult actionResult)
        {
            // Marshals to the UI thread like the other updaters, then picks the bar's ForeColor
            // from the job result and repaints.
            if (InvokeRequired)
            {
                Invoke(new UpdateProgressBarColourCallback(UpdateProgressBarColour), new object[] { actionResult });
            }
            else
            {
                // Error and Warning get their own colours; any other JobActionResult value uses
                // the OK colour.
                switch (actionResult)
                {
                    case JobActionResult.Error:
                        JobProgressBar.ForeColor = _progressBarErrorColour;
                        break;
                    case JobActionResult.Warning:
                        JobProgressBar.ForeColor = _progressBarWarnColour;
                        break;
                    default:
                        JobProgressBar.ForeColor = _progressBarOkColour;
                        break;
                }
                JobProgressBar.Refresh();
            }
        }

        private void HighlightTrackListItem(ListViewItem listItem)
        {
            // Every sub-item is coloured as well as the item, so all columns take the highlight;
            // text is set to white.
            listItem.BackColor = _trackHighlightColor;
            foreach (ListViewItem.ListViewSubItem subItem in listItem.SubItems)
            {
                subItem.BackColor = _trackHighlightColor;
                subItem.ForeColor = Color.White;
            }
        }

        private void DeHighlightTrackListItem(ListViewItem listItem, bool listened)
        {
            // Null rows are ignored. The same colour pair goes on the item and on every sub-item
            // so all columns match.
            if (listItem != null)
            {
                listItem.BackColor = _trackNotFocusedBackColor;
                listItem.ForeColor = listened ? _trackListenedColor : _trackNotListenedColor;
                foreach (ListViewItem.ListViewSubItem subItem in listItem.SubItems)
                {
                    subItem.BackColor = _trackNotFocusedBackColor;
                    subItem.ForeColor = listened ? _trackListenedColor : _trackNotListenedColor;
                }
            }
        }

        #region Context Menus

        /// <summary>
        /// Rebuilds the playlist context menu on each opening from the current selection. The first
        /// selected row supplies the single track behind Share, Get more by, Follow, Ignore, See it
        /// on, Find it on, Play from here and the preload check; the list of all selected rows is
        /// stored on Mark as Not listened, Clear offline preview, Remove and Add to Shortlist.
        /// </summary>
        private void PlaylistContextMenuStripOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var listItem = sender as ListViewItem;
            if (PlaylistTrackList.SelectedItems.Count > 0)
            {
                listItem = PlaylistTrackList.SelectedItems[0];
            }

            // With no row selected, selection stays null unless sender is itself a selected-item
            // collection; the bulk actions then fall back to a list holding only the single track.
            var selection = sender as ListView.SelectedListViewItemCollection;
            if (PlaylistTrackList.SelectedItems.Count > 0)
            {
                selection = PlaylistTrackList.SelectedItems;
            }

            if (listItem != null)
            {
                // Old entries are cleared so items from the previous opening do not pile up.
                PlaylistContextMenuStrip.Items.Clear();
                var track = listItem.Tag as DLL_Track;

                var tracks = new List<DLL_Track>();
                if (selection != null)
                {
                    foreach (ListViewItem item in selection)
                    {
                        tracks.Add(item.Tag as DLL_Track);
                    }
                }
                else
                {
                    tracks.Add(track);
                }

                // If the first row's Tag is not a DLL_Track, the menu holds only Cancel.
                if (track != null)
                {
                    var shareButton = new ToolStripButton { Text = @"Share", AutoSize = true, Tag = track };
                    shareButton.Click += ShareMenuButtonClick;
                    PlaylistContextMenuStrip.Items.Add(shareButton);

                    var getMoreByMenu = new ToolStripMenuItem { Text = @"Get more by" };
                    PlaylistContextMenuStrip.Items.Add(getMoreByMenu);
                    if (!String.IsNullOrEmpty(track.Artist))
                    {
                        var moreByArtistButton = new ToolStripButton { Text = "Artist \"" + track.Artist + "\"", Tag = track };
                        moreByArtistButton.Click += GetMoreByArtistMenuButtonClick;
                        getMoreByMenu.DropDownItems.Add(moreByArtistButton);
                    }
                    // Get more by label is offered only for a non-empty label that is not one of
                    // the two names listed here.
                    if (!String.IsNullOrEmpty(track.PublishingLabel) && !track.PublishingLabel.Equals("Direct from artist") && !track.PublishingLabel.Equals("Soundcloud"))
                    {
                        var moreByLabelButton = new ToolStripButton { Text = "Label \"" + track.PublishingLabel + "\"", Tag = track };
                        moreByLabelButton.Click += GetMoreByLabelMenuButtonClick;
                        getMoreByMenu.DropDownItems.Add(moreByLabelButton);
                    }

                    var dummyButton = new ToolStripButton { Text = @"DummyButton", Visible = false };
                    getMoreByMenu.DropDownItems.Add(dummyButton);

                    // Follow entries carry include filters matching on "contains" for artist,
                    // remixer and label; a click goes to IncludeFilterMenuButtonClick with the
                    // filter from the Tag.
                    var filterMenu = new ToolStripMenuItem { Text = @"Follow" };
                    PlaylistContextMenuStrip.Items.Add(filterMenu);
                    if (!String.IsNullOrEmpty(track.Artist))
                    {
                        var artistFilter = new DLL_Filter("artist", "include", track.Artist, "contains");
                        var artistFilterButton = new ToolStripButton { Text = "Artist \"" + track.Artist + "\"", Tag = artistFilter };
                        artistFilterButton.Click += IncludeFilterMenuButtonClick;
                        filterMenu.DropDownItems.Add(artistFilterButton);
                    }
                    if (!String.IsNullOrEmpty(track.Remixer))
                    {
                        var remixerFilter = new DLL_Filter("remixer", "include", track.Remixer, "contains");
                        var remixerFilterButton = new ToolStripButton { Text = "Remixer \"" + track.Remixer + "\"", Tag = remixerFilter };
                        remixerFilterButton.Click += IncludeFilterMenuButtonClick;
                        filterMenu.DropDownItems.Add(remixerFilterButton);
                    }
                    if (!String.IsNullOrEmpty(track.PublishingLabel))
                    {
                        var labelFilter = new DLL_Filter("label", "include", track.PublishingLabel, "contains");
                        var labelIncludeFilterButton = new ToolStripButton { Text = "Label \"" + track.PublishingLabel + "\"", Tag = labelFilter };
                        labelIncludeFilterButton.Click += IncludeFilterMenuButtonClick;
                        filterMenu.DropDownItems.Add(labelIncludeFilterButton);
                    }

                    dummyButton = new ToolStripButton { Text = "DummyButton", Visible = false };
                    filterMenu.DropDownItems.Add(dummyButton);

                    var unfilterMenu = new ToolStripMenuItem { Text = @"Ignore" };
                    PlaylistContextMenuStrip.Items.Add(unfilterMenu);

                    // Ignore entries carry exclude filters. Each label ends with the result of
                    // FilterManager.TestFilter run against the current playlist array, shown in
                    // parentheses, so that value is visible before the filter is added.
                    if (!String.IsNullOrEmpty(track.Artist))
                    {
                        var artistFilter = new DLL_Filter("artist", "exclude", track.Artist, "contains");
                        var artistFilterButton = new ToolStripButton { Text = "Artist \"" + track.Artist + "\" (" + FilterManager.TestFilter(artistFilter, _applicationController.GetPlaylistArray()) + ")", Tag = artistFilter };
                        artistFilterButton.Click += ExcludeFilterMenuButtonClick;
                        unfilterMenu.DropDownItems.Add(artistFilterButton);
                    }

                    if (!String.IsNullOrEmpty(track.Remixer))
                    {
                        var remixerFilter = new DLL_Filter("remixer", "exclude", track.Remixer, "contains");
                        var remixerFilterButton = new ToolStripButton { Text = "Remixer \"" + track.Remixer + "\" (" + FilterManager.TestFilter(remixerFilter, _applicationController.GetPlaylistArray()) + ")", Tag = remixerFilter };
                        remixerFilterButton.Click += ExcludeFilterMenuButtonClick;
                        unfilterMenu.DropDownItems.Add(remixerFilterButton);
                    }
                    if (!String.IsNullOrEmpty(track.PublishingLabel))
                    {
                        var labelFilter = new DLL_Filter("label", "exclude", track.PublishingLabel, "contains");
                        var labelFilterButton = new ToolStripButton { Text = "Label \"" + track.PublishingLabel + "\" (" + FilterManager.TestFilter(labelFilter, _applicationController.GetPlaylistArray()) + ")", Tag = labelFilter };
                        labelFilterButton.Click += ExcludeFilterMenuButtonClick;
                        unfilterMenu.DropDownItems.Add(labelFilterButton);
                    }

                    // Genre exclusions get one entry per genre of the track and use the "is only"
                    // match type instead of "contains".
                    if (track.Genres.Count > 0)
                    {
                        foreach (string genre in track.Genres)
                        {
                            var genreFilter = new DLL_Filter("genre", "exclude", genre, "is only");
                            var genreExcludeFilterButton = new ToolStripButton { Text = "Genre \"" + genre + "\" (" + FilterManager.TestFilter(genreFilter, _applicationController.GetPlaylistArray()) + ")", Tag = genreFilter };
                            genreExcludeFilterButton.Click += ExcludeFilterMenuButtonClick;
                            unfilterMenu.DropDownItems.Add(genreExcludeFilterButton);
                        }
                    }

                    unfilterMenu.DropDownItems.Add(new ToolStripButton { Text = "DummyButton", Visible = false });

                    var seeItOnMenu = new ToolStripMenuItem { Text = @"See it on" };
                    PlaylistContextMenuStrip.Items.Add(seeItOnMenu);
                    // See it on lists one entry per source of the track, with the URL built by the
                    // controller in the Tag; when Sources is null the submenu stays empty.
                    if (track.Sources != null)
                    {
                        foreach (var source in track.Sources)
                        {
                            var seeItOnButton = new ToolStripButton { Text = source.Source, Tag = _applicationController.BuildSeeItOnURL(source) };
                            seeItOnButton.Click += SeeItOnMenuButtonClick;
                            seeItOnMenu.DropDownItems.Add(seeItOnButton);
                        }
                        seeItOnMenu.DropDownItems.Add(new ToolStripButton { Text = "DummyButton", Visible = false });
                    }

                    var findItOnMenu = new ToolStripMenuItem { Text = @"Find it on", AutoSize = true };
                    PlaylistContextMenuStrip.Items.Add(findItOnMenu);
                    // Find it on order: custom links 0 and 1, then each find-friendly datasource,
                    // then the remaining custom links from index 2 on. Indexes 0 and 1 are read
                    // directly, so this block needs at least two custom links. Every entry shares
                    // SeeItOnMenuButtonClick, with its URL in the Tag.
                    if (track.Sources != null)
                    {
                        var findItOnButton = new ToolStripButton { Text = _applicationController.GetCustomFindItOnLinks()[0].Label, Tag = _applicationController.GetCustomFindItOnLinks()[0].GetURL(track) };
                        findItOnButton.Click += SeeItOnMenuButtonClick;
                        findItOnMenu.DropDownItems.Add(findItOnButton);

                        findItOnButton = new ToolStripButton { Text = _applicationController.GetCustomFindItOnLinks()[1].Label, Tag = _applicationController.GetCustomFindItOnLinks()[1].GetURL(track) };
                        findItOnButton.Click += SeeItOnMenuButtonClick;
                        findItOnMenu.DropDownItems.Add(findItOnButton);

                        foreach (var trackDatasource in _applicationController.GetFindFriendlyDatasources())
                        {
                            findItOnButton = new ToolStripButton() { Text = trackDatasource.GetName(), Width = 80, AutoSize = true, Tag = trackDatasource.BuildFindItOnURL(track) };
                            findItOnButton.Click += SeeItOnMenuButtonClick;
                            findItOnMenu.DropDownItems.Add(findItOnButton);
                        }

                        for (int i = 2; i < _applicationController.GetCustomFindItOnLinks().Length; i++)
                        {
                            findItOnButton = new ToolStripButton { Text = _applicationController.GetCustomFindItOnLinks()[i].Label, Tag = _applicationController.GetCustomFindItOnLinks()[i].GetURL(track) };
                            findItOnButton.Click += SeeItOnMenuButtonClick;
                            findItOnMenu.DropDownItems.Add(findItOnButton);
                        }
                    }

                    var playButton = new ToolStripButton { Text = @"Play from here", Tag = track };
                    playButton.Click += PlayMenuButtonClick;
                    PlaylistContextMenuStrip.Items.Add(playButton);

                    var markUnlistenedButton = new ToolStripButton { Text = @"Mark as Not listened", Tag = tracks };
                    markUnlistenedButton.Click += MarkUnlistenedMenuButtonClick;
                    PlaylistContextMenuStrip.Items.Add(markUnlistenedButton);

                    var clearPreloadButton = new ToolStripButton { Text = @"Clear offline preview", Tag = tracks };
                    clearPreloadButton.Click += ClearPreloadMenuButtonClick;
                    // The enabled state follows only the first row's track, while the Tag holds
                    // the whole selection.
                    if (!track.IsPreloaded())
                    {
                        clearPreloadButton.Enabled = false;
                    }
                    PlaylistContextMenuStrip.Items.Add(clearPreloadButton);

                    var removeButton = new ToolStripButton { Text = @"Remove", AutoSize = true, Tag = tracks };
                    removeButton.Click += RemovePlaylistTrackMenuButtonClick;
                    PlaylistContextMenuStrip.Items.Add(removeButton);

                    var shortlistButton = new ToolStripButton { Text = @"Add to Shortlist", Tag = tracks };
                    shortlistButton.Click += LikeMenuButtonClick;
                    PlaylistContextMenuStrip.Items.Add(shortlistButton);
                }
                // Cancel has no click handler attached.
                var cancel = new ToolStripButton { Text = @"Cancel" };
                PlaylistContextMenuStrip.Items.Add(cancel);
            }
            else
            {
                // Cancelling the event stops the menu from showing when there is no row to act on.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// One track goes through the single-track call and several through the list call, both
        /// with the same two true flags; a missing or empty list does nothing.
        /// </summary>
        private void RemovePlaylistTrackMenuButtonClick(object sender, EventArgs e)
        {
            var menuButton = sender as ToolStripButton;
            if (menuButton != null)
            {
                var tracks = (menuButton.Tag as List<DLL_Track>);
                if (tracks != null && tracks.Count > 0)
                {
                    if (tracks.Count == 1)
                    {
                        _applicationController.RemoveTrackFromPlaylist(tracks[0], true, true);
                    }
                    else
                    {
                        _applicationController.RemoveTracksFromPlaylist(tracks, true, true);
                    }
                }
            }
        }

        private void MarkUnlistenedMenuButtonClick(object sender, EventArgs e)
        {
            var menuButton = sender as ToolStripButton;
            if (menuButton != null)
            {
                var tracks = (menuButton.Tag as List<DLL_Track>);
                if (tracks != null && tracks.Count > 0)
                {
                    // The controller is updated before rows are recoloured, so each row's Listened
                    // flag is read after the change; each track is then found by ID across all
                    // playlist rows.
                    _applicationController.MarkPlaylistTracksAsNotListened(tracks, true);
                    foreach (DLL_Track track in tracks)
                    {
                        UpdateGUIPlaylistItem(StringHelper.GetTrackID(track), UpdateTracklistItemType.UpdateItemHighlight);
                    }
                }
            }
        }

        private void ClearPreloadMenuButtonClick(object sender, EventArgs e)
        {
            var menuButton = sender as ToolStripButton;
            if (menuButton != null)
            {
                var tracks = (menuButton.Tag as List<DLL_Track>);
                if (tracks != null && tracks.Count > 0)
                {
                    _applicationController.ClearPreloads(tracks);
                }
            }
        }

        /// <summary>
        /// Plays from the track in the Tag, then refreshes rows, tab headings and list controls;
        /// the selection is cleared even when sender is not a button.
        /// </summary>
        private void PlayMenuButtonClick(object sender, EventArgs e)
        {
            var menuButton = sender as ToolStripButton;

            if (menuButton != null)
            {
                var track = menuButton.Tag as DLL_Track;

                _applicationController.PlayFromPlaylistTrack(track);
                UpdatePlaylistGUI();
                UpdateTabHeadings();
                UpdateTrackListGUIControls();
            }

            PlaylistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// Each track is liked one at a time with the flag set; an empty list likes nothing. The
        /// selection is cleared in every case.
        /// </summary>
        private void LikeMenuButtonClick(object sender, EventArgs e)
        {
            var menuButton = sender as ToolStripButton;
            if (menuButton != null)
            {
                var tracks = (menuButton.Tag as List<DLL_Track>);
                if (tracks != null)
                {
                    foreach (DLL_Track track in tracks)
                    {
                        _applicationController.LikePlaylistTrack(track, true);
                    }
                }
            }
            PlaylistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// Nothing happens while BackgroundJobManager.IsProcessing(true) reports a running job.
        /// Exclude filters go through AddFilterAndFilterPlaylist, then the whole playlist view is
        /// rebuilt from the controller's array.
        /// </summary>
        private void ExcludeFilterMenuButtonClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                var menuButton = sender as ToolStripButton;
                if (menuButton != null)
                {
                    var filter = menuButton.Tag as DLL_Filter;
                    _applicationController.AddFilterAndFilterPlaylist(filter);
                    RebuildGUIPlaylist();
                }
            }
            PlaylistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// Include filters use AddFilter only, without the filter-playlist step, and still rebuild
        /// the view; the same background-job guard and selection clearing apply.
        /// </summary>
        private void IncludeFilterMenuButtonClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                var menuButton = sender as ToolStripButton;
                if (menuButton != null)
                {
                    var filter = menuButton.Tag as DLL_Filter;
                    _applicationController.AddFilter(filter);
                    RebuildGUIPlaylist();
                }
            }
            PlaylistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// From another thread the check runs on the UI thread and Invoke's object result is
        /// unboxed. True only when the selected tab is the page keyed "PlaylistTab".
        /// </summary>
        private bool PlaylistIsFocussed()
        {
            if (InvokeRequired)
            {
                return (Boolean)Invoke(new PlaylistIsFocussedCallback(PlaylistIsFocussed));
            }
            return (TrackListTabs.SelectedTab == TrackListTabs.TabPages["PlaylistTab"]);
        }

        /// <summary>
        /// Same pattern as PlaylistIsFocussed, keyed on "ShortlistTab".
        /// </summary>
        private bool ShortlistIsFocussed()
        {
            if (InvokeRequired)
            {
                return (Boolean)Invoke(new ShortlistIsFocussedCallback(ShortlistIsFocussed));
            }
            return (TrackListTabs.SelectedTab == TrackListTabs.TabPages["ShortlistTab"]);
        }

        /// <summary>
        /// Returns the track of the first selected row in the chosen list, or null when nothing is
        /// selected, the Tag is not a DLL_Track, or the list type is neither playlist nor
        /// shortlist.
        /// </summary>
        private DLL_Track GetTrackFromSelectedTrackListItem(TrackListType trackListType)
        {
            switch (trackListType)
            {
                case TrackListType.Playlist:
                    if (PlaylistTrackList.SelectedItems.Count > 0)
                    {
                        var item = PlaylistTrackList.SelectedItems[0];
                        return item.Tag as DLL_Track;
                    }
                    break;
                case TrackListType.Shortlist:
                    if (ShortlistTrackList.SelectedItems.Count > 0)
                    {
                        var item = ShortlistTrackList.SelectedItems[0];
                        return item.Tag as DLL_Track;
                    }
                    break;
                default:
                    break;
            }
            return null;
        }

        //Global controls

        private void NextPlayButtonClick(object sender, EventArgs e)
        {
            // Ignored while the controller is still skipping. The fast-listen timer is stopped
            // before the track changes and reset afterwards. Each tab branch plays the selected
            // row if there is one and clears the selection, otherwise advances to the next track,
            // then redraws that list.
            if (!_applicationController.IsSkippingCurrentTrack())
            {
                _applicationController.StopFastListenTimer();
                if (PlaylistIsFocussed())
                {
                    DLL_Track nextTrack = GetTrackFromSelectedTrackListItem(TrackListType.Playlist);
                    if (nextTrack != null)
                    {
                        _applicationController.PlayFromPlaylistTrack(nextTrack);
                        PlaylistTrackList.SelectedItems.Clear();
                    }
                    else
                    {
                        _applicationController.PlayNextPlaylistTrack();
                    }
                    UpdatePlaylistGUI();
                }
                if (ShortlistIsFocussed())
                {
                    DLL_Track nextTrack = GetTrackFromSelectedTrackListItem(TrackListType.Shortlist);
                    if (nextTrack != null)
                    {
                        _applicationController.PlayFromShortlistTrack(nextTrack);
                        ShortlistTrackList.SelectedItems.Clear();
                    }
                    else
                    {
                        _applicationController.PlayNextShortlistTrack();
                    }
                    UpdateShortlistGUI();
                }
                _applicationController.ResetFastListenTimer();
                UpdateTabHeadings();
                UpdateTrackListGUIControls();
            }
        }

        private void PreviousButtonClick(object sender, EventArgs e)
        {
            // Same guard and timer handling as Next, but it always steps back in the focused list
            // and ignores any selection; tab headings are not refreshed here.
            if (!_applicationController.IsSkippingCurrentTrack())
            {
                _applicationController.StopFastListenTimer();
                if (PlaylistIsFocussed())
                {
                    _applicationController.PlayPreviousPlaylistTrack();
                    UpdatePlaylistGUI();
                }
                if (ShortlistIsFocussed())
                {
                    _applicationController.PlayPreviousShortlistTrack();
                    UpdateShortlistGUI();
                }
                _applicationController.ResetFastListenTimer();
                UpdateTrackListGUIControls();
            }
        }

        /// <summary>
        /// Acts on the selected rows when any are selected, otherwise on the controller's current
        /// track for the focused tab.
        /// </summary>
        private void LikeRemoveButtonClick(object sender, EventArgs e)
        {
            // The like button adds stuff to the shortlist
            if (PlaylistIsFocussed())
            {
                if (PlaylistTrackList.SelectedItems.Count > 0)
                {
                    foreach (ListViewItem listItem in PlaylistTrackList.SelectedItems)
                    {
                        _applicationController.LikePlaylistTrack(listItem.Tag as DLL_Track, true);
                    }
                }
                else
                {
                    _applicationController.LikeCurrentPlaylistTrack();
                }
            }
            // The remove button removes shortlist items
            if (ShortlistIsFocussed())
            {
                if (ShortlistTrackList.SelectedItems.Count > 0)
                {
                    var tracksToRemove = new List<DLL_Track>();
                    foreach (ListViewItem listItem in ShortlistTrackList.SelectedItems)
                    {
                        tracksToRemove.Add(listItem.Tag as DLL_Track);
                    }
                    // A single selection uses RemoveTrackFromShortlist with false as its second
                    // argument, several use RemoveTracksFromShortlist with true, and the
                    // no-selection path also passes false.
                    if (tracksToRemove.Count == 1)
                    {
                        _applicationController.RemoveTrackFromShortlist(tracksToRemove[0], false, true);
                    }
                    else
                    {
                        _applicationController.RemoveTracksFromShortlist(tracksToRemove, true, true);
                    }
                }
                else
                {
                    _applicationController.RemoveTrackFromShortlist(_applicationController.GetCurrentShortlistTrack(), false, true);
                }
            }
        }

        #endregion
    }
}
