using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Core;
using Core.SyncLogic;
using Core.WebDialog;
using LantaRel.ShoppingCart;

namespace LantaRel
{
    public partial class MainGUI : Form
    {
        #region Callbacks

        public delegate void ClearPlaylistGUICallback();

        public delegate void ClearShortlistGUICallback();

        public delegate void UpdateGUIForPlaylistTrackRemovedCallback(APICommon.Common.DLL_Track trackRemoved);

        public delegate void UpdateGUIForPlaylistTracksRemovedCallback(
            List<APICommon.Common.DLL_Track> tracksRemoved);

        public delegate void UpdateGUIForShortlistTrackRemovedCallback(APICommon.Common.DLL_Track trackRemoved);

        public delegate void UpdateGUIForTrackLikedCallback(APICommon.Common.DLL_Track trackLiked);

        public delegate void UpdateAccountConnectionLabelsCallback();

        #endregion

        #region GUI management methods

        /// <summary>
        /// Called from the application controller when the playlist is
        /// cleared so that we can effect a GUI requested by another thread
        /// </summary>
        private void ClearPlaylistGUI()
        {
            // The controller may call this from a worker thread. Invoke marshals the call onto the
            // UI thread and blocks the caller until the list is cleared.
            if (InvokeRequired)
            {
                Invoke(new ClearPlaylistGUICallback(ClearPlaylistGUI));
            }
            else
            {
                PlaylistTrackList.Items.Clear();
            }
        }

        /// <summary>
        /// Called from the application controller when the shortlist is
        /// cleared so that we can effect a GUI requested by another thread
        /// </summary>
        private void ClearShortlistGUI()
        {
            // This uses the same UI-thread marshalling as ClearPlaylistGUI. The caller waits until
            // the shortlist is empty.
            if (InvokeRequired)
            {
                Invoke(new ClearShortlistGUICallback(ClearShortlistGUI));
            }
            else
            {
                ShortlistTrackList.Items.Clear();
            }
        }

        /// <summary>
        /// Sort playlist tracks by title
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ByTitleToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Sorting is refused while a background job runs, so the lists are never cleared and
            // refilled while a job is still changing them.
            if (!BackgroundJobManager.IsProcessing(true))
            {
                // Both lists are emptied here, and the controller is asked to sort both track
                // lists, not just the playlist.
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("Title", "asc");
            }
        }

        /// <summary>
        /// Sort playlist tracks by artist
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ByArtistToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("Artist", "asc");
            }
        }

        /// <summary>
        /// Sort playlist tracks by label column
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ByLabelToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("PublishingLabel", "asc");
            }
        }

        /// <summary>
        /// Sort playlist tracks by genre
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ByGenreToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("Genres", "asc");
            }
        }

        /// <summary>
        /// Sort playlist tracks by release date
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ByReleaseDateToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("ReleaseDate", "asc");
            }
        }

        /// <summary>
        /// Sort playlist tracks by time added to Trackhunter
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ByTimeAddedToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("DateTimeAdded", "asc");
            }
        }

        #endregion

        #region Social media methods

        /// <summary>
        /// Share a track via facebook
        /// </summary>
        /// <param name="trackToShare"></param>
        private void ShareTrackOnFacebook(APICommon.Common.DLL_Track trackToShare)
        {
            _applicationController.ShareTrackOnFacebook(trackToShare);
        }

        /// <summary>
        /// Method used to update 'You are Connected As...' labels
        /// </summary>
        private void UpdateAccountConnectionLabels()
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateAccountConnectionLabelsCallback(UpdateAccountConnectionLabels));
            }
            else
            {
                // The name is always written. The avatar is only loaded when the controller
                // returns the path of an existing file; otherwise the picture is cleared.
                AccountConnectionFriendlyName.Text = _applicationController.GetAutoSyncProfileFriendlyName();

                if (File.Exists(_applicationController.GetAutoSyncProfileAvatar()))
                {
                    using (var fileStream = new FileStream(_applicationController.GetAutoSyncProfileAvatar(), FileMode.Open,
                                                           FileAccess.Read))
                    using (var avatar = Image.FromStream(fileStream))
                    {
                        AccountConnectionAvatar.Image = new Bitmap(avatar);
                    }
                }
                else
                {
                    AccountConnectionAvatar.Image = null;
                }
            }
        }

        /// <summary>
        /// Open the users browser on the Trackhunter Facebook fan page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DiscussTrackhunterOnFacebookToolStripMenuItemClick(object sender, EventArgs e)
        {
            NetworkHelper.OpenURLInBrowser(_applicationController.GetFacebookTrackhunterFanPageUrl());
        }

        #endregion
        #region GUI event handlers

        /// <summary>
        /// User double clicked on a playlist track, so play it immediately
        /// </summary>
        /// <param name="sender"></param>
        private void PlaylistTrackListDoubleClick(object sender, EventArgs e)
        {
            if (PlaylistTrackList.SelectedItems.Count > 0)
            {
                var track = (APICommon.Common.DLL_Track)PlaylistTrackList.SelectedItems[0].Tag;
                _applicationController.PlayFromPlaylistTrack(track);

                UpdatePlaylistGUI();
                UpdateTrackListGUIControls();
            }

            // Selection is cleared even when nothing was selected, so a double click never leaves
            // a highlighted row behind.
            PlaylistTrackList.SelectedItems.Clear();
        }

        private void ShortlistTrackListDoubleClick(object sender, EventArgs e)
        {
            if (ShortlistTrackList.SelectedItems.Count > 0)
            {
                // Only the first selected row is played.
                var track = (APICommon.Common.DLL_Track)ShortlistTrackList.SelectedItems[0].Tag;
                _applicationController.PlayFromShortlistTrack(track);

                UpdateShortlistGUI();
                UpdateTrackListGUIControls();
            }

            ShortlistTrackList.SelectedItems.Clear();
        }

        #endregion

        #region Help related methods

        /// <summary>
        /// Fired when the main GUi is resized, allows auto scaling of columns and making sure playlist selection is visible
        /// </summary>
        private void MainGUISizeChanged(object sender, EventArgs e)
        {
            AlignPlaylistColumnsToFit();
            AlignShortlistColumnsToFit();

            // Scrolling is skipped while minimized. Columns are still realigned for every size
            // change.
            if (!WindowState.Equals(FormWindowState.Minimized))
            {
                EnsurePlayingTrackIsVisible();
            }
        }

        /// <summary>
        /// Create an app report that can be sent to Trackhunter support staff
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CreateAppReportToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                var reportResult = _applicationController.SendApplicationReport();

                if (reportResult.Successful)
                    GUIHelper.ShowUnboundMessage("Trackhunter application report",
                                                 "Application data has been collected and a report sent to Trackhunter support, thank you.\n" +
                                                 "\n" + "Someone will investigate it as quickly as possible.",
                                                 MessageType.Info, MessageButtons.OK);
                else
                    GUIHelper.ShowUnboundMessage("Trackhunter application report",
                                                 "Failed sending application report\n" + reportResult.Message,
                                                 MessageType.Error, MessageButtons.OK);
            }
        }

        /// <summary>
        /// The 'debugging' menu item that can be used to gather extra information when performing support ie, a bit over the top for normal
        /// day to day use
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DebugModeToolStripMenuItemClick(object sender, EventArgs e)
        {
            // This flips the controller's current debugging state. The menu check is refreshed
            // when the Help menu next opens.
            _applicationController.SetDebugging(!_applicationController.DebuggingModeEnabled());
        }

        #endregion
        #region GUI controller message methods

        /// <summary>
        /// Delegate to perform the actual message display and hand back the response, this is mostly used in cases where the applicationController
        /// needs to get a message response to a dialog
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="messageType"></param>
        /// <param name="messageButtons"></param>
        /// <returns></returns>
        public delegate MessageResult HandleGUIMessageCallback(string title, string message,
                                                               MessageType messageType, MessageButtons messageButtons);

        /// <summary>
        /// Implementation of message method, invokes delegate if required, otherwise cals message method
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="messageType"></param>
        /// <param name="messageButtons"></param>
        /// <returns></returns>
        public MessageResult HandleGUIMessage(string title, string message, MessageType messageType,
                                              MessageButtons messageButtons)
        {
            // The result has to travel back to the calling thread, so the synchronous Invoke is
            // used and its object return value is cast back to MessageResult.
            if (InvokeRequired)
            {
                // Invoke wraps the arguments in an object array that must match the delegate's
                // parameter order: title, message, type, buttons.
                return (MessageResult) Invoke(new HandleGUIMessageCallback(HandleGUIMessage), new object[] {title, message, messageType, messageButtons});
            }
            return GUIHelper.ShowMessageAndGetResponse(title, message, messageType, messageButtons);
        }

        /// <summary>
        /// Delegate to perform the actual web dialog display
        /// </summary>
        /// <param name="webDialogSpec"></param>
        /// <returns></returns>
        public delegate void HandleOpenDialogEventCallback(WebDialogSpec webDialogSpec);

        /// <summary>
        /// Implementation of web dialog open method, invokes delegate if required, otherwise cals dialog open method
        /// </summary>
        /// <param name="webDialogSpec"></param>
        /// <returns></returns>
        public void HandleOpenWebDialogEvent(WebDialogSpec webDialogSpec)
        {
            // The dialog must be created and shown modally on the UI thread. The return stops a
            // worker-thread caller from also building a second dialog.
            if (InvokeRequired)
            {
                Invoke(new HandleOpenDialogEventCallback(HandleOpenWebDialogEvent), new object[] {webDialogSpec});
                return;
            }

            var webDialogGUi = new WebDialogGUI(_applicationController, webDialogSpec);
            webDialogGUi.ShowDialog();
        }

        #endregion

        #region GUI Notification Messages

        /// <summary>
        /// Delegate to perform the actual message display and hand back the response, this is mostly used in cases where the applicationController
        /// needs to get a message response to a dialog
        /// </summary>
        /// <param name="messageType"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public delegate void HandleGUINotificationMessageCallback(NotificationMessage messageType, string message);

        /// <summary>
        /// Implementation of message method, invokes delegate if required, otherwise cals message method
        /// </summary>
        /// <param name="messageType"></param>
        /// <param name="message"></param>
        public void HandleGUINotificationMessage(NotificationMessage messageType, string message)
        {
            // The messageType value is passed through Invoke but is not used when the notification
            // is shown.
            if (InvokeRequired)
            {
                Invoke(new HandleGUINotificationMessageCallback(HandleGUINotificationMessage), new object[] {messageType, message});
                return;
            }

            ShowNotificationMessage(message);
        }

        /// <summary>
        /// Pop up a notification message
        /// </summary>
        /// <param name="message"></param>
        private void ShowNotificationMessage(string message)
        {
            // Any failure here is written to the console and swallowed, so a notification can
            // never break the caller.
            try
            {
                var shortMessage = message;
                // NotifyIcon.Text throws when given more than 63 characters. For example, a
                // 100-character message sets Text to its first 63 characters, while the balloon
                // still shows all 100.
                if (message.Length > 63)
                {
                    shortMessage = message.Substring(0, 63);
                }

                notifyIcon.Icon = Icon;
                notifyIcon.Text = shortMessage;
                notifyIcon.Visible = true;
                notifyIcon.BalloonTipTitle = @"Trackhunter";
                notifyIcon.BalloonTipText = message;
                notifyIcon.ShowBalloonTip(100);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        #endregion

        #region Application controller update Gui

        /// <summary>
        /// Called when the application controller is about to exit . . . part of the handshake process
        /// </summary>
        public void UpdateGUIForApplicationExit()
        {
            BeginInvoke(new MethodInvoker(ExitApplication));
        }

        /// <summary>
        /// Update progress bar during cleanup
        /// </summary>
        public void UpdateGUIForApplicationCleanupProgress(int progress, JobActionResult actionResult)
        {
            // Cleanup progress arrives without InvokeRequired marshalling. DoEvents pumps pending
            // window messages so the progress bar repaints during exit.
            Application.DoEvents();

            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);
        }

        /// <summary>
        /// This is fired when the playlist has been updates, so we tell the playlist GUI to repaint
        /// </summary>
        public void UpdateGUIForPlaylistTrackRemoved(APICommon.Common.DLL_Track trackRemoved)
        {
            // A single removed track is taken off the playlist view before the remaining rows and
            // the tab counts are refreshed.
            if (InvokeRequired)
            {
                Invoke(new UpdateGUIForPlaylistTrackRemovedCallback(UpdateGUIForPlaylistTrackRemoved), new object[] {trackRemoved});
            }
            else
            {
                RemoveTrackFromPlayListGUI(trackRemoved);
                UpdatePlaylistGUI();
                UpdateTabHeadings();
            }
        }

        /// <summary>
        /// This is fired when a big number of updates have been updates, so we tell the playlist GUI to repaint
        /// </summary>
        public void UpdateGUIForPlaylistTracksRemoved(List<APICommon.Common.DLL_Track> tracksRemoved)
        {
            // This is the batch form of the single-track removal. The whole list is passed in one
            // Invoke rather than one cross-thread call per track.
            if (InvokeRequired)
            {
                Invoke(new UpdateGUIForPlaylistTracksRemovedCallback(UpdateGUIForPlaylistTracksRemoved), new object[] {tracksRemoved});
            }
            else
            {
                RemoveTracksFromPlayListGUI(tracksRemoved);
                UpdatePlaylistGUI();
                UpdateTabHeadings();
            }
        }

        /// <summary>
        /// This is fired when a track has been removed from the shortlist, need to repaint GUI and update tab headings and titles
        /// </summary>
        public void UpdateGUIForShortlistTrackRemoved(APICommon.Common.DLL_Track trackRemoved)
        {
            // Removing from the shortlist also changes the buy/recheck controls and the preload
            // menu state, so those are refreshed too.
            if (InvokeRequired)
            {
                Invoke(new UpdateGUIForShortlistTrackRemovedCallback(UpdateGUIForShortlistTrackRemoved), new object[] {trackRemoved});
            }
            else
            {
                RemoveTrackFromShortListGUI(trackRemoved);
                UpdateShortlistGUI();
                UpdateTabHeadings();
                UpdateShortlistBasedControls();
                UpdatePreloadMenuItemStatus();
            }
        }

        /// <summary>
        /// This is fired when a track has been liked (eg via 'pressing no' for a track in the playlist) need to repaint tabs 
        /// and titles
        /// </summary>
        public void UpdateGUIForTrackLiked(APICommon.Common.DLL_Track trackLiked)
        {
            // A liked track is added to the shortlist view. Columns are realigned because the new
            // row may be wider than the current layout.
            if (InvokeRequired)
            {
                Invoke(new UpdateGUIForTrackLikedCallback(UpdateGUIForTrackLiked), new object[] {trackLiked});
            }
            else
            {
                AddTrackToShortlistGUI(trackLiked);

                UpdateTabHeadings();
                AlignShortlistColumnsToFit();
                UpdateShortlistBasedControls();
                UpdatePreloadMenuItemStatus();
            }
        }

        #endregion

        #region Playlist track update progress

        /// <summary>
        /// Update progress bar while rechecking prices
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="actionResult"></param>
        public void UpdateGUIForRecheckPricesProgress(int progress, JobActionResult actionResult)
        {
            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);
            // The shortlist is only rebuilt once the price check reports Success, so failed or
            // partial runs leave the current rows as they are.
            if (actionResult == JobActionResult.Success)
            {
                RebuildGUIShortlist();
            }
        }

        #endregion

        #region Preload / download progress

        /// <summary>
        /// Update progress bar during track preload
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="actionResult"></param>
        public void UpdateGUIForPreloadProgress(int progress, JobActionResult actionResult)
        {
            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);

            UpdatePreloadMenuItemStatus();
        }

        public void UpdateGUIForPlaylistTrackUpdateProgress(int progress, JobActionResult actionResult)
        {
            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);
        }

        #endregion

        #region Job Label

        /// <summary>
        /// Update the background job label
        /// </summary>
        /// <param name="jobLabel"></param>
        public void UpdateGUIJobLabel(string jobLabel)
        {
            SetJobLabel(jobLabel);
        }

        #endregion

        #region Synchronisation progress events support

        /// <summary>
        /// Update playlist GUI as the user receives new tracks into their playlist
        /// </summary>
        /// <param name="tracksAdded"></param>
        public void UpdateGUIForPlaylistTracksAdded(List<APICommon.Common.DLL_Track> tracksAdded)
        {
            AddTracksToPlaylistGUI(tracksAdded);
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
            AlignPlaylistColumnsToFit();
        }

        #endregion

        #region Track filtering GUI

        /// <summary>
        /// Called from the application controller when filtering tracks from TH database
        /// </summary>
        /// <param name="totalTrackCount"></param>
        public void UpdateGUIForFilterStart(int totalTrackCount)
        {
            // The bar's maximum becomes the track count, so progress values are raw track indices.
            // For example, 250 tracks gives a 0..250 range.
            SetProgressBarMaximum(totalTrackCount);
            UpdateProgressBarColour(JobActionResult.Success);
            UpdateProgressBar(0);
        }

        /// <summary>
        /// Called from the application controller when filtering tracks from TH database
        /// </summary>
        /// <param name="progressValue"></param>
        public void UpdateGUIForFilterProgress(int progressValue)
        {
            UpdateProgressBar(progressValue);
        }

        /// <summary>
        /// Called from the application controller when filtering tracks from TH database
        /// </summary>
        public void UpdateGUIForFilterFinished()
        {
            // The job manager is paused and the bar is put back to a 0..100 scale, undoing the
            // per-track maximum set at filter start.
            BackgroundJobManager.Pause();
            UpdateProgressBar(0);
            SetProgressBarMaximum(100);
        }

        #endregion
        #region Download progress events support

        private void UpdateGUIForDownloadUpdateProgress(int progressAmount)
        {
            UpdateProgressBar(progressAmount);
        }

        public void UpdateGUIForBackgroundJob(string jobMessage, int progressAmount, bool showCancelJobButton)
        {
            SetJobLabel(jobMessage);
            UpdateProgressBar(progressAmount);
            ShowCancelJobButton(showCancelJobButton);
        }

        #endregion
        #region Main menu events

        private void HelpToolStripMenuItemDropDownOpening(object sender, EventArgs e)
        {
            // The checked mark is read from the controller each time the menu opens, so it always
            // matches the current debugging state.
            debugModeToolStripMenuItem.Checked = _applicationController.DebuggingModeEnabled();
        }

        private void NetworkToolStripMenuItemClick(object sender, EventArgs e)
        {
            var networkSettings = new NetworkSettingsGUI(_applicationController);
            networkSettings.ShowDialog();

            // The proxy is only rebuilt when the settings dialog reports a change.
            if (networkSettings.NetworkSettingsChanged)
            {
                _applicationController.SetupProxy();
            }
        }

        private void PlaylistToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                var result = GUIHelper.ShowMessageAndGetResponse("Confirm clear all",
                                                                 "Are you sure you want to empty your playlist?",
                                                                 MessageType.Confirmation,
                                                                 MessageButtons.YesNo);
                if (result == MessageResult.Yes)
                {
                    _applicationController.ClearPlaylist();
                }
            }
        }

        private void ShortlistToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                var result = GUIHelper.ShowMessageAndGetResponse("Confirm clear all",
                                                                 "Are you sure you want to empty your shortlist?",
                                                                 MessageType.Confirmation,
                                                                 MessageButtons.YesNo);
                if (result == MessageResult.Yes)
                {
                    _applicationController.ClearShortlist();
                }
            }
        }

        private void SearchToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Searching and receiving are blocked while the lists show a filtered view. The
            // controller raises its own message instead.
            if (!_applicationController.TrackListsAreDisplayingView())
            {
                var search = new SearchGUI(_applicationController);
                search.ShowDialog();
            }
            else
            {
                _applicationController.RaiseTracksAreInViewMessage();
            }
        }

        private void ReleaseNotesToolStripMenuItemClick(object sender, EventArgs e)
        {
            // An empty string from the controller means there is no What's New text to show.
            var previousVersion = _applicationController.GetApplicationSettings().PreviousVersion;
            var whatsNewText = _applicationController.GetWhatsNewText((true), false);
            if (!whatsNewText.Equals(""))
            {
                var whatsNewGui = new WhatsNewGUI(whatsNewText, previousVersion);
                whatsNewGui.ShowDialog();
            }
            else
            {
                GUIHelper.ShowMessage("Not found",
                                      "No What's New text found, wait for the next update when it should get updated.",
                                      MessageType.Error, MessageButtons.OK);
            }
        }

        private void SupportFaQsToolStripMenuItemClick(object sender, EventArgs e)
        {
            NetworkHelper.OpenURLInBrowser(_applicationController.GetSupportPageUrl());
        }

        private void WizardToolStripMenuItemClick(object sender, EventArgs e)
        {
            _configWizardUI = new ConfigWizardGUI(_applicationController, false);
            _configWizardUI.ShowDialog();
            _configWizardUI = null;
        }

        private void ExitToolStripMenuItemClick(object sender, EventArgs e)
        {
            ExitApplication();
        }

        private void SendToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                // A single SyncGUI instance is created on first use and reused for both
                // directions. SetDirection must run before each ShowDialog.
                if (_synchGUI == null)
                {
                    _synchGUI = new SyncGUI();
                }
                _synchGUI.SetDirection(SyncDirection.Send);
                _synchGUI.ShowDialog();
            }
        }

        private void ReceiveToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Receiving checks the view state before the background-job check. Sending only checks
            // for a running job.
            if (!_applicationController.TrackListsAreDisplayingView())
            {
                if (!BackgroundJobManager.IsProcessing(true))
                {
                    if (_synchGUI == null)
                    {
                        _synchGUI = new SyncGUI();
                    }
                    _synchGUI.SetDirection(SyncDirection.Receive);
                    _synchGUI.ShowDialog();
                }
            }
            else
            {
                _applicationController.RaiseTracksAreInViewMessage();
            }
        }

        private void BuyToolStripMenuItemClick(object sender, EventArgs e)
        {
            PerformBuyShortlist();
        }

        private void PerformBuyShortlist()
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                // A new shopping cart dialog is built on every buy, so it never shows a previous
                // session's state.
                _mainShoppingCartUI = new MainShoppingCartUI();
                _mainShoppingCartUI.ShowDialog();
            }
        }

        private void GetLatestTwoDaysToolStripMenuItemClick(object sender, EventArgs e)
        {
            // The argument is a number of days: 2, 7, 14, 30 or 90 across these menu items.
            _applicationController.GetLatestTracks(2);
        }

        private void GetLatestOneWeekToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(7);
        }

        private void GetLatestTwoWeeksToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(14);
        }

        private void GetLatestOneMonthToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(30);
        }

        private void GetLatestThreeMonthsToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(90);
        }

        private void GetLatestFollowedTwoDaysToolStripMenuItemClick(object sender, EventArgs e)
        {
            // These mirror the plain "get latest" items with the same day counts, but request only
            // followed tracks.
            _applicationController.GetLatestFollowedTracks(2);
        }

        private void GetLatestFollowedOneWeekToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(7);
        }

        private void GetLatestFollowedTwoWeeksToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(14);
        }

        private void GetLatestFollowedOneMonthToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(30);
        }

        private void GetLatestFollowedThreeMonthsToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(90);
        }

        private void StatsToolStripMenuItemClick(object sender, EventArgs e)
        {
            var statsGui = new StatsGUI();
            statsGui.ShowDialog();
        }

        #endregion

        /// <summary>
        /// User has clicked the Next artist button.  Play next track from playlist that is a different artist (first one found)
        /// This will likely be a global preference,  see the TrackList class for more details
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NextArtistButtonClick(object sender, EventArgs e)
        {
            SkipToNextArtist();
        }

        private void SkipToNextArtist()
        {
            // Skipping is ignored while a skip is already in progress or when the playlist tab is
            // not the focused list.
            if (!_applicationController.IsSkippingCurrentTrack() && PlaylistIsFocussed())
            {
                // The fast-listen timer is stopped before the jump and reset afterwards, so the
                // newly chosen track starts with a fresh timer.
                _applicationController.StopFastListenTimer();
                // Selection is cleared so the highlighted row cannot be mistaken for the track now
                // playing.
                PlaylistTrackList.SelectedItems.Clear();
                _applicationController.PlayNextArtistPlaylistTrack();
                UpdatePlaylistGUI();
                _applicationController.ResetFastListenTimer();
                UpdateTabHeadings();
                UpdateTrackListGUIControls();
            }
        }

        private void EnsurePlayingTrackIsVisible()
        {
            // Any exception from EnsureVisible, for example on an empty list, is swallowed,
            // because resizing must never fail.
            try
            {
                if (_applicationController != null && PlaylistIsFocussed())
                {
                    // The view scrolls to four rows above the cursor so the playing track has some
                    // context above it. A negative result, such as cursor 2 giving -2, is clamped
                    // to 0.
                    var pos = _applicationController.GetPlaylistCursor() - TracklistEnsureVisibleOffset;
                    if (pos < 0)
                    {
                        pos = 0;
                    }
                    if (pos >= PlaylistTrackList.Items.Count)
                    {
                        pos = PlaylistTrackList.Items.Count - 1;
                    }
                    PlaylistTrackList.EnsureVisible(pos);
                }

                if (_applicationController != null && ShortlistIsFocussed())
                {
                    var pos = _applicationController.GetShortlistCursor() - TracklistEnsureVisibleOffset;
                    if (pos < 0)
                    {
                        pos = 0;
                    }
                    if (pos >= ShortlistTrackList.Items.Count)
                    {
                        pos = ShortlistTrackList.Items.Count - 1;
                    }
                    ShortlistTrackList.EnsureVisible(pos);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This method is called when the user chooses to toggle the auto sync state
        /// We tell the app control to toggle the state, and the control tells us if it is turned on or off
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AutoSyncToolStripMenuItemClick(object sender, EventArgs e)
        {
            // The checked mark is taken from the state the controller returns after toggling, not
            // from the menu's own CheckOnClick behaviour.
            var autoSync = sender as ToolStripMenuItem;
            if (autoSync != null)
            {
                autoSync.Checked = _applicationController.ToggleAutoSyncState(MessageResult.Default);
            }
        }

        /// <summary>
        /// The sync menu options are about to show, so we need to enable/disable and mark menu options as
        /// needed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SyncToolStripMenuItemDropDownOpening(object sender, EventArgs e)
        {
            autoSyncToolStripMenuItem.Checked = _applicationController.IsAutoSyncActive();
            // Sync now is only offered when auto sync is on and no poll is already running.
            syncNowToolStripMenuItem.Enabled = _applicationController.IsAutoSyncActive()
                                               &&
                                               !_applicationController.
                                                    AutoSyncPollInProgress();
            catchUpToolStripMenuItem.Checked = _applicationController.IsAutoSyncCatchupOn();
            catchUpToolStripMenuItem.Enabled = _applicationController.IsAutoSyncActive();
        }

        /// <summary>
        /// The user has chosen to force a sync with autosync on
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SyncNowToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.DoAutoSync();
        }

        private void TagToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Tagging works only on the first selected shortlist row. A Tag that is not a
            // DLL_Track silently does nothing.
            if (ShortlistIsFocussed() && ShortlistTrackList.SelectedItems.Count > 0)
            {
                var selectedShortlistItem = ShortlistTrackList.SelectedItems[0];
                if (selectedShortlistItem != null)
                {
                    var selectedTrack = selectedShortlistItem.Tag as APICommon.Common.DLL_Track;
                    if (selectedTrack != null)
                    {
                        var tagGui = new TaggingGUI(selectedTrack, _applicationController);
                        tagGui.ShowDialog();
                    }
                }
            }
            else
            {
                GUIHelper.ShowMessage("Tagging", "Please select a track in the shortlist to tag", MessageType.Stop,
                                      MessageButtons.OK);
            }
        }

        /// <summary>
        /// User has chose to either turn auto sync catch up on or off
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CatchUpToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Catch-up is toggled first, then the checked mark is re-read from the controller so
            // the menu reflects the actual result.
            _applicationController.ToggleAutoSyncCatchup();

            var syncCatchUp = sender as ToolStripMenuItem;
            if (syncCatchUp != null)
            {
                syncCatchUp.Checked = _applicationController.IsAutoSyncCatchupOn();
            }
        }

        /// <summary>
        /// User has chosen to clear preloads
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClearPreloadsToolStripMenuItemClick(object sender, EventArgs e)
        {
            var result = GUIHelper.ShowMessageAndGetResponse("Confirm clear offline previews",
                                                             "Are you sure you want to clear all your loaded offline previews?",
                                                             MessageType.Confirmation,
                                                             MessageButtons.YesNo);
            if (result == MessageResult.Yes)
            {
                _applicationController.ClearAllPreloads();
            }
        }

        /// <summary>
        /// User has clicked the Next label button.  Play next track from playlist that is a different label (first one found)
        /// This will likely be a global preference,  see the TrackList class for more details
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NextLabelButtonClick(object sender, EventArgs e)
        {
            SkipToNextLabel();
        }

        private void SkipToNextLabel()
        {
            // This follows the same guard and timer order as SkipToNextArtist, but jumps to the
            // next different label.
            if (!_applicationController.IsSkippingCurrentTrack() && PlaylistIsFocussed())
            {
                _applicationController.StopFastListenTimer();
                PlaylistTrackList.SelectedItems.Clear();
                _applicationController.PlayNextLabelPlaylistTrack();
                UpdatePlaylistGUI();
                _applicationController.ResetFastListenTimer();
                UpdateTabHeadings();
                UpdateTrackListGUIControls();
            }
        }

        private void ConnectToFacebookToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!_applicationController.IsConnectedToFacebook())
            {
                _applicationController.ConnectToFacebook();
            }
        }

        private void ShareTrackhunterOnFacebookToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.ShareApplicationOnFacebook();
        }

        private void DisconnectFromFacebookToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (_applicationController.IsConnectedToFacebook())
            {
                _applicationController.DisconnectFromFacebook();
            }
        }

        private void AccountToolStripMenuItemDropDownOpening(object sender, EventArgs e)
        {
            // Connect is enabled only while disconnected. Share and disconnect are enabled only
            // while connected.
            connectToFacebookToolStripMenuItem.Enabled = !_applicationController.IsConnectedToFacebook();
            shareTrackhunterOnFacebookToolStripMenuItem.Enabled = _applicationController.IsConnectedToFacebook();
            disconnectFromFacebookToolStripMenuItem.Enabled = _applicationController.IsConnectedToFacebook();
        }

        private void PrivacyToolStripMenuItemClick(object sender, EventArgs e)
        {
            NetworkHelper.OpenURLInBrowser(_applicationController.GetPrivacyPolicyPageUrl());
        }

        private void TermsToolStripMenuItemClick(object sender, EventArgs e)
        {
            NetworkHelper.OpenURLInBrowser(_applicationController.GetTermsAndConditionsPageUrl());
        }

        private void FeedbackButtonClick(object sender, EventArgs e)
        {
            _applicationController.OpenSendFeedbackDialog();
        }

        private void NewsletterSignupToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.OpenNewsletterSignupDialog();
        }

        /// <summary>
        /// Change the playlist and shortlist views to only show tracks
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void JustTracksToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                // The menu checks are updated before the lists are cleared and reloaded with the
                // view filter.
                UpdateShowMenuCheckedState(MusicFileTypes.JustTracks);
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.LoadViewOfTrackListData(MusicFileTypes.JustTracks);
            }
        }

        /// <summary>
        /// Change the playlist and shortlist views to only show stems
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void JustStemsToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                UpdateShowMenuCheckedState(MusicFileTypes.JustStems);
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.LoadViewOfTrackListData(MusicFileTypes.JustStems);
            }
        }

        /// <summary>
        /// Change the playlist and shortlist views to show both tracks and stems
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AllToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                UpdateShowMenuCheckedState(MusicFileTypes.JustTracksAndStems);
                ClearPlaylistGUI();
                ClearShortlistGUI();
                // The "all" case reloads the full data rather than a filtered view, so it also
                // leaves view mode.
                _applicationController.LoadTrackListData();
            }
        }

        /// <summary>
        /// Update the show menu items checked state to align above
        /// </summary>
        /// <param name="newType"></param>
        private void UpdateShowMenuCheckedState(MusicFileTypes newType)
        {
            // All three items are unchecked first so that at most one stays checked. An unknown
            // type leaves none checked.
            justStemsToolStripMenuItem.Checked = false;
            justTracksToolStripMenuItem.Checked = false;
            allToolStripMenuItem.Checked = false;
            switch (newType)
            {
                case MusicFileTypes.JustTracksAndStems:
                    allToolStripMenuItem.Checked = true;
                    break;
                case MusicFileTypes.JustTracks:
                    justTracksToolStripMenuItem.Checked = true;
                    break;
                case MusicFileTypes.JustStems:
                    justStemsToolStripMenuItem.Checked = true;
                    break;
                default:
                    {
                        break;
                    }
            }
        }

        private void BuyShortlistButtonClick(object sender, EventArgs e)
        {
            PerformBuyShortlist();
        }

        private void RecheckPricesButtonClick(object sender, EventArgs e)
        {
            PerformRecheckPrices();
        }

        #region Playlist Remove By X Menu

        private void PlaylistRemoveByXContextMenuStripOpening(object sender, CancelEventArgs e)
        {
            // The menu is rebuilt on every opening. Without the clear, entries from earlier
            // openings would pile up.
            playlistRemoveByXContextMenuStrip.Items.Clear();

            // The strip's Tag chooses which breakdown is listed. An unrecognised or null Tag
            // leaves only the separator and Cancel.
            switch (playlistRemoveByXContextMenuStrip.Tag as string)
            {
                case "source":
                    {
                        var playlistSources = _applicationController.GetPlaylistSourcesCounts();
                        foreach (var source in playlistSources)
                        {
                            var sourceMenuText = string.Format("Remove tracks just from {0} ({1})", source.Key,
                                                               source.Value);
                            // Each button keeps the raw key in Tag, separate from its display text
                            // with the count. The click handler removes tracks by that key.
                            var sourceToolStripMenuItem = new ToolStripButton
                                                              {
                                                                  Text = sourceMenuText,
                                                                  AutoSize = true,
                                                                  Tag = source.Key
                                                              };
                            sourceToolStripMenuItem.Click += SourceMenuButtonClick;
                            playlistRemoveByXContextMenuStrip.Items.Add(sourceToolStripMenuItem);
                        }
                        break;
                    }

                case "genre":
                    {
                        var playlistGenres = _applicationController.GetPlaylistGenreCounts();
                        foreach (var genre in playlistGenres)
                        {
                            var genreMenutext = string.Format("Remove tracks that are only \"{0}\" ({1})", genre.Key,
                                                              genre.Value);
                            var genreToolStripMenuItem = new ToolStripButton
                                                             {Text = genreMenutext, AutoSize = true, Tag = genre.Key};
                            genreToolStripMenuItem.Click += GenreMenuButtonClick;
                            playlistRemoveByXContextMenuStrip.Items.Add(genreToolStripMenuItem);
                        }
                        break;
                    }

                case "label":
                    {
                        var playlistLabels = _applicationController.GetPlaylistLabelCounts();
                        foreach (var label in playlistLabels)
                        {
                            var labelMenutext = string.Format("Remove tracks on {0} ({1})", label.Key, label.Value);
                            var labelToolStripMenuItem = new ToolStripButton
                                                             {Text = labelMenutext, AutoSize = true, Tag = label.Key};
                            labelToolStripMenuItem.Click += LabelMenuButtonClick;
                            playlistRemoveByXContextMenuStrip.Items.Add(labelToolStripMenuItem);
                        }
                        break;
                    }

                case "artist":
                    {
                        var playlistArtists = _applicationController.GetPlaylistArtistCounts();
                        foreach (var artist in playlistArtists)
                        {
                            var artistMenutext = string.Format("Remove tracks by \"{0}\" ({1})", artist.Key,
                                                               artist.Value);
                            var artistToolStripMenuItem = new ToolStripButton
                                                              {Text = artistMenutext, AutoSize = true, Tag = artist.Key};
                            artistToolStripMenuItem.Click += ArtistMenuButtonClick;
                            playlistRemoveByXContextMenuStrip.Items.Add(artistToolStripMenuItem);
                        }
                        break;
                    }

                case "age":
                    {
                        var playlistDates = _applicationController.GetPlaylistDateCounts();
                        foreach (var date in playlistDates)
                        {
                            var dateMenutext = string.Format("Remove tracks {0} ({1})", date.Key, date.Value);
                            var dateToolStripMenuItem = new ToolStripButton
                                                            {Text = dateMenutext, AutoSize = true, Tag = date.Key};
                            dateToolStripMenuItem.Click += AgeMenuButtonClick;
                            playlistRemoveByXContextMenuStrip.Items.Add(dateToolStripMenuItem);
                        }
                        break;
                    }
            }

            playlistRemoveByXContextMenuStrip.Items.Add(new ToolStripSeparator());

            // Cancel has no click handler. Clicking it only closes the menu.
            var cancelToolStripMenuItem = new ToolStripButton {Text = "Cancel", AutoSize = true};
            playlistRemoveByXContextMenuStrip.Items.Add(cancelToolStripMenuItem);
        }

        private void SourceMenuButtonClick(object sender, EventArgs e)
        {
            // The key comes back from the button's Tag as stored when the menu was built.
            _applicationController.RemoveTracksFromPlaylistBySource(((ToolStripButton) sender).Tag as string);
        }

        private void AgeMenuButtonClick(object sender, EventArgs e)
        {
            _applicationController.RemoveTracksFromPlaylistByAge(((ToolStripButton) sender).Tag as string);
        }

        private void GenreMenuButtonClick(object sender, EventArgs e)
        {
            _applicationController.RemoveTracksFromPlaylistByGenre(((ToolStripButton) sender).Tag as string);
        }
        #endregion
    }
}
