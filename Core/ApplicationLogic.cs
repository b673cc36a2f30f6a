/*
 * Declares the shared state of the application's central controller: the delegate types and events
 * through which it pushes changes to the user interface, exposed settings, display labels and
 * messages, static limits and identifiers, and private fields for its managers, timers and flags.
 * Because the class is partial, every field here is shared by all of its declarations, so
 * playlist, shortlist, download, conversion and account work all read and write this same state.
 * The user interface attaches handlers to the events, and the controller raises them when tracks,
 * lists, downloads or prices change. The static values are plain fields with no initializers, so
 * code that reads them before they are assigned at runtime sees zero or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Threading;
using log4net;
using log4net.Config;
using Core.AutoSync;
using System.Runtime;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region Events
        /// <summary>
        /// A field-like event stays null while it has no subscribers, so code that raises it must
        /// check for null or copy it first; otherwise raising it before the user interface
        /// subscribes throws a NullReferenceException.
        /// </summary>
        public event LoadEventHandler AppLoadEvent;
        public event TrackListClearedEventHandler TrackListClearedEvent;
        public event CleanupProgressEventHandler CleanupProgressEvent;
        public event JobFrameUpdateEventHandler JobFrameUpdateEvent;
        public event ShowMessageEventHandler ShowMessageEvent;
        public event ShowNotificationMessageEventHandler ShowNotificationMessageEvent;
        public event DownloadCompleteEventHandler DownloadCompleteEvent;
        public event DownloadProgressEventHandler DownloadProgressEvent;
        public event PlayNextTrackEventHandler PlayNextTrackEvent;
        public event TracksAddedToPlaylistEventHandler TracksAddedToPlaylistEvent;
        public event TrackUpdateProgressEventHandler TrackUpdateProgressEvent;
        public event PlaylistChangedEventHandler PlaylistChangedEvent;
        public event TrackRemovedFromPlaylistEventHandler TrackRemovedFromPlaylistEvent;
        public event TracksRemovedFromPlaylistEventHandler TracksRemovedFromPlaylistEvent;
        public event TrackRemovedFromShortlistEventHandler TrackRemovedFromShortlistEvent;
        public event TrackLikedEventHandler TrackLikedEvent;
        public event TrackUpdatedEventHandler TrackUpdatedEvent;
        public event PreloadProgressEventHandler PreloadProgressEvent;
        public event PreloadFinishedEventHandler PreloadFinishedEvent;
        public event RecheckPricesProgressEventHandler RecheckPricesProgressEvent;
        public event SearchTracksProgressEventHandler SearchTracksProgressEvent;
        #endregion

        #region Properties
        /// <summary>
        /// The private setter means that only this class, in any of its partial declarations, can
        /// replace the profile, while other code can only read it.
        /// </summary>
        public APICommon.RemoteAppProfile RemoteAppProfile { get; private set; }
        /// <summary>
        /// Returns the same object held in _envSettings, so callers cannot swap it out but do see
        /// any change made to it.
        /// </summary>
        public IEnvironmentSettings EnvironmentSettings { get { return _envSettings; } }
        #endregion

        #region Constants and static variables
        /// <summary>
        /// These are const, so their values are copied at compile time into every assembly that
        /// uses them, and changing one means those assemblies must be rebuilt as well.
        /// </summary>
        public const String DirectFromArtistLabel = "Direct from artist";
        public const String EmptyGenreLabel = "Unspecified";
        /// <summary>
        /// The escaped double quotes keep the option names quoted when this text is shown verbatim.
        /// </summary>
        public const String GetLatestNotSupportedLabel = "This source doesn't support getting new tracks by genre at this time although new track information can still be obtained with the \"Use When Searching\" or \"Use When Rechecking Prices\" options";
        public const String FormatNotAvailableLabel = "Not in this format";
        public const String ZeroPriceLabel = "Free";

        /// <summary>
        /// The \n\n sequence splits the message into two paragraphs when it is displayed.
        /// </summary>
        public const String SkipAccountCreationMessage = "You can connect to Facebook using the Account menu at the top when you'd like to try out the account based features, they're all free.\n\nOr click Cancel to do it now.";

        #region Static limits and identifiers

        /// <summary>
        /// Unlike the constants above, these are mutable statics with no initializer, so they start
        /// at zero and hold whatever was last assigned, with one value shared by all instances and
        /// threads.
        /// </summary>
        public static int MaxSearchResults;
        public static int MaxTracklistItems;
        public static int MinDiskSpaceAllowedInMB;
        public static int ExchangeRateStaleThesholdDays;
        public static int MaxGetLatestDays;
        public static int MinGetLatestDays;
        /// <summary>
        /// These static auto-properties can be read anywhere but written only inside this class,
        /// and they are null until set.
        /// </summary>
        public static String UserAgentString { get; private set; }
        public static String RefererString { get; private set; }
        public static String ApplicationInstanceId { get; private set; }

        #endregion

        private const String SupportPageURL = "http://www.musicfinder.example/Support";

        // these may change between product versions so always point to the current editions
        public const String PrivacyPolicyPageURL = "http://www.musicfinder.example/assets/legal/privacy.txt";
        public const String TermsAndConditionsPageURL = "http://www.musicfinder.example/assets/legal/terms.txt";
        public const String EULAPageURL = "http://www.musicfinder.example/assets/legal/eula.txt";

        /// <summary>
        /// The value is in seconds, so 300 is five minutes, and using it as a System.Timers.Timer
        /// interval, which is in milliseconds, requires multiplying it by 1000 (300000).
        /// </summary>
        private const int HousekeepingPollIntervalSeconds = 300;
        #endregion

        #region Variables
        private ConfigurationHelper _configHelper;
        private TrackHistoryManager _trackHistoryManager;
        private DatasourceManager _datasourceManager;
        private UpdateManager _updateManager;
        private FilterManager _filterManager;
        /// <summary>
        /// The playlist and shortlist are two separate instances of the same manager type, and
        /// _activeTracklist holds a TrackListType, the same enum that TrackListClearedEvent
        /// carries.
        /// </summary>
        private TrackListManager _playlistManager;
        private TrackListManager _shortlistManager;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads by default, so handlers for
        /// these timers can run alongside the user interface thread and each other, and any UI work
        /// they do must be marshalled.
        /// </summary>
        private System.Timers.Timer _fastListenTimer;
        private System.Timers.Timer _playNextTrackTimer;
        private System.Timers.Timer _replayCurrentTrackTimer;
        private System.Timers.Timer _autoSyncTimer;
        private System.Timers.Timer _housekeepingTimer;
        private bool _autoSyncRemoveFromPlaylistBy = true;
        private APICommon.Common.DLL_Settings _appSettings;
        private DataAccessManager _dataAccessManager;
        private StorageMigrator _storageMigrator;
        private FacebookManager _facebookManager;
        private IAudioConverter _audioConverter;
        private MediaPlayer _boundMediaPlayer;
        /// <summary>
        /// Bool fields default to false, so each of these flags starts cleared on a new instance
        /// until code in the class sets it.
        /// </summary>
        private bool _bufferingMessageShown;
        private TrackListType _activeTracklist;
        private bool _fastListenModeEnabled;
        private bool _installUpdateOnExit;
        /// <summary>
        /// A double lets fractional per-job steps add up without the truncation an int would cause,
        /// so three steps of 33.3 total 99.9 rather than 99.
        /// </summary>
        private double _foregroundJobProgress;
        private double _foregoundJobProgressBarStep;
        private bool _trackFailedToPlay;
        private bool _debugModeEnabled;
        private bool _skippingCurrentTrack;
        /// <summary>
        /// This is the backing field returned by EnvironmentSettings.
        /// </summary>
        private IEnvironmentSettings _envSettings;
        #endregion
    }
}
