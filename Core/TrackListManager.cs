using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Core.AutoSync;
using Core.SyncLogic;
using log4net;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// A tracklist, maintains current position and controls current playing track, provides all access to tracks via rest of program and reads/writes to storage
    /// </summary>
    public class TrackListManager
    {
        public delegate void ProgressEventHandler(TrackListManager trackListManager, string message, int percentComplete);

        public delegate void NotificationMessageEventHandler(NotificationMessage messageType, string message);

        private readonly ConfigurationHelper _confHelper;
        private readonly TrackHistoryManager _trackHistoryManager;
        private MediaPlayer _mediaPlayer;
        private readonly Dictionary<string, DLL_Track> _legacyTrackList = new Dictionary<string, DLL_Track>();
        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private List<DLL_Track> _trackList = new List<DLL_Track>();
        private readonly Dictionary<string, DLL_Track> _trackListIndex = new Dictionary<string, DLL_Track>();
        private readonly List<int> _trackListRedrawBuffer = new List<int>();
        private readonly DatasourceManager _datasourceManager;
        private readonly DataAccessManager _dataAccessManager;
        private int _trackSkipBufferCount;
        public bool TrackSkipBufferValid;
        private int _trackListCursor;
        public int AverageNormalPreviewSeconds = 120;
        private readonly string _storagePath;
        private readonly string _preloadRoot;
        private readonly TrackListType _listType;
        private DLL_Track _lastListenedTrack;
        private DLL_Track _lastPlayedTrack;
        private bool _isActive;
        public event ProgressEventHandler ProgressUpdate;
        public event NotificationMessageEventHandler NotificationMessageEvent;

        /// <summary>
        /// Constructor, loads the legacy tracklist from the storage path
        /// </summary>
        /// <param name="setConfigurationHelper"></param>
        /// <param name="setPlayer"> </param>
        /// <param name="setTrackHistoryManager"> </param>
        /// <param name="setStoragePath"> </param>
        /// <param name="setListType"> </param>
        /// <param name="setDatasourceManager"> </param>
        /// <param name="setDataAccessManager"> </param>
        /// <param name="preloadRoot"> </param>
        public TrackListManager(ConfigurationHelper setConfigurationHelper, MediaPlayer setPlayer, TrackHistoryManager setTrackHistoryManager, string setStoragePath, TrackListType setListType, DatasourceManager setDatasourceManager, DataAccessManager setDataAccessManager, string preloadRoot)
        {
            _confHelper = setConfigurationHelper;
            _mediaPlayer = setPlayer;
            _trackHistoryManager = setTrackHistoryManager;
            _datasourceManager = setDatasourceManager;
            _dataAccessManager = setDataAccessManager;
            _listType = setListType;
            _storagePath = setStoragePath;
            _preloadRoot = preloadRoot;
            // The legacy list is loaded once here and is not persisted by this class.
            _legacyTrackList = _confHelper.LoadLegacyTrackList(_storagePath);
        }

        internal void RaiseNotificationMessageEvent(NotificationMessage messageType, string message)
        {
            if (NotificationMessageEvent != null)
            {
                NotificationMessageEvent(messageType, message);
            }
        }

        internal void SetActive()
        {
            _isActive = true;
        }

        internal void SetInactive()
        {
            _isActive = false;
        }

        /// <summary>
        /// Load all tracks from storage to TrackList
        /// </summary>
        public void LoadTrackList(string sortKey, string sortOrder)
        {
            _dataAccessManager.LoadTrackList(_listType, sortKey, sortOrder);
        }

        public void LoadTrackList(string sortKey, string sortOrder, MusicFileTypes typesToLoad)
        {
            _dataAccessManager.LoadTrackList(_listType, sortKey, sortOrder, typesToLoad);
        }

        public int GetTrackSkipBufferCount()
        {
            return _trackSkipBufferCount;
        }

        public void SetTrackSkipBufferCount(int iNewCount)
        {
            _trackSkipBufferCount = iNewCount;
        }

        /// <summary>
        /// Skip forwards or backwards within a track (based on percent of current tracks duration, so requires audio track be loaded into media player)
        /// </summary>
        /// <param name="iSkipPercent"></param>
        public void SkipPlayingTrack(int iSkipPercent)
        {
            // Only acts while playing, because the duration is only available for loaded media.
            if (_mediaPlayer.GetPlayState().Equals(MediaPlayerPlayState.Playing))
            {
                var currentMediaDuration = 0d;
                try
                {
                    currentMediaDuration = _mediaPlayer.GetDurationOfCurrentMedia();
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Couldnt get duration of current media"));
                }
                var currentMediaPosition = 0d;
                try
                {
                    currentMediaPosition = _mediaPlayer.GetCurrentMediaPosition();
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Couldnt get cursor position of current media"));
                }
                var trueSkip = (double)0;
                if (currentMediaDuration > 0)
                {
                    // The skip is a percentage of the duration. Example: 10 percent of a 120
                    // second preview skips 12 seconds. If the duration cannot be read it stays 0
                    // and the skip is 0 seconds.
                    trueSkip = currentMediaDuration * (iSkipPercent/100d);
                }

                LogWriter.Debug("Skipping current track forward by [" + trueSkip + "] seconds, CurrentPosition[" + currentMediaPosition + "] MediaDuration[" + currentMediaDuration + "]");
                try
                {
                    _mediaPlayer.SkipForwardBySeconds(trueSkip);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed skipping forward [" + trueSkip + "] seconds in track"));
                }
            }
        }

        /// <summary>
        /// Return the MediaPlayer object, which is needed for preview playback
        /// </summary>
        /// <returns></returns>
        public MediaPlayer GetPlayer()
        {
            return _mediaPlayer;
        }

        public void SetPlayer(MediaPlayer setPlayer)
        {
            _mediaPlayer = setPlayer;
        }

        /// <summary>
        /// Return the legacy tracklist
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, DLL_Track> GetLegacyTrackList()
        {
            return _legacyTrackList;
        }

        /// <summary>
        /// Return whole tracklist as a list
        /// </summary>
        /// <returns></returns>
        public List<DLL_Track> GetTrackList()
        {
            return _trackList;
        }

        public List<DLL_Track> GetUnlistenedTracks()
        {
            var unlistenedTracks = new List<DLL_Track>();
            foreach (var track in _trackList)
            {
                if (track.Listened == false)
                {
                    unlistenedTracks.Add(track);
                }
            }

            return unlistenedTracks;
        }

        /// <summary>
        /// Overwrite the current tracklist with a new list entirely
        /// </summary>
        /// <param name="newTrackList"></param>
        public void SetTrackList(List<DLL_Track> newTrackList)
        {
            // The list is taken by reference, so later changes by the caller affect this
            // tracklist. The index is rebuilt so key lookups match the new list.
            _trackList = newTrackList;
            ClearIndex();
            AddTracksToIndex(newTrackList);
        }

        private void AddTrackToIndex(DLL_Track track)
        {
            // The index holds one track per comparison key, and the first track added wins. A
            // later track with the same key stays in the list but is not indexed.
            var trackKey = TrackComparisonManager.BuildComparisonTrackKey(track);
            if (!_trackListIndex.ContainsKey(trackKey))
            {
                _trackListIndex.Add(trackKey, track);
            }
        }

        private void AddTracksToIndex(IEnumerable<DLL_Track> tracks)
        {
            foreach (var track in tracks)
            {
                AddTrackToIndex(track);
            }
        }

        /// <summary>
        /// Removal is by key, so removing one of two tracks sharing a key drops the index entry for
        /// both.
        /// </summary>
        private void RemoveTrackFromIndex(DLL_Track track)
        {
            var trackKey = TrackComparisonManager.BuildComparisonTrackKey(track);
            if (_trackListIndex.ContainsKey(trackKey))
            {
                _trackListIndex.Remove(trackKey);
            }
        }

        private void ClearIndex()
        {
            _trackListIndex.Clear();
        }

        /// <summary>
        /// Loads zero to many tracks from playlist that are not preloaded
        /// </summary>
        /// <returns></returns>
        public List<DLL_Track> GetNonPreloadedTracks()
        {
            var nonPreloaded = new List<DLL_Track>();
            var tracklist = GetTrackList();
            if (tracklist != null && tracklist.Count > 0)
            {
                foreach (var track in tracklist)
                {
                    if (!track.IsPreloaded())
                    {
                        nonPreloaded.Add(track);
                    }
                }
            }
            return nonPreloaded;
        }

        /// <summary>
        /// Loads zero to many tracks from playlist that are preloaded
        /// </summary>
        /// <returns></returns>
        public List<DLL_Track> GetPreloadedTracks()
        {
            var preloaded = new List<DLL_Track>();
            foreach (var track in GetTrackList())
            {
                if (track.IsPreloaded())
                {
                    preloaded.Add(track);
                }
            }
            return preloaded;
        }

        /// <summary>
        /// Retrieve a track from the list given another track to match
        /// </summary>
        /// <param name="oTrackToMatch"></param>
        /// <returns></returns>
        public DLL_Track GetTrackListItemThatMatches(DLL_Track oTrackToMatch)
        {
            var trackKey = TrackComparisonManager.BuildComparisonTrackKey(oTrackToMatch);
            // Returns null when no track with the same comparison key is indexed.
            if (!_trackListIndex.ContainsKey(trackKey))
            {
                return null;
            }
            return _trackListIndex[trackKey];
        }

        /// <summary>
        /// Compares a track to current track list, returns true if match found, otherwise false
        /// </summary>
        /// <param name="oTrackToCompare"></param>
        /// <returns></returns>
        public bool IsTrackInList(DLL_Track oTrackToCompare)
        {
            var trackKey = TrackComparisonManager.BuildComparisonTrackKey(oTrackToCompare);
            return _trackListIndex.ContainsKey(trackKey);
        }

        /// <summary>
        /// Go through the tracklist and DELETE any tracks that DONT match the new filter object. Then save the filter to start monitoring tracks
        /// that pass it
        /// </summary>
        /// <param name="oFilterManager"></param>
        /// <param name="newFilter"></param>
        public void FilterListThenAddFilter(FilterManager oFilterManager, DLL_Filter newFilter)
        {
            //Stop
            StopPlaying();

            //Reset cursor
            ResetCursor();

            //Go through tracklist and find ones that dont pass filter
            var deleteBuffer = new List<DLL_Track>();
            foreach (var track in GetTrackList())
            {
                if (!oFilterManager.TrackPassesThroughFilter(track, newFilter))
                {
                    deleteBuffer.Add(track);
                }
            }

            //Delete those from list
            foreach (var track in deleteBuffer)
            {
                RemoveTrackFromList(track, true);
            }

            //Add new filter to monitoring list (and persist to disk/db)
            oFilterManager.AddFilter(newFilter, true);
        }

        /// <summary>
        /// Clean up tracks that have been listened to already (only for tracklists with a history)
        /// </summary>
        public void Persist()
        {
            // Only lists with a track history are cleaned, since other lists have nowhere to keep
            // listened state.
            if (_trackHistoryManager != null)
            {
                ClearListenedTracks();
            }
        }

        /// <summary>
        /// Clears all listened to tracks from the list, returns the cleared tracks that were preloaded
        /// </summary>
        public List<DLL_Track> ClearListenedTracks()
        {
            // Only listened tracks that were preloaded are returned, so the caller can clean up
            // their files. Matching tracks are also removed from the playlist in storage.
            var preloadedTracksToDelete = new List<DLL_Track>();
            var tracksToDelete = new List<DLL_Track>();
            foreach (var track in _trackList)
            {
                if (track.Listened)
                {
                    tracksToDelete.Add(track);
                }
            }
            if (tracksToDelete.Count > 0)
            {
                RaiseNotificationMessageEvent(NotificationMessage.General, string.Format("Clearing {0} listened tracks", tracksToDelete.Count));
            }
            foreach (var track in tracksToDelete)
            {
                if (track.IsPreloaded())
                {
                    preloadedTracksToDelete.Add(track);
                }
                _trackList.Remove(track);
                RemoveTrackFromIndex(track);
            }
            _dataAccessManager.RemoveListenedTracksFromPlaylist();
            return preloadedTracksToDelete;
        }

        /// <summary>
        /// Clear all tracks from storage and memory
        /// </summary>
        public void Clear()
        {
            //Clear database list
            _dataAccessManager.ClearTrackList(_listType);

            //Clear memory
            ClearMemory();
        }

        public void ClearMemory()
        {
            //Clear memory
            _trackList.Clear();
            ClearIndex();
            ResetCursor();
        }

        public void MarkAllAsListened(bool recordForAutoSync)
        {
            // Only previously unlistened tracks are added to history, which avoids duplicate
            // history entries. The storage call then marks every playlist track listened.
            var updateBuffer = new List<DLL_Track>();
            foreach (var track in GetTrackList())
            {
                if (!track.Listened)
                {
                    updateBuffer.Add(track);
                    track.Listened = true;
                }
            }
            
            _dataAccessManager.AddTracksToHistory(updateBuffer);
            _dataAccessManager.MarkAllPlaylistTracksListened();

            if (recordForAutoSync)
            {
                AutoSyncManager.RecordCustomEvent("MarkAllListened");
            }
        }

        public void MarkTrackListened(DLL_Track oTrackToMark, bool persistToStorage, bool recordForAutoSync)
        {
            // Already listened tracks are left untouched, so history and auto sync get no
            // duplicate entries.
            if (!oTrackToMark.Listened)
            {
                LogWriter.Debug("Marking track listened Artist[" + oTrackToMark.Artist + "] Title[" + oTrackToMark.Title + "] RecordForAutoSync[" + recordForAutoSync + "]");

                if (_trackHistoryManager != null) //Only some tracklists can save to track history
                {
                    _trackHistoryManager.AddTrackToHistory(oTrackToMark);
                }

                oTrackToMark.Listened = true;

                if (recordForAutoSync)
                {
                    AutoSyncManager.RecordTrackMarkedListened(oTrackToMark);
                }

                if (persistToStorage)
                {
                    _dataAccessManager.UpdateTrackInList(oTrackToMark, _listType, "MarkListened");
                }
            }
        }

        public void MarkTrackNotListened(DLL_Track oTrackToMark, bool persistToStorage, bool recordForAutoSync)
        {
            // Unlike marking listened, this always applies and records, even if the track was
            // already unlistened. History is only updated when persisting.
            oTrackToMark.Listened = false;

            if (recordForAutoSync)
            {
                AutoSyncManager.RecordTrackMarkedNotListened(oTrackToMark);
            }

            if (persistToStorage)
            {
                _dataAccessManager.UpdateTrackInList(oTrackToMark, _listType, "MarkNotListened");
                if (_trackHistoryManager != null)
                {
                    _trackHistoryManager.RemoveTrackFromHistory(oTrackToMark);
                }
            }
        }

        /// <summary>
        /// Remove a track from the list
        /// </summary>
        /// <param name="oTrackToRemove"></param>
        /// <param name="recordForAutoSync"></param>
        public bool RemoveTrackFromList(DLL_Track oTrackToRemove, bool recordForAutoSync)
        {
            LogWriter.Debug("Removing track [" + oTrackToRemove.Title + "]");
            if (recordForAutoSync)
            {
                AutoSyncManager.RecordTrackRemovedFromList(oTrackToRemove, _listType);
            }
            //Deal with cursor position, if track we are removing is before the cursor, we need to move it back one to remain on the correct track
            var trackPosition = GetCursorPositionOfTrack(oTrackToRemove);
            var trackIsBeforeCursor = (trackPosition > 0 && trackPosition < _trackListCursor );
            var trackWasPlaying = false;
            var playingTrack = GetPlayingTrack();
            if (playingTrack != null) {
                if (playingTrack.Equals(oTrackToRemove)) {
                    StopPlaying();
                    trackWasPlaying = true;
                }
            }
            // Reference removal is tried first. If the caller passed an equal track but a
            // different instance, the indexed instance with the same comparison key is removed
            // instead.
            var result = _trackList.Remove(oTrackToRemove);
            if (!result)
            {
                var trackToRemove = GetTrackListItemThatMatches(oTrackToRemove);
                result = _trackList.Remove(trackToRemove);
            }
            RemoveTrackFromIndex(oTrackToRemove);
            _dataAccessManager.RemoveTrackFromList(oTrackToRemove, _listType);
            if (trackIsBeforeCursor)
            {
                _trackListCursor--;
            }

            if (oTrackToRemove.IsPreloaded()) 
            {
                try
                {
                    oTrackToRemove.CleanupPreloadedPreviewFile();
                }
                catch (UnauthorizedAccessException ex)
                {
                    LogWriter.Error("Failed cleaning up preloaded preview file [" + oTrackToRemove.PreloadedPreviewURL + "] " + ErrorHandler.ExtractExceptionInfo(ex));
                }
            }

            // Always reports true, even when nothing was found to remove.
            return true;
        }

        public bool RemoveTracksFromList(List<DLL_Track> tracksToRemove, bool recordForAutoSync)
        {
            LogWriter.Debug("Removing tracks Count[" + tracksToRemove.Count + "]");
            // Playback is stopped and the cursor reset, rather than adjusted, because many
            // positions can shift at once.
            StopPlaying();
            foreach (var singleTrack in tracksToRemove)
            {
                var result = _trackList.Remove(singleTrack);
                if (!result)
                {
                    var trackToRemove = GetTrackListItemThatMatches(singleTrack);
                    result = _trackList.Remove(trackToRemove);
                }
                RemoveTrackFromIndex(singleTrack);
                _dataAccessManager.RemoveTrackFromList(singleTrack, _listType);
                try
                {
                    singleTrack.CleanupPreloadedPreviewFile();
                }
                catch (UnauthorizedAccessException ex)
                {
                    LogWriter.Error("Failed cleaning up preloaded preview file [" + singleTrack.PreloadedPreviewURL + "] " + ErrorHandler.ExtractExceptionInfo(ex));
                }
            }
            ResetCursor();
            if (recordForAutoSync)
            {
                foreach (var track in tracksToRemove)
                {
                    AutoSyncManager.RecordTrackRemovedFromList(track, _listType);
                }
            }
            return true;
        }

        /// <summary>
        /// Add a track to the end of the tracklist
        /// </summary>
        /// <param name="oTrackToAdd">The track to add to the list</param>
        /// <returns>True for success, false for failure eg. track already exists</returns>
        public bool AddTrackToList(DLL_Track oTrackToAdd)
        {
            LogWriter.Debug("Adding track to List[" + _listType + "] Artist[" + oTrackToAdd.Artist + "] Title[" + oTrackToAdd.Title + "]");
            // Duplicates are detected by comparison key, not reference. A duplicate merges its
            // first genre, price and source into the existing track and returns false.
            var existingTrack = GetTrackListItemThatMatches(oTrackToAdd);
            if (existingTrack == null)
            {
                // The size limit only applies to new tracks. Merges into existing tracks are
                // always allowed.
                if (_trackList.Count < ApplicationLogic.MaxTracklistItems)
                {
                    _trackList.Add(oTrackToAdd);
                    AddTrackToIndex(oTrackToAdd);
                    _dataAccessManager.AddTrackToList(oTrackToAdd, _listType);
                    return true;
                }
                LogWriter.Warn("Track [" + oTrackToAdd.Title + "] not added to [" + _listType + "], maximum tracks in list reached [" + _trackList.Count + "]");
                return false;
            }
            else
            {
                // Assumes the incoming track has at least one genre, price and source. An empty
                // collection throws here.
                Utils.AddGenreToTrack(existingTrack, oTrackToAdd.Genres[0]);
                existingTrack.AddPrice(oTrackToAdd.Prices[0].Source, oTrackToAdd.Prices[0].Currency, oTrackToAdd.Prices[0].Price);
                existingTrack.AddSource(oTrackToAdd.Sources[0].Source, oTrackToAdd.Sources[0].URL);
                _dataAccessManager.UpdateTrackInList(existingTrack, _listType, "TrackListAdd"); //Existing track updated with price/genre details so need to persist to disk
                return false;
            }
        }

        /// <summary>
        /// Loads a track from a datafile into a tracklist in memory, not to be used for adding item NEW to list as wont persist to disk. Doesnt check for max list size
        /// </summary>
        /// <param name="oTrackToAdd"></param>
        public void LoadTrackToList(DLL_Track oTrackToAdd)
        {
            // Same merge rules as AddTrackToList, but nothing is written to storage and the size
            // limit is not checked.
            var existingTrack = GetTrackListItemThatMatches(oTrackToAdd);
            if (existingTrack == null)
            {
                _trackList.Add(oTrackToAdd);
                AddTrackToIndex(oTrackToAdd);
            }
            else 
            {
                Utils.AddGenreToTrack(existingTrack, oTrackToAdd.Genres[0]);
                existingTrack.AddPrice(oTrackToAdd.Prices[0].Source, oTrackToAdd.Prices[0].Currency, oTrackToAdd.Prices[0].Price);
                existingTrack.AddSource(oTrackToAdd.Sources[0].Source, oTrackToAdd.Sources[0].URL);
            }
        }

        /// <summary>
        /// Add tracks to end of tracklist, writing out the new list to the data file
        /// </summary>
        /// <param name="oTracksToAdd"> </param>
        /// <param name="trackInAutoSync"> </param>
        /// <returns></returns>
        public List<DLL_Track> AddTracksToList(List<DLL_Track> oTracksToAdd, bool trackInAutoSync)
        {
            var result = new List<DLL_Track>();
            if (oTracksToAdd.Count > 0)
            {
                var addedTracks = new List<DLL_Track>();
                var updatedTracks = new List<DLL_Track>();
                // Drops tracks from the end of the incoming list until the combined count fits
                // within MaxTracklistItems. This modifies the caller's list. Duplicates still
                // count toward the limit here, even though they only update existing entries.
                // Example: with a limit of 100, 95 existing and 10 incoming, the last 5 incoming
                // are dropped.
                while (oTracksToAdd.Count > 0 && (oTracksToAdd.Count + _trackList.Count) > ApplicationLogic.MaxTracklistItems)
                {
                    oTracksToAdd.RemoveAt(oTracksToAdd.Count - 1);
                }

                // Auto sync is recorded for the trimmed list before validation, so invalid or
                // duplicate tracks are recorded as well.
                if (trackInAutoSync)
                {
                    AutoSyncManager.RecordTracksAddedToList(oTracksToAdd, _listType);
                }

                for (int i = 0; i < oTracksToAdd.Count; i++)
                {
                    var trackToAdd = oTracksToAdd[i];
                    var existingTrack = GetTrackListItemThatMatches(trackToAdd);
                    // Guarantees Genres[0] exists for the genre merge below. Prices and Sources[0]
                    // are still assumed present.
                    if (trackToAdd.Genres.Count == 0)
                    {
                        trackToAdd.Genres.Add("Unspecified");
                    }
                    if (existingTrack == null)
                    {
                        if (trackToAdd.IsValid())
                        {
                            if (LogWriter.IsDebugEnabled)
                            {
                                LogWriter.Debug("ADDING To Playlist Track[" + trackToAdd.Title + "] " + (i + 1) + "/" + oTracksToAdd.Count);
                            }
                            _trackList.Add(trackToAdd);
                            AddTrackToIndex(trackToAdd);
                            addedTracks.Add(trackToAdd);
                            result.Add(trackToAdd);
                        }
                    }
                    else
                    {
                        if (LogWriter.IsDebugEnabled)
                        {
                            LogWriter.Debug("UPDATING(Genre/Price) Track[" + trackToAdd.Title + "] " + (i + 1) + "/" + oTracksToAdd.Count);
                        }
                        Utils.AddGenreToTrack(existingTrack, trackToAdd.Genres[0]);
                        foreach (var price in trackToAdd.Prices)
                        {
                            existingTrack.AddPrice(price);
                        }                        
                        existingTrack.AddSource(trackToAdd.Sources[0].Source, trackToAdd.Sources[0].URL);
                        updatedTracks.Add(existingTrack);
                    }

                    // A pending stop during a sync aborts the loop by throwing. Tracks already
                    // added to memory in this call are written to storage first, so that memory
                    // and storage still agree.
                    if (BackgroundJobManager.StopIsPending() && SyncManager.SynchInProgress)
                    {
                        _dataAccessManager.AddTracksToList(addedTracks, _listType);
                        _dataAccessManager.UpdateTracksInList(updatedTracks, _listType);
                        throw new SyncException("Synch cancelled");
                    }

                    if (ProgressUpdate != null)
                    {
                        ProgressUpdate(this, _listType + ": " + (i + 1) + " of " + oTracksToAdd.Count, JobProgressHelper.CalculatePercentCompleteForCurrentTask(oTracksToAdd.Count, i + 1));
                    }
                }
                // Storage writes are batched once per call rather than once per track.
                if (addedTracks.Count > 0)
                {
                    _dataAccessManager.AddTracksToList(addedTracks, _listType);
                }
                if (updatedTracks.Count > 0)
                {
                    _dataAccessManager.UpdateTracksInList(updatedTracks, _listType);
                }
            }
            return result;
        }

        /// <summary>
        /// Add all tracks to tracklist without calling storage methods as these are in memory objects we dont want to persist
        /// </summary>
        /// <param name="oTracksToAdd"></param>
        public void LoadTracksToList(List<DLL_Track> oTracksToAdd)
        {
            // validTracks is filled but not returned. Invalid tracks, and tracks whose comparison
            // key is already in the list, are only counted for the log.
            var validTracks = new List<DLL_Track>();
            LogWriter.Debug("Loading [" + oTracksToAdd.Count + "] tracks to list");
            var tracksAdded = 0;
            var tracksInvalid = 0;
            foreach (var track in oTracksToAdd)
            {
                if (track.IsValid() && !IsTrackInList(track))
                {
                    tracksAdded++;
                    _trackList.Add(track);
                    AddTrackToIndex(track);
                    validTracks.Add(track);
                }
                else
                {
                    tracksInvalid++;
                }
            }
            LogWriter.Debug("TracksLoaded[" + tracksAdded + "] TracksInvalid[" + tracksInvalid + "]");
        }

        /// <summary>
        /// Stops playing the current track (calls MediaPlayer.Stop() -> Does not cause next track to be played)
        /// </summary>
        public void StopPlaying()
        {
            _mediaPlayer.Stop();
        }

        /// <summary>
        /// Rewind the cursor to the start of the tracklist
        /// </summary>
        public void ResetCursor()
        {
            // Only the active tracklist owns the shared player. An inactive list resets its cursor
            // without interrupting playback started by another list.
            _trackListCursor = 0;
            if (_isActive)
            {
                _mediaPlayer.UnloadMedia();
            }
        }

        /// <summary>
        /// Set cursor to any track in tracklist, causes it to be played
        /// </summary>
        public void PlayFromTrack(DLL_Track oTrackToPlay)
        {
            // The old position is queued for redraw before the cursor moves. A track not in the
            // list gives cursor 0, which makes PlayFromCursor reset.
            _trackListRedrawBuffer.Add(_trackListCursor);
            _trackListCursor = GetCursorPositionOfTrack(oTrackToPlay);
            PlayFromCursor();
        }

        /// <summary>
        /// Get the current cursor position (if zero, nothing is playing)
        /// </summary>
        /// <returns></returns>
        public int GetCursorPosition()
        {
            return _trackListCursor;
        }

        /// <summary>
        /// Find the matching track in the list and get its current cursor position
        /// </summary>
        /// <param name="oTrackToFind"></param>
        /// <returns></returns>
        private int GetCursorPositionOfTrack(DLL_Track oTrackToFind)
        {
            // Returns a 1-based position so that 0 can mean not found or nothing playing.
            for (var i = 0; i < _trackList.Count; i++)
            {
                if (TrackComparisonManager.CompareStandardTrackWithPlaylistTrack(_trackList[i], oTrackToFind))
                {
                    return i + 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Return the currently playing track (null if no track is currently playing)
        /// </summary>
        /// <returns></returns>
        public DLL_Track GetPlayingTrack()
        {
            // A cursor of 0 means no track is selected, so the result is null.
            if (_trackListCursor > 0)
            {
                return GetTrackAtPosition(_trackListCursor);
            }
            return null;
        }

        /// <summary>
        /// Return the track at the specified cursor position (null if out of range or none available)
        /// </summary>
        /// <returns></returns>
        public DLL_Track GetTrackAtPosition(int iPosition)
        {
            // Positions are 1-based. 0, negative values or positions past the end return null.
            if(iPosition > 0)
            {
                if(iPosition <= GetTrackList().Count)
                {
                    return GetTrackList()[iPosition - 1];
                }
            }
            return null;
        }

        /// <summary>
        /// Preload all non preloaded tracks
        /// </summary>
        /// <returns></returns>
        public void PreloadAllTracks()
        {
            var toPreload = GetNonPreloadedTracks();
            LogWriter.Debug("PRELOADING " + toPreload.Count + " TRACKS");
            foreach (var track in toPreload)
            {
                PreloadTrack(track);
            }
            LogWriter.Debug("FINISHED PRELOADING");
        }

        /// <summary>
        /// How many tracks are preloaded
        /// </summary>
        /// <returns></returns>
        private int GetPreloadedTrackCount()
        {
            var preloaded = 0;
            foreach (var track in GetTrackList())
            {
                if (track.IsPreloaded())
                {
                    preloaded++;
                }
            }
            return preloaded;
        }

        /// <summary>
        /// Loops round PreloadedTracks, checks if they are preloaded correctly, if not removed their Preloaded status. Can occur if SongTrackLibrary shuts down in middle of NOT successfuly preloading a track, so when next started need to validate
        /// </summary>
        public void ValidatePreloadedTracks()
        {
            LogWriter.Debug("VALIDATING [" + GetPreloadedTrackCount() + "] PRELOADED TRACKS");
            foreach (var track in GetPreloadedTracks())
            {
                // A null, empty or missing path clears the preload so the track streams instead.
                if(track.PreloadedPreviewURL == null || track.PreloadedPreviewURL.Equals("") || !File.Exists(track.PreloadedPreviewURL))
                {
                    LogWriter.Debug("TRACK [" + track.Title + "] Path[" + track.PreloadedPreviewURL + "] NOT PRELOADED CORRECTLY, preload FLUSHED");
                    track.PreloadedPreviewURL = null;
                }
            }
            LogWriter.Debug("FINISHED VALIDATING PRELOADED");
        }

        /// <summary>
        /// Preload a track, copying it locally so its immediately available should computer lose power
        /// </summary>
        /// <param name="oTrackToPreload"></param>
        public bool PreloadTrack(DLL_Track oTrackToPreload)
        {
            // Without a preload root nothing is downloaded and the track stays non-preloaded.
            if (string.IsNullOrEmpty(_preloadRoot))
            {
                LogWriter.Warn("NOT Preloading, No Preload Directory Set for [" + oTrackToPreload.Title + "][" + oTrackToPreload.GetPreviewURL() + "]");
                return false;
            }
            LogWriter.Debug("Preloading [" + oTrackToPreload.Title + "][" + oTrackToPreload.GetPreviewURL() + "]");
            // The URL is resolved before preloading, but resolve failure is not checked here. The
            // download below will then fail and return false.
            if (_datasourceManager.TrackPreviewUrlNeedsResolving(oTrackToPreload))
            {
                LogWriter.Debug("Resolving PreviewURL..");
                _datasourceManager.ResolveExtendedTrackData(oTrackToPreload);
                LogWriter.Debug("PostResolve preloading [" + oTrackToPreload.GetPreviewURL() + "]..");
            }
            else
            {
                LogWriter.Debug("Resolve not required");
            }

            if (!Directory.Exists(_preloadRoot))
            {
                Directory.CreateDirectory(_preloadRoot);
            }

            //Prepare source file url
            string sourceUrl;
            // Session URL, then time-sensitive scrape, in the same order as PlayTrack, so the file
            // fetched matches what playback would stream.
            if (_datasourceManager.TrackPreviewUrlNeedsSession(oTrackToPreload))
            {
                LogWriter.Debug("PreviewURL needs session [" + oTrackToPreload.GetPreviewURL() + "] Track[" + oTrackToPreload.Title + "]");
                sourceUrl = DatasourceManager.GetSessionPreviewUrl(oTrackToPreload.GetPreviewURL());
                LogWriter.Debug("PreviewURL with session [" + sourceUrl + "]");
            }
            else
            {
                sourceUrl = oTrackToPreload.GetPreviewURL();
            }

            //Check previewurl isnt time sensitive
            var ds = _datasourceManager.GetDatasourceFromPreviewURL(sourceUrl);
            if (ds != null)
            {
                if (ds.Configuration != null && ds.Configuration.TimeSensitivePreviews)
                {
                    sourceUrl = ds.GetValueFromConfiguredPath(sourceUrl,  ds.Configuration.HtmlScrapeConfig.PreviewUrl.DelayedScrape, "DelayedPreviewUrlScrape");
                }
            }

            //Prepare target file url
            var preloadFilepath = Utils.MakeUniqueSafePreloadPreviewFilepath(_preloadRoot, oTrackToPreload, sourceUrl);

            //Copy from source
            try
            {
                using (var webclient = new WebClientEx())
                {
                    webclient.Headers["User-Agent"] = "Windows-Media-Player 11.0.5721.5145";
                    webclient.DownloadFile(sourceUrl, preloadFilepath);
                }
                // A maximum of 0 or less means no limit. Larger downloads are truncated to the
                // limit.
                var maxPreviewFileSize = _datasourceManager.GetMaxPreviewSizeFromPreviewURL(sourceUrl);

                if (maxPreviewFileSize > 0)
                {
                    var newFile = new FileInfo(preloadFilepath);
                    if (newFile.Length > maxPreviewFileSize)
                    {
                        Utils.TruncateFile(newFile.FullName, maxPreviewFileSize);
                    }
                }
                // PreloadedPreviewURL is set only after the download and truncation succeed. A
                // failed attempt leaves the track non-preloaded, and a partly written file can
                // remain on disk.
                oTrackToPreload.PreloadedPreviewURL = preloadFilepath; //On success update metadata of track
                LogWriter.Debug("Preloaded to [" + oTrackToPreload.GetPreviewURL() + "]");
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Preload Track[" + oTrackToPreload.Title + "]Source[" + sourceUrl + "]Target[" + preloadFilepath + "] FAILED"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Play the track under the cursor if present
        /// </summary>
        public bool PlayFromCursor()
        {
            // The previously recorded track is marked listened before starting the new one, so it
            // is marked even when the cursor is past the end.
            var track = GetTrackAtPosition(_trackListCursor);
            //Set last listened track to listened now
            SetLastListenedTrackToListened();

            if (track != null)
            {
                return PlayTrack(track);
            }
            // Running off the end of the list rewinds the cursor and unloads media when active.
            ResetCursor();
            return false;
        }

        /// <summary>
        /// Sets the last listened track to 'listened' -> used for marking off the last track before we sit silent, or have finished
        /// </summary>
        private void SetLastListenedTrackToListened()
        {
            if (_lastListenedTrack != null)
            {
                MarkTrackListened(_lastListenedTrack, true, true);
                _lastListenedTrack = null;
            }
        }

        /// <summary>
        /// Returns a count of how many unlistened to song trackers are in the tracklist
        /// </summary>
        /// <returns></returns>
        public int GetUnlistenedCount()
        {
            var unlistenedCount = 0;

            //Take a copy of list, avoid errors due to event handlers attached/raised causing "Collection Was Changed" exceptions to be thrown inside loop
            var copiedTracklist = GetTrackList().ToArray();

            foreach (var track in copiedTracklist)
            {
                if (!track.Listened)
                {
                    unlistenedCount++;
                }
            }
            return unlistenedCount;
        }

        /// <summary>
        /// Plays a specific track through the media player
        /// </summary>
        public bool PlayTrack(DLL_Track oTrackToPlay)
        {
            var resolveUrlFailure = false;

            // A failed resolve skips playback entirely and returns false. A successful resolve
            // updates the preview URL on the track in place.
            if (_datasourceManager.TrackPreviewUrlNeedsResolving(oTrackToPlay))
            {
                LogWriter.Debug("PreviewURL needs resolving [" + oTrackToPlay.GetPreviewURL() + "] Track[" + oTrackToPlay.Title + "]");
                if (_datasourceManager.ResolveExtendedTrackData(oTrackToPlay))
                {
                    LogWriter.Debug("Resolved [" + oTrackToPlay.GetPreviewURL() + "] Track[" + oTrackToPlay.Title + "]");
                }
                else
                {
                    LogWriter.Error("Failed resolving PreviewURL[" + oTrackToPlay.GetPreviewURL() + "]");
                    resolveUrlFailure = true;
                }
            }

            //Pretracking check preloaded file actually exists
            if (oTrackToPlay.IsPreloaded() && !File.Exists(oTrackToPlay.GetPreviewURL()))
            {
                oTrackToPlay.UnPreload();
            }

            if (!resolveUrlFailure)
            {
                string sourceUrl;

                if (_datasourceManager.TrackPreviewUrlNeedsSession(oTrackToPlay))
                {
                    LogWriter.Debug("PreviewURL needs session [" + oTrackToPlay.GetPreviewURL() + "] Track[" + oTrackToPlay.Title + "]");
                    sourceUrl = DatasourceManager.GetSessionPreviewUrl(oTrackToPlay.GetPreviewURL());
                    LogWriter.Debug("PreviewURL with session [" + sourceUrl + "]");
                }
                else
                {
                    sourceUrl = oTrackToPlay.GetPreviewURL();
                }

                //Check previewurl isnt time sensitive
                var ds = _datasourceManager.GetDatasourceFromPreviewURL(sourceUrl);
                // Time sensitive previews get their real URL scraped just before use, because a
                // stored URL may no longer be valid.
                if (ds != null)
                {
                    if (ds.Configuration != null && ds.Configuration.TimeSensitivePreviews)
                    {
                        sourceUrl = ds.GetValueFromConfiguredPath(sourceUrl, ds.Configuration.HtmlScrapeConfig.PreviewUrl.DelayedScrape, "DelayedPreviewUrlScrape");
                    }
                }

                if (!string.IsNullOrEmpty(sourceUrl))
                {
                    LogWriter.Debug("Playing [" + _trackListCursor + "][" + oTrackToPlay.Title + "][" + sourceUrl + "]..");
                    var retryCount = 0;
                    var success = false;
                    // Up to 5 attempts with a 50 ms pause between them. Only MediaPlayerException
                    // is retried, and the final failure is logged before returning false.
                    while (retryCount < 5 && !success)
                    {
                        try
                        {
                            retryCount++;
                            _mediaPlayer.SetMediaUrl(sourceUrl);
                            _mediaPlayer.Play();
                            success = true;
                            return true;
                        }
                        catch (MediaPlayerException ex)
                        {
                            if (retryCount >= 5)
                            {
                                LogWriter.Error("MediaPlayer exception, [" + ex.Message + "][" + ex.InnerException?.Message + "]");
                            }
                            else
                            {
                                BackgroundJobManager.Pause(50);
                            }
                        }
                    }
                }
            }
            return false;
        }

        private void DecrementTrackSkipBufferCount()
        {
            // The count never drops below zero.
            if (_trackSkipBufferCount > 0)
            {
                _trackSkipBufferCount--;
            }
        }

        /// <summary>
        /// Increment cursor, plays next track
        /// </summary>
        public bool PlayNextTrack(bool bFastListenMode, bool bSkipTracksBySameLabel, bool bSkipTracksBySameArtist, bool bSkipMixesOfSameTrack, bool dontStream, bool markLastTrackAsListened)
        {
            if (LogWriter.IsDebugEnabled)
            {
                LogWriter.Debug("PlayNextTrack FastListenMode[" + bFastListenMode + "] SkipBySameArtist[" + bSkipTracksBySameArtist + "] SkipMixesOfSameTrack[" + bSkipMixesOfSameTrack +"] DontStream[" + dontStream + "] MarkLastTrackAsListened[" + markLastTrackAsListened + "]");
            }
            // Cursor 0 means nothing is loaded and 1..Count is a track position, so the range
            // check allows 0 through Count. Anything outside resets below.
            if (_trackListCursor > -1 && _trackListCursor <= GetTrackList().Count)
            {
                var oldTrackCursor = _trackListCursor;

                //Record lastListenedTrack, and last played track to stop same label/artist being played one after another
                if (_trackListCursor > 0)
                {
                    //Set last played track
                    _lastPlayedTrack = GetTrackAtPosition(_trackListCursor);
                    LogWriter.Debug("Recorded played track at position [" + _trackListCursor +"] as LastPlayedTrack");
                    if (markLastTrackAsListened)
                    {
                        _lastListenedTrack = _lastPlayedTrack;
                        LogWriter.Debug("Recorded track as last listened");
                    }
                    else
                    {
                        _lastListenedTrack = null;
                    }
                }
                else
                {
                    _lastPlayedTrack = null;
                }

                // The position being left is queued so the UI redraws its row state.
                _trackListRedrawBuffer.Add(_trackListCursor);
                _trackListCursor += 1;

                if (LogWriter.IsDebugEnabled) if (_trackListCursor <= GetTrackList().Count) LogWriter.Debug("Incremented cursor to [" + _trackListCursor + "/" + GetTrackList().Count + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)));

                if (LogWriter.IsDebugEnabled) if (bSkipTracksBySameLabel) if (bFastListenMode) LogWriter.Debug("PlayNextTrack Label Skip Active");
                if (LogWriter.IsDebugEnabled) if (bSkipTracksBySameLabel) if (bFastListenMode) if (_lastPlayedTrack != null && _trackListCursor <= GetTrackList().Count) LogWriter.Debug("Cursor[" + _trackListCursor + "] TracklistCount[" + GetTrackList().Count + "] LabelAtCursor[" + GetTrackAtPosition(_trackListCursor).PublishingLabel + "] LastPlayedTrackLabel[" + _lastPlayedTrack.PublishingLabel + "]"); else if (LogWriter.IsDebugEnabled) LogWriter.Debug("Last played track is NULL");
                // Skips forward past every track whose label loosely matches the previously played
                // track, only in fast listen mode. The cursor bound is checked before each
                // GetTrackAtPosition call, so the loop stops at one past the end instead of
                // dereferencing null.
                while (bFastListenMode && _lastPlayedTrack != null && _trackListCursor <= GetTrackList().Count && bSkipTracksBySameLabel && StringHelper.StringsLooselyMatch(GetTrackAtPosition(_trackListCursor).PublishingLabel, _lastPlayedTrack.PublishingLabel))
                {
                    if (LogWriter.IsDebugEnabled) LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " [LABEL SAME]");
                    // Skipped tracks the user has not heard count against the skip buffer and are
                    // marked listened, persisted and recorded for auto sync, so a skipped track is
                    // treated as done. Already listened tracks pass through without touching the
                    // buffer.
                    if (!GetTrackAtPosition(_trackListCursor).Listened) //Only decrement the skip buffer if the user hasnt listened to this track already
                    {
                        DecrementTrackSkipBufferCount();
                        MarkTrackListened(GetTrackAtPosition(_trackListCursor), true, true);
                    }
                    _trackListRedrawBuffer.Add(_trackListCursor);
                    _trackListCursor += 1;
                }

                if (LogWriter.IsDebugEnabled) if (bSkipTracksBySameArtist) if (bFastListenMode) LogWriter.Debug("PlayNextTrack Artist Skip Active");
                if (LogWriter.IsDebugEnabled) if (bSkipTracksBySameArtist) if (bFastListenMode) if (_lastPlayedTrack != null && _trackListCursor <= GetTrackList().Count) LogWriter.Debug("Cursor[" + _trackListCursor + "] TracklistCount[" + GetTrackList().Count + "] ArtistAtCursor[" + GetTrackAtPosition(_trackListCursor).Artist + "] LastPlayedTrackArtist[" + _lastPlayedTrack.Artist + "]"); else if (LogWriter.IsDebugEnabled) LogWriter.Debug("Last played track is NULL");
                // Runs after the label pass, so a track is compared by artist only once it has
                // already got past the label check. Both passes compare against _lastPlayedTrack
                // and not against each other.
                while (bFastListenMode && _lastPlayedTrack != null && _trackListCursor <= GetTrackList().Count && bSkipTracksBySameArtist && StringHelper.StringsLooselyMatch(GetTrackAtPosition(_trackListCursor).Artist, _lastPlayedTrack.Artist))
                {
                    if (LogWriter.IsDebugEnabled) LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " [ARTIST SAME]");
                    if (!GetTrackAtPosition(_trackListCursor).Listened) //Only decrement the skip buffer if the user hasnt listened to this track already
                    {
                        DecrementTrackSkipBufferCount();
                        MarkTrackListened(GetTrackAtPosition(_trackListCursor), true, true);
                    }
                    _trackListRedrawBuffer.Add(_trackListCursor);
                    _trackListCursor += 1;
                }

                if (LogWriter.IsDebugEnabled) if (bSkipMixesOfSameTrack) if (bFastListenMode) LogWriter.Debug("PlayNextTrack MixOfSameTrack Skip Active");
                if (LogWriter.IsDebugEnabled) if (bSkipMixesOfSameTrack) if (bFastListenMode) if (_lastListenedTrack != null && _trackListCursor <= GetTrackList().Count) LogWriter.Debug("Cursor[" + _trackListCursor + "] TracklistCount[" + GetTrackList().Count + "] TrackNameWithoutMixAtCursor[" + StringHelper.RemoveMixFromTrackName(GetTrackAtPosition(_trackListCursor).Title) + "] LastPlayedTrackNameWithoutMix[" + StringHelper.RemoveMixFromTrackName(_lastListenedTrack.Title) + "]"); else if (LogWriter.IsDebugEnabled) LogWriter.Debug("Last listened track is NULL");
                // Mix skipping compares against _lastListenedTrack rather than _lastPlayedTrack,
                // so it only takes effect when markLastTrackAsListened was true for the previous
                // track. With it false, _lastListenedTrack is null and no mix skip happens.
                if (bFastListenMode && _lastListenedTrack != null && _trackListCursor <= GetTrackList().Count && bSkipMixesOfSameTrack && StringHelper.TrackNamesWithoutMixMatch(_lastListenedTrack, GetTrackAtPosition(_trackListCursor)))
                {
                    if (LogWriter.IsDebugEnabled) LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " [MIX OF SAME TRACK]");
                    if (!GetTrackAtPosition(_trackListCursor).Listened) //Only decrement the skip buffer if the user hasnt listened to this track already
                    {
                        DecrementTrackSkipBufferCount();
                        MarkTrackListened(GetTrackAtPosition(_trackListCursor), true, true);
                    }
                    _trackListRedrawBuffer.Add(_trackListCursor);
                    _trackListCursor += 1;
                    // Continues through any further consecutive mixes of the same title once the
                    // first match is skipped.
                    while (_trackListCursor <= GetTrackList().Count && _trackListCursor > 0 && _lastListenedTrack != null && bFastListenMode && StringHelper.TrackNamesWithoutMixMatch(_lastListenedTrack, GetTrackAtPosition(_trackListCursor)))
                    {
                        if (LogWriter.IsDebugEnabled) LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " [MIX OF SAME TRACK]");
                        if (!GetTrackAtPosition(_trackListCursor).Listened) //Only decrement the skip buffer if the user hasnt listened to this track already
                        {
                            DecrementTrackSkipBufferCount();
                            MarkTrackListened(GetTrackAtPosition(_trackListCursor), true, true);
                        }
                        _trackListRedrawBuffer.Add(_trackListCursor);
                        _trackListCursor += 1;
                    }
                }
                // The outer loop repeats because skipping non-preloaded tracks can land the cursor
                // on a listened track, which then has to be skipped again. Example: tracks 3
                // listened, 4 not preloaded, 5 listened, 6 playable: pass one moves 3 to 4 to 5,
                // pass two moves 5 to 6.
                bool willLoop;
                do
                {
                    willLoop = false;

                    while (bFastListenMode && _trackListCursor <= GetTrackList().Count && GetTrackAtPosition(_trackListCursor).Listened)
                    {
                        // Shortlists stop at listened tracks instead of skipping them, so a
                        // listened shortlist track is still replayed in fast listen mode.
                        if (!_listType.Equals(TrackListType.Shortlist))
                        {
                            if (LogWriter.IsDebugEnabled) LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " as already listened to");
                            _trackListCursor++;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // With streaming disabled, only preloaded tracks can be played. Setting
                    // willLoop forces another check for listened tracks.
                    while (_trackListCursor <= GetTrackList().Count && dontStream && !GetTrackAtPosition(_trackListCursor).IsPreloaded())
                    {
                        if (LogWriter.IsDebugEnabled) LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " as not preloaded and streaming is disabled");
                        _trackListCursor++;
                        willLoop = true;
                    }
                    
                } while (willLoop);

                if (_trackListCursor <= GetTrackList().Count)
                {
                    if (LogWriter.IsDebugEnabled) LogWriter.Debug("Playing track [" + _trackListCursor + "/" + GetTrackList().Count + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)));
                    // A jump of more than one means at least one track was skipped. Example:
                    // cursor 4 to 7 reports "3 tracks skipped", counting the landing track as
                    // well.
                    if ((_trackListCursor - oldTrackCursor) > 1)
                    {
                        RaiseNotificationMessageEvent(NotificationMessage.PlaylistTracksSkipped, string.Format("{0} tracks skipped on playlist", (_trackListCursor - oldTrackCursor)));
                    }
                    return PlayFromCursor();
                }

                if ((_trackListCursor - oldTrackCursor) > 1)
                {
                    RaiseNotificationMessageEvent(NotificationMessage.PlaylistTracksSkipped, string.Format("{0} tracks skipped on playlist", (_trackListCursor - oldTrackCursor)));
                }

                LogWriter.Debug("End of track list reached, resetting cursor and stopping play");
                // The final track in the list is only marked listened when the end is reached
                // here, because PlayFromCursor is not called again.
                SetLastListenedTrackToListened();
                ResetCursor();
                return true;
            }

            LogWriter.Debug("Tracklist cursor [" + _trackListCursor + "] out of range [" + GetTrackList().Count + "]");
            _mediaPlayer.UnloadMedia();
            SetLastListenedTrackToListened();
            ResetCursor();
            return true;
        }

        private static string DebugLogDumpSummaryTrackData(DLL_Track track)
        {
            return "Artist[" + track.Artist + "] Title[" + track.Title + "]";
        }

        /// <summary>
        /// Adds a track to the tracklist redraw buffer, SongTrackTracklist will request and redraw these indexes on a UI request
        /// </summary>
        internal void AddTrackToRedrawBuffer(DLL_Track track)
        {
            _trackListRedrawBuffer.Add(GetCursorPositionOfTrack(track));
        }

        /// <summary>
        /// Loads and then clears the internal tracklist redraw buffer, so repeated calls wont return the same data
        /// </summary>
        public List<int> GetTrackListItemsToRedraw()
        {
            // Returns a copy and clears the buffer, so each position is delivered once. Positions
            // can repeat within one batch.
            var toReturn = new List<int>(_trackListRedrawBuffer);
            _trackListRedrawBuffer.Clear();
            return toReturn;
        }

        /// <summary>
        /// Go backwards one track in tracklist
        /// </summary>
        public void PlayPreviousTrack()
        {
            // Does nothing at position 1 or 0, since there is no earlier track.
            if (_trackListCursor > 1)
            {
                // Records the track being left, so the next forward move skips against it.
                _lastPlayedTrack = GetTrackAtPosition(_trackListCursor);
                _trackListRedrawBuffer.Add(_trackListCursor);
                _trackListCursor -= 1;
                PlayFromCursor();
            }
        }
    }
}
