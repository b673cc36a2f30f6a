/*
 * Turns an HTML page of track listings into DLL_Track objects using XPaths from a scrape config.
 * The constructor copies a TrackDatasourceConfig into the inherited settings.
 * ExtractTrackDataFromResponse parses the page with HtmlAgilityPack, walks each matched row and
 * pulls its fields through GetValueFromConfiguredPath. Rows with a bad title, release date,
 * catalogue number or price are dropped, and each kept row gets one PriceData per configured
 * format. Per-row state is reset at the top of each iteration, and a more-info page is loaded into
 * TrackMoreInfoDocument only on demand, as for FETCH: cover URLs. Cart URLs are expanded per track
 * from a configured template.
 */
using System;
using System.Collections.Generic;
using HtmlAgilityPack;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Core.TrackDatasourceConfiguration;

namespace Core
{
    public class TrackDatasourceHtml : TrackDatasource
    {
        /// <summary>
        /// Readonly, so it is set only by the configuring constructor and stays null when the
        /// parameterless one is used. It is the scrape config used when a caller supplies none.
        /// </summary>
        protected readonly TrackDataHtmlScrapeConfig HTMLScrapeConfig;
        /// <summary>
        /// Root of the more-info page for the current track. It is cleared for each row in the
        /// extraction loop and filled by CacheMoreInfoPageContent, so reads see whatever page was
        /// loaded last.
        /// </summary>
        protected HtmlNode TrackMoreInfoDocument;

        // ReSharper disable once UnusedMember.Global
        internal TrackDatasourceHtml()
        {
        }

        /// <summary>
        /// Copies every setting from the configuration onto base-class members. BaseDatasourceURLs
        /// is appended to, not replaced, so it adds to any URLs already held.
        /// </summary>
        internal TrackDatasourceHtml(TrackDatasourceConfig configuration)
        {
            Configuration = configuration;
            Genres = configuration.AvailableGenres;
            BaseDatasourceURLs.AddRange(configuration.BaseDatasourceURLs);
            BaseSearchURL = configuration.BaseSearchURL;
            IgnoreGenreWhenSearching = configuration.IgnoreGenreWhenSearching;
            BaseDatasourceDomain = configuration.BaseDatasourceDomain;
            SetNameLabelAndDescription(configuration.Name, configuration.Label,
                                       configuration.Description);
            RelaxPreviewMediaRestrictions = configuration.RelaxPreviewMediaRestrictions;
            DateFormat = configuration.DateFormat;
            TaxRate = configuration.TaxRate;
            LosslessWeighting = configuration.LosslessWeighting;
            LosslessChargeType = configuration.LosslessChargeType;
            CurrencyNeedsSettingOnSession = configuration.CurrencyNeedsSettingOnSession;
            CurrencyDefinitionType = configuration.CurrencyDefinitionType;
            CartRequiresLogin = configuration.CartRequiresLogin;
            CartLoggedInString = configuration.CartLoggedInString;
            CartIsMultiItemCapable = configuration.CartIsMultiItemCapable;
            CartLoginURL = configuration.CartLoginURL;
            ViewCartURL = configuration.ViewCartURL;
            AddToCartURL = configuration.AddToCartURL;
            AddToCartIsPost = configuration.AddToCartIsPost;
            CartPostContentType = configuration.CartPostContentType;
            AddToCartCustomHeaders = configuration.AddToCartCustomHeaders;
            AddToCartInBrowser = configuration.AddToCartInBrowser;
            AddToCartClientAccepts = configuration.AddToCartClientAccepts;
            AddToCartReferer = configuration.AddToCartReferer;
            SupressStampingViewCartURL = configuration.SupressStampingViewCartURL;
            AddToCartSuppressAffiliateTag = configuration.AddToCartSuppressAffiliateTag;
            HTMLScrapeConfig = configuration.HtmlScrapeConfig;
            AffiliateId = configuration.AffiliateId;
            AffiliateTag = configuration.AffiliateTag;
            UseAffiliateTag = configuration.UseAffiliateTag;
            FixedCurrencyCode = configuration.FixedCurrencyCode;
            UseDifferentURLsPerGenre = configuration.UseDifferentURLsPerGenre;
            CanSearch = configuration.CanSearch;
            CanRecheckPrices = configuration.CanRecheckPrices;
            CanGetLatest = configuration.CanGetLatest;
            FindFriendly = configuration.FindFriendly;
            MaxSearchPagesToFetch = configuration.MaxSearchPagesToFetch;
            StopWhenOlderTrackFound = configuration.StopWhenOlderTrackFound;
            CanUseShoppingCart = configuration.CanUseShoppingCart;
            UserAgent = configuration.UserAgent;
            // Only a non-empty agent is pushed to ContentFetcher; an empty or null one leaves the
            // fetcher as it was.
            if (!string.IsNullOrEmpty(configuration.UserAgent))
            {
                ContentFetcher.SetUserAgent(configuration.UserAgent);
            }
        }

        /// <summary>
        /// Delegates with the configured HTMLScrapeConfig; the overload below lets a caller apply
        /// another scrape config to the same page.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData,
                                                                      bool ignoreGenre, bool isSearch)
        {
            return ExtractTrackDataFromResponse(HTMLScrapeConfig, sourceUrl, oResponseData, ignoreGenre, isSearch);
        }

        /// <summary>
        /// Returns the kept tracks, the next page URL, the count of kept tracks and whether a track
        /// older than the start threshold was seen. The next page URL is null when paging should
        /// stop.
        /// </summary>
        public TrackFetchResult ExtractTrackDataFromResponse(TrackDataHtmlScrapeConfig scrapeConfig, string sourceUrl,
                                                             string oResponseData, bool ignoreGenre, bool isSearch)
        {
            CurrentRawPageSource = oResponseData;
            _currentUrl = sourceUrl;
            HtmlDocument htmlDocument = new HtmlDocument();
            htmlDocument.LoadHtml(oResponseData);
            LogWriter.Debug("HTML loaded");
            bool olderTrackFound = false;
            string nextPageUrl = null;
            List<DLL_Track> tracksFound = new List<DLL_Track>();
            int noOfRawTracksFound = 0;

            LogWriter.Debug("Getting track items");
            // An empty RootTracksElementXPath selects "." (the document node itself), so the whole
            // page is treated as a single row. HtmlAgilityPack's SelectNodes returns null when
            // nothing matches, and the else branch below handles that.
            HtmlNodeCollection trackList = htmlDocument.DocumentNode.SelectNodes((!string.IsNullOrEmpty(scrapeConfig.RootTracksElementXPath)) ? scrapeConfig.RootTracksElementXPath : ".");
            if (trackList != null)
            {
                LogWriter.Debug("Track items extracted [" + trackList.Count + "]");

                // The counter rises for every row visited, including rows skipped later, and
                // _tracksThisBatch holds this page's row count.
                _currentTrackNumber = 0;
                _tracksThisBatch = trackList.Count;
                foreach (HtmlNode row in trackList)
                {
                    _currentTrackNumber++;
                    LogWriter.Debug(string.Format("Extracting track number [{0}]", _currentTrackNumber));
                    // A pending stop ends the loop early. Tracks kept so far are still returned,
                    // and the next page link is still evaluated.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        break;
                    }
                    // Clears the previous row's cached values, loaded more-info page and
                    // compilation flag so they don't leak into this row.
                    TrackMoreInfoDocument = null;
                    TrackDataCache = new Dictionary<string, string>();
                    IsCompilation = false;
                    if (scrapeConfig.VariousArtistsIdentifier != null)
                    {
                        string variousArtists = GetValueFromConfiguredPath(row,
                                                                           scrapeConfig.VariousArtistsIdentifier,
                                                                           "VariousArtistsIdentifier");
                        // Trimmed, lower-cased text must equal "various artists" or "v/a"; for
                        // example, " V/A " marks a compilation.
                        if ((variousArtists.Trim().ToLower().Equals("various artists")) ||
                            (variousArtists.Trim().ToLower().Equals("v/a")))
                        {
                            IsCompilation = true;
                        }
                    }

                    string trackTitle = GetValueFromConfiguredPath(row, scrapeConfig.Title, "Title");
                    string trackMixName = GetValueFromConfiguredPath(row, scrapeConfig.MixName, "MixName");
                    // A row without a title is skipped. With title "Track" and mix name "Extended
                    // Mix" the result is "Track (Extended Mix)"; an empty mix name leaves the
                    // title as is.
                    if (!string.IsNullOrEmpty(trackTitle))
                    {
                        if (!string.IsNullOrEmpty(trackMixName))
                        {
                            // it is better to store the mix name as part of the track title because for most datasources
                            // it is not part of the path or query parameters and any further URL queries will need to have
                            // the mix name...
                            trackTitle = trackTitle + " (" + trackMixName + ")";
                        }
                    }
                    else
                    {
                        LogWriter.Warn("[" + Name + "] Failed extracting Title");
                        continue;
                    }

                    string trackMoreInfoUrl = GetValueFromConfiguredPath(row, scrapeConfig.MoreInfoUrl, "MoreInfo");

                    string trackArtist = GetValueFromConfiguredPath(row, scrapeConfig.Artist, "Artist");

                    string trackRemixerName = GetValueFromConfiguredPath(row, scrapeConfig.Remixer, "Remixer");

                    string publishingLabel = GetValueFromConfiguredPath(row, scrapeConfig.PublishingLabel, "Label");

                    string[] trackGenres = new string[] {};
                    // Genres come either from the genre currently being fetched or from a
                    // comma-separated field split as is. For example, "House, Techno" yields
                    // "House" and " Techno", with the space kept.
                    if (Configuration.GetGenreFromCurrent)
                    {
                        trackGenres = new[] { GetCurrentGenre() };
                    }
                    else
                    {
                        string genres = GetValueFromConfiguredPath(row, scrapeConfig.Genres, "Genre");
                        if (!string.IsNullOrEmpty(genres))
                        {
                            trackGenres = genres.Split(',');
                        }
                    }
                    if (Configuration.ValidateGenres)
                    {
                        trackGenres = ValidateGenres(trackGenres);
                    }
                    // When no genre is left, whether none was extracted or none came back from
                    // ValidateGenres, the configured FallbackGenre is used, or "Unspecified" when
                    // that is empty.
                    if (trackGenres.Length == 0)
                    {
                        trackGenres = string.IsNullOrEmpty(Configuration.FallbackGenre)
                                          ? new[] { "Unspecified" }
                                          : new[] { Configuration.FallbackGenre };
                    }

                    string rawReleaseDate = GetValueFromConfiguredPath(row, scrapeConfig.ReleaseDate, "ReleaseDate");
                    string dateFormat = DateFormat;
                    // A format set on the release-date field overrides the datasource-wide
                    // DateFormat; with neither set, the general date parser is used.
                    if (!string.IsNullOrEmpty(scrapeConfig.ReleaseDate.DateFormat))
                    {
                        dateFormat = scrapeConfig.ReleaseDate.DateFormat;
                    }
                    DateTime trackReleaseDate = (!string.IsNullOrEmpty(dateFormat))
                                                    ? StringHelper.ConvertStringToDateUsingFormat(rawReleaseDate,
                                                                                                  dateFormat)
                                                    : StringHelper.ConvertStringToDate(rawReleaseDate);
                    // A result equal to DateTime.MinValue is taken as a failed parse, and the row
                    // is skipped.
                    if (trackReleaseDate.Equals(DateTime.MinValue))
                    {
                        LogWriter.Warn("[" + Name + "] Failed parsing extracted ReleaseDate [" + rawReleaseDate +
                                       "] into DateTime object");
                        continue;
                    }
                    // Only the dates are compared, so a track dated today is kept and one dated
                    // tomorrow is skipped. Only this row is skipped, not the rest of the page.
                    if (Configuration.StopWhenReleaseDateInFuture && (trackReleaseDate.Date > DateTime.Today))
                    {
                        LogWriter.Debug(String.Format(
                            "Release date in the future, TrackRDate[{0}] Today[{1}] Artist[{2}], stopping data extraction for this track",
                            trackReleaseDate.Date, DateTime.Today, trackArtist));
                        continue;
                    }

                    // Outside searches, a track dated before TrackReleaseDateStartThreshold is
                    // skipped and sets olderTrackFound, which can later suppress the next page
                    // URL. Searches ignore the threshold.
                    if ((!isSearch && (trackReleaseDate.Date < TrackReleaseDateStartThreshold.Date)))
                    {
                        olderTrackFound = true;
                        LogWriter.Debug("Older track found, TrackRDate[" + trackReleaseDate.Date + "] FromDate[" +
                                        TrackReleaseDateStartThreshold.Date + "] Artist[" + trackArtist +
                                        "], stopping data extraction for this track");
                        continue;
                    }

                    string trackCatNo = GetValueFromConfiguredPath(row, scrapeConfig.CatalogueNumber, "CatNumber");
                    // Only null skips the row; an empty catalogue number is kept and becomes the
                    // CatNumber of every price built below.
                    if (trackCatNo == null)
                    {
                        LogWriter.Error("[" + Name + "] Failed extracting CatNumber for track Title[" + trackTitle +
                                        "] Artist[" + trackArtist + "]");
                        continue;
                    }

                    string previewUrl = GetValueFromConfiguredPath(row, scrapeConfig.PreviewUrl, "PreviewURL");

                    string trackRawPrice = "";
                    PriceData parsedPrice = null;
                    // Any failure while extracting or converting is logged and leaves parsedPrice
                    // null, so the check below skips the row instead of the exception ending the
                    // whole page.
                    try
                    {
                        trackRawPrice = GetValueFromConfiguredPath(row, scrapeConfig.Price, "Price");
                        parsedPrice = ConvertRawPriceToCurrency(trackRawPrice);
                    }
                    catch (Exception e)
                    {
                        LogWriter.Error("[" + Name +
                                        "] " + ErrorHandler.ExtractExceptionInfo(e, "Failed extracting Price"));
                    }

                    // Missing and negative prices are rejected; zero passes, so a free track is
                    // kept.
                    if ((parsedPrice == null) || (parsedPrice.Price < 0.0))
                    {
                        if (parsedPrice == null)
                        {
                            LogWriter.Warn(String.Format("No price data extracted from RawPriceString[{0}] Price[NULL]",
                                                         trackRawPrice));
                        }
                        else
                        {
                            LogWriter.Warn(String.Format("No price data extracted from RawPriceString[{0}] Price[{1}]",
                                                         trackRawPrice, parsedPrice.Price));
                        }
                        continue;
                    }

                    List<PriceData> trackPrices = new List<PriceData>();
                    // Each configured entry adds at most one price. OriginalMix, ExtendedMix and
                    // Intro each add the same lossy price, so listing two of them adds two
                    // identical entries. The lossless variants go through AddLosslessWeighting.
                    // All prices share one catalogue number and differ only in format key.
                    if ((Configuration.AvailableFormats != null) && (Configuration.AvailableFormats.Count > 0))
                    {
                        foreach (ValidMusicFormat configAvailableFormat in Configuration.AvailableFormats)
                        {
                            if (configAvailableFormat.Equals(ValidMusicFormat.OriginalMix) ||
                                configAvailableFormat.Equals(ValidMusicFormat.ExtendedMix) ||
                                configAvailableFormat.Equals(ValidMusicFormat.Intro))
                            {
                                PriceData priceInfoLossy = new PriceData(parsedPrice.Price,
                                                                         parsedPrice.CurrencyIndicator,
                                                                         parsedPrice.CurrencyCode,
                                                                         Configuration.LossyFormatKey,
                                                                         trackCatNo);
                                trackPrices.Add(priceInfoLossy);
                            }
                            if (configAvailableFormat.Equals(ValidMusicFormat.OriginalMixLossless))
                            {
                                PriceData priceInfoLossless = new PriceData(AddLosslessWeighting(parsedPrice.Price,
                                                                                                 parsedPrice.
                                                                                                     CurrencyCode),
                                                                            parsedPrice.CurrencyIndicator,
                                                                            parsedPrice.CurrencyCode,
                                                                            Configuration.LosslessFormatKey,
                                                                            trackCatNo);
                                trackPrices.Add(priceInfoLossless);
                            }
                            if (configAvailableFormat.Equals(ValidMusicFormat.Stems))
                            {
                                PriceData priceInfoLossy = new PriceData(parsedPrice.Price,
                                                                         parsedPrice.CurrencyIndicator,
                                                                         parsedPrice.CurrencyCode,
                                                                         Configuration.LossyStemFormatKey,
                                                                         trackCatNo);
                                trackPrices.Add(priceInfoLossy);
                            }
                            if (configAvailableFormat.Equals(ValidMusicFormat.StemsLossless))
                            {
                                PriceData priceInfoLossless = new PriceData(
                                    AddLosslessWeighting(parsedPrice.Price, parsedPrice.CurrencyCode),
                                    parsedPrice.CurrencyIndicator,
                                    parsedPrice.CurrencyCode,
                                    Configuration.LosslessStemFormatKey,
                                    trackCatNo);
                                trackPrices.Add(priceInfoLossless);
                            }
                        }
                    }
                    else
                    {
                        // With no formats configured, every track gets a lossy price plus a
                        // weighted lossless price under LossyFormatKey and LosslessFormatKey.
                        PriceData priceInfoLossy = new PriceData(parsedPrice.Price,
                                                                 parsedPrice.CurrencyIndicator,
                                                                 parsedPrice.CurrencyCode,
                                                                 Configuration.LossyFormatKey,
                                                                 trackCatNo);
                        trackPrices.Add(priceInfoLossy);
                        PriceData priceInfoLossless = new PriceData(AddLosslessWeighting(parsedPrice.Price,
                                                                                         parsedPrice.CurrencyCode),
                                                                    parsedPrice.CurrencyIndicator,
                                                                    parsedPrice.CurrencyCode,
                                                                    Configuration.LosslessFormatKey,
                                                                    trackCatNo);
                        trackPrices.Add(priceInfoLossless);
                    }

                    string trackCoverUrl = GetValueFromConfiguredPath(row, scrapeConfig.CoverUrl, "CoverUrl");

                    // The raw fields pass through TransformRawTrackToStandardFormat before prices
                    // and the more-info source are attached, each keyed by this datasource's Name.
                    DLL_Track trackFound = TrackComparisonManager.TransformRawTrackToStandardFormat(
                        new DLL_Track(trackTitle, trackArtist, trackRemixerName, publishingLabel,
                                      trackGenres, trackReleaseDate, previewUrl, trackCoverUrl));
                    foreach (PriceData priceData in trackPrices)
                    {
                        trackFound.AddPrice(Name, priceData);
                    }
                    trackFound.AddSource(Name, trackMoreInfoUrl);
                    // A track that fails IsEnoughTrackData is logged but neither returned nor
                    // counted, so noOfRawTracksFound always equals the number of tracks returned.
                    if (IsEnoughTrackData(trackTitle, trackArtist, trackPrices, previewUrl, trackMoreInfoUrl))
                    {
                        tracksFound.Add(trackFound);
                        LogWriter.Debug("EXTRACTED " + trackFound.DumpTrackData());
                        noOfRawTracksFound++;
                    }
                    else
                    {
                        LogWriter.Warn(String.Format("Insufficient extracted track data, SourceURL [{0}] EXTRACTED: {1}",
                                                     sourceUrl, trackFound.DumpTrackData()));
                    }
                }
            }
            else
            {
                LogWriter.Debug("No Relevant Rows Extracted from HTML");
            }
            // The next page link is read from the whole document, not from a row.
            string rawNextUrl = GetValueFromConfiguredPath(htmlDocument.DocumentNode, scrapeConfig.NextPageUrl,
                                                           "NextPage");
            // Paging goes on unless an older track was found and StopWhenOlderTrackFound is set,
            // and only when this page kept at least one track and a link exists. With an older
            // track found but the flag off, the URL is still returned. A page where every row was
            // skipped returns null.
            if ((!olderTrackFound) || (!StopWhenOlderTrackFound))
            {
                if ((noOfRawTracksFound > 0) && !string.IsNullOrEmpty(rawNextUrl))
                {
                    // FetchUrlQueryParameters from the configuration are added to the scraped link
                    // before it is returned.
                    nextPageUrl = StringHelper.AddQueryParametersToUrl(rawNextUrl,
                                                                       Configuration.FetchUrlQueryParameters);
                    LogWriter.Debug("Extracted NextPageURL [" + nextPageUrl + "]");
                }
            }
            return new TrackFetchResult(tracksFound, nextPageUrl, noOfRawTracksFound, olderTrackFound);
        }

        /// <summary>
        /// Blocks while the page is fetched, then replaces TrackMoreInfoDocument with its parsed
        /// root for later XPath reads.
        /// </summary>
        private void CacheMoreInfoPageContent(string moreInfoUrl)
        {
            string content = ContentFetcher.GetContent(moreInfoUrl);
            HtmlDocument moreInfoDocument = new HtmlDocument();
            moreInfoDocument.LoadHtml(content);
            TrackMoreInfoDocument = moreInfoDocument.DocumentNode;
        }

        /// <summary>
        /// Reads from the more-info page last cached; that document is null at the start of each
        /// row until CacheMoreInfoPageContent runs.
        /// </summary>
        public string GetValueFromMoreInfoHtmlNodeAttribute(string xPath, string attributeName, string dataTypeName)
        {
            return GetValueFromHtmlNodeAttribute(TrackMoreInfoDocument, xPath, attributeName, dataTypeName);
        }

        public override string DownloadTrackCoverArt(DLL_Track track, string targetPath)
        {
            // A cover URL containing "FETCH:" names a more-info page rather than an image. Every
            // occurrence of the prefix is removed, that page is loaded, and
            // CoverUrl.PostScrapeAction finds the image on it. The resolved URL is written back to
            // the track before the download.
            if (track.CoverURL.Contains("FETCH:"))
            {
                string moreInfoURL = track.CoverURL.Replace("FETCH:", "");
                CacheMoreInfoPageContent(moreInfoURL);
                track.CoverURL = GetValueFromConfiguredPath(TrackMoreInfoDocument,
                                                            HTMLScrapeConfig.CoverUrl.PostScrapeAction,
                                                            "CoverURLFetch");
            }
            return Core.ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, targetPath);
        }

        internal override string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            string result;
            // Each query parameter of the configured URL is repeated once per track with an index
            // suffix. Its __CATNO__ and __FORMAT__ placeholders are filled from that track's first
            // price. Example: a template query "id=__CATNO__" with catalogue numbers A1 and B2
            // gives "?id[0]=A1&id[1]=B2".
            if (CartIsMultiItemCapable)
            {
                URLStructure urlStructure = Utils.GetStructureFromURL(AddToCartURL);
                string queryString = urlStructure.GetQueryString();
                System.Collections.Specialized.NameValueCollection queryParameters = Utils.ParseQueryString(queryString, true);
                string newQueryString = "";
                for (int i = 0; i < tracks.Count; i++)
                {
                    foreach (string queryParameterKey in queryParameters.AllKeys)
                    {
                        string queryParameterValue = queryParameters[queryParameterKey];
                        // replace any placeholders
                        queryParameterValue = queryParameterValue.Replace("__CATNO__", tracks[i].Prices[0].CatNumber);
                        queryParameterValue = queryParameterValue.Replace("__FORMAT__", tracks[i].Prices[0].Format);
                        // The & goes before every pair after the first; an empty track list leaves
                        // the query empty, so the result ends in "?".
                        if (!string.IsNullOrEmpty(newQueryString))
                        {
                            newQueryString += "&";
                        }
                        newQueryString += queryParameterKey + "[" + i + "]=" + queryParameterValue;
                    }
                }
                result = urlStructure.GetBaseUrl() + "?" + newQueryString;
            }
            else
            {
                // Carts that take one item use the configured URL unchanged, with no per-track
                // values.
                result = AddToCartURL;
            }
            // The affiliate tag is added to either form unless AddToCartSuppressAffiliateTag is
            // set.
            return (AddToCartSuppressAffiliateTag)
                       ? result
                       : AddAffiliateTag(result);
        }
    }
}
