namespace LantaRel.ShoppingCart
{
    public partial class MainShoppingCartUI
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
            this.CartTrackList = new System.Windows.Forms.ListView();
            this.Title = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.Artist = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.PublishingLabel = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.Price = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.CartStatusText = new System.Windows.Forms.TextBox();
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.CloseCartButton = new System.Windows.Forms.Button();
            this.AddToCartsButton = new System.Windows.Forms.Button();
            this.ButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // CartTrackList
            // 
            this.CartTrackList.CheckBoxes = true;
            this.CartTrackList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.Title,
            this.Artist,
            this.PublishingLabel,
            this.Price});
            this.CartTrackList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.CartTrackList.FullRowSelect = true;
            this.CartTrackList.Name = "CartTrackList";
            this.CartTrackList.TabIndex = 0;
            this.CartTrackList.View = System.Windows.Forms.View.Details;
            // 
            // Title
            // 
            this.Title.Text = "Title";
            this.Title.Width = 200;
            // 
            // Artist
            // 
            this.Artist.Text = "Artist";
            this.Artist.Width = 150;
            // 
            // PublishingLabel
            // 
            this.PublishingLabel.Text = "Label";
            this.PublishingLabel.Width = 120;
            // 
            // Price
            // 
            this.Price.Text = "Price";
            this.Price.Width = 70;
            // 
            // CartStatusText
            // 
            this.CartStatusText.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.CartStatusText.Multiline = true;
            this.CartStatusText.Name = "CartStatusText";
            this.CartStatusText.ReadOnly = true;
            this.CartStatusText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.CartStatusText.Size = new System.Drawing.Size(560, 70);
            this.CartStatusText.TabStop = false;
            // 
            // ButtonsPanel
            // 
            this.ButtonsPanel.AutoSize = true;
            this.ButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.ButtonsPanel.Name = "ButtonsPanel";
            this.ButtonsPanel.Controls.Add(this.CloseCartButton);
            this.ButtonsPanel.Controls.Add(this.AddToCartsButton);
            // 
            // CloseCartButton
            // 
            this.CloseCartButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CloseCartButton.Name = "CloseCartButton";
            this.CloseCartButton.TabIndex = 2;
            this.CloseCartButton.Text = "Close";
            this.CloseCartButton.UseVisualStyleBackColor = true;
            // 
            // AddToCartsButton
            // 
            this.AddToCartsButton.AutoSize = true;
            this.AddToCartsButton.Name = "AddToCartsButton";
            this.AddToCartsButton.TabIndex = 1;
            this.AddToCartsButton.Text = "Add to store carts";
            this.AddToCartsButton.UseVisualStyleBackColor = true;
            this.AddToCartsButton.Click += new System.EventHandler(this.AddToCartsButtonClick);
            // 
            // MainShoppingCartUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CloseCartButton;
            this.ClientSize = new System.Drawing.Size(580, 420);
            this.Controls.Add(this.CartTrackList);
            this.Controls.Add(this.CartStatusText);
            this.Controls.Add(this.ButtonsPanel);
            this.MinimizeBox = false;
            this.Name = "MainShoppingCartUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Buy Shortlist";
            this.ButtonsPanel.ResumeLayout(false);
            this.ButtonsPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ListView CartTrackList;
        private System.Windows.Forms.ColumnHeader Title;
        private System.Windows.Forms.ColumnHeader Artist;
        private System.Windows.Forms.ColumnHeader PublishingLabel;
        private System.Windows.Forms.ColumnHeader Price;
        private System.Windows.Forms.TextBox CartStatusText;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        private System.Windows.Forms.Button CloseCartButton;
        private System.Windows.Forms.Button AddToCartsButton;
    }
}
