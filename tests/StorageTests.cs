/*
 * Exercises DataAccessManager persistence against a fresh database in each test: application
 * settings with locked overrides, playlist and shortlist contents, track history, stored
 * datasource configurations, and the one-time migration of serialized list and history files.
 * NewDatabase points the static configuration path at a new folder, so every ConfigurationHelper
 * created later in the test resolves its storage paths into that folder. Load turns the batches
 * raised by LoadTrackList into a list, which the tests flatten or inspect batch by batch. Track
 * builds a track with one store price, in either a stem or an mp3 format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Core;
using Core.TrackDatasourceConfiguration;
using Xunit;

namespace LantaRel.Tests
{
    public class StorageTests
    {
        private static DataAccessManager NewDatabase(out string folder)
        {
            // The folder name holds a comma and a space, so every path built from it carries them.
            folder = Path.Combine(StandInHost.NewTempFolder(), "Smith, John");
            // The path is static state read by every ConfigurationHelper, and it is set before the
            // database and any helper are created, so they all resolve into the new folder.
            ConfigurationHelper.SetConfigurationPath(folder);
            return new DataAccessManager(Path.Combine(ConfigurationHelper.sConfigurationPath, "trackhunter.s3db"));
        }

        private static DLL_Track Track(string artist, string title, bool stem = false)
        {
            DLL_Track track = new DLL_Track(title, artist, "", "Deep Label", new[] { "Deep House" }, new DateTime(2026, 12, 1), "http://x/" + title + ".mp3", "");
            // The stem flag only changes the price format, and the filtered loads below expect
            // exactly the flagged tracks to count as stems.
            track.AddPrice("Beatport", new PriceData(1.49, "$", "USD", stem ? "stems" : "mp3", ""));
            return track;
        }

        private static List<List<DLL_Track>> Load(DataAccessManager db, TrackListType list, string sortKey, string sortOrder, MusicFileTypes types = MusicFileTypes.All)
        {
            var batches = new List<List<DLL_Track>>();
            DataAccessManager.TracksLoadedToTracklistEventHandler handler = (tracks, loadedList) =>
            {
                // Every raised batch must carry the list type that was requested.
                Assert.Equal(list, loadedList);
                batches.Add(tracks);
            };
            // The handler is removed after the call so that a later Load on the same manager does
            // not add to this result. The batches are read as soon as LoadTrackList returns, so
            // the test relies on all of them having been raised by then.
            db.TracksLoadedToTracklistEvent += handler;
            db.LoadTrackList(list, sortKey, sortOrder, types);
            db.TracksLoadedToTracklistEvent -= handler;
            return batches;
        }

        // Settings

        [Fact]
        public void SettingsComeBackFromANewConnectionWithTheLockedSettingInForce()
        {
            string folder;
            DataAccessManager db = NewDatabase(out folder);
            Assert.NotNull(db.LoadApplicationSettings());
            db.SaveApplicationSettings(new DLL_Settings { DontStreamPlayback = false, CurrencyCode = "EUR", DefaultFetchTimespan = TimeSpan.FromDays(14) });

            // The lock is set after the opposite value was saved, so the true that the new
            // connection reads back can only come from the locked setting, while the unlocked
            // fields keep their saved values.
            LockedAppSettingManager.SetLockedSettings(new List<LockedAppSetting> { new LockedAppSetting("DontStreamPlayback", true) });
            try
            {
                DLL_Settings loaded = new DataAccessManager(Path.Combine(folder, "trackhunter.s3db")).LoadApplicationSettings();
                Assert.True(loaded.DontStreamPlayback);
                Assert.Equal("EUR", loaded.CurrencyCode);
                Assert.Equal(14, loaded.DefaultFetchTimespan.TotalDays);
            }
            finally
            {
                // The locks are static state, so they are cleared even when an assertion fails.
                LockedAppSettingManager.SetLockedSettings(new List<LockedAppSetting>());
            }
        }

        // Track lists

        [Fact]
        public void SortedLoadRaisesBatchesInOrderAndTheStemsViewHoldsOnlyStems()
        {
            string folder;
            DataAccessManager db = NewDatabase(out folder);
            // Artists alternate between a capitalised and a lower-case prefix, followed by a
            // letter and a two-digit index (i = 1 gives "artist b01"). Every tenth track (0, 10 …
            // 50) is a stem, six in all.
            List<DLL_Track> tracks = Enumerable.Range(0, 60).Select(i => Track((i % 2 == 0 ? "Artist " : "artist ") + (char)('a' + i % 26) + i.ToString("00"), "Title " + i, i % 10 == 0)).ToList();
            db.AddTracksToList(tracks, TrackListType.Playlist);
            db.AddTrackToList(Track("Zed", "Elsewhere"), TrackListType.Shortlist);

            List<List<DLL_Track>> asc = Load(db, TrackListType.Playlist, "Artist", "asc");
            // Sixty tracks arrive in batches of 50 and then 10.
            Assert.Equal(new[] { 50, 10 }, asc.Select(b => b.Count));
            List<string> artists = asc.SelectMany(b => b).Select(t => t.Artist).ToList();
            // The expected order ignores case: "Artist a00" comes before "artist b01", whereas an
            // ordinal compare would put every upper-case prefix first.
            Assert.Equal(tracks.Select(t => t.Artist).OrderBy(a => a, StringComparer.OrdinalIgnoreCase), artists);

            List<string> desc = Load(db, TrackListType.Playlist, "Artist", "desc").SelectMany(b => b).Select(t => t.Artist).ToList();
            artists.Reverse();
            Assert.Equal(artists, desc);

            List<DLL_Track> stems = Load(db, TrackListType.Playlist, "Title", "asc", MusicFileTypes.JustStems).SelectMany(b => b).ToList();
            Assert.Equal(6, stems.Count);
            Assert.All(stems, t => Assert.True(t.AvailableAsStem));
            // The six stems and 54 other tracks make up the 60.
            Assert.Equal(54, Load(db, TrackListType.Playlist, "Title", "asc", MusicFileTypes.JustTracks).Sum(b => b.Count));
            Assert.Equal(1, db.GetTrackListCount("Shortlist"));
            // A sort key with trailing SQL and an unknown sort order still load the one
            // shortlisted track.
            Assert.Equal("Zed", Load(db, TrackListType.Shortlist, "Artist; drop table TrackList", "sideways")[0][0].Artist);
        }

        [Fact]
        public void ListChangesAreKeptPerListAndListenedTracksGo()
        {
            string folder;
            DataAccessManager db = NewDatabase(out folder);
            DLL_Track a = Track("Ana Lee", "Night Drive"), b = Track("Bo Dub", "Low Tide"), c = Track("Cy O'Ray", "Haze \U0001F319");
            db.AddTracksToList(new List<DLL_Track> { a, b, c }, TrackListType.Playlist);
            db.AddTrackToList(a, TrackListType.Shortlist);

            a.Listened = true;
            a.PublishingLabel = "Other Label";
            // The changed label is read back as well, so the update stores more than the named
            // field.
            db.UpdateTrackInList(a, TrackListType.Playlist, "listened");
            // Sorted by artist, the updated track comes first of the three.
            DLL_Track stored = Load(db, TrackListType.Playlist, "Artist", "asc")[0][0];
            Assert.True(stored.Listened);
            Assert.Equal("Other Label", stored.PublishingLabel);

            // Only the playlist loses its listened track; the same track stays on the shortlist.
            db.RemoveListenedTracksFromPlaylist();
            Assert.Equal(2, db.GetTrackListCount("Playlist"));
            Assert.Equal(1, db.GetTrackListCount("Shortlist"));

            db.RemoveTrackFromList(b, TrackListType.Playlist);
            db.MarkAllPlaylistTracksListened();
            List<DLL_Track> left = Load(db, TrackListType.Playlist, "Artist", "asc").SelectMany(x => x).ToList();
            Assert.Equal(new[] { "Cy O'Ray" }, left.Select(t => t.Artist));
            // A title with a character outside the Basic Multilingual Plane and an artist name
            // with an apostrophe both come back unchanged.
            Assert.Equal("Haze \U0001F319", left[0].Title);
            Assert.True(left[0].Listened);

            db.ClearTrackList(TrackListType.Playlist);
            // Clearing one list leaves the other list's count untouched.
            Assert.Equal(0, db.GetTrackListCount("Playlist"));
            Assert.Equal(1, db.GetTrackListCount("Shortlist"));
        }

        // History

        [Fact]
        public void HistoryCleanUpDropsOnlyEntriesOlderThanTheKeptPeriod()
        {
            string folder;
            DataAccessManager db = NewDatabase(out folder);
            DLL_Track old = Track("Ana Lee", "Night Drive"), recent = Track("Bo Dub", "Low Tide");
            // The 200-day-old entry is written straight to the database so that its date lies in
            // the past.
            db.AddTrackHistoryItems(new List<TrackHistoryItem>
            {
                new TrackHistoryItem { TrackKey = TrackComparisonManager.BuildComparisonTrackKey(old), Artist = old.Artist, Title = old.Title, DateAdded = DateTime.Now.AddDays(-200) }
            });
            TrackHistoryManager history = new TrackHistoryManager(new ConfigurationHelper(), db);
            Assert.True(history.AddTrackToHistory(recent));
            // Matching ignores the case of the artist and treats an "(Original Mix)" suffix as the
            // plain title, while "(Dub Mix)" counts as a different track.
            Assert.True(history.TrackInHistory(Track("ANA LEE", "Night Drive (Original Mix)")));
            Assert.False(history.TrackInHistory(Track("Ana Lee", "Night Drive (Dub Mix)")));
            var progress = new List<int>();
            db.BulkOperationProgressEvent += (count, message) => progress.Add(count);
            db.AddTracksToHistory(Enumerable.Range(0, 60).Select(i => Track("Cy Ray", "Haze " + i)).ToList());
            // Progress for 60 history additions is reported per batch: 50, then 10.
            Assert.Equal(new[] { 50, 10 }, progress);

            history.CleanupTrackHistory();

            Assert.False(history.TrackInHistory(old));
            Assert.True(history.TrackInHistory(recent));
            // With the old entry gone, the oldest entry left was added today.
            Assert.Equal(DateTime.Now.Date, history.GetOldestHistoryTrackDate().Date);
            // 61 is the 60 bulk entries plus the recent one.
            Assert.Equal(61, db.GetTrackHistoryCount());
            Assert.True(history.RemoveTrackFromHistory(recent));
            // Removing the same track a second time reports false.
            Assert.False(history.RemoveTrackFromHistory(recent));
        }

        // Datasource configurations

        [Fact]
        public void StoredDatasourceConfigurationIsKeptOnlyWhileItsVersionIsHigher()
        {
            StandInServer.StandIn server = StandInHost.Server;
            string folder;
            DataAccessManager db = NewDatabase(out folder);
            // One entry is stored at version 12 and the other at version 0. After the factory
            // runs, the version-12 entry is kept as stored, including a required code version
            // above the 1.20 passed in, and the version-0 entry is replaced by version 1.
            db.SaveTrackDatasourceConfig(new TrackDatasourceConfig { Name = "Beatport", ConfigurationVersion = 12, CodeVersionRequired = "9.9.9.9" });
            db.SaveTrackDatasourceConfig(new TrackDatasourceConfig { Name = "Bandcamp", ConfigurationVersion = 0, CodeVersionRequired = "9.9.9.9" });
            TrackDatasourceConfigFactory.Initialise(db);

            List<TrackDatasource> datasources = TrackDatasourceConfigFactory.CreateDatasourceList(new DLL_Settings(), new Version(1, 20, 0, 0));

            Assert.Equal(12, datasources.First(d => d.GetName() == "Beatport").Configuration.ConfigurationVersion);
            Assert.Equal("9.9.9.9", db.LoadTrackDatasourceConfig("Beatport").CodeVersionRequired);
            Assert.Equal(1, db.LoadTrackDatasourceConfig("Bandcamp").ConfigurationVersion);
            // An unknown name loads as null.
            Assert.Null(db.LoadTrackDatasourceConfig("Nowhere"));
        }

        // Storage migration

        [Fact]
        public void MigrationMovesOldListAndHistoryFilesIntoTheDatabaseOnce()
        {
            string folder;
            DataAccessManager db = NewDatabase(out folder);
            ConfigurationHelper config = new ConfigurationHelper();
            DLL_Track a = Track("Ana Lee", "Night Drive"), b = Track("Bo Dub", "Low Tide");
            a.DateTimeAdded = new DateTime(2020, 5, 1, 10, 0, 0);
            SerializerHelper.Serialize(config.GetPlaylistStoragePath(), new Dictionary<string, DLL_Track> { { "a", a }, { "b", b } });
            SerializerHelper.Serialize(config.GetShortlistStoragePath(), new Dictionary<string, DLL_Track> { { "b", b } });
            SerializerHelper.Serialize(config.GetTrackHistoryStoragePath(), new Dictionary<string, DLL_ListenedTrack>
            {
                { "h", new DLL_ListenedTrack { Artist = "Cy Ray", Title = "Haze", DateListened = DateTime.Now.AddDays(-3) } }
            });

            // The database already holds one of the serialized playlist tracks, and the playlist
            // still counts 2 after migration, so that track is not added twice.
            db.AddTrackToList(b, TrackListType.Playlist);
            StorageMigrator migrator = NewMigrator(config, db);
            Assert.True(migrator.MigrationRequired());
            int total = migrator.GetTotalMigrationSteps(), steps = 0;
            migrator.MigrationProgressEvent += done => steps += done;
            // The progress events are summed, and the sum must equal the step total reported
            // before migrating, 5 here.
            migrator.MigrateStorage();

            Assert.Equal(5, total);
            Assert.Equal(total, steps);
            Assert.Equal(2, db.GetTrackListCount("Playlist"));
            Assert.Equal(1, db.GetTrackListCount("Shortlist"));
            // Sorting by date added in ascending order puts the 2020 track first, showing that its
            // original date survives migration.
            Assert.Equal(a.DateTimeAdded, Load(db, TrackListType.Playlist, "DateTimeAdded", "asc")[0][0].DateTimeAdded);
            Assert.True(db.TrackInHistory(Track("Cy Ray", "Haze")));
            // The migrated playlist file is removed, and a new migrator then reports that no
            // migration is needed.
            Assert.False(File.Exists(config.GetPlaylistStoragePath()));
            Assert.False(NewMigrator(config, db).MigrationRequired());
        }

        private static StorageMigrator NewMigrator(ConfigurationHelper config, DataAccessManager db)
        {
            TrackHistoryManager history = new TrackHistoryManager(config, db);
            // Only the playlist manager gets the history manager; the shortlist manager is given
            // null for it.
            return new StorageMigrator(config, db, history,
                new TrackListManager(config, null, history, config.GetPlaylistStoragePath(), TrackListType.Playlist, null, db, ""),
                new TrackListManager(config, null, null, config.GetShortlistStoragePath(), TrackListType.Shortlist, null, db, ""), null);
        }
    }
}
