/*
 * Moves the playlist, shortlist and history of the older file storage into the database and
 * reports progress as it goes. MigrationRequired is true while any of the three legacy files still
 * exists. GetTotalMigrationSteps gives the total that the MigrationProgressEvent increments add up
 * to. MigrateStorage stores each list in batches of 50 and renames a file to .migrated only after
 * all of its batches have been stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// Moves the playlist, shortlist and history files of versions before the database into it, then
    /// retires the files (renamed to .migrated) so the migration runs once.
    /// </summary>
    public class StorageMigrator
    {
        /// <summary>
        /// The argument is the number of steps finished since the previous event, not a running
        /// total.
        /// </summary>
        public delegate void MigrationProgressEventHandler(int stepsCompleted);

        public event MigrationProgressEventHandler MigrationProgressEvent;

        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Items per store call: 120 tracks go in as batches of 50, 50 and 20, with one progress
        /// event after each batch.
        /// </summary>
        private const int BatchSize = 50;

        private readonly ConfigurationHelper _configHelper;
        private readonly DataAccessManager _dataAccessManager;
        private readonly TrackHistoryManager _trackHistoryManager;
        private readonly TrackListManager _playlistManager;
        private readonly TrackListManager _shortlistManager;

        public StorageMigrator(ConfigurationHelper configHelper, DataAccessManager dataAccessManager, TrackHistoryManager trackHistoryManager,
                               TrackListManager playlistManager, TrackListManager shortlistManager, DatasourceManager datasourceManager)
        {
            _configHelper = configHelper;
            _dataAccessManager = dataAccessManager;
            _trackHistoryManager = trackHistoryManager;
            _playlistManager = playlistManager;
            _shortlistManager = shortlistManager;
        }

        public bool MigrationRequired()
        {
            return LegacyFiles().Any(File.Exists);
        }

        /// <summary>
        /// One step per legacy track and history entry, plus one for retiring the files.
        /// </summary>
        public int GetTotalMigrationSteps()
        {
            // The final + 1 matches the RaiseProgress(1) at the end of MigrateStorage.
            return _playlistManager.GetLegacyTrackList().Count + _shortlistManager.GetLegacyTrackList().Count + _trackHistoryManager.GetLegacyTrackHistory().Count + 1;
        }

        public void MigrateStorage()
        {
            LogWriter.Info("Migrating legacy storage");
            MigrateTrackList(_playlistManager, TrackListType.Playlist, _configHelper.GetPlaylistStoragePath());
            MigrateTrackList(_shortlistManager, TrackListType.Shortlist, _configHelper.GetShortlistStoragePath());

            var history = _trackHistoryManager.GetLegacyTrackHistory().Values
                .Select(h => DataAccessManager.NewHistoryItem(new DLL_Track(h.Title, h.Artist, "", "", null, DateTime.MinValue, "", ""), h.DateListened))
                .ToList();
            if (Migrate(history, batch => _dataAccessManager.AddTrackHistoryItems(batch)))
            {
                RetireFile(_configHelper.GetTrackHistoryStoragePath());
            }
            // The closing step is reported even when a list failed, so progress still reaches the
            // total.
            RaiseProgress(1);
            LogWriter.Info("Legacy storage migrated");
        }

        private void MigrateTrackList(TrackListManager manager, TrackListType list, string storagePath)
        {
            if (Migrate(manager.GetLegacyTrackList().Values.ToList(), batch => _dataAccessManager.InsertTracks(batch, list, true)))
            {
                RetireFile(storagePath);
            }
        }

        /// <summary>
        /// Any exception stops the rest of this list and returns false, and nothing stored before
        /// it is undone here. The legacy file then stays in place, so MigrationRequired is true
        /// again on the next run.
        /// </summary>
        private bool Migrate<T>(List<T> items, Action<List<T>> store)
        {
            try
            {
                for (var start = 0; start < items.Count; start += BatchSize)
                {
                    var batch = items.Skip(start).Take(BatchSize).ToList();
                    store(batch);
                    RaiseProgress(batch.Count);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed migrating legacy storage"));
                return false;
            }
        }

        private static void RetireFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                var retiredPath = path + ".migrated";
                // An older .migrated file is removed first because File.Move fails when the
                // destination already exists.
                if (File.Exists(retiredPath))
                {
                    File.Delete(retiredPath);
                }
                File.Move(path, retiredPath);
                LogWriter.Info("Retired legacy file [" + path + "]");
            }
            catch (Exception ex)
            {
                // A failed rename is only logged; the file stays, so MigrationRequired still
                // returns true.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed retiring legacy file [" + path + "]"));
            }
        }

        private IEnumerable<string> LegacyFiles()
        {
            // Paths are read from the configuration on each call.
            return new[] { _configHelper.GetPlaylistStoragePath(), _configHelper.GetShortlistStoragePath(), _configHelper.GetTrackHistoryStoragePath() };
        }

        private void RaiseProgress(int stepsCompleted)
        {
            if (MigrationProgressEvent != null)
            {
                MigrationProgressEvent(stepsCompleted);
            }
        }
    }
}
