/*
 * Records local changes to the playlist, shortlist, datasource settings and fetch times in a
 * stored queue, and exchanges them over HTTP with other installations of the same profile. The
 * Record methods build an AutoSyncChange, and Enqueue appends it to the queue, which is loaded and
 * saved through the DataAccessManager under QueueLock. PollChanges, guarded by _pollInProgress,
 * first uploads the queue as one serialised AutoSyncBatch and trims what was sent. It then
 * downloads batches and applies each change from other instances through ApplicationLogic.
 * Initialise must run first, since Dam and PollChanges dereference _appLogic, and
 * _applyingRemoteChanges stops applied changes from being recorded and sent back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using APICommon;
using APICommon.Common;

namespace Core.AutoSync
{
    /// <summary>
    /// One recorded change to the lists or the datasource settings, sent to this profile's other installations.
    /// </summary>
    public class AutoSyncChange
    {
        /// <summary>
        /// ApplyChange loops over Tracks for every change type, so the empty list default lets
        /// custom and settings changes pass through that loop without a null check.
        /// </summary>
        public AutoSyncChange()
        {
            ChangeType = "";
            Tracks = new List<DLL_Track>();
            Text = "";
        }

        public string ChangeType { get; set; }
        /// <summary>
        /// Enqueue stamps this with local time, and Cleanup compares it against QueueKeepDays to
        /// drop old entries.
        /// </summary>
        public DateTime Recorded { get; set; }
        /// <summary>
        /// ApplyChange uses the shortlist manager only when this is Shortlist, and the playlist
        /// manager for any other value.
        /// </summary>
        public TrackListType ListType { get; set; }
        public List<DLL_Track> Tracks { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Only set on DatasourceUserSettings changes, and ApplyChange skips the change when it is
        /// null.
        /// </summary>
        public DatasourceUserSettings DatasourceUserSettings { get; set; }
        public SerializableDictionary<string, DateTime> LastFetchTimes { get; set; }
    }

    /// <summary>
    /// The changes one installation sends in one poll.
    /// </summary>
    public class AutoSyncBatch
    {
        public AutoSyncBatch()
        {
            SenderInstanceId = "";
            Changes = new List<AutoSyncChange>();
        }

        /// <summary>
        /// ReceiveChanges compares this with the local instance id and skips any batch that it
        /// matches, so an installation never reapplies its own changes.
        /// </summary>
        public string SenderInstanceId { get; set; }
        public List<AutoSyncChange> Changes { get; set; }
    }

    /// <summary>
    /// Keeps installations of one profile in step through the vendor's server: each poll sends the changes recorded
    /// here and applies the changes the other installations sent.
    /// </summary>
    public static class AutoSyncManager
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raised only by PollChanges, which raises Finished only when Started was raised, and
        /// Error only for the first of a run of failed polls.
        /// </summary>
        public delegate void AutoSyncPollStartedEventHandler();
        public delegate void AutoSyncPollFinishedEventHandler();
        public delegate void AutoSyncPollErrorEventHandler(string message);

        public static event AutoSyncPollStartedEventHandler AutoSyncPollStarted;
        public static event AutoSyncPollFinishedEventHandler AutoSyncPollFinished;
        public static event AutoSyncPollErrorEventHandler AutoSyncPollError;

        /// <summary>
        /// These strings are written into the serialised batches and matched by the switch in
        /// ApplyChange on the receiving side, so renaming one would stop other installations from
        /// recognising that change.
        /// </summary>
        private const string TracksAdded = "TracksAdded";
        private const string TracksRemoved = "TracksRemoved";
        private const string TracksMarkedListened = "TracksMarkedListened";
        private const string TracksMarkedNotListened = "TracksMarkedNotListened";
        private const string TracksUpdated = "TracksUpdated";
        private const string CustomEvent = "Custom";
        private const string DatasourceUserSettingsChanged = "DatasourceUserSettings";
        private const string LastFetchTimesChanged = "LastFetchTimes";
        /// <summary>
        /// These two are values of Text inside a Custom change, not change types of their own.
        /// </summary>
        private const string SendAllDataRequest = "SendAllData";
        private const string MarkAllListenedEvent = "MarkAllListened";
        /// <summary>
        /// Sent as the Max query value when catch-up is off, and replaced by 0 when it is on.
        /// </summary>
        private const int BatchesPerPoll = 20;
        private const int QueueKeepDays = 30;

        /// <summary>
        /// QueueLock serialises each load, modify and save of the stored queue. PollLock only
        /// guards the check and set of _pollInProgress.
        /// </summary>
        private static readonly object QueueLock = new object();
        private static readonly object PollLock = new object();
        private static ApplicationLogic _appLogic;
        private static bool _pollInProgress;
        private static bool _catchup;
        /// <summary>
        /// While true, Record drops every change, so the list edits made by ApplyChange are not
        /// queued and echoed back to the server.
        /// </summary>
        private static bool _applyingRemoteChanges;
        /// <summary>
        /// Keeps repeated failures from raising AutoSyncPollError each time: the first failure
        /// raises it, later ones are only logged until a successful poll clears the flag.
        /// </summary>
        private static bool _lastPollFailed;

        /// <summary>
        /// Read from the application's current settings object.
        /// </summary>
        public static bool AutoSyncActive
        {
            get { return _appLogic != null && _appLogic.GetApplicationSettings().AutoSyncActive; }
        }

        /// <summary>
        /// Stores the controller, through which every other member reaches the settings, the list
        /// managers and storage.
        /// </summary>
        public static void Initialise(ApplicationLogic appLogic, DLL_Settings appSettings, IEnvironmentSettings environmentSettings)
        {
            _appLogic = appLogic;
        }

        /// <summary>
        /// Drops the local queue when AutoSync is off, and changes too old to be worth sending.
        /// </summary>
        public static void Cleanup()
        {
            // When AutoSync is off, everything is dropped. Otherwise only changes from the last 30
            // days are kept, so a change recorded 31 days ago goes. The queue is saved only when
            // the count changed, so an unchanged queue is not rewritten.
            lock (QueueLock)
            {
                var queue = Dam.LoadAutoSyncQueue();
                var kept = AutoSyncActive ? queue.Where(c => c.Recorded > DateTime.Now.AddDays(-QueueKeepDays)).ToList() : new List<AutoSyncChange>();
                if (kept.Count != queue.Count)
                {
                    Dam.SaveAutoSyncQueue(kept);
                }
            }
        }

        public static bool PollInProgress()
        {
            return _pollInProgress;
        }

        public static bool CatchupIsOn()
        {
            return _catchup;
        }

        /// <summary>
        /// With catch-up on, a poll takes every waiting batch instead of a few.
        /// </summary>
        public static void Catchup(bool catchupOn)
        {
            _catchup = catchupOn;
        }

        public static void ClearLocalQueue()
        {
            lock (QueueLock)
            {
                Dam.SaveAutoSyncQueue(new List<AutoSyncChange>());
            }
        }

        /// <summary>
        /// Asks the other installations to send everything they have.
        /// </summary>
        public static void SendGetDataFromAnotherDeviceRequest()
        {
            // Calls Enqueue directly rather than Record, so the request is queued even when
            // AutoSync is off or remote changes are being applied.
            Enqueue(new AutoSyncChange { ChangeType = CustomEvent, Text = SendAllDataRequest });
        }

        /// <summary>
        /// Also bypasses Record. Each new List copies the manager's current items, so later edits
        /// to the lists do not change what is queued.
        /// </summary>
        public static void CollectDataToSendToOtherDevices(DatasourceManager datasourceManager, TrackListManager playlistManager, TrackListManager shortlistManager)
        {
            Enqueue(new AutoSyncChange { ChangeType = TracksAdded, ListType = TrackListType.Playlist, Tracks = new List<DLL_Track>(playlistManager.GetTrackList()) });
            Enqueue(new AutoSyncChange { ChangeType = TracksAdded, ListType = TrackListType.Shortlist, Tracks = new List<DLL_Track>(shortlistManager.GetTrackList()) });
            Enqueue(new AutoSyncChange
                {
                    ChangeType = DatasourceUserSettingsChanged,
                    DatasourceUserSettings = new DatasourceUserSettings { DatasourceSettings = datasourceManager.GetDatasourceSettings(), SuppressedGenres = datasourceManager.GetSupressedGenres() }
                });
            Enqueue(new AutoSyncChange { ChangeType = LastFetchTimesChanged, LastFetchTimes = datasourceManager.GetLastFetchTimes() });
        }

        /// <summary>
        /// Every Record method goes through Record, so nothing is queued while AutoSync is off or
        /// remote changes are being applied.
        /// </summary>
        public static void RecordTrackAddedToList(DLL_Track track, TrackListType listType)
        {
            Record(new AutoSyncChange { ChangeType = TracksAdded, ListType = listType, Tracks = new List<DLL_Track> { track } });
        }

        public static void RecordTracksAddedToList(List<DLL_Track> tracks, TrackListType listType)
        {
            Record(new AutoSyncChange { ChangeType = TracksAdded, ListType = listType, Tracks = new List<DLL_Track>(tracks) });
        }

        public static void RecordTrackRemovedFromList(DLL_Track track, TrackListType listType)
        {
            Record(new AutoSyncChange { ChangeType = TracksRemoved, ListType = listType, Tracks = new List<DLL_Track> { track } });
        }

        public static void RecordTrackMarkedListened(DLL_Track track)
        {
            // Listened marks always carry Playlist, so the receiving side looks the track up in
            // its playlist.
            Record(new AutoSyncChange { ChangeType = TracksMarkedListened, ListType = TrackListType.Playlist, Tracks = new List<DLL_Track> { track } });
        }

        public static void RecordTrackMarkedNotListened(DLL_Track track)
        {
            Record(new AutoSyncChange { ChangeType = TracksMarkedNotListened, ListType = TrackListType.Playlist, Tracks = new List<DLL_Track> { track } });
        }

        public static void RecordTracksUpdatedInList(List<DLL_Track> tracks, TrackListType listType)
        {
            Record(new AutoSyncChange { ChangeType = TracksUpdated, ListType = listType, Tracks = new List<DLL_Track>(tracks) });
        }

        public static void RecordCustomEvent(string eventName)
        {
            Record(new AutoSyncChange { ChangeType = CustomEvent, Text = eventName });
        }

        public static void RecordDatasourceUserSettingsChanged(DatasourceUserSettings settings)
        {
            Record(new AutoSyncChange { ChangeType = DatasourceUserSettingsChanged, DatasourceUserSettings = settings });
        }

        public static void RecordLastFetchTimesChanged(SerializableDictionary<string, DateTime> lastFetchTimes)
        {
            Record(new AutoSyncChange { ChangeType = LastFetchTimesChanged, LastFetchTimes = lastFetchTimes });
        }

        /// <summary>
        /// Sends the local queue and applies what the other installations sent. A poll that is already running
        /// makes this call return at once.
        /// </summary>
        public static void PollChanges(int playlistFreeSlots, int shortlistFreeSlots, bool listsShowView)
        {
            // The check and set happen under one lock, so two callers cannot both start a poll,
            // and the second one returns without waiting or raising events.
            lock (PollLock)
            {
                if (_pollInProgress)
                {
                    return;
                }
                _pollInProgress = true;
            }

            // Records whether AutoSyncPollStarted was raised, so that the finally block pairs it
            // with AutoSyncPollFinished.
            bool started = false;
            try
            {
                var settings = _appLogic.GetApplicationSettings();
                // Returning here still runs the finally block, which clears _pollInProgress
                // without raising Finished.
                if (!settings.AutoSyncActive || settings.ProfileId < 0)
                {
                    return;
                }

                started = true;
                if (AutoSyncPollStarted != null)
                {
                    AutoSyncPollStarted();
                }

                // Sending happens before receiving, so local changes reach the server even when
                // receiving is skipped or fails.
                SendQueue(settings);

                // Changes are not applied while the lists show a view, they wait on the server.
                if (!listsShowView)
                {
                    ReceiveChanges(settings, playlistFreeSlots, shortlistFreeSlots);
                }
                // Only reached on success, so the next failure raises AutoSyncPollError again.
                _lastPollFailed = false;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "AutoSync poll failed"));
                if (!_lastPollFailed && AutoSyncPollError != null)
                {
                    AutoSyncPollError("AutoSync could not reach the server: " + VendorHttp.DescribeFailure(ex));
                }
                _lastPollFailed = true;
            }
            finally
            {
                // Cleared in finally so that an exception cannot leave every later poll returning
                // at once.
                _pollInProgress = false;
                if (started && AutoSyncPollFinished != null)
                {
                    AutoSyncPollFinished();
                }
            }
        }

        private static DataAccessManager Dam
        {
            // Looks up the data access manager on every use instead of caching it.
            get { return _appLogic.GetDataAccessManager(); }
        }

        private static void Record(AutoSyncChange change)
        {
            if (AutoSyncActive && !_applyingRemoteChanges)
            {
                Enqueue(change);
            }
        }

        private static void Enqueue(AutoSyncChange change)
        {
            change.Recorded = DateTime.Now;
            lock (QueueLock)
            {
                // Each change loads, appends to and saves the whole stored queue, and the lock
                // stops two recorders from overwriting each other's append.
                var queue = Dam.LoadAutoSyncQueue();
                queue.Add(change);
                Dam.SaveAutoSyncQueue(queue);
            }
        }

        private static string ProfileQuery(DLL_Settings settings)
        {
            return VendorHttp.BuildQuery("ProfileId", settings.ProfileId.ToString(), "InstanceId", settings.ApplicationInstanceId);
        }

        private static void SendQueue(DLL_Settings settings)
        {
            List<AutoSyncChange> queue;
            lock (QueueLock)
            {
                // Takes a snapshot under the lock and uploads outside it, so recording is not
                // blocked while the network call runs.
                queue = Dam.LoadAutoSyncQueue();
            }
            if (queue.Count == 0)
            {
                return;
            }

            var batchXml = SerializerHelper.SerializeToXml(new AutoSyncBatch { SenderInstanceId = settings.ApplicationInstanceId, Changes = queue });
            // Throwing sends control to the catch in PollChanges, and the queue stays stored for
            // the next poll.
            if (batchXml == null)
            {
                throw new InvalidOperationException("AutoSync changes could not be serialised");
            }
            // If the POST throws, the removal below never runs, and the same changes are sent
            // again next poll.
            VendorHttp.PostBytes(VendorHttp.ApiBaseUrl + "AutoSync/Send?" + ProfileQuery(settings), System.Text.Encoding.UTF8.GetBytes(batchXml), "text/xml; charset=utf-8");
            LogWriter.Info("AutoSync sent [" + queue.Count + "] changes");

            lock (QueueLock)
            {
                // Reloads because changes may have been appended during the upload, and those sit
                // after the sent ones. For example, with 5 sent and 2 added meanwhile, 7 are
                // loaded, the first 5 are removed, and 2 remain. Math.Min keeps RemoveRange in
                // range if the queue was cleared or trimmed in the meantime.
                var current = Dam.LoadAutoSyncQueue();
                current.RemoveRange(0, Math.Min(queue.Count, current.Count));
                Dam.SaveAutoSyncQueue(current);
            }
        }

        private static void ReceiveChanges(DLL_Settings settings, int playlistFreeSlots, int shortlistFreeSlots)
        {
            var response = VendorHttp.GetString(VendorHttp.ApiBaseUrl + "AutoSync/Receive?" + ProfileQuery(settings) + "&Max=" + (_catchup ? 0 : BatchesPerPoll));
            // The response root holds Batch elements, and the text of each is itself a serialised
            // AutoSyncBatch.
            var batches = XDocument.Parse(response).Root.Elements("Batch").Select(b => b.Value).ToList();
            if (batches.Count == 0)
            {
                return;
            }

            LogWriter.Info("AutoSync received [" + batches.Count + "] batches");
            // Reset in finally, so a batch that fails to deserialise cannot leave recording
            // switched off.
            _applyingRemoteChanges = true;
            try
            {
                foreach (var batchXml in batches)
                {
                    var batch = SerializerHelper.DeserializeFromXml<AutoSyncBatch>(batchXml);
                    if (batch.SenderInstanceId == settings.ApplicationInstanceId)
                    {
                        continue;
                    }
                    foreach (var change in batch.Changes)
                    {
                        // The slot counts are passed by ref, so they shrink across every change in
                        // this receive. With 3 free playlist slots, a first change that adds 2
                        // leaves room for only 1 in the next.
                        ApplyChange(change, ref playlistFreeSlots, ref shortlistFreeSlots);
                    }
                }
            }
            finally
            {
                _applyingRemoteChanges = false;
            }
        }

        private static void ApplyChange(AutoSyncChange change, ref int playlistFreeSlots, ref int shortlistFreeSlots)
        {
            // Every received track is unpreloaded before any change type is applied.
            foreach (var track in change.Tracks)
            {
                // A preload is a file on the sending machine.
                track.UnPreload();
            }

            var listManager = change.ListType == TrackListType.Shortlist ? _appLogic.GetShortlistManager() : _appLogic.GetPlaylistManager();
            switch (change.ChangeType)
            {
                case TracksAdded:
                    if (change.ListType == TrackListType.Shortlist)
                    {
                        // Shortlist tracks are added one at a time, and the count drops only when
                        // LikePlaylistTrack returns true. The loop stops once no slots remain.
                        foreach (var track in change.Tracks.Where(t => !listManager.IsTrackInList(t)))
                        {
                            if (shortlistFreeSlots <= 0)
                            {
                                break;
                            }
                            if (_appLogic.LikePlaylistTrack(track, false))
                            {
                                shortlistFreeSlots--;
                            }
                        }
                    }
                    else
                    {
                        // New tracks are capped at the free slots, with Math.Max turning a
                        // negative count into 0. Tracks already listed are always passed on. For
                        // example, 5 received tracks with 2 already listed and 1 free slot give 1
                        // new plus 2 existing, so 3 are sent to AddOrUpdateTracksToPlaylist.
                        var newTracks = change.Tracks.Where(t => !listManager.IsTrackInList(t)).Take(Math.Max(0, playlistFreeSlots)).ToList();
                        var existing = change.Tracks.Where(listManager.IsTrackInList).ToList();
                        var toAdd = newTracks.Concat(existing).ToList();
                        if (toAdd.Count > 0)
                        {
                            var added = _appLogic.AddOrUpdateTracksToPlaylist(toAdd, false);
                            playlistFreeSlots -= added.Count;
                            if (added.Count > 0)
                            {
                                _appLogic.RaiseTracksAddedToPlaylistEvent(added);
                            }
                        }
                    }
                    break;
                case TracksRemoved:
                    // Received tracks are first matched to the local list items, and tracks with
                    // no match are skipped. ToList finishes the matching before the removals
                    // change the list.
                    foreach (var track in change.Tracks.Select(listManager.GetTrackListItemThatMatches).Where(t => t != null).ToList())
                    {
                        if (change.ListType == TrackListType.Shortlist)
                        {
                            _appLogic.DoRemoveTrackFromShortlist(track, false);
                        }
                        else
                        {
                            _appLogic.RemoveTrackFromPlaylist(track, false, false);
                        }
                    }
                    break;
                case TracksMarkedListened:
                case TracksMarkedNotListened:
                    foreach (var track in change.Tracks.Select(listManager.GetTrackListItemThatMatches).Where(t => t != null).ToList())
                    {
                        if (change.ChangeType == TracksMarkedListened)
                        {
                            _appLogic.MarkPlaylistTrackAsListened(track, false);
                        }
                        else
                        {
                            _appLogic.MarkPlaylistTrackAsNotListened(track, false);
                        }
                    }
                    break;
                case TracksUpdated:
                    foreach (var received in change.Tracks)
                    {
                        var track = listManager.GetTrackListItemThatMatches(received);
                        if (track == null)
                        {
                            continue;
                        }
                        // Prices are merged with AddPrice rather than replaced, and the cover
                        // changes only when a non-empty URL was received. The track is then saved
                        // and the update event raised.
                        foreach (var price in received.Prices)
                        {
                            track.AddPrice(price);
                        }
                        if (!string.IsNullOrEmpty(received.CoverURL))
                        {
                            track.CoverURL = received.CoverURL;
                        }
                        Dam.UpdateTrackInList(track, change.ListType, "AutoSync");
                        _appLogic.RaiseTrackUpdatedEvent(track, change.ListType);
                    }
                    break;
                case CustomEvent:
                    if (change.Text == MarkAllListenedEvent)
                    {
                        _appLogic.MarkAllPlaylistListened(false);
                    }
                    else if (change.Text == SendAllDataRequest)
                    {
                        // The flag is cleared around this call, so anything it records through
                        // Record is queued rather than dropped. It is then set again for the
                        // changes that remain in this receive.
                        _applyingRemoteChanges = false;
                        _appLogic.SendAllAutoSyncDataToOtherDevices();
                        _applyingRemoteChanges = true;
                    }
                    break;
                case DatasourceUserSettingsChanged:
                    if (change.DatasourceUserSettings != null)
                    {
                        // The received settings replace the current ones as a whole.
                        _appLogic.GetDatasourceManager().SetDatasourceUserSettings(change.DatasourceUserSettings);
                    }
                    break;
                case LastFetchTimesChanged:
                    if (change.LastFetchTimes != null)
                    {
                        var lastFetchTimes = _appLogic.GetDatasourceManager().GetLastFetchTimes();
                        // Keeps the later time for each key and adds keys that are not present. A
                        // local 10:00 against a received 12:00 becomes 12:00, while a received
                        // 09:00 is ignored. The result is written into the dictionary that
                        // GetLastFetchTimes returned, and then Persist is called.
                        foreach (var pair in change.LastFetchTimes.Where(p => !lastFetchTimes.ContainsKey(p.Key) || lastFetchTimes[p.Key] < p.Value))
                        {
                            lastFetchTimes[pair.Key] = pair.Value;
                        }
                        _appLogic.GetDatasourceManager().Persist();
                    }
                    break;
            }
        }
    }
}
