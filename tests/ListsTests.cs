/*
 * Tests TrackListManager's playlist logic with real storage. Each test instance gets a new temp
 * folder holding the configuration path, the database, the history and the preload folder.
 * RecordingPlayer takes the place of the media player, so tests can read the URL and play state
 * the manager set. Fill adds tracks through the manager and returns its list, and Stored reads the
 * playlist back from the database to show what was written. BackgroundJobManager and
 * ApplicationLogic.MaxTracklistItems are static, and the constructor sets the limit back to 100
 * for each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.TrackDatasourceConfiguration;
using Xunit;

namespace LantaRel.Tests
{
    /// <summary>
    /// The playlist as ApplicationLogic builds it (real DataAccessManager, history and datasources on a temporary
    /// folder, previews from the stand-in), driven through a recording player; filters and background jobs.
    /// </summary>
    public class ListsTests
    {
        private readonly string _folder;
        private readonly DataAccessManager _dam;
        private readonly TrackHistoryManager _history;
        private readonly RecordingPlayer _player = new RecordingPlayer();
        private readonly TrackListManager _playlist;
        private readonly List<string> _notices = new List<string>();

        public ListsTests()
        {
            // Reads StandInHost.Server so the shared server exists before any datasource or
            // preview is used.
            StandInHost.Server.ToString();
            _folder = StandInHost.NewTempFolder();
            // The configuration path is static and is set before ConfigurationHelper is created,
            // so the helper made next works under this test's folder.
            ConfigurationHelper.SetConfigurationPath(_folder);
            ConfigurationHelper configHelper = new ConfigurationHelper();
            _dam = new DataAccessManager(Path.Combine(_folder, "trackhunter.s3db"));
            // Settings come from the fresh database and pass through ValidateSettings before the
            // datasources are built with them.
            DLL_Settings settings = _dam.LoadApplicationSettings();
            settings.ValidateSettings();
            TrackDatasourceConfigFactory.Initialise(_dam);
            DatasourceManager datasources = new DatasourceManager(TrackDatasourceConfigFactory.CreateDatasourceList(settings, new Version(1, 0, 0, 0)), _dam, settings);
            _history = new TrackHistoryManager(configHelper, _dam);
            // The manager gets the recording player, the history and a "preload" subfolder for
            // downloaded previews.
            _playlist = new TrackListManager(configHelper, _player, _history, configHelper.GetPlaylistStoragePath(), TrackListType.Playlist, datasources, _dam, Path.Combine(_folder, "preload"));
            _playlist.NotificationMessageEvent += (type, message) => _notices.Add(message);
            // The limit is static, and one test below lowers it, so it is reset here for every
            // test.
            ApplicationLogic.MaxTracklistItems = 100;
        }

        private static DLL_Track Track(int id, string artist, string title, string label)
        {
            // The id goes into both the preview URL and the source URL. Two calls with the same
            // arguments build tracks that the list merges as duplicates, which the limit test
            // relies on.
            DLL_Track track = new DLL_Track(title, artist, "", label, new[] { "House" }, DateTime.Today, "http://previews.trackitdown.net/" + id + ".mp3", "");
            track.AddPrice("TrackItDown", "USD", 1.49);
            track.AddSource("TrackItDown", "http://www.trackitdown.net/track/" + id);
            return track;
        }

        private List<DLL_Track> Stored()
        {
            List<DLL_Track> stored = new List<DLL_Track>();
            // LoadTrackList delivers its rows through TracksLoadedToTracklistEvent. A handler is
            // attached only for this load and detached afterwards, giving the rows in ascending
            // DateTimeAdded order.
            DataAccessManager.TracksLoadedToTracklistEventHandler collect = (tracks, list) => stored.AddRange(tracks);
            _dam.TracksLoadedToTracklistEvent += collect;
            _dam.LoadTrackList(TrackListType.Playlist, "DateTimeAdded", "asc");
            _dam.TracksLoadedToTracklistEvent -= collect;
            return stored;
        }

        private static string Titles(IEnumerable<DLL_Track> tracks)
        {
            return string.Join(",", tracks.Select(t => t.Title).OrderBy(t => t));
        }

        private List<DLL_Track> Fill(params DLL_Track[] tracks)
        {
            _playlist.AddTracksToList(tracks.ToList(), true);
            // The manager's own list comes back in the order the tracks were given, which the
            // tests index into.
            return _playlist.GetTrackList();
        }

        [Fact]
        public void AddingTracksKeepsToTheListLimitMergesDuplicatesAndStoresTheList()
        {
            // With a limit of 3 and two tracks listed, one place is free.
            ApplicationLogic.MaxTracklistItems = 3;
            Fill(Track(101, "Nadia Vell", "Morning Circuit", "Lowlight Records"), Track(102, "Nadia Vell", "Glass Corridor", "Lowlight Records"));
            DLL_Track again = Track(101, "Nadia Vell", "Morning Circuit", "Lowlight Records");
            again.AddPrice("Beatport", "USD", 1.29);

            // The duplicate counts toward the limit, so the new track behind it is dropped.
            List<DLL_Track> added = _playlist.AddTracksToList(new List<DLL_Track> { again, Track(103, "Tomas Arle", "Warehouse Nine", "Drift Audio") }, true);
            // A merge is not reported as an add, so nothing is returned. The existing first track
            // now carries both prices.
            Assert.Empty(added);
            Assert.Equal(2, _playlist.GetTrackList()[0].Prices.Count);
            // A single add checks only the current list. Two tracks are listed, so the third is
            // accepted and the fourth refused.
            Assert.True(_playlist.AddTrackToList(Track(105, "Lumen Drive", "Copper Sky", "Sunday Tapes")));
            Assert.False(_playlist.AddTrackToList(Track(107, "Kasimir Holt", "Iron Bloom", "Grey Matter")));
            // A list loaded from storage may already hold more than a lowered limit.
            ApplicationLogic.MaxTracklistItems = 2;
            // Three tracks are listed against a limit of two, and the add is refused rather than
            // failing.
            Assert.Empty(_playlist.AddTracksToList(new List<DLL_Track> { Track(108, "Kasimir Holt", "Static Garden", "Grey Matter") }, true));

            // The database holds the three accepted titles and the merged track's two prices, so
            // both adds and merges were written through.
            List<DLL_Track> stored = Stored();
            Assert.Equal("Copper Sky,Glass Corridor,Morning Circuit", Titles(stored));
            Assert.Equal(2, stored.Single(t => t.Title == "Morning Circuit").Prices.Count);
        }

        [Fact]
        public void PlayNextPreviousNextArtistAndNextLabelFollowTheSkipRules()
        {
            List<DLL_Track> list = Fill(Track(101, "Nadia Vell", "Morning Circuit", "Lowlight Records"), Track(102, "Nadia Vell", "Glass Corridor", "Lowlight Records"),
                Track(106, "Orla Fenn", "Second Nature", "Lowlight Records"), Track(113, "Anouk Brel", "Paper Planets", "Lowlight Records"),
                Track(105, "Lumen Drive", "Copper Sky", "Sunday Tapes"), Track(107, "Kasimir Holt", "Iron Bloom", "Grey Matter"));
            // Marking the fifth track listened sets up a skip of an already heard track in the
            // next-label step.
            _playlist.MarkTrackListened(list[4], true, false);
            _playlist.SetTrackSkipBufferCount(10);

            Assert.True(_playlist.PlayNextTrack(false, false, false, false, false, true));
            // Cursor positions are 1-based with 0 meaning none: after the first play the cursor is
            // 1 and the player holds the first row's preview, 101.
            Assert.Equal(1, _playlist.GetCursorPosition());
            Assert.Equal("http://previews.trackitdown.net/101.mp3", _player.Url);
            Assert.Equal(MediaPlayerPlayState.Playing, _player.GetPlayState());

            // Next artist: the second Nadia Vell track is skipped unheard, which marks it listened.
            Assert.True(_playlist.PlayNextTrack(true, false, true, false, false, true));
            // From position 1 the next-artist step lands on 3, the first track by a different
            // artist.
            Assert.Equal(3, _playlist.GetCursorPosition());
            Assert.True(list[1].Listened);
            Assert.Contains("2 tracks skipped on playlist", _notices);

            // Next label: the next Lowlight track is skipped, then the listened one in fast listen mode.
            Assert.True(_playlist.PlayNextTrack(true, true, false, false, false, true));
            // From position 3 the step passes Paper Planets (same label) and Copper Sky (already
            // listened), then lands on 6. After this step the skip buffer reads 8.
            Assert.Equal(6, _playlist.GetCursorPosition());
            Assert.Equal("http://previews.trackitdown.net/107.mp3", _player.Url);
            Assert.Equal(8, _playlist.GetTrackSkipBufferCount());

            _playlist.PlayPreviousTrack();
            // Going back lands on position 5 and plays Copper Sky even though it is listened, so
            // the previous step does not skip it.
            Assert.Equal(5, _playlist.GetCursorPosition());
            Assert.Equal("http://previews.trackitdown.net/105.mp3", _player.Url);

            // Past the end the cursor rewinds.
            _playlist.PlayNextTrack(false, false, false, false, false, true);
            _playlist.PlayNextTrack(false, false, false, false, false, true);
            // From 5, the first next plays 6 and the second runs past the end, leaving the cursor
            // at 0. By then every track, including the skipped ones, is listened.
            Assert.Equal(0, _playlist.GetCursorPosition());
            Assert.True(list.All(t => t.Listened));
        }

        [Fact]
        public void ListenedFlagsReachTheHistoryAndNotListenedSticks()
        {
            List<DLL_Track> list = Fill(Track(101, "Nadia Vell", "Morning Circuit", "Lowlight Records"), Track(103, "Tomas Arle", "Warehouse Nine", "Drift Audio"),
                Track(105, "Lumen Drive", "Copper Sky", "Sunday Tapes"));
            _playlist.PlayNextTrack(false, false, false, false, false, true);
            _playlist.PlayNextTrack(false, false, false, false, false, true);
            // After two plays the first track is in the history, and its stored row is flagged
            // listened.
            Assert.True(_history.TrackInHistory(list[0]));
            Assert.True(Stored().Single(t => t.Title == "Morning Circuit").Listened);

            // Marking a track not listened also removes it from the history. Returning to it with
            // PlayPreviousTrack (cursor 2 to 1) does not set the flag again.
            _playlist.MarkTrackNotListened(list[0], true, true);
            _playlist.PlayPreviousTrack();
            Assert.Equal(1, _playlist.GetCursorPosition());
            Assert.False(list[0].Listened);
            Assert.False(_history.TrackInHistory(list[0]));

            // MarkAllAsListened also covers the third track, which was never played, in both the
            // history and storage.
            _playlist.MarkAllAsListened(true);
            Assert.True(_history.TrackInHistory(list[2]));
            Assert.True(Stored().All(t => t.Listened));
            // With every track listened, Persist leaves both the list and its stored copy empty.
            _playlist.Persist();
            Assert.Empty(_playlist.GetTrackList());
            Assert.Empty(Stored());
        }

        [Fact]
        public void RemovalKeepsTheCursorOnThePlayingTrack()
        {
            List<DLL_Track> list = Fill(Track(101, "Nadia Vell", "Morning Circuit", "Lowlight Records"), Track(103, "Tomas Arle", "Warehouse Nine", "Drift Audio"),
                Track(105, "Lumen Drive", "Copper Sky", "Sunday Tapes"), Track(107, "Kasimir Holt", "Iron Bloom", "Grey Matter"));
            DLL_Track third = list[2];
            _playlist.PlayFromTrack(third);
            // PlayFromTrack starts at the given track, so the third row gives cursor 3.
            Assert.Equal(3, _playlist.GetCursorPosition());

            // Removing a row above the playing one moves the cursor from 3 to 2. Removing a track
            // that is not in the list changes nothing.
            _playlist.RemoveTrackFromList(list[0], true);
            _playlist.RemoveTrackFromList(Track(111, "Mira Okon", "Deep Water", "Subfloor"), true);
            Assert.Equal(2, _playlist.GetCursorPosition());
            // The same object is still the playing track after the rows around it changed.
            Assert.Same(third, _playlist.GetPlayingTrack());
            Assert.Equal("Copper Sky,Iron Bloom,Warehouse Nine", Titles(Stored()));

            // Removing the playing track stops the player.
            _playlist.RemoveTrackFromList(third, true);
            Assert.Equal(MediaPlayerPlayState.Stopped, _player.GetPlayState());
            // The list is copied first, so the argument is not the collection being emptied. Once
            // every track is removed, the cursor is 0 and nothing is stored.
            _playlist.RemoveTracksFromList(new List<DLL_Track>(_playlist.GetTrackList()), true);
            Assert.Equal(0, _playlist.GetCursorPosition());
            Assert.Empty(Stored());
        }

        [Fact]
        public void APreloadIsDownloadedFromTheStandInPlayedOfflineAndCleared()
        {
            List<DLL_Track> list = Fill(Track(101, "Nadia Vell", "Morning Circuit", "Lowlight Records"), Track(109, "Bass Theory", "Night Bus", "Rinse Cycle"));
            DLL_Track preloaded = list[1];
            // PreloadTrack downloads the preview from the server into the preload folder and
            // records the local path in PreloadedPreviewURL.
            Assert.True(_playlist.PreloadTrack(preloaded));
            string file = preloaded.PreloadedPreviewURL;
            byte[] bytes = File.ReadAllBytes(file);
            Assert.StartsWith(Path.Combine(_folder, "preload"), file);
            // The file must hold the server's bytes: a fixed two-byte start, and the text "Preview
            // 109" within the last 128 bytes read as ASCII.
            Assert.Equal(new byte[] { 0xFF, 0xFB }, bytes.Take(2).ToArray());
            Assert.Contains("Preview 109", System.Text.Encoding.ASCII.GetString(bytes, bytes.Length - 128, 128));
            // Only the first track is still without a preload.
            Assert.Single(_playlist.GetNonPreloadedTracks());

            // With streaming off only the preloaded track plays, from its file.
            Assert.True(_playlist.PlayNextTrack(false, false, false, false, true, true));
            // The cursor goes to 2, past the first track, which has no file, and the player gets
            // the local path rather than the web URL.
            Assert.Equal(2, _playlist.GetCursorPosition());
            Assert.Equal(file, _player.Url);

            // Removing several tracks at once (selected rows, a label) deletes their preload files too.
            _playlist.RemoveTracksFromList(new List<DLL_Track>(list), true);
            Assert.False(File.Exists(file));
            // The track itself no longer reports a preload once its file is gone.
            Assert.False(preloaded.IsPreloaded());
        }

        [Fact]
        public void AnExcludeAndAFollowFilterAreStoredAndAppliedToABatch()
        {
            List<DLL_Track> batch = new List<DLL_Track> { Track(101, "Nadia Vell", "Morning Circuit", "Lowlight Records"), Track(104, "Tomas Arle feat. Nadia Vell", "Warehouse Nine", "Drift Audio"),
                Track(107, "Kasimir Holt", "Iron Bloom", "Grey Matter"), Track(116, "Greta Lind", "Hollow Point", "Grey Matter Black") };
            FilterManager filters = new FilterManager(_dam);
            // With no filters, exclude mode keeps all four tracks and include mode keeps none.
            Assert.Equal(4, filters.FilterTracks(batch, FilterMode.Exclude).Count);
            Assert.Empty(filters.FilterTracks(batch, FilterMode.Include));
            // Both filters are added with true and then read back by a new FilterManager over the
            // same database, which shows they were stored.
            filters.AddFilter(new DLL_Filter("artist", "exclude", "nadia vell", "contains"), true);
            filters.AddFilter(new DLL_Filter("label", "include", "Grey Matter", "is only"), true);

            FilterManager reloaded = new FilterManager(_dam);
            Assert.True(reloaded.HasIncludeFilters());
            // The artist filter is lower case but still drops both of that artist's tracks,
            // including the featuring credit, so contains ignores case. "is only" keeps Grey
            // Matter but not Grey Matter Black, which is why Hollow Point drops out in include
            // mode.
            Assert.Equal("Hollow Point,Iron Bloom", Titles(reloaded.FilterTracks(batch, FilterMode.Exclude)));
            Assert.Equal("Iron Bloom", Titles(reloaded.FilterTracks(batch, FilterMode.Include)));

            // An exclude filter added from the playlist also takes the matching tracks off it.
            Fill(batch.ToArray());
            // The "black" exclude filter takes Hollow Point off the stored list and becomes the
            // third stored filter.
            _playlist.FilterListThenAddFilter(reloaded, new DLL_Filter("label", "exclude", "black", "contains"));
            Assert.Equal("Iron Bloom,Morning Circuit,Warehouse Nine", Titles(Stored()));
            Assert.Equal(3, new FilterManager(_dam).GetFilters().Count);
        }

        [Fact]
        public void ABackgroundJobCancelledMidwayStopsAndFreesTheManager()
        {
            int done = 0;
            List<string> labels = new List<string>();
            // Updates can come from the job's thread, so the list is locked both when written and
            // when read.
            BackgroundJobManager.UpdateGUIEventHandler record = (message, progress, cancel) => { lock (labels) labels.Add(message + "|" + cancel); };
            BackgroundJobManager.UpdateGUIEvent += record;
            try
            {
                // The job counts up to 200 with 10 ms pauses, checks StopIsPending each round,
                // then reports that it finished and calls CleanupJob itself.
                BackgroundJobManager.StartJob(() =>
                {
                    for (int i = 1; i <= 200 && !BackgroundJobManager.StopIsPending(); i++)
                    {
                        done = i;
                        BackgroundJobManager.UpdateGUIForJobState("Counting " + i, i / 2);
                        BackgroundJobManager.Pause(10);
                    }
                    BackgroundJobManager.ShowJobFinished();
                    BackgroundJobManager.CleanupJob();
                }, "Counting", true);
                // Waits up to 5 s for at least five rounds, so the stop reaches a job that is
                // still running.
                Assert.True(SpinWait.SpinUntil(() => done >= 5, 5000));
                Assert.True(BackgroundJobManager.IsProcessing());
                bool secondRan = false;
                // A job started while another is running must not run, as secondRan shows.
                BackgroundJobManager.StartJob(() => secondRan = true, "Second");
                BackgroundJobManager.MarkToStop();
                Assert.True(SpinWait.SpinUntil(() => !BackgroundJobManager.IsProcessing(), 5000));
                // The count ended between 5 and 199, so the loop stopped on the request and did
                // not run to 200.
                Assert.InRange(done, 5, 199);
                Assert.False(secondRan);
                // After cleanup the stop request is cleared, ready for the next job.
                Assert.False(BackgroundJobManager.StopIsPending());
                lock (labels)
                {
                    // The first update carries the job name with a cancel flag of true.
                    Assert.Equal("Counting|True", labels[0]);
                    Assert.Contains("Counting 5|True", labels);
                    // The last update, sent after the job ends, has an empty message and a cancel
                    // flag of false.
                    Assert.Equal("|False", labels[labels.Count - 1]);
                }
            }
            finally
            {
                BackgroundJobManager.UpdateGUIEvent -= record;
            }
        }

        /// <summary>
        /// Keeps its state in memory and raises the play-state event on Play and Stop. Loaded media
        /// is 8 s long when a URL is set and 0 otherwise.
        /// </summary>
        private class RecordingPlayer : Core.MediaPlayer
        {
            private MediaPlayerPlayState _state = MediaPlayerPlayState.Undefined;
            private double _position;
            public string Url;

            public override void Play()
            {
                _state = MediaPlayerPlayState.Playing;
                RaisePlayStateChangedEvent(_state);
            }

            public override void Stop()
            {
                _state = MediaPlayerPlayState.Stopped;
                RaisePlayStateChangedEvent(_state);
            }

            /// <summary>
            /// A new URL resets the position to zero.
            /// </summary>
            public override void SetMediaUrl(string url)
            {
                Url = url;
                _position = 0;
            }

            /// <summary>
            /// Unloading clears the URL and sets the state back to Undefined without raising an
            /// event.
            /// </summary>
            public override void UnloadMedia()
            {
                Url = null;
                _state = MediaPlayerPlayState.Undefined;
            }

            public override double GetCurrentMediaPosition() { return _position; }
            public override void SetCurrentMediaPosition(double seconds) { _position = seconds; }
            public override double GetDurationOfCurrentMedia() { return Url == null ? 0 : 8; }
            public override int GetMediaVolume() { return 100; }
            public override void SetMediaVolume(int volume) { }
            public override MediaPlayerPlayState GetPlayState() { return _state; }
            public override Control GetPlayerObject() { return null; }
        }
    }
}
