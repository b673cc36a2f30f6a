using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using APICommon.Common;
using Core;
using Core.AutoSync;
using Core.SyncLogic;
using Core.WebDialog;
using Xunit;

namespace LantaRel.Tests
{
    /// <summary>
    /// Two installations on their own data folders: the account through the sign-in stand-in, AutoSync
    /// through the vendor stand-in's relay and the manual sync by package file.
    /// </summary>
    public class SyncAccountTests
    {
        /// <summary>
        /// Counts finished polls over every installation and test. It only grows, so Poll compares
        /// it against a snapshot rather than resetting it.
        /// </summary>
        private static int _pollsFinished;

        static SyncAccountTests()
        {
            // Subscribed once per process. Interlocked keeps the increment atomic if the event is
            // raised off the test thread.
            AutoSyncManager.AutoSyncPollFinished += () => Interlocked.Increment(ref _pollsFinished);
        }

        /// <summary>
        /// Under Mono the first use of System.Web (HttpUtility) swaps the configuration system and the appSettings
        /// read back empty; they are put back from the test configuration file so each installation gets its own folder.
        /// </summary>
        private static Installation NewInstallation()
        {
            // Settings are read straight from the executable's configuration file, and only values
            // that differ in memory are written back. Keys that exist only in memory are left
            // alone.
            foreach (KeyValueConfigurationElement setting in ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings)
            {
                if (ConfigurationManager.AppSettings[setting.Key] != setting.Value)
                {
                    ConfigurationManager.AppSettings.Set(setting.Key, setting.Value);
                }
            }
            // With no folder given, the installation gets a fresh temporary data folder. Its
            // constructor throws if EnvironmentSettings resolves a different folder.
            return new Installation();
        }

        /// <summary>
        /// Core keeps its AutoSync and sync managers once per process; each installation is a process of its own,
        /// so the one being driven is set up as its own Setup does.
        /// </summary>
        private static void Use(Installation installation)
        {
            ApplicationLogic logic = installation.Logic;
            // These three calls point process-wide managers at this installation, so a test that
            // alternates between a and b calls Use again before each step on the other.
            ConfigurationHelper.SetConfigurationPath(logic.EnvironmentSettings.ApplicationDataPath);
            SyncHelper.SetAppLogic(logic, logic.EnvironmentSettings);
            AutoSyncManager.Initialise(logic, logic.GetApplicationSettings(), logic.EnvironmentSettings);
        }

        private static string Fetch(string url, out string location)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // With redirects off, a redirect response is returned as it is, so its Location header
            // can be read instead of being followed.
            request.AllowAutoRedirect = false;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                location = response.Headers["Location"];
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Connect to Facebook as the web dialog does it: the login page's form sent with Log in, and the address
        /// the browser ends at handed to LoginToFacebook.
        /// </summary>
        private static bool Login(Installation installation, string accountId)
        {
            Use(installation);
            WebDialogSpec spec = null;
            // The handler stays subscribed, so any later web dialog opened by the same logic also
            // overwrites spec.
            installation.Logic.OpenWebDialogEvent += s => spec = s;
            installation.Logic.ConnectToFacebook();
            Assert.Equal(WebDialogActions.FacebookLogin, spec.Action);

            string location;
            Uri page = new Uri(ContentFetcher.RedirectUrl(spec.URL));
            string html = Fetch(page.ToString(), out location);
            // Each hidden input becomes name=value, with the value HTML-decoded and then
            // URL-encoded. For example, value="a&amp;b" becomes a%26b.
            string query = string.Join("&", Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" value=\"([^\"]*)\"").Cast<Match>()
                                                 .Select(m => m.Groups[1].Value + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(m.Groups[2].Value))));
            // The form's action is resolved against the page address. The account and action=login
            // are appended, as the Log in button sends them.
            Uri submit = new Uri(page, Regex.Match(html, "<form[^>]*action=\"([^\"]+)\"").Groups[1].Value + "?" + query + "&account=" + accountId + "&action=login");
            Fetch(submit.ToString(), out location);
            // The login response's Location may be relative, so it is resolved against the page.
            // The absolute address is what LoginToFacebook receives.
            string success = new Uri(page, location).ToString();

            return installation.Logic.LoginToFacebook(success);
        }

        private static void Logout(Installation installation)
        {
            Use(installation);
            WebDialogSpec spec = null;
            installation.Logic.OpenWebDialogEvent += s => spec = s;
            installation.Logic.DisconnectFromFacebook();
            string location;
            Fetch(ContentFetcher.RedirectUrl(spec.URL), out location);
            // Only the logout page's redirect Location is used; the response body is discarded.
            installation.Logic.PerformFacebookDisconnect(location);
        }

        /// <summary>
        /// Sync Now (or the given action that starts a poll) on this installation, waiting until its poll has finished.
        /// </summary>
        private static void Poll(Installation installation, Action start = null)
        {
            Use(installation);
            // The snapshot is taken before starting, so a poll that finished earlier cannot
            // satisfy the wait. Any installation's poll raises the count, so the tests run polls
            // one at a time.
            int before = _pollsFinished;
            (start ?? installation.Logic.DoAutoSync)();
            Assert.True(Installation.WaitFor(() => _pollsFinished > before, 30), "the AutoSync poll did not finish");
        }

        private static DLL_Track Track(string artist, string title)
        {
            // The title also forms the download URL and the Beatport source address. The shared
            // label is what RemoveTracksFromPlaylistByLabel later matches.
            DLL_Track track = new DLL_Track(title, artist, "", "Sync Label", new[] { "House" }, DateTime.Today, "http://www.beatport.com/" + title + ".mp3", "");
            track.AddPrice("Beatport", new PriceData(1.49, "£", "GBP", "mp3", ""));
            track.AddSource("Beatport", "http://www.beatport.com/track/" + title);
            return track;
        }

        private static List<string> Titles(IEnumerable<DLL_Track> tracks)
        {
            // Titles are sorted so the assertions do not depend on list order.
            return tracks.Select(t => t.Title).OrderBy(t => t).ToList();
        }

        // Account

        [Fact]
        public void LoginLinksTheProfileWithNameAndAvatarAndLogoutClearsIt()
        {
            using (Installation a = NewInstallation())
            {
                Assert.True(Login(a, "100001"));
                Assert.True(a.Logic.GetApplicationSettings().ProfileId > 0);
                Assert.Equal("Test User", a.Logic.GetAutoSyncProfileFriendlyName());
                Assert.True(a.Logic.IsConnectedToFacebook());
                Assert.True(File.Exists(a.Logic.GetAutoSyncProfileAvatar()));

                Logout(a);
                Assert.Equal(-1, a.Logic.GetApplicationSettings().ProfileId);
                Assert.Equal("Not connected", a.Logic.GetAutoSyncProfileFriendlyName());
                Assert.False(a.Logic.IsConnectedToFacebook());
                // Once disconnected, turning AutoSync on fails and returns false.
                Assert.False(a.Logic.ToggleAutoSyncState(MessageResult.No));
            }
        }

        // AutoSync

        [Fact]
        public void ListChangesOnOneInstallationReachTheOtherAfterAPoll()
        {
            using (Installation a = NewInstallation())
            using (Installation b = NewInstallation())
            {
                Assert.True(Login(a, "100002"));
                Assert.True(Login(b, "100002"));
                Assert.Equal(a.Logic.GetApplicationSettings().ProfileId, b.Logic.GetApplicationSettings().ProfileId);
                foreach (Installation installation in new[] { a, b })
                {
                    // Turning AutoSync on starts a poll, which is waited for. The true result
                    // shows AutoSync is now on for that installation.
                    Poll(installation, () => Assert.True(installation.Logic.ToggleAutoSyncState(MessageResult.No)));
                }

                Use(a);
                Assert.True(a.Logic.LikePlaylistTrack(Track("Synced Artist", "Reaches The Other"), true));
                a.Logic.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { Track("Synced Artist", "Played One"), Track("Synced Artist", "Played Two") }, true);
                // The order matters: a's poll sends its changes, and only then can b's poll
                // receive them.
                Poll(a);
                Poll(b);
                Assert.Equal(new[] { "Reaches The Other" }, Titles(b.Logic.GetShortlistArray()));
                Assert.Equal(new[] { "Played One", "Played Two" }, Titles(b.Logic.GetPlaylistArray()));

                Use(a);
                a.Logic.RemoveTrackFromShortlist(a.Logic.GetShortlistArray()[0], true, true);
                a.Logic.RemoveTracksFromPlaylistByLabel("Sync Label");
                // The removals may still run as background jobs, so the test waits for them before
                // polling.
                Assert.True(Installation.WaitForJobs());
                Poll(a);
                Poll(b);
                Assert.Empty(b.Logic.GetShortlistArray());
                Assert.Empty(b.Logic.GetPlaylistArray());

                Use(b);
                // A second toggle turns AutoSync off, which returns false.
                Assert.False(b.Logic.ToggleAutoSyncState(MessageResult.No));
                Assert.False(b.Logic.IsAutoSyncActive());
            }
        }

        // Manual sync

        [Fact]
        public void APackageFileSentByOneIsMergedByTheOther()
        {
            // This folder carries the package file from a to b.
            string folder = StandInHost.NewTempFolder();
            using (Installation a = NewInstallation())
            using (Installation b = NewInstallation())
            {
                Use(a);
                a.Logic.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { Track("Sender", "Played One"), Track("Sender", "Played Two") }, false);
                a.Logic.LikePlaylistTrack(Track("Sender", "Liked"), false);
                a.Logic.AddFilter(new DLL_Filter("Artist", "Exclude", "Unwanted", "Contains"));
                // Send with Overwrite writes the playlist, shortlist and filters into the package
                // in the folder.
                Assert.True(SyncHelper.Synchronise(SyncDirection.Send, SyncTransferMethod.Filesystem,
                                                   new List<SyncDataType> { SyncDataType.Playlist, SyncDataType.Shortlist, SyncDataType.Filters }, SynchWriteAction.Overwrite, folder));
                Assert.True(File.Exists(Path.Combine(folder, SyncHelper.GetPackageFileName())));

                Use(b);
                b.Logic.LikePlaylistTrack(Track("Receiver", "Kept"), false);
                var shownInShortlist = new List<DLL_Track>();
                b.Logic.TrackLikedEvent += shownInShortlist.Add;
                // b merges only the shortlist and filters, so its own "Kept" track stays and the
                // playlist in the package is not taken, which leaves b's playlist empty.
                Assert.True(SyncHelper.Synchronise(SyncDirection.Receive, SyncTransferMethod.Filesystem,
                                                   new List<SyncDataType> { SyncDataType.Shortlist, SyncDataType.Filters }, SynchWriteAction.Merge, folder));
                Assert.Equal(new[] { "Kept", "Liked" }, Titles(b.Logic.GetShortlistArray()));
                // Only the merged-in track raises TrackLikedEvent, because "Kept" was liked before
                // the handler was added.
                Assert.Equal(new[] { "Liked" }, Titles(shownInShortlist));
                Assert.Empty(b.Logic.GetPlaylistArray());
                Assert.Contains(b.Logic.GetFilters(), f => f.Value == "Unwanted");

                // A package without the chosen data fails and leaves the status strip idle.
                var strip = new List<string>();
                // Each update is recorded as message, progress and showCancel run together.
                // "Receiving History..", 10 and True give "Receiving History..10True", and an
                // empty message, 0 and False give "0False".
                BackgroundJobManager.UpdateGUIEventHandler watch = (message, progress, showCancel) => strip.Add(message + progress + showCancel);
                BackgroundJobManager.UpdateGUIEvent += watch;
                // History was not sent, so the package lacks it and receiving it throws.
                Assert.Throws<SyncException>(() => SyncHelper.Synchronise(SyncDirection.Receive, SyncTransferMethod.Filesystem,
                                                                          new List<SyncDataType> { SyncDataType.History }, SynchWriteAction.Merge, folder));
                BackgroundJobManager.UpdateGUIEvent -= watch;
                Assert.Equal(new[] { "Receiving History..10True", "0False" }, strip);
            }
        }
    }
}
