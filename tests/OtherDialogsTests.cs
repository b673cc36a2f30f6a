/*
 * Drives several of the program's dialogs end to end on a real Installation. Each test builds the
 * installation, opens a form or calls ApplicationLogic, fills named controls and clicks buttons
 * through OnUi, then checks files, tags, player state, stored settings or server pages. OnUi runs
 * each UI step on the installation's UI thread from a background caller thread, so a dialog that
 * blocks becomes an assertion failure instead of a hung run. Find locates controls by name, while
 * MakeWav and GetLatest prepare audio input and playlist contents. Folders the tests create are
 * deleted only after their asserts pass, so a failing test leaves them behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using APICommon.Common;
using APICommon.InAppMessaging;
using Core;
using Core.ShoppingCartLogic;
using Core.SyncLogic;
using Core.WebDialog;
using LantaRel.ShoppingCart;
using Xunit;

namespace LantaRel.Tests
{
    /// <summary>
    /// The other dialogs driven through their own controls on the program's ApplicationLogic, with the
    /// stand-in running: tagging, the remote window, manual sync, the cart, the login
    /// web dialog and the in-app message.
    /// </summary>
    public class OtherDialogsTests
    {
        /// <summary>
        /// Runs on the installation's UI thread (through its player control, whose handle exists); fails instead
        /// of hanging when a message box stays open.
        /// </summary>
        private static void OnUi(Installation installation, Action action, int seconds = 60)
        {
            // Captured by the lambda so that an exception thrown inside Invoke can be rethrown on
            // the test thread after Join.
            Exception failure = null;
            // A separate thread makes the Invoke call so that the test thread can time out through
            // Join. Invoke blocks until the action finishes, and an open modal message box would
            // keep it blocked.
            Thread caller = new Thread(() =>
            {
                try
                {
                    // Control.Invoke marshals the action to the thread that created the player
                    // control's handle. Exceptions raised by the action come back out of Invoke
                    // into the catch below.
                    installation.Player.GetPlayerObject().Invoke(new MethodInvoker(() => action()));
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            }) { IsBackground = true };
            // As a background thread, a caller left stuck in Invoke after a timeout does not keep
            // the process alive.
            caller.Start();
            // The timeout is given in milliseconds, so the default of 60 seconds becomes 60000.
            Assert.True(caller.Join(seconds * 1000), "the window did not return (a message box left open?)");
            if (failure != null)
            {
                // Wraps the exception instead of rethrowing it, so the original stack trace stays
                // available in InnerException.
                throw new InvalidOperationException("on the UI thread: " + failure.Message, failure);
            }
        }

        /// <summary>
        /// Searches the whole control tree by Name, because searchAll is true. Single throws when
        /// no control or more than one control matches, so a renamed control fails loudly.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        private static void GetLatest(Installation installation)
        {
            // Requests the latest tracks with argument 2, then waits for the background jobs to
            // finish. The cart test shortlists tracks from the playlist this fills.
            installation.Logic.GetLatestTracks(2);
            Assert.True(Installation.WaitForJobs(), "get latest still running");
        }

        /// <summary>
        /// Builds a minimal PCM WAV in memory: a 44-byte RIFF header followed by silent 16-bit mono
        /// samples at 44100 Hz.
        /// </summary>
        private static byte[] MakeWav(int frames)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // The RIFF chunk size is the file length minus 8, which is 36 header bytes plus the
            // data. For 4000 frames that is 36 + 8000 = 8036.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk holds size 16, format 1 (PCM), 1 channel and 44100 samples per second.
            // It also holds byte rate 44100 × 2 = 88200, block align 2 and 16 bits per sample,
            // which all match two bytes per frame.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
            // The data chunk length is frames × 2 bytes of zeros, so 4000 frames give 8000 bytes
            // of silence.
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 2); w.Write(new byte[frames * 2]);
            return ms.ToArray();
        }

        // Tagging

        [Theory]
        [InlineData("track.aiff")]
        [InlineData("track.wav")]
        public void TagsTheChosenFileWithCoverAndMovesIt(string fileName)
        {
            using (Installation installation = new Installation())
            {
                string dir = StandInHost.NewTempFolder();
                string file = Path.Combine(dir, fileName);
                // Writes either a generated WAV or an AIFF from TestFiles, chosen by the
                // InlineData extension, so one theory covers both inputs.
                File.WriteAllBytes(file, fileName.EndsWith(".wav") ? MakeWav(4000) : TestFiles.MakeAiff(2000));
                string target = Path.Combine(dir, "Tagged");
                DLL_Track track = new DLL_Track("Morning Circuit (Original Mix)", "Nadia Vell", "", "Lowlight Records", new[] { "House" }, new DateTime(2024, 5, 1),
                                                "http://www.beatport.com/101.mp3", "http://geo-media.beatport.com/image/101.jpg");
                DLL_Track tagged = null;
                // TrackTaggedEvent is static, so the handler is removed in finally. Otherwise it
                // would stay attached and keep writing into this closure during later tests.
                TaggingGUI.TrackTaggedEventHandler handler = t => tagged = t;
                TaggingGUI.TrackTaggedEvent += handler;
                try
                {
                    OnUi(installation, () =>
                    {
                        using (TaggingGUI gui = new TaggingGUI(track, installation.Logic))
                        {
                            gui.Show();
                            Find<TextBox>(gui, "FilePath").Text = file;
                            // The WAV conversion checkbox must be enabled exactly when the chosen
                            // path ends in .wav.
                            Assert.Equal(fileName.EndsWith(".wav"), Find<CheckBox>(gui, "ConvertWavCheckbox").Enabled);
                            Find<TextBox>(gui, "MoveToFolder").Text = target;
                            Find<Button>(gui, "TagButton").PerformClick();
                            // Tagging completes inside PerformClick, because the dialog result is
                            // checked straight after and before the form is disposed.
                            Assert.Equal(DialogResult.OK, gui.DialogResult);
                        }
                    });
                }
                finally
                {
                    TaggingGUI.TrackTaggedEvent -= handler;
                }

                Assert.Same(track, tagged);
                // The .wav case is also looked up as track.aiff, so the test expects the WAV input
                // to end up as an AIFF file in the target folder.
                string result = Path.Combine(target, "track.aiff");
                Assert.True(File.Exists(result), "the tagged file was not moved");
                // TagLib is given the MIME type explicitly, and ReadStyle.None skips reading audio
                // properties; only tag fields are compared.
                TagLib.File tags = TagLib.File.Create(result, "audio/x-aiff", TagLib.ReadStyle.None);
                Assert.Equal("Morning Circuit (Original Mix)", tags.Tag.Title);
                Assert.Equal("Nadia Vell", tags.Tag.Performers[0]);
                Assert.Equal("House", tags.Tag.Genres[0]);
                Assert.Equal(2024u, tags.Tag.Year);
                Assert.Single(tags.Tag.Pictures);
                // The cover must hold more than 100 bytes, so an empty or near-empty embedded
                // picture fails.
                Assert.True(tags.Tag.Pictures[0].Data.Count > 100);
                Directory.Delete(dir, true);
            }
        }

        // Remote window

        [Fact]
        public void TheRemoteWindowTakesPlaybackOverAndGivesItBackAtTheSamePosition()
        {
            using (Installation installation = new Installation())
            {
                ApplicationLogic logic = installation.Logic;
                // Two tracks are put on the playlist with false as the second argument, which
                // gives PlayNextPlaylistTrack something to start.
                logic.AddOrUpdateTracksToPlaylist(new[] { "101", "103" }.Select(id => new DLL_Track("Track " + id, "Artist " + id, "", "Label", new[] { "House" }, DateTime.Today,
                                                                                                "http://www.beatport.com/" + id + ".mp3", "")).ToList(), false);
                MediaPlayer main = installation.Player;
                // Playback is started on the UI thread and then polled for up to 30 seconds, since
                // the play state may change only after the call returns.
                OnUi(installation, () => logic.PlayNextPlaylistTrack());
                Assert.True(Installation.WaitFor(() => main.GetPlayState() == MediaPlayerPlayState.Playing, 30), "the main player did not play");
                DLL_Track playing = logic.GetPlayingPlaylistTrack();
                // Seeking to 3 seconds gives a nonzero position that the handover has to carry
                // over.
                OnUi(installation, () => main.SetCurrentMediaPosition(3));

                RemoteGUI remote = null;
                double before = 0;
                OnUi(installation, () =>
                {
                    // MainGUI.RemoteButtonClick up to ShowDialog
                    logic.SetActiveTrackList(TrackListType.Playlist);
                    // The main position is read before StopPlaylistPlaying. The seek and volume
                    // copy are applied only after PlayPlaylistFromCursor has started the track on
                    // the newly bound remote player.
                    remote = new RemoteGUI(logic);
                    before = main.GetCurrentMediaPosition();
                    logic.StopPlaylistPlaying();
                    logic.BindPlaylistMediaPlayer(remote.MediaPlayer);
                    logic.PlayPlaylistFromCursor();
                    remote.MediaPlayer.SetCurrentMediaPosition(before);
                    remote.MediaPlayer.SetMediaVolume(main.GetMediaVolume());
                    // Continuous play is enabled on whichever player the playlist is now bound to,
                    // which is the remote one after the rebinding above.
                    logic.SetContinuousPlay(logic.GetPlaylistMediaPlayer(), true);
                    // Show is used instead of ShowDialog so the OnUi call returns and the test can
                    // poll the remote player.
                    remote.Show();
                });
                Assert.True(Installation.WaitFor(() => remote.MediaPlayer.GetPlayState() == MediaPlayerPlayState.Playing, 30), "the remote player did not play");
                // After the handover the main player must no longer be playing, which shows
                // StopPlaylistPlaying took effect before rebinding.
                Assert.NotEqual(MediaPlayerPlayState.Playing, main.GetPlayState());
                Assert.Same(remote.MediaPlayer, logic.GetPlaylistMediaPlayer());
                Assert.Equal(playing, logic.GetPlayingPlaylistTrack());
                // The two-second window allows for playback advancing between the seek and this
                // check. With before near 3, any position from before to before + 2 passes.
                Assert.InRange(remote.MediaPlayer.GetCurrentMediaPosition(), before, before + 2);
                // The remote window's title is expected to include the playing track's artist.
                Assert.Contains(playing.Artist, remote.Text);

                double handedBack = 0;
                OnUi(installation, () =>
                {
                    // MainGUI.ReturnFromRemoteGUI
                    handedBack = remote.MediaPlayer.GetCurrentMediaPosition();
                    logic.StopPlaylistPlaying();
                    logic.BindPlaylistMediaPlayer(main);
                    logic.SetContinuousPlay(main, true);
                    logic.PlayPlaylistFromCursor();
                    main.SetCurrentMediaPosition(handedBack);
                    remote.Close();
                });
                Assert.True(Installation.WaitFor(() => main.GetPlayState() == MediaPlayerPlayState.Playing, 30), "the main player did not resume");
                Assert.Equal(playing, logic.GetPlayingPlaylistTrack());
                Assert.InRange(main.GetCurrentMediaPosition(), handedBack, handedBack + 2);
                // Stops playback on the UI thread before the installation is disposed.
                OnUi(installation, () => logic.StopPlaylistPlaying());
            }
        }

        // Manual sync

        private static string Sync(Installation installation, SyncGUI gui, SyncDirection direction, string folder, SyncDataType dataType, bool merge)
        {
            // Runs one manual sync round on an existing SyncGUI and returns the status label text.
            // The window is hidden, not disposed, so one instance could be reused.
            string status = null;
            OnUi(installation, () =>
            {
                // The direction is set before Show so the form opens in send or receive mode.
                gui.SetDirection(direction);
                gui.Show();
                CheckedListBox types = Find<CheckedListBox>(gui, "DataTypesList");
                // The list items are the SyncDataType values themselves, so IndexOf finds the
                // entry by enum value. A missing type gives -1, and SetItemChecked then throws.
                types.SetItemChecked(types.Items.IndexOf(dataType), true);
                Find<TextBox>(gui, "FolderPath").Text = folder;
                Find<RadioButton>(gui, merge ? "MergeRadioButton" : "OverwriteRadioButton").Checked = true;
                // The sync has to finish inside the click, because the status label is read right
                // afterwards without waiting.
                Find<Button>(gui, "SyncButton").PerformClick();
                status = Find<Label>(gui, "SyncStatusLabel").Text;
                gui.Hide();
            });
            return status;
        }

        [Fact]
        public void SendsTheShortlistToAFolderAndMergesItOnReceive()
        {
            // One folder is shared by two separate installations: the first sends its shortlist
            // into it and the second receives from it.
            string folder = StandInHost.NewTempFolder();
            Func<string, DLL_Track> track = title =>
            {
                DLL_Track t = new DLL_Track(title, "Sync Artist", "", "Sync Label", new[] { "House" }, DateTime.Today, "http://www.beatport.com/" + title + ".mp3", "");
                t.AddPrice("Beatport", new PriceData(1.49, "£", "GBP", "mp3", ""));
                return t;
            };
            using (Installation a = new Installation())
            {
                // AddOrUpdateTracksToPlaylist returns the added tracks. Single requires exactly
                // one, which is then liked with false as the second argument.
                a.Logic.LikePlaylistTrack(a.Logic.AddOrUpdateTracksToPlaylist(new[] { track("Sent One") }.ToList(), false).Single(), false);
                SyncGUI gui = null;
                // SyncGUI is constructed on the UI thread so that its handle belongs to the thread
                // where OnUi later drives it.
                OnUi(a, () => gui = new SyncGUI());
                Assert.Equal("Sent", Sync(a, gui, SyncDirection.Send, folder, SyncDataType.Shortlist, true));
                // The package name comes from SyncHelper, so the check follows whatever file the
                // send step writes.
                Assert.True(File.Exists(Path.Combine(folder, SyncHelper.GetPackageFileName())));
            }
            using (Installation b = new Installation())
            {
                b.Logic.LikePlaylistTrack(b.Logic.AddOrUpdateTracksToPlaylist(new[] { track("Kept Two") }.ToList(), false).Single(), false);
                SyncGUI gui = null;
                OnUi(b, () => gui = new SyncGUI());
                Assert.Equal("Received", Sync(b, gui, SyncDirection.Receive, folder, SyncDataType.Shortlist, true));
                // Merging keeps the receiving side's own entry and adds the sent one. Titles are
                // sorted so the comparison ignores stored order.
                Assert.Equal(new[] { "Kept Two", "Sent One" }, b.Logic.GetShortlistArray().Select(t => t.Title).OrderBy(t => t));
            }
            Directory.Delete(folder, true);
        }

        // Shopping cart

        [Fact]
        public void TheCartOfTwoShortlistedTracksReachesTheStoreCart()
        {
            using (Installation installation = new Installation())
            {
                ApplicationLogic logic = installation.Logic;
                // The tracks shortlisted next are taken from the latest tracks fetched here.
                GetLatest(installation);
                foreach (string title in new[] { "Morning Circuit", "Glass Corridor" })
                {
                    // Each title is matched by prefix with StartsWith, and LikePlaylistTrack must
                    // report success.
                    Assert.True(logic.LikePlaylistTrack(logic.GetPlaylistArray().First(t => t.Title.StartsWith(title)), true));
                }
                Assert.Equal(2, logic.GetShortlistTrackCount());

                string status = null;
                ShoppingCartStore[] stores = null;
                OnUi(installation, () =>
                {
                    using (MainShoppingCartUI gui = new MainShoppingCartUI())
                    {
                        gui.Show();
                        ListView list = Find<ListView>(gui, "CartTrackList");
                        Assert.Equal(2, list.Items.Count);
                        // Each ListView group carries its ShoppingCartStore in Tag. The stores are
                        // copied out before the form is disposed so their cart pages can be
                        // fetched later.
                        stores = list.Groups.Cast<ListViewGroup>().Select(g => (ShoppingCartStore)g.Tag).ToArray();
                        Find<Button>(gui, "AddToCartsButton").PerformClick();
                        // Adding to carts must finish within the click, because the status box is
                        // read straight after.
                        status = Find<TextBox>(gui, "CartStatusText").Text;
                    }
                });

                // Only the absence of the word failed is checked, not any particular success
                // message.
                Assert.DoesNotContain("failed", status);
                // Reads the private static CartCookies field by reflection so that the follow-up
                // requests carry the same session cookies as the add-to-cart calls.
                CookieContainer cookies = (CookieContainer)typeof(ShoppingCartHelper).GetField("CartCookies", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                int inCarts = 0;
                foreach (ShoppingCartStore store in stores)
                {
                    // Each store's view-cart address is passed through ContentFetcher.RedirectUrl,
                    // the same rewriting these tests apply to other outgoing addresses.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ContentFetcher.RedirectUrl(store.GetViewCartURL()));
                    request.CookieContainer = cookies;
                    using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
                    {
                        string page = reader.ReadToEnd();
                        // Counts the artist cells in each returned page. Across all stores two
                        // matches are required, one per shortlisted track.
                        inCarts += Regex.Matches(page, "<td class=\"artist\">Nadia Vell</td>").Count;
                    }
                }
                Assert.Equal(2, inCarts);
            }
        }

        // Login

        [Fact]
        public void TheLoginDialogConnectsTheAccountAtTheSuccessAddress()
        {
            using (Installation installation = new Installation())
            {
                ApplicationLogic logic = installation.Logic;
                WebDialogSpec spec = null;
                // The event hands over the dialog description instead of opening a window, so the
                // test can inspect it and build the form itself.
                logic.OpenWebDialogEvent += s => spec = s;
                logic.ConnectToFacebook();
                Assert.Equal(WebDialogActions.FacebookLogin, spec.Action);

                // The dialog's URL is rewritten by RedirectUrl and fetched directly to read the
                // login form.
                Uri page = new Uri(ContentFetcher.RedirectUrl(spec.URL));
                string html = new WebClient().DownloadString(page);
                // Rebuilds the form's hidden inputs as a query string. Each value is HTML-decoded
                // as written in the markup and then URL-encoded.
                string query = string.Join("&", Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" value=\"([^\"]*)\"").Cast<Match>()
                                                     .Select(m => m.Groups[1].Value + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(m.Groups[2].Value))));
                // Resolves the form action against the page address and appends the account and
                // action fields, imitating a submit.
                HttpWebRequest submit = (HttpWebRequest)WebRequest.Create(new Uri(page, Regex.Match(html, "<form[^>]*action=\"([^\"]+)\"").Groups[1].Value + "?" + query + "&account=100001&action=login"));
                // Redirects are not followed, so the Location header can be read as the success
                // address the dialog must recognise.
                submit.AllowAutoRedirect = false;
                string success;
                using (WebResponse response = submit.GetResponse())
                {
                    // Location may be relative, so it is resolved against the page.
                    success = new Uri(page, response.Headers["Location"]).ToString();
                }

                bool cancelled = false, connected = false;
                DialogResult cancelResult = DialogResult.None, result = DialogResult.None;
                OnUi(installation, () =>
                {
                    using (WebDialogGUI gui = new WebDialogGUI(logic, spec))
                    {
                        // Navigating to the login page itself does not finish the dialog, so
                        // HandleNavigated returns false.
                        Assert.False(gui.HandleNavigated(page.ToString()));
                        // A success-path address carrying an error must end the dialog as
                        // cancelled: HandleNavigated returns true and DialogResult becomes Cancel.
                        cancelled = gui.HandleNavigated(new Uri(page, "/www.facebook.com/connect/login_success.html?error=access_denied&error_reason=user_denied").ToString());
                        cancelResult = gui.DialogResult;
                    }
                    // A fresh dialog is used for the success case because the first one has
                    // already set its result.
                    using (WebDialogGUI gui = new WebDialogGUI(logic, spec))
                    {
                        connected = gui.HandleNavigated(success);
                        result = gui.DialogResult;
                    }
                });
                Assert.True(cancelled);
                Assert.Equal(DialogResult.Cancel, cancelResult);
                Assert.True(connected);
                Assert.Equal(DialogResult.OK, result);
                Assert.True(logic.IsConnectedToFacebook());
                // Connecting must also leave a positive profile id in the application settings.
                Assert.True(logic.GetApplicationSettings().ProfileId > 0);
            }
        }

        // In-app message

        [Fact]
        public void AnInAppMessageShownIsMarkedReadAndNotOfferedAgain()
        {
            // A unique message id per run keeps read marks stored by earlier runs from matching.
            string id = "dialog-" + Guid.NewGuid().ToString("N");
            // The data folder is kept so a second Installation can reopen the same data after the
            // first is disposed.
            string data = Path.Combine(StandInHost.NewTempFolder(), "LantaRel");
            using (Installation installation = new Installation(data, standIn =>
            {
                string messages = Path.Combine(standIn, "vendor", "messages.xml");
                // The callback edits the messages file before startup, replacing welcome-1 with
                // the unique id.
                File.WriteAllText(messages, File.ReadAllText(messages).Replace("welcome-1", id));
            }))
            {
                InAppMessage message = installation.Logic.GetInAppMessage();
                Assert.Equal(id, message.MessageID);
                OnUi(installation, () =>
                {
                    using (InAppMessageGUI gui = new InAppMessageGUI(installation.Logic, message))
                    {
                        gui.Show();
                        // The message's action buttons are placed in ActionButtonsPanel, and one
                        // of them must carry the text Read more.
                        Assert.Contains(gui.Controls.Find("ActionButtonsPanel", true).Single().Controls.Cast<Control>(), c => c.Text == "Read more");
                        gui.Close();
                    }
                });
                // After being shown, the same message must not be offered again in this session;
                // null means no message is left.
                InAppMessage next = installation.Logic.GetInAppMessage();
                Assert.True(next == null || next.MessageID != id);
            }
            // Reopening the same data folder checks that the read mark was persisted, not only
            // held in memory.
            using (Installation again = new Installation(data))
            {
                InAppMessage next = again.Logic.GetInAppMessage();
                Assert.True(next == null || next.MessageID != id);
            }
            Directory.Delete(data, true);
        }
    }
}
