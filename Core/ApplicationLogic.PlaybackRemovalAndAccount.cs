/*
 * Drives playback of the playlist and shortlist, removes tracks from both lists, tags and moves or
 * converts downloaded files, shuts the application down with a cache cleanup, and links a Facebook
 * account to an API profile. Every method works through shared fields of the partial class: the
 * playlist, shortlist, filter, datasource, data access and Facebook managers, plus the loaded
 * _appSettings. User-facing decisions go out as raised events whose results steer the flow. Bulk
 * removals gather matching tracks first, then use the single-track path for one match or a
 * confirmed background job for several. On exit, managers persist their state before the preload
 * and cover art folders are pruned, and an update, if one is pending, is installed last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Core.ActionTracking;
using Core.AutoSync;

namespace Core
{
    public partial class ApplicationLogic
    {
        /// <summary>
        /// Plays the next playlist track, can first exclude the playing track's label, and falls
        /// back to the plain next-track path when playback fails.
        /// </summary>
        public void PlayNextLabelPlaylistTrack()
        {
            bool ignoreLabel = _appSettings.IgnoreLabelWhenSkipping;

            LogWriter.Debug(string.Format("Playing the NextLabelPlaylistTrack &Ignoring[{0}]", ignoreLabel));

            string filterValue = null;

            // The playing track is read before anything moves on, so the label filter targets the
            // track being skipped.
            if (ignoreLabel && _playlistManager.GetPlayingTrack() != null)
            {
                filterValue = _playlistManager.GetPlayingTrack().PublishingLabel;
                if (!string.IsNullOrEmpty(filterValue))
                {
                    // Adds an exclude filter on the label field with contains matching, so later
                    // tracks whose label contains the playing one's are filtered out; an empty
                    // label adds no filter.
                    AddFilter(new APICommon.Common.DLL_Filter("label", "exclude", filterValue, "contains"));
                }
            }

            // A track counts as listened unless the previous attempt failed; the failure flag is
            // consumed here so it affects only one call.
            bool trackListenedTo = true;

            if (_trackFailedToPlay)
            {
                LogWriter.Debug("Previous track failed to play so not marking it as listened");
                trackListenedTo = false;
                _trackFailedToPlay = false;
            }

            // Both DontStreamPlayback reads go through LockedAppSettingManager, passing the
            // setting name and the current _appSettings value; the final argument passes the
            // listened state worked out above.
            if (!_playlistManager.PlayNextTrack(true, true, false, _appSettings.bMediaPlayerSkipMixesOfSameTrack, (bool)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback), trackListenedTo))
            {
                // Setting the flag here means the next call of this method will not mark the
                // then-current track as listened.
                _trackFailedToPlay = true;
                // The error message appears only when the setting allows it, a track is current
                // and its preview URL still needs resolving through DatasourceManager.
                if (_appSettings.bShowMessageOnPlaybackErrors && _playlistManager.GetPlayingTrack() != null && DatasourceManager.UrlNeedsResolving(_playlistManager.GetPlayingTrack().GetPreviewURL()))
                {
                    RaiseShowMessageEvent("Player Error", "The preview URL could not be resolved from it's source []. The source is a broken link.", MessageType.Error, MessageButtons.Ok);
                }
                // After a failure, playback is handed to PlayNextPlaylistTrack rather than retried
                // with the label filter.
                PlayNextPlaylistTrack();
            }

            // Continuous play and the active list are set on every path, whether or not the first
            // attempt succeeded.
            SetContinuousPlay(_playlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Playlist);

            // The buffering message flag is reset only when the new track played, is preloaded and
            // the streaming warning setting is on.
            if (!_trackFailedToPlay && _playlistManager.GetPlayingTrack() != null && _playlistManager.GetPlayingTrack().IsPreloaded() && (bool)LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", _appSettings.bWarnOnStreamingPlayback))
            {
                _bufferingMessageShown = false;
            }
        }

        /// <summary>
        /// Makes the playlist active before starting, so the track list is current when playback
        /// begins at the given track.
        /// </summary>
        public void PlayFromPlaylistTrack(APICommon.Common.DLL_Track trackToPlayFrom)
        {
            SetActiveTrackList(TrackListType.Playlist);
            _playlistManager.PlayFromTrack(trackToPlayFrom);
            SetContinuousPlay(_playlistManager.GetPlayer(), true);            
        }

        /// <summary>
        /// Steps back in the shortlist and makes it the active list with continuous play on.
        /// </summary>
        public void PlayPreviousShortlistTrack()
        {
            _shortlistManager.PlayPreviousTrack();
            SetContinuousPlay(_shortlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Shortlist);
        }

        public void PlayNextShortlistTrack()
        {
            // Fast listen comes from IsFastListenEnabled; the listened argument is always false
            // here, unlike the playlist path.
            _shortlistManager.PlayNextTrack(IsFastListenEnabled(), false, false, false, (bool)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback), false);
            SetContinuousPlay(_shortlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Shortlist);
        }

        public void PlayFromShortlistTrack(APICommon.Common.DLL_Track trackToPlayFrom)
        {
            _shortlistManager.PlayFromTrack(trackToPlayFrom);
            SetContinuousPlay(_shortlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Shortlist);            
        }

        /// <summary>
        /// The flag is true only for the length of SkipPlayingTrack, so code reached during that
        /// call can ask IsSkippingCurrentTrack whether a skip is under way.
        /// </summary>
        public void SkipCurrentTrack(int skipPercent)
        {
            _skippingCurrentTrack = true;
            _playlistManager.SkipPlayingTrack(skipPercent);
            _skippingCurrentTrack = false;
        }

        public bool IsSkippingCurrentTrack()
        {
            return _skippingCurrentTrack;
        }

        /// <summary>
        /// Adds a track to the shortlist and returns true only when the shortlist manager accepted
        /// it; null or a rejected track returns false with no event, action or notification.
        /// </summary>
        public bool LikePlaylistTrack(APICommon.Common.DLL_Track trackToLike, bool recordForAutoSync)
        {
            if (trackToLike != null)
            {
                if (_shortlistManager.AddTrackToList(trackToLike))
                {
                    LogWriter.Debug("Liked track Artist[" + trackToLike.Artist + "] Title[" + trackToLike.Title + "]");

                    // Listeners are told first, then the action is saved, then AutoSync recording
                    // happens only when asked for, and the notification comes last.
                    RaiseTrackLikedEvent(trackToLike);
                    ActionManager.SaveAddToShortlistAction(trackToLike);

                    if (recordForAutoSync)
                    {
                        LogWriter.Debug("Recording liked track for AutoSync Artist[" + trackToLike.Artist + "] Title[" + trackToLike.Title + "]");                        
                        AutoSyncManager.RecordTrackAddedToList(trackToLike, TrackListType.Shortlist);
                    }

                    RaiseShowNotificationMessageEvent(NotificationMessage.TrackAddedToShortlist, "Track added to shortlist");

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Likes whatever the playlist is playing and always records it for AutoSync; with nothing
        /// playing it returns false.
        /// </summary>
        public bool LikeCurrentPlaylistTrack()
        {   
            return LikePlaylistTrack(_playlistManager.GetPlayingTrack(), true);
        }

        /// <summary>
        /// Removes one playlist track, asking first only when getUserConfirmation is true; GUI and
        /// change events fire only when the manager reports the removal happened.
        /// </summary>
        public void RemoveTrackFromPlaylist(APICommon.Common.DLL_Track trackToRemove, bool getUserConfirmation, bool recordForAutoSync)
        {
            if (trackToRemove != null)
            {
                // Short-circuit order matters: with getUserConfirmation false no dialog is raised
                // at all.
                if (!getUserConfirmation || RaiseShowMessageEvent("Confirm remove", "Are you sure you want to remove \"" + trackToRemove.Title + "\" from your playlist?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    LogWriter.Debug("Removing track from playlist [" + trackToRemove.Title + "]");

                    if (_playlistManager.RemoveTrackFromList(trackToRemove, recordForAutoSync))
                    {
                        LogWriter.Debug("Removing track from playlist GUI [" + trackToRemove.Title +"]");

                        // TrackRemovedFromPlaylistEvent is raised with the removed track only when it
                        // is not null.
                        if (TrackRemovedFromPlaylistEvent != null)
                        {   
                            TrackRemovedFromPlaylistEvent(trackToRemove);
                        }

                        // The playlist changed event follows the per-track callback, so listeners
                        // see the list after the track is gone.
                        RaisePlaylistChangedEvent();
                    }
                }
            }
        }

        /// <summary>
        /// Multi-track removal runs as a background job and is skipped entirely for null or empty
        /// lists or while another job is processing.
        /// </summary>
        public void RemoveTracksFromPlaylist(List<APICommon.Common.DLL_Track> tracksToRemove, bool getUserConfirmation, bool recordForAutoSync)
        {
            if (tracksToRemove != null && tracksToRemove.Count > 0 && !BackgroundJobManager.IsProcessing(true))
            {   
                if (!getUserConfirmation || RaiseShowMessageEvent("Confirm remove", "Are you sure you want to remove " + tracksToRemove.Count + " tracks from your playlist?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    // The lambda captures the list itself, so the caller must not change it while
                    // the job runs.
                    BackgroundJobManager.StartJob(() => RemoveTracksFromPlaylistInBackground(tracksToRemove, recordForAutoSync),
                                                      string.Format("Removing {0} tracks from playlist", tracksToRemove.Count),
                                                      true);
                }
            }
        }

        /// <summary>
        /// Runs on the background job, removing tracks in batches of 200 and reporting progress
        /// after each track; for example, 450 tracks give steps of about 0.22 percent and batches
        /// of 200, 200 and a final 50.
        /// </summary>
        private void RemoveTracksFromPlaylistInBackground(List<APICommon.Common.DLL_Track> tracksToRemove, bool recordForAutoSync)
        {
            string message = string.Format("Removing {0} tracks from playlist", tracksToRemove.Count);
            BackgroundJobManager.UpdateGUIForJobState(message, 0, false);
            // Dividing as float keeps fractional steps; integer division would give 0 for lists
            // longer than 100.
            float amtPerTrack = 100 / (float)tracksToRemove.Count;
            float progress = 0;
            List<APICommon.Common.DLL_Track> tracksToRemoveBatch = new List<APICommon.Common.DLL_Track>();
            foreach (APICommon.Common.DLL_Track track in tracksToRemove)
            {
                progress += amtPerTrack;
                tracksToRemoveBatch.Add(track);
                // A full batch is sent and cleared at 200, so the manager never receives more than
                // 200 tracks per call.
                if (tracksToRemoveBatch.Count >= 200)
                {
                    _playlistManager.RemoveTracksFromList(tracksToRemoveBatch, recordForAutoSync);
                    tracksToRemoveBatch.Clear();
                }
                // Progress is truncated to int, so float rounding can leave the last report
                // slightly under 100.
                BackgroundJobManager.UpdateGUIForJobState(message, (int)progress, false);
            }
            // Sends the remainder that did not fill a batch, such as the last 50 in a list of 450.
            if (tracksToRemoveBatch.Count > 0)
            {
                _playlistManager.RemoveTracksFromList(tracksToRemoveBatch, recordForAutoSync);
                tracksToRemoveBatch.Clear();
            }

            // Removal events fire once for the whole list after all batches, not per batch.
            RaiseTracksRemovedFromPlaylistEvent(tracksToRemove);

            RaisePlaylistChangedEvent();

            // The job is shown finished, paused and then cleaned up, in that order.
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
        }

        /// <summary>
        /// Collects playlist tracks whose PublishingLabel equals the key exactly, case included,
        /// then removes them with confirmation; no match does nothing.
        /// </summary>
        public void RemoveTracksFromPlaylistByLabel(string labelKey)
        {
            List<APICommon.Common.DLL_Track> tmpTrackList = new List<APICommon.Common.DLL_Track>();
            foreach (APICommon.Common.DLL_Track track in _playlistManager.GetTrackList())
            {
                if (track.PublishingLabel.Equals(labelKey))
                {
                    tmpTrackList.Add(track);
                }
            }

            // One match uses the inline single-track removal; more use the background batch job;
            // both ask for confirmation and use _autoSyncRemoveFromPlaylistBy as the AutoSync
            // flag.
            if (tmpTrackList.Count == 1)
            {
                RemoveTrackFromPlaylist(tmpTrackList[0], true, _autoSyncRemoveFromPlaylistBy);
            }
            else if (tmpTrackList.Count > 1)
            {
                RemoveTracksFromPlaylist(tmpTrackList, true, _autoSyncRemoveFromPlaylistBy);
            }
        }

        /// <summary>
        /// Same gather-then-remove pattern as the label version, matching Artist by exact equality.
        /// </summary>
        public void RemoveTracksFromPlaylistByArtist(string artistKey)
        {
            List<APICommon.Common.DLL_Track> tmpTrackList = new List<APICommon.Common.DLL_Track>();                
            foreach (APICommon.Common.DLL_Track track in _playlistManager.GetTrackList())
            {
                if (track.Artist.Equals(artistKey))
                {
                    tmpTrackList.Add(track);
                }
            }

            if (tmpTrackList.Count == 1)
            {
                RemoveTrackFromPlaylist(tmpTrackList[0], true, _autoSyncRemoveFromPlaylistBy);
            }
            else if (tmpTrackList.Count > 1)
            {
                RemoveTracksFromPlaylist(tmpTrackList, true, _autoSyncRemoveFromPlaylistBy);
            }
        }        

        /// <summary>
        /// Matches only tracks with exactly one genre equal to the key; a track with that genre
        /// among others is kept.
        /// </summary>
        public void RemoveTracksFromPlaylistByGenre(string genreKey)
        {
            List<APICommon.Common.DLL_Track> tmpTrackList = new List<APICommon.Common.DLL_Track>();                
            foreach (APICommon.Common.DLL_Track track in _playlistManager.GetTrackList())
            {
                if (track.Genres.Count == 1 && track.Genres[0].Equals(genreKey))
                {
                    tmpTrackList.Add(track);
                }
            }

            if (tmpTrackList.Count == 1)
            {
                RemoveTrackFromPlaylist(tmpTrackList[0], true, _autoSyncRemoveFromPlaylistBy);
            }
            else if (tmpTrackList.Count > 1)
            {
                RemoveTracksFromPlaylist(tmpTrackList, true, _autoSyncRemoveFromPlaylistBy);
            }
        }

        /// <summary>
        /// Removes tracks by release date relative to today's date with no time part; an
        /// unrecognised key matches no track, so nothing is removed.
        /// </summary>
        public void RemoveTracksFromPlaylistByAge(string ageKey)
        {
            List<APICommon.Common.DLL_Track> tmpTrackList = new List<APICommon.Common.DLL_Track>();
            DateTime today = DateTime.Today;
            DateTime olderThan = DateTime.Today;
            foreach (APICommon.Common.DLL_Track track in _playlistManager.GetTrackList())
            {
                bool shouldRemove = false;
                switch (ageKey)
                {
                    case "in the future":
                        // Only dates strictly after today count as future; a track released today
                        // stays.
                        if (track.ReleaseDate > today)
                        {
                            shouldRemove = true;
                        }
                        break;
                    case "older than a week":
                        // The test is strictly less than, so a track released exactly seven days
                        // before today is kept and one released eight days before is removed.
                        olderThan = today.AddDays(-7);
                        if (track.ReleaseDate < olderThan)
                        {
                            shouldRemove = true;
                        }
                        break;
                    case "older than 2 weeks":
                        olderThan = today.AddDays(-14);
                        if (track.ReleaseDate < olderThan)
                        {
                            shouldRemove = true;
                        }
                        break;
                    case "older than a month":
                        // AddMonths clamps to the month's last day, so from the 31st a month back
                        // can land on the 30th or earlier.
                        olderThan = today.AddMonths(-1);
                        if (track.ReleaseDate < olderThan)
                        {
                            shouldRemove = true;
                        }
                        break;
                    case "older than 3 months":
                        olderThan = today.AddMonths(-3);
                        if (track.ReleaseDate < olderThan)
                        {
                            shouldRemove = true;
                        }
                        break;
                    case "older than 6 months":
                        olderThan = today.AddMonths(-6);
                        if (track.ReleaseDate < olderThan)
                        {
                            shouldRemove = true;
                        }
                        break;
                }
                if (shouldRemove)
                {
                    tmpTrackList.Add(track);
                }
            }

            if (tmpTrackList.Count == 1)
            {
                RemoveTrackFromPlaylist(tmpTrackList[0], true, _autoSyncRemoveFromPlaylistBy);
            }
            else if (tmpTrackList.Count > 1)
            {
                RemoveTracksFromPlaylist(tmpTrackList, true, _autoSyncRemoveFromPlaylistBy);
            }
        }

        /// <summary>
        /// Matches only tracks with exactly one source whose Source equals the key; tracks also
        /// listed by other sources are kept.
        /// </summary>
        public void RemoveTracksFromPlaylistBySource(string sourceKey)
        {
            List<APICommon.Common.DLL_Track> tmpTrackList = new List<APICommon.Common.DLL_Track>();
            foreach (APICommon.Common.DLL_Track track in _playlistManager.GetTrackList())
            {
                if (track.Sources.Count == 1 && track.Sources[0].Source.Equals(sourceKey))
                {
                    tmpTrackList.Add(track);
                }
            }

            if (tmpTrackList.Count == 1)
            {
                RemoveTrackFromPlaylist(tmpTrackList[0], true, _autoSyncRemoveFromPlaylistBy);
            }
            else if (tmpTrackList.Count > 1)
            {
                RemoveTracksFromPlaylist(tmpTrackList, true, _autoSyncRemoveFromPlaylistBy);
            }
        }

        /// <summary>
        /// Removes shortlist tracks one by one on the calling thread, unlike the playlist which
        /// uses a background job; one confirmation covers the whole list.
        /// </summary>
        public void RemoveTracksFromShortlist(List<APICommon.Common.DLL_Track> tracksToRemove, bool getUserConfirmation, bool recordForAutoSync)
        {   
            if (tracksToRemove != null && tracksToRemove.Count > 0)
            {   
                if (!getUserConfirmation || RaiseShowMessageEvent("Confirm remove", "Are you sure you want to remove " + tracksToRemove.Count + " tracks from your shortlist?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    foreach(APICommon.Common.DLL_Track trackToRemove in tracksToRemove)
                    {
                        LogWriter.Debug("Removing track from shortlist [" + trackToRemove.Title + "]");                    

                        if(_shortlistManager.RemoveTrackFromList(trackToRemove, recordForAutoSync))
                        {
                            LogWriter.Debug("Removing track from shortlist GUI [" + trackToRemove.Title +"]");

                            // TrackRemovedFromShortlistEvent is raised with each removed track only
                            // when it is not null; tracks the manager did not remove are skipped.
                            if (TrackRemovedFromShortlistEvent != null)
                            {   
                                TrackRemovedFromShortlistEvent(trackToRemove);
                            }                        
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refuses removal while the RecheckPrices job is running and tells the user why;
        /// forceRemove skips the confirmation dialog.
        /// </summary>
        public void RemoveTrackFromShortlist(APICommon.Common.DLL_Track trackToRemove, bool forceRemove, bool recordForAutoSync)
        {
            if (trackToRemove != null)
            {   
                // IsProcessing is called with false here but with true in
                // RemoveTracksFromPlaylist; the job name is only compared when a job is
                // processing.
                if (BackgroundJobManager.IsProcessing(false) && BackgroundJobManager.JobName.Equals("RecheckPrices"))
                {
                    RaiseShowMessageEvent("Warning", "Can't remove tracks from the Shortlist while rechecking prices, cancel rechecking prices before trying to remove tracks", MessageType.Exclamation, MessageButtons.Ok);
                    return;
                }                               

                if (forceRemove || RaiseShowMessageEvent("Confirm remove", "Are you sure you want to remove \"" + trackToRemove.Title + "\" from your shortlist?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    DoRemoveTrackFromShortlist(trackToRemove, recordForAutoSync);
                }
            }
        }

        /// <summary>
        /// Shared by the single-track path; it does no null check, so callers must pass a track,
        /// and it returns whether the shortlist manager removed it.
        /// </summary>
        internal bool DoRemoveTrackFromShortlist(APICommon.Common.DLL_Track trackToRemove, bool recordForAutoSync)
        {
            LogWriter.Debug("Removing track from shortlist [" + trackToRemove.Title + "]");

            if (_shortlistManager.RemoveTrackFromList(trackToRemove, recordForAutoSync))
            {
                LogWriter.Debug("Removing track from shortlist GUI [" + trackToRemove.Title + "]");

                if (TrackRemovedFromShortlistEvent != null)
                {
                    TrackRemovedFromShortlistEvent(trackToRemove);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tags a file and, when a move location is given, moves it into that folder under its own
        /// file name, creating the folder if needed.
        /// </summary>
        public static bool TagFile(string pathToFile, TrackTAGS tagsToSet, string postTagMoveLocation)
        {            
            try
            {
                // Exceptions from tagging reach the outer catch and make the method return false.
                Tagging.PrepareAndTagFile(pathToFile, tagsToSet);

                if(!string.IsNullOrEmpty(postTagMoveLocation))
                {
                    LogWriter.Debug("Moving tagged file from [" + pathToFile + "] to Directory[" + postTagMoveLocation + "]");
                    string filename = Path.GetFileName(pathToFile);
                    if (!string.IsNullOrEmpty(filename))
                    {
                        LogWriter.Debug("Target filename [" + filename + "]");

                        // A failure to create the folder is only logged; the following existence
                        // check then skips the move.
                        if (!string.IsNullOrEmpty(postTagMoveLocation) && !Directory.Exists(postTagMoveLocation))
                        {
                            try
                            {
                                Directory.CreateDirectory(postTagMoveLocation);
                            }
                            catch (Exception ex)
                            {   
                                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, "Failed creating directory [" + postTagMoveLocation + "] to move files after tagging"));
                            }
                        }

                        if (Directory.Exists(postTagMoveLocation))
                        {
                            string pathToMoveTo = Path.Combine(postTagMoveLocation, filename);
                            
                            LogWriter.Debug("Target filepath [" + pathToMoveTo + "]");

                            try
                            {
                                // File.Move throws when the destination exists, so an existing
                                // file of the same name is deleted first and is overwritten.
                                if (File.Exists(pathToMoveTo))
                                {
                                    LogWriter.Debug("Target file exists deleting");
                                    File.Delete(pathToMoveTo);
                                }

                                File.Move(pathToFile, pathToMoveTo);
                                LogWriter.Debug("File moved");
                            }
                            catch (Exception ex)
                            {
                                // Move failures are logged without reaching the outer catch, so
                                // the method still returns true once tagging has succeeded.
                                LogWriter.Error("Failed moving file [" + pathToFile + "] after tagging to [" + pathToMoveTo + "] " + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex));               
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts a WAV file to AIFF beside it and returns the new path, or null when conversion
        /// fails.
        /// </summary>
        public string ConvertWavToAiff(string wavFilepath)
        {
            // Drops the last four characters as the extension, e.g. "song.wav" becomes "song",
            // then "song.aiff" after MakeFilepathSafe.
            string originalPath = wavFilepath.Substring(0, wavFilepath.Length - 4);
            string aiffPath = StringHelper.MakeFilepathSafe(originalPath + ".aiff");
            LogWriter.Debug("Converting Wav[" + wavFilepath + "] to Aiff[" + aiffPath + "]");

            try
            {
                _audioConverter.ConvertWavToAiff(wavFilepath, aiffPath);
                // The WAV file is deleted only after conversion succeeded and only when the
                // setting asks for it.
                if (_appSettings.DeleteOriginalFileAfterConversion)
                {
                    File.Delete(wavFilepath);
                }
                return aiffPath;
            }
            catch(Exception ex)
            {
                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, "Failed converting file [" + wavFilepath + "] to [" + aiffPath + "]"));
            }
            return null;
        }

        /// <summary>
        /// Has both list managers check their preloaded tracks.
        /// </summary>
        private void ValidatePreloads()
        {
            _playlistManager.ValidatePreloadedTracks();
            _shortlistManager.ValidatePreloadedTracks();
        }
        
        public void SaveApplicationSettings()
        {            
            _dataAccessManager.SaveApplicationSettings(_appSettings);
        }

        /// <summary>
        /// Replaces the shared settings object and saves it at once, so later reads of _appSettings
        /// see the new values.
        /// </summary>
        public void SetAndSaveApplicationSettings(APICommon.Common.DLL_Settings applicationSettings)
        {
            _appSettings = applicationSettings;
            SaveApplicationSettings();
        }

        /// <summary>
        /// Reloads from the data access manager; unsaved changes in memory are discarded.
        /// </summary>
        public void ReloadApplicationSettings()
        {
            _appSettings = _dataAccessManager.LoadApplicationSettings();
        }

        internal void ReloadLastFetchTimes()
        {
            _datasourceManager.ReloadLastFetchTimes();
        }

        internal void ReloadSupressedGenres()
        {
            _datasourceManager.ReloadSupressedGenres();
        }

        internal void ReloadDatasourceSettings()
        {
            _datasourceManager.ReloadDatasourceSettings();
        }

        /// <summary>
        /// Returns false and keeps the application open while a background job or an AutoSync poll
        /// is running, or when the user declines to exit.
        /// </summary>
        public bool CloseApplication()
        {
            if (BackgroundJobManager.IsProcessing(false))
            {
                RaiseShowMessageEvent("Wait for job", "Please wait for background job to finish before exiting", MessageType.Exclamation, MessageButtons.Ok);
                return false;
            }

            if (AutoSyncManager.PollInProgress())
            {
                RaiseShowMessageEvent("AutoSync", "AutoSync is running, please wait for it to finish before exiting", MessageType.Exclamation, MessageButtons.Ok);
                return false;
            }

            // With an update pending, both prompts are skipped and shutdown goes ahead.
            if (!_installUpdateOnExit)
            {
                // The feedback prompt is offered only on a first run with no recent feedback;
                // accepting opens the dialog and cancels the exit.
                if (!HasApplicationRunBefore() && !FeedbackSentRecently())
                {
                    if (RaiseShowMessageEvent("Feedback", "I pay attention to all feedback and it's very easy for you to send it anonymously.\n\nPlease leave some feedback before you leave so I can improve Trackhunter?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                    {
                        OpenSendFeedbackDialog();
                        return false;
                    }
                }

                // Only an explicit No cancels here; any other result goes on to shutdown.
                if (RaiseShowMessageEvent("Confirm", "Are you sure you want to exit?", MessageType.Question, MessageButtons.YesNo) == MessageResult.No)
                {
                    return false;
                }
            }

            // The profile update and server fetch run before cleanup so they happen while
            // application state is still loaded.
            UpdateApplicationProfileAndFetchServerData(APICommon.PiggybackProfileUpdateContext.AppExit);
            CleanupApplication();
            return true;
        }

        /// <summary>
        /// JobFrameUpdateEvent is raised with the values only when it is not null.
        /// </summary>
        private void DoJobFrameUpdate(string message, int progress, JobActionResult jobActionResult, bool showCancelButton)
        {
            if (JobFrameUpdateEvent != null)
            {
                JobFrameUpdateEvent(message, progress, jobActionResult, showCancelButton);
            }
        }

        /// <summary>
        /// CleanupProgressEvent is raised with the values only when it is not null.
        /// </summary>
        private void DoCleanupProgressUpdate(int progress, JobActionResult jobActionResult)
        {
            if (CleanupProgressEvent != null)
            {
                CleanupProgressEvent(progress, jobActionResult);
            }
        }

        /// <summary>
        /// Persists all state and prunes cache folders during exit, reporting progress as it goes:
        /// 10 and 20 after the early steps, 20 to 90 across preloads, 90 to 100 across cover art.
        /// </summary>
        private void CleanupApplication()
        {
            DoJobFrameUpdate("Cleaning up..", 0, JobActionResult.Success, false);
            // Listened tracks are cleared in memory and in storage before the playlist is
            // persisted.
            _playlistManager.ClearListenedTracks();

            _dataAccessManager.RemoveListenedTracksFromPlaylist();

            // The first-run flag is set before settings are saved below, so the feedback prompt is
            // not offered again.
            _appSettings.bApplicationHasRunBefore = true;
            DoCleanupProgressUpdate(10, JobActionResult.Success);

            DoCleanupProgressUpdate(9, JobActionResult.Success);
            DoCleanupProgressUpdate(10, JobActionResult.Success);

            _trackHistoryManager.CleanupTrackHistory();

            // Every manager persists before any cache file is deleted.
            _playlistManager.Persist();
            _shortlistManager.Persist();
            _filterManager.Persist();
            _datasourceManager.Persist();
            _facebookManager.SaveState();
            _dataAccessManager.SaveApplicationSettings(_appSettings);
            DoCleanupProgressUpdate(20, JobActionResult.Success);

            DoCleanupProgressUpdate(19, JobActionResult.Success);
            DoCleanupProgressUpdate(20, JobActionResult.Success);

            // Preload and cover art pruning are skipped when an update installs on exit.
            if (!_installUpdateOnExit)
            {
                CleanupPreloads(70, 20);

                CleanupCoverArt(10, 90);
            }            

            DoCleanupProgressUpdate(100, JobActionResult.Success);
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();

            // The update is installed only after the job is shown finished and all state is saved.
            if (_installUpdateOnExit)
            {
                _updateManager.InstallUpdate();
            }

            LogWriter.Info("Trackhunter shutdown");
        }

        /// <summary>
        /// Deletes files in the preload folder that no preloaded playlist or shortlist track
        /// references; an initialProgressAmount of -1 or lower turns off progress reporting.
        /// </summary>
        public void CleanupPreloads(double progressStepAmountToDivide, double initialProgressAmount)
        {
            if (string.IsNullOrEmpty(_envSettings.PreloadDirectory))
            {
                return;
            }

            if (!Directory.Exists(_envSettings.PreloadDirectory))
            {
                return;
            }

            // Does nothing while the track lists are displaying a view.
            if (TrackListsAreDisplayingView())
            {
                return;
            }

            string[] preloadedFiles = Directory.GetFiles(_envSettings.PreloadDirectory);

            // Spreads the step over the files, e.g. 70 across 35 files gives 2 per file, so
            // progress starting at 20 moves 22, 24 and on up to 90.
            if (progressStepAmountToDivide > 0 && preloadedFiles.Length > 0)
            {
                progressStepAmountToDivide = progressStepAmountToDivide / preloadedFiles.Length;
            }

            List<APICommon.Common.DLL_Track> tracks = new List<APICommon.Common.DLL_Track>();
            tracks.AddRange(_playlistManager.GetPreloadedTracks());
            tracks.AddRange(_shortlistManager.GetPreloadedTracks());

            foreach (string preloadedFile in preloadedFiles)
            {
                bool fileisReferenced = false;
                foreach (APICommon.Common.DLL_Track track in tracks)
                {
                    // A file counts as referenced only when the full path from GetFiles equals a
                    // track's PreloadedPreviewURL exactly, case and separators included.
                    if (track.PreloadedPreviewURL.Equals(preloadedFile))
                    {
                        fileisReferenced = true;
                        break;
                    }
                }

                if (!fileisReferenced)
                {
                    try
                    {
                        File.Delete(preloadedFile);
                        LogWriter.Debug("Cleaned unreferenced preload file [" + preloadedFile + "]");
                    }
                    catch (Exception)
                    {
                        LogWriter.Error("Failed cleaning unreferenced preload file [" + preloadedFile + "]");
                    }
                }

                if (initialProgressAmount > -1)
                {
                    initialProgressAmount += progressStepAmountToDivide;
                    DoCleanupProgressUpdate((int)initialProgressAmount, JobActionResult.Success);
                }
            }            
        }

        /// <summary>
        /// Deletes cover art files that match no track in either list, comparing each file name
        /// without extension against MakeCoverArtFilename for every track.
        /// </summary>
        public void CleanupCoverArt(double progressStepAmountToDivide, double initialProgressAmount)
        {
            if (string.IsNullOrEmpty(_envSettings.CoverArtDirectory))
            {
                return;
            }

            if (!Directory.Exists(_envSettings.CoverArtDirectory))
            {
                return;
            }

            if (TrackListsAreDisplayingView())
            {
                return;
            }

            string[] coverArtFiles = Directory.GetFiles(_envSettings.CoverArtDirectory);

            // Same step split as the preload cleanup, e.g. 10 across 5 files moves progress 92, 94
            // and on to 100 from a start of 90.
            if (progressStepAmountToDivide > 0 && coverArtFiles.Length > 0)
            {
                progressStepAmountToDivide = progressStepAmountToDivide / coverArtFiles.Length;
            }

            List<APICommon.Common.DLL_Track> tracks = new List<APICommon.Common.DLL_Track>();
            // All tracks in both lists count here, not only preloaded ones, since any track may
            // show cover art.
            tracks.AddRange(_playlistManager.GetTrackList());
            tracks.AddRange(_shortlistManager.GetTrackList());

            foreach (string coverArtFile in coverArtFiles)
            {
                bool fileisReferenced = false;
                string filenameWithoutExtension = Path.GetFileNameWithoutExtension(coverArtFile);
                foreach (APICommon.Common.DLL_Track track in tracks)
                {
                    if (StringHelper.MakeCoverArtFilename(track).Equals(filenameWithoutExtension))
                    {
                        fileisReferenced = true;
                        break;
                    }
                }

                if (!fileisReferenced)
                {
                    try
                    {
                        File.Delete(coverArtFile);
                        LogWriter.Debug("Cleaned unreferenced cover art file [" + coverArtFile + "]");
                    }
                    catch (Exception)
                    {
                        LogWriter.Error("Failed cleaning unreferenced cover art file [" + coverArtFile + "]");
                    }
                }

                if (initialProgressAmount > -1)
                {
                    initialProgressAmount += progressStepAmountToDivide;
                    DoCleanupProgressUpdate((int)initialProgressAmount, JobActionResult.Success);
                }
            }
        }

        public string GetFacebookTrackhunterFanPageUrl()
        {
            return _facebookManager.GetFanpageUrl();
        }

        public string GetSupportPageUrl()
        {
            return SupportPageURL;
        }

        public string GetPrivacyPolicyPageUrl()
        {
            return PrivacyPolicyPageURL;
        }

        public string GetTermsAndConditionsPageUrl()
        {
            return TermsAndConditionsPageURL;
        }

        public string GetEULAPageUrl()
        {
            return EULAPageURL;
        }

        public bool URLIsFacebookCancelLoginUrl(string url)
        {
            return _facebookManager.URLIsFacebookCancelLoginUrl(url);
        }

        /// <summary>
        /// Logs into the API with Facebook account details and stores the returned profile id; a
        /// result of -1 or lower counts as failure.
        /// </summary>
        private bool DoTrackhunterLoginUsingFacebook()
        {            
            LogWriter.Debug("Attempting Login to TrackhunterAPI using Facebook");
            if (_facebookManager.IsConnected())
            {
                int profileId = APICommon.Login.TrackhunterApiLoginManager.LoginWithFacebook(_facebookManager.GetUserId(), _facebookManager.GetUsersName(), _facebookManager.GetUsersEmailAddress(), _appSettings.ApplicationInstanceId, _appSettings.ProfileId);
                if (profileId > -1)
                {
                    // If a different profile from the stored one comes back while AutoSync is
                    // active, AutoSync is switched off and the user is told, before the new id
                    // replaces the old.
                    if (_appSettings.ProfileId > -1 && profileId != _appSettings.ProfileId && AutoSyncManager.AutoSyncActive)
                    {
                        ToggleAutoSyncState(MessageResult.Cancel);
                        RaiseShowMessageEvent("AutoSync", "You've logged in with a different profile.\n\nAutoSync has been switched off so future sync messages don't get sent to the wrong profile.\n\nPlease log back in with your original profile then switch AutoSync back on if you want to keep your devices in sync.", MessageType.Exclamation, MessageButtons.Ok);
                    }
                    _appSettings.ProfileId = profileId;
                    return true;
                }
            }

            // The warning is logged on every false return, including when the API login itself
            // returned -1.
            LogWriter.Warn("Can't log into TrackhunterAPI using Facebook as not logged into Facebook");

            return false;
        }

        /// <summary>
        /// Opens a web dialog on the Facebook login URL; the result comes back later through
        /// LoginToFacebook.
        /// </summary>
        public void ConnectToFacebook()
        {
            RaiseOpenWebDialogEvent(new WebDialog.WebDialogSpec() { URL = _facebookManager.GetLoginUrl(), Action = WebDialog.WebDialogActions.FacebookLogin, Title = "Connect Trackhunter to Facebook" });
        }

        public void DisconnectFromFacebook()
        {
            RaiseOpenWebDialogEvent(new WebDialog.WebDialogSpec() { URL = _facebookManager.GetLogoutUrl(), Action = WebDialog.WebDialogActions.FacebookLogout, PostData = "" });
        }

        /// <summary>
        /// Handles the login dialog's response: responses that do not look like a login return
        /// false with no change; a failed Facebook or API login clears both logins.
        /// </summary>
        public bool LoginToFacebook(string responseData)
        {
            if (_facebookManager.LoginIsLikely(responseData))
            {
                FacebookLoginResult result = _facebookManager.PerformLogin(responseData);
                if (result.LoginSuccessful)
                {
                    bool loggedIntoTrackhunterSuccessfully = DoTrackhunterLoginUsingFacebook();
                    // Version information is collected after the API login attempt, whether or not
                    // it succeeded.
                    CollectAndExposeDetailedVersionInformation();
                    
                    if (!loggedIntoTrackhunterSuccessfully)
                    {
                        ClearFacebookAndTrackhunterLogin();
                    }
                    else
                    {
                        RaiseAccountConnectionStateChangedEvent();
                        RaiseShowMessageEvent("Facebook connected", "Trackhunter has been connected to your Facebook account", MessageType.Information, MessageButtons.Ok);
                    }

                    return loggedIntoTrackhunterSuccessfully;
                }
                else
                {
                    ClearFacebookAndTrackhunterLogin();
                    // Only the MissingEmail error code gets the permission hint; any other code
                    // gets a generic retry message.
                    string errorMsg = result.ErrorCode.Equals("MissingEmail") ? "Email address is required for a Trackhunter account.\n\nPlease try again and grant the appropriate permissions." : "Please try again.";
                    RaiseShowMessageEvent("Login failed", string.Format("Facebook login failed.\n{0}", errorMsg), MessageType.Exclamation, MessageButtons.Ok);
                }
            }

            return false;
        }

        /// <summary>
        /// Resets the profile id to -1, switches AutoSync off if it is active and saves settings,
        /// so a missing login also holds after restart.
        /// </summary>
        private void ClearFacebookAndTrackhunterLogin()
        {
            _facebookManager.ClearLogin();
            _appSettings.ProfileId = -1;
            if (IsAutoSyncActive())
            {
                ToggleAutoSyncState(MessageResult.Cancel);
            }
            SaveApplicationSettings();            
            RaiseAccountConnectionStateChangedEvent();
        }

        private void RaiseAccountConnectionStateChangedEvent()
        {
            if (_accountConnectionStateChangedHandlers != null)
            {
                _accountConnectionStateChangedHandlers();
            }
        }

        /// <summary>
        /// Always clears both logins and returns true.
        /// </summary>
        public bool PerformFacebookDisconnect(string navigatedUrl)
        {
            ClearFacebookAndTrackhunterLogin();            
            RaiseShowMessageEvent("Facebook disconnect", "Trackhunter has been disconnected from your Facebook account", MessageType.Information, MessageButtons.Ok);

            return true;
        }

        /// <summary>
        /// Reports the Facebook state, and as a side effect retries the API login when Facebook is
        /// connected but the API session is not logged in.
        /// </summary>
        public bool IsConnectedToFacebook()
        {
            bool isConnectedToFacebook = _facebookManager.IsConnected();
            if (isConnectedToFacebook && !APICommon.Login.TrackhunterApiLoginManager.IsLoggedIn)
            {
                LogWriter.Debug("Not logged into Trackhunter");
                DoTrackhunterLoginUsingFacebook();
            }
            return isConnectedToFacebook;
        }

        public void ShareTrackOnFacebook(APICommon.Common.DLL_Track trackToShare)
        {
            // Shares the track title with the URL of its first source.
            if (_facebookManager.IsConnected())
            {
                _facebookManager.ShareTrackWithDialog(trackToShare.Title, trackToShare.Sources[0].URL);
            }
            else
            {
                RaiseShowMessageEvent("Share Track on Facebook", "Please connect Trackhunter to your Facebook account to share tracks on your Facebook feed", MessageType.Information, MessageButtons.Ok);                
            }
        }

        public void ShareApplicationOnFacebook()
        {
            _facebookManager.ShareTrackhunterWithDialog();            
        }

        public bool DebuggingModeEnabled()
        {
            return _debugModeEnabled;
        }

        /// <summary>
        /// Sets every log4net repository threshold and each existing logger's level to DEBUG when
        /// debugging is on and WARN when it is off.
        /// </summary>
        public void SetDebugging(bool debuggingMode)
        {
            _debugModeEnabled = debuggingMode;
            string level = "DEBUG";
            if(!_debugModeEnabled)
            {
                level = "WARN";
            }
            
            log4net.Repository.ILoggerRepository[] repositories = log4net.LogManager.GetAllRepositories();

            foreach (log4net.Repository.ILoggerRepository repository in repositories)
            {
                // The repository threshold alone would still let messages through the loggers' own
                // levels, so both are set.
                repository.Threshold = repository.LevelMap[level];
                // The cast assumes every repository is a log4net Hierarchy and every logger a
                // Hierarchy Logger.
                log4net.Repository.Hierarchy.Hierarchy hier = (log4net.Repository.Hierarchy.Hierarchy)repository;
                log4net.Core.ILogger[] loggers = hier.GetCurrentLoggers();
                foreach (log4net.Core.ILogger logger in loggers)
                {
                    ((log4net.Repository.Hierarchy.Logger)logger).Level = hier.LevelMap[level];
                }
            }            
        }
    }
}
