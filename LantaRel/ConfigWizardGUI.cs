/*
 * Builds the setup wizard's pages from the controller's saved store and genre state and its format
 * and fetch-timespan options. It then walks the user through the panels in the order of _pages,
 * one visible at a time. Next checks the page being left, Back just steps down, and Next on the
 * last page calls Finish. Finish writes stores, genres and format, and on the first run only the
 * timespan, back through the controller. The genre list is rebuilt from the checked stores each
 * time the stores page is left, so what the genres page offers depends on the stores chosen before
 * it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace LantaRel
{
    /// <summary>
    /// Setup wizard: stores, genres, format (and on the first run how far back the first fetch
    /// goes), the account, then Finish, which hands every choice to the controller.
    /// </summary>
    public partial class ConfigWizardGUI : Form
    {
        private readonly ApplicationLogic _applicationController;
        private readonly bool _firstRun;
        /// <summary>
        /// Wizard order: _currentPage indexes this array, and ShowPage and NextButtonClick compare
        /// against these panels to decide what to do.
        /// </summary>
        private readonly Control[] _pages;
        /// <summary>
        /// Normalised genre keys to pre-check. The constructor seeds them from the saved state, and
        /// FillGenresList replaces them with the on-screen checks once the genre list has been
        /// filled.
        /// </summary>
        private readonly List<string> _chosenGenres = new List<string>();
        private int _currentPage;

        /// <summary>
        /// Lets BeginInvoke re-enter MovePastCreateAccountStepIfActive on the form's thread.
        /// </summary>
        internal delegate void MovePastCreateAccountStepIfActiveCallback();

        public ConfigWizardGUI(ApplicationLogic applicationController, bool firstRun)
        {
            _applicationController = applicationController;
            _firstRun = firstRun;
            InitializeComponent();
            _pages = new Control[] { StoresPage, GenresPage, PreferencesPage, AccountPage, FinishPage };

            SerializableDictionary<string, SerializableDictionary<string, bool>> supressedGenres = _applicationController.GetSupressedGenresState();
            bool anyStoreActive = false;
            foreach (KeyValuePair<string, string> datasource in _applicationController.GetAvailableDatasourceNames())
            {
                bool active = false;
                SerializableDictionary<string, bool> genres;
                // A store counts as chosen when any of its saved genres has the value false. For
                // example, store A with {House: true, Techno: false} is checked and the normalised
                // key of Techno is remembered, only once even if several stores share it.
                if (supressedGenres.TryGetValue(datasource.Key, out genres))
                {
                    foreach (KeyValuePair<string, bool> genre in genres)
                    {
                        if (!genre.Value)
                        {
                            active = true;
                            string normalised = GenreManager.GetNormalisedGenreKey(genre.Key);
                            if (!_chosenGenres.Contains(normalised))
                            {
                                _chosenGenres.Add(normalised);
                            }
                        }
                    }
                }
                anyStoreActive |= active;
                StoresList.Items.Add(new ListOption<string>(datasource.Value, datasource.Key), active);
            }
            // With no saved choice at all, every store starts checked rather than none.
            if (!anyStoreActive)
            {
                for (int i = 0; i < StoresList.Items.Count; i++)
                {
                    StoresList.SetItemChecked(i, true);
                }
            }

            DLL_Settings settings = _applicationController.GetApplicationSettings();
            foreach (KeyValuePair<string, string> option in _applicationController.GetRecordingQualityOptions())
            {
                int index = MusicFormat.Items.Add(new ListOption<string>(option.Key, option.Value));
                // Selects the "lossy" option when lossless is not preferred. When lossless is
                // preferred, each non-"lossy" option is selected in turn, so the last of them
                // stays selected.
                if (option.Value.Equals("lossy") != settings.bPreferredFormatIsLossless)
                {
                    MusicFormat.SelectedIndex = index;
                }
            }

            foreach (KeyValuePair<string, TimeSpan> option in _applicationController.GetInitialFetchTimespanOptions())
            {
                int index = FetchTimespan.Items.Add(new ListOption<TimeSpan>(option.Key, option.Value));
                // The first option is selected as a fallback, and an option equal to the saved
                // default then overrides it. For example, options of 7, 30 and 90 days with a
                // default of 30 end with 30 selected.
                if (option.Value.Equals(settings.DefaultFetchTimespan) || FetchTimespan.SelectedIndex < 0)
                {
                    FetchTimespan.SelectedIndex = index;
                }
            }
            // The timespan controls show only on the first run, and Finish applies the timespan
            // only then.
            FetchTimespanLabel.Visible = FetchTimespan.Visible = _firstRun;

            ShowPage(0);
        }

        /// <summary>
        /// Called when the account gets connected; when the account page is showing, the wizard
        /// moves on to the next page.
        /// </summary>
        public void MovePastCreateAccountStepIfActive()
        {
            // Connection can be reported from another thread, so the call is queued onto the
            // form's thread and returns at once.
            if (InvokeRequired)
            {
                BeginInvoke(new MovePastCreateAccountStepIfActiveCallback(MovePastCreateAccountStepIfActive));
                return;
            }

            UpdateAccountStatus();
            // On any other page only the status is refreshed, so a late connection never skips a
            // different page.
            if (_pages[_currentPage] == AccountPage)
            {
                ShowPage(_currentPage + 1);
            }
        }

        private void ShowPage(int page)
        {
            _currentPage = page;
            for (int i = 0; i < _pages.Length; i++)
            {
                // Exactly one panel is visible; all of them are docked to fill the same area.
                _pages[i].Visible = i == page;
            }
            BackButton.Enabled = page > 0;
            // On the last page Next becomes Finish, which NextButtonClick routes to Finish.
            NextButton.Text = page == _pages.Length - 1 ? "Finish" : "Next >";
            if (_pages[page] == AccountPage)
            {
                UpdateAccountStatus();
            }
        }

        private void UpdateAccountStatus()
        {
            bool connected = _applicationController.IsConnectedToFacebook();
            AccountStatusLabel.Text = connected ? "Connected" : "Not connected";
            ConnectToFacebookButton.Enabled = !connected;
        }

        private List<string> CheckedValues(CheckedListBox list)
        {
            var values = new List<string>();
            foreach (object item in list.CheckedItems)
            {
                var option = item as ListOption<string>;
                // Store items are ListOption entries and yield their datasource key; genre items
                // are plain strings and yield themselves.
                values.Add(option != null ? option.Value : (string)item);
            }
            return values;
        }

        private void FillGenresList()
        {
            // An empty list means the genres page has not been built yet, so the saved choices are
            // kept. Otherwise the current checks replace them before the rebuild, so going back to
            // change stores keeps those genres checked if they are still offered.
            if (GenresList.Items.Count > 0)
            {
                _chosenGenres.Clear();
                _chosenGenres.AddRange(CheckedValues(GenresList));
            }
            GenresList.Items.Clear();
            foreach (string genre in _applicationController.GetAvailableGenresForSpecifiedDatasources(CheckedValues(StoresList)))
            {
                GenresList.Items.Add(genre, _chosenGenres.Contains(genre));
            }
        }

        private void BackButtonClick(object sender, EventArgs e)
        {
            if (_currentPage > 0)
            {
                ShowPage(_currentPage - 1);
            }
        }

        private void NextButtonClick(object sender, EventArgs e)
        {
            Control page = _pages[_currentPage];
            if (page == StoresPage)
            {
                // The stores page blocks when no store is checked; otherwise it rebuilds the genre
                // list for the checked stores.
                if (StoresList.CheckedItems.Count == 0)
                {
                    GUIHelper.ShowMessage("Stores", "Please choose at least one store", MessageType.Exclamation, MessageButtons.Ok);
                    return;
                }
                FillGenresList();
            }
            else if (page == GenresPage && GenresList.CheckedItems.Count == 0)
            {
                GUIHelper.ShowMessage("Genres", "Please choose at least one genre", MessageType.Exclamation, MessageButtons.Ok);
                return;
            }
            else if (page == AccountPage && !_applicationController.IsConnectedToFacebook())
            {
                // Leaving the account page without a connection needs confirmation; Cancel stays
                // on the page.
                if (MessageBox.Show(this, ApplicationLogic.SkipAccountCreationMessage, "Account", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                {
                    return;
                }
            }
            else if (page == FinishPage)
            {
                // Finish closes the form, so there is no page to advance to.
                Finish();
                return;
            }
            ShowPage(_currentPage + 1);
        }

        private void ConnectToFacebookButtonClick(object sender, EventArgs e)
        {
            // The connection state is read back afterwards rather than assumed from the call.
            _applicationController.ConnectToFacebook();
            if (_applicationController.IsConnectedToFacebook())
            {
                MovePastCreateAccountStepIfActive();
            }
            else
            {
                UpdateAccountStatus();
            }
        }

        private void Finish()
        {
            // Stores and genres are saved together in one call, since the genres were offered for
            // the checked stores.
            _applicationController.SetPreferredDatasourceGenres(CheckedValues(StoresList), CheckedValues(GenresList));

            var format = MusicFormat.SelectedItem as ListOption<string>;
            if (format != null)
            {
                _applicationController.SetPreferredMusicFormat(format.Value);
            }

            var timespan = FetchTimespan.SelectedItem as ListOption<TimeSpan>;
            // Off the first run the timespan controls are hidden and their selection is ignored.
            if (_firstRun && timespan != null)
            {
                _applicationController.SetPreferredFetchTimespan(timespan.Value);
            }

            // DialogResult OK tells the ShowDialog caller the choices were saved; the Cancel
            // button returns Cancel instead.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
