/*
 * Runs the store datasources end to end against the local HTTP server from StandInHost, whose
 * Catalogue holds the expected answers. It covers get-latest chunking, search across result pages,
 * price rechecks, cart add URLs, parsing of a hand-built listing page, genre lookup by id, and
 * stores listed by name only. Each test gets a fresh DatasourceManager from Manager, which opens a
 * new database file in a new temp folder. Results are compared as sorted "artist | title | date"
 * keys, so the order in which a store returns tracks does not matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using APICommon.Common;
using Core;
using Core.ShoppingCartLogic;
using Core.TrackDatasourceConfiguration;
using StandInServer;
using Xunit;

namespace LantaRel.Tests
{
    /// <summary>
    /// The stores with their own addresses and parsing (Traxsource, What People Play, TrackItDown), run through
    /// DatasourceManager over the factory's datasource list against the stand-in server.
    /// </summary>
    public class HandCodedStoresTests
    {
        [Theory]
        [InlineData("TraxSource", "traxsource")]
        [InlineData("TraxSourceStems", "traxsourcestems")]
        [InlineData("What People Play", "wpp")]
        [InlineData("WhatPeoplePlayStems", "wppstems")]
        [InlineData("TrackItDown", "trackitdown")]
        public void GetLatestYieldsTheStoresCatalogueTracksOfTheLastTwoWeeksWithPrices(string name, string store)
        {
            // ResetAllCursors starts every datasource from its first page. ChunksToFetch stays
            // true until all have run out, and each GetNextChunk call uses exclude filtering over
            // a 14-day span.
            DatasourceManager manager = Manager(name);
            List<DLL_Track> found = new List<DLL_Track>();
            manager.ResetAllCursors();
            while (manager.ChunksToFetch())
            {
                found.AddRange(manager.GetNextChunk(FilterMode.Exclude, 14));
            }

            // Only catalogue entries at most 14 days old are expected. A missing recent track
            // fails the test, and so does an older one that leaked in.
            Assert.Equal(Keys(Catalogue.ForStore(store).Where(t => t.DaysBeforeToday <= 14)), Keys(found));
            // Every track found must carry a price from this datasource with a positive amount, a
            // three-letter currency and a non-empty catalogue number.
            Assert.All(found, t => Assert.Contains(t.Prices, p => p.Source == name && p.Price > 0 && p.Currency.Length == 3 && p.CatNumber.Length > 0));
        }

        [Theory]
        [InlineData("TraxSource", "traxsource")]
        [InlineData("What People Play", "wpp")]
        [InlineData("TrackItDown", "trackitdown")]
        public void SearchFollowsTheNextPagesAndRecheckFindsTheTrackAgain(string name, string store)
        {
            DatasourceManager manager = Manager(name);
            // Single asserts that exactly one datasource, the named one, is enabled for searching.
            TrackDatasource datasource = manager.GetRegisteredDatasourcesForSearching().Single();

            List<DLL_Track> found = datasource.SearchTrackData(new SearchCriteria("", "", "Lowlight Records", false));
            Assert.Equal(Keys(Catalogue.Search(store, "Lowlight Records")), Keys(found));
            // The label's catalogue answer is longer than one server page. Matching it in full
            // therefore shows the search follows next-page links.
            Assert.True(found.Count > StandIn.PageSize);

            DLL_Track shortlisted = found.First(t => t.Title == "Neon Rain (Extended Mix)");
            // The recheck starts from a bare track holding only title, artist, label and date. It
            // must return the same price and format pairs, in the same order, as the search did.
            DLL_Track rechecked = manager.GetRegisteredDatasourcesForRecheckingPrices(true).Single()
                .SearchRecheckPricesTrackData(new DLL_Track(shortlisted.Title, shortlisted.Artist, "", shortlisted.PublishingLabel, new string[0], shortlisted.ReleaseDate, "", ""));
            Assert.Equal(shortlisted.Prices.Select(p => p.Price + p.Format), rechecked.Prices.Select(p => p.Price + p.Format));
        }

        [Theory]
        [InlineData("TraxSource", "http://traxsource.com/scripts/shopcart.php?act=sc_add&title_id=101&track_id={0}&bitrate=1")]
        [InlineData("What People Play", "https://www.whatpeopleplay.com/ajax/addToCart/{0}")]
        [InlineData("TrackItDown", "https://www.trackitdown.net/basket/add/{0}.json?format=320MP3")]
        public void CartHoldsOneAddUrlPerShortlistedTrack(string name, string urlPattern)
        {
            DatasourceManager manager = Manager(name);
            TrackDatasource datasource = manager.GetRegisteredDatasourceByName(name);
            // The expected URLs below hold ids 101 and 102, so exactly two of the artist's tracks
            // must be released today.
            List<DLL_Track> circuitEp = datasource.SearchTrackData(new SearchCriteria("Nadia Vell", "")).Where(t => t.ReleaseDate == DateTime.Today).ToList();

            // The flags name only non-public instance constructors, so this reaches
            // ShoppingCartStore's non-public constructor with the datasource, false and the
            // currency code.
            ShoppingCartStore cart = (ShoppingCartStore)Activator.CreateInstance(typeof(ShoppingCartStore), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { datasource, false, "GBP" }, null);
            cart.Items.AddRange(circuitEp.Select(t => new ShoppingCartItem { Track = t, Price = t.Prices[0] }));

            // GetAddToCartURLs returns one URL per cart item, with the track id filled into the
            // store pattern. Sorting makes the check independent of item order.
            Assert.Equal(new[] { string.Format(urlPattern, 101), string.Format(urlPattern, 102) }, cart.GetAddToCartURLs().OrderBy(u => u));
        }

        [Theory]
        [InlineData("What People Play", "wpp", "107")]
        [InlineData("WhatPeoplePlayStems", "wppstems", "132")]
        public void AListingWithoutAPlayLinkIsSkippedAndTheRestOfThePageKept(string name, string store, string releaseId)
        {
            TrackDatasource datasource = Manager(name).GetRegisteredDatasourceByName(name);
            // One template yields a listing block of the release page markup: {0} is the release
            // id in the link and {1} is the content of the play area. The headline carries today's
            // date as dd-MM-yyyy.
            string listing = "<div class=\"listItem \"><div class=\"headline\"><div class=\"headline_1\">" + DateTime.Today.ToString("dd-MM-yyyy") + "</div><div class=\"headline_3\">Techno</div></div>"
                + "<div class=\"col_2\"><div><p><a href=\"/release/{0}\">release</a></p></div></div><div class=\"foot\"><div class=\"playaddalltoplayer\">{1}</div></div></div>";
            // The first block (release 1) has an empty play area. The second has a playRelease
            // link for the release under test.
            string page = string.Format(listing, "1", "") + string.Format(listing, releaseId, "<a onclick=\"playRelease('" + releaseId + "');\">play</a>");

            TrackFetchResult result = datasource.ExtractTrackDataFromResponse("https://www.whatpeopleplay.com/releases/search", page, false, true);

            // The expected result is the whole release from the catalogue. The playable block must
            // expand into all its tracks, and the block without a play link must add none.
            Assert.Equal(Catalogue.ReleaseOf(Catalogue.Find(releaseId), store).Select(t => t.Artist + " | " + t.FullTitle), result.GetTracksFound().Select(t => t.Artist + " | " + t.Title));
        }

        [Theory]
        [InlineData("4", "House")]
        [InlineData("16", "Minimal")]
        [InlineData("20", "Techno")]
        [InlineData("24", "Soulful House")]
        public void TheTraxsourceGenreOfAListingUrlMatchesItsWholeId(string id, string genre)
        {
            TrackDatasource traxsource = Manager("TraxSource").GetRegisteredDatasourceByName("TraxSource");
            // The genre lookup is private, so it is found by reflection and given a listing URL
            // whose gf parameter carries the id.
            MethodInfo genreOf = traxsource.GetType().GetMethod("GetGenreNameFromValueContainedInString", BindingFlags.Instance | BindingFlags.NonPublic);

            // Id 24 must give Soulful House, not House, even though it ends in 4. Matching part of
            // an id is not enough.
            Assert.Equal(genre, genreOf.Invoke(traxsource, new object[] { "http://www.traxsource.com/just-added?cn=tracks&ipp=100&ob=r_date&gf=" + id }));
        }

        [Fact]
        public void StoresTheFilesOnlyNameAreListedButClaimNoCapability()
        {
            DatasourceManager manager = Manager();
            string[] namedOnly = { "Amazon", "DjTunesCom", "iTunes" };

            // The three datasources must appear among all registered ones, in this order.
            Assert.Equal(namedOnly, manager.GetAllRegisteredDatasources().Where(d => namedOnly.Contains(d.GetName())).Select(d => d.GetName()));
            foreach (TrackDatasource datasource in namedOnly.Select(manager.GetRegisteredDatasourceByName))
            {
                // Even with searching and rechecking switched on, none of the capability lists may
                // contain them, and none can purchase.
                datasource.SetUseWhenSearching(true);
                datasource.SetUseWhenRecheckingPrices(true);
                Assert.DoesNotContain(datasource, manager.GetRegisteredDatasourcesForGetLatest());
                Assert.DoesNotContain(datasource, manager.GetRegisteredDatasourcesForSearching());
                Assert.DoesNotContain(datasource, manager.GetRegisteredDatasourcesForRecheckingPrices(false));
                Assert.DoesNotContain(datasource, manager.GetFindFriendlyRegisteredDatasources());
                Assert.False(datasource.CanPurchase());
            }
        }

        private static Catalogue Catalogue
        {
            get { return StandInHost.Server.Catalogue; }
        }

        /// <summary>
        /// A DatasourceManager over the named datasources of the factory's list (all of them when none is named).
        /// </summary>
        private static DatasourceManager Manager(params string[] names)
        {
            // Fails here with a clear message if the shared server did not start, instead of
            // failing later with connection errors.
            Assert.NotNull(StandInHost.Server);
            DataAccessManager dataAccessManager = new DataAccessManager(Path.Combine(StandInHost.NewTempFolder(), "stores.s3db"));
            DLL_Settings settings = new DLL_Settings { GeoLocationCountryCode = "GB", CurrencyCode = "GBP" };
            // The factory is static, so each call initialises it with this test's database before
            // building the list.
            TrackDatasourceConfigFactory.Initialise(dataAccessManager);
            List<TrackDatasource> datasources = TrackDatasourceConfigFactory.CreateDatasourceList(settings, new Version(1, 0, 0, 0));
            // An empty names array keeps every datasource. Otherwise only those whose GetName is
            // one of the names are kept.
            return new DatasourceManager(datasources.Where(d => names.Length == 0 || names.Contains(d.GetName())).ToList(), dataAccessManager, settings);
        }

        /// <summary>
        /// The catalogue side uses FullTitle where the track side uses Title, so both overloads
        /// produce the same key for the same track.
        /// </summary>
        private static List<string> Keys(IEnumerable<CatalogueTrack> tracks)
        {
            return tracks.Select(t => t.Artist + " | " + t.FullTitle + " | " + t.ReleaseDate.ToString("yyyy-MM-dd")).OrderBy(k => k).ToList();
        }

        private static List<string> Keys(IEnumerable<DLL_Track> tracks)
        {
            return tracks.Select(t => t.Artist + " | " + t.Title + " | " + t.ReleaseDate.ToString("yyyy-MM-dd")).OrderBy(k => k).ToList();
        }
    }
}
