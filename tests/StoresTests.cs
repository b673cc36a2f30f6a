using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml.Serialization;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Core;
using Core.ShoppingCartLogic;
using Core.TrackDatasourceConfiguration;
using StandInServer;
using Xunit;

namespace LantaRel.Tests
{
    /// <summary>
    /// The configured stores, built by TrackDatasourceConfigFactory and driven by DatasourceManager as
    /// ApplicationLogic does, against the store stand-in's catalogue.
    /// </summary>
    public class StoresTests
    {
        /// <summary>
        /// One settings object is shared by every datasource list and manager built here.
        /// </summary>
        private static readonly DLL_Settings Settings = new DLL_Settings { ApplicationInstanceId = "stores-tests", GeoLocationCountryCode = "GB", CurrencyCode = "GBP" };

        /// <summary>
        /// The manager is created on first use and reused, and xUnit makes a new class instance for
        /// each test, so whatever is stored in it lasts for exactly one test.
        /// </summary>
        private DataAccessManager _dataAccessManager;

        public StoresTests()
        {
            Assert.NotNull(StandInHost.Server);
        }

        private static Catalogue Catalogue
        {
            get { return StandInHost.Server.Catalogue; }
        }

        private List<TrackDatasource> NewDatasourceList()
        {
            // The factory is initialised with the same manager on every call, so each new list is
            // built against the same stored data.
            _dataAccessManager = _dataAccessManager ?? new DataAccessManager(Path.Combine(StandInHost.NewTempFolder(), "stores.db"));
            TrackDatasourceConfigFactory.Initialise(_dataAccessManager);
            return TrackDatasourceConfigFactory.CreateDatasourceList(Settings, new Version(1, 0));
        }

        private DatasourceManager ManagerFor(string name, out TrackDatasource datasource)
        {
            // The manager is given only this one datasource, so the chunk counts and registrations
            // below concern that store alone.
            datasource = NewDatasourceList().First(ds => ds.GetName() == name);
            return new DatasourceManager(new List<TrackDatasource> { datasource }, _dataAccessManager, Settings);
        }

        private static string Key(string artist, string title)
        {
            // Catalogue tracks use FullTitle and fetched tracks use Title, so both sides go
            // through this one format.
            return artist + " - " + title;
        }

        private static List<string> Keys(IEnumerable<CatalogueTrack> tracks)
        {
            // Sorting makes the comparison independent of fetch order. The keys stay in a list
            // rather than a set, so a track fetched twice would not match.
            return tracks.Select(t => Key(t.Artist, t.FullTitle)).OrderBy(k => k).ToList();
        }

        private static List<string> Keys(IEnumerable<DLL_Track> tracks)
        {
            return tracks.Select(t => Key(t.Artist, t.Title)).OrderBy(k => k).ToList();
        }

        /// <summary>
        /// A whole get-latest run, chunk by chunk, as BackgroundGetLatestTracks drives it; per chunk
        /// the genre being fetched and the tracks it yielded.
        /// </summary>
        private static List<KeyValuePair<string, List<DLL_Track>>> GetLatest(DatasourceManager manager, TrackDatasource datasource, int days)
        {
            var chunks = new List<KeyValuePair<string, List<DLL_Track>>>();
            // Cursors are reset first so that a second run on the same manager starts again from
            // the first chunk.
            manager.ResetAllCursors();
            while (manager.ChunksToFetch())
            {
                // The genre is read before GetNextChunk, so it names the genre of the chunk about
                // to be fetched.
                string genre = datasource.GetCurrentGenre();
                chunks.Add(new KeyValuePair<string, List<DLL_Track>>(genre, manager.GetNextChunk(FilterMode.Exclude, days)));
            }
            return chunks;
        }

        [Theory]
        [InlineData("Bandcamp", "bandcamp")]
        [InlineData("Beatport", "beatport")]
        [InlineData("BeatportStems", "beatportstems")]
        [InlineData("Bleep", "bleep")]
        [InlineData("Boomkat", "boomkat")]
        [InlineData("Dubseed", "dubseed")]
        [InlineData("JunoDownload", "juno")]
        [InlineData("JunoDownloadStems", "junostems")]
        [InlineData("Soundcloud", "soundcloud")]
        [InlineData("Soundeo", "soundeo")]
        public void GetLatestYieldsTheCataloguesTracksOfEachGenreWithinTheWindow(string name, string storeId)
        {
            TrackDatasource datasource;
            DatasourceManager manager = ManagerFor(name, out datasource);
            Assert.Contains(datasource, manager.GetRegisteredDatasourcesForGetLatest());

            var chunks = GetLatest(manager, datasource, 14);

            // A catalogue track is in the window when it was released at most 14 days before
            // today, so 14 days is in and 15 is out.
            List<CatalogueTrack> inWindow = Catalogue.ForStore(storeId).Where(t => t.DaysBeforeToday <= 14).ToList();
            List<DLL_Track> all = chunks.SelectMany(c => c.Value).ToList();
            Assert.Equal(Keys(inWindow), Keys(all));
            // Stores with one URL per genre must also keep each genre's tracks in that genre's
            // chunk. Assert.Subset checks that every key in a chunk belongs to the catalogue's
            // tracks of the chunk's genre, and empty chunks are skipped.
            if (datasource.Configuration.UseDifferentURLsPerGenre)
            {
                foreach (var chunk in chunks.Where(c => c.Value.Count > 0))
                {
                    Assert.Subset(new HashSet<string>(Keys(inWindow.Where(t => Catalogue.GenreOf(storeId, t).Name == chunk.Key))), new HashSet<string>(Keys(chunk.Value)));
                }
            }
            // Each fetched track must carry the catalogue's release date (date part only), its
            // genre and a preview URL, plus a non-negative price with a currency credited to this
            // store's name.
            foreach (DLL_Track track in all)
            {
                CatalogueTrack expected = inWindow.First(t => Key(t.Artist, t.FullTitle) == Key(track.Artist, track.Title));
                Assert.Equal(expected.ReleaseDate, track.ReleaseDate.Date);
                Assert.Contains(Catalogue.GenreOf(storeId, expected).Name, track.Genres);
                Assert.False(string.IsNullOrEmpty(track.GetPreviewURL()));
                Assert.Contains(track.Prices, p => p.Source == name && p.Price >= 0 && !string.IsNullOrEmpty(p.Currency));
            }
            // A full run records a last fetch time under the store's name.
            Assert.True(manager.GetLastFetchTimes().ContainsKey(name));
        }

        [Theory]
        [InlineData("Bandcamp", "bandcamp")]
        [InlineData("Beatport", "beatport")]
        [InlineData("Bleep", "bleep")]
        [InlineData("Boomkat", "boomkat")]
        [InlineData("JunoDownload", "juno")]
        [InlineData("Soundcloud", "soundcloud")]
        [InlineData("Soundeo", "soundeo")]
        public void SearchFindsTheCataloguesTracks(string name, string storeId)
        {
            TrackDatasource datasource;
            DatasourceManager manager = ManagerFor(name, out datasource);
            Assert.Contains(datasource, manager.GetRegisteredDatasourcesForSearching());

            List<DLL_Track> found = datasource.SearchTrackData(new SearchCriteria("Kasimir Holt", ""));

            // Both sides search the same artist text, so the store must return exactly the
            // catalogue's matches.
            Assert.Equal(Keys(Catalogue.Search(storeId, "Kasimir Holt")), Keys(found));
        }

        [Theory]
        [InlineData("Bandcamp", 1.59, "USD")]
        [InlineData("Beatport", 1.59, "USD")]
        [InlineData("Bleep", 1.59, "GBP")]
        [InlineData("Boomkat", 1.59, "GBP")]
        [InlineData("JunoDownload", 1.59, "GBP")]
        [InlineData("Soundcloud", 0.0, "GBP")]
        [InlineData("Soundeo", 0.5, "USD")]
        public void PriceRecheckFindsAShortlistedTracksPrice(string name, double price, string currency)
        {
            TrackDatasource datasource;
            DatasourceManager manager = ManagerFor(name, out datasource);
            Assert.Contains(datasource, manager.GetRegisteredDatasourcesForRecheckingPrices(true));
            // Only the title, artist, label, genre and a release date three days back are given;
            // the recheck has to find the store's listing from these.
            DLL_Track shortlisted = new DLL_Track("Iron Bloom (Original Mix)", "Kasimir Holt", "", "Grey Matter", new[] { "Techno" }, DateTime.Today.AddDays(-3), "", "");

            DLL_Track checkedTrack = datasource.SearchRecheckPricesTrackData(shortlisted);

            Assert.NotNull(checkedTrack);
            Assert.Equal(Key("Kasimir Holt", "Iron Bloom (Original Mix)"), Key(checkedTrack.Artist, checkedTrack.Title));
            // The rechecked prices are copied onto the shortlisted track, so
            // GetCheapestAccuratePrice chooses among this store's prices only.
            foreach (DLL_TrackPrice checkedPrice in checkedTrack.Prices)
            {
                shortlisted.AddPrice(checkedPrice);
            }
            DLL_TrackPrice cheapest = manager.GetCheapestAccuratePrice(shortlisted, false, "GBP");
            Assert.Equal(name, cheapest.Source);
            // Compared to two decimal places; the expected values include 0.0 and 0.5, each with
            // its own currency.
            Assert.Equal(price, cheapest.Price, 2);
            Assert.Equal(currency, cheapest.Currency);
        }

        [Theory]
        [InlineData("Beatport", "WAV", "320 MP3", "track")]
        [InlineData("BeatportStems", "stem-lossless", "stem-lossy", "stem")]
        public void ACartPayloadLeavesOutALastTrackWithoutThePriceOfTheFormat(string name, string lossless, string lossy, string type)
        {
            TrackDatasource datasource;
            ManagerFor(name, out datasource);
            // ShoppingCartStore has no public constructor, so it is built through reflection with
            // the datasource, true and a USD currency.
            ShoppingCartStore cart = (ShoppingCartStore)Activator.CreateInstance(typeof(ShoppingCartStore), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { datasource, true, "USD" }, null);
            // The two prices use the lossless and lossy format names, with catalogue numbers 101
            // and 105.
            foreach (PriceData price in new[] { new PriceData(2.49, "$", "USD", lossless, "101"), new PriceData(1.29, "$", "USD", lossy, "105") })
            {
                DLL_Track track = new DLL_Track("Track " + price.CatNumber, "Nadia Vell", "", "Lowlight Records", new[] { "House" }, DateTime.Today, "", "");
                track.AddPrice(name, price);
                cart.Items.Add(new ShoppingCartItem { Track = track, Price = track.Prices[0] });
            }

            // The single expected cart URL holds only item 101 with the given type; the second
            // track is left out.
            Assert.Equal(new[] { "https://www.beatport.com/api/cart?{\"items\":[{\"type\":\"" + type + "\",\"id\":101}]}" }, cart.GetAddToCartURLs());
        }

        [Fact]
        public void TheAlbumDatasourceReadsANonAlbumPageAndASearchAlbumPathOfJsonType()
        {
            TrackDatasourceConfig soundeo = NewDatasourceList().First(ds => ds.GetName() == "Soundeo").Configuration;
            // An empty album scrape config is set before the datasource is built directly through
            // its non-public constructor, and search must still return the catalogue's matches.
            soundeo.AlbumScrapeConfig = new TrackDataAlbumScrapeConfig();
            TrackDatasource rows = (TrackDatasource)Activator.CreateInstance(typeof(TrackDatasourceHtmlFromJsonBlob), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { soundeo }, null);
            Assert.Equal(Keys(Catalogue.Search("soundeo", "Kasimir Holt")), Keys(rows.SearchTrackData(new SearchCriteria("Kasimir Holt", ""))));

            TrackDatasource bandcamp = NewDatasourceList().First(ds => ds.GetName() == "Bandcamp");
            TrackDataAlbumScrapeConfig albums = bandcamp.Configuration.AlbumScrapeConfig;
            // The search page's album list is read as JSON from the "results" path, and search
            // albums are opened with the same URL template as ordinary albums.
            albums.SearchRootAlbumsArrayPath = new TrackDataItemConfig { DataType = "json", Type = "Path", ElementPath = "results" };
            albums.SearchAlbumBasedTrackInfoUrl = albums.AlbumBasedTrackInfoUrl;
            // The data-blob attribute carries HTML-escaped JSON with one result whose url_hints
            // give a subdomain and a slug, from which that album's tracks are expected to be
            // fetched.
            string page = "<div id=\"pagedata\" data-blob=\"{&quot;results&quot;:[{&quot;url_hints&quot;:{&quot;subdomain&quot;:&quot;kasimirholt&quot;,&quot;slug&quot;:&quot;iron-bloom&quot;}}]}\"></div>";
            TrackFetchResult found = bandcamp.ExtractTrackDataFromResponse("https://bandcamp.com/search?q=Kasimir+Holt", page, false, true);
            // The result must hold exactly the catalogue tracks of that one release.
            Assert.Equal(Keys(Catalogue.ForStore("bandcamp").Where(t => t.Release == "Iron Bloom")), Keys(found.GetTracksFound()));
        }

        [Fact]
        public void ThePagePatternGivesTheNextListingPageAndNoneForASearchPageWithoutIt()
        {
            TrackDatasource bleep = NewDatasourceList().First(ds => ds.GetName() == "Bleep");
            MethodInfo nextPage = typeof(TrackDatasource).GetMethod("BuildNextPageURLUsingPattern", BindingFlags.Instance | BindingFlags.NonPublic);

            // The page number in the current URL is stepped by one, so page 2 gives page 3.
            Assert.Equal("https://bleep.com/stream/house/page/3", nextPage.Invoke(bleep, new object[] { "https://bleep.com/stream/house/page/2", "/page/__PAGENUMBER__", 200 }));
            // A search URL that does not contain the pattern yields null.
            Assert.Null(nextPage.Invoke(bleep, new object[] { bleep.BuildTrackSearchURL(new SearchCriteria("Kasimir Holt", ""), 1), "/page/__PAGENUMBER__", 200 }));
        }

        [Fact]
        public void AConfigurationWithAHigherVersionReplacesTheStoredOne()
        {
            TrackDatasource stored = NewDatasourceList().First(ds => ds.GetName() == "Bleep");
            TrackDatasourceConfig newer = stored.Configuration;
            // Raising the version by 5 and changing one field makes the served config both newer
            // and distinguishable from the one in use.
            newer.ConfigurationVersion += 5;
            newer.MaxSearchPagesToFetch = 3;

            string data = StandInHost.NewTempFolder();
            foreach (string file in Directory.GetFiles(Path.Combine(StandInHost.RepoRoot, "stubs", "StandInServer", "data"), "*", SearchOption.AllDirectories))
            {
                // IndexOf finds the "data" segment wrapped in separators, and + 5 skips the first
                // separator and the four letters while keeping the separator after them, so a file
                // at …/StandInServer/data/x/y lands at data + /x/y.
                string target = data + file.Substring(file.IndexOf(Path.DirectorySeparatorChar + "data" + Path.DirectorySeparatorChar, StringComparison.Ordinal) + 5);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.CreateDirectory(Path.Combine(data, "configs"));
            // The newer configuration is served from configs under the copied data, in the XML
            // form of TrackDatasourceConfig.
            using (StreamWriter writer = new StreamWriter(Path.Combine(data, "configs", "Bleep.xml")))
            {
                new XmlSerializer(typeof(TrackDatasourceConfig)).Serialize(writer, newer);
            }

            StandIn updates = new StandIn();
            string mainBase = ContentFetcher.OutboundRequestBase;
            try
            {
                updates.Start(FreePort(), data);
                ContentFetcher.OutboundRequestBase = "http://127.0.0.1:" + updates.Port;
                TrackDatasource replaced = NewDatasourceList().First(ds => ds.GetName() == "Bleep");

                Assert.IsType<TrackDatasourceHtmlFromJsonBlob>(replaced);
                Assert.Equal(newer.ConfigurationVersion, replaced.Configuration.ConfigurationVersion);
                Assert.Equal(3, replaced.Configuration.MaxSearchPagesToFetch);
                // The replacement configuration is also written to the database.
                Assert.Equal(newer.ConfigurationVersion, _dataAccessManager.LoadTrackDatasourceConfig("Bleep").ConfigurationVersion);
                Assert.NotEmpty(new DatasourceManager(new List<TrackDatasource> { replaced }, _dataAccessManager, Settings).GetRegisteredDatasourceByName("Bleep").SearchTrackData(new SearchCriteria("Kasimir Holt", "")));
            }
            finally
            {
                ContentFetcher.OutboundRequestBase = mainBase;
                updates.Stop();
            }
            // Back on the main server, the list is still built with the stored higher version.
            Assert.Equal(newer.ConfigurationVersion, NewDatasourceList().First(ds => ds.GetName() == "Bleep").Configuration.ConfigurationVersion);
        }

        [Fact]
        public void OnlyTracksInsideTheDateWindowAreFetched()
        {
            TrackDatasource datasource;
            DatasourceManager manager = ManagerFor("Beatport", out datasource);

            // The two runs share one manager, and GetLatest resets the cursors between them.
            List<DLL_Track> fiveDays = GetLatest(manager, datasource, 5).SelectMany(c => c.Value).ToList();
            List<DLL_Track> thirtyDays = GetLatest(manager, datasource, 30).SelectMany(c => c.Value).ToList();

            Assert.Equal(Keys(Catalogue.ForStore("beatport").Where(t => t.DaysBeforeToday <= 5)), Keys(fiveDays));
            Assert.Equal(Keys(Catalogue.ForStore("beatport").Where(t => t.DaysBeforeToday <= 30)), Keys(thirtyDays));
            // Every track in the 30-day run was released no earlier than 30 days before today.
            Assert.All(thirtyDays, t => Assert.True(t.ReleaseDate >= DateTime.Today.AddDays(-30)));
        }

        [Fact]
        public void ASuppressedGenreIsNotFetchedAndStaysSuppressed()
        {
            TrackDatasource datasource;
            DatasourceManager manager = ManagerFor("Beatport", out datasource);
            int allChunks = manager.GetTotalDataChunks();
            var settings = new DatasourceUserSettings();
            // Suppression is keyed first by store name and then by genre name.
            settings.SuppressedGenres["Beatport"] = new SerializableDictionary<string, bool> { { "Techno", true } };

            manager.SetDatasourceUserSettings(settings);
            List<DLL_Track> tracks = GetLatest(manager, datasource, 14).SelectMany(c => c.Value).ToList();

            // Suppressing one genre removes exactly one chunk.
            Assert.Equal(allChunks - 1, manager.GetTotalDataChunks());
            Assert.Equal(Keys(Catalogue.ForStore("beatport").Where(t => t.DaysBeforeToday <= 14 && t.Genre != "Techno")), Keys(tracks));
            TrackDatasource reloaded;
            DatasourceManager next = ManagerFor("Beatport", out reloaded);
            // A new manager over the same database reads the suppression back: the suppressed
            // genre is true and another genre is false, and the chunk count stays one lower.
            Assert.True(next.GetSupressedGenres()["Beatport"]["Techno"]);
            Assert.False(next.GetSupressedGenres()["Beatport"]["House"]);
            Assert.Equal(allChunks - 1, next.GetTotalDataChunks());
        }

        [Fact]
        public void APageThatFailsToLoadRaisesOnGetLatestAndRecheckAndLeavesTheLastFetchTime()
        {
            TrackDatasource datasource;
            DatasourceManager manager = ManagerFor("JunoDownload", out datasource);
            string mainBase = ContentFetcher.OutboundRequestBase;
            manager.ResetAllCursors();
            try
            {
                // Requests go to a port that was just released and has no listener, so every fetch
                // fails.
                ContentFetcher.OutboundRequestBase = "http://127.0.0.1:" + FreePort();
                Assert.Throws<ContentFetchException>(() => manager.GetNextChunk(FilterMode.Exclude, 14));
                Assert.Throws<ContentFetchException>(() => datasource.SearchRecheckPricesTrackData(new DLL_Track("Iron Bloom", "Kasimir Holt", "", "", new string[0], DateTime.Today, "", "")));
                // Under the same failure, search returns an empty list instead of throwing.
                Assert.Empty(datasource.SearchTrackData(new SearchCriteria("Kasimir Holt", "")));
            }
            finally
            {
                ContentFetcher.OutboundRequestBase = mainBase;
            }
            // Chunks remain to fetch after the failure, and the loop then finishes the run against
            // the main server.
            Assert.True(manager.ChunksToFetch());
            while (manager.ChunksToFetch())
            {
                manager.GetNextChunk(FilterMode.Exclude, 14);
            }
            // Even after that finished run, no last fetch time is recorded for the store.
            Assert.False(manager.GetLastFetchTimes().ContainsKey("JunoDownload"));
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system choose a free port. The listener is stopped at
            // once so the port number can be given to another server.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
