namespace LantaRel
{
    public partial class SourcesGUI
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.SourcesLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.DatasourceList = new System.Windows.Forms.ListBox();
            this.UseWhenSearchingCheckbox = new System.Windows.Forms.CheckBox();
            this.UseWhenRecheckingPricesCheckbox = new System.Windows.Forms.CheckBox();
            this.GetLatestNotSupportedLabel = new System.Windows.Forms.Label();
            this.GenresList = new System.Windows.Forms.CheckedListBox();
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.CancelSourcesButton = new System.Windows.Forms.Button();
            this.SaveButton = new System.Windows.Forms.Button();
            this.SourcesLayoutPanel.SuspendLayout();
            this.ButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // SourcesLayoutPanel
            // 
            this.SourcesLayoutPanel.ColumnCount = 2;
            this.SourcesLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 180F));
            this.SourcesLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.SourcesLayoutPanel.RowCount = 4;
            this.SourcesLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.SourcesLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.SourcesLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.SourcesLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.SourcesLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SourcesLayoutPanel.Padding = new System.Windows.Forms.Padding(6);
            this.SourcesLayoutPanel.Name = "SourcesLayoutPanel";
            this.SourcesLayoutPanel.Controls.Add(this.DatasourceList, 0, 0);
            this.SourcesLayoutPanel.SetRowSpan(this.DatasourceList, 4);
            this.SourcesLayoutPanel.Controls.Add(this.UseWhenSearchingCheckbox, 1, 0);
            this.SourcesLayoutPanel.Controls.Add(this.UseWhenRecheckingPricesCheckbox, 1, 1);
            this.SourcesLayoutPanel.Controls.Add(this.GetLatestNotSupportedLabel, 1, 2);
            this.SourcesLayoutPanel.Controls.Add(this.GenresList, 1, 3);
            // 
            // DatasourceList
            // 
            this.DatasourceList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DatasourceList.Name = "DatasourceList";
            this.DatasourceList.TabIndex = 0;
            this.DatasourceList.SelectedIndexChanged += new System.EventHandler(this.DatasourceListSelectedIndexChanged);
            // 
            // UseWhenSearchingCheckbox
            // 
            this.UseWhenSearchingCheckbox.AutoSize = true;
            this.UseWhenSearchingCheckbox.Name = "UseWhenSearchingCheckbox";
            this.UseWhenSearchingCheckbox.TabIndex = 1;
            this.UseWhenSearchingCheckbox.Text = "Use When Searching";
            this.UseWhenSearchingCheckbox.CheckedChanged += new System.EventHandler(this.DatasourceOptionCheckedChanged);
            // 
            // UseWhenRecheckingPricesCheckbox
            // 
            this.UseWhenRecheckingPricesCheckbox.AutoSize = true;
            this.UseWhenRecheckingPricesCheckbox.Name = "UseWhenRecheckingPricesCheckbox";
            this.UseWhenRecheckingPricesCheckbox.TabIndex = 2;
            this.UseWhenRecheckingPricesCheckbox.Text = "Use When Rechecking Prices";
            this.UseWhenRecheckingPricesCheckbox.CheckedChanged += new System.EventHandler(this.DatasourceOptionCheckedChanged);
            // 
            // GetLatestNotSupportedLabel
            // 
            this.GetLatestNotSupportedLabel.AutoSize = true;
            this.GetLatestNotSupportedLabel.MaximumSize = new System.Drawing.Size(300, 0);
            this.GetLatestNotSupportedLabel.Name = "GetLatestNotSupportedLabel";
            this.GetLatestNotSupportedLabel.Visible = false;
            // 
            // GenresList
            // 
            this.GenresList.CheckOnClick = true;
            this.GenresList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GenresList.Name = "GenresList";
            this.GenresList.TabIndex = 3;
            this.GenresList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.GenresListItemCheck);
            // 
            // ButtonsPanel
            // 
            this.ButtonsPanel.AutoSize = true;
            this.ButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.ButtonsPanel.Name = "ButtonsPanel";
            this.ButtonsPanel.Controls.Add(this.CancelSourcesButton);
            this.ButtonsPanel.Controls.Add(this.SaveButton);
            // 
            // CancelSourcesButton
            // 
            this.CancelSourcesButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelSourcesButton.Name = "CancelSourcesButton";
            this.CancelSourcesButton.TabIndex = 5;
            this.CancelSourcesButton.Text = "Cancel";
            this.CancelSourcesButton.UseVisualStyleBackColor = true;
            // 
            // SaveButton
            // 
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.TabIndex = 4;
            this.SaveButton.Text = "Save";
            this.SaveButton.UseVisualStyleBackColor = true;
            this.SaveButton.Click += new System.EventHandler(this.SaveButtonClick);
            // 
            // SourcesGUI
            // 
            this.AcceptButton = this.SaveButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CancelSourcesButton;
            this.ClientSize = new System.Drawing.Size(520, 400);
            this.Controls.Add(this.SourcesLayoutPanel);
            this.Controls.Add(this.ButtonsPanel);
            this.MinimizeBox = false;
            this.Name = "SourcesGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Sources";
            this.ButtonsPanel.ResumeLayout(false);
            this.SourcesLayoutPanel.ResumeLayout(false);
            this.SourcesLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel SourcesLayoutPanel;
        private System.Windows.Forms.ListBox DatasourceList;
        private System.Windows.Forms.CheckBox UseWhenSearchingCheckbox;
        private System.Windows.Forms.CheckBox UseWhenRecheckingPricesCheckbox;
        private System.Windows.Forms.Label GetLatestNotSupportedLabel;
        private System.Windows.Forms.CheckedListBox GenresList;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        private System.Windows.Forms.Button CancelSourcesButton;
        private System.Windows.Forms.Button SaveButton;
    }
}
