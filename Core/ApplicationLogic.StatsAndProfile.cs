/*
 * Central partial class that the user interface talks to: the constructor copies limits from the
 * environment settings, subscribes the load handler and then calls Setup, after which the UI
 * subscribes to the events and calls the methods. The playlist statistics all read the same track
 * list from _playlistManager. Most of them return at most ten name and count pairs, while the date
 * report returns fixed age groups that overlap. Dialog methods only build a WebDialogSpec and pass
 * it to RaiseOpenWebDialogEvent. Profile, feedback and report methods share the _appSettings and
 * _facebookManager fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Json;
using ICSharpCode.SharpZipLib.Zip;
using APICommon.Common;
using Core.AutoSync;

namespace Core
{
    public partial class ApplicationLogic
    {
        /// <summary>
        /// Readonly fixes only the list reference, so the list's contents can still change but the
        /// field always points to the same list.
        /// </summary>
        private readonly List<CustomFindItOnLink> _customFindItOnLinks = new List<CustomFindItOnLink>();
        /// <summary>
        /// Starts as All, so TrackListsAreDisplayingView returns false until another file type is
        /// assigned to this field.
        /// </summary>
        private MusicFileTypes _musicFileTypeInView = MusicFileTypes.All;

        private NotifyUserOfUpdateEventHandler _notifyUserOfUpdateHandlers;
        private ApplicationExitEventHandler _applicationExitHandlers;
        private static UpdateJobLabelEventHandler _updateJobLabelHandlers;
        private static AutoSyncManager.AutoSyncPollStartedEventHandler _autoSyncPollStartedHandlers;
        private static AutoSyncManager.AutoSyncPollFinishedEventHandler _autoSyncPollFinishedHandlers;
        private UpdatePlaylistUIEventHandler _updatePlaylistUIHandlers;
        private UpdateShortlistUIEventHandler _updateShortlistUIHandlers;
        private RedrawPlaylistUIEventHandler _redrawPlaylistUIHandlers;
        private FacebookManager.OpenWebDialogEventHandler _openWebDialogHandlers;
        private AccountConnectionStateChangedEventHandler _accountConnectionStateChangedHandlers;
        private PreloadsChangedEventHandler _preloadsChangedHandlers;

        /// <summary>
        /// Handlers added and removed through this event are combined into and taken out of
        /// _notifyUserOfUpdateHandlers, so a handler must be removed through this same event to be detached.
        /// </summary>
        public event NotifyUserOfUpdateEventHandler NotifyUserOfUpdateEvent
        {
            add { _notifyUserOfUpdateHandlers += value; }
            remove { _notifyUserOfUpdateHandlers -= value; }
        }

        public event ApplicationExitEventHandler ApplicationExitEvent
        {
            add { _applicationExitHandlers += value; }
            remove { _applicationExitHandlers -= value; }
        }

        /// <summary>
        /// Static, so subscribers belong to the class rather than an instance and stay attached
        /// until they are removed.
        /// </summary>
        public static event UpdateJobLabelEventHandler UpdateJobLabelEvent
        {
            add { _updateJobLabelHandlers += value; }
            remove { _updateJobLabelHandlers -= value; }
        }

        /// <summary>
        /// Also static, so one subscription sees poll starts whichever instance is involved.
        /// </summary>
        public static event AutoSyncManager.AutoSyncPollStartedEventHandler AutoSyncPollStarted
        {
            add { _autoSyncPollStartedHandlers += value; }
            remove { _autoSyncPollStartedHandlers -= value; }
        }

        public static event AutoSyncManager.AutoSyncPollFinishedEventHandler AutoSyncPollFinished
        {
            add { _autoSyncPollFinishedHandlers += value; }
            remove { _autoSyncPollFinishedHandlers -= value; }
        }

        public event UpdatePlaylistUIEventHandler UpdatePlaylistUIEvent
        {
            add { _updatePlaylistUIHandlers += value; }
            remove { _updatePlaylistUIHandlers -= value; }
        }

        public event UpdateShortlistUIEventHandler UpdateShortlistUIEvent
        {
            add { _updateShortlistUIHandlers += value; }
            remove { _updateShortlistUIHandlers -= value; }
        }

        public event RedrawPlaylistUIEventHandler RedrawPlaylistUIEvent
        {
            add { _redrawPlaylistUIHandlers += value; }
            remove { _redrawPlaylistUIHandlers -= value; }
        }

        public event FacebookManager.OpenWebDialogEventHandler OpenWebDialogEvent
        {
            add { _openWebDialogHandlers += value; }
            remove { _openWebDialogHandlers -= value; }
        }

        public event AccountConnectionStateChangedEventHandler AccountConnectionStateChanged
        {
            add { _accountConnectionStateChangedHandlers += value; }
            remove { _accountConnectionStateChangedHandlers -= value; }
        }

        public event PreloadsChangedEventHandler PreloadsChangedEvent
        {
            add { _preloadsChangedHandlers += value; }
            remove { _preloadsChangedHandlers -= value; }
        }

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="loadEventHandler"></param>
        /// <param name="environmentSettings"></param>
        /// <param name="mediaPlayer"></param>
        /// <param name="audioConverter"></param>
        public ApplicationLogic(LoadEventHandler loadEventHandler, IEnvironmentSettings environmentSettings, MediaPlayer mediaPlayer, IAudioConverter audioConverter)
        {
            // The limits are copied before Setup is called, so they already hold the environment
            // values when Setup runs.
            MaxSearchResults = environmentSettings.MaxSearchResults;
            MaxTracklistItems = environmentSettings.MaxTracklistItems;
            MinDiskSpaceAllowedInMB = environmentSettings.MinDiskSpaceAllowedInMB;
            ExchangeRateStaleThesholdDays = environmentSettings.ExchangeRateStaleThesholdDays;
            MaxGetLatestDays = environmentSettings.MaxGetLatestDays;
            MinGetLatestDays = environmentSettings.MinGetLatestDays;

            // The handler is subscribed before Setup, so any load message raised while Setup runs
            // can already reach it.
            AppLoadEvent += loadEventHandler;
            Setup(environmentSettings, mediaPlayer, audioConverter);
        }

        /// <summary>
        /// Get more tracks matching the artist
        /// </summary>
        /// <param name="artist"></param>
        public void GetMoreByArtist(string artist)
        {
            // Starts a normal track search with the artist as the only criterion given.
            SearchForTracks(new SearchCriteria(artist, null, false));
        }

        /// <summary>
        /// Get more tracks matching the publishing label
        /// </summary>
        /// <param name="publishingLabel"></param>
        public void GetMoreByPublishingLabel(string publishingLabel)
        {
            // Same search path as GetMoreByArtist, but only the publishing label is set in the
            // criteria.
            SearchForTracks(new SearchCriteria(null, null, publishingLabel, false));
        }

        /// <summary>
        /// Perform housekeeping, eg delete old cover art, audio files etc
        /// </summary>
        public void Housekeeping()
        {
            // Preloads are cleaned up first and cover art second, with the same argument pair for
            // both.
            CleanupPreloads(0, -1);
            CleanupCoverArt(0, -1);
        }

        /// <summary>
        /// Get the counts for the sources in the playlist
        /// </summary>
        /// <returns></returns>
        public List<KeyValuePair<string, int>> GetPlaylistSourcesCounts()
        {
            // A SortedDictionary keeps keys in order, and OrderByDescending is a stable sort, so
            // sources with equal counts come out in alphabetical order.
            SortedDictionary<string, int> sourceCounts = new SortedDictionary<string, int>();
            foreach (var track in _playlistManager.GetTrackList())
            {
                // Only tracks with exactly one source are counted. For example, tracks with
                // sources A, A and B plus one track with both A and B give A=2 and B=1.
                if (track.Sources.Count == 1)
                {
                    if (!sourceCounts.ContainsKey(track.Sources[0].Source))
                    {
                        sourceCounts.Add(track.Sources[0].Source, 0);
                    }
                    sourceCounts[track.Sources[0].Source] = sourceCounts[track.Sources[0].Source] + 1;
                }
            }
   
            //Return top 10
            return sourceCounts.OrderByDescending(pair => pair.Value).Take(10).ToList();
        }

        /// <summary>
        /// Get counts by date group in playlist
        /// </summary>
        /// <returns></returns>
        public List<KeyValuePair<string, int>> GetPlaylistDateCounts()
        {
            // The groups are cumulative, not exclusive: a track can be counted in several of them
            // at once.
            Dictionary<string, int> groupCounts = new Dictionary<string, int>()
            {
                { "in the future", 0 },
                { "older than a week", 0 },
                { "older than 2 weeks", 0 },
                { "older than a month", 0 },
                { "older than 3 months", 0 },
                { "older than 6 months", 0 },
            };

            foreach (var track in _playlistManager.GetTrackList())
            {
                // DateTime.Today is midnight, so a release dated later today already counts as
                // being in the future.
                if (track.ReleaseDate > DateTime.Today)
                {
                    groupCounts["in the future"] = groupCounts["in the future"] + 1;
                }
                // For example, a track released 40 days ago is counted in the week, 2 weeks and
                // month groups, but not in the 3 or 6 month groups.
                if (track.ReleaseDate < DateTime.Today.AddDays(-7))
                {
                    groupCounts["older than a week"] = groupCounts["older than a week"] + 1;
                }
                if (track.ReleaseDate < DateTime.Today.AddDays(-14))
                {
                    groupCounts["older than 2 weeks"] = groupCounts["older than 2 weeks"] + 1;
                }
                // AddMonths clamps to the last day of the shorter month, so on 31 March the
                // one-month limit is the last day of February.
                if (track.ReleaseDate < DateTime.Today.AddMonths(-1))
                {
                    groupCounts["older than a month"] = groupCounts["older than a month"] + 1;
                }
                if (track.ReleaseDate < DateTime.Today.AddMonths(-3))
                {
                    groupCounts["older than 3 months"] = groupCounts["older than 3 months"] + 1;
                }
                if (track.ReleaseDate < DateTime.Today.AddMonths(-6))
                {
                    groupCounts["older than 6 months"] = groupCounts["older than 6 months"] + 1;
                }
            }

            // Every group is returned even when its count is zero, so the caller always gets these
            // six keys.
            return groupCounts.ToList();
        }

        /// <summary>
        /// Get the counts for the genres in the playlist
        /// </summary>
        /// <returns></returns>
        public List<KeyValuePair<string, int>> GetPlaylistGenreCounts()
        {
            SortedDictionary<string, int> genreCounts = new SortedDictionary<string, int>();
            foreach (var track in _playlistManager.GetTrackList())
            {
                // As with sources, tracks with no genre or with several genres are left out of the
                // counts.
                if (track.Genres.Count == 1)
                {
                    if (!genreCounts.ContainsKey(track.Genres[0]))
                    {
                        genreCounts.Add(track.Genres[0], 0);
                    }
                    genreCounts[track.Genres[0]] = genreCounts[track.Genres[0]] + 1;
                }
            }

            //Return top 10
            return genreCounts.OrderByDescending(pair => pair.Value).Take(10).ToList();
        }
        
        /// <summary>
        /// Get the difference counts for the labels in the playlist
        /// </summary>
        /// <returns></returns>
        public List<KeyValuePair<string, int>> GetPlaylistLabelCounts()
        {
            // Unlike sources and genres, every track is counted here, one count for its single
            // label value.
            SortedDictionary<string, int> labelCounts = new SortedDictionary<string, int>();
            foreach (var track in _playlistManager.GetTrackList())
            {
                if (!labelCounts.ContainsKey(track.PublishingLabel))
                {
                    labelCounts.Add(track.PublishingLabel, 0);
                }
                labelCounts[track.PublishingLabel] = labelCounts[track.PublishingLabel] + 1;
            }
            
            //Return top 10
            return labelCounts.OrderByDescending(pair => pair.Value).Take(10).ToList();
        }

        /// <summary>
        /// Get the difference counts for the artists in the playlist
        /// </summary>
        /// <returns></returns>
        public List<KeyValuePair<string, int>> GetPlaylistArtistCounts()
        {
            // Counts each distinct artist string exactly as stored, so spellings that differ in
            // any way are counted separately.
            SortedDictionary<string, int> artistCounts = new SortedDictionary<string, int>();
            foreach (var track in _playlistManager.GetTrackList())
            {
                if (!artistCounts.ContainsKey(track.Artist))
                {
                    artistCounts.Add(track.Artist, 0);
                }
                artistCounts[track.Artist] = artistCounts[track.Artist] + 1;
            }
            // Same top-ten selection as the other reports, with ties kept in alphabetical order of
            // the artist.
            return artistCounts.OrderByDescending(pair => pair.Value).Take(10).ToList();
        }

        /// <summary>
        /// When a search is carried out, the playlist window is configured to display 
        /// either the music dataset or the spam dataset. The song context menu is
        /// also configured accordingly.
        /// This method is used to query which.
        /// </summary>
        /// <returns></returns>
        public bool TrackListsAreDisplayingView()
        {
            // Returns true for any file type other than All.
            return !_musicFileTypeInView.Equals(MusicFileTypes.All);
        }

        /// <summary>
        /// When a search is carried out, the playlist window is configured to display 
        /// either the music dataset or the spam dataset. The song context menu is
        /// also configured accordingly.
        /// This method is used to query which.
        /// </summary>
        /// <returns></returns>
        public MusicFileTypes GetMusicFileTypesBeingDisplayed()
        {
            return _musicFileTypeInView;
        }

        /// <summary>
        /// Make text string for sending in API requests to datasources as data param,
        /// and also used in testing a converter API driver instance should be able to download tracks
        /// </summary>
        public string MakeUserAgentString()
        {
            // Joins the code version, the static PlatformIdentifier and the application instance
            // id, so the value is the same for every request from one installation and version.
            return String.Format("Sollavan/{0} ({1}), {2}, www.vendor-site.example", GetCodeVersion(), PlatformIdentifier, _appSettings.ApplicationInstanceId);
        }

        /// <summary>
        /// Make text string for sending in API requests to datasources as referer header
        /// </summary>
        public string MakeRefererString()
        {
            // Carries the same three values as the user agent, here as segments of a URL path.
            return String.Format("http://www.vendor-site.example/Application/{0}/{1}/{2}/", GetCodeVersion(), PlatformIdentifier, _appSettings.ApplicationInstanceId);
        }

        /// <summary>
        /// Test to see if feedback received.
        /// Used to avoid re-prompting users to signup to the newsletter if they have given us
        /// feedback.
        /// </summary>
        /// <returns></returns>
        public bool FeedbackSentRecently()
        {
            // Returns true as soon as FeedbackGiven holds any value other than DateTime.MinValue;
            // the time that has passed since then is not checked.
            return _appSettings.FeedbackGiven != DateTime.MinValue;
        }

        /// <summary>
        /// Update setting to reflect new feedback sent
        /// </summary>
        public void NewFeedbackSent()
        {
            // The stored local time is what FeedbackSentRecently later compares against
            // DateTime.MinValue.
            _appSettings.FeedbackGiven = DateTime.Now;
        }

        /// <summary>
        /// Open a web dialog that lets the user signup for the newsletter
        /// </summary>
        public void OpenNewsletterSignupDialog()
        {
            // The instance id is URL-encoded so that the post body matches the form-urlencoded
            // Content-Type header sent with it.
            var webDialogSpec = new Core.WebDialog.WebDialogSpec
            {
                Action = Core.WebDialog.WebDialogActions.NewsletterSignup,
                Title = "Newsletter",
                URL = "http://www.vendor-site.example/NewsletterSignup",
                PostData = "AppInstanceID=" + StringHelper.URLEncode(_appSettings.ApplicationInstanceId),
                Headers = "Content-Type: application/x-www-form-urlencoded"
            };
            // Nothing is opened here; the spec is only handed on through RaiseOpenWebDialogEvent.
            RaiseOpenWebDialogEvent(webDialogSpec);
        }

        /// <summary>
        /// Open a web dialog that lets the user send feedback
        /// </summary>
        public void OpenSendFeedbackDialog()
        {
            // The user's address is only appended to the feedback URL as a query parameter.
            string feedbackUrl = "http://www.vendor-site.example/GetFeedback";
            // The query parameter is added only when the login manager returns a non-empty
            // address; otherwise the bare URL is used.
            if (!string.IsNullOrEmpty(_facebookManager.GetUsersEmailAddress()))
            { 
                // The address is URL-encoded so characters such as @ or + survive as one query
                // value.
                feedbackUrl = feedbackUrl + "?EmailAddress=" + StringHelper.URLEncode(_facebookManager.GetUsersEmailAddress());
            }
            var webDialogSpec = new Core.WebDialog.WebDialogSpec
            {
                Action = Core.WebDialog.WebDialogActions.SendFeedback,
                Title = "Feedback",
                URL = feedbackUrl,
                PostData = "AppInstanceID=" + StringHelper.URLEncode(_appSettings.ApplicationInstanceId),
                Headers = "Content-Type: application/x-www-form-urlencoded"
            };
            RaiseOpenWebDialogEvent(webDialogSpec);
        }

        /// <summary>
        /// Save the login state
        /// </summary>
        public void SaveLoginState()
        {
            // Delegates entirely to _facebookManager.SaveState.
            _facebookManager.SaveState();
        }

        /// <summary>
        /// Return an identifier of the user who logged in
        /// </summary>
        /// <returns></returns>
        public string GetAutoSyncProfileFriendlyName()
        {
            // Order of choice: the logged-in user's name first, then the profile number, then a
            // fixed text. For example, with no name and ProfileId 7 the result is "Profile 7".
            if (!string.IsNullOrEmpty(_facebookManager.GetUsersName()))
            {
                return _facebookManager.GetUsersName();
            }

            // Zero or a negative ProfileId is treated as having no profile.
            if (_appSettings.ProfileId > 0)
            {
                return "Profile " + _appSettings.ProfileId;
            }

            return "Not connected";
        }

        /// <summary>
        /// Return the path of the local avatar file, can return a 1px image
        /// </summary>
        /// <returns></returns>
        public string GetAutoSyncProfileAvatar()
        {
            // Returns whatever path _facebookManager gives back, with no check here that the file
            // exists.
            return _facebookManager.GetUserAvatarPath();
        }

        /// <summary>
        /// Send program information and any exceptions to our server
        /// </summary>
        public APICommon.Common.SendCrashReportResult SendApplicationReport()
        {
            // Passing null as the first argument and the fixed name gives the report that is built
            // and, if a path comes back, sent.
            var path = Utils.CreateApplicationReport(null, "ThApplicationReport");
            // This failure result is what is returned when no report path is produced, so callers
            // always get a result object.
            var result = new APICommon.Common.SendCrashReportResult() { Message = "Unknown error", Successful = false };
            if (!string.IsNullOrEmpty(path))
            {
                // The file is deleted after sending whatever the send result was, so no report
                // file is left behind in either case.
                result = Utils.SendApplicationReport(path);

                try
                {
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    // A failed delete is only logged; the send result is still returned to the
                    // caller.
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed deleting ApplicationReport[" + path + "]"));
                }
            }

            return result;
        }

        public bool IsAutoSyncCatchupOn()
        {
            // Forwards to the static AutoSyncManager state, so the answer does not depend on which
            // instance is asked.
            return AutoSyncManager.CatchupIsOn();
        }

        internal SerializableDictionary<string, DateTime> GetDataSourceLastFetchTimes()
        {
            // Returns whatever _datasourceManager reports, keyed by data source name as the
            // dictionary type suggests.
            return _datasourceManager.GetLastFetchTimes();
        }

        internal TrackListManager GetPlaylistManager()
        {
            // Hands out the manager field itself, so callers work on the same playlist state that
            // the count methods read.
            return _playlistManager;
        }

        internal TrackListManager GetShortlistManager()
        {
            // Same as GetPlaylistManager, but for the shortlist.
            return _shortlistManager;
        }

        /// <summary>
        /// Fire the load event handler so that anything listening gets notified
        /// </summary>
        /// <param name="message"></param>
        private void FireAppLoadEvent(string message)
        {
            // The null check skips the call when nothing has subscribed.
            if (AppLoadEvent != null)
            {
                AppLoadEvent(this, message);
            }
        }

        /// <summary>
        /// Read-only from outside; the value is held in a static field.
        /// </summary>
        public static string DetailedVersionInformation
        {
            get
            {
                return _detailedVersionInformation;
            }
        }

        /// <summary>
        /// Static and read-only; both MakeUserAgentString and MakeRefererString embed this value.
        /// </summary>
        public static string PlatformIdentifier
        {
            get
            {
                return _platformIdentifier;
            }
        }
    }
}
