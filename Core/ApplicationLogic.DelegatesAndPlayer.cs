/*
 * Declares the delegate types the ApplicationLogic partial class uses to signal the GUI, and
 * handles update checks and media player callbacks. CheckForUpdates asks _updateManager whether a
 * newer version exists and reports progress through BackgroundJobManager. When an update exists,
 * it clears any old update file, prepares the update and hands the download to a background job.
 * InstallUpdate then sets _installUpdateOnExit and raises the exit handlers. The media player
 * handlers share _trackFailedToPlay, _bufferingMessageShown, the fast listen timer and the
 * play-next and replay timers with the rest of the class. SetContinuousPlay decides whether the
 * play state and position callbacks are attached at all.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Timers;
using log4net;
using APICommon.Common;
using APICommon;
using System.IO;
using System.Linq;
using Core;

namespace Core
{
    public partial class ApplicationLogic
    {
        /// <summary>
        /// Logger named after the declaring type, so its output is tagged with ApplicationLogic.
        /// </summary>
        private static readonly ILog LogWriter = LogManager.GetLogger
            (MethodBase.GetCurrentMethod().DeclaringType);

        #region member_vars
        /// <summary>
        /// Readable placeholder held until the real version details are collected, so readers get
        /// text rather than null.
        /// </summary>
        private static string _detailedVersionInformation = "Version information not yet collected";
        private static string _platformIdentifier = "Platform information not yet collected";
        #endregion

        #region Delegates_and_Events

        /// <summary>
        /// Each handler field is invoked through a null check before use, as with
        /// _notifyUserOfUpdateHandlers and _applicationExitHandlers, because a field with no
        /// subscribers is null.
        /// </summary>
        public delegate void PlayNextTrackEventHandler();
        public delegate void PlaylistChangedEventHandler();
        public delegate void UpdatePlaylistUIEventHandler();
        public delegate void UpdateShortlistUIEventHandler();
        public delegate void AccountConnectionStateChangedEventHandler();
        public delegate void ShowNotificationMessageEventHandler(NotificationMessage messageType, string message);
        public delegate void UpdateJobLabelEventHandler(string message);
        public delegate void SearchTracksProgressEventHandler(int progress, int newTrackCount);
        public delegate void PlaylistUpdateProgressEventHandler(int progress);
        public delegate void DownloadProgressEventHandler(int progress);
        public delegate MessageResult ShowMessageEventHandler(string title, string message, MessageType messageType, MessageButtons messageButtons);
        public delegate void LoadEventHandler(ApplicationLogic sender, string message);
        public delegate void CleanupProgressEventHandler(int progress, JobActionResult actionResult);
        public delegate void JobFrameUpdateEventHandler(string message, int progress, JobActionResult actionResult, bool showCancelButton);
        public delegate void RecheckPricesProgressEventHandler(int progress, JobActionResult jobActionResult);
        public delegate void TrackUpdateProgressEventHandler(int progress, JobActionResult jobActionResult);
        public delegate void PreloadProgressEventHandler(int progress, JobActionResult jobActionResult);
        public delegate void DownloadCompleteEventHandler();
        public delegate void NotifyUserOfUpdateEventHandler();
        public delegate void ApplicationExitEventHandler();
        public delegate void TrackUpdatedEventHandler(DLL_Track track, TrackListType list);
        public delegate void TrackRemovedFromPlaylistEventHandler(DLL_Track track);
        public delegate void TrackRemovedFromShortlistEventHandler(DLL_Track track);
        public delegate void TracksAddedToPlaylistEventHandler(List<DLL_Track> tracksAdded);
        public delegate void TrackLikedEventHandler(DLL_Track track);
        public delegate void TrackListClearedEventHandler(ApplicationLogic sender, TrackListType type);
        public delegate void RedrawPlaylistUIEventHandler();
        public delegate void PreloadFinishedEventHandler();
        public delegate void PreloadsChangedEventHandler();
        public delegate void TracksRemovedFromPlaylistEventHandler(List<DLL_Track> tracks);

            #endregion

        /// <summary>
        /// Returns true once an update has been found. It returns false when the version was
        /// already checked, when no update exists, or when the check threw before finding one.
        /// </summary>
        public bool CheckForUpdates()
        {
            bool appNeedsUpdating = false;
            try
            {
                // When the version has already been checked, no job state is shown; control drops
                // to CleanupJob and the method returns false.
                if (!_updateManager.IsVersionChecked())
                {
                    //signal to the GUI to put us into state where nothing can be edited
                    BackgroundJobManager.UpdateGUIForJobState("Checking for updates..", 0, false);
                    if (_updateManager.UpdateIsAvailable())
                    {
                        // The flag is set before the download starts, so the CleanupJob call below
                        // is skipped whenever this point is reached, even if a later step throws.
                        appNeedsUpdating = true;
                        LogWriter.Debug("App needs updating");

                        //signal to GUI to put us in state where nothing can be edited
                        if (_notifyUserOfUpdateHandlers != null)
                        {
                            _notifyUserOfUpdateHandlers();
                        }

                        // The same temp path is used for deleting the stale file, for
                        // PrepareUpdate and for logging, so all three refer to one location.
                        String pathToSaveUpdateFile = _envSettings.TempAppUpdateFilePath;
                        LogWriter.Debug("Path to save update file[" + pathToSaveUpdateFile +
                                        "]");

                        //remove any previously downloaded update file
                        if (_updateManager.IsUpdateSaveLocationValid(pathToSaveUpdateFile) &&
                              File.Exists(pathToSaveUpdateFile))
                        {
                            // The file is deleted only if the update manager accepts the location
                            // and the file already exists, so a path it rejects is never touched.
                            File.Delete(pathToSaveUpdateFile);
                        }

                        // PrepareUpdate receives the path only after any earlier file there has
                        // been removed, and before the download job is queued.
                        _updateManager.PrepareUpdate(pathToSaveUpdateFile);

                        //start a background job for the actual download process
                        BackgroundJobManager.StartJob(BackgroundDownloadUpdate, "Downloading update..",
                                                      false);
                    }
                    else
                    {
                        // No update available: the job display goes to 100 with "done", then the
                        // CleanupJob call below clears it.
                        BackgroundJobManager.UpdateGUIForJobState("done", 100, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the check, delete or prepare steps is shown as "Failed" at 100
                // and logged, never rethrown.
                BackgroundJobManager.UpdateGUIForJobState("Failed", 100, false);
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Update failed"));
            }
            // The job state is cleared unless the update download job was started; that job
            // clears it when the download ends.
            if (!appNeedsUpdating) BackgroundJobManager.CleanupJob();
            return appNeedsUpdating;
        }

        /// <summary>
        /// The install flag is set before the exit handlers are invoked, so it is already in place
        /// whatever those handlers do during shutdown.
        /// </summary>
        public void InstallUpdate()
        {
            _installUpdateOnExit = true;
            if (_applicationExitHandlers != null)
            {
                _applicationExitHandlers();
            }
        }

        /// <summary>
        /// Only Playing, Buffering and Ended change state; Waiting, Reconnecting, Last and any
        /// other value are just logged.
        /// </summary>
        private void MediaPlayerPlayStateChangeHandler(MediaPlayerPlayState state)
        {
            switch (state)
            {
                case MediaPlayerPlayState.Playing:
                    LogWriter.Debug("MediaPlayer StateChange[Playing]");
                    // Playback resuming restarts the fast listen countdown, as do position changes
                    // and the end of buffering.
                    ResetFastListenTimer();
                    break;
                case MediaPlayerPlayState.Buffering:
                    LogWriter.Debug("MediaPlayer StateChange[Buffering]");


                    //KEEP track of buffering message shown, I tried removing track being played and that is annoying 
                    //because it is played again from the start when the server is back up for example
                    if (!_bufferingMessageShown)
                    {
                        // The flag is set before the setting is read, so after the first buffering
                        // state this handler never considers the warning again, whether or not it
                        // was shown.
                        _bufferingMessageShown = true;
                        // The setting comes back untyped and is cast to bool; the current
                        // _appSettings value is passed as the second argument.
                        if ((bool)LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", _appSettings.bWarnOnStreamingPlayback))
                        {
                            RaiseShowMessageEvent("Buffering", "Playing preview from a server on the internet. If you experience playback problems then you can get much better playback performance by using the Preload option available in the Tracks menu.",
                                                  MessageType.Information, MessageButtons.Ok);
                        }
                    }

                    break;
                case MediaPlayerPlayState.Waiting:
                    LogWriter.Debug("MediaPlayer StateChange[Waiting]");
                    break;
                case MediaPlayerPlayState.Reconnecting:
                    LogWriter.Debug("MediaPlayer StateChange[Reconnecting");
                    break;
                case MediaPlayerPlayState.Last:
                    LogWriter.Debug("MediaPlayer StateChange[Last");
                    break;
                case MediaPlayerPlayState.Ended:
                    LogWriter.Debug("MediaPlayer StateChange[Ended]");
                    // A finished track enables the play-next timer rather than starting the next
                    // track directly from inside the player callback.
                    EnablePlayNextTrackTimer(true);
                    break;
                default:
                    LogWriter.Debug("MediaPlayer StateChange Default: ActualState[" + state + "]");
                    break;
            }
        }

        /// <summary>
        /// Any position change counts as listening activity and restarts the fast listen timer.
        /// </summary>
        public void MediaPlayerPositionChangeHandler()
        {
            ResetFastListenTimer();
        }


        public void MediaPlayerBufferingStartedHandler()
        {
            LogWriter.Debug("Buffering started");
            // The flag is touched only when the playlist is active; on the shortlist, buffering
            // leaves _trackFailedToPlay unchanged.
            if (_activeTracklist.Equals(TrackListType.Playlist))
            {
                LogWriter.Debug("On playlist so lock the current track's listen flag");
                _trackFailedToPlay = true;
            }
        }


        public void MediaPlayerBufferingFinishedHandler()
        {
            LogWriter.Debug("Buffering finished");
            if (_activeTracklist.Equals(TrackListType.Playlist))
            {
                LogWriter.Debug("On playlist so unlock the current track's listen flag");
                // Clearing the flag when buffering ends reverses the lock set when buffering
                // started, again only on the playlist.
                _trackFailedToPlay = false;
            }
            ResetFastListenTimer();
        }


        /// <summary>
        /// Asks the manager of the active list for its playing track; for any list type other than
        /// Playlist or Shortlist it returns null.
        /// </summary>
        public DLL_Track GetPlayingTrack()
        {
            switch (GetActiveTrackList())
            {
                case TrackListType.Playlist:
                    {
                        return _playlistManager.GetPlayingTrack();
                    }
                case TrackListType.Shortlist:
                    {
                        return _shortlistManager.GetPlayingTrack();
                    }
            }
            return null;
        }


        /// <summary>
        /// SourceNotFound is handled apart from all other errors. Every branch ends by marking the
        /// track as failed and, in fast listen mode, enabling the play-next timer.
        /// </summary>
        public void MediaPlayerErrorHandler(MediaPlayerError error)
        {
            if (error.commonError == MediaPlayerCommonError.SourceNotFound)
            {
                DLL_Track playingTrack = GetPlayingTrack();
                // A preloaded track whose local source is missing is un-preloaded and the replay
                // timer is enabled, so the replay can fetch it remotely. A track that is not
                // preloaded gets no retry.
                if (playingTrack != null && playingTrack.IsPreloaded())
                {
                    LogWriter.Error("MediaPlayer error, failed playing preloaded preview [" + error.sourceURL + "] Message[" +
                                    error.errorMessage + "], trying to recover by clearing and playing remotely");
                    playingTrack.UnPreload();
                    _replayCurrentTrackTimer.Enabled = true;
                }

                // The dialog depends on bShowMessageOnPlaybackErrors, read directly from
                // _appSettings, but the error is logged either way.
                if (_appSettings.bShowMessageOnPlaybackErrors)
                {
                    RaiseShowMessageEvent("Player Error", "Failed playing preview at " + error.sourceURL + "\n\nYou could try preloading the track but this is usually due to a corrupt or missing preview file.", 
                                          MessageType.Error, MessageButtons.Ok);
                }

                LogWriter.Error("MediaPlayer error, failed playing preview [" + error.sourceURL + "] Message[" +
                                error.errorMessage + "]");
            }
            else
            {
                if (_appSettings.bShowMessageOnPlaybackErrors)
                {
                    //for offline mode handle this particularly
                    if (error.errorCode == -1072885352 || error.errorCode == -1072885581)
                    {
                        RaiseShowMessageEvent("Player Error", error.errorMessage + ".\n\nYou must be connected to the internet to play remote previews.",
                                              MessageType.Error, MessageButtons.Ok);
                    }
                    else
                    {
                        RaiseShowMessageEvent("Player Error", "Error [" + error.errorCode + "]\n [" + error.errorMessage +
                                              "]\n\nIf this problem persists please contact support@vendor.example",
                                              MessageType.Error, MessageButtons.Ok);
                    }
                }

                LogWriter.Error("MediaPlayer error, ErrorCode[" + error.errorCode + "] Message[" + error.errorMessage +
                                "] URL[" + error.sourceURL + "]");
            }
            // Set for every error path, including the preloaded-recovery case, before the fast
            // listen check.
            _trackFailedToPlay = true;


            // if fast listen mode engaged then play next track
            if (_fastListenModeEnabled)
            {
                //get out of the middle of onStream_ActionChange and play the next track
                _playNextTrackTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Detaches both handlers first, so repeated calls never attach them twice. With
        /// playContinuously false nothing is reattached, so Ended no longer enables the play-next
        /// timer and Playing or position changes no longer reset the fast listen timer.
        /// </summary>
        public void SetContinuousPlay(MediaPlayer mediaPlayer, bool playContinuously)
        {
            mediaPlayer.RemovePlayStateChangeHandler();
            mediaPlayer.RemovePositionChangeHandler();
            if (playContinuously)
            {
                mediaPlayer.PlayStateChangedEvent +=MediaPlayerPlayStateChangeHandler;
                mediaPlayer.PositionChangedEvent += MediaPlayerPositionChangeHandler;
            }
        }
    }
}
