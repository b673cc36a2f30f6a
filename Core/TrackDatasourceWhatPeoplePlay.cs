/*
 * Scrapes WhatPeoplePlay release listings and search results into DLL_Track records with euro MP3
 * and WAV prices, and builds add-to-cart URLs for those prices. Each release item on an HTML page
 * is filtered by genre and release date, a numeric release id is taken from its play link, and
 * ResolveExtendedTrackData fetches that release's XML track list for per-track artist, title,
 * price, preview and product id. ExtractTrackDataFromResponse returns the page's tracks plus a
 * next-page URL from GetNextPageUrl. SearchTrackData drives up to ten POSTed search pages through
 * GetTracksFromSearchURL and keeps the loosely matching tracks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml;
using APICommon.Common;
using HtmlAgilityPack;
using Newtonsoft.Json;

namespace Core {
    public class TrackDatasourceWhatPeoplePlay : TrackDatasource {
        public TrackDatasourceWhatPeoplePlay() {
            // Every genre key maps to the identical string, so a genre name read from a page
            // passes through unchanged.
            Genres = new Dictionary<string, string> {
		{ "Acid","Acid"},{ "Alternative/Indie Rock","Alternative/Indie Rock"},{ "Ambient","Ambient"},{ "Breaks","Breaks"},
                { "Chicago/Detroit","Chicago/Detroit"},{ "Chill Out / Lounge","Chill Out / Lounge"},{ "Classics","Classics"},{ "Country/Folk","Country/Folk"},
                { "Deep House","Deep House"},{ "Detroit Techno","Detroit Techno"},{ "Drum+Bass","Drum+Bass"},{ "Dubstep/Breaks","Dubstep/Breaks"},
                { "Electro","Electro"},{ "Electro House","Electro House"},{ "Electronica","Electronica"},{ "Hard Techno","Hard Techno"},
                { "HipHop","HipHop"},{ "House","House"},{ "IndieDance/Alternative","IndieDance/Alternative"},{ "Italo/Cosmic","Italo/Cosmic"},
                { "Juke/Booty/Ghettotech","Juke/Booty/Ghettotech"},{ "Minimal","Minimal"},{ "Nu Disco / Soul","Nu Disco / Soul"},{ "Progressive","Progressive"},
                { "Reggae/ Dub","Reggae/ Dub"},{ "Soul+Funk","Soul+Funk"},{ "TechHouse","TechHouse"},{ "Techno","Techno"},{ "UK Funky/ Garage","UK Funky/ Garage"},{ "80s Pop/ Wave","80s Pop/ Wave"}
            };
            SetNameLabelAndDescription("What People Play", "What People Play", "Tracks from WhatPeoplePlay.com");
            BaseDatasourceDomain = "https://www.whatpeopleplay.com";
            // Only one listing URL serves all genres, which is why UseDifferentURLsPerGenre is
            // false. It has no "page" segment, so GetNextPageUrl appends "page/2" to it for the
            // second page.
            BaseDatasourceURLs.Add("https://www.whatpeopleplay.com/genres/null/id/all/order/releasedate/items/50/");
            UseDifferentURLsPerGenre = false;
            // All prices from this source are euro, matching the "€" that ResolveExtendedTrackData
            // puts in front of each raw price. Tax is zero.
            FixedCurrencyCode = "EUR";
            CurrencyNeedsSettingOnSession = false;
            CurrencyDefinitionType = CurrencyDefinitionTypes.AttributeValue;
            TaxRate = 0;
            RelaxPreviewMediaRestrictions = true;
            BaseSearchURL = BaseDatasourceDomain + "/search/releases/__LOOSETERM__/showall";
            // The lossless charge settings feed AddLosslessWeighting, which derives the WAV price
            // from the MP3 price during extraction.
            LosslessChargeType = LosslessChargeType.Percent;
            LosslessWeighting = 1.99;

            CartRequiresLogin = false;
            CartLoginURL = BaseDatasourceDomain + "/profile/login/";
            ViewCartURL = BaseDatasourceDomain + "/profile/cart/";
            // The __CATNO__ token is replaced by a price's catalogue number in
            // GetAddTrackToCartURL, and the request is sent as a POST.
            AddToCartURL = BaseDatasourceDomain + "/ajax/addToCart/__CATNO__";
            AddToCartIsPost = true;
        }

        /// <summary>
        /// Returns the add-to-cart URL for the track's price from this source in the wanted format,
        /// or null when no such price or no catalogue number exists.
        /// </summary>
        internal override string GetAddTrackToCartURL(DLL_Track track, bool lossless) {
            DLL_TrackPrice foundPrice = null;
            // Prices from other sources are ignored. If several prices match, the last one wins.
            foreach (DLL_TrackPrice trkP in track.Prices) {
                if (trkP.Source.Equals(Name)) {
                    // A lossless request only matches the "WAV" price, and any other format
                    // matches only a non-lossless request. For release track 12345 this picks
                    // catalogue number "w12345" for WAV and "12345" for MP3.
                    if ((trkP.Format.Equals("WAV") && lossless != false) || (!trkP.Format.Equals("WAV") && !lossless)) {
                        foundPrice = trkP;
                    }
                }
            }

            if (foundPrice != null && !string.IsNullOrEmpty(foundPrice.CatNumber)) {
                // For example, "w12345" gives ".../ajax/addToCart/w12345", which then has its
                // format token replaced and an affiliate tag added.
                string URL = AddToCartURL.Replace("__CATNO__", foundPrice.CatNumber);
                URL = ReplaceFormatToken(URL, lossless);

                return AddAffiliateTag(URL);
            }

            return null;
        }

        /// <summary>
        /// Parses one HTML page of releases into tracks. Each release item in the page can yield
        /// several tracks, one per entry in its XML track list.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch) {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(oResponseData);

            LogWriter.Debug("HTML loaded");

            List<DLL_Track> pageTracks = new List<DLL_Track>();
            // olderTrackFound and numRawTracks together decide whether a next page is requested at
            // the end.
            bool olderTrackFound = false;
            int numRawTracks = 0;

            // If there are releases then save them
            HtmlNodeCollection items = doc.DocumentNode.SelectNodes(".//div[@class='listItem ' or @class='listItem listItem_bgCol']");

            if (items != null) {
                // The matched nodes are copied into an array first, and the loop runs over that
                // array.
                HtmlNode[] itemArray = new HtmlNode[items.Count];
                items.CopyTo(itemArray, 0);
                foreach (HtmlNode item in itemArray) {
                    // A pending background stop ends the page early. The tracks gathered so far
                    // are still returned.
                    if (BackgroundJobManager.StopIsPending()) {
                        break;
                    }

                    string trackUrl = GetAttributeValue(item, "./div[@class='col_2']/div/p/a", "href");
                    if (trackUrl != null) {
                        trackUrl = BaseDatasourceDomain + trackUrl;
                    }

                    string labelValue = GetHtmlNodeValue(item, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='text']/a[3]");

                    List<string> genres = new List<string>();
                    // The genre cell may list several genres separated by commas. A missing cell
                    // becomes "Unspecified", which only survives the filter during a search or if
                    // it is an active genre.
                    string trackGenreValue = GetHtmlNodeValue(item, "./div[@class='headline']/div[@class='headline_3']") ?? "Unspecified";
                    foreach (string tGenre in trackGenreValue.Split(',')) {
                        // Searches keep every genre. Listing fetches keep only genres in
                        // ActiveGenres.
                        if (isSearch || ActiveGenres.Contains(tGenre.Trim()))
                            genres.Add(tGenre.Trim());
                    }

                    // A release with no wanted genre is still counted as a raw track, so a page
                    // made only of other genres does not end paging.
                    if (genres.Count == 0) {
                        numRawTracks++;
                        continue;
                    }

                    string releaseDateValue = GetHtmlNodeValue(item, "./div[@class='headline']/div[@class='headline_1']");

                    DateTime tReleaseDate;
                    if (releaseDateValue != null) {
                        // Only the first ten characters are parsed, the length of a date such as
                        // "24-05-2023". The format comes from Utils.GetFormatFromDateString with
                        // "dd-MM-yyyy" as the fallback.
                        releaseDateValue = releaseDateValue.Substring(0, 10);
                        string dateFormat = Utils.GetFormatFromDateString(releaseDateValue, "-") ?? "dd-MM-yyyy";
                        try {
                            tReleaseDate = DateTime.ParseExact(releaseDateValue, dateFormat, CultureInfo.InvariantCulture);
                            LogWriter.Debug("RDate[" + tReleaseDate + "]");
                        } catch (Exception) {
                            LogWriter.Warn("[" + Name + "] Failed parsing release date from [" + releaseDateValue + "] using format [" + dateFormat + "], Jumping to next");
                            // Releases with an unparseable or missing date are skipped without
                            // counting towards numRawTracks.
                            continue;
                        }
                    } else {
                        LogWriter.Debug("Jumping to next");
                        continue;
                    }

                    // Outside a search, the first release dated before
                    // TrackReleaseDateStartThreshold stops the whole page. Later items are not
                    // examined and no next page is requested.
                    if (!isSearch && tReleaseDate.Date < TrackReleaseDateStartThreshold.Date) {
                        olderTrackFound = true;
                        LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + tReleaseDate.Date + "] FromDate[" + TrackReleaseDateStartThreshold.Date + "]");
                        break;
                    }

                    LogWriter.Debug("Extracting CoverURL");
                    string coverUrl = GetAttributeValue(item, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='img']/a/img", "src");
                    if (coverUrl != null) {
                        // Relative cover paths are made absolute, and the "/medium/" image is
                        // swapped for the "/large/" one.
                        coverUrl = BaseDatasourceDomain + coverUrl.Replace("/medium/", "/large/");
                    }
                    LogWriter.Debug("CoverURL[" + coverUrl + "]");

                    // The release id is wrapped differently in the two page kinds. A listing has
                    // href "javascript:playRelease(123);", while search results have onclick
                    // "playRelease('123');". Stripping the matching prefix and suffix leaves
                    // "123".
                    string playLinkAttribute = "href";
                    string releaseIdPrefix = "javascript:playRelease(";
                    string releaseIdSuffix = ");";
                    if (isSearch) {
                        playLinkAttribute = "onclick";
                        releaseIdPrefix = "playRelease('";
                        releaseIdSuffix = "');";
                    }

                    string productId = GetAttributeValue(item, "./div[@class='foot']/div[@class='playaddalltoplayer']/a[1]", playLinkAttribute);
                    // GetAttributeValue returns null when the link or attribute is absent; that
                    // counts as empty.
                    productId = (productId ?? "").Replace(releaseIdPrefix, "").Replace(releaseIdSuffix, "");

                    // A non-numeric or empty result means the wrapper text did not match or the
                    // play link was missing, so the listing is skipped rather than used to request
                    // a track list.
                    if (!StringHelper.StringIsNumber(productId)) {
                        LogWriter.Warn("Failed to extract catalogue number");
                        continue;
                    }
                    
                    // A null result means the track list could not be fetched, parsed, or held no
                    // complete track, and then the release adds nothing and is not counted.
                    ResolvedWPPData resolvedTrackData = ResolveExtendedTrackData(productId);
                    if (resolvedTrackData != null) {
                        foreach (WPPTrack wppTrk in resolvedTrackData.Tracks) {
                            string artist = wppTrk.artist.Trim();
                            string title = wppTrk.title.Trim();

                            string mp3Sample = wppTrk.mp3Sample;
                            LogWriter.Debug("PreviewURL[" + mp3Sample + "]");

                            var extractedPrices = new List<PriceData>();

                            LogWriter.Debug("RawPrice[" + wppTrk.price + "]");
                            // The raw price is the euro-prefixed text set in
                            // ResolveExtendedTrackData. It is labelled as the "320 MP3" price and
                            // keyed by the track's product id.
                            PriceData pd = ConvertRawPriceToCurrency(wppTrk.price);
                            pd.Format = "320 MP3";
                            pd.CatNumber = wppTrk.productId;
                            extractedPrices.Add(pd);

                            // The WAV price copies the MP3 price data, applies the lossless
                            // weighting to the price, and prefixes the catalogue number with "w".
                            // GetAddTrackToCartURL relies on that prefix when it builds the WAV
                            // cart URL.
                            PriceData pdLossless = new PriceData(pd) {
                                Format = "WAV",
                                Price = AddLosslessWeighting(pd.Price, pd.CurrencyCode),
                                CatNumber = "w" + pd.CatNumber
                            };
                            extractedPrices.Add(pdLossless);

                            // Each resolved track is counted even if it later fails the data
                            // check, so the count reflects tracks seen rather than tracks kept.
                            numRawTracks++;
                            DLL_Track dlT = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(title, artist, "", labelValue, genres.ToArray(), tReleaseDate, mp3Sample, coverUrl));

                            foreach (PriceData priceD in extractedPrices) {
                                dlT.AddPrice(Name, priceD);
                            }

                            dlT.AddSource(Name, trackUrl);

                            // Tracks are built and priced before this check. A track that lacks
                            // enough data is only logged and is not returned.
                            if (IsEnoughTrackData(title, artist, extractedPrices, mp3Sample, trackUrl)) {
                                pageTracks.Add(dlT);
                                LogWriter.Debug("EXTRACTED " + dlT.DumpTrackData());
                            } else {
                                LogWriter.Warn("Insufficient extracted data, " + dlT.DumpTrackData());
                            }
                        }
                    }
                }
            } else {
                LogWriter.Debug("Missing Info Cells or basic track data");
            }

            string nextPageUrl = null;
            
            LogWriter.Debug("More pages? OlderTrackFound[" + olderTrackFound + "] noOfRawTracks[" + numRawTracks + "]");
            // A next page is requested only when no older release was hit and at least one raw
            // track was counted. An empty or error page therefore ends paging.
            if (!olderTrackFound && numRawTracks > 0) {
                nextPageUrl = GetNextPageUrl(sourceUrl);
            }

            return new TrackFetchResult(pageTracks, nextPageUrl, numRawTracks);
        }
        
        /// <summary>
        /// Fetches the XML track list for one release id and returns its complete tracks, or null.
        /// Null comes back when the document has no root or no usable track, or when anything
        /// throws, including a fetch or XML parse failure.
        /// </summary>
        protected ResolvedWPPData ResolveExtendedTrackData(string catNumber) {
            try {
                string xmlTrackListURL = "https://www.whatpeopleplay.com/player/getReleaseList/" + catNumber;
                LogWriter.Debug("Resolving trackdata from [" + xmlTrackListURL + "]");
                string responseData = ContentFetcher.GetContent(xmlTrackListURL);
                LogWriter.Debug("RawXML Length[" + responseData.Length + "]");

                // Need to correct bad XML (e.g. change &modmix; to &amp;modmix;)
                responseData = responseData.Replace("&amp;", "&");
                // Collapsing "&amp;" first keeps already-escaped ampersands from becoming
                // "&amp;amp;". The second pass then escapes every ampersand exactly once.
                responseData = responseData.Replace("&", "&amp;");

                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseData);
                LogWriter.Debug("XML loaded");
                XmlElement xRoot = xmlDoc.DocumentElement;

                if (xRoot != null) {
                    // The "." path selects the root element itself, so this reads the root's own
                    // "cover" attribute.
                    string coverURL = GetAttributeValue(xRoot, ".", "cover");
                    if (coverURL != null) {
                        coverURL = BaseDatasourceDomain + coverURL;
                    }

                    ResolvedWPPData resolvedWppData = new ResolvedWPPData(coverURL);

                    XmlNodeList nodes = xRoot.SelectNodes(".//track");
                    if (nodes != null) {
                        foreach (XmlNode trackNode in nodes) {
                            WPPTrack wppTrk = new WPPTrack();
                            wppTrk.productId = GetAttributeValue(trackNode, ".", "toaid");
                            wppTrk.artist = GetAttributeValue(trackNode, ".", "artist");
                            wppTrk.title = GetAttributeValue(trackNode, ".", "title");
                            wppTrk.price = GetAttributeValue(trackNode, ".", "price");
                            wppTrk.mp3Sample = GetAttributeValue(trackNode, "./split", "path");

                            // A track missing any one of the five attributes is dropped, because
                            // each is needed to build a priced, playable track.
                            if (wppTrk.productId != null &&
                                wppTrk.artist != null &&
                                wppTrk.title != null &&
                                wppTrk.price != null &&
                                wppTrk.mp3Sample != null) {
                                wppTrk.mp3Sample = BaseDatasourceDomain + wppTrk.mp3Sample;
                                // The euro sign is added to the price, in line with the fixed EUR
                                // currency code.
                                wppTrk.price = "€" + wppTrk.price;
                                resolvedWppData.Tracks.Add(wppTrk);
                            }
                        }
                        if (resolvedWppData.Tracks.Count > 0) {
                            return resolvedWppData;
                        }
                    }
                }
                return null;
            } catch (Exception excep) {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(excep));
            }

            // This is reached only after an exception, because the normal path of the try block
            // always returns.
            LogWriter.Error("[" + Name + "] No extended track data could be resolved");
            return null;
        }

        /// <summary>
        /// XML version of the attribute reader. It returns the entity-decoded, trimmed value, and
        /// null when the node or attribute is missing or reading it throws.
        /// </summary>
        private string GetAttributeValue(XmlNode track, string xpath, string attributeKey) {
            if (track.SelectSingleNode(xpath) != null) {
                try {
                    var attr = track.SelectSingleNode(xpath).Attributes[attributeKey];
                    if (attr != null) {
                        string attributeValue = StringHelper.DecodeHTMLEntities(attr.Value).Trim();
                        LogWriter.Debug("Returning [" + attributeValue + "]");
                        return attributeValue;
                    }
                } catch (Exception ex) {
                    LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting [" + xpath + "]"));
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the URL of the page after the one in sourceUrl by rewriting or appending a
        /// trailing "page/&lt;n&gt;" segment.
        /// </summary>
        public string GetNextPageUrl(string sourceUrl) {
            string nextPageLink = null;
            int currentPageNumber = 1;
            // The first "page" in the URL marks the segment. Everything after it is dropped when
            // the new segment is written.
            int currentPageTokenPosition = sourceUrl.IndexOf("page", StringComparison.Ordinal);

            if (currentPageTokenPosition > -1) {
                string strWithPageN = sourceUrl.Substring(currentPageTokenPosition);
                // The number is whatever follows the first "/" after "page". If it does not parse,
                // the current page stays 1.
                string numberStr = strWithPageN.Substring(strWithPageN.IndexOf("/", StringComparison.Ordinal) + 1);

                int currPageNumber;
                if (Int32.TryParse(numberStr, out currPageNumber)) {
                    currentPageNumber = currPageNumber;
                }
            }

            LogWriter.Debug("Building next page link, current page [" + currentPageNumber + "]");

            currentPageNumber++;

            // Example: ".../items/50/" has no segment and becomes ".../items/50/page/2", while
            // ".../items/50/page/2" is cut at "page" and becomes ".../items/50/page/3".
            if (currentPageTokenPosition == -1) {
                nextPageLink = sourceUrl + "page/" + currentPageNumber;
            } else {
                nextPageLink = sourceUrl.Substring(0, currentPageTokenPosition) + "page/" + currentPageNumber;
            }

            return nextPageLink;
        }

        /// <summary>
        /// Runs a search across pages and returns the tracks that SearchCriteria.LooseMatches
        /// accepts, in page order.
        /// </summary>
        public override List<DLL_Track> SearchTrackData(SearchCriteria searchCriteria) {
            List<DLL_Track> tracks = new List<DLL_Track>();

            bool moreResults = true;
            int numberOfPages = 0;
            PreSessionActions();
            if (CurrencyNeedsSettingOnSession) {
                SetCurrencyOnSession();
            }

            LogWriter.Debug("Searching trackdata from [" + Name + "]..");

            // Paging stops at ten pages, on a pending background stop, or once a page reports no
            // further page to fetch.
            while (moreResults && !BackgroundJobManager.StopIsPending() && numberOfPages < 10) {

                // Pages are numbered from 1 here. BuildTrackSearchURL uses the base search URL for
                // page 1 and a different path form after that.
                string URL = BuildTrackSearchURL(searchCriteria, numberOfPages + 1);

                NameValueCollection parameters = BuildTrackSearchParameters(searchCriteria);

                TrackFetchResult acquiredTracks;
                try {
                    acquiredTracks = GetTracksFromSearchURL(URL, parameters, IgnoreGenreWhenSearching, true);
                } catch (ContentFetchException exProb) {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exProb, GetName() + " Failed extracting tracks from URL during Search"));
                    // Fetch failures are logged with the datasource name and rethrown, so a search
                    // either completes or fails as a whole.
                    throw;
                }


                // A null result leaves moreResults unchanged. The page counter still advances, so
                // the ten-page cap still bounds the loop.
                if (acquiredTracks != null)
                    moreResults = acquiredTracks.IsAnotherPageToFetch();

                numberOfPages++;

                if (acquiredTracks != null) {
                    LogWriter.Debug("Page " + numberOfPages + " - " + acquiredTracks.GetTracksFound().Count + " tracks found on page");

                    foreach (DLL_Track trk in acquiredTracks.GetTracksFound())
                        if (searchCriteria.LooseMatches(trk)) {
                            // The log line reads the first price, which assumes every matched
                            // track has at least one price.
                            LogWriter.Info("Track matched Title[" + trk.Title + "] Artist[" + trk.Artist + "] PriceData[" + trk.Prices[0].Currency + "][" + trk.Prices[0].Price + "]");
                            tracks.Add(trk);
                        }
                }
            }

            LogWriter.Info("[" + tracks.Count + "] tracks matched");

            return tracks;
        }

        /// <summary>
        /// Rechecks a track by searching with an empty string and its title. It returns the first
        /// result that TrackComparisonManager considers an exact match for the playlist track, or
        /// null.
        /// </summary>
        public override DLL_Track SearchRecheckPricesTrackData(DLL_Track trackToFind) {

            List<DLL_Track> acquiredTracks = SearchTrackData(new SearchCriteria("", trackToFind.Title));

            foreach (DLL_Track trk in acquiredTracks) {
                if (TrackComparisonManager.CompareStandardTrackWithPlaylistTrack(trk, trackToFind)) {
                    LogWriter.Info("Track EXACT matched Title[" + trk.Title + "] Artist[" + trk.Artist + "] PriceData[" + trk.Prices[0].Currency + "][" + trk.Prices[0].Price + "]");
                    return trk;
                }
            }

            LogWriter.Info("No EXACT tracks matched");
            return null;
        }

        public override string BuildTrackSearchURL(SearchCriteria searchCriteria, int page) {
            string searchURL = base.BuildTrackSearchURL(searchCriteria, page);
            // Page 1 uses the base search URL; later pages use the
            // "/tunes/<term>/datum/desc/<page>" form, with the title preferred over the artist as
            // the term, URL-encoded like the first page's term.
            if (page > 1) {
                searchURL += "/tunes";
                if (searchCriteria.Title != null && !searchCriteria.Title.Equals("")) {
                    searchURL += "/" + StringHelper.URLEncode(searchCriteria.Title);
                } else if (searchCriteria.Artist != null && !searchCriteria.Artist.Equals("")) {
                    searchURL += "/" + StringHelper.URLEncode(searchCriteria.Artist);
                }

                searchURL += "/datum/desc/" + page;
            }
            return searchURL;
        }

        private NameValueCollection BuildTrackSearchParameters(SearchCriteria searchCriteria) {
            // The collection initializer copies FixedSearchParameters first, and the criteria
            // values are added after them.
            NameValueCollection searchParameters = new NameValueCollection {FixedSearchParameters};
            if (!string.IsNullOrEmpty(searchCriteria.Title)) {
                string title = searchCriteria.Title;
                // Common "original" suffixes are stripped from the title. For example, "Song
                // (Original Mix)" is sent as "Song".
                title = title.Replace("(Original Mix)", "");
                title = title.Replace("(original mix)", "");
                title = title.Replace("(Original mix)", "");
                title = title.Replace("(Original)", "");

                // Title, artist and label all use the same "search" key, so NameValueCollection
                // keeps them as several values under that one key rather than overwriting.
                searchParameters.Add("search", title.Trim());
            }

            if (!string.IsNullOrEmpty(searchCriteria.Artist)) {
                searchParameters.Add("search", searchCriteria.Artist.Trim());
            }

            if (!string.IsNullOrEmpty(searchCriteria.Label)) {
                searchParameters.Add("search", searchCriteria.Label.Trim());
            }

            return searchParameters;
        }

        /// <summary>
        /// POSTs the search parameters to searchUrl and parses the response as a page of releases.
        /// </summary>
        public TrackFetchResult GetTracksFromSearchURL(string searchUrl, NameValueCollection searchParameters, bool ignoreGenre, bool isSearch) {
            LogWriter.Info("Getting search track data from [" + Name + "] [" + searchUrl + "]");

            string responseData;
            try {
                responseData = ContentFetcher.PostContent(searchUrl, searchParameters);
            } catch (ContentFetchException excep) {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(excep));
                // Fetch-specific failures propagate to SearchTrackData.
                throw;
            } catch (Exception excep) {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(excep));
                ErrorsEncountered = true;
                // Other failures mark the datasource as having errors and substitute "<error />".
                // That parses to no release items, so the page yields no tracks and no next page.
                responseData = "<error />";
            }

            // A connection error reported by the fetcher also marks the datasource, even when the
            // POST itself returned content.
            if (ContentFetcher.ConnectErrorRaised) {
                ErrorsEncountered = true;
            }

            return ExtractTrackDataFromResponse(searchUrl, responseData, ignoreGenre, isSearch);
        }

        /// <summary>
        /// Returns the entity-decoded, trimmed inner text of the first node at xpath, or null when
        /// nothing matches or reading it throws.
        /// </summary>
        protected string GetHtmlNodeValue(HtmlNode track, string xpath) {
            if (track.SelectSingleNode(xpath) != null) {
                try {
                    string retrievedValue = StringHelper.DecodeHTMLEntities(track.SelectSingleNode(xpath).InnerText).Trim();
                    LogWriter.Debug("Returning [" + retrievedValue + "]");
                    return retrievedValue;
                } catch (Exception ex) {
                    LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting [" + xpath + "]"));
                }
            }
            return null;
        }

        /// <summary>
        /// HTML version of the attribute reader. It returns the entity-decoded, trimmed attribute
        /// value, and null when the node or attribute is missing or reading it throws.
        /// </summary>
        protected string GetAttributeValue(HtmlNode track, string xpath, string attributeKey) {
            if (track.SelectSingleNode(xpath) != null) {
                try {
                    HtmlAttribute attr = track.SelectSingleNode(xpath).Attributes[attributeKey];
                    if (attr != null) {
                        string attributeValue = StringHelper.DecodeHTMLEntities(attr.Value).Trim();
                        LogWriter.Debug("Returning [" + attributeValue + "]");
                        return attributeValue;
                    }
                } catch (Exception ex) {
                    LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting [" + xpath + "]"));
                }
            }
            return null;
        }
    }
}
