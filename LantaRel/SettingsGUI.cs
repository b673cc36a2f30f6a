/*
 * Shows the stored general settings, checks and writes them back on Save, and records which groups
 * differ from what was stored. The constructor copies each stored value into its control, keeping
 * numbers inside each NumericUpDown's range, and fills the format list. SaveButtonClick compares
 * the controls with freshly fetched settings before any setter runs. It then applies the skip
 * options through controller setters, assigns the rest directly on the settings object and saves
 * once at the end.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace LantaRel
{
    /// <summary>
    /// General settings. Each flag tells the main window which group was changed and saved, so it
    /// can apply only that group (skip buffer and timer, geo-location and rates, shortlist rows).
    /// </summary>
    public partial class SettingsGUI : Form
    {
        private readonly ApplicationLogic _applicationController;

        public bool FastPreviewSettingsChanged { get; private set; }
        public bool PlayerSettingsChanged { get; private set; }
        public bool InternationalSettingsChanged { get; private set; }
        public bool MusicFormatSettingsChanged { get; private set; }

        public SettingsGUI(ApplicationLogic applicationController)
        {
            _applicationController = applicationController;
            InitializeComponent();

            DLL_Settings settings = _applicationController.GetApplicationSettings();
            // NumericUpDown throws when Value is set outside Minimum..Maximum, so stored values
            // are pulled into range: a stored 0 seconds shows as 1 and 200 as 120.
            FastPreviewSeconds.Value = Clamp(settings.iFastPreviewSeconds, FastPreviewSeconds);
            FastPreviewSkipPercent.Value = Clamp(settings.iFastPreviewSkipPercent, FastPreviewSkipPercent);
            SkipTracksBySameArtistCheckbox.Checked = settings.bMediaPlayerSkipTracksBySameArtist;
            SkipMixesOfSameTrackCheckbox.Checked = settings.bMediaPlayerSkipMixesOfSameTrack;
            PlayerSkipPercent.Value = Clamp(settings.iPlayerSkipPercent, PlayerSkipPercent);
            DontStreamPlaybackCheckbox.Checked = settings.DontStreamPlayback;
            WarnOnStreamingPlaybackCheckbox.Checked = settings.bWarnOnStreamingPlayback;
            ShowMessageOnPlaybackErrorsCheckbox.Checked = settings.bShowMessageOnPlaybackErrors;
            CountryCode.Text = settings.GeoLocationCountryCode ?? "";
            CurrencyCode.Text = settings.CurrencyCode ?? "";
            AutoPreloadAfterGetLatestCheckbox.Checked = settings.bAutoPreloadAfterGetLatest;
            DeleteOriginalFileAfterConversionCheckbox.Checked = settings.DeleteOriginalFileAfterConversion;
            RemoveFileFromShortlistAfterTaggingCheckbox.Checked = settings.RemoveFileFromShortlistAfterTagging;

            foreach (KeyValuePair<string, string> option in _applicationController.GetRecordingQualityOptions())
            {
                int index = MusicFormat.Items.Add(new ListOption<string>(option.Key, option.Value));
                // Selects the option whose lossy-or-not status is the opposite of the stored
                // lossless preference. With lossless preferred, "lossy" gives true != true and is
                // skipped, while any other value gives false != true and is selected. When several
                // options qualify, the last one added stays selected.
                if (option.Value.Equals("lossy") != settings.bPreferredFormatIsLossless)
                {
                    MusicFormat.SelectedIndex = index;
                }
            }
        }

        private static decimal Clamp(int value, NumericUpDown control)
        {
            return Math.Max(control.Minimum, Math.Min(control.Maximum, value));
        }

        private void SaveButtonClick(object sender, EventArgs e)
        {
            string country = CountryCode.Text.Trim();
            string currency = CurrencyCode.Text.Trim();
            // Only the length after trimming is checked; a failure leaves the dialog open with
            // nothing saved.
            if (country.Length != 2 || currency.Length != 3)
            {
                GUIHelper.ShowMessage("Settings", "Please enter a two letter country code and a three letter currency code", MessageType.Exclamation, MessageButtons.Ok);
                return;
            }

            DLL_Settings settings = _applicationController.GetApplicationSettings();

            // Worked out before the setters below are called, so each flag compares the controls
            // with the values held before this save.
            FastPreviewSettingsChanged = settings.iFastPreviewSeconds != (int)FastPreviewSeconds.Value
                                         || settings.iFastPreviewSkipPercent != (int)FastPreviewSkipPercent.Value
                                         || settings.bMediaPlayerSkipTracksBySameArtist != SkipTracksBySameArtistCheckbox.Checked
                                         || settings.bMediaPlayerSkipMixesOfSameTrack != SkipMixesOfSameTrackCheckbox.Checked;
            PlayerSettingsChanged = settings.iPlayerSkipPercent != (int)PlayerSkipPercent.Value;
            // A stored null code never equals the entered text, so this flag is set in that case.
            InternationalSettingsChanged = !country.Equals(settings.GeoLocationCountryCode) || !currency.Equals(settings.CurrencyCode);

            _applicationController.SetFastListenSkipDelay((int)FastPreviewSeconds.Value);
            _applicationController.SetFastListenSkipAmount((int)FastPreviewSkipPercent.Value);
            _applicationController.SetFastListenSkipTracksBySameArtist(SkipTracksBySameArtistCheckbox.Checked);
            _applicationController.SetFastListenSkipMixesOfSameTrack(SkipMixesOfSameTrackCheckbox.Checked);
            _applicationController.SetPlayerButtonSkipAmount((int)PlayerSkipPercent.Value);

            settings.DontStreamPlayback = DontStreamPlaybackCheckbox.Checked;
            settings.bWarnOnStreamingPlayback = WarnOnStreamingPlaybackCheckbox.Checked;
            settings.bShowMessageOnPlaybackErrors = ShowMessageOnPlaybackErrorsCheckbox.Checked;
            settings.GeoLocationCountryCode = country;
            settings.CurrencyCode = currency;
            settings.bAutoPreloadAfterGetLatest = AutoPreloadAfterGetLatestCheckbox.Checked;
            settings.DeleteOriginalFileAfterConversion = DeleteOriginalFileAfterConversionCheckbox.Checked;
            settings.RemoveFileFromShortlistAfterTagging = RemoveFileFromShortlistAfterTaggingCheckbox.Checked;

            ListOption<string> format = MusicFormat.SelectedItem as ListOption<string>;
            // Counts as a change only when the chosen format's lossiness differs from the stored
            // preference, e.g. lossless stored and "lossy" chosen. With nothing selected the
            // format is left alone and the flag stays false.
            if (format != null && format.Value.Equals("lossy") == settings.bPreferredFormatIsLossless)
            {
                MusicFormatSettingsChanged = true;
                _applicationController.SetPreferredMusicFormat(format.Value);
            }

            _applicationController.SaveApplicationSettings();

            // Setting OK tells the caller to read the Changed flags; Cancel or closing the window
            // leaves them unset.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
