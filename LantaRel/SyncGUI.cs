/*
 * Lets the user pick data types, a transfer method and, when receiving, a write action, then runs
 * one sync through SyncHelper.Synchronise. SetDirection clears every choice and re-enables the
 * button, which is also how the form is reused for the other direction. SyncButtonClick reads the
 * controls at click time and reports the outcome in SyncStatusLabel rather than in a message box.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Core;
using Core.SyncLogic;
using log4net;

namespace LantaRel
{
    /// <summary>
    /// Manual sync with another installation: the chosen data is sent as a package into a folder
    /// or through the account, or received from there, merged with or overwriting this
    /// installation's data. One instance serves both directions; SetDirection resets it.
    /// </summary>
    public partial class SyncGUI : Form
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private SyncDirection _direction;

        public SyncGUI()
        {
            InitializeComponent();
            // The items are the enum values themselves, not their text, which is what lets
            // SyncButtonClick cast CheckedItems back to SyncDataType.
            foreach (SyncDataType dataType in Enum.GetValues(typeof(SyncDataType)))
            {
                DataTypesList.Items.Add(dataType);
            }
            SetDirection(SyncDirection.Send);
        }

        public void SetDirection(SyncDirection direction)
        {
            _direction = direction;
            bool sending = direction == SyncDirection.Send;

            Text = sending ? "Send" : "Receive";
            DirectionLabel.Text = sending ? "Choose what to send to your other installations" : "Choose what to receive from your other installations";
            SyncButton.Text = sending ? "Send" : "Receive";
            // Clears ticks left from an earlier run so that switching direction never carries a
            // selection over.
            for (int i = 0; i < DataTypesList.Items.Count; i++)
            {
                DataTypesList.SetItemChecked(i, false);
            }
            // The merge/overwrite choice only matters when receiving, and Merge is restored as the
            // default.
            WriteActionPanel.Visible = !sending;
            MergeRadioButton.Checked = true;
            NetworkRadioButton.Enabled = SyncHelper.NetworkSyncAvailable();
            // Filesystem is selected after the network option's availability is set, so a disabled
            // Network button is never the selected method.
            FilesystemRadioButton.Checked = true;
            SyncStatusLabel.Text = "";
            SyncButton.Enabled = true;
        }

        private void TransferMethodCheckedChanged(object sender, EventArgs e)
        {
            // The folder box and its browse button are usable only with the filesystem method.
            FolderPath.Enabled = BrowseFolderButton.Enabled = FilesystemRadioButton.Checked;
        }

        private void BrowseFolderButtonClick(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = FolderPath.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    FolderPath.Text = dialog.SelectedPath;
                }
            }
        }

        private void SyncButtonClick(object sender, EventArgs e)
        {
            var dataTypes = new List<SyncDataType>();
            foreach (SyncDataType dataType in DataTypesList.CheckedItems)
            {
                dataTypes.Add(dataType);
            }
            SyncTransferMethod transferMethod = FilesystemRadioButton.Checked ? SyncTransferMethod.Filesystem : SyncTransferMethod.Network;
            SynchWriteAction writeAction = MergeRadioButton.Checked ? SynchWriteAction.Merge : SynchWriteAction.Overwrite;

            Cursor = Cursors.WaitCursor;
            try
            {
                // The trimmed folder path is passed whatever the method, and the write action is
                // passed even when sending.
                SyncHelper.Synchronise(_direction, transferMethod, dataTypes, writeAction, FolderPath.Text.Trim());
                SyncStatusLabel.Text = _direction == SyncDirection.Send ? "Sent" : "Received";
                // Stays disabled after success until SetDirection runs again, so one click sends
                // or receives once.
                SyncButton.Enabled = false;
            }
            catch (SyncException ex)
            {
                // SyncException messages are shown as they are without logging, while any other
                // exception is logged in full and shown with a prefix.
                SyncStatusLabel.Text = ex.Message;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Sync failed [" + ex + "]");
                SyncStatusLabel.Text = "Sync failed: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }
    }
}
