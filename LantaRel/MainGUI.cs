/*
 * Builds the main window around an ApplicationLogic controller and a Windows Media Player control,
 * and keeps the playlist and shortlist views in step with the controller. The constructor creates
 * the player and controller, hosts the player control, and subscribes the form to the controller's
 * instance and static events. Only then does it fill both track lists. Most handlers called from
 * other threads first re-run themselves on the UI thread through Invoke, then refresh menus, tab
 * headings or list rows. Each row keeps its DLL_Track in Tag, which is how rows are found again
 * for removal. Single-key shortcuts are routed to the matching buttons.
 */
using System;
using System.Windows.Forms;
using Core;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.ComponentModel;
using AxWMPLib;
using LantaRel.ShoppingCart;
using APICommon;
using APICommon.Common;
using Core.AutoSync;
namespace LantaRel
{
    public partial class MainGUI : Form
    {
        const int TracklistEnsureVisibleOffset = 4;
        #region private members
        /// <summary>
        /// Colours shared by the job progress bar states and the track row styles, so every list
        /// and job frame uses the same palette.
        /// </summary>
        readonly Color _progressBarOkColour = Color.Green,
                       _progressBarErrorColour = Color.Red,
                       _progressBarWarnColour = Color.Yellow,
                       _trackHighlightColor = Color.DarkSlateGray,
                       _trackListenedColor = Color.Gray,
                       _trackNotListenedColor = Color.Black,
                       _trackNotFocusedBackColor = Color.White;
        /// <summary>
        /// Built once in the constructor and then the source of every list, price, job and account
        /// state this window shows.
        /// </summary>
        readonly ApplicationLogic _applicationController;
        /// <summary>
        /// The window's own player, which the constructor hosts inside MediaPlayerContainer;
        /// ReturnFromRemoteGUI binds the controller back to it.
        /// </summary>
        readonly MediaPlayer _mediaPlayer;
        RemoteGUI _remoteWindow = null;
        SyncGUI _synchGUI;
        MainShoppingCartUI _mainShoppingCartUI;
        /// <summary>
        /// Tested for null in ApplicationControllerAccountConnectionStateChanged, so the wizard is
        /// only advanced while an instance is held here.
        /// </summary>
        ConfigWizardGUI _configWizardUI = null;
        #endregion
        #region controls
        ContextMenuStrip PlaylistContextMenuStrip;
        ToolStripMenuItem playToolStripMenuItem;
        TabControl TrackListTabs;
        TabPage PlaylistTab;
        ColumnHeader Title;
        ColumnHeader Artist;
        ColumnHeader Remixer;
        ColumnHeader Genres;
        ColumnHeader Date;
        TabPage ShortlistTab;
        ColumnHeader SLTitle;
        ColumnHeader SLArtist;
        ColumnHeader SLRemixer;
        ColumnHeader SLDate;
        ColumnHeader SLCheapest;
        Button PreviousButton;
        Button NextButton;
        Button LikeRemoveButton;
        ToolStripMenuItem filterToolStripMenuItem;
        ToolStripMenuItem nkjnkToolStripMenuItem;
        Panel JobReportingContainer;
        ContextMenuStrip ShortlistContextMenuStrip;
        Button SkipButton;
        Button RemoteButton;
        CheckBox FastListen;
        MenuStrip menuStrip1;
        ToolStripMenuItem tracksToolStripMenuItem;
        ToolStripMenuItem settingsToolStripMenuItem;
        ToolStripMenuItem helpToolStripMenuItem;
        ToolStripMenuItem getLatestToolStripMenuItem1;
        ToolStripMenuItem preloadToolStripMenuItem1;
        ToolStripMenuItem recheckPricesToolStripMenuItem1;
        ToolStripMenuItem markAllListenedToolStripMenuItem;
        ToolStripMenuItem clearListenedToolStripMenuItem1;
        ToolStripMenuItem emptyPlaylistToolStripMenuItem1;
        ToolStripMenuItem sortToolStripMenuItem;
        ToolStripMenuItem byTitleToolStripMenuItem;
        ToolStripMenuItem aboutToolStripMenuItem1;
        ListViewEx PlaylistTrackList;
        ListViewEx ShortlistTrackList;
        Label JobNameLabel;
        Button CancelJobButton;
        ProgressBarEx JobProgressBar;
        SaveFileDialog SaveUpdateFileDialog;
        ToolStripMenuItem generalToolStripMenuItem;
        ToolStripMenuItem filtersToolStripMenuItem1;
        ToolStripMenuItem sourcesToolStripMenuItem1;
        ToolStripMenuItem byArtistToolStripMenuItem;
        ToolStripMenuItem byGenreToolStripMenuItem;
        ToolStripMenuItem byReleaseDateToolStripMenuItem;
        ToolStripMenuItem byTimeAddedToolStripMenuItem;
        ToolStripMenuItem discussTrackhunterOnFacebookToolStripMenuItem;
        TableLayoutPanel InterfaceLayout;
        Panel MediaPlayerContainer;
        ToolStripMenuItem createAppReportToolStripMenuItem;
        ToolStripMenuItem debugModeToolStripMenuItem;
        ToolStripMenuItem networkToolStripMenuItem;
        ToolStripMenuItem playlistToolStripMenuItem;
        ToolStripMenuItem shortlistToolStripMenuItem;
        ToolStripMenuItem searchToolStripMenuItem;
        ToolStripMenuItem releaseNotesToolStripMenuItem;
        ToolStripMenuItem getLatestFollowedToolStripMenuItem;
        ToolStripMenuItem supportFAQsToolStripMenuItem;
        ToolStripMenuItem wizardToolStripMenuItem;
        ToolStripSeparator toolStripSeparator1;
        ToolStripMenuItem exitToolStripMenuItem1;
        ToolStripMenuItem SyncToolStripMenuItem;
        ToolStripMenuItem SendToolStripMenuItem;
        ToolStripMenuItem ReceiveToolStripMenuItem;
        ToolStripMenuItem buyShortlistToolStripMenuItem;
        ToolStripMenuItem sinceLastFetchToolStripMenuItem;
        ToolStripMenuItem getLatestTwoDaysToolStripMenuItem;
        ToolStripMenuItem getLatestOneWeekToolStripMenuItem;
        ToolStripMenuItem getLatestTwoWeeksToolStripMenuItem;
        ToolStripMenuItem getLatestOneMonthToolStripMenuItem;
        ToolStripMenuItem sinceLastFetchToolStripMenuItem1;
        ToolStripMenuItem getLatestFollowedTwoDaysToolStripMenuItem;
        ToolStripMenuItem getLatestFollowedOneWeekToolStripMenuItem;
        ToolStripMenuItem getLatestFollowedTwoWeeksToolStripMenuItem;
        ToolStripMenuItem getLatestFollowedOneMonthToolStripMenuItem;
        Button NextArtistButton;
        ToolStripMenuItem getLatestThreeMonthsToolStripMenuItem;
        ToolStripMenuItem getLatestFollowedThreeMonthsToolStripMenuItem;
        ToolStripSeparator toolStripSeparator2;
        ToolStripMenuItem autoSyncToolStripMenuItem;
        ToolStripMenuItem syncNowToolStripMenuItem;
        ColumnHeader PublishingLabel;
        ToolStripMenuItem byLabelToolStripMenuItem;
        ToolStripMenuItem tagToolStripMenuItem;
        ToolStripMenuItem catchUpToolStripMenuItem;
        NotifyIcon notifyIcon;
        ToolStripMenuItem clearPreloadsToolStripMenuItem;
        Button NextLabelButton;
        TableLayoutPanel tableLayoutPanel1;
        ToolStripMenuItem accountToolStripMenuItem;
        ToolStripMenuItem connectToFacebookToolStripMenuItem;
        ToolStripMenuItem shareTrackhunterOnFacebookToolStripMenuItem;
        ToolStripMenuItem disconnectFromFacebookToolStripMenuItem;
        TableLayoutPanel FacebookConnectionLayoutPanel;
        Label AccountConnectionFriendlyName;
        PictureBox AccountConnectionAvatar;
        ToolStripMenuItem privacyToolStripMenuItem;
        ToolStripMenuItem termsToolStripMenuItem;
        ToolStripSeparator toolStripSeparator3;
        Button FeedbackButton;
        ToolStripMenuItem newsletterSignupToolStripMenuItem;
        ToolStripMenuItem showToolStripMenuItem;
        ToolStripMenuItem justStemsToolStripMenuItem;
        ToolStripMenuItem allToolStripMenuItem;
        ToolStripMenuItem justTracksToolStripMenuItem;
        ColumnHeader Formats;
        ColumnHeader SLFormats;
        ImageList TrackTypeImageList;
        TableLayoutPanel ShortlistLayoutPanel;
        Button BuyShortlistButton;
        Button RecheckPricesButton;
        TableLayoutPanel PlaylistLayoutPanel;
        Button RemoveBySourceButton;
        ContextMenuStrip playlistRemoveByXContextMenuStrip;
        ToolStripMenuItem removeByJuhnoToolStripMenuItem;
        Button RemoveByGenreButton;
        Button RemoveByLabelButton;
        Button RemoveByArtistButton;
        Button RemoveByAgeButton;
        Button ListenOfflinePlaylistButton;
        Button ListenOfflineShortlistButton;
        CheckBox IgnoreArtistWhenSkippingCheckbox;
        CheckBox IgnoreLabelWhenSkippingCheckbox;
        ToolStripMenuItem digToolStripMenuItem;
        #endregion
        #region callbacks
        delegate void ApplicationControllerTrackUpdatedEventCallback(DLL_Track track, TrackListType list);
        delegate void ApplicationControllerPreloadsChangedEventCallback();
        delegate void HandleApplicationControllerPlaylistChangedEventCallback();
        delegate void HandleAutoSyncPollFinishedEventCallback();
        delegate void HandleAutoSyncPollStartedEventCallback();
        delegate void ApplicationControllerTrackListClearedEventCallback(ApplicationLogic sender, TrackListType type);
        delegate void SetJobLabelCallback(string text);
        delegate void ShowCancelJobButtonCallback(bool show);
        delegate void AddTrackToShortlistGUICallback(DLL_Track track);
        delegate void AddTracksToPlaylistGUICallback(List<DLL_Track> tracks);
        delegate void AddTracksToPlaylistCallback(List<DLL_Track> tracks);
        #endregion
        #region constructor
        /// <summary>
        /// The order matters: controls must exist before the player is hosted and before handlers
        /// touch them, the player must exist before the controller that takes it, and every event
        /// is subscribed before the lists are first filled.
        /// </summary>
        public MainGUI()
        {
            
            //setup components
            InitializeComponent();
            //setup default controls
            SplashScreen.UpdateStatus("Loading..");
            _mediaPlayer = new WinMediaPlayer("MainWindowsMediaPlayer", 1);
            // ApplicationControllerAppLoadEvent goes in as a constructor argument, so the
            // controller's loading messages can reach the splash screen before the window is
            // shown.
            _applicationController = new ApplicationLogic(ApplicationControllerAppLoadEvent, new EnvironmentSettings(), _mediaPlayer,new WinAudioConverter());
            
            //bind gui to data-sets
            GUIHelper.BindToGUI(this);
            //bind application controller events
            TaggingGUI.TrackTaggedEvent += TaggingGUITrackTaggedEvent;
            // The update-download events (completion, progress and the update notice) are wired to
            // their GUI handlers here.
            _applicationController.DownloadCompleteEvent += DownloadUpdateFinished;
            _applicationController.DownloadProgressEvent += UpdateGUIForDownloadUpdateProgress;
            _applicationController.NotifyUserOfUpdateEvent += NotifyUserOfUpdate;
            //loading the mediaplayer directly from DesignTime control screws up the build automation
            //the solution is to load the media player dynamically - as it isn't technically part of the form, but just the container
            

                ((ISupportInitialize)_mediaPlayer.GetPlayerObject()).BeginInit();
                // The control is added to its container between BeginInit and EndInit, the
                // ISupportInitialize batching that designer code uses for ActiveX hosts, so its
                // initialisation completes once it is parented.
                InterfaceLayout.Controls["MediaPlayerContainer"].Controls.Add(_mediaPlayer.GetPlayerObject());
                // The as-cast gives null for any other player type, and docking is then skipped,
                // so that control keeps its default size.
                var player = _mediaPlayer.GetPlayerObject() as AxWindowsMediaPlayer;
                if (player != null) player.Dock = DockStyle.Fill;
                ((ISupportInitialize)_mediaPlayer.GetPlayerObject()).EndInit();

                //bind app controller to the media player
                _mediaPlayer.PositionChangedEvent += _applicationController.MediaPlayerPositionChangeHandler;
                // Player position and error events go straight to the controller without passing
                // through the form.
                _mediaPlayer.ErrorEvent += _applicationController.MediaPlayerErrorHandler;
            
            //bind UI GUI Events
            BackgroundJobManager.UpdateGUIEvent += UpdateGUIForBackgroundJob;
            // Messages from background jobs and from the controller (see the ShowMessageEvent
            // binding below) both end in HandleGUIMessage, so users see one message style.
            BackgroundJobManager.ShowMessageEvent += HandleGUIMessage;
            // When the controller asks for the next track, PlayNextTrackTimerTick runs.
            _applicationController.PlayNextTrackEvent += PlayNextTrackTimerTick;            
            // The filter start, progress and finish callbacks are handed over as a set rather than
            // bound as separate events.
            _applicationController.BindGUIFilterHandlers(UpdateGUIForFilterStart, UpdateGUIForFilterProgress, UpdateGUIForFilterFinished);
            _applicationController.TrackListClearedEvent += ApplicationControllerTrackListClearedEvent;
            _applicationController.TracksAddedToPlaylistEvent += UpdateGUIForPlaylistTracksAdded;
            _applicationController.UpdatePlaylistUIEvent += UpdatePlaylistGUI;
            _applicationController.UpdateShortlistUIEvent += UpdateShortlistGUI;
            _applicationController.TrackUpdateProgressEvent += UpdateGUIForPlaylistTrackUpdateProgress;
            _applicationController.TrackRemovedFromPlaylistEvent += UpdateGUIForPlaylistTrackRemoved;
            _applicationController.TracksRemovedFromPlaylistEvent += UpdateGUIForPlaylistTracksRemoved;            
            _applicationController.RedrawPlaylistUIEvent += RebuildGUIPlaylist;            
            _applicationController.TrackLikedEvent += UpdateGUIForTrackLiked;
            _applicationController.TrackRemovedFromShortlistEvent += UpdateGUIForShortlistTrackRemoved;
            
            _applicationController.PreloadProgressEvent += UpdateGUIForPreloadProgress;            
            _applicationController.RecheckPricesProgressEvent += UpdateGUIForRecheckPricesProgress;
            _applicationController.CleanupProgressEvent += UpdateGUIForApplicationCleanupProgress;
            _applicationController.ApplicationExitEvent += UpdateGUIForApplicationExit;

            _applicationController.ShowMessageEvent += HandleGUIMessage;
            _applicationController.ShowNotificationMessageEvent += HandleGUINotificationMessage;

            _applicationController.OpenWebDialogEvent += HandleOpenWebDialogEvent;
            _applicationController.AccountConnectionStateChanged += ApplicationControllerAccountConnectionStateChanged;


            _applicationController.PlaylistChangedEvent += ApplicationControllerPlaylistChangedEvent;
            _applicationController.JobFrameUpdateEvent += ApplicationControllerJobFrameUpdateEvent;
            _applicationController.TrackUpdatedEvent += ApplicationControllerTrackUpdatedEvent;
            _applicationController.PreloadsChangedEvent += ApplicationControllerPreloadsChangedEvent;

            // These are static events on ApplicationLogic. A static event holds a reference to
            // this form until it is unsubscribed.
            ApplicationLogic.UpdateJobLabelEvent += UpdateGUIJobLabel;

            // The auto-sync poll start and finish events disable and re-enable the sync menu items
            // (see DisableAutoSyncOptions and EnableAutoSyncOptions).
            ApplicationLogic.AutoSyncPollStarted += HandleAutoSyncPollStartedEvent;
            ApplicationLogic.AutoSyncPollFinished += HandleAutoSyncPollFinishedEvent;
            
            //fill UI
            RebuildGUIPlaylist();            
            // Both lists are rebuilt from controller data before the controls that depend on their
            // contents are updated.
            RebuildGUIShortlist();
            
            //do this only after app controller is filled
            UpdateTrackListGUIControls();
            UpdateSkipArtistLabelCheckboxState();
            //adjust playlist column sizing to suit
            AlignPlaylistColumnsToFit();
        }

        /// <summary>
        /// Refreshes the account labels first. If an account is now connected and a wizard instance
        /// is held, the wizard is moved past its account-creation step.
        /// </summary>
        private void ApplicationControllerAccountConnectionStateChanged()
        {
            UpdateAccountConnectionLabels();

            if (_applicationController.IsConnectedToFacebook() && _configWizardUI != null)
            {
                _configWizardUI.MovePastCreateAccountStepIfActive();
            }
        }

        /// <summary>
        /// Re-runs itself on the UI thread with the same track and list arguments, then
        /// re-evaluates the preload menu item, since any track update can change its state.
        /// </summary>
        private void ApplicationControllerTrackUpdatedEvent(APICommon.Common.DLL_Track track, TrackListType list)
        {
            if (InvokeRequired)
            {
                Invoke(new ApplicationControllerTrackUpdatedEventCallback(ApplicationControllerTrackUpdatedEvent), track, list);
                return;
            }
            UpdatePreloadMenuItemStatus();
        }

        /// <summary>
        /// Marshals to the UI thread the same way, then refreshes the preload menu item whenever
        /// the preload set changes.
        /// </summary>
        private void ApplicationControllerPreloadsChangedEvent()
        {
            if (InvokeRequired)
            {
                Invoke(new ApplicationControllerPreloadsChangedEventCallback(ApplicationControllerPreloadsChangedEvent));
                return;
            }
            UpdatePreloadMenuItemStatus();
        }

        /// <summary>
        /// An empty or null message leaves the current job label unchanged. The bar colour is set
        /// from the result before the progress value, and the cancel button is shown or hidden to
        /// match. ShowCancelJobButton does its own Invoke.
        /// </summary>
        private void ApplicationControllerJobFrameUpdateEvent(string message, int progress, JobActionResult actionResult, bool showCancelButton)
        {
            if (!string.IsNullOrEmpty(message))  
            {
                UpdateGUIJobLabel(message);
            }
            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);
            ShowCancelJobButton(showCancelButton);
        }

        /// <summary>
        /// A playlist change can alter both the preload menu state and the tab headings, so both
        /// are refreshed after marshalling.
        /// </summary>
        private void ApplicationControllerPlaylistChangedEvent()
        {
            if (InvokeRequired)
            {
                Invoke(new HandleApplicationControllerPlaylistChangedEventCallback(ApplicationControllerPlaylistChangedEvent));
                return;
            }
            UpdatePreloadMenuItemStatus();
            UpdateTabHeadings();
        }

        /// <summary>
        /// Tags applied in TaggingGUI reach this form through a static event and are passed
        /// straight to the controller.
        /// </summary>
        private void TaggingGUITrackTaggedEvent(DLL_Track trackTagged)
        {
            _applicationController.ProcessTaggedTrack(trackTagged);
        }

        /// <summary>
        /// Runs when an auto-sync poll ends, switching the sync menu items back on after
        /// marshalling to the UI thread.
        /// </summary>
        private void HandleAutoSyncPollFinishedEvent()
        {
            if (InvokeRequired)
            {
                Invoke(new HandleAutoSyncPollFinishedEventCallback(HandleAutoSyncPollFinishedEvent));
                return;
            }
            EnableAutoSyncOptions();
        }

        /// <summary>
        /// Runs when an auto-sync poll starts and locks the sync menu items until the matching
        /// finished event arrives.
        /// </summary>
        private void HandleAutoSyncPollStartedEvent()
        {
            if (InvokeRequired)
            {
                Invoke(new HandleAutoSyncPollStartedEventCallback(HandleAutoSyncPollStartedEvent));
                return;
            }
            DisableAutoSyncOptions();
        }

        /// <summary>
        /// Both items are disabled while a poll runs, so a second sync cannot be started and
        /// auto-sync cannot be toggled mid-poll. The item text shows the state.
        /// </summary>
        private void DisableAutoSyncOptions()
        {
            syncNowToolStripMenuItem.Text = "Sync in progress";
            syncNowToolStripMenuItem.Enabled = false;
            autoSyncToolStripMenuItem.Enabled = false;
        }

        /// <summary>
        /// Undoes DisableAutoSyncOptions, restoring the original text and enabling both items.
        /// </summary>
        private void EnableAutoSyncOptions()
        {
            syncNowToolStripMenuItem.Text = "Sync Now";
            syncNowToolStripMenuItem.Enabled = true;
            autoSyncToolStripMenuItem.Enabled = true;
        }

        #endregion
        #region gui events
        /// <summary>
        /// Runs before the focused control sees the key, so these single keys act as shortcuts
        /// anywhere in the window. Returning true consumes them. keyData includes modifiers, so
        /// Shift+N, for example, does not match Keys.N and falls through to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.N)
            {
                NextButton.PerformClick();
                return true;
            }
            if (keyData == Keys.Space)
            {
                NextArtistButton.PerformClick();
                return true;
            }
            if (keyData == Keys.P)
            {
                PreviousButton.PerformClick();
                return true;
            }
            if (keyData == Keys.S)
            {
                SkipButton.PerformClick();
                return true;
            }
            // A and R both click LikeRemoveButton. A works only while the playlist has focus and R
            // only while the shortlist does, so each key fits the list the button is acting on.
            if (PlaylistIsFocussed() && keyData == Keys.A)
            {
                LikeRemoveButton.PerformClick();                
                return true;
            }
            if (ShortlistIsFocussed() && keyData == Keys.R)
            {
                LikeRemoveButton.PerformClick();
                return true;
            }
            // F flips the FastListen checkbox instead of clicking a button.
            if (keyData == Keys.F)
            {
                FastListen.Checked = !FastListen.Checked;
                return true; 
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Marshals to the UI thread with both arguments. A cleared playlist only needs its rows
        /// and headings reset. A cleared shortlist also updates the controls that depend on
        /// shortlist contents. Either way the preload menu item is refreshed afterwards.
        /// </summary>
        private void ApplicationControllerTrackListClearedEvent(ApplicationLogic sender, TrackListType type)
        {
             if (InvokeRequired)
             {
                 Invoke(new ApplicationControllerTrackListClearedEventCallback(ApplicationControllerTrackListClearedEvent), sender, type);
                 return;
             }
            //check the type 
            if(type.Equals(TrackListType.Playlist))
            {
                ClearPlaylistGUI();
                UpdateTabHeadings();

            }
            if(type.Equals(TrackListType.Shortlist))
            {
                ClearShortlistGUI();
                UpdateTabHeadings();
                UpdateShortlistBasedControls();
            }
            UpdatePreloadMenuItemStatus();
        }

        #endregion
        #region public methods

        /// <summary>
        /// Forwards controller loading messages to the splash screen text.
        /// </summary>
        private void ApplicationControllerAppLoadEvent(ApplicationLogic sender, string message)
        {
            SplashScreen.UpdateStatus(message);

        }

        /// <summary>
        /// Reads the remote window's position and play state before anything is rebound, because
        /// stopping and rebinding would lose them. If it was playing, playback restarts from the
        /// playlist cursor on the main player and is sought back to the saved position. Volume is
        /// copied over either way. The window is made visible again before the list is rebuilt
        /// from controller state, so the list lays out its column headers while shown.
        /// </summary>
        public void ReturnFromRemoteGUI(RemoteGUI remoteGUI)
        {
            //get mediaplayer status
            double position = remoteGUI.MediaPlayer.GetCurrentMediaPosition();
            bool playing = remoteGUI.MediaPlayer.GetPlayState().Equals(MediaPlayerPlayState.Playing);
            //get fast listen
            FastListen.Checked = _applicationController.IsFastListenEnabled();
            if (playing)
            {
                //unbind control also stops
                _applicationController.StopPlaylistPlaying();
            }
            _applicationController.BindPlaylistMediaPlayer(_mediaPlayer);
            _applicationController.SetContinuousPlay(_mediaPlayer, true);
            if (playing)
            {                
                _applicationController.PlayPlaylistFromCursor();
                // The seek comes after PlayPlaylistFromCursor so it applies to the track that call
                // has just started.
                _mediaPlayer.SetCurrentMediaPosition(position);
            }
            _mediaPlayer.SetMediaVolume(remoteGUI.MediaPlayer.GetMediaVolume());

            //switch visibility state
            Visible = true;
            RebuildGUIPlaylist();
            UpdateTabHeadings();
        }
        /// <summary>
        /// Marshals to the UI thread if needed. Refresh repaints the label at once rather than
        /// waiting for the next paint message, so the text shows even if the UI thread stays busy.
        /// </summary>
        public void SetJobLabel(string text)
        {
            if (InvokeRequired)
            {
                Invoke(new SetJobLabelCallback(SetJobLabel), text);
                return;
            }
            JobNameLabel.Text = text;
            JobNameLabel.Refresh();
        }
        /// <summary>
        /// Enabled is only set when showing. Hiding leaves Enabled alone, and every later show
        /// re-enables the button.
        /// </summary>
        public void ShowCancelJobButton(bool show)
        {
            if (InvokeRequired)
            {
                Invoke(new ShowCancelJobButtonCallback(ShowCancelJobButton), show);
                return;
            }
            CancelJobButton.Visible = show;
            if(show)
            {
                CancelJobButton.Enabled = true;
            }
        }
        #endregion
        #region GUI helpers
        /// <summary>
        /// Maps a track's format flags to an index in the track-type image list: both formats give
        /// 2, track only gives 0, stem only gives 1, neither gives -1. A track with
        /// AvailableAsTrack true and AvailableAsStem false returns 0.
        /// </summary>
        static int GetTrackTypeImageListIndex(DLL_Track track)
        {
            bool isTrack = track.AvailableAsTrack;
            bool isStem = track.AvailableAsStem;
            if (isTrack && isStem)
            {
                return 2;
            }
            if (isTrack)
            {
                return 0;
            }
            return isStem ? 1 : -1;
        }

        /// <summary>
        /// The first column's text stays empty so it carries only the format icon.
        /// UseItemStyleForSubItems is off so subitems can be coloured one by one. Tag keeps the
        /// track so FindPlaylistGUIItemByTrack can locate the row later. The subitem order must
        /// match the playlist's column layout.
        /// </summary>
        ListViewItem CreatePlaylistGUITrackItem(DLL_Track track)
        {
            //create
            var listItem = new ListViewItem("") {UseItemStyleForSubItems = false, Tag = track};
            int listIconIndex = GetTrackTypeImageListIndex(track);
            // An index of -1 means the track has neither format, so the row gets no icon and no
            // tooltip.
            if (listIconIndex > -1)
            {
                listItem.ImageIndex = listIconIndex;
                listItem.ToolTipText = String.Format("Available as {0}", StringHelper.BuildTrackFormatFlagString(track));
            }
            listItem.SubItems.Add(track.Title);
            listItem.SubItems.Add(track.Artist);
            listItem.SubItems.Add(track.Remixer);
            listItem.SubItems.Add(track.PublishingLabel);
            listItem.SubItems.Add(track.GetGenresString());
            listItem.SubItems.Add(track.ReleaseDate.ToShortDateString());
            // Colours the row from the track's Listened flag, so tracks already heard show
            // differently from new ones.
            DeHighlightTrackListItem(listItem, track.Listened);
            return listItem;
        }
        /// <summary>
        /// Shortlist rows skip label and genre, add the cheapest price, and get no listened-state
        /// colouring.
        /// </summary>
        ListViewItem CreateShortlistGUITrackItem(DLL_Track track)
        {
            //create
            var listItem = new ListViewItem("") { UseItemStyleForSubItems = false, Tag = track};
            int listIconIndex = GetTrackTypeImageListIndex(track);
            if (listIconIndex > -1)
            {
                listItem.ImageIndex = listIconIndex;
                listItem.ToolTipText = String.Format("Available as {0}", StringHelper.BuildTrackFormatFlagString(track));
            }
            listItem.SubItems.Add(track.Title);
            listItem.SubItems.Add(track.Artist);
            listItem.SubItems.Add(track.Remixer);
            listItem.SubItems.Add(track.ReleaseDate.ToShortDateString());
            // The price is read from the controller only when the row is built, so a later price
            // change shows only once the row is recreated.
            listItem.SubItems.Add(_applicationController.GetCheapestPriceForTrackAsString(track));
            return listItem;
        }
        /// <summary>
        /// Marshals to the UI thread if needed, then appends one shortlist row built from the
        /// track.
        /// </summary>
        public void AddTrackToShortlistGUI(DLL_Track trackToAdd)
        {
            if (InvokeRequired)
            {
                Invoke(new AddTrackToShortlistGUICallback(AddTrackToShortlistGUI), trackToAdd);
                return;
            }
            ShortlistTrackList.Items.Add(CreateShortlistGUITrackItem(trackToAdd));
        }

        /// <summary>
        /// All rows are built first and then added in a single AddRange call rather than one Add
        /// per track.
        /// </summary>
        public void AddTracksToPlaylistGUI(List<DLL_Track> tracksToAdd)
        {
            //call self on correct thread if necessary
            if (InvokeRequired)
            {
                Invoke(new AddTracksToPlaylistGUICallback(AddTracksToPlaylistGUI), tracksToAdd);
                return;
            }
            //create tracks
            var tempListViewItems = new List<ListViewItem>();
            foreach (DLL_Track track in tracksToAdd)
            {
                tempListViewItems.Add(CreatePlaylistGUITrackItem(track));
            }
            PlaylistTrackList.Items.AddRange(tempListViewItems.ToArray());
        }

        /// <summary>
        /// Tracks pass through the controller's AddOrUpdateTracksToPlaylist first. Only the tracks
        /// it returns get new rows.
        /// </summary>
        public void AddTracksToPlaylist(List<DLL_Track> tracksToAdd)
        {
            if (InvokeRequired)
            {
                Invoke(new AddTracksToPlaylistCallback(AddTracksToPlaylist), tracksToAdd);
                return;
            }

            AddTracksToPlaylistGUI(_applicationController.AddOrUpdateTracksToPlaylist(tracksToAdd, true));
        }

        /// <summary>
        /// Does nothing if no row holds this track.
        /// </summary>
        public void RemoveTrackFromPlayListGUI(DLL_Track trackToRemove)
        {
            var item = FindPlaylistGUIItemByTrack(trackToRemove);
            if(item != null)
            {
                PlaylistTrackList.Items.Remove(item);
            }
        }

        /// <summary>
        /// Each track triggers a full scan of the playlist rows, so removing n tracks from m rows
        /// costs about n times m comparisons. Tracks with no row are skipped.
        /// </summary>
        public void RemoveTracksFromPlayListGUI(List<DLL_Track> tracksToRemove)
        {
            foreach (DLL_Track track in tracksToRemove)
            {
                ListViewItem item = FindPlaylistGUIItemByTrack(track);
                if (item != null)
                {
                    PlaylistTrackList.Items.Remove(item);
                }
            }
        }

        /// <summary>
        /// Like the playlist version, this is a no-op when the shortlist has no row for the track.
        /// </summary>
        public void RemoveTrackFromShortListGUI(DLL_Track trackToRemove)
        {
            ListViewItem item = FindShortlistGUIItemByTrack(trackToRemove);
            if (item != null)
            {
                ShortlistTrackList.Items.Remove(item);
            }
        }

        /// <summary>
        /// A linear scan comparing each row's Tag with DLL_Track.Equals. Rows whose Tag is not a
        /// DLL_Track are skipped, the first match is returned, and null means no row holds the
        /// track.
        /// </summary>
        ListViewItem FindPlaylistGUIItemByTrack(DLL_Track trackToFind)
        {
            foreach (ListViewItem item in PlaylistTrackList.Items)
            {
                var track = item.Tag as DLL_Track;
                if (track != null && track.Equals(trackToFind))
                {
                    return item;
                }
            }
            return null;
        }
        #endregion
    }
}
