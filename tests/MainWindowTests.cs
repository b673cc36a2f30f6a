/*
 * Runs the whole application window against a prepared data folder. The test writes settings
 * flagged as run before plus one stored playlist track into a new database, builds MainGUI on the
 * shared UI thread from Installation, then uses the Get Latest menu and the Next button while
 * watching the ListView and the Windows Media Player control. Every read of a control goes through
 * OnUi, on the window's thread. WaitFor polls a condition and closes any modal dialog it finds,
 * recording the dialog's type and title in _closedDialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using APICommon.Common;
using AxWMPLib;
using Core;
using Xunit;

namespace LantaRel.Tests
{
    /// <summary>
    /// The main window built as Program.Main builds it, on a data folder that has run before and
    /// holds one playlist track, driven through its menus and buttons under Xvfb. Dialogs and
    /// message boxes that open on the way are closed as a user would close them.
    /// </summary>
    public class MainWindowTests
    {
        private MainGUI _window;
        private readonly List<string> _closedDialogs = new List<string>();

        private T OnUi<T>(Func<T> read)
        {
            // Control.Invoke runs the delegate on the window's thread and blocks until it returns.
            // The result comes back as object and is cast.
            return (T)_window.Invoke(read);
        }

        private bool WaitFor(Func<bool> condition, int seconds)
        {
            // Each poll closes modal dialogs first, so a dialog opened by a click does not stall
            // the run, then checks the condition on the UI thread.
            return Installation.WaitFor(() => { CloseDialogs(); return OnUi(condition); }, seconds);
        }

        private void Click(Func<ToolStripItem> menuItem, string button = null)
        {
            // BeginInvoke queues the click without waiting. A click that opens a modal dialog
            // would otherwise keep the call from returning until the dialog closes.
            _window.BeginInvoke(new MethodInvoker(() =>
            {
                if (button == null) menuItem().PerformClick(); else ((Button)_window.Controls.Find(button, true).Single()).PerformClick();
            }));
        }

        private void CloseDialogs()
        {
            OnUi(() =>
            {
                // The list is copied before any form closes, because closing changes
                // Application.OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != _window && f.Visible && f.Modal).ToList())
                {
                    _closedDialogs.Add(form.GetType().Name + ": " + form.Text);
                    form.Close();
                }
                return 0;
            });
        }

        private static ToolStripMenuItem Find(ToolStripItemCollection items, params string[] path)
        {
            // Captions are compared with "&" removed. Each path part goes one level down the
            // drop-down items, and Single throws on a missing or duplicated caption.
            ToolStripMenuItem item = items.OfType<ToolStripMenuItem>().Single(i => i.Text.Replace("&", "") == path[0]);
            return path.Length == 1 ? item : Find(item.DropDownItems, path.Skip(1).ToArray());
        }

        private static string PreviewOfRow(ListView list, int row)
        {
            // The expected URL is the row's preview URL after ContentFetcher.RedirectUrl, to
            // compare with what the player holds.
            return ContentFetcher.RedirectUrl(((DLL_Track)list.Items[row].Tag).GetPreviewURL());
        }

        [Fact]
        public void OpensWithTheStoredListsGetsTheLatestWeekAndPlaysOnToTheNextTrack()
        {
            StandInHost.Server.ToString();
            string data = Directory.CreateDirectory(Path.Combine(StandInHost.NewTempFolder(), "LantaRel")).FullName;
            Installation.UseDataFolder(data);
            DataAccessManager db = new DataAccessManager(Path.Combine(data, "trackhunter.s3db"));
            DLL_Settings settings = db.LoadApplicationSettings();
            // Settings are loaded, flagged as run before and saved back before the window exists.
            settings.bApplicationHasRunBefore = true;
            db.SaveApplicationSettings(settings);
            // The stored track is 30 days old, so it is the only row until Get Latest adds newer
            // ones.
            db.AddTrackToList(new DLL_Track("Stored Tune", "Stored Artist", "", "", new[] { "House" }, DateTime.Today.AddDays(-30),
                "http://assets.boomkat.com/previews/101.mp3", ""), TrackListType.Playlist);

            Installation.OnSharedUiThread(() =>
            {
                SplashScreen.ShowScreen();
                MainGUI window = new MainGUI();
                // _window is set only once the handle exists, because Invoke and BeginInvoke need
                // a created handle.
                window.HandleCreated += (s, e) => _window = window;
                window.Show();
            }, false);
            try
            {
                Assert.True(Installation.WaitFor(() => _window != null, 60), "the main window did not open");
                ListView playlist = OnUi(() => (ListView)_window.Controls.Find("PlaylistTrackList", true).Single());
                AxWindowsMediaPlayer player = OnUi(() => (AxWindowsMediaPlayer)_window.Controls.Find("MainWindowsMediaPlayer", true).Single());
                // Waits until startup background work has ended as well as for the stored row to
                // appear.
                Assert.True(WaitFor(() => playlist.Items.Count == 1 && !BackgroundJobManager.IsProcessing(), 20), "the stored track is not listed");
                Assert.Equal("Stored Tune", OnUi(() => playlist.Items[0].SubItems[1].Text));

                Click(() => Find(((MenuStrip)_window.Controls.Find("menuStrip1", true).Single()).Items, "Tracks", "Get Latest", "1 week"));
                Assert.True(WaitFor(() => playlist.Items.Count > 5 && !BackgroundJobManager.IsProcessing(), 120), "get latest added no rows");
                Assert.Contains(OnUi(() => playlist.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToList()), t => t.StartsWith("Morning Circuit"));

                Click(null, "NextButton");
                Assert.True(WaitFor(() => player.playState == WMPPlayState.wmppsPlaying, 20), "the first track does not play");
                string first = OnUi(() => player.URL);
                Assert.Equal(OnUi(() => PreviewOfRow(playlist, 0)), first);
                // There is no further click here: the player must finish the first preview and
                // move on to row 1 by itself.
                Assert.True(WaitFor(() => player.URL != first && player.playState == WMPPlayState.wmppsPlaying, 30), "the end of media did not advance");
                Assert.Equal(OnUi(() => PreviewOfRow(playlist, 1)), OnUi(() => player.URL));
            }
            finally
            {
                if (_window != null)
                {
                    // The window is closed through its own thread. Dialog errors are ignored while
                    // waiting, since the window may already be disposed.
                    _window.BeginInvoke(new MethodInvoker(_window.Close));
                    Installation.WaitFor(() => { try { CloseDialogs(); } catch (Exception) { } return _window.IsDisposed; }, 60);
                }
            }
        }
    }
}
