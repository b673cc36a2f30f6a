/*
 * Acts as the application's front layer over its managers: cover-art fetching, version and "what's
 * new" handling, storage migration, filters, datasource and genre preferences, playlist and
 * shortlist queries, fast-listen timing and update downloading. Most calls are passed straight to
 * _datasourceManager, _filterManager, _playlistManager, _shortlistManager or _storageMigrator, and
 * the results are surfaced to the GUI by raising events. _appSettings is the shared settings
 * object: many setters change it in memory, and only some paths call SaveApplicationSettings. Long
 * jobs report progress through _foregroundJobProgress and _foregoundJobProgressBarStep, which must
 * be set before the progress callbacks run. BackgroundJobManager.IsProcessing(true) keeps jobs
 * that need exclusive use from overlapping.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using APICommon.Common;
using Core.AutoSync;
using log4net;


namespace Core {
    public partial class ApplicationLogic
    {
        #region Content Downloading
        /// <summary>
        /// Returns the local path of the track's cover art, or null. It first makes sure the
        /// cover-art directory exists. It reuses any file already saved under the same base name
        /// with another extension, and only otherwise asks the datasource manager to download to
        /// outFile.
        /// </summary>
        public string DownloadCoverArt(DLL_Track track)
        {
            // Any exception shows an error message to the user, is logged and turns into a null
            // result, so callers only need to check for null.
            try
            {
                //Check output directory exists
                if (!Utils.EnsureDirectoryExists(_envSettings.CoverArtDirectory))
                {
                    return null;
                }

                //Construct output file path
                string outFile = Path.Combine(_envSettings.CoverArtDirectory, StringHelper.MakeCoverArtFilename(track));


                //Check whether file exists at path already
                string existingFilePath = Utils.FindCoverArtFileUsingDifferentExtentions(outFile);
                // The path found here may differ from outFile in its extension, which is why the
                // found path is returned rather than outFile.
                if (!String.IsNullOrEmpty(existingFilePath))
                {
                    return existingFilePath;
                }

                //Make request off to datasource to download the image
                return _datasourceManager.DownloadCoverArt(track, outFile);

            }
            catch (Exception ex)
            {
                RaiseShowMessageEvent("Error", "Failed downloading cover art", MessageType.Error, MessageButtons.Ok);
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed downloading cover art"));
                return null;
            }
        }

        /// <summary>
        /// Writes to the same file name that DownloadCoverArt would use, but it fetches from the
        /// caller's URL through ContentFetcher. There is no check for an existing file, so a
        /// download is attempted on every call.
        /// </summary>
        public string DownloadCoverArtFromURL(DLL_Track track, string overrideUrl)
        {

            try
            {
                //Check output directory exists
                if (!Utils.EnsureDirectoryExists(_envSettings.CoverArtDirectory))
                {
                    return null;
                }

                //Construct output file path
                string outFile = Path.Combine(_envSettings.CoverArtDirectory, StringHelper.MakeCoverArtFilename(track));

                //Download the image from the given URL
                return ContentFetcher.DownloadCoverArtFromURL(overrideUrl, outFile);

            }
            catch (Exception ex)
            {
                RaiseShowMessageEvent("Error", "Failed downloading cover art from specific URL", MessageType.Error, MessageButtons.Ok);
                // The URL goes only into the log entry; the message shown to the user stays
                // generic.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed downloading cover art from specific URL[" + overrideUrl + "]"));
                return null;
            }

        }

        #endregion


        #region App init/Utility
        public string GetWhatsNewText(bool hasApplicationRunBefore, bool checkVersion)
        {
            string whatsNewText = "";

            Version currentVersion = GetCodeVersion();
            LogWriter.Debug("Checking whether current version [" + currentVersion + "] is an update");
            // Because of short-circuiting, checkVersion false skips both the first-run test and
            // the version comparison.
            if (!checkVersion || hasApplicationRunBefore)
            {
                if (!checkVersion || _appSettings.LastActiveVersion == null || _appSettings.LastActiveVersion.Equals("") || currentVersion.CompareTo(StringHelper.ConvertVersionString(_appSettings.LastActiveVersion)) > 0)
                {
                    if (checkVersion)
                    {
                        LogWriter.Debug("Version is an update so trying to get what news text from file [" + ConfigurationHelper.WhatsNewFilePath + "]");
                    }

                    if (File.Exists(ConfigurationHelper.WhatsNewFilePath))
                    {
                        LogWriter.Debug("File exists so attempting to load");
                        whatsNewText = StringHelper.LoadFileIntoString(ConfigurationHelper.WhatsNewFilePath);
                    }
                    else
                    {
                        LogWriter.Debug("File DOESNT exist so skipping load");
                    }
                }
                else
                {
                    LogWriter.Debug("Version is NOT an update");
                }
            }
            else
            {
                LogWriter.Debug("Application hasn't been run before so cannot be an update");
            }

            //Store last version
            _appSettings.PreviousVersion = _appSettings.LastActiveVersion;
            _appSettings.LastActiveVersion = currentVersion.ToString();
            SaveApplicationSettings();

            return whatsNewText;
        }


        /// <summary>
        /// Returns the key last stored by SortTracklistsBy, or whatever the loaded settings held.
        /// </summary>
        public string GetCurrentTracklistSortKey()
        {
            return _appSettings.sSortKey;
        }



        #endregion


        #region Migrate storage

        public bool StorageMigrationRequired()
        {
            return _storageMigrator.MigrationRequired();
        }

        /// <summary>
        /// Starts the migration on a background job only when the job manager is idle. Otherwise it
        /// only logs, and the caller gets no sign that nothing started.
        /// </summary>
        public void StartBackgroundMigrateStorage()
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(new ThreadStart(MigrateStorage), "");
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }


        /// <summary>
        /// Runs on the background job thread. Progress is split evenly over the migrator's steps:
        /// with 4 steps, each completed step adds 25 through MigrateStorageProgressUpdate.
        /// </summary>
        private void MigrateStorage()
        {
            _foregoundJobProgressBarStep = (100.0 / _storageMigrator.GetTotalMigrationSteps());
            _storageMigrator.MigrateStorage();

            //Jobs done, clean up the bgworker
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();

            //The user may have changed providers, so reload everything
            _appSettings = _dataAccessManager.LoadApplicationSettings();
            _datasourceManager.ReloadLastFetchTimes();
            _datasourceManager.ReloadSupressedGenres();
            _datasourceManager.ReloadDatasourceSettings();
            _filterManager.ReloadFilters();
            LoadTrackListData();

            // Called with checkVersion true, so this also stamps the running version into the
            // settings and saves them.
            string whatsNewText = GetWhatsNewText(HasApplicationRunBefore(), true); //See if we need to show the what's new dialog
            if (!whatsNewText.Equals(""))
            {
                RaiseShowMessageEvent("What's new in this version", whatsNewText, MessageType.Information, MessageButtons.Ok);
            }
        }

        /// <summary>
        /// Replaces every filter with the given list. Unlike AddFilter, AddFilters, UpdateFilters
        /// and RemoveFilters, it does not persist; PersistFilters does that separately.
        /// </summary>
        public void SetFilters(List<DLL_Filter> filters)
        {
            _filterManager.RemoveFilters(true);
            _filterManager.AddFilters(filters, true);
        }

        internal FilterManager GetFilterManager()
        {
            return _filterManager;
        }

        public void PersistFilters()
        {
            _filterManager.Persist();
        }

        /// <summary>
        /// Compares the current filters with newFilters, matching on both Key and Value. Old
        /// filters with no match are removed, new ones with no match are added, and matched ones
        /// are passed to UpdateFilters. For example, old {A=1, B=2} and new {B=2, C=3} removes A=1,
        /// updates B=2 and adds C=3. Each of the three calls persists on its own, and removal
        /// happens before addition.
        /// </summary>
        public void RebuildFilters(List<DLL_Filter> newFilters)
        {
            List<DLL_Filter> filtersToRemove = new List<DLL_Filter>();
            List<DLL_Filter> filtersToUpdate = new List<DLL_Filter>();
            List<DLL_Filter> filtersToAdd = new List<DLL_Filter>();


            // A snapshot is taken so that both passes compare against the same filter set,
            // independent of the manager's own list.
            List<DLL_Filter> oldFilters = new List<DLL_Filter>(GetFilters());

            //Find old filters which dont exist in the new
            bool foundFilter;
            foreach (DLL_Filter oldFilter in oldFilters)
            {
                foundFilter = false;
                foreach (DLL_Filter newFilter in newFilters)
                {
                    if (newFilter.Key.Equals(oldFilter.Key) && newFilter.Value.Equals(oldFilter.Value))
                    {
                        foundFilter = true;
                        break;
                    }
                }

                if (!foundFilter)
                {
                    filtersToRemove.Add(oldFilter);
                }
            }


            //Find new filters which dont exist in the old
            foreach (DLL_Filter newFilter in newFilters)
            {
                foundFilter = false;
                foreach (DLL_Filter oldFilter in oldFilters)
                {
                    if (oldFilter.Key.Equals(newFilter.Key) && oldFilter.Value.Equals(newFilter.Value))
                    {
                        foundFilter = true;
                        break;
                    }
                }

                // A duplicate entry in newFilters is classified separately each time, so it can
                // land in filtersToAdd or filtersToUpdate more than once.
                if (!foundFilter)
                {
                    filtersToAdd.Add(newFilter);
                }
                else
                {
                    filtersToUpdate.Add(newFilter);
                }
            }


            if (filtersToRemove.Count > 0)
            {
                RemoveFilters(filtersToRemove);
            }

            if (filtersToUpdate.Count > 0)
            {
                UpdateFilters(filtersToUpdate);
            }

            if (filtersToAdd.Count > 0)
            {
                AddFilters(filtersToAdd);
            }

        }

        /// <summary>
        /// Called by the migrator as steps complete. The running total is truncated to an int for
        /// the bar: with a step of 33.33, two steps give 66.67, shown as 66.
        /// </summary>
        public void MigrateStorageProgressUpdate(int stepsCompleted)
        {
            _foregroundJobProgress += (_foregoundJobProgressBarStep * stepsCompleted);
            BackgroundJobManager.UpdateGUIForJobState("Migrating storage..", (int)_foregroundJobProgress, false);
        }
        #endregion

        #region Event Raisers
        /// <summary>
        /// The null check skips raising the event when no GUI handler is subscribed.
        /// </summary>
        internal void RaiseSearchTracksProgressEvent(int progress, int newTrackCount)
        {
            if (SearchTracksProgressEvent != null)
            {
                SearchTracksProgressEvent(progress, newTrackCount);
            }
        }


        /// <summary>
        /// Static, so the label handlers are shared by every instance rather than tied to this one.
        /// </summary>
        internal static void RaiseUpdateJobLabelEvent(string message)
        {
            if (_updateJobLabelHandlers != null)
            {
                _updateJobLabelHandlers(message);
            }
        }
        #endregion


        #region GUI Event Handling

        /// <summary>
        /// Each call adds the handlers again; binding twice makes each filter event reach the GUI
        /// twice.
        /// </summary>
        public void BindGUIFilterHandlers(FilterManager.FilterStartEventHandler filterStartHandler, FilterManager.FilterProgressEventHandler filterProgressHandler, FilterManager.FilterFinishedEventHandler filterFinishedHandler)
        {
            _filterManager.FilterStartEvent += filterStartHandler;
            _filterManager.FilterProgressEvent += filterProgressHandler;
            _filterManager.FilterFinishedEvent += filterFinishedHandler;
        }
        #endregion

        #region Settings Managment

        /// <summary>
        /// Returns the live settings object, so changes a caller makes to it affect this instance
        /// and are stored at the next SaveApplicationSettings.
        /// </summary>
        public DLL_Settings GetApplicationSettings()
        {
           return  _appSettings;
        }
        public List<DLL_Filter> GetFilters()
        {
            return _filterManager.GetFilters();
        }


        public void RemoveAllFilters()
        {
            _filterManager.RemoveFilters(true);
        }

        /// <summary>
        /// Each single or bulk filter change below is persisted right after the manager applies it.
        /// </summary>
        public void AddFilter(DLL_Filter filterToAdd)
        {
            _filterManager.AddFilter(filterToAdd, true);
            _filterManager.Persist();
        }

        public void AddFilters(List<DLL_Filter> filtersToAdd)
        {
            _filterManager.AddFilters(filtersToAdd, true);
            _filterManager.Persist();
        }

        public void UpdateFilters(List<DLL_Filter> filtersToUpdate)
        {
            _filterManager.UpdateFilters(filtersToUpdate, true);
            _filterManager.Persist();
        }

        public void RemoveFilters(List<DLL_Filter> filtersToRemove)
        {
            _filterManager.RemoveFilters(filtersToRemove, true);
            _filterManager.Persist();
        }

        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetSupressedGenresState()
        {
            return _datasourceManager.GetSupressedGenres();
        }

        /// <summary>
        /// Both maps are wrapped into one settings object, applied to the datasource manager, then
        /// recorded with AutoSyncManager so the change can be synced.
        /// </summary>
        public void SetDatasourceUserSettings(SerializableDictionary<string, SerializableDictionary<string, bool>> datasourceSettings, SerializableDictionary<string, SerializableDictionary<string, bool>> supressedGenresStates)
        {
            var settings = new DatasourceUserSettings
                {
                    DatasourceSettings = datasourceSettings,
                    SuppressedGenres = supressedGenresStates
                };
            _datasourceManager.SetDatasourceUserSettings(settings);

            AutoSyncManager.RecordDatasourceUserSettingsChanged(settings);
        }

        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetDatasourceSettings()
        {
            return _datasourceManager.GetDatasourceSettings();
        }

        // Return datasource names mapped to their labels
        public SortedDictionary<string, string> GetAvailableDatasourceNames()
        {
            // Keyed by datasource name in sorted order. Add throws ArgumentException if two
            // registered datasources return the same name.
            SortedDictionary<string, string> availableDatasources = new SortedDictionary<string, string>();
            List<TrackDatasource> registeredSources = _datasourceManager.GetRegisteredDatasourcesForGetLatest();

            foreach (TrackDatasource curDatasource in registeredSources)
            {
                availableDatasources.Add(curDatasource.GetName(), curDatasource.GetLabel());
            }

            return availableDatasources;
        }

        // Return sorted list of normalised genres available out of the given sources
        public List<string> GetAvailableGenresForSpecifiedDatasources(List<string> datasourceNames)
        {

            // Datasource names that are not registered are skipped without error. Only genre keys
            // are used, each reduced to its normalised key and kept once, so genres from different
            // sources that normalise alike appear a single time.
            List<string> genreList = new List<string>();
            TrackDatasource ds;
            string normalisedGenreName;

            foreach (string curSource in datasourceNames)
            {
                ds = _datasourceManager.GetRegisteredDatasourceByName(curSource);
                if (ds != null)
                {
                    foreach (KeyValuePair<string, string> genreKvp in ds.GetAllGenres())
                    {
                        normalisedGenreName = GenreManager.GetNormalisedGenreKey(genreKvp.Key);
                        if (!genreList.Contains(normalisedGenreName))
                        {
                            genreList.Add(normalisedGenreName);
                        }
                    }
                }
            }

            // Sorted with the default string comparer, so the list comes back in alphabetical
            // order whatever the source order was.
            genreList.Sort();

            return genreList;
        }

        /// <summary>
        /// Raw, non-normalised genre keys mapped to their values across every registered
        /// datasource. When two sources share a key, the value from the first source enumerated is
        /// kept.
        /// </summary>
        internal Dictionary<string, string> GetAvailableGenreDataForAllDatasources()
        {
            Dictionary<string, string> genreList = new Dictionary<string, string>();

            foreach (TrackDatasource ds in _datasourceManager.GetAllRegisteredDatasources())
            {
                if (ds != null)
                {
                    foreach (KeyValuePair<string,string> genreKvp in ds.GetAllGenres())
                    {
                        if (!genreList.ContainsKey(genreKvp.Key))
                        {
                            genreList.Add(genreKvp.Key, genreKvp.Value);
                        }
                    }
                }
            }

            return genreList;
        }


        /// <summary>
        /// A new dictionary is built on each call. "Month" is a fixed 30 days.
        /// </summary>
        public Dictionary<string, TimeSpan> GetInitialFetchTimespanOptions()
        {
            return new Dictionary<string, TimeSpan>
                                                          {
                                                              {"Day", new TimeSpan(1, 0, 0, 0)},
                                                              {"4 Days", new TimeSpan(4, 0, 0, 0)},
                                                              {"Week", new TimeSpan(7, 0, 0, 0)},
                                                              {"2 Weeks", new TimeSpan(14, 0, 0, 0)},
                                                              {"Month", new TimeSpan(30, 0, 0, 0)},
                                                          };
        }


        
        /// <summary>
        /// The values "lossy" and "lossless" are what SetPreferredMusicFormat receives; only
        /// "lossy" is tested there.
        /// </summary>
        public Dictionary<string, string> GetRecordingQualityOptions()
        {
            return new Dictionary<string, string>
                                                          {
                                                              {"Lossy (mp3)", "lossy"},
                                                              {"Lossless (aiff wav)", "lossless"},
                                                          };
        }

        #region Datasource Selection

        /// <summary>
        /// Turns the user's chosen datasources and genres into stored settings. A genre is left
        /// unsuppressed only when both its source is preferred and its denormalised name is
        /// preferred. For example, with preferred sources [X] and genres [house], X/house becomes
        /// false, X/techno true and Y/house true. Search and price-recheck use are then enabled
        /// only for preferred sources that support them. Both maps are saved together through
        /// SetDatasourceUserSettings.
        /// </summary>
        public void SetPreferredDatasourceGenres(List<string> preferredDatasourceNames, List<string> preferredGenreNames)
        {
            LogWriter.Debug("Setting PreferredDatasourceGenres");

            //Desnormalise genreNames - i.e translate into the actual genre names in the datasource
            preferredGenreNames = GenreManager.GetDenormalisedGenreList(preferredGenreNames);

            SerializableDictionary<string, SerializableDictionary<string, bool>> supressedGenres = _datasourceManager.GetSupressedGenres();

            //Supress every genre which is not preferred
            foreach (string curGenreSource in supressedGenres.Keys)
            {
                // The genre names are copied to an array first, so values are assigned through the
                // indexer without enumerating that same dictionary's key collection, which can
                // invalidate the enumerator.
                string[] allGenreNames = new string[supressedGenres[curGenreSource].Keys.Count];
                supressedGenres[curGenreSource].Keys.CopyTo(allGenreNames, 0);

                foreach (string curGenreName in allGenreNames)
                {
                    if (!preferredDatasourceNames.Contains(curGenreSource) ||
                        !preferredGenreNames.Contains(curGenreName))
                    {
                        supressedGenres[curGenreSource][curGenreName] = true;
                    }
                    else
                    {
                        supressedGenres[curGenreSource][curGenreName] = false;
                    }
                }

            }

            // This loop writes only into the inner per-datasource dictionaries, not into the outer
            // one it enumerates.
            SerializableDictionary<string, SerializableDictionary<string, bool>> datasourceSettings = _datasourceManager.GetDatasourceSettings();
            foreach (string curDatasourceName in datasourceSettings.Keys)
            {
                LogWriter.Error(string.Format("Setting  UseWhenSearching and UseWhenRecheckingPrices for [{0}]", curDatasourceName));
                TrackDatasource ds = _datasourceManager.GetRegisteredDatasourceByName(curDatasourceName);
                if (ds != null)
                {
                    if (!datasourceSettings.ContainsKey(curDatasourceName))
                    {
                        datasourceSettings[curDatasourceName] = new SerializableDictionary<string, bool>();
                    }
                    SerializableDictionary<string, bool> perDatasourceSettings = datasourceSettings[curDatasourceName];
                    // Each flag needs both the datasource's capability and the user's preference;
                    // a preferred source that cannot search still gets false.
                    perDatasourceSettings["UseWhenSearching"] = ds.CanSearch && preferredDatasourceNames.Contains(curDatasourceName);
                    perDatasourceSettings["UseWhenRecheckingPrices"] = ds.CanRecheckPrices && preferredDatasourceNames.Contains(curDatasourceName);
                }
                else
                {
                    LogWriter.Error(string.Format("Couldn't get datasource object for [{0}]", curDatasourceName));
                }
            }

            SetDatasourceUserSettings(datasourceSettings, supressedGenres);
        }

        /// <summary>
        /// Anything other than exactly "lossy", case-sensitive, counts as lossless. A null format
        /// throws, since Equals is called on it.
        /// </summary>
        public void SetPreferredMusicFormat(string format)
        {
            _appSettings.bPreferredFormatIsLossless = !(format.Equals("lossy"));
            SaveApplicationSettings();
        }

        /// <summary>
        /// The timespan is stored whole, but the datasource manager receives whole days truncated
        /// from it: 36 hours becomes 1 day. Last fetch times are cleared before the new day count
        /// is set, then the settings are saved.
        /// </summary>
        public void SetPreferredFetchTimespan(TimeSpan timespan)
        {
            _appSettings.DefaultFetchTimespan = timespan;
            int daysToFetch = (int)_appSettings.DefaultFetchTimespan.TotalDays;

            LogWriter.Debug("Setting initial fetch days to Days[" + daysToFetch + "]");



            //Cancel default fetch on current lists
            _datasourceManager.ClearLastFetchTimes();
            _datasourceManager.SetDefaultFetchDays(daysToFetch);


            SaveApplicationSettings();
        }
        #endregion

        #endregion

        #region Play list Management

        /// <summary>
        /// Stores a fresh skip count computed with the current settings. It does not change
        /// TrackSkipBufferValid.
        /// </summary>
        public void RecalculatePlaylistSkipBuffer()
        {
            _playlistManager.SetTrackSkipBufferCount(GetNumberOfTracksWhichWouldBeSkipped(_appSettings));
        }

        /// <summary>
        /// Counts playlist tracks from the cursor to the end that fast listen would skip. A track
        /// is skipped when it has the same artist as the one before it, or the same name apart from
        /// the mix, depending on which options are on. Skipped tracks become the new previous
        /// track, so a run is compared link by link. For example, with artist skipping only and
        /// [A:x, A:y, B:z] from the cursor: A:x is kept, A:y is skipped, B:z is kept, giving 1. If
        /// neither option is set, the outer loop never runs and the result is 0.
        /// </summary>
        private int GetNumberOfTracksWhichWouldBeSkipped(DLL_Settings appSettingsToUse)
        {
            int skipCount = 0;

            DLL_Track previousTrack = null;

            int trackPos = _playlistManager.GetCursorPosition();
            while ((appSettingsToUse.bMediaPlayerSkipMixesOfSameTrack || appSettingsToUse.bMediaPlayerSkipTracksBySameArtist) && trackPos < _playlistManager.GetTrackList().Count)
            {
                // On the first pass previousTrack is null, so both inner loops are passed over and
                // the track at the cursor is always kept.
                while (previousTrack != null && trackPos < _playlistManager.GetTrackList().Count && appSettingsToUse.bMediaPlayerSkipTracksBySameArtist && _playlistManager.GetTrackAtPosition(trackPos).Artist.Equals(previousTrack.Artist))
                {
                    previousTrack = _playlistManager.GetTrackAtPosition(trackPos);
                    ++trackPos;
                    ++skipCount;
                }
                while (previousTrack != null && trackPos < _playlistManager.GetTrackList().Count && appSettingsToUse.bMediaPlayerSkipMixesOfSameTrack && StringHelper.TrackNamesWithoutMixMatch(previousTrack, _playlistManager.GetTrackAtPosition(trackPos)))
                {
                    previousTrack = _playlistManager.GetTrackAtPosition(trackPos);
                    ++trackPos;
                    ++skipCount;
                }

                // The track that ended both inner runs is kept. It becomes the reference for the
                // next pass.
                previousTrack = _playlistManager.GetTrackAtPosition(trackPos);
                ++trackPos;
            }

            return skipCount;
        }

        /// <summary>
        /// Uses the live settings and allows the cached skip count.
        /// </summary>
        public string GetRemainingTimeString(bool fastListen)
        {
            return GetRemainingTimeString(fastListen, _appSettings, true);
        }

        /// <summary>
        /// Forces the next buffered GetRemainingTimeString call to recount the skippable tracks.
        /// </summary>
        public void InvalidateFastListenSkipCountBuffer()
        {
            _playlistManager.TrackSkipBufferValid = false;
        }

        /// <summary>
        /// Estimates remaining listening time as average track length times (unlistened tracks
        /// minus tracks fast listen would skip). Fast listen swaps in the fast-listen average and
        /// subtracts skips, either cached or counted now. For example, 30 s average, 130 unlistened
        /// and 10 skips gives 3600 s, shown as "~1 hrs 0 mins 0 secs". Days and hours appear only
        /// when non-zero; minutes and seconds always appear.
        /// </summary>
        public string GetRemainingTimeString(bool fastListen, DLL_Settings appSettingsToUse, bool usePlaylistSkipBuffer)
        {
            double averageTrackLength = _playlistManager.AverageNormalPreviewSeconds;
            if (fastListen)
            {
                averageTrackLength = GetAverageFastListenTrackLength(appSettingsToUse);
            }

            int skipCount = 0;
            if (fastListen && usePlaylistSkipBuffer)
            {
                if (!_playlistManager.TrackSkipBufferValid)
                {
                    _playlistManager.SetTrackSkipBufferCount(GetNumberOfTracksWhichWouldBeSkipped(appSettingsToUse));
                    _playlistManager.TrackSkipBufferValid = true;
                }
                skipCount = _playlistManager.GetTrackSkipBufferCount();
            }
            else if (fastListen)
            {
                skipCount = GetNumberOfTracksWhichWouldBeSkipped(appSettingsToUse);
            }

            // A stale cached skip count larger than the unlistened count makes this negative; the
            // check below handles that case.
            TimeSpan ts = TimeSpan.FromSeconds((averageTrackLength) * (GetPlaylistUnlistenedTrackCount() - skipCount));

            string resultString = "~";

            if (ts.Days > 0)
            {
                resultString += ts.Days + " days ";
            }
            if (ts.Hours > 0)
            {
                resultString += ts.Hours + " hrs ";
            }
            // A negative minute or second part is taken as a bad estimate. With the buffer in use
            // it is retried once with a freshly counted skip total; otherwise the fixed zero
            // string, without "~", is returned.
            if (ts.Minutes < 0 || ts.Seconds < 0)
            {
                // The retry passes false, so it counts skips directly and leaves the cached buffer
                // unchanged.
                if (usePlaylistSkipBuffer)
                {
                    //Try again, but recalculate the buffer
                    return GetRemainingTimeString(fastListen, appSettingsToUse, false);
                }
                else
                {

                    return "0 mins 0 secs";
                }

            }

            return resultString + ts.Minutes + " mins " + ts.Seconds + " secs";

        }


        /// <summary>
        /// Integer arithmetic: 90 / skip percent + 1 gives the number of preview stops per track,
        /// each lasting the preview seconds. For example, 20% and 10 s gives 90/20 = 4, plus 1 = 5,
        /// times 10 = 50 s. A skip percent of 0 throws DivideByZeroException.
        /// </summary>
        public int GetAverageFastListenTrackLength(DLL_Settings appSettingsToUse)
        {
            return (90 / appSettingsToUse.iFastPreviewSkipPercent + 1) * appSettingsToUse.iFastPreviewSeconds;

        }

        public bool HasApplicationRunBefore()
        {
            return _appSettings.bApplicationHasRunBefore;
        }

        /// <summary>
        /// This and the setters below change only the in-memory settings; nothing here calls
        /// SaveApplicationSettings.
        /// </summary>
        public void SetApplicationRunBefore(bool hasRun)
        {
            _appSettings.bApplicationHasRunBefore = hasRun;
        }

        public int GetPlayerButtonSkipAmount()
        {
            return _appSettings.iPlayerSkipPercent;
        }

        public void SetPlayerButtonSkipAmount(int skipPercent)
        {
            _appSettings.iPlayerSkipPercent = skipPercent;
        }

        public void SetFastListenSkipAmount(int skipPercent)
        {
            _appSettings.iFastPreviewSkipPercent = skipPercent;
        }


        public int GetFastListenSkipDelay()
        {
            return _appSettings.iFastPreviewSeconds;
        }

        public void SetFastListenSkipDelay(int delaySeconds)
        {
            _appSettings.iFastPreviewSeconds = delaySeconds;
        }

        /// <summary>
        /// These two options change which tracks GetNumberOfTracksWhichWouldBeSkipped counts. The
        /// cached skip count is not invalidated here; InvalidateFastListenSkipCountBuffer or
        /// RecalculatePlaylistSkipBuffer refreshes it.
        /// </summary>
        public void SetFastListenSkipTracksBySameArtist(bool doSkip)
        {
            _appSettings.bMediaPlayerSkipTracksBySameArtist = doSkip;
        }

        public void SetFastListenSkipMixesOfSameTrack(bool doSkip)
        {
            _appSettings.bMediaPlayerSkipMixesOfSameTrack = doSkip;
        }

        /// <summary>
        /// The two counts are summed, so a non-preloaded track present on both lists is counted
        /// once per list.
        /// </summary>
        public int GetTotalNonPreloadedTracks()
        {
            return _playlistManager.GetNonPreloadedTracks().Count + _shortlistManager.GetNonPreloadedTracks().Count;
        }

        public int GetPlaylistNonPreloadedTracksCount()
        {
            return _playlistManager.GetNonPreloadedTracks().Count;
        }

        public int GetShortlistNonPreloadedTracksCount()
        {
            return _shortlistManager.GetNonPreloadedTracks().Count;
        }

        /// <summary>
        /// The sort key and order go into the in-memory settings and the lists are reloaded to
        /// apply them; they are not saved here.
        /// </summary>
        public void SortTracklistsBy(string key, string order)
        {
            _appSettings.sSortKey = key;
            _appSettings.sSortOrder = order;
            LoadTrackListData();
        }

        public void ShowOnlyTracksOfTypeOnTracklists(string type)
        {
            LoadTrackListData();

        }

        /// <summary>
        /// The playlist-changed event is raised even when the manager returns no new tracks.
        /// </summary>
        public List<DLL_Track> AddOrUpdateTracksToPlaylist(List<DLL_Track> tracksToAdd, bool recordForAutoSync)
        {
            List<DLL_Track> newTracks = _playlistManager.AddTracksToList(tracksToAdd, recordForAutoSync);
            RaisePlaylistChangedEvent();
            return newTracks;

        }

        public List<DLL_Track> GetPlaylistArray()
        {
            return _playlistManager.GetTrackList();
        }

        public List<DLL_Track> GetShortlistArray()
        {
            return _shortlistManager.GetTrackList();
        }

        public DLL_Track GetCurrentPlaylistTrack()
        {
            return _playlistManager.GetPlayingTrack();
        }

        public int GetPlaylistCursor()
        {
            return _playlistManager.GetCursorPosition();
        }

        public DLL_Track GetCurrentShortlistTrack()
        {
            return _shortlistManager.GetPlayingTrack();
        }

        public int GetShortlistCursor()
        {
            return _shortlistManager.GetCursorPosition();
        }

        public List<int> GetPlaylistTrackItemsToRedraw()
        {
            return _playlistManager.GetTrackListItemsToRedraw();
        }

        public List<int> GetShortlistTrackItemsToRedraw()
        {
            return _shortlistManager.GetTrackListItemsToRedraw();
        }

        public string GetRemainingPlaylistTimeString()
        {
            return GetRemainingTimeString(IsFastListenEnabled());
        }

        public int GetPlaylistUnlistenedTrackCount()
        {
            return _playlistManager.GetUnlistenedCount();
        }

        public int GetPlaylistTrackCount()
        {
            return _playlistManager.GetTrackList().Count;
        }

        public int GetShortlistTrackCount()
        {
            return _shortlistManager.GetTrackList().Count;
        }

        public void ResetPlaylistCursor()
        {
            _playlistManager.ResetCursor();
        }

        /// <summary>
        /// Refused, returning false, while a background job runs. Playback is stopped and the
        /// cursor reset before listened tracks are removed. Preview files of removed tracks are
        /// then cleaned up, and the skip buffer is recounted from the reset cursor over the
        /// shortened list.
        /// </summary>
        public bool ClearListenedPlaylistTracks()
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                StopPlaylistPlaying();
                ResetPlaylistCursor();
                List<DLL_Track> removedTracks = _playlistManager.ClearListenedTracks();
                CleanupOldPreloads(removedTracks, TrackListType.Playlist);
                RecalculatePlaylistSkipBuffer();
                return true;
            }
            return false;
        }

        /// <summary>
        /// A preloaded preview file is deleted only when the other list does not still hold the
        /// track, since both lists can refer to the same track. Only UnauthorizedAccessException is
        /// caught and logged; any other exception ends the loop and propagates to the caller.
        /// </summary>
        private void CleanupOldPreloads(IEnumerable<DLL_Track> tracksToClean, TrackListType sourceTrackList)
        {
            foreach (DLL_Track curTrack in tracksToClean)
            {
                bool otherListHasTrack = sourceTrackList.Equals(TrackListType.Playlist)
                                              ? _shortlistManager.IsTrackInList(curTrack)
                                              : _playlistManager.IsTrackInList(curTrack);

                if (!otherListHasTrack)
                {
                    try
                    {
                        curTrack.CleanupPreloadedPreviewFile();
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        LogWriter.Error("Failed cleaning up preloaded preview file [" + curTrack.PreloadedPreviewURL + "] " + ErrorHandler.ExtractExceptionInfo(e));
                    }
                }
            }
        }

        /// <summary>
        /// A null track is ignored, so callers can pass the current track without checking it.
        /// </summary>
        public void MarkPlaylistTrackAsListened(DLL_Track trackToMark, bool recordForAutoSync)
        {
            if (trackToMark != null)
            {
                _playlistManager.MarkTrackListened(trackToMark, true,recordForAutoSync);
                RaiseTrackUpdatedEvent(trackToMark, TrackListType.Playlist);
            }
        }

        /// <summary>
        /// Goes through the list version, so a single track also raises the playlist-changed event
        /// and the notification, but only if it was listened.
        /// </summary>
        public void MarkPlaylistTrackAsNotListened(DLL_Track trackToMark, bool recordForAutoSync)
        {
            if (trackToMark != null)
            {
                MarkPlaylistTracksAsNotListened(new List<DLL_Track> { trackToMark }, recordForAutoSync);
            }
        }

        /// <summary>
        /// Receives a list of tracks and marks the ones that were listened as not listened.
        /// </summary>
        /// <param name="tracksToMark"></param>
        public void MarkPlaylistTracksAsNotListened(List<DLL_Track> tracksToMark, bool recordForAutoSync)
        {
            //Only bother if tracks:
            //1. Are not null
            //2. There are some in the collection
            if (tracksToMark != null && tracksToMark.Count > 0)
            {
                // Only tracks currently Listened are changed and counted. With 3 such tracks the
                // notification reads "3 tracks marked as not listened"; with none, no event or
                // notification is raised.
                int numberOfTracksChanged = 0;
                foreach (DLL_Track track in tracksToMark)
                {
                    if (track.Listened)
                    {
                        numberOfTracksChanged++;
                        _playlistManager.MarkTrackNotListened(track, true, recordForAutoSync);
                        RaiseTrackUpdatedEvent(track, TrackListType.Playlist);
                    }
                }

                if (numberOfTracksChanged > 0)
                {
                    RaisePlaylistChangedEvent();
                    RaiseShowNotificationMessageEvent(NotificationMessage.General,"" + numberOfTracksChanged + " tracks marked as not listened");
                }
            }
        }

        /// <summary>
        /// Runs on the caller's thread but uses the job manager's display for progress, and is
        /// refused while a job runs. The step is 100 / unlistened count: with 200 unlistened the
        /// step is 0.5, so a progress report of 50 tracks adds 25.
        /// </summary>
        public bool MarkAllPlaylistListened(bool recordForAutoSync)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.UpdateGUIForJobState("Marking playlist listened..", 0, false);

                _foregroundJobProgress = 0;
                _foregoundJobProgressBarStep = 100.0 / _playlistManager.GetUnlistenedCount();
                // The handler is attached only for the duration of the bulk mark, so other bulk
                // operations do not move this progress bar.
                _dataAccessManager.BulkOperationProgressEvent += MarkPlaylistListenedProgressUpdate;
                _playlistManager.MarkAllAsListened(recordForAutoSync);
                _dataAccessManager.BulkOperationProgressEvent -= MarkPlaylistListenedProgressUpdate;

                // Clears the label and bar once the bulk mark returns, before the playlist UI is
                // redrawn.
                BackgroundJobManager.UpdateGUIForJobState("", 0, false);

                RaiseRedrawPlaylistUIEvent();
                return true;
            }
            return false;
        }

        private void MarkPlaylistListenedProgressUpdate(int numberOfTracksAdded, string message)
        {
            _foregroundJobProgress += (_foregoundJobProgressBarStep * numberOfTracksAdded);
            BackgroundJobManager.UpdateGUIForJobState("Marking playlist listened..", (int)_foregroundJobProgress, false);
        }

        /// <summary>
        /// Stops playback before clearing, recounts the skip buffer for the now-empty list and
        /// always returns true. Unlike ClearListenedPlaylistTracks, it is not blocked by a running
        /// background job.
        /// </summary>
        public bool ClearPlaylist()
        {
            StopPlaylistPlaying();
            _playlistManager.Clear();
            RecalculatePlaylistSkipBuffer();
            if (TrackListClearedEvent != null)
            {
                TrackListClearedEvent(this, TrackListType.Playlist);
            }
            return true;
        }

        /// <summary>
        /// Does not touch playback or the skip buffer, which depend only on the playlist.
        /// </summary>
        public bool ClearShortlist()
        {
            _shortlistManager.Clear();
            if (TrackListClearedEvent != null)
            {
                TrackListClearedEvent(this, TrackListType.Shortlist);
            }
            return true;
        }

        public void StopPlaylistPlaying()
        {
            _playlistManager.StopPlaying();
        }

        public void PlayPlaylistFromCursor()
        {
            _playlistManager.PlayFromCursor();
        }

        public void BindPlaylistMediaPlayer(MediaPlayer mediaPlayer)
        {
            _playlistManager.SetPlayer(mediaPlayer);
        }

        public MediaPlayer GetPlaylistMediaPlayer()
        {
            return _playlistManager.GetPlayer();
        }

        public List<TrackDatasource> GetAllDatasources()
        {
            return _datasourceManager.GetAllRegisteredDatasources();
        }

        public List<TrackDatasource> GetFindFriendlyDatasources()
        {
            return _datasourceManager.GetFindFriendlyRegisteredDatasources();
        }
        #endregion

        #region Upgrading

        /// <summary>
        /// On failure the job is cleaned up here. On success the job is left as is and
        /// DownloadCompleteEvent is raised instead, provided a handler is attached.
        /// </summary>
        private void BackgroundDownloadUpdate()
        {
            if (!DownloadUpdate(UpdateManager.PackageUrl, _updateManager.UpdateTargetFileSystemPath))
            {
                BackgroundJobManager.CleanupJob();
            }
            else if (DownloadCompleteEvent != null)
            {
                DownloadCompleteEvent();
            }
        }

        /// <summary>
        /// Downloads targetPath from sourceUrl in two requests. The first response is read only for
        /// its ContentLength and closed at once. The second streams the body into the file in 80 KB
        /// chunks, reporting percent complete after each chunk. FileMode.Create overwrites any
        /// existing file. Any exception is logged and gives false; otherwise the result is true.
        /// </summary>
        private bool DownloadUpdate(string sourceUrl, string targetPath)
        {
            try
            {
                var uri = new Uri(sourceUrl);
                var fileRequest = (HttpWebRequest)HttpWebRequest.Create(uri);
                var response = (HttpWebResponse)fileRequest.GetResponse();
                response.Close();

                // ContentLength is -1 when the server sends no length, which the division below
                // treats as unknown.
                var fileLength = response.ContentLength;
                long bytesCompleted = 0;

                using (var client = new WebClient())
                using (Stream responseStream = client.OpenRead(new Uri(sourceUrl)))
                using (Stream outputFile = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {                   
                    byte[] buffer = new byte[81920];
                    int bytesRead;
                    while (responseStream != null && (bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        outputFile.Write(buffer, 0, bytesRead);
                        bytesCompleted += bytesRead;
                        // Truncated to a whole percent: 40,960 of 163,840 bytes gives 25. With an
                        // unknown length, 0 is reported throughout.
                        var completedDivLength = fileLength > 0 ? (double)bytesCompleted / fileLength : 0;
                        var percentComplete = (int)(completedDivLength * 100);
                        if (DownloadProgressEvent != null)
                        {
                            DownloadProgressEvent(percentComplete);
                        }
                    }
                    outputFile.Close();
                    if (responseStream != null)
                        responseStream.Close();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed downloading update"));
                return false;
            }
            return true;
        }


        #endregion

        #region TinyMediaPLayer stuff
        /// <summary>
        /// The timer and the flag are always set together, so IsFastListenEnabled matches whether
        /// the timer runs.
        /// </summary>
        public void EnableFastListen(bool enabled)
        {

            _fastListenTimer.Enabled = enabled;
            _fastListenModeEnabled = enabled;
        }

        public bool IsFastListenEnabled()
        {
            return _fastListenModeEnabled;
        }

        /// <summary>
        /// The timer interval is in milliseconds.
        /// </summary>
        public void UpdateFastListenInterval(double interval)
        {
            _fastListenTimer.Interval = interval;
        }

        public void EnablePlayNextTrackTimer(bool enabled)
        {
            _playNextTrackTimer.Enabled = enabled;
        }

        /// <summary>
        /// Does nothing when fast listen is off, so it cannot stop a timer the user has not
        /// enabled.
        /// </summary>
        public void StopFastListenTimer()
        {
            if (_fastListenModeEnabled)
            {
                _fastListenTimer.Stop();
            }
        }

        /// <summary>
        /// Stopping and starting restarts the countdown, so the next fast-listen skip comes a full
        /// interval from now.
        /// </summary>
        public void ResetFastListenTimer()
        {
            if (_fastListenModeEnabled)
            {
                _fastListenTimer.Stop();
                _fastListenTimer.Start();
            }
        }

        /// <summary>
        /// The timer is stopped during the skip and started again afterwards, so the next interval
        /// is measured from when SkipCurrentTrack returns. Each tick moves the track forward by the
        /// configured fast-preview percent.
        /// </summary>
        private void FastListenTimerTick(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Go forwards

            _fastListenTimer.Stop();
            SkipCurrentTrack(_appSettings.iFastPreviewSkipPercent);
            _fastListenTimer.Start();
        }

        /// <summary>
        /// The event is raised only when a handler is attached; moving to the next track is left to
        /// that handler.
        /// </summary>
        private void PlayNextTrackTimerTick(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (PlayNextTrackEvent != null)
            {
                PlayNextTrackEvent();
            }
        }

    }
        #endregion


}
