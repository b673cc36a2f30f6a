using System.Collections.Generic;
using System.IO;
using System.Linq;
using APICommon.Common;
using APICommon.InAppMessaging;
using Core;
using Xunit;

namespace LantaRel.Tests
{
    /// <summary>
    /// The program's jobs driven through ApplicationLogic, built as the program builds it, against
    /// the stand-in server.
    /// </summary>
    public class AppLogicTests
    {
        /// <summary>
        /// Starts the fetch of tracks from the last given number of days and blocks until every
        /// background job has ended.
        /// </summary>
        private static void GetLatest(Installation installation, int days)
        {
            installation.Logic.GetLatestTracks(days);
            Assert.True(Installation.WaitForJobs(), "get latest still running");
        }

        /// <summary>
        /// Searches for one known track, likes it in the playlist and checks that the shortlist
        /// then holds exactly one track. It returns the shortlist's entry rather than found, so
        /// callers work on the shortlist's own track.
        /// </summary>
        private static DLL_Track SearchAndShortlist(ApplicationLogic logic)
        {
            Assert.True(logic.SearchForTracks(new SearchCriteria("Ravi Sen", "Monsoon Drift")));
            Assert.True(Installation.WaitForJobs());
            DLL_Track found = logic.GetPlaylistArray().FirstOrDefault(t => t.Artist == "Ravi Sen" && t.Title.StartsWith("Monsoon Drift"));
            Assert.NotNull(found);
            Assert.True(logic.LikePlaylistTrack(found, true));
            Assert.Equal(1, logic.GetShortlistTrackCount());
            return logic.GetShortlistArray()[0];
        }

        [Fact]
        public void StartsOnAnEmptyFolderAndDeliversTheInAppMessage()
        {
            using (var installation = new Installation())
            {
                DLL_Settings settings = installation.Logic.GetApplicationSettings();
                Assert.False(installation.Logic.HasApplicationRunBefore());
                Assert.Equal("GB", settings.GeoLocationCountryCode);
                Assert.Equal("GBP", settings.CurrencyCode);
                // The instance id is expected as 40 lowercase hexadecimal characters.
                Assert.Matches("^[0-9a-f]{40}$", installation.Logic.GetAppInstanceID());
                Assert.NotEmpty(installation.Logic.GetAllDatasources());
                Assert.True(File.Exists(Path.Combine(installation.DataFolder, "trackhunter.s3db")));

                installation.Logic.StartupChecks();
                // A first start on an empty folder should raise no prompt.
                Assert.Empty(installation.Messages);

                InAppMessage message = installation.Logic.GetInAppMessage();
                Assert.NotNull(message);
                Assert.Equal("welcome-1", message.MessageID);
                Assert.Equal("Read more", message.ActionButtons.Single().Label);
                installation.Logic.MarkInAppMessageRead(message);
                Assert.Null(installation.Logic.GetInAppMessage());
            }
        }

        [Fact]
        public void GetsLatestThenRemovesByLabelAndClearsListened()
        {
            using (var installation = new Installation())
            {
                ApplicationLogic logic = installation.Logic;
                GetLatest(installation, 2);
                List<DLL_Track> playlist = logic.GetPlaylistArray().ToList();
                Assert.Contains(playlist, t => t.Title.StartsWith("Morning Circuit"));
                Assert.DoesNotContain(playlist, t => t.Title.StartsWith("Rust Belt"));

                // Picks the label with the most playlist tracks; requiring more than one makes the
                // removal cover several tracks.
                KeyValuePair<string, int> label = logic.GetPlaylistLabelCounts().OrderByDescending(c => c.Value).First();
                Assert.True(label.Value > 1);
                logic.RemoveTracksFromPlaylistByLabel(label.Key);
                Assert.True(Installation.WaitForJobs());
                // Removing by label asks for confirmation through a prompt whose text starts with
                // Confirm.
                Assert.Contains(installation.Messages, m => m.StartsWith("Confirm"));
                Assert.DoesNotContain(logic.GetPlaylistArray(), t => t.PublishingLabel == label.Key);
                // For example, 12 tracks with 3 under the label should leave 9.
                Assert.Equal(playlist.Count - label.Value, logic.GetPlaylistTrackCount());

                DLL_Track listened = logic.GetPlaylistArray().First();
                logic.MarkPlaylistTrackAsListened(listened, true);
                Assert.True(logic.ClearListenedPlaylistTracks());
                // Clearing listened tracks removes only the one marked, so the 9 become 8.
                Assert.Equal(playlist.Count - label.Value - 1, logic.GetPlaylistTrackCount());
                Assert.DoesNotContain(logic.GetPlaylistArray(), t => t.Title == listened.Title && t.Artist == listened.Artist);
            }
        }

        [Fact]
        public void SearchesThenShortlistsAndRechecksPrices()
        {
            using (var installation = new Installation())
            {
                ApplicationLogic logic = installation.Logic;
                DLL_Track shortlisted = SearchAndShortlist(logic);
                Assert.NotEmpty(logic.GetCheapestPriceForTrackAsString(shortlisted));

                // Drops every price but JunoDownload's, so Beatport can only come back through the
                // recheck.
                shortlisted.Prices.RemoveAll(p => p.Source != "JunoDownload");
                logic.RecheckPrices();
                Assert.True(Installation.WaitForJobs());
                // The recheck updates the shortlist's track object in place.
                Assert.Contains(shortlisted.Prices, p => p.Source == "Beatport");
                // Reloading checks that the rechecked prices were also saved, not only held in
                // memory.
                logic.LoadTrackListData();
                Assert.True(Installation.WaitForJobs());
                Assert.Contains(logic.GetShortlistArray().Single().Prices, p => p.Source == "Beatport");
            }
        }

        [Fact]
        public void ListenOfflineSavesATrackInBothListsAsPreloadedInEach()
        {
            using (var installation = new Installation())
            {
                ApplicationLogic logic = installation.Logic;
                SearchAndShortlist(logic);

                // The playlist pass preloads the shared track first; the shortlist pass copies its local file.
                logic.PreloadTracks();
                Assert.True(Installation.WaitForJobs());
                logic.LoadTrackListData();
                Assert.True(Installation.WaitForJobs());
                // Zero non-preloaded tracks means the shortlisted track counts as preloaded too,
                // and its PreloadedPreviewURL is a local file path.
                Assert.Equal(0, logic.GetTotalNonPreloadedTracks());
                Assert.True(File.Exists(logic.GetShortlistArray().Single().PreloadedPreviewURL));
            }
        }

        [Fact]
        public void FindsDownloadsAndMarksTheUpdateForInstall()
        {
            // 100000 bytes counting 0 to 255 over and over, so a truncated or shifted download
            // fails the byte comparison.
            byte[] package = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();
            using (var installation = new Installation(null, data => File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(data, "updates")).FullName, "99.0.0.0.exe"), package)))
            {
                ApplicationLogic logic = installation.Logic;
                bool notified = false, exitAsked = false;
                var progress = new List<int>();
                logic.NotifyUserOfUpdateEvent += () => notified = true;
                logic.DownloadProgressEvent += p => progress.Add(p);
                logic.ApplicationExitEvent += () => exitAsked = true;
                // Once the download completes, the job is shown finished, the job manager paused
                // and cleaned up, and only then is the update installed.
                logic.DownloadCompleteEvent += () =>
                {
                    BackgroundJobManager.ShowJobFinished();
                    BackgroundJobManager.Pause();
                    BackgroundJobManager.CleanupJob();
                    logic.InstallUpdate();
                };

                Assert.True(logic.CheckForUpdates());
                Assert.True(Installation.WaitForJobs());
                Assert.True(notified);
                Assert.True(exitAsked);
                // The last progress report must reach 100 percent.
                Assert.Equal(100, progress.Last());
                string saved = Path.Combine(installation.DataFolder, "update", "setup.exe");
                Assert.Equal(package, File.ReadAllBytes(saved));
            }
        }

        [Fact]
        public void SendsTheApplicationReport()
        {
            using (var installation = new Installation(null, data => { }))
            {
                SendCrashReportResult result = installation.Logic.SendApplicationReport();
                Assert.True(result.Successful, result.Message);
                string report = Directory.GetFiles(Path.Combine(installation.StandInDataFolder, "reports")).Single();
                Assert.Equal("PK", new string(File.ReadAllText(report).Take(2).ToArray()));
            }
        }

        [Fact]
        public void ExitSavesStateForTheNextStart()
        {
            string dataFolder;
            int playlistCount;
            // KeepDataFolder leaves the folder on disk after disposal so the second Installation
            // can start from the saved state.
            using (var installation = new Installation { KeepDataFolder = true })
            {
                dataFolder = installation.DataFolder;
                ApplicationLogic logic = installation.Logic;
                GetLatest(installation, 1);
                DLL_Track liked = logic.GetPlaylistArray().First();
                Assert.True(logic.LikePlaylistTrack(liked, true));
                logic.MarkPlaylistTrackAsListened(logic.GetPlaylistArray().Last(), true);
                // One less than the current count, as the track marked listened is expected to be
                // gone after closing.
                playlistCount = logic.GetPlaylistTrackCount() - 1;

                // Prompts titled Feedback are answered No and every other prompt Yes.
                installation.AnswerByTitle = title => title == "Feedback" ? MessageResult.No : MessageResult.Yes;
                Assert.True(logic.CloseApplication());
            }
            using (var installation = new Installation(dataFolder))
            {
                ApplicationLogic logic = installation.Logic;
                logic.LoadTrackListData();
                Assert.True(Installation.WaitForJobs());
                Assert.True(logic.HasApplicationRunBefore());
                Assert.Equal(playlistCount, logic.GetPlaylistTrackCount());
                // The shortlist should hold only the track liked before closing.
                Assert.Equal(1, logic.GetShortlistTrackCount());
            }
            // Removes the parent of the data folder, which KeepDataFolder left in place.
            Directory.Delete(Path.GetDirectoryName(dataFolder), true);
        }
    }
}
