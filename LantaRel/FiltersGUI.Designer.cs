namespace LantaRel
{
    public partial class FiltersGUI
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
            this.FilterList = new System.Windows.Forms.ListView();
            this.FieldColumn = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.ModeColumn = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.ValueColumn = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.MatchColumn = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.EditPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.FilterModeList = new System.Windows.Forms.ComboBox();
            this.FilterFieldList = new System.Windows.Forms.ComboBox();
            this.FilterMatchList = new System.Windows.Forms.ComboBox();
            this.FilterValue = new System.Windows.Forms.TextBox();
            this.AddFilterButton = new System.Windows.Forms.Button();
            this.UpdateFilterButton = new System.Windows.Forms.Button();
            this.RemoveFilterButton = new System.Windows.Forms.Button();
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.CancelFiltersButton = new System.Windows.Forms.Button();
            this.SaveButton = new System.Windows.Forms.Button();
            this.EditPanel.SuspendLayout();
            this.ButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // FilterList
            // 
            this.FilterList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ModeColumn,
            this.FieldColumn,
            this.MatchColumn,
            this.ValueColumn});
            this.FilterList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FilterList.FullRowSelect = true;
            this.FilterList.HideSelection = false;
            this.FilterList.MultiSelect = false;
            this.FilterList.Name = "FilterList";
            this.FilterList.TabIndex = 0;
            this.FilterList.View = System.Windows.Forms.View.Details;
            this.FilterList.SelectedIndexChanged += new System.EventHandler(this.FilterListSelectedIndexChanged);
            // 
            // ModeColumn
            // 
            this.ModeColumn.Text = "Mode";
            this.ModeColumn.Width = 70;
            // 
            // FieldColumn
            // 
            this.FieldColumn.Text = "Field";
            this.FieldColumn.Width = 70;
            // 
            // MatchColumn
            // 
            this.MatchColumn.Text = "Match";
            this.MatchColumn.Width = 70;
            // 
            // ValueColumn
            // 
            this.ValueColumn.Text = "Value";
            this.ValueColumn.Width = 250;
            // 
            // EditPanel
            // 
            this.EditPanel.AutoSize = true;
            this.EditPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.EditPanel.Name = "EditPanel";
            this.EditPanel.Controls.Add(this.FilterModeList);
            this.EditPanel.Controls.Add(this.FilterFieldList);
            this.EditPanel.Controls.Add(this.FilterMatchList);
            this.EditPanel.Controls.Add(this.FilterValue);
            this.EditPanel.Controls.Add(this.AddFilterButton);
            this.EditPanel.Controls.Add(this.UpdateFilterButton);
            this.EditPanel.Controls.Add(this.RemoveFilterButton);
            // 
            // FilterModeList
            // 
            this.FilterModeList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.FilterModeList.Items.AddRange(new object[] { "include", "exclude" });
            this.FilterModeList.Name = "FilterModeList";
            this.FilterModeList.Size = new System.Drawing.Size(70, 21);
            this.FilterModeList.TabIndex = 1;
            // 
            // FilterFieldList
            // 
            this.FilterFieldList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.FilterFieldList.Items.AddRange(new object[] { "artist", "remixer", "label", "genre" });
            this.FilterFieldList.Name = "FilterFieldList";
            this.FilterFieldList.Size = new System.Drawing.Size(70, 21);
            this.FilterFieldList.TabIndex = 2;
            // 
            // FilterMatchList
            // 
            this.FilterMatchList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.FilterMatchList.Items.AddRange(new object[] { "contains", "is only" });
            this.FilterMatchList.Name = "FilterMatchList";
            this.FilterMatchList.Size = new System.Drawing.Size(70, 21);
            this.FilterMatchList.TabIndex = 3;
            // 
            // FilterValue
            // 
            this.FilterValue.Name = "FilterValue";
            this.FilterValue.Size = new System.Drawing.Size(160, 20);
            this.FilterValue.TabIndex = 4;
            // 
            // AddFilterButton
            // 
            this.AddFilterButton.Name = "AddFilterButton";
            this.AddFilterButton.TabIndex = 5;
            this.AddFilterButton.Text = "Add";
            this.AddFilterButton.UseVisualStyleBackColor = true;
            this.AddFilterButton.Click += new System.EventHandler(this.AddFilterButtonClick);
            // 
            // UpdateFilterButton
            // 
            this.UpdateFilterButton.Name = "UpdateFilterButton";
            this.UpdateFilterButton.TabIndex = 6;
            this.UpdateFilterButton.Text = "Change";
            this.UpdateFilterButton.UseVisualStyleBackColor = true;
            this.UpdateFilterButton.Click += new System.EventHandler(this.UpdateFilterButtonClick);
            // 
            // RemoveFilterButton
            // 
            this.RemoveFilterButton.Name = "RemoveFilterButton";
            this.RemoveFilterButton.TabIndex = 7;
            this.RemoveFilterButton.Text = "Remove";
            this.RemoveFilterButton.UseVisualStyleBackColor = true;
            this.RemoveFilterButton.Click += new System.EventHandler(this.RemoveFilterButtonClick);
            // 
            // ButtonsPanel
            // 
            this.ButtonsPanel.AutoSize = true;
            this.ButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.ButtonsPanel.Name = "ButtonsPanel";
            this.ButtonsPanel.Controls.Add(this.CancelFiltersButton);
            this.ButtonsPanel.Controls.Add(this.SaveButton);
            // 
            // CancelFiltersButton
            // 
            this.CancelFiltersButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelFiltersButton.Name = "CancelFiltersButton";
            this.CancelFiltersButton.TabIndex = 9;
            this.CancelFiltersButton.Text = "Cancel";
            this.CancelFiltersButton.UseVisualStyleBackColor = true;
            // 
            // SaveButton
            // 
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.TabIndex = 8;
            this.SaveButton.Text = "Save";
            this.SaveButton.UseVisualStyleBackColor = true;
            this.SaveButton.Click += new System.EventHandler(this.SaveButtonClick);
            // 
            // FiltersGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CancelFiltersButton;
            this.ClientSize = new System.Drawing.Size(560, 360);
            this.Controls.Add(this.FilterList);
            this.Controls.Add(this.EditPanel);
            this.Controls.Add(this.ButtonsPanel);
            this.MinimizeBox = false;
            this.Name = "FiltersGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Filters";
            this.EditPanel.ResumeLayout(false);
            this.EditPanel.PerformLayout();
            this.ButtonsPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ListView FilterList;
        private System.Windows.Forms.ColumnHeader FieldColumn;
        private System.Windows.Forms.ColumnHeader ModeColumn;
        private System.Windows.Forms.ColumnHeader ValueColumn;
        private System.Windows.Forms.ColumnHeader MatchColumn;
        private System.Windows.Forms.FlowLayoutPanel EditPanel;
        private System.Windows.Forms.ComboBox FilterModeList;
        private System.Windows.Forms.ComboBox FilterFieldList;
        private System.Windows.Forms.ComboBox FilterMatchList;
        private System.Windows.Forms.TextBox FilterValue;
        private System.Windows.Forms.Button AddFilterButton;
        private System.Windows.Forms.Button UpdateFilterButton;
        private System.Windows.Forms.Button RemoveFilterButton;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        private System.Windows.Forms.Button CancelFiltersButton;
        private System.Windows.Forms.Button SaveButton;
    }
}
