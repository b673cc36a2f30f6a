/*
 * Turns the shortlist into per-store carts and pushes them to the stores.
 * GetShortlistGroupedByStore prices each shortlisted track with its cheapest accurate price for
 * the configured format and currency, drops tracks that cannot be bought, and groups the rest into
 * one ShoppingCartStore per price source. Each store then builds add-to-cart URLs from its
 * datasource, checks the login marker on the view-cart page if needed, and sends GET or POST
 * requests. All of these requests share one cookie container. SetAppLogic must run before the
 * grouping is asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using APICommon;
using APICommon.Common;

namespace Core.ShoppingCartLogic
{
    /// <summary>
    /// Buying the shortlist: each track goes to the store with its cheapest price, and each store's cart is filled
    /// the way the store describes.
    /// </summary>
    public static class ShoppingCartHelper
    {
        /// <summary>
        /// Set by SetAppLogic; GetShortlistGroupedByStore reads the settings, the datasources and
        /// the shortlist through it, so that call has to come first.
        /// </summary>
        private static ApplicationLogic _appLogic;

        /// <summary>
        /// Cart requests share the store sessions they are given.
        /// </summary>
        internal static readonly CookieContainer CartCookies = new CookieContainer();

        public static void SetAppLogic(ApplicationLogic appLogic)
        {
            _appLogic = appLogic;
        }

        public static List<ShoppingCartStore> GetShortlistGroupedByStore()
        {
            var settings = _appLogic.GetApplicationSettings();
            var datasourceManager = _appLogic.GetDatasourceManager();
            // Keyed by price.Source, so every track whose cheapest price comes from the same store
            // lands in one ShoppingCartStore.
            var stores = new Dictionary<string, ShoppingCartStore>();
            foreach (var track in _appLogic.GetShortlistArray())
            {
                var price = datasourceManager.GetCheapestAccuratePrice(track, settings.bPreferredFormatIsLossless, settings.CurrencyCode);
                // A track with no accurate price for the preferred format and currency goes into
                // no cart at all.
                if (price == null)
                {
                    continue;
                }
                var datasource = datasourceManager.GetRegisteredDatasourceByName(price.Source);
                // Tracks priced by an unregistered source, or by one whose CanPurchase is false,
                // are skipped in the same way.
                if (datasource == null || !datasource.CanPurchase())
                {
                    continue;
                }
                ShoppingCartStore store;
                if (!stores.TryGetValue(price.Source, out store))
                {
                    // The store keeps the same format preference and currency used here, so its
                    // total and its cart URLs match the prices chosen in this loop.
                    store = new ShoppingCartStore(datasource, settings.bPreferredFormatIsLossless, settings.CurrencyCode);
                    stores.Add(price.Source, store);
                }
                // The display text keeps only what follows the first comma, trimmed; with no
                // comma, IndexOf gives -1, so -1 + 1 = 0 and the whole string is kept.
                var priceString = datasource.BuildAccuratePriceString(price, settings.bPreferredFormatIsLossless, settings.CurrencyCode);
                store.Items.Add(new ShoppingCartItem
                    {
                        Track = track,
                        Price = price,
                        PriceValue = datasource.BuildAccuratePrice(price, settings.bPreferredFormatIsLossless, settings.CurrencyCode),
                        PriceString = priceString.Substring(priceString.IndexOf(',') + 1).Trim()
                    });
            }
            // Stores are ordered by their display label, and items inside a store keep shortlist
            // order.
            return stores.Values.OrderBy(s => s.StoreName).ToList();
        }
    }

    public class ShoppingCartItem
    {
        public DLL_Track Track { get; set; }
        public DLL_TrackPrice Price { get; set; }
        public double PriceValue { get; set; }
        public string PriceString { get; set; }
    }

    public class ShoppingCartStore
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly bool _lossless;
        private readonly string _currencyCode;

        internal ShoppingCartStore(TrackDatasource datasource, bool lossless, string currencyCode)
        {
            Datasource = datasource;
            _lossless = lossless;
            _currencyCode = currencyCode;
            Items = new List<ShoppingCartItem>();
        }

        public TrackDatasource Datasource { get; private set; }
        public List<ShoppingCartItem> Items { get; private set; }

        public string StoreName
        {
            get { return Datasource.GetLabel(); }
        }

        public string TotalPriceString
        {
            get
            {
                // Total of item prices: 1.49 and 0.99 give the currency symbol plus "2.48",
                // formatted with the current culture; a total of zero or less shows as "Free".
                var total = Items.Sum(i => i.PriceValue);
                return total > 0 ? CurrencyManager.GetCurrencySymbol(_currencyCode) + total.ToString("F2") : "Free";
            }
        }

        public bool CartIsMultiItemCapable
        {
            get { return Datasource.CartIsMultiItemCapable; }
        }

        public bool CartRequiresLogin
        {
            get { return Datasource.CartRequiresLogin; }
        }

        public bool AddToCartInBrowser
        {
            get { return Datasource.AddToCartInBrowser; }
        }

        public string GetViewCartURL()
        {
            return Datasource.GetViewCartURL();
        }

        public string GetCartLoginURL()
        {
            return Datasource.GetCartLoginURL();
        }

        /// <summary>
        /// One URL for the whole cart when the store takes several items at once, else one per item.
        /// </summary>
        public List<string> GetAddToCartURLs()
        {
            var urls = new List<string>();
            if (Datasource.CartIsMultiItemCapable)
            {
                // Each item's track goes in with its chosen price placed first, and all of them
                // share one URL.
                urls.Add(Datasource.GetAddTracksToCartURL(Items.Select(i => TrackWithCartPrice(i)).ToList(), _lossless));
            }
            else
            {
                urls.AddRange(Items.Select(i => Datasource.GetAddTrackToCartURL(TrackWithCartPrice(i), _lossless)));
            }
            // Null or empty URLs from the datasource are dropped, so the list can be shorter than
            // Items or even empty.
            return urls.Where(u => !string.IsNullOrEmpty(u)).ToList();
        }

        /// <summary>
        /// Puts the items into the store's cart. False, with the reason, when the store needs the browser or a login first.
        /// </summary>
        public bool AddItemsToCart(out string message)
        {
            // Checks run in this order because the login test below fetches a page; a browser-only
            // store never triggers that request.
            if (Datasource.AddToCartInBrowser)
            {
                message = StoreName + " takes its cart in the browser";
                return false;
            }
            if (Datasource.CartRequiresLogin && !IsLoggedIn())
            {
                message = "Please log in to " + StoreName + " first";
                return false;
            }

            var urls = GetAddToCartURLs();
            if (urls.Count == 0)
            {
                message = "No item can be added to the " + StoreName + " cart";
                return false;
            }
            // Requests go one at a time and the first failure ends the loop, so URLs sent before
            // it can already be in the cart when false comes back.
            try
            {
                foreach (var url in urls)
                {
                    SendCartRequest(url);
                }
                // A single combined URL for several items reports the item count, e.g. 3 items in
                // 1 URL gives "3 items added"; otherwise the number of URLs sent is reported.
                message = urls.Count == 1 && Items.Count > 1 ? Items.Count + " items added to the " + StoreName + " cart" : urls.Count + " item(s) added to the " + StoreName + " cart";
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Add to cart failed at [" + StoreName + "]"));
                message = "Adding to the " + StoreName + " cart failed: " + VendorHttp.DescribeFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// The store's own cart code picks the first price, so the chosen price goes first.
        /// </summary>
        private static DLL_Track TrackWithCartPrice(ShoppingCartItem item)
        {
            // The reordered price list is built on the value Clone returns, not on item.Track.
            var track = ObjectCopier.Clone(item.Track);
            // The chosen price comes first, and any other price with the same Source, CatNumber
            // and Format is dropped so it is not listed twice; the remaining prices keep their
            // order.
            track.Prices = new List<DLL_TrackPrice> { item.Price }.Concat(track.Prices.Where(p => !(p.Source == item.Price.Source && p.CatNumber == item.Price.CatNumber && p.Format == item.Price.Format))).ToList();
            return track;
        }

        private bool IsLoggedIn()
        {
            // With no marker configured, the store is treated as logged in and no page is fetched.
            if (string.IsNullOrEmpty(Datasource.CartLoggedInString))
            {
                return true;
            }
            const string negation = "!NOT!";
            var page = Encoding.UTF8.GetString(Fetch(CreateCartRequest(Datasource.GetViewCartURL(), "GET")));
            var marker = Datasource.CartLoggedInString;
            // A marker starting with "!NOT!" means logged in when the rest of it is absent from
            // the view-cart page, e.g. "!NOT!Sign in" is true when "Sign in" does not appear; any
            // other marker must appear in the page.
            return marker.StartsWith(negation) ? !page.Contains(marker.Substring(negation.Length)) : page.Contains(marker);
        }

        private void SendCartRequest(string url)
        {
            HttpWebRequest request;
            if (Datasource.AddToCartIsPost)
            {
                var queryStart = url.IndexOf('?');
                var body = Encoding.UTF8.GetBytes(queryStart < 0 ? "" : url.Substring(queryStart + 1));
                request = CreateCartRequest(queryStart < 0 ? url : url.Substring(0, queryStart), "POST");
                request.ContentType = Datasource.CartPostContentType;
                // HttpWebRequest needs ContentLength set before GetRequestStream is called.
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            else
            {
                request = CreateCartRequest(url, "GET");
            }
            // The response body is read and then discarded; an error status makes GetResponse
            // throw, and AddItemsToCart catches that.
            Fetch(request);
            LogWriter.Info("Added to cart at [" + StoreName + "] [" + url + "]");
        }

        private HttpWebRequest CreateCartRequest(string url, string method)
        {
            var request = VendorHttp.CreateRequest(url, method);
            // Every store uses the one shared container, so cookies set by the view-cart fetch in
            // IsLoggedIn go out again with the later add requests.
            request.CookieContainer = ShoppingCartHelper.CartCookies;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            if (!string.IsNullOrEmpty(Datasource.AddToCartReferer))
            {
                request.Referer = Datasource.AddToCartReferer;
            }
            if (!string.IsNullOrEmpty(Datasource.AddToCartClientAccepts))
            {
                request.Accept = Datasource.AddToCartClientAccepts;
            }
            if (Datasource.AddToCartCustomHeaders != null)
            {
                // Only entries with a colon are used, and they are split at the first one, so
                // "X-Token: a:b" sets X-Token to "a:b".
                foreach (var header in Datasource.AddToCartCustomHeaders.Where(h => h.Contains(':')))
                {
                    var separator = header.IndexOf(':');
                    request.Headers[header.Substring(0, separator).Trim()] = header.Substring(separator + 1).Trim();
                }
            }
            return request;
        }

        private static byte[] Fetch(HttpWebRequest request)
        {
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                // With no response stream the result is an empty array.
                if (stream != null)
                {
                    stream.CopyTo(memory);
                }
                return memory.ToArray();
            }
        }
    }
}
