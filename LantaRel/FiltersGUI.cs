/*
 * Edits a working copy of the controller's filters in a ListView and hands the whole list back
 * only on Save. The constructor fills one row per filter and stores the DLL_Filter object in the
 * row's Tag. Add, Change and Remove only build or drop rows and never call the controller.
 * Selecting a row copies its filter into the edit fields, and MakeFilterFromFields turns those
 * fields back into a new filter. Cancel has no handler, so closing that way leaves the
 * controller's filters as they were.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace LantaRel
{
    /// <summary>
    /// Filter editor: include filters follow an artist, remixer, label or genre, exclude filters
    /// keep them out of the playlist. Save hands the edited set to the controller, which works out
    /// what was added, changed and removed, stores it and filters the playlist.
    /// </summary>
    public partial class FiltersGUI : Form
    {
        private readonly ApplicationLogic _applicationController;

        public FiltersGUI(ApplicationLogic applicationController)
        {
            _applicationController = applicationController;
            InitializeComponent();

            foreach (DLL_Filter filter in _applicationController.GetFilters())
            {
                FilterList.Items.Add(MakeFilterItem(filter));
            }

            // These indices refer to the designer's item lists, so a new filter starts as exclude,
            // artist, contains; reordering those lists changes these defaults.
            FilterModeList.SelectedIndex = 1;
            FilterFieldList.SelectedIndex = 0;
            FilterMatchList.SelectedIndex = 0;
        }

        private static ListViewItem MakeFilterItem(DLL_Filter filter)
        {
            // The sub-item order must match the designer's column order: Mode, Field, Match,
            // Value.
            var item = new ListViewItem(new[] { filter.Mode, filter.Key, filter.Match, filter.Value });
            // The Tag holds the filter itself, which selection and Save read back instead of
            // parsing the row text.
            item.Tag = filter;
            return item;
        }

        private DLL_Filter MakeFilterFromFields()
        {
            // Surrounding spaces are dropped, e.g. "  house " becomes "house", and input of only
            // spaces counts as empty.
            string value = FilterValue.Text.Trim();
            if (value.Length == 0)
            {
                GUIHelper.ShowMessage("Filters", "Please enter the text to filter on", MessageType.Exclamation, MessageButtons.Ok);
                // Null tells both callers to leave the list unchanged.
                return null;
            }
            // The arguments go in the order field, mode, value, match, which differs from the
            // column order.
            return new DLL_Filter((string)FilterFieldList.SelectedItem, (string)FilterModeList.SelectedItem, value, (string)FilterMatchList.SelectedItem);
        }

        private void FilterListSelectedIndexChanged(object sender, EventArgs e)
        {
            // The event also fires when a row is deselected; the fields then keep their last
            // values.
            if (FilterList.SelectedItems.Count == 0)
            {
                return;
            }
            var filter = (DLL_Filter)FilterList.SelectedItems[0].Tag;
            FilterModeList.SelectedItem = filter.Mode;
            FilterFieldList.SelectedItem = filter.Key;
            FilterMatchList.SelectedItem = filter.Match;
            FilterValue.Text = filter.Value;
        }

        private void AddFilterButtonClick(object sender, EventArgs e)
        {
            DLL_Filter filter = MakeFilterFromFields();
            if (filter != null)
            {
                // With MultiSelect off, selecting the new row deselects the old one. It also
                // raises SelectedIndexChanged, which writes the same values back into the fields.
                FilterList.Items.Add(MakeFilterItem(filter)).Selected = true;
            }
        }

        private void UpdateFilterButtonClick(object sender, EventArgs e)
        {
            if (FilterList.SelectedItems.Count == 0)
            {
                return;
            }
            DLL_Filter filter = MakeFilterFromFields();
            if (filter != null)
            {
                int index = FilterList.SelectedIndices[0];
                // Replacing at the same index keeps the filter's place in the list, which is the
                // order Save passes on. The new item starts unselected, hence the next line.
                FilterList.Items[index] = MakeFilterItem(filter);
                FilterList.Items[index].Selected = true;
            }
        }

        private void RemoveFilterButtonClick(object sender, EventArgs e)
        {
            if (FilterList.SelectedItems.Count > 0)
            {
                FilterList.Items.Remove(FilterList.SelectedItems[0]);
            }
        }

        private void SaveButtonClick(object sender, EventArgs e)
        {
            var filters = new List<DLL_Filter>();
            foreach (ListViewItem item in FilterList.Items)
            {
                // Every row's Tag here is set by MakeFilterItem, so the cast holds for all rows.
                filters.Add((DLL_Filter)item.Tag);
            }

            _applicationController.RebuildFilters(filters);
            _applicationController.PersistFilters();

            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
