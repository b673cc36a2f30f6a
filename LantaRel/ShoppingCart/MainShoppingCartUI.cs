/*
 * Lists the shortlisted tracks in one group per store and turns the ticked rows into store
 * purchases when the button is pressed. Each group's Tag holds its ShoppingCartStore and each
 * row's Tag holds its ShoppingCartItem. The click handler can therefore rebuild every store's item
 * list from the ticks alone. BuyFromStore then tries the store's own cart call, falls back to
 * browser pages, and reports the store's message on every path.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Core;
using Core.ShoppingCartLogic;

namespace LantaRel.ShoppingCart
{
    /// <summary>
    /// The shortlist grouped by the store with each track's cheapest price in the preferred
    /// format. The ticked tracks go into each store's cart, then the store's cart page opens in
    /// the browser; stores that take their cart in the browser get their add-to-cart pages
    /// opened there, and stores that need a login first get their login page.
    /// </summary>
    public partial class MainShoppingCartUI : Form
    {
        /// <summary>
        /// Fetched once; these same store objects sit in the group Tags and have their Items lists
        /// rewritten on each click.
        /// </summary>
        private readonly List<ShoppingCartStore> _stores;

        public MainShoppingCartUI()
        {
            InitializeComponent();

            _stores = ShoppingCartHelper.GetShortlistGroupedByStore();
            foreach (ShoppingCartStore store in _stores)
            {
                var group = new ListViewGroup(store.StoreName + " (" + store.TotalPriceString + ")");
                group.Tag = store;
                CartTrackList.Groups.Add(group);
                foreach (ShoppingCartItem item in store.Items)
                {
                    var row = new ListViewItem(new[] { item.Track.Title, item.Track.Artist, item.Track.PublishingLabel, item.PriceString }, group);
                    row.Tag = item;
                    // Every row starts ticked, so an untouched form buys the whole list.
                    row.Checked = true;
                    CartTrackList.Items.Add(row);
                }
            }

            // With no stores there is nothing to buy, so the button is disabled and the status box
            // says why.
            if (_stores.Count == 0)
            {
                CartStatusText.Text = "None of the shortlisted tracks has a price at a store that sells it";
                AddToCartsButton.Enabled = false;
            }
        }

        private void ReportStatus(string message)
        {
            CartStatusText.AppendText(message + Environment.NewLine);
        }

        private void AddToCartsButtonClick(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                foreach (ListViewGroup group in CartTrackList.Groups)
                {
                    var store = (ShoppingCartStore)group.Tag;
                    // The store's own list is emptied and refilled with the ticked items only,
                    // while the row Tags keep every item, so a later click with different ticks
                    // rebuilds it correctly.
                    store.Items.Clear();
                    foreach (ListViewItem row in group.Items)
                    {
                        if (row.Checked)
                        {
                            store.Items.Add((ShoppingCartItem)row.Tag);
                        }
                    }
                    // A store with nothing ticked is skipped, so no page opens for it.
                    if (store.Items.Count > 0)
                    {
                        BuyFromStore(store);
                    }
                }
            }
            finally
            {
                // Restored in finally, so an exception from a store still brings back the normal
                // cursor, though stores after it are not handled.
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Tries three routes in order, and at most one runs. If the store adds the items itself,
        /// its cart page opens. Otherwise, a store that takes its cart in the browser gets one page
        /// per add-to-cart URL and then the cart page. Otherwise, a store that needs a login gets
        /// its login page, if it has a login URL. When no route applies nothing opens, but the
        /// message is still reported.
        /// </summary>
        private void BuyFromStore(ShoppingCartStore store)
        {
            string message;
            if (store.AddItemsToCart(out message))
            {
                NetworkHelper.OpenURLInBrowser(store.GetViewCartURL());
            }
            else if (store.AddToCartInBrowser)
            {
                foreach (string url in store.GetAddToCartURLs())
                {
                    NetworkHelper.OpenURLInBrowser(url);
                }
                NetworkHelper.OpenURLInBrowser(store.GetViewCartURL());
            }
            else if (store.CartRequiresLogin && !string.IsNullOrEmpty(store.GetCartLoginURL()))
            {
                NetworkHelper.OpenURLInBrowser(store.GetCartLoginURL());
            }
            // The message comes from AddItemsToCart's out parameter, which the call must assign
            // whether it succeeds or not.
            ReportStatus(message);
        }
    }
}
