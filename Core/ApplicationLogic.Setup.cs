/*
 * Builds and wires the application core at start-up, and holds the operations the UI calls later:
 * clearing preloaded previews, AutoSync control, profile updates, track searches, and proxy and
 * geo-location setup. Setup runs its steps in a fixed order. Configuration paths and logging come
 * first, then the database and stored settings, then geo location, currency and exchange rates,
 * and then the instance ID. After those come the managers that depend on them, event bindings and
 * timers, and finally a server profile update. System.Timers timers drive the later background
 * work: the AutoSync timer polls AutoSyncManager and the housekeeping timer sends profile updates,
 * both on thread-pool threads. Results go back to the UI through the Raise methods, which do
 * nothing, or answer Cancel, when nobody has subscribed.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using APICommon;
using APICommon.ActionTracking;
using APICommon.Authentication;
using APICommon.Common;
using APICommon.InAppMessaging;
using Core.ActionTracking;
using Core.AutoSync;
using Core.InAppMessaging;
using Core.ShoppingCartLogic;
using Core.SyncLogic;
using Core.TrackDatasourceConfiguration;
using ICSharpCode.SharpZipLib.Zip;
using log4net;
using log4net.Config;
using log4net.Core;
using Core.WebDialog;
using Timer = System.Timers.Timer;

#endregion

namespace Core
{
    /// <summary>
    /// ApplicationLogic class
    /// All application logic goes here, accessed and managed by the UI
    /// </summary>
    public partial class ApplicationLogic
    {
        /// <summary>
        /// Must run before the other members here, since nearly all of them read the fields it
        /// fills (_appSettings, the managers, the timers). Its order matters: the configuration
        /// path is set before logging and the database path use it, and settings are loaded before
        /// the proxy, geo-location and currency steps read them.
        /// </summary>
        private void Setup(IEnvironmentSettings environmentSettings, MediaPlayer mediaPlayer, IAudioConverter audioConverter)
        {
            FireAppLoadEvent("Loading configuration..");

            ConfigurationHelper.SetConfigurationPath(environmentSettings.ApplicationDataPath);
            ConfigurationHelper.SetApplicationInstallPath(environmentSettings.ApplicationInstallPath);
            ConfigurationHelper.SetApplicationReportLocation(environmentSettings.ApplicationReportPath);

            _envSettings = environmentSettings;
            // _envSettings has to be assigned first, because BuildPlatformIdentifier reads
            // PlatformIdentifier from that field rather than from the parameter.
            _platformIdentifier = BuildPlatformIdentifier();

            StatsHelper.SetAppLogic(this);
            SyncHelper.SetAppLogic(this, environmentSettings);
            ShoppingCartHelper.SetAppLogic(this);

            // log4net is configured only when an install path is given. LoggingPath goes into the
            // global context before ConfigureAndWatch so the XML config can use it.
            // ConfigureAndWatch also reloads the file whenever it changes on disk.
            if (environmentSettings.ApplicationInstallPath != null)
            {
                string log4NetLoggingConfig = Path.Combine(environmentSettings.ApplicationInstallPath, "core.logging.xml");
                GlobalContext.Properties["LoggingPath"] = Path.Combine(ConfigurationHelper.sConfigurationPath, @"logs");
                XmlConfigurator.ConfigureAndWatch(new FileInfo(log4NetLoggingConfig));
            }


            LogWriter.Info("Starting Trackhunter");
            LogWriter.Info(string.Format("Version [{0}]", GetCodeVersion()));

            //if we had to download a patch before we started, remove it
            if (File.Exists(_envSettings.TempAppUpdateFilePath))
            {
                LogWriter.Debug("Deleting patch file");
                // A failed delete is only logged; start-up carries on and tries again on the next
                // start, because the file still exists.
                try
                {
                    File.Delete(_envSettings.TempAppUpdateFilePath);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed to remove old patch file [" + _envSettings.TempAppUpdateFilePath + "]"));
                }

            }

            //keep a copy of the actual media player as we don't fully expose it ot the application layer
            _boundMediaPlayer = mediaPlayer;

            //keep a copy of the actual converter instance, as we don't fully expose it to the application layer
            _audioConverter = audioConverter;


            //initialise currency manager
            CurrencyManager.Setup();

            LogWriter.Debug("Setting up configuration helper");
            _configHelper = new ConfigurationHelper();

            //setup manager objects
            LogWriter.Debug("Setting up data access manager");
            // The database file lives in the configuration folder set above, so
            // SetConfigurationPath must have run first.
            _dataAccessManager = new DataAccessManager(Path.Combine(ConfigurationHelper.sConfigurationPath, "trackhunter.s3db"));

            LogWriter.Debug("Setting up facebook manager");
            _facebookManager = new FacebookManager(_dataAccessManager, _envSettings.ApplicationDataPath);

            LogWriter.Debug("Setting locked application settings");
            LockedAppSettingManager.SetLockedSettings(environmentSettings.LockedAppSettings);

            LogWriter.Debug("Loading application settings");
            // From here on _appSettings is the one in-memory settings object; the steps below
            // change it and persist it through SaveApplicationSettings.
            _appSettings = _dataAccessManager.LoadApplicationSettings();
            LogWriter.Debug("Validating application settings");
            _appSettings.ValidateSettings();

            //internal
            ActionManager.SetDataAccessManager(_dataAccessManager);
            InAppMessageManager.SetupManager(this, _dataAccessManager);
            AutoSyncManager.Initialise(this, _appSettings, environmentSettings);
            TrackDatasourceConfigFactory.Initialise(_dataAccessManager);

            // Runs before the geo lookup, exchange-rate refresh and profile update that follow,
            // and after the settings it reads have been loaded.
            SetupProxy();

            FireAppLoadEvent("Setting geo location and currency..");

            // The country is resolved only while none is stored; once saved, later starts reuse it
            // and skip the lookup.
            if (_appSettings.GeoLocationCountryCode == null)
            {
                LogWriter.Debug("No Geo Location set, trying to resolve current location");
                var CountryResolved = CurrencyManager.ResolveGeoLocation();
                LogWriter.Info("Geo Location Resolved to [" + CountryResolved + "]");
                _appSettings.GeoLocationCountryCode = CountryResolved;
                SaveApplicationSettings();
            }
            else
            {
                LogWriter.Info("Geo Location [" + _appSettings.GeoLocationCountryCode + "]");
            }

            // Currency is derived only when it is unset and a country is known. If the geo lookup
            // returned null, currency stays null and the else branch logs empty brackets.
            if (_appSettings.CurrencyCode == null && _appSettings.GeoLocationCountryCode != null)
            {
                LogWriter.Debug("No currency set, setting currency based on geo location");
                string CurrencyFromGeoCountry = CurrencyManager.ResolveGeoLocationToCurrency(_appSettings.GeoLocationCountryCode);
                LogWriter.Info("Currency Code Resolved to [" + CurrencyFromGeoCountry + "]");
                _appSettings.CurrencyCode = CurrencyFromGeoCountry;
                SaveApplicationSettings();
            }
            else
            {
                LogWriter.Info("Currency Code [" + _appSettings.CurrencyCode + "]");
            }

            FireAppLoadEvent("Refreshing exchange rates..");
            // Depends on CurrencyCode, so it has to follow the currency step above.
            RefreshExchangeRates();
            LogWriter.Info("Refreshed exchange rates");

            // An instance ID is generated from the platform, the four-part version and a random
            // 10-character string whenever the stored one is invalid, and saved.
            if(ApiUtils.ApplicationInstanceIdIsValid(_appSettings.ApplicationInstanceId) == false)
            {
                var instanceEntity = new ApplicationInstanceEntity(PlatformIdentifier, GetCodeVersion().ToString(4), StringHelper.RandomString(10));
                _appSettings.ApplicationInstanceId = ApiUtils.GenerateApplicationInstanceIdFromEntity(instanceEntity);
                SaveApplicationSettings();
            }

            //now get user agent string and cookie agent
            UserAgentString = MakeUserAgentString();
            RefererString = MakeRefererString();
            // Copied only after the ID may have been regenerated and saved above, so the public
            // value matches the stored setting.
            ApplicationInstanceId = _appSettings.ApplicationInstanceId;

            // The datasource manager is built from the datasource configuration for the current
            // settings and code version. It must exist before the track list managers, the storage
            // migrator and SetupGeoLocation, which all use it.
            _datasourceManager = new DatasourceManager(TrackDatasourceConfigFactory.CreateDatasourceList(_appSettings, GetCodeVersion()), _dataAccessManager, _appSettings);
            _trackHistoryManager = new TrackHistoryManager(_configHelper, _dataAccessManager);
            _playlistManager = new TrackListManager(_configHelper, mediaPlayer, _trackHistoryManager, _configHelper.GetPlaylistStoragePath(), TrackListType.Playlist, _datasourceManager, _dataAccessManager, _envSettings.PreloadDirectory);
            // The shortlist manager differs from the playlist manager only in its storage path,
            // its list type and the null passed where the playlist manager gets the track history
            // manager.
            _shortlistManager = new TrackListManager(_configHelper, mediaPlayer, null, _configHelper.GetShortlistStoragePath(), TrackListType.Shortlist, _datasourceManager, _dataAccessManager, _envSettings.PreloadDirectory);
            _filterManager = new FilterManager(_dataAccessManager);
            _updateManager = new UpdateManager(_configHelper, _envSettings);
            _storageMigrator = new StorageMigrator(_configHelper, _dataAccessManager, _trackHistoryManager, _playlistManager, _shortlistManager, _datasourceManager);

            LogWriter.Info("Manager objects setup");

            // Needs _datasourceManager, so it cannot move above the manager construction.
            SetupGeoLocation();

            // Handlers are bound only once every manager they reach exists.
            _dataAccessManager.TracksLoadedToTracklistEvent += TracksLoadedToTrackList;
            _storageMigrator.MigrationProgressEvent += MigrateStorageProgressUpdate;

            _boundMediaPlayer.BufferingStartedEvent += MediaPlayerBufferingStartedHandler;
            _boundMediaPlayer.BufferingFinishedEvent += MediaPlayerBufferingFinishedHandler;

            AutoSyncManager.AutoSyncPollStarted += HandleAutoSyncPollStartedEvent;
            AutoSyncManager.AutoSyncPollFinished += HandleAutoSyncPollFinishedEvent;
            AutoSyncManager.AutoSyncPollError += HandleAutoSyncPollErrorEvent;
            _facebookManager.OpenWebDialogEvent += RaiseOpenWebDialogEvent;
            _playlistManager.NotificationMessageEvent += RaiseShowNotificationMessageEvent;

            LogWriter.Info("Event bindings setup");

            //setup our timer
            _fastListenTimer = new Timer(1000 * (_appSettings.iFastPreviewSeconds));
            _fastListenTimer.Elapsed += new System.Timers.ElapsedEventHandler(FastListenTimerTick);
            _fastListenTimer.Enabled = false;

            // The 100 ms play-next and replay timers are also created stopped and enabled only
            // when needed.
            _playNextTrackTimer = new Timer(100);
            _playNextTrackTimer.Elapsed += new System.Timers.ElapsedEventHandler(PlayNextTrackTimerTick);
            _playNextTrackTimer.Enabled = false;

            _replayCurrentTrackTimer = new Timer(100);
            _replayCurrentTrackTimer.Elapsed += new System.Timers.ElapsedEventHandler(ReplayCurrentTrackTimerTick);
            _replayCurrentTrackTimer.Enabled = false;

            // Created stopped; SetAutoSyncTimer at the end of Setup starts it only if AutoSync is
            // active.
            _autoSyncTimer = new Timer(1000 * environmentSettings.AutoSyncPollIntervalSeconds);
            _autoSyncTimer.Elapsed += new System.Timers.ElapsedEventHandler(AutoSyncTimerElapsed);
            _autoSyncTimer.Enabled = false;

            // Housekeeping is the only timer enabled here, so profile updates keep repeating for
            // as long as the object lives.
            _housekeepingTimer = new Timer(1000 * HousekeepingPollIntervalSeconds); // 5mins in ms
            _housekeepingTimer.Elapsed += HousekeepingTimerElapsed;
            _housekeepingTimer.Enabled = true;

            RecalculatePlaylistSkipBuffer();

            LogWriter.Info("Timers and buffer setup");

            // Each link's third argument is a template with __ARTIST__ and __TITLE__ placeholders,
            // which are filled in for the track being looked up.
            _customFindItOnLinks.Add(new CustomFindItOnLink("SoundCloud", "http://soundcloud.com/search?q=", "__ARTIST__ __TITLE__"));
            _customFindItOnLinks.Add(new CustomFindItOnLink("YouTube", "http://www.youtube.com/results?filters=video&lclk=video&search_query=", "__ARTIST__ __TITLE__"));
            _customFindItOnLinks.Add(new CustomFindItOnLink("Google", "https://www.google.co.uk/#q=", "__ARTIST__ __TITLE__"));

            // Runs before the load-time profile update below, which collects actions from
            // ActionManager to send.
            ActionManager.CleanDeadActions();
            AutoSyncManager.Cleanup();

            FireAppLoadEvent("Checking sources..");
            // Its result is ignored; a failed update is logged inside and start-up continues.
            UpdateApplicationProfileAndFetchServerData(PiggybackProfileUpdateContext.AppLoad);

            // Enabling the AutoSync timer comes after the profile update, so the first poll cannot
            // start before it.
            SetAutoSyncTimer(IsAutoSyncActive());
            // Done last because it reads the profile ID, instance ID and datasource configuration
            // versions, all set up above.
            CollectAndExposeDetailedVersionInformation();
        }

        /// <summary>
        /// Raised on a thread-pool thread. A tick that finds an AutoSync poll running is skipped,
        /// not retried, so the next attempt waits a full interval.
        /// </summary>
        private void HousekeepingTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!AutoSyncPollInProgress())
            {
                UpdateApplicationProfileAndFetchServerData(PiggybackProfileUpdateContext.DailyMaintenance);
            }
        }

        /// <summary>
        /// Copies the playlist's preloaded tracks into a new list before passing them to
        /// ClearPreloads.
        /// </summary>
        public void ClearPlaylistPreloads()
        {
            var tracks = new List<DLL_Track>();
            tracks.AddRange(_playlistManager.GetPreloadedTracks());

            ClearPreloads(tracks);
        }

        public void ClearShortlistPreloads()
        {
            var tracks = new List<DLL_Track>();
            tracks.AddRange(_shortlistManager.GetPreloadedTracks());

            ClearPreloads(tracks);
        }

        /// <summary>
        /// A track preloaded in both lists appears twice here, but ClearPreloads only clears
        /// entries that still have a preview URL, so the second pass finds nothing to do.
        /// </summary>
        public void ClearAllPreloads()
        {
            var tracksToClear = new List<DLL_Track>();
            tracksToClear.AddRange(_playlistManager.GetPreloadedTracks());
            tracksToClear.AddRange(_shortlistManager.GetPreloadedTracks());

            ClearPreloads(tracksToClear);
        }

        /// <summary>
        /// Wraps a single track so it goes through the same path and events as a batch.
        /// </summary>
        public void ClearPreload(DLL_Track track)
        {
            ClearPreloads(new List<DLL_Track>() { track });
        }

        /// <summary>
        /// Each given track is matched against both the playlist and the shortlist, whichever list
        /// it came from. A match is cleared only if it still has a preloaded preview URL, and each
        /// clear is saved and raises a track-updated event. PreloadsChanged fires once at the end,
        /// and only if something changed. For example, two tracks where the first is preloaded in
        /// both lists and the second in neither give updatedCount 2 and one PreloadsChanged. A null
        /// or empty list does nothing, not even the notification.
        /// </summary>
        public void ClearPreloads(List<DLL_Track> tracks)
        {
            if (tracks != null && tracks.Count > 0)
            {
                // The count shown is the number of tracks requested, not the number actually
                // cleared.
                RaiseShowNotificationMessageEvent(NotificationMessage.General, string.Format("Clearing {0} offline previews", tracks.Count));
                int updatedCount = 0;
                foreach (var track in tracks)
                {
                    var onDeviceTrack = _playlistManager.GetTrackListItemThatMatches(track);
                    if (onDeviceTrack != null && string.IsNullOrEmpty(onDeviceTrack.PreloadedPreviewURL) == false)
                    {
                        onDeviceTrack.UnPreload();
                        _dataAccessManager.UpdateTrackInList(onDeviceTrack, TrackListType.Playlist, "Unpreload");
                        RaiseTrackUpdatedEvent(onDeviceTrack, TrackListType.Playlist);
                        updatedCount++;
                    }
                    var onDeviceShortlistTrack = _shortlistManager.GetTrackListItemThatMatches(track);
                    if (onDeviceShortlistTrack != null && string.IsNullOrEmpty(onDeviceShortlistTrack.PreloadedPreviewURL) == false)
                    {
                        onDeviceShortlistTrack.UnPreload();
                        _dataAccessManager.UpdateTrackInList(onDeviceShortlistTrack, TrackListType.Shortlist, "Unpreload");
                        RaiseTrackUpdatedEvent(onDeviceShortlistTrack, TrackListType.Shortlist);
                        updatedCount++;
                    }
                }
                if (updatedCount > 0)
                {
                    RaisePreloadsChangedEvent();
                }
            }
        }

        /// <summary>
        /// Cached in a field so the UI can show it without rebuilding the string.
        /// </summary>
        private void CollectAndExposeDetailedVersionInformation()
        {
            _detailedVersionInformation = GetDetailedVersionInformation();
        }

        private string GetDetailedVersionInformation()
        {
            string version_info = "ProfileID: " + GetRemoteProfileID() + "\n";
            version_info += "InstanceID: " + GetAppInstanceID() + "\n";

            version_info += "\nCode version info:\n";
            version_info += "Core: " + GetCodeVersion() + "\n";
            // The library version is read from the assembly that contains GeneralHelper, which is
            // separate from the one GetCodeVersion reports.
            var libName = typeof(GeneralHelper).Assembly.GetName();
            version_info += "(" + libName.Name + ") Library: " + libName.Version + "\n";

            version_info += "\nMusic source config version info:\n";
            // Each entry becomes a "key: version" line in the order the datasource manager returns
            // them.
            foreach (KeyValuePair<string, long> item in _datasourceManager.GetConfigurationVersionInformation())
            {
                version_info += item.Key + ": " + item.Value + "\n";
            }

            return version_info;
        }

        /// <summary>
        /// When the setting is off, tagging leaves the shortlist unchanged.
        /// </summary>
        public void ProcessTaggedTrack(DLL_Track trackTagged)
        {
            if (GetApplicationSettings().RemoveFileFromShortlistAfterTagging)
            {
                RemoveTrackFromShortlist(trackTagged, true, true);
            }
        }

        /// <summary>
        /// Static forwarder from AutoSyncManager's event to the static handler field; it does
        /// nothing when no handler is attached.
        /// </summary>
        private static void HandleAutoSyncPollFinishedEvent()
        {
            if (_autoSyncPollFinishedHandlers != null)
            {
                _autoSyncPollFinishedHandlers();
            }
        }

        private static void HandleAutoSyncPollStartedEvent()
        {
            if (_autoSyncPollStartedHandlers != null)
            {
                _autoSyncPollStartedHandlers();
            }
        }

        /// <summary>
        /// AutoSync errors are shown as an OK-only error dialog; the button result is ignored.
        /// </summary>
        internal void HandleAutoSyncPollErrorEvent(string message)
        {
            RaiseShowMessageEvent("AutoSync", message, MessageType.Error, MessageButtons.Ok);
        }

        /// <summary>
        /// Runs on a thread-pool thread. It passes the room left in each list, so with a cap of 500
        /// and 480 playlist items the playlist allowance is 20.
        /// </summary>
        void AutoSyncTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            AutoSyncManager.PollChanges(MaxTracklistItems - _playlistManager.GetTrackList().Count, MaxTracklistItems - _shortlistManager.GetTrackList().Count, TrackListsAreDisplayingView());

            if (_autoSyncTimer.AutoReset == false) //fib a little - we only ran on demand (not a normal tick) so need to set the timer up properly so it fires again
            {
                // Stopping before changing Interval and AutoReset, then starting again, makes the
                // next tick come one full polling interval after this on-demand run.
                _autoSyncTimer.Stop();
                _autoSyncTimer.Interval = _envSettings.AutoSyncPollIntervalSeconds * 1000; //timer interval is in ms
                _autoSyncTimer.AutoReset = true;
                _autoSyncTimer.Start();
            }
        }

        /// <summary>
        /// Does nothing unless AutoSync is active, the timer is enabled and no poll is running.
        /// Otherwise it fires the timer once after 1 ms instead of calling PollChanges directly, so
        /// the poll runs through AutoSyncTimerElapsed, which restores the normal interval.
        /// </summary>
        public void DoAutoSync()
        {
            if (AutoSyncManager.AutoSyncActive && _autoSyncTimer.Enabled && !AutoSyncManager.PollInProgress())
            {
                _autoSyncTimer.Stop();
                _autoSyncTimer.AutoReset = false;
                _autoSyncTimer.Interval = 1; //ms: just run as close to now as possible
                _autoSyncTimer.Start(); //run now in the most controlled way possible
            }
        }

        /// <summary>
        /// Switching catch-up on also requests an immediate poll when AutoSync can run; switching
        /// it off only changes the flag.
        /// </summary>
        public void ToggleAutoSyncCatchup()
        {
            if (AutoSyncManager.CatchupIsOn())
            {
                AutoSyncManager.Catchup(false);
                LogWriter.Debug(@"Switched AutoSyncCatchup Off");
            }
            else
            {
                AutoSyncManager.Catchup(true);
                LogWriter.Debug(@"Switched AutoSyncCatchup On");

                if (AutoSyncManager.AutoSyncActive && _autoSyncTimer.Enabled && !AutoSyncManager.PollInProgress())
                {
                    DoAutoSync();
                }
            }
        }

        /// <summary>
        /// Returns the AutoSync state after the call. The userResponse argument only matters when
        /// switching on.
        /// </summary>
        public bool ToggleAutoSyncState(MessageResult userResponse = MessageResult.Cancel)
        {
            // The new state is the opposite of the stored setting, not of AutoSyncManager's flag.
            bool newAutoSyncState = _appSettings.AutoSyncActive == false;

            // A negative ProfileId means no remote profile is linked; -1 is what
            // GetRemoteProfileID shows as "Not set". The state is returned unchanged.
            if (newAutoSyncState && _appSettings.ProfileId < 0)
            {
                RaiseShowMessageEvent("Facebook Account Required for AutoSync", "Please connect Trackhunter to your Facebook account to use Trackhunter on multiple devices", MessageType.Exclamation, MessageButtons.Ok);

                return _appSettings.AutoSyncActive;
            }

            if (newAutoSyncState) 
                //if we're switching it on, ask the user if they want to get data already on other devices onto this device
            {
                // Cancel (the default) or Default means no answer was passed in, so the user is
                // asked. A caller can pass Yes or No to skip the prompt. When no handler is
                // attached, RaiseShowMessageEvent returns Cancel, so AutoSync stays off.
                if (userResponse == MessageResult.Cancel || userResponse == MessageResult.Default)
                {
                    userResponse = RaiseShowMessageEvent("AutoSync",
                                                         "As you've just switched AutoSync on, would you like to pull the data that already exists on your other devices onto this device?",
                                                         MessageType.Question, MessageButtons.YesNoCancel);
                }

                // Yes and No both switch AutoSync on; only Yes also asks other devices for their
                // data.
                if (userResponse != MessageResult.Cancel)
                {
                    _appSettings.AutoSyncActive = true;
                }

                if (userResponse == MessageResult.Yes)
                {
                    AutoSyncManager.SendGetDataFromAnotherDeviceRequest();
                    RaiseShowNotificationMessageEvent(NotificationMessage.General,
                                                      "Waiting for data from another device, make sure your other device is switched on and AutoSync is enabled, it can take some time depending on the amount of data.");
                }
            }
            else //turning autosync off
            {
                // Switching off also empties the local queue.
                _appSettings.AutoSyncActive = false;
                AutoSyncManager.ClearLocalQueue();
            }

            // On Cancel when switching on, the timer is left as it was. Turning AutoSync off always
            // stops it.
            if (userResponse != MessageResult.Cancel || !newAutoSyncState)//only change anything if the user didn't hit cancel
            {
                SetAutoSyncTimer(newAutoSyncState);
            }

            // A poll is requested straight away whenever AutoSync ended up on.
            if (_appSettings.AutoSyncActive)
            {
                DoAutoSync();
            }

            return _appSettings.AutoSyncActive;
        }

        /// <summary>
        /// Always returns true. The poll is only requested: DoAutoSync does nothing unless AutoSync
        /// is active, its timer is enabled and no poll is running.
        /// </summary>
        public bool SendAllAutoSyncDataToOtherDevices()
        {
            RaiseShowNotificationMessageEvent(NotificationMessage.General, "Collecting data to send to other Trackhunter device");
            AutoSyncManager.CollectDataToSendToOtherDevices(_datasourceManager, _playlistManager, _shortlistManager);
            DoAutoSync();
            RaiseShowNotificationMessageEvent(NotificationMessage.General, "Data collected and sent to other Trackhunter device");
            return true;
        }

        /// <summary>
        /// Stopping an enabled timer before Start restarts its countdown from now, so a changed
        /// interval takes effect at once.
        /// </summary>
        private void SetAutoSyncTimer(bool state)
        {
            if (state)
            {
                if (_autoSyncTimer.Enabled) _autoSyncTimer.Stop(); //to allow us to change the interval
                _autoSyncTimer.Start();
            }
            else
            {
                _autoSyncTimer.Stop();
            }
        }
        
        /// <summary>
        /// Reads AutoSyncManager's flag rather than _appSettings; Setup passed _appSettings to
        /// AutoSyncManager.Initialise.
        /// </summary>
        public bool IsAutoSyncActive()
        {
            return AutoSyncManager.AutoSyncActive;
        }

        public bool AutoSyncPollInProgress()
        {
            return AutoSyncManager.PollInProgress();
        }

        public string GetAppInstanceID()
        {
            return _appSettings.ApplicationInstanceId;
        }

        /// <summary>
        /// -1 is reported as "Not set", and any other value is formatted with the invariant culture
        /// so no locale-specific symbols appear.
        /// </summary>
        public string GetRemoteProfileID()
        {
            if (_appSettings.ProfileId == -1)
            {
                return "Not set";
            }
            else
            {
                return _appSettings.ProfileId.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets the version of this assembly.
        /// </summary>
        /// <returns></returns>
        public static Version GetCodeVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        public InAppMessage GetInAppMessage()
        {
            return InAppMessageManager.GetMessage();
        }

        /// <summary>
        /// Builds a fixed message with ID "test", release time now, expiration DateTime.MinValue,
        /// null as the fourth argument and two action buttons. Nothing is queued or stored.
        /// </summary>
        public InAppMessage GetTestInAppMessage()
        {
            var messageID = "test";
            var releaseDate = DateTime.Now;
            var targetPlatform = TargetPlatforms.All;
            var expirationCriteria = ExpirationCriterias.NotRead;
            var displayCriteria = DisplayCriterias.All;
            var url = "http://www.musicfinder.example/InAppMessaging/PodcastPromo.html";
            var expirationDate = DateTime.MinValue;

            var actionButtons = new List<InAppMessageActionButton>();
            actionButtons.Add(new InAppMessageActionButton("See the Podcast", @"www.musicfinder.example/Podcast"));
            actionButtons.Add(new InAppMessageActionButton("Subscribe", @"www.musicfinder.example/Podcasts/podcast.xml"));

            return new InAppMessage(messageID, releaseDate, targetPlatform, null, expirationCriteria, displayCriteria, url, expirationDate, actionButtons);
        }

        /// <summary>
        /// Messages are tracked by MessageID only, so any message object carrying the same ID marks
        /// the same entry.
        /// </summary>
        public void MarkInAppMessageRead(InAppMessage message)
        {
            InAppMessageManager.MarkMessageRead(message.MessageID);
        }

        public void MarkInAppMessageActionTaken(InAppMessage message, string actionTaken)
        {
            InAppMessageManager.MarkMessageActionTaken(message.MessageID, actionTaken);
        }

        /// <summary>
        /// Joins the environment's platform identifier and Environment.OSVersion with a colon and
        /// cuts the result to 50 characters. It is used in profile updates and instance IDs.
        /// </summary>
        private string BuildPlatformIdentifier()
        {
            return StringHelper.TruncateString(_envSettings.PlatformIdentifier + ":" + Environment.OSVersion, 50);
        }

        /// <summary>
        /// Sends the instance ID, platform, code version, country and pending actions to the
        /// server. Returns true only if the call succeeds and its XML reply parses into a non-null
        /// response.
        /// </summary>
        internal bool UpdateApplicationProfileAndFetchServerData(PiggybackProfileUpdateContext context)
        {
            var appVersion = GetCodeVersion();

            var actionsToConsume = ActionManager.GetActionsToConsumeRemotely();

            var result = ApiUtils.SendApplicationProfileUpdate(_appSettings.ApplicationInstanceId, PlatformIdentifier, appVersion, _appSettings.GeoLocationCountryCode, actionsToConsume, context);
            if (result.Success)
            {
                LogWriter.Info(result);

                // Actions are marked consumed as soon as the server reports success, even if the
                // reply below then fails to parse.
                ActionManager.MarkActionsConsumed(actionsToConsume);
                
                try
                {
                    var responseMessage = SerializerHelper.DeserializeFromXml<ProfileUpdatePiggybackResponse>(result.Message);

                    if (responseMessage != null)
                    {
                        // The stored remote profile is replaced whole, and the reply's in-app
                        // messages are queued for GetInAppMessage.
                        RemoteAppProfile = responseMessage.RemoteAppProfile;

                        InAppMessageManager.QueueMessages(responseMessage.InAppMessages);

                        return true;
                    }
                }
                catch (Exception)
                {
                    // A reply that throws while parsing returns false without logging. A reply
                    // that parses to null falls through to the error log below.
                    return false;
                }
            }

            LogWriter.Error(result);

            return false;
        }

        public DataAccessManager GetDataAccessManager()
        {
            return _dataAccessManager;
        }

        public DatasourceManager GetDatasourceManager()
        {
            return _datasourceManager;
        }

        public TrackHistoryManager GetTrackHistoryManager()
        {
            return _trackHistoryManager;
        }

        /// <summary>
        /// Following means at least one include filter exists.
        /// </summary>
        public bool IsFollowingSomething()
        {
            return _filterManager.HasIncludeFilters();
        }

        public string BuildSeeItOnURL(DLL_TrackSource trackSource)
        {
            return _datasourceManager.BuildSeeItOnURL(trackSource);
        }
        /// <summary>
        /// Returns a copy, so callers cannot add to or remove from the built-in link list.
        /// </summary>
        public CustomFindItOnLink[] GetCustomFindItOnLinks()
        {
            return _customFindItOnLinks.ToArray();
        }

        /// <summary>
        /// Returns false and starts nothing while another background job is processing. The job
        /// label joins each non-empty criterion, so Artist A and Label L give 'Searching for artist
        /// "A" label "L"..'. The leading space on each part fills the gap after "for".
        /// </summary>
        public bool SearchForTracks(SearchCriteria searchCriteria)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                string stringSearch = "";

                if (string.IsNullOrEmpty(searchCriteria.Artist) == false)
                {
                    stringSearch = stringSearch + " artist \"" + searchCriteria.Artist + "\"";
                }
                if (string.IsNullOrEmpty(searchCriteria.Title) == false)
                {
                    stringSearch = stringSearch + " title \"" + searchCriteria.Title + "\"";
                }
                if (string.IsNullOrEmpty(searchCriteria.Label) == false)
                {
                    stringSearch = stringSearch + " label \"" + searchCriteria.Label + "\"";
                }

                LogWriter.Debug("Start TrackSearch()");
                BackgroundJobManager.StartJob(() => BackgroundTrackSearch(searchCriteria), string.Format("Searching for{0}..", stringSearch));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Warns when the rates are older than the staleness threshold. DateTime.MinValue means
        /// they were never refreshed, and since MinValue plus the threshold is always in the past,
        /// that case always warns, with its own wording.
        /// </summary>
        public void StartupChecks()
        {
            // we haven't refreshed the exchange rates for a while
            DateTime exchangeratesLastRefreshed = CurrencyManager.ExchangeRatesLastRefreshed(_appSettings.CurrencyCode);
            LogWriter.Info("Exchange Rates Last Refreshed [" + exchangeratesLastRefreshed + "]");

            if (exchangeratesLastRefreshed.AddDays(ExchangeRateStaleThesholdDays) <= DateTime.Now)
            {
                if (exchangeratesLastRefreshed != DateTime.MinValue)
                {
                    RaiseShowMessageEvent("Warning", "The exchange rates for your currency have not been refreshed since " + exchangeratesLastRefreshed.ToLongDateString() + " and need to be refreshed. The older your exchange rates become the more inaccurate prices may be.\n\nIf this problem continues please contact support at support@musicfinder.example", MessageType.Exclamation, MessageButtons.Ok);
                }
                else
                {
                    RaiseShowMessageEvent("Warning", "The exchange rates for your currency have not yet been refreshed and need to be refreshed. The older your exchange rates become the more inaccurate prices may be.\n\nIf this problem continues please contact support at support@musicfinder.example", MessageType.Exclamation, MessageButtons.Ok);
                }
            }
        }

        #region Raise Event methods
        /// <summary>
        /// Each Raise method checks its handler field for null first, so raising with no
        /// subscribers does nothing.
        /// </summary>
        internal void RaisePreloadsChangedEvent()
        {
            if (_preloadsChangedHandlers != null)
            {
                _preloadsChangedHandlers();
            }
        }

        internal void RaiseOpenWebDialogEvent(WebDialogSpec webDialogSpec)
        {
            if (_openWebDialogHandlers != null)
            {
                _openWebDialogHandlers(webDialogSpec);
            }
        }

        internal void RaiseShowNotificationMessageEvent(NotificationMessage messageType, string message)
        {
            if (ShowNotificationMessageEvent != null)
            {
                ShowNotificationMessageEvent(messageType, message);
            }
        }

        /// <summary>
        /// With several handlers attached, a multicast delegate returns the result of the last one
        /// invoked.
        /// </summary>
        internal MessageResult RaiseShowMessageEvent(string title, string message, MessageType messageType, MessageButtons messageButtons)
        {
            if (ShowMessageEvent == null)
            {
                return MessageResult.Cancel;
            }

            return ShowMessageEvent(title, message, messageType, messageButtons);
        }

        #endregion



        /// <summary>
        /// Runs as a background job. It queries each registered datasource in turn, filters and
        /// caps the results, adds them to the playlist and reports progress after each source. It
        /// stops early when the playlist is full, the result cap is reached or a stop is pending.
        /// Finish and cleanup run on every normal exit.
        /// </summary>
        private void BackgroundTrackSearch(SearchCriteria searchCriteria)
        {
            int totalDatasources = _datasourceManager.GetRegisteredDatasourcesForSearching().Count;
            if (totalDatasources > 0)
            {
                double progress = 0;
                // Each source is worth an equal share of 100, so with four sources progress
                // reports 25, 50, 75 and 100.
                double amountPerdatasource = 100d / totalDatasources;

                int track_added_so_far = 0;

                var datasources = _datasourceManager.GetRegisteredDatasourcesForSearching();
                int processedDatasources = 0;

                foreach (TrackDatasource datasource in datasources)
                {
                    processedDatasources++;

                    // Checked before each source, so a full playlist ends the search with a final
                    // 100% progress event and no further queries.
                    if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                    {
                        ReportMaxTracksLimitReached(TrackListType.Playlist);
                        RaiseSearchTracksProgressEvent(100, 0);
                        break;
                    }

                    var tracks = new List<DLL_Track>();
                    // A ContentFetchException from one source leaves its result empty and the
                    // search moves on; other exceptions are not caught here.
                    try
                    {
                    tracks = datasource.SearchTrackData(searchCriteria);
                    }
                    catch (ContentFetchException)
                    {
                        // can't do anything here since it's a background thread search
                        // just ignore the error
                    }

                    // remove tracks that don't match what we want
                    int tracks_added_latest = 0;
                    var tracksFilteredByMatches = new List<DLL_Track>();
                    foreach (DLL_Track track in tracks)
                    {
                        // Each field is compared only when it is the only criterion given, as a
                        // case-insensitive substring. With only Artist "abc", a track by "ABCD" is
                        // kept and one by "xyz" dropped. With two or more criteria, every returned
                        // track passes, leaving the datasource's own search to match them.
                        if (string.IsNullOrEmpty(searchCriteria.Artist) ||
                            string.IsNullOrEmpty(searchCriteria.Title) == false ||
                            string.IsNullOrEmpty(searchCriteria.Label) == false ||
                            track.Artist.ToLower().Contains(searchCriteria.Artist.ToLower()))
                        {
                            if (string.IsNullOrEmpty(searchCriteria.Title) ||
                                string.IsNullOrEmpty(searchCriteria.Artist) == false ||
                                string.IsNullOrEmpty(searchCriteria.Label) == false ||
                                track.Title.ToLower().Contains(searchCriteria.Title.ToLower()))
                            {
                                if (string.IsNullOrEmpty(searchCriteria.Label) ||
                                    string.IsNullOrEmpty(searchCriteria.Artist) == false ||
                                    string.IsNullOrEmpty(searchCriteria.Title) == false ||
                                    track.PublishingLabel.ToLower().Contains(searchCriteria.Label.ToLower()))
                                {
                                    tracksFilteredByMatches.Add(track);
                                }
                            }
                        }
                    }
                    tracks = tracksFilteredByMatches;

                    // Trims from the end so the running total cannot pass MaxSearchResults. With a
                    // cap of 50 and 45 already added, a batch of 10 is cut to 5.
                    while (track_added_so_far + tracks.Count > MaxSearchResults)
                    {
                        tracks.Remove(tracks[tracks.Count - 1]);
                    }

                    // add the new tracks
                    if (tracks.Count > 0)
                    {
                        // The running total uses the tracks actually added, which can be fewer
                        // than those offered.
                        var addedTracks = AddOrUpdateTracksToPlaylist(tracks, true);
                        tracks_added_latest = addedTracks.Count;
                        track_added_so_far = track_added_so_far + tracks_added_latest;

                        // now we've added new tracks we need to recalculate
                        RecalculatePlaylistSkipBuffer();

                        // raise the new tracks added event
                        RaiseTracksAddedToPlaylistEvent(addedTracks);
                    }

                    // Reaching the cap only marks the job to stop; the loop still reports
                    // progress, then breaks at the pending-stop check below.
                    if (track_added_so_far >= MaxSearchResults)
                    {
                        BackgroundJobManager.MarkToStop();
                    }

                    // raise the progress event
                    progress = progress + amountPerdatasource;
                    RaiseSearchTracksProgressEvent((int)progress, tracks_added_latest);
                    // The job frame shows processed sources out of the total, separately from the
                    // percentage in the progress event.
                    DoJobFrameUpdate(null, JobProgressHelper.CalculatePercentCompleteForCurrentTask(datasources.Count(), processedDatasources), JobActionResult.Success, true);

                    if (BackgroundJobManager.StopIsPending())
                    {
                        RaiseSearchTracksProgressEvent(100, 0);
                        break;
                    }
                }
            }
            else
            {
                RaiseSearchTracksProgressEvent(100, 0);
            }

            // Reached after the loop ends for any reason and also when no datasource is
            // registered, so the job is always finished and cleaned up.
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.CleanupJob();

            LogWriter.Debug("Finished TrackSearch()");
        }

        public void RefreshExchangeRates()
        {
            // Uses the currency stored in settings, so it must run after the currency has been
            // resolved.
            CurrencyManager.RefreshExchangeRates(_appSettings.CurrencyCode, false);
        }

        public void SetupGeoLocation()
        {
            // Pushes the stored country to every datasource; it needs calling again after the
            // geo-location setting changes.
            _datasourceManager.SetGeoLocationOnDatasources(_appSettings.GeoLocationCountryCode);
        }

        /// <summary>
        /// With UseProxy set, the address is given an http protocol if it lacks one and written
        /// back into the settings, though not saved here. It is then wrapped in a WebProxy whose
        /// false flag means local addresses are not bypassed. The same proxy goes to ContentFetcher
        /// and ApiUtils. Credentials are added only for a non-empty username, and the log masks the
        /// password with one asterisk per character. On failure the error is logged and neither
        /// client's proxy is changed. With UseProxy off, both are set to no proxy.
        /// </summary>
        public void SetupProxy()
        {
            // setup a working Proxy
            // set up the Proxy variables from the application settings
            if (_appSettings.UseProxy == true)
            {
                try
                {
                    _appSettings.ProxyAddress = StringHelper.EnsureUrlHasHttpProtocol(_appSettings.ProxyAddress);
                    var uri = new Uri(_appSettings.ProxyAddress);
                    WebProxy prox = new WebProxy(uri, false);

                    LogWriter.Info("Setting proxy URL[" + _appSettings.ProxyAddress + "]");

                    if (_appSettings.ProxyUsername != null && !_appSettings.ProxyUsername.Equals(""))
                    {
                        prox.Credentials = new NetworkCredential(_appSettings.ProxyUsername, _appSettings.ProxyPassword);
                        LogWriter.Info("Adding credentials to proxy Username[" + _appSettings.ProxyUsername + "] Password[" + new string('*', _appSettings.ProxyPassword.Length) + "]");
                    }

                    ContentFetcher.SetProxy(prox);
                    ApiUtils.SetProxy(prox);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed setting up proxy for address[" + _appSettings.ProxyAddress + "]"));
                }
            }
            else
            {
                ContentFetcher.SetProxy(null);
                ApiUtils.SetProxy(null);
            }
        

        }
    }
}
