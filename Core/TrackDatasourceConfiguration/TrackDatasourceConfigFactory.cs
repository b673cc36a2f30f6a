/*
 * Builds the list of track datasources the application works with, and keeps each store's scraping
 * configuration at its newest known version. Built-in defaults describe, per store, the listing
 * and search URLs, XPath or JSON paths for each track field, the post-processing steps that clean
 * those values, and cart and pricing settings. GetTrackDatasourceConfig weighs each default
 * against the copy held by the data access manager and keeps the higher ConfigurationVersion.
 * CreateDatasourceList then reports the versions in use to TrackDatasourceConfigManager, saves any
 * newer configurations it gets back, and rebuilds the matching datasources on them. Initialise
 * must run before any of this.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;

namespace Core.TrackDatasourceConfiguration
{
    /// <summary>
    /// Static and stateless apart from the data access manager, so every call to
    /// CreateDatasourceList builds fresh datasource objects and fresh default configurations. The
    /// only ordering rule is that Initialise must have set the manager first.
    /// </summary>
    public static class TrackDatasourceConfigFactory
    {
        #region Fields

        /// <summary>
        /// Set once by Initialise and read by both GetTrackDatasourceConfig and
        /// CreateDatasourceList, for loading and saving configurations. While it is unset, any call
        /// that needs a stored configuration fails when it dereferences this field.
        /// </summary>
        private static DataAccessManager _dataAccessManager;

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the datasources in a fixed order. The configurable ones are built from the newer
        /// of their default and stored configurations, then upgraded again from whatever the
        /// configuration manager reports as newer. appSettings supplies the instance id and
        /// appVersion the running version, and both are sent with the version report. The returned
        /// list is newly built on each call; replaced entries take the same index as the ones they
        /// replace.
        /// </summary>
        public static List<TrackDatasource> CreateDatasourceList( DLL_Settings appSettings, System.Version appVersion )
        {
            // Each GetTrackDatasourceConfig call here may read from and write to the data access
            // manager, so building the list has storage side effects. The name passed in must
            // match a case in that switch, or the datasource gets a null configuration. Several
            // stores share a generic class, such as TrackDatasourceHtmlFromJsonBlob for Bandcamp,
            // Bleep and Boomkat, so what the store does is decided by its configuration rather
            // than its class.
            List<TrackDatasource> datasources = new List<TrackDatasource>
                                                    {
                                                    new TrackDatasourceAmazon(),
                                                    new TrackDatasourceHtmlFromJsonBlob( GetTrackDatasourceConfig("Bandcamp") ),
                                                    new TrackDatasourceBeatport( GetTrackDatasourceConfig("Beatport") ),
                                                    new TrackDatasourceBeatportStems( GetTrackDatasourceConfig("BeatportStems") ),
                                                    new TrackDatasourceHtmlFromJsonBlob( GetTrackDatasourceConfig("Bleep") ),
                                                    new TrackDatasourceHtmlFromJsonBlob( GetTrackDatasourceConfig("Boomkat") ),
                                                    new TrackDatasourceDjTunesCom(),
                                                    new TrackDatasourceJson( GetTrackDatasourceConfig("Dubseed") ),
                                                    new TrackDatasourceiTunes(),
                                                    new TrackDatasourceJunoDownload( GetTrackDatasourceConfig("JunoDownload") ),
                                                    new TrackDatasourceJunoDownload( GetTrackDatasourceConfig("JunoDownloadStems") ),
                                                    new TrackDatasourceJson( GetTrackDatasourceConfig("Soundcloud") ),
                                                    new TrackDatasourceHtml( GetTrackDatasourceConfig("Soundeo") ),
                                                    new TrackDatasourceTrackItDown(),
                                                    new TrackDatasourceTraxsource(),
                                                    new TrackDatasourceTraxsourceStems(),
                                                    new TrackDatasourceWhatPeoplePlay(),
                                                    new TrackDatasourceWhatPeoplePlayStems()
                                                };

            // Collects the details the configuration manager needs to decide which configurations
            // are out of date: this instance's id, the running version as text, and a
            // name-to-version map that the loop below fills in.
            var updatableConfigInfo = new LocalTrackDatasourceConfigInfo
                                          {
                                              ApplicationInstanceID = appSettings.ApplicationInstanceId,
                                              ApplicationVersion = appVersion.ToString(),
                                              ConfigVersions = new SerializableDictionary<string, long>()
                                          };

            // Only datasources that carry a configuration are reported. Those built without one,
            // such as TrackDatasourceAmazon, leave no entry in the version map unless their own
            // constructor sets Configuration.
            foreach( var datasource in datasources )
            {
                if( datasource.Configuration != null )
                {
                    // Keyed by configuration name. The names set by the built-in defaults in this
                    // list (Bandcamp, Beatport, BeatportStems, Bleep, Boomkat, Dubseed,
                    // JunoDownload, JunoDownloadStems, Soundcloud, Soundeo) are all different, so
                    // each key is added once. For example, Beatport reports 10 unless a higher
                    // stored version was loaded.
                    updatableConfigInfo.ConfigVersions.Add(datasource.Configuration.Name, datasource.Configuration.ConfigurationVersion );
                }
            }

            // The configurations that come back are treated as replacements: each one is saved and
            // then swapped in below. If the result is empty, the list built above is returned
            // unchanged.
            var newConfigs = TrackDatasourceConfigManager.GetNewTrackDatasourceConfigurations( updatableConfigInfo );

            // Every returned configuration is processed in turn. If two share a name, the later
            // one is saved and applied last, so it is the one left in the list.
            foreach( var newConfig in newConfigs )
            {
                // Saving comes before the swap. That way the next GetTrackDatasourceConfig call
                // for this name loads the new version, and the comparison there only replaces it
                // with a default whose ConfigurationVersion is higher.
                _dataAccessManager.SaveTrackDatasourceConfig( newConfig );

                // replace anything with this name with a new datasource using the new configuration object:
                for( var datasourceIndex = 0; datasourceIndex < datasources.Count; datasourceIndex++ )
                {
                    // Matching uses the datasource's GetName result compared case-sensitively with
                    // the configuration's Name. A configuration that matches no entry is still
                    // saved, but it changes nothing in the returned list.
                    if( datasources[datasourceIndex].GetName().Equals(newConfig.Name) )
                    {
                        // The replacement is created through reflection from a constructor that
                        // takes the configuration, whether public or not. A datasource that
                        // already had a configuration keeps its own concrete type, for example
                        // TrackDatasourceJunoDownload. One without a configuration is replaced by
                        // a TrackDatasourceHtml, so a code-only datasource can be turned into a
                        // configuration-driven one. If the chosen type has no such constructor,
                        // CreateInstance throws and the whole call fails.
                        datasources[datasourceIndex] = (TrackDatasource)System.Activator.CreateInstance(datasources[datasourceIndex].Configuration != null ? datasources[datasourceIndex].GetType() : typeof(TrackDatasourceHtml), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new object[] { newConfig }, null);
                    }
                }
            }
            
            // Callers get the list with any upgrades already applied. Configurations saved during
            // this call also stay in storage for later runs.
            return datasources;
        }

        /// <summary>
        /// Must be called before CreateDatasourceList, because every default lookup and every save
        /// goes through this static reference. A later call replaces the manager for all future
        /// calls.
        /// </summary>
        public static void Initialise(DataAccessManager dataAccessManager)
        {
            _dataAccessManager = dataAccessManager;
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Returns the configuration to use for one store name. The default is built first, then
        /// compared with the stored one by ConfigurationVersion. Example: stored 9 and default 10
        /// gives the default, which is saved. Stored 10 and default 10 keeps the stored copy,
        /// because only a strictly higher default wins. Stored 12 also keeps the stored copy, so
        /// configurations pushed down by the configuration manager survive until a default passes
        /// them.
        /// </summary>
        private static TrackDatasourceConfig GetTrackDatasourceConfig( string name )
        {
            TrackDatasourceConfig newConfiguration;

            // Names are matched exactly and case-sensitively. Each case builds a brand-new default
            // object graph, so changing the result never alters a later default.
            switch( name )
            {
                case "Bandcamp": newConfiguration = CreateDefaultBandcampConfig(); break;
                case "Beatport": newConfiguration = CreateDefaultBeatportConfig(); break;
                case "BeatportStems": newConfiguration = CreateDefaultBeatportStemsConfig(); break;
                case "Bleep": newConfiguration = CreateDefaultBleepConfig(); break;
                case "Boomkat": newConfiguration = CreateDefaultBoomkatConfig(); break;
                case "Dubseed": newConfiguration = CreateDefaultDubseedConfig(); break;
                case "FilterDJ": newConfiguration = CreateDefaultFilterDJConfig(); break;
                case "JunoDownload": newConfiguration = CreateDefaultJunoConfig(); break;
                case "JunoDownloadStems": newConfiguration = CreateDefaultJunoStemsConfig(); break;
                case "Soundcloud": newConfiguration = CreateDefaultSoundcloudConfig(); break;
                case "Soundeo": newConfiguration = CreateDefaultSoundeoConfig(); break;
                // Unknown names return null at once, without touching storage. The caller's
                // datasource then gets a null configuration.
                default: return null;
            }

            // Loads by name only. The stored object is returned as loaded when it wins the
            // comparison below.
            var loadedConfig = _dataAccessManager.LoadTrackDatasourceConfig(name);
           
            // A missing stored configuration counts as older, so the first run after installation
            // saves every default it builds here.
            if( loadedConfig == null ||  newConfiguration.ConfigurationVersion > loadedConfig.ConfigurationVersion )
            {
                loadedConfig = newConfiguration;
                _dataAccessManager.SaveTrackDatasourceConfig( loadedConfig );
            }
            return loadedConfig;
        }

        /// <summary>
        /// Builds an item that takes the whole fetched response as text rather than a part of it.
        /// In this file it is used where a page body has to be taken whole: Bandcamp's listing
        /// response, and the delayed preview lookups for Bleep, FilterDJ and Soundcloud.
        /// </summary>
        private static TrackDataItemConfig CreateRawSourceScrapeItem()
        {
            return new TrackDataItemConfig
            {
                DataType = "text",
                Type = "RawSource"
            };
        }

        /// <summary>
        /// Builds an item that reads HTML through the given XPath. The node's content is the value,
        /// in contrast to the attribute item further down. Paths beginning with "./" or ".//" are
        /// relative to the current track or album element, and those beginning with "//" search the
        /// whole page.
        /// </summary>
        private static TrackDataItemConfig CreateHtmlNodeScrapeItem( string xpath )
        {
            return new TrackDataItemConfig
                {
                    DataType = "html",
                    ElementPath = xpath,
                    Type = "Node"
            };
        }

        /// <summary>
        /// Builds a JSON item that reads a property by name from the current JSON object, for
        /// example "title" or "id" on a Soundcloud track.
        /// </summary>
        private static TrackDataItemConfig CreateJsonRootNodeScrapeItem( string nodeName )
        {
            return new TrackDataItemConfig
                {
                    DataType = "json",
                    ElementPath = nodeName,
                    Type = "RootNode"
            };
        }

        /// <summary>
        /// Builds a JSON item that follows a dotted path, for example "user.username" or
        /// "genre.name", through nested objects below the current object.
        /// </summary>
        private static TrackDataItemConfig CreateJsonPathScrapeItem( string path )
        {
            return new TrackDataItemConfig
                {
                DataType = "json",
                ElementPath = path,
                Type = "Path"
            };
        }

        /// <summary>
        /// Builds a JSON item whose ElementPath holds several comma-separated paths. Bandcamp pairs
        /// it with a Mask that has one numbered slot for each path, in the order given.
        /// </summary>
        private static TrackDataItemConfig CreateJsonMultiPathScrapeItem( string paths )
        {
            return new TrackDataItemConfig
            {
                DataType = "json",
                ElementPath = paths,
                Type = "MultiPath"
            };
        }

        /// <summary>
        /// Builds an item that reads a named attribute from the element found by the XPath. "."
        /// selects the current element itself, as in Bleep's data-id or FilterDJ's data-ref.
        /// </summary>
        private static TrackDataItemConfig CreateHtmlAttributeScrapeItem( string xpath, string attributeName )
        {
            return new TrackDataItemConfig
                {
                    DataType = "html",
                    ElementPath = xpath,
                    AttributeName = attributeName,
                    Type = "Attribute"
                };
        }

        /// <summary>
        /// Builds an item that takes no DataType or path and uses the URL of the page currently
        /// being read. Bleep uses it for MoreInfoUrl, so each track links to the release page it
        /// was read from.
        /// </summary>
        private static TrackDataItemConfig CreateCurrentUrlScrapeItem()
        {
            return new TrackDataItemConfig
            {
                Type = "CurrentURL"
            };
        }

        /// <summary>
        /// Builds an item for the URL of the individual request being handled. Bandcamp's
        /// drill-down uses it, then strips the query parameters from it.
        /// </summary>
        private static TrackDataItemConfig CreatePerRequestUrlScrapeItem()
        {
            return new TrackDataItemConfig
                {
                    Type = "PerRequestURL"
                };
        }

        /// <summary>
        /// Builds an item that reuses a field already read for the same track, named in
        /// AttributeName. "CatNumber" and "MoreInfo" are the names used here, so the catalogue
        /// number or more-info field must itself resolve for this item to have a source.
        /// </summary>
        private static TrackDataItemConfig CreateOtherValueItem( string valueName )
        {
            return new TrackDataItemConfig
                {
                    AttributeName = valueName,
                    Type = "OtherValue"
                };
        }

        /// <summary>
        /// Builds an item whose value is the given text itself, held in AttributeName. Besides
        /// constants such as a label or a price of "0", Bandcamp and Bleep use it to hold paging
        /// instructions like "currentpage:parameter=p".
        /// </summary>
        private static TrackDataItemConfig CreateFixedValueItem(string value)
        {
            return new TrackDataItemConfig
                {
                    AttributeName = value,
                    Type = "FixedValue"
                };
        }

        /// <summary>
        /// Bandcamp is configured as album-based. The discover API returns a JSON list of albums,
        /// each album page is fetched in turn, and tracks are then read from that page's track
        /// table. Search results are HTML instead, read through separate Search* items. Each track
        /// field has two parallel definitions: HtmlScrapeConfig for album pages, and
        /// DrillDownScrapeConfig for single-track pages, which are picked out by
        /// DrillDownMatchSource.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultBandcampConfig()
        {
            // ConfigurationVersion is what GetTrackDatasourceConfig and the configuration manager
            // compare, so any change to this default has to raise it above the stored value, or
            // installations that already saved version 1 keep their old copy. The genre values are
            // the lower-case, hyphenated forms that take the place of __GenreString__ in the
            // discover URL.
            var config = new TrackDatasourceConfig
            {
                ConfigurationVersion = 1,
                CodeVersionRequired = "1.12.2.0",
                AvailableGenres = new SerializableDictionary<string, string>
                                      {
	                                      {"Beats", "beats"},
	                                      { "Breaks", "breaks"},
	                                      { "Chillwave", "chillwave"},
	                                      { "Chiptune", "chiptune"},
	                                      { "Dance", "dance"},
	                                      { "Downtempo", "downtempo"},
	                                      { "Drum & bass", "drum-bass"},
	                                      { "Dub", "dub"},
	                                      { "Dubstep", "dubstep"},
	                                      { "Edm", "edm"},
	                                      { "Electro", "electro"},
	                                      { "Electronica", "electronica"},
	                                      { "Footwork", "footwork"},
	                                      { "Garage", "garage"},
	                                      { "Glitch", "glitch"},
	                                      { "House", "house"},
	                                      { "Idm", "idm"},
	                                      { "Instrumental", "instrumental"},
	                                      { "Juke", "juke"},
	                                      { "Techno", "techno"},
	                                      { "Trance", "trance"},
	                                      { "Vaporwave", "vaporwave"},
	                                      { "Witch house", "witch-house"},
                                      },
                Name = "Bandcamp",
                Label = "Bandcamp",
                Description = "Tracks from Bandcamp",
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                    {
                        RootTracksElementXPath = "//table[@id='track_table']/tr[@itemprop='tracks']",
                        NextPageUrl = null
                    },
                DrillDownScrapeConfig = new TrackDataHtmlScrapeConfig(),                
                DrillDownMatchSource = CreateHtmlAttributeScrapeItem( ".","class"),
                DrillDownMatchValue = "searchresult track",
                AlbumScrapeConfig = new TrackDataAlbumScrapeConfig()
            };

            // One URL per configuration. The placeholder __GenreString__ stands where the genre
            // value goes, and p=0 is the page parameter that RootAlbumsNextPageUrl names for
            // paging.
            config.BaseDatasourceURLs =
                    new List<string>
                        {
                            "https://bandcamp.com/api/discover/3/get_web?g=electronic&s=new&p=0&gn=0&f=digital&t=__GenreString__&lo=true&lo_action_url=https%3A%2F%2Fbandcamp.com"
                        };
                    
            // __LOOSETERM__ marks where the search text goes. Search results come back as HTML
            // rather than JSON, which is why the Search* album items below read XPath and
            // attributes.
            config.BaseSearchURL = "https://bandcamp.com/search?q=__LOOSETERM__";
            config.IgnoreGenreWhenSearching = false;
            config.FallbackGenre = "Electronic";
            config.ValidateGenres = true;
            // Caps preview downloads at 3,000,000 bytes. PreviewDomain and
            // RelaxPreviewMediaRestrictions also apply to previews from this store.
            config.MaxPreviewBytes = 3000000;
            config.StopWhenReleaseDateInFuture = true;
            config.BaseDatasourceDomain = "https://bandcamp.com";
            config.PreviewDomain = "http://popplers5.bandcamp.com/download/track";
            // IsAlbumBased sends listing through AlbumScrapeConfig first.
            // ContinueWhenNoRawTracksFound lets processing go on when a fetched page yields no raw
            // track elements.
            config.IsAlbumBased = true;
            config.ContinueWhenNoRawTracksFound = true;

            config.UserAgent = ApplicationLogic.UserAgentString;
            config.DateFormat = "yyyyMMdd";
            config.TaxRate = 0.0;
            config.LosslessWeighting = 0.75;
            config.LosslessChargeType = LosslessChargeType.BytesFromEnd;
            config.LossyFormatKey = "320 MP3";
            config.LosslessFormatKey = "WAV";
            config.CurrencyNeedsSettingOnSession = false;
            config.CurrencyDefinitionType = CurrencyDefinitionTypes.Unset;
            config.FixedCurrencyCode = "USD";
            config.RelaxPreviewMediaRestrictions = true;
            config.CanUseShoppingCart = true;

            // The listing response is taken whole and its "items" array is the album list. This
            // only works because the discover endpoint returns JSON instead of HTML.
            config.AlbumScrapeConfig.RootAlbumsJsonBlob = CreateRawSourceScrapeItem();
            config.AlbumScrapeConfig.RootAlbumsArrayPath = CreateJsonPathScrapeItem( "items" );
            // Paging here is a fixed instruction rather than a scraped link: the current page's
            // URL is reused with its p parameter advanced. It assumes the base URL keeps that
            // parameter.
            config.AlbumScrapeConfig.RootAlbumsNextPageUrl = CreateFixedValueItem( "currentpage:parameter=p");
            // On search pages the album data sits in the data-blob attribute of the pagedata div.
            // The result list items may be albums or single tracks, since both class values are
            // selected.
            config.AlbumScrapeConfig.SearchRootAlbumsJsonBlob = CreateHtmlAttributeScrapeItem( "//div[@id='pagedata']","data-blob");
            config.AlbumScrapeConfig.SearchRootAlbumsArrayPath = CreateHtmlNodeScrapeItem("//ul[@class='result-items']/li[@class='searchresult album' or @class='searchresult track']");
            config.AlbumScrapeConfig.SearchRootAlbumsNextPageUrl = CreateHtmlAttributeScrapeItem("//div[@class='pager']/a[contains(text(),'next')]","href");
            config.AlbumScrapeConfig.SearchRootAlbumsNextPageUrl.CompleteAsCurrentPageUrl = true;
            config.AlbumScrapeConfig.AlbumBasedTrackInfoUrl = CreateJsonMultiPathScrapeItem("url_hints.subdomain,url_hints.slug");
            // {0} and {1} take the values of the comma-separated paths in the same order,
            // subdomain first, then slug.
            config.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.Mask = "https://{0}.bandcamp.com/album/{1}";
            // Fetches the album URL built above and hands on the raw response, so the
            // HtmlScrapeConfig items run against the album page rather than the listing JSON.
            config.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.PostProcessing = new List<PostProcess>
                                                                                 {
                                                                                     new PostProcess("get-from-url","raw-response")
                                                                                 };
            config.AlbumScrapeConfig.SearchAlbumBasedTrackInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='itemurl']/a","href");
            config.AlbumScrapeConfig.SearchAlbumBasedTrackInfoUrl.PostProcessing = new List<PostProcess>
                                                                                    {
                                                                                        new PostProcess("get-from-url","raw-response")
                                                                                    };

            // Used by the "if-various-artists" steps in Title and Artist. Both read the same
            // byArtist link, so the split on " - " below only comes into play when this identifier
            // marks the release as various artists.
            config.HtmlScrapeConfig.VariousArtistsIdentifier = CreateHtmlNodeScrapeItem( "//span[@itemprop='byArtist']/a" );
            config.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem( ".//div[@class='title']//span[@itemprop='name']" );
            config.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
            // On various-artist releases track names look like "Artist - Title". "takeafter" with
            // " - " keeps "Title" here, and the Artist item takes the part before.
            config.HtmlScrapeConfig.Title.PostProcessing = new List<PostProcess>
                                                                   {
                                                                       new PostProcess( "if-various-artists" ),
                                                                       new PostProcess("takeafter"," - ")
                                                                   };
            // The title link is relative. It is completed against the per-request URL, so it
            // resolves on the artist's own subdomain rather than bandcamp.com.
            config.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='title']/a","href");
            config.HtmlScrapeConfig.MoreInfoUrl.CompleteAsPerRequestUrl = true;
            config.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem("//span[@itemprop='byArtist']/a");
            config.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            // The scrape-html step reads the track name again, with "context" as its second
            // argument, so the " - " split has the whole "Artist - Title" text to work on.
            // "takebefore" then keeps "Artist".
            config.HtmlScrapeConfig.Artist.PostProcessing = new List<PostProcess>
                                                                  {
                                                                      new PostProcess( "if-various-artists" ),
                                                                      new PostProcess( "scrape-html","context","",
                                                                          CreateHtmlNodeScrapeItem(".//div[@class='title']//span[@itemprop='name']") ),
                                                                      new PostProcess("takebefore"," - ")
                                                                     
                                                                  };
            // Bandcamp has no label field for these pages, so every track gets this fixed text.
            config.HtmlScrapeConfig.PublishingLabel = CreateFixedValueItem( "Direct from artist" );
            config.HtmlScrapeConfig.ReleaseDate = CreateHtmlAttributeScrapeItem("//meta[@itemprop='datePublished']","content");
            config.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem( "//a[@class='popupImage']","href" );
            config.HtmlScrapeConfig.CatalogueNumber = CreateHtmlNodeScrapeItem( "/" );
            // Reads the track id from the player data embedded in the page script. Example: text
            // containing trackinfo: [{"track_id":5}], is cut to that span with both markers kept
            // ("include"), then rewritten to {"trackinfo": [{"track_id":5}]} so it parses as JSON.
            // __ZEROBASEDTRACKNUMBER__ picks the array entry for this track, 0 for the first,
            // giving 5. The item reads from "/", the whole document, because the script is not
            // inside the track row.
            config.HtmlScrapeConfig.CatalogueNumber.PostProcessing = new List<PostProcess>
                                                             {
                                                                 new PostProcess("takeafter","trackinfo:","include"),
                                                                 new PostProcess("takebefore","],","include"),
                                                                 new PostProcess("replace","trackinfo:","{\"trackinfo\":"),
                                                                 new PostProcess("replace","],","]}"),
                                                                 new PostProcess("parse-json","trackinfo[__ZEROBASEDTRACKNUMBER__].track_id")
                                                             };
            config.HtmlScrapeConfig.PreviewUrl = CreateHtmlNodeScrapeItem( "/" );
            config.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>
                                                             {
                                                                 new PostProcess("takeafter","trackinfo:","include"),
                                                                 new PostProcess("takebefore","],","include"),
                                                                 new PostProcess("replace","trackinfo:","{\"trackinfo\":"),
                                                                 new PostProcess("replace","],","]}"),
                                                                 new PostProcess("parse-json","trackinfo[__ZEROBASEDTRACKNUMBER__].file.mp3-128"),
                                                                 new PostProcess("add-prefix","http:","if-not-empty"),
                                                                 new PostProcess("replace","\\/","/")
                                                             };
            // When no price is found, "$1" is used, for example on pages without a buy block.
            // "currency-divide" by __BATCHTRACKCOUNT__ spreads the album price over its tracks:
            // $10 over 5 tracks gives $2 each.
            config.HtmlScrapeConfig.Price = CreateHtmlNodeScrapeItem( "//li[@class='buyItem']/h4/span[1]" );
            config.HtmlScrapeConfig.Price.FallbackValue = "$1";
            config.HtmlScrapeConfig.Price.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.Price.PostProcessing = new List<PostProcess>
                                                             {
                                                                 new PostProcess("math","currency-divide","__BATCHTRACKCOUNT__")
                                                             };
            // Tag links become genres. MultiValue keeps all of them, and ValidateGenres above is
            // also set for this store.
            config.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem("//div[contains(@class,'tralbum-tags')]/a");
            config.HtmlScrapeConfig.Genres.MultiValue = true;
            

            // The drill-down set mirrors HtmlScrapeConfig, but for a single-track page: the title
            // comes from the trackTitle heading and the link from the request URL. It keeps the
            // same various-artist handling.
            config.DrillDownScrapeConfig.VariousArtistsIdentifier = CreateHtmlNodeScrapeItem("//span[@itemprop='byArtist']/a");
            config.DrillDownScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//h2[@class='trackTitle']");
            config.DrillDownScrapeConfig.Title.DecodeHtmlEntities = true;
            config.DrillDownScrapeConfig.Title.PostProcessing = new List<PostProcess>
                                                                   {
                                                                       new PostProcess("if-various-artists"),
                                                                       new PostProcess("takeafter"," - ")
                                                                   };
            // On a track page the request URL is itself the track link. Removing its parameters
            // drops any query string added by the search result link.
            config.DrillDownScrapeConfig.MoreInfoUrl = CreatePerRequestUrlScrapeItem();
            config.DrillDownScrapeConfig.MoreInfoUrl.PostProcessing = new List<PostProcess>
                                                                          {
                                                                              new PostProcess("remove-parameters-from-url")
                                                                          };
            config.DrillDownScrapeConfig.Artist = CreateHtmlNodeScrapeItem("//span[@itemprop='byArtist']/a");
            config.DrillDownScrapeConfig.Artist.DecodeHtmlEntities = true;
            // Unlike the album version, this scrape-html step passes an empty second argument
            // instead of "context" and reads the trackTitle heading. Artist is still the part
            // before " - ".
            config.DrillDownScrapeConfig.Artist.PostProcessing = new List<PostProcess>
                                                                  {
                                                                      new PostProcess( "if-various-artists" ),
                                                                      new PostProcess( "scrape-html","","",
                                                                          CreateHtmlNodeScrapeItem(".//h2[@class='trackTitle']") ),
                                                                      new PostProcess("takebefore"," - ")
                                                                     
                                                                  };
            config.DrillDownScrapeConfig.PublishingLabel = CreateFixedValueItem( "Direct from artist" );
            config.DrillDownScrapeConfig.ReleaseDate = CreateHtmlAttributeScrapeItem("//meta[@itemprop='datePublished']","content");
            config.DrillDownScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem( "//a[@class='popupImage']","href" );
            // On a single-track page __ZEROBASEDTRACKNUMBER__ would usually be 0, but the same
            // cut, rewrite and parse chain as the album item is used.
            config.DrillDownScrapeConfig.CatalogueNumber = CreateHtmlNodeScrapeItem( "/" );
            config.DrillDownScrapeConfig.CatalogueNumber.PostProcessing = new List<PostProcess>
                                                             {
                                                                 new PostProcess("takeafter","trackinfo:","include"),
                                                                 new PostProcess("takebefore","],","include"),
                                                                 new PostProcess("replace","trackinfo:","{\"trackinfo\":"),
                                                                 new PostProcess("replace","],","]}"),
                                                                 new PostProcess("parse-json","trackinfo[__ZEROBASEDTRACKNUMBER__].track_id")
                                                             };
            config.DrillDownScrapeConfig.PreviewUrl = CreateHtmlNodeScrapeItem( "/" );
            config.DrillDownScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>
                                                             {
                                                                 new PostProcess("takeafter","trackinfo:","include"),
                                                                 new PostProcess("takebefore","],","include"),
                                                                 new PostProcess("replace","trackinfo:","{\"trackinfo\":"),
                                                                 new PostProcess("replace","],","]}"),
                                                                 new PostProcess("parse-json","trackinfo[__ZEROBASEDTRACKNUMBER__].file.mp3-128"),
                                                                 new PostProcess("add-prefix","http:","if-not-empty"),
                                                                 new PostProcess("replace","\\/","/")
                                                             };
            config.DrillDownScrapeConfig.Price = CreateHtmlNodeScrapeItem( "//li[@class='buyItem']/h4/span[1]" );
            config.DrillDownScrapeConfig.Price.FallbackValue = "$1";
            config.DrillDownScrapeConfig.Price.DecodeHtmlEntities = true;
            config.DrillDownScrapeConfig.Price.PostProcessing = new List<PostProcess>
                                                             {
                                                                 new PostProcess("math","currency-divide","__BATCHTRACKCOUNT__")
                                                             };
            // Unlike HtmlScrapeConfig.Genres, MultiValue is not set on this drill-down item.
            config.DrillDownScrapeConfig.Genres = CreateHtmlNodeScrapeItem("//div[contains(@class,'tralbum-tags')]/a");

            return config;
        }

        /// <summary>
        /// Beatport is a plain track listing. Each li in the bucket-items list is one track, and
        /// fields are read by position within its paragraphs. Paging follows the "next" link.
        /// Previews and covers are built from the catalogue number and the more-info link rather
        /// than read directly. The cart is a logged-in JSON endpoint that accepts several items at
        /// once.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultBeatportConfig()
        {
            // Version 10 here also matters to BeatportStems, which starts from this default and
            // sets its own version afterwards. The genre values are "slug/id" pairs, such as
            // "house/5", that fill __GenreString__ in the listing URL.
            var config = new TrackDatasourceConfig
            {
                ConfigurationVersion = 10,
                CodeVersionRequired = "1.11.2.0",
                AvailableGenres = new SerializableDictionary<string, string>
		                   {
			                   {"Breaks", "Breaks/9"},
			                   {"Chill Out", "chill-out/10"},
			                   {"DJ Tools", "dj-tools/16"},
			                   {"Deep House", "deep-house/12"},
			                   {"Drum and Bass", "drum-and-bass/1"},
			                   {"Dubstep", "dubstep/18"},
			                   {"Electro House", "electro-house/17"},
			                   {"Electronica", "electronica/3"},
			                   {"Funk / R&B", "funk-r-and-b/40"},
			                   {"Glitch Hop", "glitch-hop/49"},
			                   {"Hard Dance", "hard-dance/8"},
			                   {"Hardcore / Hard Techno", "hardcore-hard-techno/2"},
			                   {"Hip-Hop", "hip-hop/38"},
			                   {"House", "house/5"},
			                   {"Indie Dance/Nu Disco", "indie-dance-nu-disco/37"},
			                   {"Minimal", "minimal/14"},
			                   {"Pop / Rock", "pop-rock/39"},
			                   {"Progressive House", "progressive-house/15"},
			                   {"Psy Trance", "psy-trance/13"},
			                   {"Reggae / Dub", "reggae-dub/41"},
			                   {"Tech House", "tech-house/11"},
			                   {"Techno", "techno/6"},
			                   {"Trance", "trance/7"}
                           },
                Name = "Beatport",
                Label = "Beatport",
                Description = "Tracks from Beatport",
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                                       {
                                           RootTracksElementXPath = "//ul[contains(@class, 'bucket-items')]/li",
                                           NextPageUrl = CreateHtmlAttributeScrapeItem(".//div[@class='pag-num-list-container']/a[@class='pag-next']","href")
                                        }
            };

            // __GenreString__ becomes a slug/id pair, sorted newest release first with 150 per
            // page.
            config.BaseDatasourceURLs =
                    new List<string>
                        {
                            "http://www.beatport.com/genre/__GenreString__/tracks?sort=release-desc&per-page=150"
                        };

            // Search reads the same track markup as genre listings, so the same HtmlScrapeConfig
            // items work for both.
            config.BaseSearchURL = "https://www.beatport.com/search/tracks?q=__LOOSETERM__&sort=release-desc";
            config.IgnoreGenreWhenSearching = false;
            config.BaseDatasourceDomain = "http://www.beatport.com";
            config.UserAgent = ApplicationLogic.UserAgentString;
            config.DateFormat = "yyyy-MM-dd";
            config.TaxRate = 0.0;
            config.LosslessWeighting = 0.75;
            config.LosslessChargeType = LosslessChargeType.BytesFromEnd;
            config.LossyFormatKey = "320 MP3";
            config.LosslessFormatKey = "WAV";
            config.CurrencyNeedsSettingOnSession = false;
            // Currency can be set for this store, and adding to the cart needs a logged-in
            // session. CartLoginURL and ViewCartURL differ only in scheme.
            config.CurrencyDefinitionType = CurrencyDefinitionTypes.Settable;
            config.CartRequiresLogin = true;
            config.CartIsMultiItemCapable = true;
            config.CartLoginURL = "http://www.beatport.com/cart";
            config.ViewCartURL = "https://www.beatport.com/cart";
            config.AddToCartURL = "https://www.beatport.com/api/cart";
            config.AddToCartIsPost = true;
            config.SupressStampingViewCartURL = true;
            config.CartPostContentType = "application/json; charset=UTF-8";
            // These headers go with each add-to-cart POST, together with the JSON content type,
            // referer and Accept value set around them, so the request is sent as a JSON call to
            // the cart API.
            config.AddToCartCustomHeaders = new List<string>()
                                                {
                "X-Requested-With: XMLHttpRequest",
                "Accept-Language: en-US,en;q=0.5",
				"Accept-Encoding: gzip, deflate, br",
				"Pragma: no-cache",
			    "Cache-Control: no-cache"
                                                };
            config.AddToCartReferer = "https://www.beatport.com/api/cart";
            config.AddToCartClientAccepts = "application/json, text/javascript, */*; q=0.01";
            config.AddToCartInBrowser = false;
            config.CartLoggedInString = "!NOT!Log in / Sign up";
            // The "next" link is relative and must be completed into a full URL before it can be
            // fetched.
            config.HtmlScrapeConfig.NextPageUrl.CompleteAsUrl = true;
            // Fields are picked by paragraph position: p[1] title and mix, p[2] artist, p[3]
            // remixer, p[4] label, p[5] genre, p[7] release date. A change in the order of the
            // site's paragraphs shifts every one of them.
            config.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem( ".//p[1]//a/span[@class='buk-track-primary-title']" );
            config.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.MixName = CreateHtmlNodeScrapeItem(".//p[1]//a/span[@class='buk-track-remixed']");
            config.HtmlScrapeConfig.MixName.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//p[1]//a","href");
            config.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;
            config.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem(".//p[2]//a");
            config.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.Remixer = CreateHtmlNodeScrapeItem(".//p[3]//a");
            config.HtmlScrapeConfig.Remixer.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem(".//p[4]//a");
            config.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem( ".//p[5]//a" );
            config.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem(".//p[7]");
            // The catalogue number is the play button's data-track attribute. Preview URL and
            // add-to-cart both depend on it.
            config.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem( ".//div/div[@class='track-actions']//div[@class='track-play-queue']/button", "data-track" );
            config.HtmlScrapeConfig.PreviewUrl = CreateOtherValueItem("CatNumber");
            config.HtmlScrapeConfig.PreviewUrl.Prefix = "https://geo-samples.beatport.com/lofi/";
            config.HtmlScrapeConfig.PreviewUrl.Suffix = ".LOFI.mp3";
            config.HtmlScrapeConfig.Price = CreateHtmlAttributeScrapeItem( ".//div/div[@class='track-actions']//div[contains(@class,'buy-button track-buy-button')]", "data-price" );
            // Starts from the track's more-info link, marked with "FETCH:". PostScrapeAction then
            // reads the release artwork src from that page, so each cover costs an extra page
            // request.
            config.HtmlScrapeConfig.CoverUrl = CreateOtherValueItem("MoreInfo");
            config.HtmlScrapeConfig.CoverUrl.Prefix = "FETCH:";
            config.HtmlScrapeConfig.CoverUrl.PostScrapeAction = CreateHtmlAttributeScrapeItem(".//img[@class='interior-track-release-artwork']", "src");
            return config;
        }

        /// <summary>
        /// Stems reuse the full Beatport default, then override name, URLs, formats, pricing and
        /// the preview and catalogue sources. Each call to CreateDefaultBeatportConfig builds new
        /// objects, so the changes made here never reach the Beatport configuration.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultBeatportStemsConfig()
        {
            var config = CreateDefaultBeatportConfig();
            // Stems have their own version line. Raising Beatport's ConfigurationVersion does not
            // move this one, so changes inherited from the Beatport default only reach saved stems
            // configurations when this number is raised too.
            config.ConfigurationVersion = 6;
            config.Name = "BeatportStems";
            config.Label = "Beatport Stems";
            config.Description = "Stem tracks from Beatport";
            config.BaseDatasourceURLs = new List<string>
                                                    {
                                                        "http://www.beatport.com/genre/__GenreString__/stems?sort=release-desc&per-page=150"
                                                    };
            
            // Searching and price rechecks are turned off for stems. The empty BaseSearchURL
            // matches CanSearch being false.
            config.BaseSearchURL = "";
            config.CanSearch = false;
            config.CanRecheckPrices = false;
            config.AvailableFormats = new List<ValidMusicFormat>
                                               { ValidMusicFormat.Stems, ValidMusicFormat.StemsLossless };
            config.LossyStemFormatKey = "stem-lossy";
            config.LosslessStemFormatKey = "stem-lossless";
            config.LosslessWeighting = 0.0;
            config.LosslessChargeType = LosslessChargeType.WholePrice;
            config.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem( ".//div/div[@class='track-actions']//div[@class='track-play-queue']/button", "data-stem" );
            config.HtmlScrapeConfig.PreviewUrl.Prefix = "https://geo-samples.beatport.com/stems/";
            config.HtmlScrapeConfig.PreviewUrl.Suffix = ".0.mp3";
            return config;
        }

        /// <summary>
        /// Bleep is album-based. Each genre stream page lists release products, each release page
        /// is fetched, and its track items are read. Tracks found this way get release-level data,
        /// such as label, date and cover, from page-wide XPaths. Previews are resolved late through
        /// a player endpoint, since TimeSensitivePreviews is set.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultBleepConfig()
        {
            var config = new TrackDatasourceConfig
            {
                ConfigurationVersion = 2,
                CodeVersionRequired = "1.14.6.0",
                AvailableGenres = new SerializableDictionary<string, string>
                                      {
                                          {"Alternative and Indie", "alternative-indie"},
	                                      { "Ambient and Modern Classical", "ambient-modern-classical"},
                                          { "Bass", "bass"},
                                          { "Beats", "beats"},
                                          { "Braindance and Breakcore", "braindance-breakcore"},
	                                      { "Dancefloor and Techno", "dancefloor-techno"},
	                                      { "Disco", "disco"},
	                                      { "Drone and Metal", "drone-metal"},
	                                      { "Drum & Bass", "drum-bass-jungle"},
                                          { "Dub, Reggae and Dancehall", "dub-reggae"},
	                                      { "Dubstep", "dubstep"},
	                                      { "Dub Techno", "dub-techno"},
	                                      { "Early Electronics", "early-electronics"},
	                                      { "Electro and Acid", "electro-acid"},
	                                      { "Electronic and Electronica", "electronic-electronica"},
	                                      { "Experimental House and Techno", "experimental-house-techno"},
	                                      { "Experimental and Noise", "experimental-noise"},
                                          { "Experimental Pop and New Wave", "synth-pop"},
                                          { "Footwork", "footwork"},
                                          { "Grime and Weightless", "grime"},
	                                      { "Hip Hop", "hip-hop"},
	                                      { "House", "house"},
	                                      { "Industrial Techno", "industrial-techno"},
	                                      { "Jazz", "jazz"},
	                                      { "Krautrock", "krautrock"},
	                                      { "Kuduro / Cumbia / Gqom / Hybrid", "global-hybrid"},
	                                      { "Library and Soundtracks", "library-soundtracks"},
	                                      { "Minimal Wave and Post-punk", "minimal-wave-post-punk"},
	                                      { "New Age", "new-age"},
	                                      { "Soul, Funk and RnB", "soul-funk-rnb"},
                                          {"World", "world"}
                                      },
                Name = "Bleep",
                Label = "Bleep",
                Description = "Tracks from Bleep",
                AlbumScrapeConfig = new TrackDataAlbumScrapeConfig(),
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//li[@data-type='Track']",
                    NextPageUrl = null
                },
                DrillDownScrapeConfig=null,      
                DrillDownMatchSource = CreateHtmlAttributeScrapeItem("//div[@class='search-header clearfix']","class"),
                DrillDownMatchValue = "search-header clearfix"
            };

            // /page/1 in this URL is what the "currentpage:pattern=/page/__PAGENUMBER__" paging
            // rule rewrites for later pages. UseDifferentURLsPerGenre is set, with __GenreString__
            // taking the genre slug.
            config.BaseDatasourceURLs =
                    new List<string>
                        {
                            "https://bleep.com/stream/__GenreString__/page/1?_select-all-formats=&_format-digital=&format-digital=true&_format-vinyl=&_format-cd=&_format-cassette="
                        };

            config.BaseSearchURL = "https://bleep.com/search/query?q=__LOOSETERM__";
            config.RecheckPricesFields = "title";
            config.IgnoreGenreWhenSearching = false;
            config.BaseDatasourceDomain = "https://bleep.com";
            config.IsAlbumBased = true;
            config.UseDifferentURLsPerGenre = true;

            config.UserAgent = ApplicationLogic.UserAgentString;
            config.DateFormat = "yyyy-MM-dd HH:mm:ss.f";
            config.TaxRate = 0.0;
            config.LosslessWeighting = 0.46;
            config.LosslessChargeType = LosslessChargeType.BytesFromEnd;
            config.LossyFormatKey = "320 MP3";
            config.LosslessFormatKey = "WAV";
            config.CurrencyNeedsSettingOnSession = false;
            config.CurrencyDefinitionType = CurrencyDefinitionTypes.Settable;
            config.CanUseShoppingCart = true;

            config.MaxPreviewBytes = 3000000;
            config.PreviewDomain = "cloudfront.net";
            config.RelaxPreviewMediaRestrictions = true;
            config.TimeSensitivePreviews = true;

            // Each release product element is one album. Its title link leads to the album page
            // whose raw response is scraped for tracks.
            config.AlbumScrapeConfig.RootAlbumsArrayPath = CreateHtmlNodeScrapeItem("//li[@data-type='ReleaseProduct']");
            // Paging rewrites the current URL by pattern, for example /page/1 becomes /page/2 for
            // page 2.
            config.AlbumScrapeConfig.RootAlbumsNextPageUrl = CreateFixedValueItem("currentpage:pattern=/page/__PAGENUMBER__");
            // The relative title link is completed twice over, by CompleteAsUrl and by the
            // "complete-as-url" step, before "get-from-url" fetches the release page.
            config.AlbumScrapeConfig.AlbumBasedTrackInfoUrl = CreateHtmlAttributeScrapeItem(".//dd[@class='release-title']/a","href");
            config.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.CompleteAsUrl = true;
            config.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.PostProcessing = new List<PostProcess> { new PostProcess("complete-as-url"), new PostProcess( "get-from-url", "raw-response" ) };

            config.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//span[@itemprop='name']");
            config.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.MoreInfoUrl = CreateCurrentUrlScrapeItem();
            config.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem(".//a[@itemprop='byArtist']");
            config.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem( "//dd[@class='label']/a");
            config.HtmlScrapeConfig.ReleaseDate = CreateHtmlAttributeScrapeItem("//meta[@property='music:release_date']","content");
            config.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem("//img[@itemprop='image']","src");
            config.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem("."  ,"data-id");
            config.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem( ".//a[@data-type='ReleaseProduct']","data-id" );
            config.HtmlScrapeConfig.PreviewUrl.Mask = "https://bleep.com/player/resolve/{0}-1-__TRACKNUMBER__";
            config.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>(){ new PostProcess( "parse-tokens" ) };
            // The resolve URL is fetched later through DelayedScrape, which takes the raw response
            // of "get-from-url". This fits TimeSensitivePreviews, since the address is looked up
            // close to when it is needed.
            config.HtmlScrapeConfig.PreviewUrl.DelayedScrape = CreateRawSourceScrapeItem();
            config.HtmlScrapeConfig.PreviewUrl.DelayedScrape.PostProcessing = new List<PostProcess>(){ new PostProcess( "get-from-url", "raw-response" ) };
            // The price is the text of the first product-format link, so it depends on which
            // format the site lists first.
            config.HtmlScrapeConfig.Price = CreateHtmlNodeScrapeItem( ".//ul[contains(@class, 'product-formats')]/li[1]/a" );
            config.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem("//ul[@class='tag-list']/li/a");
            config.HtmlScrapeConfig.Genres.MultiValue = true;
            config.ValidateGenres = true;
            return config;
        }

        /// <summary>
        /// Boomkat lists new releases, then loads each product's tracklist by id. Label, release
        /// date, cover and genres come from the album element (UseParentAlbumItemSource) rather
        /// than from the tracklist row. Drill-down starts from HtmlScrapeConfig and reads the
        /// release date from the product page instead.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultBoomkatConfig()
        {
            var config = new TrackDatasourceConfig
            {
                ConfigurationVersion = 1,
                CodeVersionRequired = "1.13.3.0",
                AvailableGenres = new SerializableDictionary<string, string>
                                      {
	                                      { "Basic Channel / Dub Techno", "62" },
	                                      { "Beats / Hip Hop", "54" },
	                                      { "Dark Ambient / Drone / Metal", "57" },
	                                      { "Disco / Boogie / Funk", "45" },
	                                      { "Dub / Reggae", "55" },
	                                      { "Early Electronic / Soundtracks", "51" },
	                                      { "Electronic", "46" },
	                                      { "Extreme / Noise / Computer Music", "56" },
	                                      { "Folk / Roots", "60" },
	                                      { "Grime / Fwd", "52" },
	                                      { "Indie / Alternative", "49" },
	                                      { "Industrial / Wave / Electro", "47" },
	                                      { "Jazz / Fusion", "58" },
	                                      { "Jungle / Footwork", "50" },
	                                      { "Modern Classical / Ambient", "44" },
	                                      { "Techno / House", "48" },
	                                      { "World", "53" }
                                      },
                Name = "Boomkat",
                Label = "Boomkat",
                Description = "Tracks from Boomkat",
                AlbumScrapeConfig = new TrackDataAlbumScrapeConfig(),
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//div[contains(@class,' track ')]",
                    NextPageUrl = null
                },
                DrillDownScrapeConfig = null,
                DrillDownMatchSource = CreateHtmlAttributeScrapeItem("//div[@class='search-header clearfix']", "class"),
                DrillDownMatchValue = "search-header clearfix"
            };

            // Boomkat uses one listing URL for all genres, with UseDifferentURLsPerGenre false.
            // The numeric genre values are not inserted into this URL.
            config.BaseDatasourceURLs = new List<string>
                                                    {
                                                        "https://boomkat.com/new-releases?per_page=100&q[format]=Download&q[status]=in-stock"
                                                    };

            config.BaseSearchURL = "https://boomkat.com/products?per_page=100&q[keywords]=__LOOSETERM__";
            config.IgnoreGenreWhenSearching = false;
            config.BaseDatasourceDomain = "https://boomkat.com";
            config.IsAlbumBased = true;
            config.RecheckPricesFields = "artist";
            config.UseDifferentURLsPerGenre = false;
            config.UserAgent = ApplicationLogic.UserAgentString;
            config.DateFormat = "dd MMMM yyyy";
            config.TaxRate = 0.0;
            config.LosslessWeighting = 0.104;
            config.LosslessChargeType = LosslessChargeType.BytesFromEnd;
            config.LossyFormatKey = "320 MP3";
            config.LosslessFormatKey = "WAV";
            config.CurrencyNeedsSettingOnSession = false;
            config.CurrencyDefinitionType = CurrencyDefinitionTypes.Unset;
            config.FixedCurrencyCode = "GBP";
            config.CanUseShoppingCart = true;
            // Albums are listing2__product divs. Paging follows the "next" link, completed to a
            // full URL.
            config.AlbumScrapeConfig.RootAlbumsArrayPath = CreateHtmlNodeScrapeItem( "//div[@class='listing2__product']" );
            config.AlbumScrapeConfig.RootAlbumsNextPageUrl = CreateHtmlAttributeScrapeItem( "//span[@class='next']/a","href" );
            config.AlbumScrapeConfig.RootAlbumsNextPageUrl.CompleteAsUrl = true;
            config.AlbumScrapeConfig.AlbumBasedTrackInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='actions']/a","data-tracklist-id");
            config.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.Mask = "https://boomkat.com/tracklist/{0}";
            config.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.PostProcessing = new List<PostProcess> { new PostProcess( "get-from-url", "raw-response" ) };

            // Track fields come from data-* attributes on each track's link: data-name,
            // data-artist, data-product-url, data-audio-url and data-format_mp3_price. That is why
            // several items share the ".//a" path.
            config.HtmlScrapeConfig.Title = CreateHtmlAttributeScrapeItem( ".//a","data-name" );
            config.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem( ".//a","data-product-url" );
            config.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;    
            config.HtmlScrapeConfig.Artist = CreateHtmlAttributeScrapeItem(".//a","data-artist");
            config.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            // These four fields read the album element rather than the tracklist. The release date
            // walks up to the listing and back to the nearest date header before it.
            config.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem(".//span[@class='catnum']/following-sibling::span/a");
            config.HtmlScrapeConfig.PublishingLabel.UseParentAlbumItemSource = true;
            config.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem( "./parent::div/preceding-sibling::div[contains(@class,'date-header')]" );
            config.HtmlScrapeConfig.ReleaseDate.UseParentAlbumItemSource = true;
            config.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem( ".//div[@class='img']/a/img", "src" );
            config.HtmlScrapeConfig.CoverUrl.UseParentAlbumItemSource = true;
            config.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem( ".//a"  ,"data-audio-player-track");
            config.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem( ".//a","data-audio-url" );
            config.HtmlScrapeConfig.Price = CreateHtmlAttributeScrapeItem( ".//a","data-format_mp3_price" );
            config.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem( ".//span[@class='genre']/a" );
            config.HtmlScrapeConfig.Genres.UseParentAlbumItemSource = true;
            config.HtmlScrapeConfig.Genres.PostProcessing = new List<PostProcess>{ new PostProcess( "capitalise" )};
            
            // The drill-down configuration starts from HtmlScrapeConfig and then replaces only its
            // ReleaseDate item with the product-page lookup below.
            config.DrillDownScrapeConfig = ObjectCopier.Clone(config.HtmlScrapeConfig);
            config.DrillDownScrapeConfig.ReleaseDate = CreateHtmlAttributeScrapeItem( ".//a[@class='full-product-details']", "href" );
            config.DrillDownScrapeConfig.ReleaseDate.UseParentAlbumItemSource = true;
            config.DrillDownScrapeConfig.ReleaseDate.DateFormat = "yyyy-MM-dd";
            // Takes the product's "full details" link, completes it, fetches the page and reads
            // its data-release-date attribute, which is parsed with the "yyyy-MM-dd" format set
            // just above rather than the store's "dd MMMM yyyy".
            config.DrillDownScrapeConfig.ReleaseDate.PostProcessing = new List<PostProcess>{ new PostProcess("complete-as-url"), new PostProcess("get-from-url", "parse-html", "", CreateHtmlAttributeScrapeItem( ".//a[@data-release-date]","data-release-date"))};
            return config;
        }

        /// <summary>
        /// Dubseed's listing is a JSON compilation feed. Each project yields a track read from its
        /// JSON fields, and more-info and preview URLs are built from the project id. Search, price
        /// rechecks and the shopping cart are turned off, and only lossless original mixes are
        /// offered.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultDubseedConfig()
        {
            var config = new TrackDatasourceConfig
                         {
                             ConfigurationVersion = 1,
                             CodeVersionRequired = "1.9.1.1",
                             Name = "Dubseed",
                             Label = "Dubseed",
                             Description = "Tracks from Dubseed",
                             AvailableGenres = new SerializableDictionary<string, string>
				                   {
					                   { "Electronic", "1" },
					                   { "House", "2"},
					                   { "Hip-Hop/Rap", "3"},
					                   { "Trance", "4"},
					                   { "Instrumental", "5"},
					                   { "Other", "6"},
					                   { "Downtempo", "7"},
					                   { "Trap", "8"},
					                   { "Breakbeat", "9"},
					                   { "Drum and Bass", "10"},
					                   { "Electroacoustic", "11"}
                                   },
                             HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                             {
                                 RootTracksElementXPath = "//div[@class='full-project ng-scope']",
                                 NextPageUrl = null
                             }
                         };

            // A single fixed compilation URL with no genre placeholder, matching
            // UseDifferentURLsPerGenre being false.
            config.BaseDatasourceURLs = new List<string>
                                            {
                                                "https://www.dubseed.com/player/projects/compilation/2"
                                            };

            config.BaseSearchURL = "";
            config.IgnoreGenreWhenSearching = false;
            config.GetGenreFromCurrent = false;
            config.UseDifferentURLsPerGenre = false;
            config.BaseDatasourceDomain = "https://www.dubseed.com/";

            config.UserAgent = ApplicationLogic.UserAgentString;
            // In a .NET custom format, quoted text is literal, so this expects dates with "%2f",
            // the URL-encoded "/", between the parts, for example 05%2f11%2f2020 for day 5 of
            // month 11.
            config.DateFormat = "dd'%2f'MM'%2f'yyyy";
            config.UseAffiliateTag = false;
            config.TaxRate = 0.0;
            config.LosslessWeighting = 0.0;
            config.LosslessChargeType = LosslessChargeType.WholePrice;
            config.AvailableFormats = new List<ValidMusicFormat>
                                               { ValidMusicFormat.OriginalMixLossless };
            config.LossyFormatKey = "mp3";
            config.LosslessFormatKey = "wav";

            config.LossyStemFormatKey = "stem-lossy";
            config.LosslessStemFormatKey = "stem-lossless";
            config.CurrencyNeedsSettingOnSession = false;
            config.CurrencyDefinitionType = CurrencyDefinitionTypes.Unset;
            config.FixedCurrencyCode = "USD";
            config.CartRequiresLogin = true;
            config.CartLoggedInString = "Profile";
            config.CartLoginURL = "https://www.dubseed.com/users/sign_in";
            config.ViewCartURL = "https://www.dubseed.com/cart";
            config.AddToCartURL = "https://www.dubseed.com/projects/__CATNO__/addtocart";
            config.AddToCartIsPost = false;
            config.AddToCartSuppressAffiliateTag = true;
            config.AddToCartCustomHeaders = new List<string>()
                                                {
				"Accept-Language: en-US,en;q=0.5",
				"Accept-Encoding: gzip, deflate, br"
                                                };
            config.AddToCartClientAccepts = "application/json, text/plain, */*";
            config.AddToCartReferer = ApplicationLogic.RefererString;
            config.SupressStampingViewCartURL = true;
            config.AddToCartInBrowser = false;
            config.CartIsMultiItemCapable = false;
            config.CanSearch = false;
            config.MaxSearchPagesToFetch = 2;
            config.CanRecheckPrices = false;
            config.CanGetLatest = true;
            config.CanUseShoppingCart = false;
            config.FindFriendly = false;

            // The user name may start with "By ". The "replace" step removes it, for example "By
            // Someone" becomes "Someone".
            config.HtmlScrapeConfig.Artist = CreateJsonPathScrapeItem( "user.name" );
            config.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.Artist.PostProcessing = new List<PostProcess>
                                                                {
                                                                    new PostProcess( "replace", "By ", "")
                                                                };
            config.HtmlScrapeConfig.Title = CreateJsonRootNodeScrapeItem( "track_name" );
            config.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.MoreInfoUrl = CreateOtherValueItem("CatNumber");
            config.HtmlScrapeConfig.MoreInfoUrl.Prefix = "https://www.dubseed.com/project/";
            config.HtmlScrapeConfig.PublishingLabel = CreateFixedValueItem( "Unknown" );
            config.HtmlScrapeConfig.Genres = CreateJsonPathScrapeItem( "genre.name" );
            // "age" is read as a number of seconds and turned into a date by counting back from
            // now, so the same project yields a slightly different date on each fetch.
            config.HtmlScrapeConfig.ReleaseDate = CreateJsonRootNodeScrapeItem( "age" );
            config.HtmlScrapeConfig.ReleaseDate.PostProcessing = new List<PostProcess>
                                                                     {
                                                                         new PostProcess("convert-timespan","seconds","now-backwards-to-date")
                                                                     };
            config.HtmlScrapeConfig.CatalogueNumber = CreateJsonRootNodeScrapeItem( "id" );
            config.HtmlScrapeConfig.PreviewUrl = CreateOtherValueItem("CatNumber");
            config.HtmlScrapeConfig.PreviewUrl.Prefix = "https://www.dubseed.com/player/project/";
            // The project URL "https://www.dubseed.com/player/project/{id}" is fetched as JSON. The mp3
            // URL of the first track is read, and everything from "?" onwards is dropped.
            config.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>
                                                                    {
                                                                        new PostProcess( "get-from-url", "parse-json", "tracks.0.wave_url_mp3" ),
                                                                        new PostProcess("takebefore","?")
                                                                    };
            config.HtmlScrapeConfig.CoverUrl = CreateJsonRootNodeScrapeItem( "jacket_url" );
            // The JSON price is in hundredths: 199 divided by 100 gives 1.99 in the fixed USD
            // currency.
            config.HtmlScrapeConfig.Price = CreateJsonRootNodeScrapeItem("price");
            config.HtmlScrapeConfig.Price.PostProcessing = new List<PostProcess>
                                                               {
                                                                   new PostProcess("math","divide","100")
                            };
            return config;
        }

        /// <summary>
        /// FilterDJ scrapes HTML song items from a POST request. Each item's attributes give the
        /// title, artist, cover, a page link hidden in an onclick handler, and an API address from
        /// which a Soundcloud stream lookup is built for the preview. Price is fixed at zero.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultFilterDJConfig()
        {
            var config = new TrackDatasourceConfig
            {
                ConfigurationVersion = 1,
                CodeVersionRequired = "1.14.1.0",
                AvailableGenres = new SerializableDictionary<string, string>
				                   {
					                   { "House", "SG91c2U=" },
					                   { "Tech House", "VGVjaCBIb3VzZQ==" },
					                   { "Deep House", "RGVlcCBIb3VzZQ==" },
					                   { "Bass House", "QmFzcyBIb3VzZQ==" },
					                   { "Future House", "RnV0dXJlIEhvdXNl" },
					                   { "Techno", "VGVjaG5v" },
					                   { "Bass", "QmFzcw==" },
					                   { "Trap", "VHJhcA==" },
					                   { "Dubstep", "RHVic3RlcA==" },
					                   { "Future Bass", "RnV0dXJlIEJhc3M=" },
					                   { "Mid Tempo", "TWlkIFRlbXBv" },
					                   { "G House", "RyBIb3VzZQ==" },
					                   { "Bassline", "QmFzc2xpbmU=" },
					                   { "Garage", "R2FyYWdl" },
					                   { "B More / Jersey Club", "QiBNb3JlIEplcnNleSBDbHVi" },
					                   { "Juke / Footwork", "SnVrZSBGb290d29yaw==" },
                                       { "Grime", "R3JpbWU=" }
                                   },
                Name = "FilterDJ",
                Label = "Filter.dj",
                Description = "Tracks from Filter.dj",
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//div[@class='songListItem']",
                    NextPageUrl = CreateHtmlAttributeScrapeItem( ".//a[@class='mobile-next-page']", "onclick" )
                }
            };

            // The genre filter and paging state are packed, URL-encoded, into the data parameter.
            // FetchIsPost below sends the request as a POST.
            config.BaseDatasourceURLs =
                    new List<string>
                        {
                            "https://filter.dj/database/receive.php?data=genre%3DSG91c2U%253D%252CVGVjaCBIb3VzZQ%253D%253D%252CRGVlcCBIb3VzZQ%253D%253D%252CQmFzcyBIb3VzZQ%253D%253D%252CRnV0dXJlIEhvdXNl%252CVGVjaG5v%252CQmFzcw%253D%253D%252CVHJhcA%253D%253D%252CRHVic3RlcA%253D%253D%252CRnV0dXJlIEJhc3M%253D%252CTWlkIFRlbXBv%252CRyBIb3VzZQ%253D%253D%252CQmFzc2xpbmU%253D%252CR2FyYWdl%252CQiBNb3JlIEplcnNleSBDbHVi%252CSnVrZSBGb290d29yaw%253D%253D%252CR3JpbWU%253D%252CTW9yZVNvb24%253D%26set_placement%3D0%26date_added%3D0%26bpm_from%3D0%26bpm_to%3D0%26key_from%3D0%26key_to%3D0%26page%3D1%26user%3D0%26user%3D0%26content%3Dfilter"
                        };

            config.FetchIsPost = true;
            config.UseDifferentURLsPerGenre = false;
            config.CanSearch = false;
            config.CanRecheckPrices = false;
            config.BaseSearchURL = "";
            config.BaseDatasourceDomain = "https://filter.dj";
            config.UserAgent = ApplicationLogic.UserAgentString;
            config.DateFormat = "dd MMM yy";
            config.CartRequiresLogin = false;
            config.CartLoginURL = "";
            config.ViewCartURL = "";
            config.AddToCartURL = "";
            config.CanUseShoppingCart = true;
            config.FixedCurrencyCode = "GBP";

            config.HtmlScrapeConfig.Title = CreateHtmlAttributeScrapeItem( ".//div[contains(@class, 'SLI_title')]","title" );
            // The link is inside an onclick handler. For example, onclick="win.open('/t/9')" gives
            // "/t/9')" after "takeafter", then "/t/9" after "takebefore", and CompleteAsUrl makes
            // it a full URL.
            config.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem( ".//div[@class='SLI_img_box']","onclick" );
            config.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;
            config.HtmlScrapeConfig.MoreInfoUrl.PostProcessing = new List<PostProcess>
                                                                     {
                                                                         new PostProcess("takeafter",".open('"),
                                                                         new PostProcess("takebefore","')")
                                                                     };
            config.HtmlScrapeConfig.Artist = CreateHtmlAttributeScrapeItem( ".//div[contains(@class, 'SLI_artist')]", "title" );
            config.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.PublishingLabel = CreateFixedValueItem(@"Soundcloud");
            config.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem( ".//div[@class='SLI_pro_genre']" );
            config.HtmlScrapeConfig.Genres.MultiValue = true;
            config.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem( ".//span[@title='Featured on Filter.dj']" );
            config.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem( ".", "data-ref" );
            config.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem(".","data-api");
            config.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>
                                                                     {
                                                                         new PostProcess("takeafter","/tracks/"),
                                                                         new PostProcess("takebefore",".json?"),
                                                                         new PostProcess("add-prefix","https://api.soundcloud.com/i1/tracks/"),
                                                                         new PostProcess("add-suffix","/streams?format=json&client_id=YOUR_SOUNDCLOUD_STREAM_CLIENT_ID&app_version=1482419121")
                                                                     };
            // The stream URL built above is fetched later. Its JSON preview_mp3_128_url field is
            // the preview, with escaped slashes restored.
            config.HtmlScrapeConfig.PreviewUrl.DelayedScrape = CreateRawSourceScrapeItem();
            config.HtmlScrapeConfig.PreviewUrl.DelayedScrape.PostProcessing = new List<PostProcess>
                                                                                {
                                                                                    new PostProcess("get-from-url","parse-json","preview_mp3_128_url"),
                                                                                    new PostProcess("replace","\\/","/")
                                                                                };
            config.AvailableFormats = new List<ValidMusicFormat>
                                               { ValidMusicFormat.Unknown };
            config.LossyFormatKey = "mp3";
            config.TimeSensitivePreviews = true;
            config.RelaxPreviewMediaRestrictions = true;
            config.PreviewDomain = "https://api.soundcloud.com";

            // Every track is priced "0" in GBP. AvailableFormats holds only Unknown, with mp3 as
            // the lossy key.
            config.HtmlScrapeConfig.Price = CreateFixedValueItem(@"0");
            config.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem(".", "data-cover");
            return config;
        }

        /// <summary>
        /// Juno Download is a track listing covering the last eight weeks per genre, 500 per page.
        /// Affiliate tags are added to more-info links, and cart adds use the catalogue number and
        /// format in the URL. Lossless pricing uses a price margin instead of the byte-based
        /// weighting most stores here use.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultJunoConfig()
        {
            var config = new TrackDatasourceConfig
            {
                ConfigurationVersion = 5,
                CodeVersionRequired = "1.12.2.0",
                AvailableGenres = new SerializableDictionary<string, string>
		                   {
			                   { "Ambient/Drone", "ambient-drone" },
			                   { "Balearic/Downtempo", "downtempo" },
			                   { "Bass", "bass" },
			                   { "Breakbeat", "breakbeat" },
			                   { "Broken Beat/Nu Jazz", "broken-beat" },
			                   { "Classics/Ska", "reggae-classics" },
			                   { "Coldwave/Synth", "coldwave-synth" },
			                   { "Dancehall/Ragga", "dancehall-reggae" },
			                   { "Disco/Nu-Disco", "disco" },
			                   { "DJ Tools", "dj-tools" },
			                   { "Drum And Bass", "drumandbass" },
			                   { "Dubstep", "dubstep" },
			                   { "Deep Dubstep", "deep-dubstep" },
			                   { "Deep House", "deep-house" },
			                   { "Dirty Dubstep/Trap/Grime", "dirty-heavy-dubstep" },
			                   { "Dub", "dub-reggae" },
			                   { "EDM", "edm" },
			                   { "Electro", "electro" },
			                   { "Electro House", "electro-house" },
			                   { "Euro Dance/Pop Dance", "dance-pop" },
			                   { "Experimental/Electronic", "experimental-electronic" },
			                   { "Footwork/Juke", "footwork-juke" },
			                   { "Funk Soul & Jazz", "funk-soul-jazz" },
			                   { "Funk", "funk-reissues" },
			                   { "Funky/Club House", "funky-club-house" },
			                   { "Gabba", "gabba" },
			                   { "Hardcore/style", "hardcore" },
			                   { "Hard House", "hard-house" },
			                   { "Hardstyle", "hardstyle" },
			                   { "Hard Techno", "hard-techno" },
			                   { "Hard Trance", "hard-trance" },
			                   { "Hip Hop/R&B", "hip-hop" },
			                   { "House", "house" },
			                   { "Indie", "indie" },
			                   { "Industrial/Noise", "industrial-noise" },
			                   { "International", "international" },
			                   { "Jazz", "jazz" },
			                   { "Leftfield", "leftfield" },
			                   { "Minimal/Tech House", "minimal-tech-house" },
			                   { "Pop", "pop" },
			                   { "Pop Trance", "pop-trance" },
			                   { "Progressive House", "progressive-house" },
			                   { "Psy/Goa Trance", "psy-goa-trance" },
			                   { "Reggae", "reggae" },
			                   { "Rock", "rock" },
			                   { "Roots/Lovers Rock", "roots-reggae" },
			                   { "Scouse House", "scouse-house" },
			                   { "Soul", "soul" },
			                   { "Soundtracks", "soundtrack" },
			                   { "Techno", "techno-music" },
			                   { "Trance", "trance-music" },
			                   { "UK Garage", "4x4-garage" },
			                   { "UK Hardcore", "uk-hardcore" },
			                   { "Uplifting Trance", "uplifting-trance" },
			                   { "50s/60s", "50s-60s-rocknroll-rhythmandblues" }
                           },
                Name = "JunoDownload",
                Label = "Juno Download",
                Description = "Tracks from Juno Download",
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//div[@class='productlist_widget_container']",
                    NextPageUrl = CreateHtmlAttributeScrapeItem( ".//div[@class='product_pagin']/a[@class='pl_rightarrow']","href" )
                },
                TaxRate = 0.0,
            };

            // FetchUrlQueryParameters below repeats this query string, so later fetches can keep
            // the same ordering, page size and format.
            config.BaseDatasourceURLs =
                    new List<string>
                        {
                            "http://www.junodownload.com/__GenreString__/eight-weeks/tracks/?torder=date_down&items_per_page=500&track_sale_format=mp3_192"
                        };

            config.BaseSearchURL = "http://www.junodownload.com/search/?q[all][0]=__LOOSETERM__&solrorder=&submit-search=SEARCH&list_view=tracks&torder=date_down&items_per_page=500&track_sale_format=mp3_192";
            config.FetchUrlQueryParameters="torder=date_down&items_per_page=500&track_sale_format=mp3_192";
            config.IgnoreGenreWhenSearching = false;
            config.GetGenreFromCurrent = true;
            config.BaseDatasourceDomain = "http://www.junodownload.com";
            config.UserAgent = ApplicationLogic.UserAgentString;
            config.DateFormat = "dd MMM yy";
            config.AffiliateId = "YOUR_JUNO_AFFILIATE_ID";
            config.AffiliateTag = "ref";
            config.UseAffiliateTag = true;
            config.TaxRate = 0.0;
            // With PriceMargin, the weighting 1.99 is a margin applied to the price, whereas
            // stores using BytesFromEnd carry fractions such as 0.75.
            config.LosslessWeighting = 1.99;
            config.LosslessChargeType = LosslessChargeType.PriceMargin;
            config.LossyFormatKey = "mp3_192";
            config.LosslessFormatKey = "wav";
            config.CurrencyNeedsSettingOnSession = false;
            config.CurrencyDefinitionType = CurrencyDefinitionTypes.Settable;
            config.CartRequiresLogin = false;
            config.CartLoginURL = "http://www.junodownload.com/cart/";
            config.ViewCartURL = "http://www.junodownload.com/cart/";
            // __CATNO__ takes the catalogue number, for example 123/456, after the rewrite below,
            // and __FORMAT__ takes the format key, such as mp3_192 or wav.
            config.AddToCartURL = "http://www.junodownload.com/cart/add/__CATNO__/?track_sale_format=__FORMAT__";
            config.HtmlScrapeConfig.NextPageUrl.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//div[@class='productlist_widget_product_title']/span[@class='jq_highlight pwttext']/a");
            config.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='productlist_widget_product_title']/span[@class='jq_highlight pwttext']/a", "href" );
            config.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;
            // The affiliate tag uses AffiliateTag "ref" with AffiliateId on more-info links. Cart
            // adds use a separate URL without this flag.
            config.HtmlScrapeConfig.MoreInfoUrl.AddAffiliateTag = true; 
            config.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem( ".//div[@class='productlist_widget_product_artists']/span[@class='jq_highlight pwttext']/a" );
            config.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            // Artist names listed as "Surname, First" are switched round when this is set.
            config.HtmlScrapeConfig.Artist.SwitchCommaSeparatedNameParts = true;
            config.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem( ".//div[@class='productlist_widget_product_label']/span[@class='jq_highlight pwttext']/a" );
            config.HtmlScrapeConfig.PublishingLabel.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem( ".//div[@class='productlist_widget_product_preview_buy_tracks']/span" );
            config.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem( ".//div[@class='productlist_widget_buy_tracks']/a", "name" );
            // The buy link's name "buy_123-456" becomes "123/456": the prefix is removed, then the
            // dash turns into a slash.
            config.HtmlScrapeConfig.CatalogueNumber.PostProcessing = new List<PostProcess>
                                                                         {
                                                                             new PostProcess("replace","buy_",""),
                                                                             new PostProcess("replace","-","/")
                                                                         };
            config.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem( ".//div[@class='productlist_preview']/a", "href" );
            config.HtmlScrapeConfig.Price = CreateHtmlNodeScrapeItem( ".//div[@class='productlist_widget_price_tracks']" );
            // Listing prices can read "from 0.99". Removing "from" leaves the amount, with its
            // spacing as found.
            config.HtmlScrapeConfig.Price.PostProcessing = new List<PostProcess>
                                                               {
                                                                   new PostProcess("replace","from","")
                                                               };
            // "rel|src" names two attributes. The thumbnail path is then enlarged, for example
            // …com/75/x-TN.jpg becomes …com/150/x.jpg.
            config.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem(".//div[@class='productlist_widget_product_image productimage']/a/img","rel|src");
            config.HtmlScrapeConfig.CoverUrl.PostProcessing = new List<PostProcess>
                                                                   {
                                                                       new PostProcess("replace",".com/75/",".com/150/"),
                                                                       new PostProcess("replace","-TN.jpg",".jpg")
                                                                   };
            return config;
        }

        /// <summary>
        /// Juno stems start from the full Juno default and change only naming, the stems URL,
        /// formats and pricing. The track scraping, affiliate and cart settings are inherited as
        /// built there.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultJunoStemsConfig()
        {
            // A fresh Juno default is built for each call, so these changes do not reach the
            // JunoDownload configuration. ConfigurationVersion 3 is kept separately from Juno's 5.
            var junoTrackConfiguration = CreateDefaultJunoConfig();
            junoTrackConfiguration.ConfigurationVersion = 3;
            junoTrackConfiguration.Name = "JunoDownloadStems";
            junoTrackConfiguration.Label = "Juno Download Stems";
            junoTrackConfiguration.Description = "Stem tracks from Juno Download";
            junoTrackConfiguration.BaseDatasourceURLs = new List<string>
                                                                    {
                                                                        "http://www.junodownload.com/__GenreString__/stems/tracks/?torder=date_down&items_per_page=500&track_sale_format=mp3_192"
                                                                    };
            junoTrackConfiguration.BaseSearchURL = "";
            junoTrackConfiguration.CanSearch = false;
            junoTrackConfiguration.CanRecheckPrices = false;
            junoTrackConfiguration.AvailableFormats = new List<ValidMusicFormat>
                                                          { ValidMusicFormat.Stems, ValidMusicFormat.StemsLossless };
            junoTrackConfiguration.LossyStemFormatKey = "stem-lossy";
            junoTrackConfiguration.LosslessStemFormatKey = "stem-lossless";
            junoTrackConfiguration.LosslessWeighting = 0.0;
            junoTrackConfiguration.LosslessChargeType = LosslessChargeType.WholePrice;
            return junoTrackConfiguration;
        }

        /// <summary>
        /// Soundcloud reads JSON from the public tracks API. "collection" holds the tracks and
        /// "next_href" the next page. Fields come from root JSON properties. Previews are resolved
        /// late through the streams endpoint built from the track id. Listing stops at tracks that
        /// are not downloadable.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultSoundcloudConfig()
        {
            var config = new TrackDatasourceConfig
            {
                ConfigurationVersion = 1,
                CodeVersionRequired = "1.14.1.0",
                Name = "Soundcloud",
                Label = "Soundcloud",
                Description = "Tracks from Soundcloud",
                AvailableGenres = new SerializableDictionary<string, string>
		                   {
			                   { "Ambient", "Ambient"},
			                   { "Downtempo", "Downtempo"},
			                   { "Bass", "Bass"},
			                   { "Breakbeat", "Breakbeat"},
			                   { "Disco", "Disco"},
			                   { "DJ Tools", "DJ Tools"},
			                   { "Drum And Bass", "Drum And Bass"},
			                   { "Dubstep", "Dubstep"},
			                   { "Deep House", "Deep House"},
			                   { "EDM", "EDM"},
			                   { "Electro", "Electro"},
			                   { "Electronic", "Electronic"},
			                   { "Funk", "Funk"},
			                   { "Gabba", "Gabba"},
			                   { "Garage", "Garage"},
			                   { "Goa Trance", "Goa Trance"},
			                   { "Hardcore", "Hardcore"},
			                   { "Hard House", "Hard House"},
			                   { "Hip Hop", "Hip Hop"},
			                   { "House", "House"},
			                   { "Indie", "Indie"},
			                   { "Jazz", "Jazz"},
			                   { "Leftfield", "Leftfield"},
			                   { "Tech House", "Tech House"},
			                   { "Pop", "Pop"},
			                   { "Progressive House", "Progressive House"},
			                   { "Reggae", "Reggae"},
			                   { "Rock", "Rock"},
			                   { "Soul", "Soul"},
			                   { "Techno", "Techno"},
			                   { "Trance", "Trance"}
                           },
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                                    {
                                        RootTracksElementXPath = null,
                                        RootTracksPath = CreateJsonRootNodeScrapeItem( "collection" ),
                                        NextPageUrl = CreateJsonRootNodeScrapeItem( "next_href" ),
                                    }
            };

            // __GenreString__ takes the genre name as given, with spaces, for example "Deep
            // House". linked_partitioning asks for the next_href paging used by NextPageUrl.
            config.BaseDatasourceURLs =
                new List<string>
                { "https://api.soundcloud.com/tracks?client_id=YOUR_SOUNDCLOUD_CLIENT_ID&app_version=1482419121&genres=__GenreString__&order=created_at&limit=200&linked_partitioning=1" };

            config.BaseSearchURL = "https://api.soundcloud.com/tracks?q=__LOOSETERM__&client_id=YOUR_SOUNDCLOUD_CLIENT_ID&app_version=1482419121&order=created_at&limit=200&linked_partitioning=1";
            config.IgnoreGenreWhenSearching = false;
            config.GetGenreFromCurrent = false;
            config.StopWhenOlderTrackFound = false;
            config.BaseDatasourceDomain = "https://api.soundcloud.com/";

            config.UserAgent = ApplicationLogic.UserAgentString;
            config.DateFormat = "yyyy/MM/dd";
            config.CartRequiresLogin = false;
            config.CartLoginURL = "";
            config.ViewCartURL = "";
            config.AddToCartURL = "";
            config.CanUseShoppingCart = true;
            config.FixedCurrencyCode = "GBP";
            // Links in the JSON may have escaped slashes. Turning "\/" into "/" makes next_href
            // usable as a URL, and the same step is repeated on the other URL and date fields.
            config.HtmlScrapeConfig.NextPageUrl.PostProcessing = new List<PostProcess>
                                                                     {
                                                                         new PostProcess("replace","\\/","/")
                                                                     };
            config.HtmlScrapeConfig.Artist = CreateJsonPathScrapeItem("user.username");
            config.HtmlScrapeConfig.Title = CreateJsonRootNodeScrapeItem( "title" );
            config.HtmlScrapeConfig.MoreInfoUrl = CreateJsonRootNodeScrapeItem( "permalink_url" );
            config.HtmlScrapeConfig.MoreInfoUrl.PostProcessing = new List<PostProcess>
                                                                     {
                                                                         new PostProcess("replace","\\/","/")
                                                                     };
            config.HtmlScrapeConfig.PublishingLabel = CreateFixedValueItem(@"Soundcloud");
            config.HtmlScrapeConfig.Genres = CreateJsonRootNodeScrapeItem( "genre" );
            config.HtmlScrapeConfig.ReleaseDate = CreateJsonRootNodeScrapeItem("created_at");
            config.HtmlScrapeConfig.ReleaseDate.PostProcessing = new List<PostProcess>
                                                                     {
                                                                         new PostProcess("replace","\\/","/")
                                                                     };

            config.HtmlScrapeConfig.CatalogueNumber = CreateJsonRootNodeScrapeItem( "id" );
            // Built from the track id in the same way as FilterDJ: prefix and suffix around the id
            // give the streams URL, which DelayedScrape fetches to read preview_mp3_128_url.
            config.HtmlScrapeConfig.PreviewUrl = CreateOtherValueItem("CatNumber");
            config.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>
                                                                    {
                                                                        new PostProcess("add-prefix","https://api.soundcloud.com/i1/tracks/"),
                                                                        new PostProcess("add-suffix","/streams?format=json&client_id=YOUR_SOUNDCLOUD_STREAM_CLIENT_ID&app_version=1482419121")
                                                                    };
            config.HtmlScrapeConfig.PreviewUrl.DelayedScrape = CreateRawSourceScrapeItem();
            config.HtmlScrapeConfig.PreviewUrl.DelayedScrape.PostProcessing = new List<PostProcess>
                                                                                  {
                                                                                      new PostProcess("get-from-url","parse-json","preview_mp3_128_url"),
                                                                                      new PostProcess("replace","\\/","/")
                                                                                  };
            config.AvailableFormats = new List<ValidMusicFormat>
                                               { ValidMusicFormat.Unknown };
            config.LossyFormatKey = "mp3";
            config.TimeSensitivePreviews = true;
            config.RelaxPreviewMediaRestrictions = true;
            config.PreviewDomain = "https://api.soundcloud.com";

            config.HtmlScrapeConfig.CoverUrl = CreateJsonRootNodeScrapeItem("artwork_url");
            config.HtmlScrapeConfig.CoverUrl.PostProcessing = new List<PostProcess>
                                                                  {
                                                                      new PostProcess("replace","\\/","/")
            };
            config.HtmlScrapeConfig.Price = CreateFixedValueItem(@"0");
            // Adds a stop marker on "downloadable". When its value matches "false", scraping stops
            // at that track.
            var downloadableIndicatorConfig = CreateJsonRootNodeScrapeItem("downloadable");
            downloadableIndicatorConfig.StopMatch = @"false";
            config.HtmlScrapeConfig.StopMarkers = new List<TrackDataItemConfig>{downloadableIndicatorConfig};
            return config;
        }

        /// <summary>
        /// Soundeo lists tracks per genre id from HTML track items. Artist and title share one
        /// link's text. Cart adds go to a favourites endpoint by track id. A fixed price of 0.50
        /// USD is used, and searching and price rechecks are turned on.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultSoundeoConfig()
        {
            var config = new TrackDatasourceConfig
                             {
                                 ConfigurationVersion = 4,
                                 CodeVersionRequired = "1.12.2.0",
                                 Name = "Soundeo",
                                 Label = "Soundeo",
                                 Description = "Tracks from Soundeo",
                                 AvailableGenres = new SerializableDictionary<string, string>
				                   {
					                   { "Breaks" , "9" },
			                           { "Chill Out", "10" },
			                           { "Deep House", "12" },
			                           { "DJ Tools", "16" },
			                           { "Drum & Bass", "1" },
			                           { "Dubstep", "18" },
			                           { "Electro House", "17" },
			                           { "Electronica", "3" },
			                           { "Funk / R&B", "40" },
			                           { "Glitch Hop", "49" },
			                           { "Hard Dance", "8" },
			                           { "Hardcore / Hard Techno", "2" },
			                           { "Hip-Hop", "38" },
			                           { "House", "5" },
			                           { "Indie Dance / Nu Disco", "37" },
			                           { "Minimal", "14" },
			                           { "Pop / Rock", "39" },
			                           { "Progressive House", "15" },
			                           { "Psy-Trance", "13" },
			                           { "Reggae / Dub", "41" },
			                           { "Tech House", "11" },
			                           { "Techno", "6" },
			                           { "Trance", "7" },
			                           { "Vocal", "46" },
			                           { "World", "43" }
                                   },
                                 HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                                                        {
                                                            RootTracksElementXPath = "//div[@class='trackitem']",
                                                            NextPageUrl = CreateHtmlAttributeScrapeItem( ".//div[@class='pagination']/ul/li[@class='active']/following-sibling::li/a","href" )
                                                        }
                             };

            config.BaseDatasourceURLs =
                new List<string>
                {
                    "http://soundeo.com/list/tracks?availableFilter=1&artistFilter=&labelFilter=&genreFilter=__GenreString__&timeFilter=0&bpmFilter=0,260&keyFilter=&modeFilter=1"
                };

            config.BaseSearchURL = "http://soundeo.com/search?q=__LOOSETERM__&availableFilter=1";
            config.IgnoreGenreWhenSearching = false;
            config.GetGenreFromCurrent = false;
            config.UseDifferentURLsPerGenre = false;
            config.BaseDatasourceDomain = "http://soundeo.com";
            // This store sets its own browser user agent instead of
            // ApplicationLogic.UserAgentString.
            config.UserAgent = @"Mozilla/5.0 (Windows NT 6.1; WOW64; rv:49.0) Gecko/20100101 Firefox/49.0";
            config.DateFormat = "yyyy-MM-dd";
            config.AffiliateId = "YOUR_SOUNDEO_AFFILIATE_ID";
            config.AffiliateTag = "i";
            config.UseAffiliateTag = true;
            config.TaxRate = 0.0;
            config.LosslessWeighting = 0.0;
            config.LosslessChargeType = LosslessChargeType.WholePrice;
            config.LossyFormatKey = "mp3";
            config.LosslessFormatKey = "wav";
            config.CurrencyNeedsSettingOnSession = false;
            config.CurrencyDefinitionType = CurrencyDefinitionTypes.Unset;
            config.FixedCurrencyCode = "USD";
            config.CartRequiresLogin = true;
            config.CartLoggedInString = "top-menu-logout";
            config.CartLoginURL = "http://soundeo.com/account/favorites";
            config.ViewCartURL = "http://soundeo.com/account/favorites";
            // __CATNO__ takes the data-track-id read below, and the request is a POST with the
            // custom headers, without the affiliate tag.
            config.AddToCartURL = "http://soundeo.com/tracks/favor/__CATNO__";
            config.AddToCartIsPost = true;
            config.AddToCartSuppressAffiliateTag = true;
            config.AddToCartCustomHeaders = new List<string>()
                                                {
				"Accept-Language: en-US,en;q=0.5",
				"X-Requested-With: XMLHttpRequest",
				"Accept-Encoding: gzip, deflate"
                                                };
            config.AddToCartClientAccepts = "application/json, text/javascript, */*; q=0.01";
            config.AddToCartReferer = ApplicationLogic.RefererString;
            config.SupressStampingViewCartURL = true;
            config.AddToCartInBrowser = false;
            config.CartIsMultiItemCapable = false;
            config.CanSearch = true;
            config.MaxSearchPagesToFetch = 2;
            config.CanRecheckPrices = true;
            config.CanGetLatest = true;
            config.FindFriendly = true;
            config.HtmlScrapeConfig.NextPageUrl.CompleteAsUrl = true;
            config.HtmlScrapeConfig.NextPageUrl.DecodeHtmlEntities = true;
            // Artist and Title read the same link text, "Artist - Title", split at the first "-".
            // A hyphen inside an artist name cuts it short.
            config.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem( ".//div[@class='info']/strong/a" );
            config.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.Artist.PostProcessing = new List<PostProcess>
                                                                {
                                                                    new PostProcess( "takebefore", "-" )
                                                                };
            config.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//div[@class='info']/strong/a");
            config.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.Title.PostProcessing = new List<PostProcess>
                                                               {
                                                                   new PostProcess("takeafter","-")
                                                               };
            config.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='info']/strong/a","href");
            config.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;
            config.HtmlScrapeConfig.MoreInfoUrl.AddAffiliateTag = true;
            config.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem( ".//div[@class='info']/span/a[2]" );
            config.HtmlScrapeConfig.PublishingLabel.DecodeHtmlEntities = true;
            config.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem( ".//div[@class='info']/span/a[3]" );
            config.HtmlScrapeConfig.Genres.DecodeHtmlEntities = true;
            // The date is the text node following the second i element in the info span, read as
            // "yyyy-MM-dd".
            config.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem( ".//div[@class='info']/span/i[2]/following-sibling::text()" );
            config.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem( ".//button", "data-track-id" );
            config.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem( ".//button", "data-track-url" );
            config.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem(".//a[2]/img","src");
            config.HtmlScrapeConfig.CoverUrl.Prefix = "http:";
            config.HtmlScrapeConfig.CoverUrl.PostProcessing=new List<PostProcess>
                                                                {
                                                                    new PostProcess("replace","-30.","-300.")};
            // No price is scraped. Every track gets 0.50 in the fixed USD currency.
            config.HtmlScrapeConfig.Price= CreateFixedValueItem(@"0.50" );
            return config;
        }
        #endregion
    }
}
