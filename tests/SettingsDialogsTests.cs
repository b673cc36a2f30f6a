/*
 * Tests the settings-type dialogs by opening each form on the installation's UI thread, setting
 * its private control fields through reflection and clicking its buttons. Results are then checked
 * through ApplicationLogic getters and through a fresh DataAccessManager read of the database
 * file. Open, Get and Click wrap form creation, field lookup and button clicks. ClickAndAnswer
 * queues a click with BeginInvoke, then polls the open forms for a message box with a given title,
 * reads its text and closes it with OK. Reading the database directly confirms that values were
 * persisted, not just held by ApplicationLogic.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Xunit;

namespace LantaRel.Tests
{
    /// <summary>
    /// The settings, filters, sources, network, wizard and search dialogs opened on the program's
    /// ApplicationLogic, filled in and accepted as a user would, on the installation's UI thread.
    /// </summary>
    public class SettingsDialogsTests
    {
        /// <summary>
        /// Constructing and showing the form on the UI thread ties its handle to that thread. Later
        /// changes to the returned form must also go through OnUiThread.
        /// </summary>
        private static T Open<T>(Installation installation, Func<T> make) where T : Form
        {
            T form = null;
            installation.OnUiThread(() =>
            {
                form = make();
                form.Show();
            });
            return form;
        }

        private static T Get<T>(Form form, string name)
        {
            // Controls are read from the form's private instance fields by name, not from the
            // Controls tree. GetField returns null for an unknown name, and the GetValue call then
            // throws.
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Click(Installation installation, Form form, string button)
        {
            installation.OnUiThread(() => Get<Button>(form, button).PerformClick());
        }

        private static void Choose(ListControl list, string label)
        {
            // ListControl has no Items, so the list is cast to ComboBox or ListBox; any other
            // ListControl fails the ListBox cast.
            var items = list is ComboBox ? (System.Collections.IList)((ComboBox)list).Items : ((ListBox)list).Items;
            // Selects the entry whose ToString equals label. When none matches, FindIndex gives
            // -1, which clears the selection.
            list.SelectedIndex = items.Cast<object>().ToList().FindIndex(i => i.ToString() == label);
        }

        /// <summary>
        /// Clicks a button that raises a message box, answers the box with OK and returns its text.
        /// </summary>
        private static string ClickAndAnswer(Installation installation, Form form, string button, string title)
        {
            // BeginInvoke queues the click without waiting, because the click opens a modal box
            // and would block until that box is answered.
            form.BeginInvoke(new MethodInvoker(() => Get<Button>(form, button).PerformClick()));
            string text = null;
            Assert.True(Installation.WaitFor(() =>
            {
                installation.OnUiThread(() =>
                {
                    // The box is found among Application.OpenForms by its title, excluding the
                    // tested form in case it carries the same title.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Text == title);
                    if (box != null)
                    {
                        // The text is read from a private msgbox_text field when the box type has
                        // one. Otherwise an empty string is returned, which still ends the
                        // polling.
                        FieldInfo field = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        text = field == null ? "" : (string)field.GetValue(box);
                        // Setting DialogResult on a modal form closes it, which lets the queued
                        // click finish.
                        box.DialogResult = DialogResult.OK;
                    }
                });
                // Polled for up to 20 seconds; text stays null until a matching box has been
                // found.
                return text != null;
            }, 20), "no message box titled " + title);
            return text;
        }

        private static DataAccessManager Database(Installation installation)
        {
            // A new DataAccessManager on the installation's database file reads back what was
            // saved, independently of ApplicationLogic's in-memory state.
            return new DataAccessManager(Path.Combine(installation.DataFolder, "trackhunter.s3db"));
        }

        [Fact]
        public void GeneralAndNetworkSettingsAreSavedAndReported()
        {
            using (var installation = new Installation())
            {
                ApplicationLogic logic = installation.Logic;
                // Adding 3 to the current delay guarantees a change, so FastPreviewSettingsChanged
                // must become true.
                int delay = logic.GetFastListenSkipDelay() + 3;
                var settings = Open(installation, () => new SettingsGUI(logic));
                installation.OnUiThread(() =>
                {
                    Get<NumericUpDown>(settings, "FastPreviewSeconds").Value = delay;
                    Choose(Get<ComboBox>(settings, "MusicFormat"), "Lossless (aiff wav)");
                });
                Click(installation, settings, "SaveButton");
                // The change flags must report only what was edited, which is fast preview and
                // music format, not player or international settings.
                Assert.True(settings.FastPreviewSettingsChanged);
                Assert.False(settings.PlayerSettingsChanged);
                Assert.False(settings.InternationalSettingsChanged);
                Assert.True(settings.MusicFormatSettingsChanged);
                Assert.Equal(delay, logic.GetFastListenSkipDelay());
                DLL_Settings saved = Database(installation).LoadApplicationSettings();
                Assert.Equal(delay, saved.iFastPreviewSeconds);
                Assert.True(saved.bPreferredFormatIsLossless);

                // A second SettingsGUI gets an invalid currency code. Saving must raise a message
                // mentioning currency and leave the stored code at GBP.
                var bad = Open(installation, () => new SettingsGUI(logic));
                installation.OnUiThread(() => Get<TextBox>(bad, "CurrencyCode").Text = "POUNDS");
                Assert.Contains("currency", ClickAndAnswer(installation, bad, "SaveButton", "Settings"));
                Assert.Equal("GBP", logic.GetApplicationSettings().CurrencyCode);
                installation.OnUiThread(bad.Close);

                var network = Open(installation, () => new NetworkSettingsGUI(logic));
                installation.OnUiThread(() =>
                {
                    Get<CheckBox>(network, "UseProxyCheckbox").Checked = true;
                    Get<TextBox>(network, "ProxyAddress").Text = "127.0.0.1:3128";
                });
                Click(installation, network, "SaveButton");
                Assert.True(network.NetworkSettingsChanged);
                // saved is reloaded because the earlier copy was read before the network settings
                // were saved.
                saved = Database(installation).LoadApplicationSettings();
                Assert.True(saved.UseProxy);
                Assert.Equal("127.0.0.1:3128", saved.ProxyAddress);
            }
        }

        [Fact]
        public void FiltersAddAnExcludeFilterAndSourcesSuppressAGenre()
        {
            using (var installation = new Installation())
            {
                ApplicationLogic logic = installation.Logic;
                var filters = Open(installation, () => new FiltersGUI(logic));
                installation.OnUiThread(() =>
                {
                    Get<ComboBox>(filters, "FilterModeList").SelectedItem = "exclude";
                    Get<ComboBox>(filters, "FilterFieldList").SelectedItem = "label";
                    Get<TextBox>(filters, "FilterValue").Text = "Lowlight Records";
                });
                // The filter is first added to the dialog's list and only persisted by SaveButton,
                // which starts background work that is waited for next.
                Click(installation, filters, "AddFilterButton");
                Click(installation, filters, "SaveButton");
                Assert.True(Installation.WaitForJobs());
                DLL_Filter added = Database(installation).LoadFilters().Single(f => f.Value == "Lowlight Records");
                Assert.Equal("exclude", added.Mode);
                Assert.Equal("label", added.Key);
                Assert.Contains(logic.GetFilters(), f => f.Value == "Lowlight Records" && f.Mode == "exclude");
                // Fetching latest tracks after saving shows the exclude filter in effect: the
                // playlist is not empty, yet it holds no track from the excluded label.
                logic.GetLatestTracks(2);
                Assert.True(Installation.WaitForJobs());
                Assert.NotEmpty(logic.GetPlaylistArray());
                Assert.DoesNotContain(logic.GetPlaylistArray(), t => t.PublishingLabel == "Lowlight Records");

                string store = logic.GetAvailableDatasourceNames().Keys.First();
                // Picks the first available store and one of its genres that is not yet
                // suppressed, so saving must flip that genre.
                string genre = logic.GetSupressedGenresState()[store].First(g => !g.Value).Key;
                var sources = Open(installation, () => new SourcesGUI(logic));
                installation.OnUiThread(() =>
                {
                    Choose(Get<ListBox>(sources, "DatasourceList"), logic.GetAvailableDatasourceNames()[store]);
                    CheckedListBox genres = Get<CheckedListBox>(sources, "GenresList");
                    // Unchecking a genre in the dialog means suppressing it, and this is checked
                    // in both the logic and the database.
                    genres.SetItemChecked(genres.Items.IndexOf(genre), false);
                });
                Click(installation, sources, "SaveButton");
                Assert.True(logic.GetSupressedGenresState()[store][genre]);
                Assert.True(Database(installation).LoadDatasourceUserSettings().SuppressedGenres[store][genre]);
            }
        }

        [Fact]
        public void WizardSetsStoresGenresAndFormat()
        {
            using (var installation = new Installation())
            {
                ApplicationLogic logic = installation.Logic;
                string store = logic.GetAvailableDatasourceNames().Keys.First();
                var wizard = Open(installation, () => new ConfigWizardGUI(logic, true));
                installation.OnUiThread(() =>
                {
                    CheckedListBox stores = Get<CheckedListBox>(wizard, "StoresList");
                    for (int i = 0; i < stores.Items.Count; i++)
                    {
                        // Only the first store is left checked.
                        stores.SetItemChecked(i, i == 0);
                    }
                });
                // The wizard is stepped through with NextButton: stores, then genres and format,
                // then one more page, then a page whose Next raises an Account message box that is
                // answered with OK.
                Click(installation, wizard, "NextButton");
                string genre = null;
                installation.OnUiThread(() =>
                {
                    CheckedListBox genres = Get<CheckedListBox>(wizard, "GenresList");
                    for (int i = 0; i < genres.Items.Count; i++)
                    {
                        genres.SetItemChecked(i, i == 0);
                    }
                    genre = (string)genres.Items[0];
                    Choose(Get<ComboBox>(wizard, "MusicFormat"), "Lossless (aiff wav)");
                });
                Click(installation, wizard, "NextButton");
                Click(installation, wizard, "NextButton");
                ClickAndAnswer(installation, wizard, "NextButton", "Account");
                // The Finish label is polled for up to 10 seconds, because it appears only after
                // the box has been answered.
                Assert.True(Installation.WaitFor(() => Get<Button>(wizard, "NextButton").Text == "Finish", 10));
                Click(installation, wizard, "NextButton");

                Assert.True(logic.GetApplicationSettings().bPreferredFormatIsLossless);
                var suppressed = Database(installation).LoadDatasourceUserSettings().SuppressedGenres;
                // Stored genre keys are normalised before being compared with the list text, and
                // the chosen genre must be unsuppressed (false) for the first store.
                Assert.Contains(suppressed[store], g => !g.Value && GenreManager.GetNormalisedGenreKey(g.Key) == genre);
                // Every genre of every other store must be suppressed, since only the first store
                // stayed checked.
                Assert.All(suppressed.Where(s => s.Key != store).SelectMany(s => s.Value), g => Assert.True(g.Value));
            }
        }

        [Fact]
        public void SearchReachesTheStandInAndAnEmptySearchIsRefused()
        {
            using (var installation = new Installation())
            {
                ApplicationLogic logic = installation.Logic;
                var search = Open(installation, () => new SearchGUI(logic));
                // Searching with empty fields must show a Search message mentioning artist and
                // start no background job.
                Assert.Contains("artist", ClickAndAnswer(installation, search, "SearchButton", "Search"));
                Assert.False(BackgroundJobManager.IsProcessing());

                installation.OnUiThread(() =>
                {
                    Get<TextBox>(search, "ArtistTextBox").Text = "Ravi Sen";
                    Get<TextBox>(search, "TitleTextBox").Text = "Monsoon Drift";
                });
                Click(installation, search, "SearchButton");
                Assert.True(Installation.WaitForJobs());
                // The found track is matched by exact artist and by title prefix.
                Assert.Contains(logic.GetPlaylistArray(), t => t.Artist == "Ravi Sen" && t.Title.StartsWith("Monsoon Drift"));
                // The progress bar is polled for up to 10 seconds until it reaches 100.
                Assert.True(Installation.WaitFor(() => Get<ProgressBar>(search, "SearchProgressBar").Value == 100, 10));
                installation.OnUiThread(search.Close);
            }
        }
    }
}
