/*
 * Creates the schema and prepares every fixed statement in the constructor; each later call runs a
 * prepared statement by its key, with a parameter dictionary built by Params. Track rows keep
 * sortable columns beside the whole serialized track in TrackData; ReadTrack rebuilds a track from
 * TrackData and then overlays Listened and DateTimeAdded from their columns. LoadTrackList returns
 * nothing: it delivers tracks through TracksLoadedToTracklistEvent in batches of BatchSize. Dates
 * are stored as fixed-width invariant text, so text order equals time order, and the history
 * sorting and the cutoff deletion rely on this. Failures are logged and reported through -1, null
 * or false return values rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;

namespace Core
{
    /// <summary>
    /// Everything the application keeps, in one SQLite file: the track lists, the track history, the
    /// settings, the datasource configurations and the other managers' state (whole objects as XML text).
    /// Every call is serialized by one lock; events are raised outside it, on the calling thread.
    /// </summary>
    public class DataAccessManager
    {
        public delegate void TracksLoadedToTracklistEventHandler(List<DLL_Track> tracks, TrackListType list);
        public delegate void BulkOperationProgressEventHandler(int itemsProcessed, string message);

        /// <summary>
        /// Handlers receive a new list per batch, so keeping the reference is allowed; a list with
        /// no readable tracks raises nothing.
        /// </summary>
        public event TracksLoadedToTracklistEventHandler TracksLoadedToTracklistEvent;
        /// <summary>
        /// Handlers receive the size of the batch just finished, so a running total must be summed
        /// by the handler.
        /// </summary>
        public event BulkOperationProgressEventHandler BulkOperationProgressEvent;

        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Used both as the transaction size in RunInBatches and as the number of tracks per
        /// TracksLoadedToTracklistEvent call.
        /// </summary>
        private const int BatchSize = 50;
        /// <summary>
        /// Fixed width with no fraction or time zone, so text comparison matches time order. Times
        /// within the same second store the same text, and milliseconds are lost on the round trip.
        /// </summary>
        private const string DbDateFormat = "yyyy'-'MM'-'dd HH':'mm':'ss";
        /// <summary>
        /// The column order must match the order of the value parameters in InsertTrack.
        /// </summary>
        private const string TrackColumns = "ListType, TrackKey, Title, Artist, PublishingLabel, Genres, ReleaseDate, DateTimeAdded, Listened, AvailableAsTrack, AvailableAsStem, TrackData";
        /// <summary>
        /// Only these names are ever written into the LoadTrackList SQL; any other sort key falls
        /// back to DateTimeAdded.
        /// </summary>
        private static readonly string[] SortColumns = { "Title", "Artist", "PublishingLabel", "Genres", "ReleaseDate", "DateTimeAdded" };

        /// <summary>
        /// "if not exists" lets the constructor run on every start against an existing file. unique
        /// (ListType, TrackKey) lets a track appear once per list but in both lists, and lets
        /// "insert or replace" overwrite its row. The unique TrackKey in TrackHistory makes "insert
        /// or ignore" keep the first date recorded for a track.
        /// </summary>
        private static readonly string[] Schema =
        {
            "create table if not exists TrackList (Id integer primary key autoincrement, ListType text not null, TrackKey text not null, " +
            "Title text, Artist text, PublishingLabel text, Genres text, ReleaseDate text, DateTimeAdded text, Listened boolean not null default 0, " +
            "AvailableAsTrack boolean not null default 1, AvailableAsStem boolean not null default 0, TrackData text, unique (ListType, TrackKey));",
            "create table if not exists TrackHistory (Id integer primary key autoincrement, TrackKey text not null unique, Artist text, Title text, DateAdded text not null);",
            "create index if not exists TrackHistoryDateAdded on TrackHistory (DateAdded);",
            "create table if not exists TrackDatasourceConfig (Name text primary key, ConfigurationVersion integer, Data text);",
            "create table if not exists StoredObject (Name text primary key, Data text, DateSaved text);"
        };

        /// <summary>
        /// The keys are the names later passed to Execute, RunInBatches and the scalar and table
        /// calls. All of them are prepared once by the constructor.
        /// </summary>
        private static readonly Dictionary<string, string> Statements = new Dictionary<string, string>
        {
            { "TrackListCount", "select count(*) from TrackList where ListType = @ListType;" },
            { "InsertTrack", "insert or replace into TrackList (" + TrackColumns + ") values (@ListType, @TrackKey, @Title, @Artist, @PublishingLabel, @Genres, @ReleaseDate, @DateTimeAdded, @Listened, @AvailableAsTrack, @AvailableAsStem, @TrackData);" },
            { "UpdateTrack", "update TrackList set Title = @Title, Artist = @Artist, PublishingLabel = @PublishingLabel, Genres = @Genres, ReleaseDate = @ReleaseDate, Listened = @Listened, " +
                             "AvailableAsTrack = @AvailableAsTrack, AvailableAsStem = @AvailableAsStem, TrackData = @TrackData where ListType = @ListType and TrackKey = @TrackKey;" },
            { "DeleteTrack", "delete from TrackList where ListType = @ListType and TrackKey = @TrackKey;" },
            { "ClearTrackList", "delete from TrackList where ListType = @ListType;" },
            { "DeleteListenedTracks", "delete from TrackList where ListType = @ListType and Listened = 1;" },
            { "MarkAllListened", "update TrackList set Listened = 1 where ListType = @ListType;" },
            { "HistoryCount", "select count(*) from TrackHistory;" },
            { "OldestHistory", "select DateAdded from TrackHistory order by DateAdded limit 1;" },
            { "InsertHistory", "insert or ignore into TrackHistory (TrackKey, Artist, Title, DateAdded) values (@TrackKey, @Artist, @Title, @DateAdded);" },
            { "LoadHistory", "select TrackKey, Artist, Title, DateAdded from TrackHistory order by DateAdded, Id;" },
            { "HistoryId", "select Id from TrackHistory where TrackKey = @TrackKey;" },
            { "DeleteHistoryById", "delete from TrackHistory where Id = @Id;" },
            { "CleanUpHistory", "delete from TrackHistory where DateAdded < @Cutoff;" },
            { "LoadDatasourceConfig", "select Data from TrackDatasourceConfig where Name = @Name;" },
            { "SaveDatasourceConfig", "insert or replace into TrackDatasourceConfig (Name, ConfigurationVersion, Data) values (@Name, @ConfigurationVersion, @Data);" },
            { "LoadObject", "select Data from StoredObject where Name = @Name;" },
            { "SaveObject", "insert or replace into StoredObject (Name, Data, DateSaved) values (@Name, @Data, @DateSaved);" },
            { "DeleteObject", "delete from StoredObject where Name = @Name;" }
        };

        private readonly DatabaseManager _db;
        private readonly object _lock = new object();
        /// <summary>
        /// Holds the fixed keys plus each LoadTrackList key once it has been built. With 6 sort
        /// columns, 2 directions and 3 distinct MusicFileTypes values, at most 36 such keys are
        /// added.
        /// </summary>
        private readonly HashSet<string> _preparedKeys = new HashSet<string>();

        public DataAccessManager(string dbFilePath)
        {
            LogWriter.Info("Opening database [" + dbFilePath + "]");
            _db = new DatabaseManager(dbFilePath);
            lock (_lock)
            {
                // The tables must exist before statements that use them can be prepared, so the
                // schema runs first.
                foreach (var sql in Schema)
                {
                    _db.ExecuteNonQuery(sql);
                }
                foreach (var statement in Statements)
                {
                    Prepare(statement.Key, statement.Value);
                }
            }
        }

        #region Settings

        public DLL_Settings LoadApplicationSettings()
        {
            // Both stored and default settings go through LockedAppSettingManager.ParseAppSettings
            // before they are returned.
            var settings = LoadObject<DLL_Settings>("ApplicationSettings") ?? new DLL_Settings();
            return LockedAppSettingManager.ParseAppSettings(settings);
        }

        public void SaveApplicationSettings(DLL_Settings settings)
        {
            SaveObject("ApplicationSettings", settings);
        }

        #endregion

        #region Track lists

        public int GetTrackListCount(string listName)
        {
            lock (_lock)
            {
                // The name must be the same text ListName produces ("Playlist" or "Shortlist");
                // other text matches no rows and gives 0, as does an unparsable result.
                return ToInt(_db.ExecutePreparedScalar("TrackListCount", Params("ListType", listName)));
            }
        }

        public void LoadTrackList(TrackListType list, string sortKey, string sortOrder)
        {
            LoadTrackList(list, sortKey, sortOrder, MusicFileTypes.All);
        }

        /// <summary>
        /// Reads the list in the given order (restricted to tracks or stems when asked) and hands it
        /// to TracksLoadedToTracklistEvent in batches.
        /// </summary>
        public void LoadTrackList(TrackListType list, string sortKey, string sortOrder, MusicFileTypes typesToLoad)
        {
            // Case is ignored when matching the sort key, and an unknown or null key sorts by
            // DateTimeAdded. Any order other than "desc" is ascending.
            var column = SortColumns.FirstOrDefault(c => c.Equals(sortKey, StringComparison.OrdinalIgnoreCase)) ?? "DateTimeAdded";
            var direction = "desc".Equals(sortOrder, StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
            var typeCondition = typesToLoad == MusicFileTypes.JustTracks ? " and AvailableAsTrack = 1"
                : typesToLoad == MusicFileTypes.JustStems ? " and AvailableAsStem = 1" : "";
            // For ("artist", "DESC", JustStems) the key is "LoadTrackList_Artist_desc_2". The
            // statement filters on AvailableAsStem = 1 and orders by Artist collate nocase desc,
            // then Id desc, so equal names keep a stable order.
            var key = "LoadTrackList_" + column + "_" + direction + "_" + (int)typesToLoad;

            DataTable rows;
            lock (_lock)
            {
                Prepare(key, "select Listened, DateTimeAdded, TrackData from TrackList where ListType = @ListType" + typeCondition +
                             " order by " + column + " collate nocase " + direction + ", Id " + direction + ";");
                // Rows are read under the lock, but tracks are deserialized and handed out after
                // it is released.
                rows = _db.GetPreparedDataTable(key, Params("ListType", ListName(list)));
            }
            LogWriter.Debug("Loading [" + rows.Rows.Count + "] tracks to [" + ListName(list) + "] sorted by [" + column + " " + direction + "]");

            var batch = new List<DLL_Track>();
            foreach (DataRow row in rows.Rows)
            {
                var track = ReadTrack(row);
                if (track == null)
                {
                    // A row whose TrackData is empty or no longer deserializes is skipped, so a
                    // batch can hold fewer tracks than the list has rows.
                    continue;
                }
                batch.Add(track);
                // With 120 readable rows the event fires three times, with 50, 50 and 20 tracks.
                if (batch.Count == BatchSize)
                {
                    RaiseTracksLoaded(batch, list);
                    batch = new List<DLL_Track>();
                }
            }
            if (batch.Count > 0)
            {
                RaiseTracksLoaded(batch, list);
            }
        }

        public void AddTrackToList(DLL_Track track, TrackListType list)
        {
            AddTracksToList(new List<DLL_Track> { track }, list);
        }

        public void AddTracksToList(List<DLL_Track> tracks, TrackListType list)
        {
            InsertTracks(tracks, list, false);
        }

        /// <summary>
        /// Inserts (or replaces) rows; the time added is now, or the track's own when keepDateAdded.
        /// </summary>
        internal void InsertTracks(IList<DLL_Track> tracks, TrackListType list, bool keepDateAdded)
        {
            // One timestamp is used for the whole call, so tracks added together share the same
            // DateTimeAdded and then sort by Id.
            var now = DateTime.Now;
            RunInBatches(tracks, "InsertTrack", t =>
            {
                var parameters = TrackParams(t, list);
                // Re-adding a track already in the list replaces its row, and without
                // keepDateAdded this resets its time added to now.
                parameters["DateTimeAdded"] = ToDbDate(keepDateAdded ? t.DateTimeAdded : now);
                return parameters;
            });
        }

        public void UpdateTrackInList(DLL_Track track, TrackListType list, string reason)
        {
            LogWriter.Debug("Updating track [" + track.Artist + " - " + track.Title + "] in [" + ListName(list) + "] for [" + reason + "]");
            UpdateTracksInList(new List<DLL_Track> { track }, list);
        }

        public void UpdateTracksInList(List<DLL_Track> tracks, TrackListType list)
        {
            // DateTimeAdded is left unchanged. A track not in the list matches no row and is
            // skipped without an error.
            RunInBatches(tracks, "UpdateTrack", t => TrackParams(t, list));
        }

        public void RemoveTrackFromList(DLL_Track track, TrackListType list)
        {
            // The key is built with the same TrackComparisonManager call that InsertTracks uses,
            // so it finds the row stored for that track.
            Execute("DeleteTrack", Params("ListType", ListName(list), "TrackKey", TrackComparisonManager.BuildComparisonTrackKey(track)));
        }

        public void ClearTrackList(TrackListType list)
        {
            Execute("ClearTrackList", Params("ListType", ListName(list)));
        }

        public void RemoveListenedTracksFromPlaylist()
        {
            Execute("DeleteListenedTracks", Params("ListType", ListName(TrackListType.Playlist)));
        }

        public void MarkAllPlaylistTracksListened()
        {
            // Only the Listened column changes here and TrackData is left stale; ReadTrack takes
            // Listened from the column for this reason.
            Execute("MarkAllListened", Params("ListType", ListName(TrackListType.Playlist)));
        }

        #endregion

        #region Track history

        public int GetTrackHistoryCount()
        {
            lock (_lock)
            {
                return ToInt(_db.ExecutePreparedScalar("HistoryCount", Params()));
            }
        }

        /// <summary>
        /// The entry added first, or null when the history is empty.
        /// </summary>
        public TrackHistoryItem GetOldestHistoryTrack()
        {
            string oldest;
            lock (_lock)
            {
                oldest = _db.ExecutePreparedScalar("OldestHistory", Params());
            }
            // Only DateAdded is filled in; an empty scalar result is read as an empty history.
            return oldest == "" ? null : new TrackHistoryItem { DateAdded = FromDbDate(oldest) };
        }

        public bool AddTrackToHistory(DLL_Track track)
        {
            // True also when the track is already in the history: "insert or ignore" then changes
            // no rows, giving 0 rather than -1. False only when the statement fails.
            return Execute("InsertHistory", HistoryParams(NewHistoryItem(track, DateTime.Now))) >= 0;
        }

        /// <summary>
        /// Adds the tracks to the history, raising BulkOperationProgressEvent after each batch.
        /// </summary>
        public void AddTracksToHistory(List<DLL_Track> tracks)
        {
            var now = DateTime.Now;
            // Every track gets the same date; tracks already in the history keep their first date.
            RunInBatches(tracks.Select(t => NewHistoryItem(t, now)).ToList(), "InsertHistory", HistoryParams, "Adding tracks to history");
        }

        /// <summary>
        /// Adds entries that are not yet in the history, each with its own date.
        /// </summary>
        public void AddTrackHistoryItems(List<TrackHistoryItem> items)
        {
            // Passes no progress message, so no progress event is raised.
            RunInBatches(items, "InsertHistory", HistoryParams);
        }

        /// <summary>
        /// Every history entry, oldest first.
        /// </summary>
        public List<TrackHistoryItem> LoadTrackHistory()
        {
            DataTable rows;
            lock (_lock)
            {
                rows = _db.GetPreparedDataTable("LoadHistory", Params());
            }
            // Entries with the same DateAdded come in insertion order, because LoadHistory also
            // orders by Id.
            return rows.Rows.Cast<DataRow>().Select(r => new TrackHistoryItem
            {
                TrackKey = DatabaseManager.SafeCastToString(r["TrackKey"]),
                Artist = DatabaseManager.SafeCastToString(r["Artist"]),
                Title = DatabaseManager.SafeCastToString(r["Title"]),
                DateAdded = FromDbDate(DatabaseManager.SafeCastToString(r["DateAdded"]))
            }).ToList();
        }

        internal static TrackHistoryItem NewHistoryItem(DLL_Track track, DateTime dateAdded)
        {
            return new TrackHistoryItem { TrackKey = TrackComparisonManager.BuildComparisonTrackKey(track), Artist = track.Artist, Title = track.Title, DateAdded = dateAdded };
        }

        /// <summary>
        /// The id of the track's history entry, or -1 when it is not in the history.
        /// </summary>
        public int GetTrackHistoryId(DLL_Track track)
        {
            string id;
            lock (_lock)
            {
                id = _db.ExecutePreparedScalar("HistoryId", Params("TrackKey", TrackComparisonManager.BuildComparisonTrackKey(track)));
            }
            // An empty result means no entry with that key; an unparsable one gives 0.
            return id == "" ? -1 : ToInt(id);
        }

        public bool RemoveTrackFromHistoryById(int id)
        {
            // True only when a row was actually deleted.
            return Execute("DeleteHistoryById", Params("Id", id)) > 0;
        }

        public bool TrackInHistory(DLL_Track track)
        {
            return GetTrackHistoryId(track) > -1;
        }

        public void CleanUpTrackHistory(DateTime cutoff)
        {
            // Compares text dates; the fixed format makes this a time comparison, removing entries
            // strictly before the cutoff.
            var removed = Execute("CleanUpHistory", Params("Cutoff", ToDbDate(cutoff)));
            LogWriter.Info("Removed [" + removed + "] history entries added before [" + cutoff + "]");
        }

        #endregion

        #region Datasource configurations

        /// <summary>
        /// The stored configuration of that name, or null when none is stored or it no longer reads.
        /// </summary>
        public TrackDatasourceConfig LoadTrackDatasourceConfig(string name)
        {
            string data;
            lock (_lock)
            {
                data = _db.ExecutePreparedScalar("LoadDatasourceConfig", Params("Name", name));
            }
            return Deserialize<TrackDatasourceConfig>(data);
        }

        public void SaveTrackDatasourceConfig(TrackDatasourceConfig config)
        {
            // A configuration that fails to serialize is logged and not written, so the stored
            // version stays unchanged. Name is the primary key, so saving under an existing name
            // replaces it.
            var data = Serialize(config);
            if (data != null)
            {
                Execute("SaveDatasourceConfig", Params("Name", config.Name, "ConfigurationVersion", config.ConfigurationVersion, "Data", data));
            }
        }

        #endregion

        #region Other managers' state

        public SerializableDictionary<string, DateTime> LoadDatasourceLastFetchTimes()
        {
            return LoadObject<SerializableDictionary<string, DateTime>>("DatasourceLastFetchTimes") ?? new SerializableDictionary<string, DateTime>();
        }

        public void SaveDatasourceLastFetchTimes(SerializableDictionary<string, DateTime> lastFetchTimes)
        {
            SaveObject("DatasourceLastFetchTimes", lastFetchTimes);
        }

        public DatasourceUserSettings LoadDatasourceUserSettings()
        {
            // Unlike the list loaders, this returns null when nothing is stored, and so does
            // LoadFacebookAccountState.
            return LoadObject<DatasourceUserSettings>("DatasourceUserSettings");
        }

        public void SaveDatasourceUserSettings(DatasourceUserSettings settings)
        {
            SaveObject("DatasourceUserSettings", settings);
        }

        public List<DLL_Filter> LoadFilters()
        {
            return LoadObject<List<DLL_Filter>>("Filters") ?? new List<DLL_Filter>();
        }

        public void SaveFilters(List<DLL_Filter> filters)
        {
            SaveObject("Filters", filters);
        }

        public APICommon.ActionTracking.UserActionCollection LoadUserActions()
        {
            return LoadObject<APICommon.ActionTracking.UserActionCollection>("UserActions") ?? new APICommon.ActionTracking.UserActionCollection();
        }

        public void SaveUserActions(APICommon.ActionTracking.UserActionCollection actions)
        {
            SaveObject("UserActions", actions);
        }

        public List<APICommon.InAppMessaging.InAppMessage> LoadInAppMessages()
        {
            return LoadObject<List<APICommon.InAppMessaging.InAppMessage>>("InAppMessages") ?? new List<APICommon.InAppMessaging.InAppMessage>();
        }

        public void SaveInAppMessages(List<APICommon.InAppMessaging.InAppMessage> messages)
        {
            SaveObject("InAppMessages", messages);
        }

        public FacebookAccountState LoadFacebookAccountState()
        {
            return LoadObject<FacebookAccountState>("FacebookAccountState");
        }

        public void SaveFacebookAccountState(FacebookAccountState state)
        {
            SaveObject("FacebookAccountState", state);
        }

        public List<AutoSync.AutoSyncChange> LoadAutoSyncQueue()
        {
            return LoadObject<List<AutoSync.AutoSyncChange>>("AutoSyncQueue") ?? new List<AutoSync.AutoSyncChange>();
        }

        public void SaveAutoSyncQueue(List<AutoSync.AutoSyncChange> queue)
        {
            SaveObject("AutoSyncQueue", queue);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The object stored under that name, or null when nothing (readable) is stored.
        /// </summary>
        private T LoadObject<T>(string name) where T : class
        {
            string data;
            lock (_lock)
            {
                data = _db.ExecutePreparedScalar("LoadObject", Params("Name", name));
            }
            return Deserialize<T>(data);
        }

        /// <summary>
        /// Stores the object under that name, replacing what was there; null removes it.
        /// </summary>
        private void SaveObject<T>(string name, T value) where T : class
        {
            if (value == null)
            {
                Execute("DeleteObject", Params("Name", name));
                return;
            }
            var data = Serialize(value);
            if (data != null)
            {
                Execute("SaveObject", Params("Name", name, "Data", data, "DateSaved", ToDbDate(DateTime.Now)));
            }
        }

        private static string Serialize<T>(T value)
        {
            try
            {
                // A failure is logged and gives null, which makes callers skip the write.
                return SerializerHelper.SerializeToXml(value);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed serializing [" + typeof(T) + "]"));
                return null;
            }
        }

        private static T Deserialize<T>(string data) where T : class
        {
            // Empty data returns null without logging, so "nothing stored" is not reported as an
            // error.
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }
            try
            {
                return SerializerHelper.DeserializeFromXml<T>(data);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed reading stored [" + typeof(T) + "]"));
                return null;
            }
        }

        private DLL_Track ReadTrack(DataRow row)
        {
            var track = Deserialize<DLL_Track>(DatabaseManager.SafeCastToString(row["TrackData"]));
            if (track != null)
            {
                // The columns override the values in TrackData: MarkAllListened changes only the
                // column, and the date in TrackData is the track's own date, not the time it was
                // inserted.
                track.Listened = DatabaseManager.SafeCastToBoolean(row["Listened"]);
                track.DateTimeAdded = FromDbDate(DatabaseManager.SafeCastToString(row["DateTimeAdded"]));
            }
            return track;
        }

        private static Dictionary<string, object> TrackParams(DLL_Track track, TrackListType list)
        {
            return Params("ListType", ListName(list),
                          "TrackKey", TrackComparisonManager.BuildComparisonTrackKey(track),
                          "Title", track.Title,
                          "Artist", track.Artist,
                          "PublishingLabel", track.PublishingLabel,
                          "Genres", string.Join(", ", track.Genres),
                          "ReleaseDate", ToDbDate(track.ReleaseDate),
                          "Listened", track.Listened ? 1 : 0,
                          "AvailableAsTrack", track.AvailableAsTrack ? 1 : 0,
                          "AvailableAsStem", track.AvailableAsStem ? 1 : 0,
                          "TrackData", Serialize(track));
        }

        private static Dictionary<string, object> HistoryParams(TrackHistoryItem item)
        {
            return Params("TrackKey", item.TrackKey, "Artist", item.Artist, "Title", item.Title, "DateAdded", ToDbDate(item.DateAdded));
        }

        /// <summary>
        /// Runs the statement for every item, one transaction per batch; after each batch the
        /// progress message (when given) goes out through BulkOperationProgressEvent.
        /// </summary>
        private void RunInBatches<T>(IList<T> items, string statementKey, Func<T, Dictionary<string, object>> buildParameters, string progressMessage = null)
        {
            // 120 items run as three transactions of 50, 50 and 20. The lock is taken per batch,
            // so other calls can run between batches.
            for (var start = 0; start < items.Count; start += BatchSize)
            {
                var batch = items.Skip(start).Take(BatchSize).ToList();
                lock (_lock)
                {
                    _db.StartTransaction();
                    try
                    {
                        foreach (var item in batch)
                        {
                            _db.ExecutePreparedNonQuery(statementKey, buildParameters(item));
                        }
                        if (!_db.CommitTransaction())
                        {
                            LogWriter.Error("Failed committing [" + statementKey + "] for [" + batch.Count + "] items");
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error on any item rolls back its whole batch, but later batches still
                        // run.
                        _db.RollbackTransaction();
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed running [" + statementKey + "]"));
                    }
                }
                // The progress event is raised even after a failed batch, with the number of items
                // attempted.
                if (progressMessage != null && BulkOperationProgressEvent != null)
                {
                    BulkOperationProgressEvent(batch.Count, progressMessage);
                }
            }
        }

        /// <summary>
        /// Runs one statement; the rows it changed, or -1 when it failed.
        /// </summary>
        private int Execute(string statementKey, Dictionary<string, object> parameters)
        {
            lock (_lock)
            {
                try
                {
                    return _db.ExecutePreparedNonQuery(statementKey, parameters);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed running [" + statementKey + "]"));
                    // Callers read -1 as failure; AddTrackToHistory and RemoveTrackFromHistoryById
                    // depend on it.
                    return -1;
                }
            }
        }

        private void Prepare(string key, string sql)
        {
            // HashSet.Add returns false for a key already present, so each key is prepared once.
            if (_preparedKeys.Add(key))
            {
                _db.PrepareStatement(key, sql);
            }
        }

        private void RaiseTracksLoaded(List<DLL_Track> tracks, TrackListType list)
        {
            if (TracksLoadedToTracklistEvent != null)
            {
                TracksLoadedToTracklistEvent(tracks, list);
            }
        }

        private static Dictionary<string, object> Params(params object[] namesAndValues)
        {
            var parameters = new Dictionary<string, object>();
            // Reads name/value pairs: Params("Id", 5) gives {Id: 5}. A trailing name without a
            // value is ignored, and a repeated name keeps its last value.
            for (var i = 0; i + 1 < namesAndValues.Length; i += 2)
            {
                parameters[(string)namesAndValues[i]] = namesAndValues[i + 1];
            }
            return parameters;
        }

        /// <summary>
        /// The stored list name: the same text GetTrackListCount is called with (enum aliases make
        /// TrackListType.ToString() unreliable).
        /// </summary>
        private static string ListName(TrackListType list)
        {
            return list == TrackListType.Playlist ? "Playlist" : list == TrackListType.Shortlist ? "Shortlist" : "None";
        }

        private static string ToDbDate(DateTime date)
        {
            return date.ToString(DbDateFormat, CultureInfo.InvariantCulture);
        }

        private static DateTime FromDbDate(string text)
        {
            DateTime date;
            // Text that does not match the format, including null, gives DateTime.MinValue.
            return DateTime.TryParseExact(text, DbDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : DateTime.MinValue;
        }

        private static int ToInt(string text)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        #endregion
    }
}
