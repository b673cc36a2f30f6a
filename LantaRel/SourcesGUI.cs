/*
 * Lets the user edit two on/off options and the shown genres for each datasource, working on
 * private copies of the controller's settings. The list box holds the get-latest datasources
 * first, then any other setting names, sorted. Selecting an entry loads its options and genres
 * into the controls while _loading mutes the change handlers. The checkbox and genre handlers
 * write each click into the copies, and only Save hands both copies to the controller, so closing
 * any other way drops the edits.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace LantaRel
{
    /// <summary>
    /// The stores and their genres. Edits are made on copies of the controller's datasource
    /// settings and suppressed genres, and handed back together on Save.
    /// </summary>
    public partial class SourcesGUI : Form
    {
        /// <summary>
        /// These keys are looked up in each datasource's inner settings; a datasource lacking one
        /// gets that checkbox disabled.
        /// </summary>
        private const string UseWhenSearchingKey = "UseWhenSearching";
        private const string UseWhenRecheckingPricesKey = "UseWhenRecheckingPrices";

        private readonly ApplicationLogic _applicationController;
        private readonly SerializableDictionary<string, SerializableDictionary<string, bool>> _datasourceSettings;
        /// <summary>
        /// Maps datasource name to genre name to a flag that is true when the genre's box is
        /// unticked.
        /// </summary>
        private readonly SerializableDictionary<string, SerializableDictionary<string, bool>> _supressedGenres;
        /// <summary>
        /// These datasources are listed first, and they are the only ones whose genres can be
        /// edited.
        /// </summary>
        private readonly SortedDictionary<string, string> _getLatestDatasources;
        /// <summary>
        /// Set while the selection handler fills the controls, so the CheckedChanged and ItemCheck
        /// handlers ignore those programmatic changes instead of storing them.
        /// </summary>
        private bool _loading;

        public SourcesGUI(ApplicationLogic applicationController)
        {
            _applicationController = applicationController;
            InitializeComponent();

            GetLatestNotSupportedLabel.Text = ApplicationLogic.GetLatestNotSupportedLabel;
            _datasourceSettings = CopySettings(_applicationController.GetDatasourceSettings());
            _supressedGenres = CopySettings(_applicationController.GetSupressedGenresState());
            _getLatestDatasources = _applicationController.GetAvailableDatasourceNames();

            foreach (KeyValuePair<string, string> datasource in _getLatestDatasources)
            {
                DatasourceList.Items.Add(new ListOption<string>(datasource.Value, datasource.Key));
            }
            // Names already listed as get-latest datasources are skipped, so each name appears
            // once.
            var otherNames = new List<string>(_datasourceSettings.Keys);
            otherNames.Sort();
            foreach (string name in otherNames)
            {
                if (!_getLatestDatasources.ContainsKey(name))
                {
                    DatasourceList.Items.Add(new ListOption<string>(name, name));
                }
            }

            if (DatasourceList.Items.Count > 0)
            {
                // Setting the index raises SelectedIndexChanged, which fills the checkboxes and
                // genres for the first entry.
                DatasourceList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Copies both levels, so edits to the result never reach the source's inner dictionaries;
        /// a null source gives an empty dictionary.
        /// </summary>
        internal static SerializableDictionary<string, SerializableDictionary<string, bool>> CopySettings(SerializableDictionary<string, SerializableDictionary<string, bool>> source)
        {
            var copy = new SerializableDictionary<string, SerializableDictionary<string, bool>>();
            if (source != null)
            {
                foreach (string outerKey in source.Keys)
                {
                    var inner = new SerializableDictionary<string, bool>();
                    foreach (KeyValuePair<string, bool> entry in source[outerKey])
                    {
                        inner[entry.Key] = entry.Value;
                    }
                    copy[outerKey] = inner;
                }
            }
            return copy;
        }

        private string SelectedDatasourceName()
        {
            var selected = DatasourceList.SelectedItem as ListOption<string>;
            return selected == null ? null : selected.Value;
        }

        private void DatasourceListSelectedIndexChanged(object sender, EventArgs e)
        {
            string name = SelectedDatasourceName();
            if (name == null)
            {
                return;
            }

            _loading = true;
            SerializableDictionary<string, bool> options;
            _datasourceSettings.TryGetValue(name, out options);
            UseWhenSearchingCheckbox.Enabled = options != null && options.ContainsKey(UseWhenSearchingKey);
            // Enabled is tested first, so options is indexed only when it exists and holds the
            // key; a missing key shows the box unticked and disabled.
            UseWhenSearchingCheckbox.Checked = UseWhenSearchingCheckbox.Enabled && options[UseWhenSearchingKey];
            UseWhenRecheckingPricesCheckbox.Enabled = options != null && options.ContainsKey(UseWhenRecheckingPricesKey);
            UseWhenRecheckingPricesCheckbox.Checked = UseWhenRecheckingPricesCheckbox.Enabled && options[UseWhenRecheckingPricesKey];

            GenresList.Items.Clear();
            SerializableDictionary<string, bool> genres;
            // Genres appear only for a get-latest datasource that also has a genre entry;
            // otherwise the list stays empty and the not-supported label shows.
            bool canGetLatest = _getLatestDatasources.ContainsKey(name) && _supressedGenres.TryGetValue(name, out genres);
            GetLatestNotSupportedLabel.Visible = !canGetLatest;
            if (canGetLatest)
            {
                var genreNames = new List<string>(_supressedGenres[name].Keys);
                genreNames.Sort();
                foreach (string genre in genreNames)
                {
                    // The flag is inverted for display: a genre stored as false appears ticked.
                    GenresList.Items.Add(genre, !_supressedGenres[name][genre]);
                }
            }
            _loading = false;
        }

        private void DatasourceOptionCheckedChanged(object sender, EventArgs e)
        {
            string name = SelectedDatasourceName();
            if (_loading || name == null || !_datasourceSettings.ContainsKey(name))
            {
                return;
            }
            // Both checkboxes share this handler, so the sender decides which key is written.
            string key = sender == UseWhenSearchingCheckbox ? UseWhenSearchingKey : UseWhenRecheckingPricesKey;
            _datasourceSettings[name][key] = ((CheckBox)sender).Checked;
        }

        private void GenresListItemCheck(object sender, ItemCheckEventArgs e)
        {
            string name = SelectedDatasourceName();
            if (_loading || name == null || !_supressedGenres.ContainsKey(name))
            {
                return;
            }
            // ItemCheck fires before the item's state changes, so e.NewValue holds the new state;
            // ticking stores false and unticking stores true.
            _supressedGenres[name][(string)GenresList.Items[e.Index]] = e.NewValue != CheckState.Checked;
        }

        private void SaveButtonClick(object sender, EventArgs e)
        {
            // Passes the copies themselves, so the controller receives every edit made since the
            // form opened.
            _applicationController.SetDatasourceUserSettings(_datasourceSettings, _supressedGenres);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
