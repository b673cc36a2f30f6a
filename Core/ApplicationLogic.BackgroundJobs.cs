/*
 * Runs the application's long list jobs and playlist playback steps: fetching new tracks chunk by
 * chunk, reloading both track lists from storage, preloading previews to disk, rechecking
 * shortlist prices, and moving to the next or previous playlist track. Each public job entry point
 * first asks BackgroundJobManager.IsProcessing(true) and starts a job only when it is idle;
 * otherwise the request is just logged as busy. The matching Background* worker then runs inside
 * the job. Workers that reach their end call ShowJobFinished, Pause and CleanupJob, in that order.
 * Progress is kept as a double and reported as a truncated 0 to 100 integer through events, with
 * shared fields such as _foregroundJobProgress carrying it between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Core.ActionTracking;
using System.Xml.Serialization;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using APICommon.Common;
using Core.AutoSync;
using log4net;
using TagLib;
using log4net.Repository.Hierarchy;
using log4net.Core;
using System.Net.NetworkInformation;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region Events
        /// <summary>
        /// Fires when the replay timer elapses and starts the currently playing track again on
        /// whichever list is active. When no list is active, the switch falls to default and
        /// nothing is replayed.
        /// </summary>
        private void ReplayCurrentTrackTimerTick(object sender, ElapsedEventArgs e)
        {
            // The timer is switched off before anything else, so one replay request gives one
            // replay and the tick does not keep repeating.
            _replayCurrentTrackTimer.Enabled = false;
            switch (GetActiveTrackList())
            {
                case TrackListType.Playlist:
                    this._playlistManager.PlayTrack(this._playlistManager.GetPlayingTrack());
                    break;
                case TrackListType.Shortlist:
                    this._shortlistManager.PlayTrack(this._shortlistManager.GetPlayingTrack());
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region General Function Business Logic
        /// <summary>
        /// Asks the datasource manager for the cheapest accurate price in the preferred format
        /// (lossless or not) and the configured currency, then turns it into display text. A
        /// missing price or an empty built string both fall through to FormatNotAvailableLabel, so
        /// callers always get displayable text.
        /// </summary>
        public string GetCheapestPriceForTrackAsString(DLL_Track track)
        {
            DLL_TrackPrice cheapestPrice = _datasourceManager.GetCheapestAccuratePrice(track, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode);
            if (cheapestPrice != null)
            {
                string priceAsString = _datasourceManager.BuildAccuratePriceString(cheapestPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode);
                if (!string.IsNullOrEmpty(priceAsString))
                    return priceAsString;
            }
            return FormatNotAvailableLabel;
        }

        public TrackListType GetActiveTrackList()
        {
            return this._activeTracklist;
        }

        /// <summary>
        /// Stores the chosen list, then makes exactly one manager active and the other inactive.
        /// Any other value, such as None, is stored, but neither manager's state is changed.
        /// </summary>
        public void SetActiveTrackList(TrackListType tracklist)
        {
            _activeTracklist = tracklist;
            switch (this._activeTracklist)
            {
                case TrackListType.Playlist:
                    this._playlistManager.SetActive();
                    this._shortlistManager.SetInactive();
                    break;
                case TrackListType.Shortlist:
                    this._playlistManager.SetInactive();
                    this._shortlistManager.SetActive();
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region Inbound Processes

        /// <summary>
        /// Runs on the caller's thread, not as a background job. Tracks already listened to are
        /// taken off the playlist, and their preloaded files are cleaned up, before the new filter
        /// is applied. The skip buffer is recalculated after filtering because the list contents
        /// have changed. The status text is cleared at the end.
        /// </summary>
        public void AddFilterAndFilterPlaylist(DLL_Filter filterToAdd)
        {
            // ClearListenedTracks returns the removed tracks, so only those are handed to
            // CleanupOldPreloads.
            List<DLL_Track> listenedTracks = _playlistManager.ClearListenedTracks();
            CleanupOldPreloads(listenedTracks, TrackListType.Playlist);

            BackgroundJobManager.UpdateGUIForJobState("Filtering..");
            this._playlistManager.FilterListThenAddFilter(this._filterManager, filterToAdd);
            RecalculatePlaylistSkipBuffer();
            BackgroundJobManager.UpdateGUIForJobState("");
        }



        /// <summary>
        /// Fetches new tracks using FilterMode.Exclude. GetLatestFollowedTracks, below, uses
        /// FilterMode.Include. daysFrom is passed through untouched to the datasource chunk fetch,
        /// and -1 is the default.
        /// </summary>
        public void GetLatestTracks(int daysFrom = -1)
        {
            // Fetching is refused while the lists show a view of only some file types. Instead,
            // the user is told to switch back to showing all types.
            if (TrackListsAreDisplayingView())
            {
                RaiseTracksAreInViewMessage();
                return;
            }

            StartBackgroundGetLatestTracks(FilterMode.Exclude, daysFrom);

        }

        public void RaiseTracksAreInViewMessage()
        {
            RaiseShowMessageEvent("Displaying a view", "Not all tracks are being shown on the lists, switch to showing all types before trying to get more.", MessageType.Exclamation, MessageButtons.Ok);
        }

        public void GetLatestFollowedTracks(int daysFrom = -1)
        {
            if (TrackListsAreDisplayingView())
            {
                RaiseTracksAreInViewMessage();
                return;
            }

            StartBackgroundGetLatestTracks(FilterMode.Include, daysFrom);

        }

        /// <summary>
        /// Both fetch entry points meet here. The worker is started only if no job is running. If a
        /// job is busy, the request is dropped after a debug log, and the user sees no message.
        /// </summary>
        private void StartBackgroundGetLatestTracks(FilterMode filterMode, int daysFrom)
        {
            LogWriter.Debug("Performing Update()");

            if (BackgroundJobManager.IsProcessing(true) == false)
                BackgroundJobManager.StartJob(() =>
                {
                    this.BackgroundGetLatestTracks(filterMode, daysFrom);
                }, "Getting new tracks..", true);
            else
                LogWriter.Debug("Background Job Manager reports BUSY");
        }

        #endregion

        #region Outbound Requests

        /// <summary>
        /// Each Raise method below checks the event or handler field for null first, because
        /// invoking an event with no subscribers would throw.
        /// </summary>
        internal void RaiseTracksAddedToPlaylistEvent(List<DLL_Track> tracksAdded)
        {
            if (TracksAddedToPlaylistEvent != null)
                TracksAddedToPlaylistEvent(tracksAdded);
        }

        internal void RaiseTracksRemovedFromPlaylistEvent(List<DLL_Track> tracksRemoved)
        {

            if (TracksRemovedFromPlaylistEvent != null)
                TracksRemovedFromPlaylistEvent(tracksRemoved);
        }

        /// <summary>
        /// These three raisers use private handler fields, not public events, but apply the same
        /// null guard.
        /// </summary>
        internal void RaiseUpdatePlaylistUIEvent()
        {
            if (_updatePlaylistUIHandlers != null)
                _updatePlaylistUIHandlers();
        }

        internal void RaiseUpdateShortlistUIEvent()
        {
            if (_updateShortlistUIHandlers != null)
                _updateShortlistUIHandlers();
        }

        internal void RaiseRedrawPlaylistUIEvent()
        {
            if (_redrawPlaylistUIHandlers != null)
                _redrawPlaylistUIHandlers();
        }

        internal void RaiseTrackLikedEvent(DLL_Track track)
        {
            if (TrackLikedEvent != null)
                TrackLikedEvent(track);
        }

        internal void RaiseTrackUpdatedEvent(DLL_Track track, TrackListType list)
        {
            if (TrackUpdatedEvent != null)
                TrackUpdatedEvent(track, list);
        }
        #endregion

        #region Load TrackList Data
        /// <summary>
        /// Handles a batch of tracks loaded into one list and advances the loading progress.
        /// _foregroundJobProgress grows by the per-track step times the batch size. For example,
        /// with 200 stored playlist tracks the step is 0.5, so a batch of 50 adds 25. Playlist
        /// batches go to the playlist manager and raise the added event. Shortlist batches raise a
        /// liked event for each track.
        /// </summary>
        private void TracksLoadedToTrackList(List<DLL_Track> tracksAdded, TrackListType list)
        {
            _foregroundJobProgress += _foregoundJobProgressBarStep * tracksAdded.Count;
            // Only Playlist and Shortlist are handled. The playlist branch returns early so the
            // shortlist check is skipped.
            if (list.Equals(TrackListType.Playlist))
            {
                _playlistManager.LoadTracksToList(tracksAdded);
                RaiseTracksAddedToPlaylistEvent(tracksAdded);
                BackgroundJobManager.UpdateGUIForJobState("Loading playlist..", (int)_foregroundJobProgress);
                return;
            }
            if (list.Equals(TrackListType.Shortlist))
            {
                _shortlistManager.LoadTracksToList(tracksAdded);
                foreach (DLL_Track track in tracksAdded)
                    RaiseTrackLikedEvent(track);
                BackgroundJobManager.UpdateGUIForJobState("Loading shortlist..", (int)_foregroundJobProgress);
            }
        }

        /// <summary>
        /// Reloads both lists with every file type shown. _musicFileTypeInView is reset to All only
        /// when the job actually starts, so a busy refusal leaves the current view unchanged.
        /// </summary>
        public void LoadTrackListData()
        {
            if (BackgroundJobManager.IsProcessing(true) == false)
            {
                _musicFileTypeInView = MusicFileTypes.All;
                BackgroundJobManager.StartJob(() =>
                {
                    this.BackgroundLoadTrackListData();
                }, "");
            }
            else
                LogWriter.Debug("Background Job Manager reports BUSY");
        }

        /// <summary>
        /// Same as LoadTrackListData, but records and loads only the requested file type.
        /// TrackListsAreDisplayingView presumably relies on _musicFileTypeInView to refuse fetches.
        /// </summary>
        public void LoadViewOfTrackListData(MusicFileTypes typeToShow)
        {
            if (BackgroundJobManager.IsProcessing(true) == false)
            {
                _musicFileTypeInView = typeToShow;
                BackgroundJobManager.StartJob(() =>
                {
                    this.BackgroundLoadViewOfTrackListData(typeToShow);
                }, "");
            }
            else
                LogWriter.Debug("Background Job Manager reports BUSY");
        }

        /// <summary>
        /// Loads the playlist first, then the shortlist, each with the stored sort key and order.
        /// Before each list, memory is cleared, progress is reset to 0, and the per-track step is
        /// set to 100 divided by that list's stored count. That lets the batch handler reach about
        /// 100 by the end of each list. PlaylistChangedEvent is raised only after the playlist
        /// part.
        /// </summary>
        private void BackgroundLoadTrackListData()
        {
            _playlistManager.ClearMemory();
            BackgroundJobManager.UpdateGUIForJobState("Loading playlist..", 0);
            _foregroundJobProgress = 0;
            _foregoundJobProgressBarStep = 100.0d / _dataAccessManager.GetTrackListCount("Playlist");
            _playlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder);
            BackgroundJobManager.UpdateGUIForJobState("");
            RaisePlaylistChangedEvent();

            _shortlistManager.ClearMemory();
            BackgroundJobManager.UpdateGUIForJobState("Loading shortlist..", 0);
            _foregroundJobProgress = 0;
            _foregoundJobProgressBarStep = 100.0d / _dataAccessManager.GetTrackListCount("Shortlist");
            _shortlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder);

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
        }

        /// <summary>
        /// Mirrors BackgroundLoadTrackListData but passes typeToShow to LoadTrackList and raises no
        /// PlaylistChangedEvent. The progress step still comes from GetTrackListCount called with
        /// just the list name, the same call the full load uses.
        /// </summary>
        private void BackgroundLoadViewOfTrackListData(MusicFileTypes typeToShow)
        {
            _playlistManager.ClearMemory();
            BackgroundJobManager.UpdateGUIForJobState("Loading playlist..", 0);
            _foregroundJobProgress = 0;
            _foregoundJobProgressBarStep = 100.0d / _dataAccessManager.GetTrackListCount("Playlist");
            _playlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder, typeToShow);
            BackgroundJobManager.UpdateGUIForJobState("");

            _shortlistManager.ClearMemory();
            BackgroundJobManager.UpdateGUIForJobState("Loading shortlist..", 0);
            _foregroundJobProgress = 0;
            _foregoundJobProgressBarStep = 100.0d / _dataAccessManager.GetTrackListCount("Shortlist");
            _shortlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder, typeToShow);

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
        }
        #endregion

        #region Background Processes
        /// <summary>
        /// Shows the user the MaxTracklistItems limit for the given list. The fetch loop calls it
        /// both before fetching and after adding.
        /// </summary>
        private void ReportMaxTracksLimitReached(TrackListType list)
        {
            RaiseShowMessageEvent("Max tracks limit reached", "The maximum of " + MaxTracklistItems + " tracks that can be stored on the " + list.ToString() + " has been reached.",
                MessageType.Exclamation, MessageButtons.Ok);
        }

        /// <summary>
        /// Walks every datasource chunk until none remain or a stop is requested. Each fetched
        /// chunk is filtered, and every track is sorted into one of three groups: already heard,
        /// new, or already on the playlist. New tracks may get extended data resolved. Then both
        /// groups are committed to the playlist, and progress is reported. After the loop it
        /// finishes the job, records fetch times for auto sync, and may start a preload. The
        /// playlist size cap is checked before each fetch and after each commit.
        /// </summary>
        private void BackgroundGetLatestTracks(FilterMode filterMode, int daysFrom)
        {
            double percentageComplete = 0;
            // Progress is counted per data chunk. For example, 4 chunks give a step of 25.
            // Progress only moves when a genre has no more pages (see GenreHasMore below), so it
            // climbs in whole steps.
            double percentageStep = 100.0d / _datasourceManager.GetTotalDataChunks();

            LogWriter.Info("Getting latest tracks");

            int tracksAdded = 0;
            int tracksUpdated = 0;
            int tracksAlreadyHeard = 0;
            bool cancelled = false;
            List<DLL_Track> tracksToAdd = new List<DLL_Track>();
            List<DLL_Track> tracksToUpdate = new List<DLL_Track>();
            // Cursors are reset so the fetch always starts from the first chunk of every
            // datasource.
            _datasourceManager.ResetAllCursors();
            while (_datasourceManager.ChunksToFetch() && !BackgroundJobManager.StopIsPending())
            {
                // Checking the cap before fetching means no request is made once the playlist is
                // already full.
                if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                {
                    ReportMaxTracksLimitReached(TrackListType.Playlist);
                    break;
                }

                List<DLL_Track> filteredResults = new List<DLL_Track>();
                bool errorOcurred = false;
                // A ContentFetchException is logged, and the loop carries on with an empty result
                // list. The flag marks this iteration's progress report as Error instead of ending
                // the job.
                try
                {
                    filteredResults = _filterManager.FilterTracks(_datasourceManager.GetNextChunk(filterMode, daysFrom), filterMode);
                }
                catch (ContentFetchException cfex)
                {
                    errorOcurred = true;
                    LogWriter.Error("Exception raised [" + cfex.Message + "]");
                }
                int tracksAddedInThisLoop = 0;
                int tracksUpdatedInThisLoop = 0;
                int tracksAlreadyHeardInThisLoop = 0;
                foreach (DLL_Track track in filteredResults)
                {
                    // History is checked first. A track already heard is counted as skipped even
                    // if it is also on the playlist, so it is never re-added or updated.
                    if (!_trackHistoryManager.TrackInHistory(track))
                    {
                        if (!_playlistManager.IsTrackInList(track))
                        {
                            tracksToAdd.Add(track);
                            tracksAddedInThisLoop++;
                            LogWriter.Debug("New track [" + track.Title + "] added");
                        }
                        else
                        {
                            tracksToUpdate.Add(track);
                            tracksUpdatedInThisLoop++;
                            LogWriter.Debug("Existing track [" + track.Title + "] updated");
                        }
                    }
                    else
                    {
                        tracksAlreadyHeardInThisLoop++;
                        LogWriter.Debug("Already heard track [" + track.Title + "] skipped");
                    }
                    // A stop request is checked after every track. Breaking here leaves the rest
                    // of the chunk unsorted and marks the run as cancelled, which later suppresses
                    // the automatic preload.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        cancelled = true;
                        break;
                    }
                }
                // For datasources that need a follow-up call, extended track data is resolved for
                // each queued new track that is still not on the playlist. This happens before
                // anything is added.
                if (_datasourceManager.CurrentDatasourceRequiresFollow())
                {
                    foreach (DLL_Track track in tracksToAdd)
                    {
                        if (!_playlistManager.IsTrackInList(track))
                        {
                            _datasourceManager.ResolveExtendedTrackDataUsingCurrentDatasource(track);
                        }
                        if (BackgroundJobManager.StopIsPending())
                        {
                            cancelled = true;
                            break;
                        }
                    }
                }
                // The iteration is rated Error if the fetch threw, Success if anything was queued
                // to add or update, and Warning if the chunk produced nothing usable.
                JobActionResult loopResult;
                if (errorOcurred)
                    loopResult = JobActionResult.Error;
                else if(tracksToAdd.Count + tracksToUpdate.Count > 0)
                    loopResult = JobActionResult.Success;
                else
                    loopResult = JobActionResult.Warning;
                // Queued tracks are committed only when no stop is pending. A cancelled
                // iteration's tracks are never added.
                if (!BackgroundJobManager.StopIsPending())
                {
                    if (tracksToAdd.Count > 0 || tracksToUpdate.Count > 0)
                    {
                        LogWriter.Debug("Adding new tracks");
                        // Only the tracks AddOrUpdateTracksToPlaylist returns as newly displayed
                        // are sent to the UI in the added event. Updated tracks raise no event
                        // here.
                        List<DLL_Track> tracksDisplayedAsNew = AddOrUpdateTracksToPlaylist(tracksToAdd, true);
                        LogWriter.Debug("Updating existing tracks");
                        AddOrUpdateTracksToPlaylist(tracksToUpdate, true);
                        RecalculatePlaylistSkipBuffer();

                        if (LogWriter.IsDebugEnabled) {
                            int i = 0;
                            foreach (DLL_Track t in tracksDisplayedAsNew) {
                                i++;
                                LogWriter.Debug("ADDING To UI Track[" + t.Title + "] "+i+"/" + tracksDisplayedAsNew.Count);
                            }
                        }

                        RaiseTracksAddedToPlaylistEvent(tracksDisplayedAsNew);
                        // The queues are cleared after a commit, so the next chunk starts with
                        // empty lists.
                        tracksToAdd.Clear();
                        tracksToUpdate.Clear();

                        // The cap is checked again after adding. Breaking here leaves the while
                        // loop before the logging and progress code below, so this iteration's
                        // counts are not added to the totals and no progress event is raised for
                        // it.
                        if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                        {
                            ReportMaxTracksLimitReached(TrackListType.Playlist);
                            break;
                        }
                    }
                }
                LogWriter.Info("Tracks Added [" + tracksAddedInThisLoop + "] Tracks Updated [" + tracksUpdatedInThisLoop + "] Tracks Already Listened [" + tracksAlreadyHeardInThisLoop + "]");
                tracksAdded += tracksAddedInThisLoop;
                tracksUpdated += tracksUpdatedInThisLoop;
                tracksAlreadyHeard += tracksAlreadyHeardInThisLoop;
                // When the current genre has no more pages, progress moves by one step and the
                // application settings are saved.
                if (!_datasourceManager.GenreHasMore())
                {
                    percentageComplete += percentageStep;
                    SaveApplicationSettings();
                }
                // Progress is truncated to an int. For example, 3 steps of 33.33 report 99, not
                // 100.
                if (TrackUpdateProgressEvent != null)
                    TrackUpdateProgressEvent((int)percentageComplete, loopResult);
                if (BackgroundJobManager.StopIsPending()) {
                    cancelled = true;
                    LogWriter.Info("Getting latest tracks cancelled");
                }
            }
            LogWriter.Info("New Tracks Found [" + tracksAdded + "] Tracks Updated [" + tracksUpdated + "] Tracks Already Listened [" + tracksAlreadyHeard + "]");
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();


            LogWriter.Info("Finished getting latest tracks");
            // Fetch times are recorded for auto sync even when the run was cancelled or stopped at
            // the cap.
            AutoSyncManager.RecordLastFetchTimesChanged(GetDatasourceManager().GetLastFetchTimes());
            // The automatic preload runs only if the setting is on and the run was not cancelled.
            // It is requested after CleanupJob, so it is a new, separate job request.
            if (_appSettings.bAutoPreloadAfterGetLatest && !cancelled)
                PreloadTracks();

        }

        /// <summary>
        /// With no argument, the list type is None, and the worker then preloads both lists. The
        /// overload below restricts the preload to one list.
        /// </summary>
        public void PreloadTracks()
        {
            LogWriter.Debug("Requesting TrackPreload job");
            if (BackgroundJobManager.IsProcessing(true) == false)
                BackgroundJobManager.StartJob(() =>
                {
                    this.BackgroundPreloadTracks(TrackListType.None);

                }, "Preloading tracks..");
            else
                LogWriter.Debug("Background Job Manager reports BUSY");
        }

        public void PreloadTracks(TrackListType listType)
        {
            LogWriter.Debug("Requesting TrackPreload job");
            if (BackgroundJobManager.IsProcessing(true) == false)
                BackgroundJobManager.StartJob(() =>
                {
                    this.BackgroundPreloadTracks(listType);

                }, "Preloading tracks..");
            else
                LogWriter.Debug("Background Job Manager reports BUSY");
        }

        internal void RaisePreloadProgressEvent(int progress, JobActionResult jobActionResultType)
        {
            if (PreloadProgressEvent != null)
                PreloadProgressEvent(progress, jobActionResultType);
        }

        internal void RaisePreloadFinishedEvent()
        {
            if (PreloadFinishedEvent != null)
                PreloadFinishedEvent();
        }

        internal void RaisePlaylistChangedEvent()
        {
            if (PlaylistChangedEvent != null)
                PlaylistChangedEvent();
        }

        /// <summary>
        /// Downloads previews for tracks not yet preloaded. Playlist tracks come first; shortlist
        /// tracks follow only if disk space has not run low. ValidatePreloads runs before the lists
        /// of missing preloads are gathered. Progress advances by one share per track. For example,
        /// 3 playlist tracks plus 1 shortlist track give a step of 25 and reports of 25, 50, 75 and
        /// 100. A successful preload is written back to storage for that list.
        /// </summary>
        private void BackgroundPreloadTracks(TrackListType listType)
        {
            // Without a preload directory, the method returns at once, so no progress or finished
            // event is raised.
            if (string.IsNullOrEmpty(_envSettings.PreloadDirectory))
            {
                LogWriter.Warn("NOT Preloading, no preload directory set");
                return;
            }
            LogWriter.Debug("Performing Background TrackPreload()");
            List<DLL_Track> tracksToPreloadInPlaylist = new List<DLL_Track>();
            List<DLL_Track> tracksToPreloadInShortlist = new List<DLL_Track>();
            ValidatePreloads();
            if (listType.Equals(TrackListType.None) || listType.Equals(TrackListType.Playlist))
                tracksToPreloadInPlaylist.AddRange(_playlistManager.GetNonPreloadedTracks());
            if (listType.Equals(TrackListType.None) || listType.Equals(TrackListType.Shortlist))
                tracksToPreloadInShortlist.AddRange(_shortlistManager.GetNonPreloadedTracks());
            int total = tracksToPreloadInPlaylist.Count + tracksToPreloadInShortlist.Count;
            LogWriter.Info("Preloading [" + total + "] tracks");
            RaisePreloadProgressEvent(0, JobActionResult.Success);
            double progress = 0;
            double progressStep = 0;
            // The step stays 0 when nothing needs preloading, which avoids dividing by zero.
            if(total>0)
                progressStep = 100.0d / total;
            bool lowSpaceWarning = false;
            foreach (DLL_Track track in tracksToPreloadInPlaylist)
            {
                if (BackgroundJobManager.StopIsPending())
                    break;
                // Free space in the preload directory is checked before every download. Reaching
                // MinDiskSpaceAllowedInMB or less stops the playlist loop, and the flag then skips
                // the shortlist loop entirely.
                long freeSpace = NetworkHelper.GetDiskSpaceFromPathInMB(_envSettings.PreloadDirectory);
                if (freeSpace <= MinDiskSpaceAllowedInMB)
                {
                    LogWriter.Warn("Free space threshold of [" + MinDiskSpaceAllowedInMB + "]MB reached, Freespace on [" + _envSettings.PreloadDirectory + "] is [" + freeSpace + "]MB");
                    lowSpaceWarning = true;
                    break;
                }

                bool failedToResolvePreviewURL = false;
                // Playlist tracks whose preview URL needs resolving get their extended data
                // resolved first. If that fails, the download is not attempted and the track is
                // reported as Error.
                if (_datasourceManager.TrackPreviewUrlNeedsResolving(track))
                {
                    LogWriter.Debug("Resolving PreviewURL [" + track.GetPreviewURL() + "]");
                    bool successfulResolve = _datasourceManager.ResolveExtendedTrackData(track);
                    if (!successfulResolve)
                    {
                        failedToResolvePreviewURL = true;
                        LogWriter.Warn("Failed resolving PreviewURL [" + track.GetPreviewURL() + "] for Track[" + track.Title + "]");
                    }
                    else
                        LogWriter.Debug("PostResolve PreviewURL [" + track.GetPreviewURL() + "]");
                }
                JobActionResult resultOfPreload;
                // The preload is attempted only when the URL resolved or needed no resolving. The
                // short-circuit && means PreloadTrack is never called after a failed resolve.
                if (!failedToResolvePreviewURL && _playlistManager.PreloadTrack(track))
                {
                    _dataAccessManager.UpdateTrackInList(track, TrackListType.Playlist, "Preload");
                    resultOfPreload = JobActionResult.Success;
                }
                else
                {
                    resultOfPreload = JobActionResult.Error;
                }
                progress += progressStep;
                RaisePreloadProgressEvent((int)progress, resultOfPreload);
                
            }
            if (!lowSpaceWarning)
                foreach (DLL_Track track in tracksToPreloadInShortlist)
                {
                    // The shortlist loop does the same stop and disk-space checks but no URL
                    // resolving.
                    if (BackgroundJobManager.StopIsPending())
                        break;
                    if (NetworkHelper.GetDiskSpaceFromPathInMB(_envSettings.PreloadDirectory) <= MinDiskSpaceAllowedInMB)
                    {
                        lowSpaceWarning = true;
                        break;
                    }

                    JobActionResult resultOfPreload;
                    if (_shortlistManager.PreloadTrack(track))
                    {
                        _dataAccessManager.UpdateTrackInList(track, TrackListType.Shortlist, "Preload");
                        resultOfPreload = JobActionResult.Success;
                    }
                    else
                    {
                        resultOfPreload = JobActionResult.Error;
                    }
                    progress += progressStep;
                    RaisePreloadProgressEvent((int)progress, resultOfPreload);

                }
            // One shared warning and user message cover a low-space stop from either loop.
            if (lowSpaceWarning)
            {
                LogWriter.Warn("Free space threshold of [" + MinDiskSpaceAllowedInMB + "MB] reached for preload directory, preloading terminated");
                RaiseShowMessageEvent("Insufficient storage space remaining", "The free space threshold of " + MinDiskSpaceAllowedInMB + "MB has been reached so no more track previews can be preloaded."
                    + "\n\nPlease clear up some space before trying to preload any more tracks.", MessageType.Exclamation, MessageButtons.Ok);
            }
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
            // PreloadFinishedEvent is raised after CleanupJob, so listeners hear of completion
            // once the job slot has been released.
            RaisePreloadFinishedEvent();
            LogWriter.Debug("Finished Background TrackPreload()");
        }


        /// <summary>
        /// Starts the price recheck through the StartJob overload that also takes a job name, if no
        /// job is running.
        /// </summary>
        public void RecheckPrices()
        {
            LogWriter.Debug("Start RecheckPrices()");
            if (BackgroundJobManager.IsProcessing(true) == false)
                BackgroundJobManager.StartJob(() =>
                {
                    this.BackgroundRecheckPrices();

                }, "RecheckPrices", "Rechecking prices..", true);
            else
                LogWriter.Debug("Background Job Manager reports BUSY");
        }

        /// <summary>
        /// Rechecks prices for every shortlist track against each datasource registered for
        /// rechecking. It works on a cloned copy of the shortlist, while changes go to both the
        /// clone and the matching live track. Each live track changed is persisted and collected
        /// for auto sync. The step is 100 divided by (datasources × tracks). For example, 2
        /// datasources and 5 tracks give 10 per check.
        /// </summary>
        private void BackgroundRecheckPrices()
        {
            // The clone is iterated so that changes to the live shortlist during the job do not
            // alter the collection being looped over.
            List<DLL_Track> tracksToRecheck = ObjectCopier.Clone<List<DLL_Track>>(_shortlistManager.GetTrackList());
            List<DLL_Track> tracksAlteredInList = new List<DLL_Track>();
            double progress = 0;
            double progressStep = 100.0d / (_datasourceManager.GetRegisteredDatasourcesForRecheckingPrices(true).Count * tracksToRecheck.Count);
            int trackCounter = 0;
            foreach (DLL_Track recheckTrack in tracksToRecheck)
            {
                trackCounter++;
                LogWriter.Info(trackCounter + "/" + tracksToRecheck.Count + " Rechecking price on [" + recheckTrack.Title + "]..");
                DLL_TrackPrice currentCheapestPrice = _datasourceManager.GetCheapestAccuratePrice(recheckTrack, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode);
                // 99999 stands in for the current price when no cheapest price exists or its
                // datasource is not registered, so any checked price then counts as cheaper.
                double currentCheapestBuiltPriceValue = 99999;
                if (currentCheapestPrice != null)
                {
                    TrackDatasource currentCheapestDatasource = _datasourceManager.GetRegisteredDatasourceByName(currentCheapestPrice.Source);
                    if (currentCheapestDatasource != null)
                    {
                        currentCheapestBuiltPriceValue = currentCheapestDatasource.BuildAccuratePrice(currentCheapestPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode);
                        LogWriter.Info("CurrentCheapest[" + currentCheapestPrice.Source + ", " + currentCheapestBuiltPriceValue + "]");
                    }
                    else
                        LogWriter.Warn(string.Format("Datasource[{0}] missing when rechecking prices", currentCheapestPrice.Source));
                }
                DLL_TrackPrice cheapestCheckedTrackPrice = null;
                TrackDatasource currentCheapestCheckedDatasource = null;

                // Tracks no longer found in the live shortlist are skipped entirely, with no
                // datasource queries and no price cleanup.
                DLL_Track persistedTrack = _shortlistManager.GetTrackListItemThatMatches(recheckTrack);
                if (persistedTrack != null)
                {
                    foreach (TrackDatasource datasource in _datasourceManager.GetRegisteredDatasourcesForRecheckingPrices(true))
                    {
                        LogWriter.Debug("Checking prices at [" + datasource.GetName() + "]");
                        DLL_Track checkedTrack;
                        // A ContentFetchException from one datasource is treated the same as
                        // finding no track there. The check is reported as Warning, and the next
                        // datasource is tried.
                        try
                        {
                            checkedTrack = datasource.SearchRecheckPricesTrackData(recheckTrack);
                        }
                        catch (ContentFetchException)
                        {
                            checkedTrack = null;
                        }
                        JobActionResult resultOfCheck;
                        if (checkedTrack != null)
                        {
                            resultOfCheck = JobActionResult.Warning;
                            foreach (DLL_TrackPrice checkedPrice in checkedTrack.Prices)
                            {
                                recheckTrack.AddPrice(checkedPrice);
                                persistedTrack.AddPrice(checkedPrice);
                                LogWriter.Debug("Checked [" + checkedPrice.Source + "] Base[" + checkedPrice.Price + "] Accurate[" + _datasourceManager.GetRegisteredDatasourceByName(checkedPrice.Source).BuildAccuratePrice(checkedPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode) + "]..");

                                // Each checked price is compared with the value found before the
                                // recheck, which is not lowered inside this loop. The price
                                // recorded is therefore the last one found below that value.
                                // Finding any such price raises the result to Success.
                                if (datasource.BuildAccuratePrice(checkedPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode) < currentCheapestBuiltPriceValue)
                                {
                                    cheapestCheckedTrackPrice = checkedPrice;
                                    currentCheapestCheckedDatasource = datasource;
                                    resultOfCheck = JobActionResult.Success;
                                }
                            }
                            // The checked track's first source entry is added to both the clone
                            // and the live track.
                            recheckTrack.AddSource(checkedTrack.Sources[0].Source, checkedTrack.Sources[0].URL);
                            persistedTrack.AddSource(checkedTrack.Sources[0].Source, checkedTrack.Sources[0].URL);

                            //This works because tracks contain one genre, but will need to acknoleged more genres if ever extended
                            if (checkedTrack.Genres.Count > 0)
                            {
                                Utils.AddGenreToTrack(recheckTrack, checkedTrack.Genres[0]);
                                Utils.AddGenreToTrack(persistedTrack, checkedTrack.Genres[0]);
                            }

                            // A cover URL is copied only when the live track has none, so an
                            // existing cover is never replaced.
                            if (!string.IsNullOrEmpty(checkedTrack.CoverURL) && string.IsNullOrEmpty(persistedTrack.CoverURL))
                            {
                                persistedTrack.CoverURL = checkedTrack.CoverURL;
                                recheckTrack.CoverURL = checkedTrack.CoverURL;
                            }

                            // The live track is persisted after each datasource that returned
                            // data. The altered list holds each changed track once.
                            _dataAccessManager.UpdateTrackInList(persistedTrack, TrackListType.Shortlist, "RecheckPrices");
                            if (!tracksAlteredInList.Contains(persistedTrack))
                                tracksAlteredInList.Add(persistedTrack);

                        }
                        else
                        {
                            LogWriter.Debug("Checked [" + datasource.GetName() + "] NO trackdata found");
                            resultOfCheck = JobActionResult.Warning;
                        }
                        progress += progressStep;
                        if (RecheckPricesProgressEvent != null)
                            RecheckPricesProgressEvent((int)progress, resultOfCheck);
                        if (BackgroundJobManager.StopIsPending())
                            break;
                    }
                    if (cheapestCheckedTrackPrice != null)
                        LogWriter.Info("Cheaper price found [" + cheapestCheckedTrackPrice.Source + ", " + currentCheapestCheckedDatasource.BuildAccuratePrice(cheapestCheckedTrackPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode) + "]");
                    else
                        LogWriter.Info("No cheaper price found");
                    // A stop request also breaks the datasource loop above, and this check then
                    // leaves the track loop. The current track's invalid-price cleanup is skipped.
                    if (BackgroundJobManager.StopIsPending())
                        break;

                    //Remove Busted/Invalid Prices
                    List<DLL_TrackPrice> bustedPrices = new List<DLL_TrackPrice>();
                    // Prices with an empty Format are treated as invalid. They are removed only if
                    // at least one valid price would remain. For example, 3 prices with 1 empty
                    // leaves 2, but 2 prices that are both empty stay as they are.
                    foreach (DLL_TrackPrice price in recheckTrack.Prices)
                    {
                        if (string.IsNullOrEmpty(price.Format))
                            bustedPrices.Add(price);
                    }
                    if (recheckTrack.Prices.Count > bustedPrices.Count)
                    {
                        foreach (DLL_TrackPrice busted in bustedPrices)
                        {
                            recheckTrack.Prices.Remove(busted);
                        }
                        persistedTrack.Prices.RemoveAll(price => string.IsNullOrEmpty(price.Format));
                        _dataAccessManager.UpdateTrackInList(persistedTrack, TrackListType.Shortlist, "RecheckPrices");
                    }
                }
            }
            // The recheck action is saved only for an uninterrupted run. Altered tracks are still
            // handed to auto sync either way.
            if (!BackgroundJobManager.StopIsPending())
                ActionManager.SaveRecheckPricesAction();
            AutoSyncManager.RecordTracksUpdatedInList(tracksAlteredInList, TrackListType.Shortlist);

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
            LogWriter.Debug("Finished RecheckPrices()");
        }

        /// <summary>
        /// After stepping back, continuous play is switched on for the playlist player and the
        /// playlist becomes the active list.
        /// </summary>
        public void PlayPreviousPlaylistTrack()
        {
            _playlistManager.PlayPreviousTrack();
            SetContinuousPlay(_playlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Playlist);
        }

        public DLL_Track GetPlayingPlaylistTrack()
        {
            return _playlistManager.GetPlayingTrack();
        }

        public DLL_Track GetPlayingShortlistTrack()
        {
            return _shortlistManager.GetPlayingTrack();
        }

        /// <summary>
        /// Advances the playlist and, if playback fails, keeps calling itself until a track plays.
        /// _trackFailedToPlay carries a failure into the next call. That call then does not mark
        /// the failed track as listened, and it clears the flag. Arguments passed in order: the
        /// fast-listen state, false, the two skip settings, and DontStreamPlayback read through
        /// LockedAppSettingManager, which is given the app setting as its second argument.
        /// </summary>
        public void PlayNextPlaylistTrack()
        {
            LogWriter.Debug("Playing the NextPlaylistTrack");
            bool markTrackListened = true;
            if (_trackFailedToPlay)
            {
                LogWriter.Debug("Previous track failed to play so not marking it as listened");
                markTrackListened = false;
                _trackFailedToPlay = false;
            }

            if (!_playlistManager.PlayNextTrack(IsFastListenEnabled(),
                                    false,
                                    _appSettings.bMediaPlayerSkipTracksBySameArtist,
                                    _appSettings.bMediaPlayerSkipMixesOfSameTrack,
                                    (bool)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback),
                                    markTrackListened))
            {
                _trackFailedToPlay = true;
                // An error message appears only if playback error messages are enabled and the
                // current track's preview URL still needs resolving.
                if (_appSettings.bShowMessageOnPlaybackErrors && _playlistManager.GetPlayingTrack() != null && DatasourceManager.UrlNeedsResolving(_playlistManager.GetPlayingTrack().GetPreviewURL()))
                    RaiseShowMessageEvent("Player Error", "The preview URL could not be resolved from it's source []. The source is a broken link.", MessageType.Error, MessageButtons.Ok);
                // The recursive call returns to this frame, which then runs the continuous-play
                // and activation steps again with the flag as the inner call left it.
                PlayNextPlaylistTrack();
            }

            SetContinuousPlay(_playlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Playlist);

            // _bufferingMessageShown is cleared only when the current track played, is preloaded,
            // and the streaming warning setting is on.
            if (!_trackFailedToPlay && _playlistManager.GetPlayingTrack() != null && _playlistManager.GetPlayingTrack().IsPreloaded() && (bool)LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", _appSettings.bWarnOnStreamingPlayback))
                _bufferingMessageShown = false;

        }

        /// <summary>
        /// Skips ahead to a track by another artist. If IgnoreArtistWhenSkipping is set, an exclude
        /// filter on the current artist name ("contains") is added first, so that artist drops out
        /// of the playlist. PlayNextTrack is then called with fast listen and the same-artist skip
        /// forced to true.
        /// </summary>
        public void PlayNextArtistPlaylistTrack()
        {
            bool ignoreArtist = _appSettings.IgnoreArtistWhenSkipping;
            LogWriter.Debug("Playing the NextArtistPlaylistTrack " + "&Ignoring[" + ignoreArtist + "]");
            if (ignoreArtist)
            {
                if (_playlistManager.GetPlayingTrack() != null)
                {
                    string artistName = _playlistManager.GetPlayingTrack().Artist;
                    if (!string.IsNullOrEmpty(artistName))
                        AddFilter(new DLL_Filter("artist", "exclude", artistName, "contains"));
                }
            }

            bool markTrackListened = true;
            if (_trackFailedToPlay)
            {
                LogWriter.Debug("Previous track failed to play so not marking it as listened");
                markTrackListened = false;
                _trackFailedToPlay = false;
            }
            if (!_playlistManager.PlayNextTrack(true,
                                    false,
                                    true,
                                    _appSettings.bMediaPlayerSkipMixesOfSameTrack,
                                    (bool)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback),
                                    markTrackListened))
            {
                _trackFailedToPlay = true;
                if (_appSettings.bShowMessageOnPlaybackErrors && _playlistManager.GetPlayingTrack() != null && DatasourceManager.UrlNeedsResolving(_playlistManager.GetPlayingTrack().GetPreviewURL()))
                    RaiseShowMessageEvent("Player Error", "The preview URL could not be resolved from it's source []. The source is a broken link.", MessageType.Error, MessageButtons.Ok);
                // On failure this falls back to the normal PlayNextPlaylistTrack, not the artist
                // skip. That call reads the flag just set, so the failed track is not marked as
                // listened.
                PlayNextPlaylistTrack();
            }

            SetContinuousPlay(_playlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Playlist);

            if (!_trackFailedToPlay && _playlistManager.GetPlayingTrack() != null && _playlistManager.GetPlayingTrack().IsPreloaded() && (bool)LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", _appSettings.bWarnOnStreamingPlayback))
                _bufferingMessageShown = false;

        }

        
        #endregion
    }
}
