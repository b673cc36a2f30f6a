/*
 * Scrapes one fetched Traxsource "just added" HTML page of stem tracks into DLL_Track records,
 * specialising the TrackDatasourceTraxsource datasource. The constructor replaces the inherited
 * genre map, listing URL and capability flags. ExtractTrackDataFromResponse then walks each row of
 * the track table and reads cells by fixed position. It stops at the first row older than the
 * release-date threshold, keeps rows whose genre is active, takes the track id from the buy link's
 * data-cart attribute and attaches a lossy and a lossless stem price. It returns the kept tracks,
 * a next-page URL made by bumping the "page" query value, and a count of rows that had a genre
 * link.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using APICommon;
using APICommon.Common;
using HtmlAgilityPack;

namespace Core
{
    /// <summary>
    /// Stem-only variant of the Traxsource datasource: it reuses the parent's shared state
    /// (ActiveGenres, TrackReleaseDateStartThreshold, MaxPagesToFetchOnGetLatest, Name) and
    /// overrides only the URL format token and the page parser.
    /// </summary>
    public class TrackDatasourceTraxsourceStems : TrackDatasourceTraxsource
    {
        public TrackDatasourceTraxsourceStems()
        {
            // Each genre maps to itself, so the key and the value here are the same Traxsource
            // genre text. The parser matches these names exactly and case-sensitively through
            // ActiveGenres, so an entry must match the site's text character for character.
            Genres = new Dictionary<string, string>
			             	{
								{"Accapella", "Accapella"},
			             		{"Afro / Latin / Brazilian", "Afro / Latin / Brazilian"},
			             		{"Beats", "Beats"},
			             		{"Broken Beat / Nu-Jazz", "Broken Beat / Nu-Jazz"},
			             		{"Classic House", "Classic House"},
			             		{"Deep House", "Deep House"},
			             		{"DJ Tools", "DJ Tools"},
			             		{"Efx", "Efx"},
			             		{"Electro House", "Electro House"},
			             		{"Electronica", "Electronica"},
                                {"House", "House"},
			             		{"Jackin House", "Jackin House"},
			             		{"Leftfield", "Leftfield"},
			             		{"Lounge / Chill Out", "Lounge / Chill Out"},
			             		{"Minimal", "Minimal"},
			             		{"Nu Disco / Indie Dance", "Nu Disco / Indie Dance"},
			             		{"Progressive House", "Progressive House"},
			             		{"R&B / Hip Hop", "R&B / Hip Hop"},
			             		{"Soul / Funk / Disco", "Soul / Funk / Disco"},
			             		{"Soulful House", "Soulful House"},
			             		{"Sounds, Samples & Loops", "Sounds, Samples & Loops"},
			             		{"Stems", "Stems"},
			             		{"Tech House", "Tech House"},
			             		{"Techno", "Techno"}
			             	};

            // Clearing first drops any listing URLs the parent constructor added, so this single
            // stems listing is the only base URL.
            BaseDatasourceURLs.Clear();
            BaseDatasourceURLs.Add("http://www.traxsource.com/just-added?cn=tracks&ipp=100&ob=r_date&gf=28");
            SetNameLabelAndDescription("TraxSourceStems", "Traxsource Stems", "Stem tracks from Traxsource.com");
            
            UseDifferentURLsPerGenre = false;

            // With a weighting of zero, the lossless price comes from AddLosslessWeighting with no
            // weighting configured, and the charge type is set to match lossy.
            LosslessWeighting = 0d;
            LosslessChargeType = LosslessChargeType.SameAsLossy;
            
            // Searching and price rechecking are both switched off for this datasource, so
            // ExtractTrackDataFromResponse is expected to run for latest-listing fetches, though
            // it still honours isSearch.
            CanSearch = false;
            
            CanRecheckPrices = false;
        }

        /// <summary>
        /// The lossless flag is ignored: every URL gets the same format value whichever format is
        /// asked for.
        /// </summary>
        internal override string ReplaceFormatToken(string url, bool lossless)
        {
            return url.Replace("__FORMAT__", "4"); // Only lossy available
        }

        /// <summary>
        /// Parses one page and returns the tracks worth keeping, the next page's URL or null, and a
        /// row count. Cells are read by position: 0 cover, 1 title link and mix span, 2 artist, 3
        /// label, 4 genre, 5 release date, 7 buy link with price.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(oResponseData);
            TrackDatasource.LogWriter.Debug("HTML loaded");

            List<DLL_Track> extracted = new List<DLL_Track>();
            // Set only when a non-search row falls before the date threshold. It ends the row loop
            // and also suppresses the next-page link further down.
            bool olderTrackFound = false;
            // Counts rows whose genre cell has a link, whether or not the genre is active or the
            // track is later kept. It is returned as the result's third value.
            int totalRows = 0;
            HtmlNode table = doc.DocumentNode.SelectSingleNode(".//table[@class='ttl-trklist']");
            // Without the track table there is nothing to parse, but the pagination block below
            // still runs on the same document.
            if (table != null)
            {
                HtmlNodeCollection rows = null;

                // Any failure while selecting the rows is logged and leaves rows null, so the page
                // yields no tracks rather than aborting.
                try
                {
                    rows = table.SelectNodes("./tr[@data-trid]");
                    TrackDatasource.LogWriter.Debug("Got [" + rows.Count + "] track rows");
                }
                catch (Exception e)
                {
                    rows = null;
                    TrackDatasource.LogWriter.Error("[TraxSource] " + ErrorHandler.ExtractExceptionInfo(e));
                }

                if (rows != null)
                {
                    foreach (HtmlNode row in rows)
                    {
                        // A pending background stop ends the loop early. The tracks gathered so
                        // far are still returned, and a next-page link can still be built because
                        // olderTrackFound stays false.
                        if (BackgroundJobManager.StopIsPending())
                        {
                            break;
                        }

                        HtmlNodeCollection cols;
                        cols = row.SelectNodes("./td");
                        if (cols != null)
                        {
                            string title = "";
                            if (cols[1].SelectSingleNode("a") != null)
                            {
                                title = StringHelper.DecodeHTMLEntities(cols[1].SelectSingleNode("a").InnerText).Trim();
                                TrackDatasource.LogWriter.Debug("Title[" + title + "]");
                            }
                            string moreInfo = "";
                            // The link's href is passed through EnsureURLIsComplete before it
                            // becomes the source URL recorded on the track.
                            if (cols[1].SelectSingleNode("a") != null)
                            {
                                HtmlAttributeCollection attribs = cols[1].SelectSingleNode("a").Attributes;
                                // Traxsource url with some data missing will shortcut to the label side page with its 
                                // slightly different scraping needs, so fixing up right here;
                                moreInfo = EnsureURLIsComplete(attribs["href"].Value);
                                TrackDatasource.LogWriter.Debug("MoreInfo[" + moreInfo + "]");
                            }
                            string artist = "";
                            if (cols[2].SelectSingleNode("a") != null)
                            {
                                artist = StringHelper.DecodeHTMLEntities(cols[2].SelectSingleNode("a").InnerText).Trim();
                                TrackDatasource.LogWriter.Debug("Artist[" + artist + "]");
                            }
                            string label = "";
                            if (cols[3].SelectSingleNode("div/a") != null)
                            {
                                label = StringHelper.DecodeHTMLEntities(cols[3].SelectSingleNode("div/a").InnerText).Trim();
                                TrackDatasource.LogWriter.Debug("[" + label + "]");
                            }

                            DateTime rDate;
                            // The date cell's text is parsed with the invariant culture.
                            if (cols[5].SelectSingleNode(".") != null)
                            {
                                string rDateString = cols[5].SelectSingleNode(".").InnerText;
                                rDate = DateTime.Parse(rDateString, CultureInfo.InvariantCulture);
                                TrackDatasource.LogWriter.Debug("RDate[" + rDate + "]");
                            }
                            else
                            {
                                TrackDatasource.LogWriter.Debug("Jumping to next");
                                continue;
                            }
                            // During a search, old tracks are kept. Otherwise the first row older
                            // than the threshold (compared by date only) stops the loop, and the
                            // rows after it are never examined.
                            if (!isSearch)
                            {
                                if (rDate.Date < TrackReleaseDateStartThreshold.Date)
                                {
                                    olderTrackFound = true;
                                    TrackDatasource.LogWriter.Debug("Older track found, stopping fetch TrackRDate[" +
                                                                rDate.Date + "] FromDate[" +
                                                                TrackReleaseDateStartThreshold.Date + "] Artist[" +
                                                                artist + "]");
                                    break;
                                }
                            }

                            TrackDatasource.LogWriter.Debug("Extracting CoverURL");
                            string coverURL = "";
                            // The thumbnail URL is turned into a large image URL: for example,
                            // ".../scripts/image.php/44x44/abc.jpg" becomes
                            // ".../files/images/abc_large.jpg". A src without that prefix only
                            // gets the ".jpg" suffix change.
                            if (cols[0].SelectSingleNode("div/img") != null)
                            {
                                string originalSrcSrc = cols[0].SelectSingleNode("div/img").Attributes["src"].Value;
                                coverURL = originalSrcSrc.Replace("http://static.traxsource.com/scripts/image.php/44x44/", "http://static.traxsource.com/files/images/");
                                coverURL = coverURL.Replace(".jpg", "_large.jpg");
                            }
                            TrackDatasource.LogWriter.Debug("CoverURL[" + coverURL + "]");

                            string mixName = "";
                            try
                            {
                                if (cols[1].SelectSingleNode("span") != null)
                                {
                                    // This reads InnerHtml, not InnerText, so markup is kept. Only
                                    // the part before any nested "<span" survives, trimmed; with
                                    // no nested span, the whole decoded inner HTML is used
                                    // untrimmed.
                                    string rawMixName = StringHelper.DecodeHTMLEntities(cols[1].SelectSingleNode("span").InnerHtml);
                                    TrackDatasource.LogWriter.Debug("RawMixName[" + rawMixName + "]");

                                    /* Title:
									<span>
										<a href="http://www.traxsource.com/title/646179/drives">Drives</a>
										<span>
											<label>- Paul Harding Remix</label>
											 (feat. Milk Dipper)
										</span>
									</span>
									*/
                                    int trimPos = rawMixName.IndexOf("<span", StringComparison.Ordinal);
                                    mixName = trimPos > -1 ? rawMixName.Substring(0, trimPos).Trim() : rawMixName;
                                    TrackDatasource.LogWriter.Debug("MixName[" + mixName + "]");
                                }
                            }
                            catch (Exception e1)
                            {
                                TrackDatasource.LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e1,
                                                                      GetName() + "Failed extracting mix name"));
                            }

                            // The test looks for " - " but the split is on every '-' character, so
                            // the text is moved only when it yields exactly two pieces. For
                            // example, "Paul Harding - Club Mix" gives artist "Paul Harding" and
                            // mix "Club Mix", while "Dub - Re-Edit" splits into three and is left
                            // alone.
                            if (mixName.Contains(" - "))
                            {
                                // TraxSource sometimes lists the remix in the title, never list the artist in the mix - move it into the artist
                                string[] bits = mixName.Split('-');
                                if (bits.Length == 2)
                                {
                                    artist = bits[0].Trim();
                                    mixName = bits[1].Trim();
                                    TrackDatasource.LogWriter.Debug("Artist[" + artist +
                                                                "] extracted from track title as artist was listed as Various Artists");
                                }
                            }

                            // Track title: separate found version into bracketed item if different already in title
                            string trackTitle = null;
                            try
                            {
                                // A mix name that already holds a bracket is taken as the whole
                                // title. Otherwise a non-empty mix is appended in brackets, so
                                // title "Drives" with mix "Extended Mix" becomes "Drives (Extended
                                // Mix)", and an empty mix leaves the plain title.
                                if (mixName.Contains("("))
                                {
                                    trackTitle = mixName;
                                }
                                else if (mixName.Length > 0)
                                {
                                    trackTitle = title + " (" + mixName + ")";
                                }
                                else
                                {
                                    trackTitle = title;
                                }
                                TrackDatasource.LogWriter.Debug("TrackTitle[" + trackTitle + "]");
                            }
                            catch (Exception e1)
                            {
                                TrackDatasource.LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e1,
                                                                      GetName() + "Failed building track title"));
                            }

                            List<string> genres = new List<string>();
                            string rawGenre = null;
                            try
                            {
                                if (cols[4].SelectSingleNode("div/a") != null)
                                {
                                    // The decoded genre text is not trimmed before the exact,
                                    // case-sensitive comparison with each active genre, so stray
                                    // whitespace prevents a match.
                                    rawGenre = StringHelper.DecodeHTMLEntities(cols[4].SelectSingleNode("div/a").InnerText);
                                    TrackDatasource.LogWriter.Debug("RawGenre[" + rawGenre + "]");
                                    foreach (string activeGenre in ActiveGenres)
                                    {
                                        if (rawGenre.Equals(activeGenre))
                                        {
                                            genres.Add(rawGenre);
                                        }
                                    }

                                    //TraxSource genre classification is too variable to make it worth ignoring any new ones
                                    //but make sure its not set by accident during a search
                                    if (isSearch && genres.Count == 0)
                                    {
                                        genres.Add(rawGenre);
                                    }
                                    totalRows++;
                                }
                            }
                            catch (Exception e1)
                            {
                                TrackDatasource.LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e1,
                                                                      GetName() + "Failed extracting genres"));
                            }

                            // Only rows with at least one kept genre go on to track-number, price
                            // and track building.
                            if (genres.Count > 0)
                            {
                                string trackNumber = null;
                                try
                                {
                                    // Track Number
                                    if (cols[7].SelectSingleNode("a") != null)
                                    {
                                        HtmlAttributeCollection attibutes = cols[7].SelectSingleNode("a").Attributes;
										HtmlAttribute classAttribute = attibutes["class"];
										// A buy link with class "alb-only" skips the whole row;
										// continue moves straight to the next table row from
										// inside the try.
										if (classAttribute != null && classAttribute.Value.Equals("alb-only"))
										{
											TrackDatasource.LogWriter.Debug("Name[" + Name + "] Album only so skipping");
											continue;
										}
                                        string trackInfoData = attibutes["data-cart"].Value;
                                        //{item_id: track_68122, discr: 'title_id', track_id: 68122, title_id: 'r-r-graph_feat_erin_nicole--speed_freaks', 
                                        int trackInfoStartPosition = trackInfoData.IndexOf("track_id: ", StringComparison.Ordinal) + 10;
                                        trackNumber = trackInfoData.Substring(trackInfoStartPosition);
                                        int trackInfoEndPosension = Utils.GetPositionOfFirstNonDigit(trackNumber);
                                        trackNumber = trackNumber.Substring(0, trackInfoEndPosension);
                                        TrackDatasource.LogWriter.Debug("TrackNumber[" + trackNumber + "]");
                                    }
                                }
                                catch (Exception e1)
                                {
                                    TrackDatasource.LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e1, GetName() + "Failed extracting track number"));
                                }

                                // Without a track number, no preview URL can be built, so the row
                                // is dropped and only a debug line is logged.
                                if (StringHelper.StringNotEmpty(trackNumber))
                                {
                                    // The preview points at the playlist script for this track
                                    // number, formatted through DatasourceManager along with this
                                    // datasource's name.
                                    string previewURL =
                                        DatasourceManager.FormatUrlAsNeedsResolving(
                                            "http://www.traxsource.com/scripts/playlist.php?tracks=" + trackNumber,
											GetName());
                                    TrackDatasource.LogWriter.Debug("PreviewURL[" + previewURL + "]");
                                    List<PriceData> prices = new List<PriceData>();

                                    try
                                    {
                                        string associatedIds = "";
                                        if (cols[7].SelectSingleNode("a") != null)
                                        {
                                            HtmlAttributeCollection attibutes = cols[7].SelectSingleNode("a").Attributes;
                                            if (attibutes != null && attibutes["data-cart"] != null)
                                            {
                                                //There may after price comparison, be more than one stem listed by the same seller that does not show in purchase data
                                                //<a href="#" class="buy" data-cart="{item_id: track_70399, discr: 'track_id', track_id: 70399, seller_id: 135248, title_id: 'gecko_miguel--masami_star_player_edit', title_clean: 'Masami - Star Player (Edit)', track_title_clean: 'Masami - Star Player (Edit)', artist_clean: 'Gecko Miguel', label_clean: 'Flirt Recordings', label_id: 'flirtrecordings', buy_action: 'track_preview', bp_action:'add', use_right_key: 0, vip: false, vip_label: false}">
                                                string trackIdData = attibutes["data-cart"].Value;
                                                // This parses the same data-cart text again, here
                                                // cutting the id at the next comma. With "track_id:
                                                // 70399, seller_id: ..." the id is "70399"; if no
                                                // comma follows, the end falls back to one character
                                                // before the string's end.
                                                int trackIdStartPosition = trackIdData.IndexOf("track_id: ", StringComparison.Ordinal) + 10;
                                                int trackIdEndPosension = trackIdData.IndexOf(",", trackIdStartPosition, StringComparison.Ordinal);
                                                if (trackIdEndPosension == -1)
                                                {
                                                    trackIdEndPosension = trackIdData.Length - 1;
                                                }

                                                string trackId = trackIdData.Substring(trackIdStartPosition,
                                                                                       trackIdEndPosension -
                                                                                       trackIdStartPosition);

                                                // The title id is cut between "title_id: " and the
                                                // next comma, without its quotes.
                                                trackIdStartPosition = trackIdData.IndexOf("title_id: ", StringComparison.Ordinal) + 10;
                                                trackIdEndPosension = trackIdData.IndexOf(",", trackIdStartPosition, StringComparison.Ordinal);
                                                string titleId = trackIdData.Substring(trackIdStartPosition, trackIdEndPosension - trackIdStartPosition).Trim('\'', ' ');

                                                associatedIds = trackId + "/" + titleId;
                                            }
                                        }

                                        TrackDatasource.LogWriter.Debug("Extracting Price");
                                        TrackDatasource.LogWriter.Debug("With XPath[a/span[@class='price']]");
                                        // Prices are added only when the price span exists and
                                        // ConvertRawPriceToCurrency returns a value. Both entries
                                        // carry the same associatedIds, so either can be linked
                                        // back to the track and title.
                                        if (cols[7].SelectSingleNode("a/span[@class='price']") != null)
                                        {
                                            TrackDatasource.LogWriter.Debug("Almost Extracting Price");
                                            string amendedPriceTag = cols[7].SelectSingleNode("a/span[@class='price']").InnerText;
                                            PriceData rawPrice = ConvertRawPriceToCurrency(amendedPriceTag);
                                            if (rawPrice != null)
                                            {
                                                PriceData price = new PriceData(rawPrice.Price,
                                                                                      rawPrice.CurrencyIndicator,
                                                                                      rawPrice.CurrencyCode,
																					  "stem-lossy",
                                                                                      associatedIds);
                                                prices.Add(price);

                                                // The lossless entry is derived from the same raw
                                                // price through AddLosslessWeighting, using the
                                                // weighting and currency configured for this
                                                // datasource.
                                                price = new PriceData(AddLosslessWeighting(rawPrice.Price, rawPrice.CurrencyCode), rawPrice.CurrencyIndicator, rawPrice.CurrencyCode, "stem-lossless", associatedIds);
                                                prices.Add(price);
                                            }
                                        }
                                    }
                                    catch (Exception e1)
                                    {
                                        TrackDatasource.LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e1,
                                                                              GetName() + "Failed extracting price"));
                                    }

                                    // The raw track is normalised by TrackComparisonManager first.
                                    // Its prices and source link are then recorded under this
                                    // datasource's Name, before the completeness check decides
                                    // whether it is kept.
                                    DLL_Track track = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(trackTitle, artist, "", label, genres.ToArray(), rDate, previewURL, coverURL));
                                    foreach (PriceData price in prices)
                                    {
                                        track.AddPrice(Name, price);
                                    }
                                    track.AddSource(Name, moreInfo);

                                    // Tracks that fail IsEnoughTrackData are only logged as a
                                    // warning; they still count toward totalRows because that
                                    // count was made earlier.
                                    if (IsEnoughTrackData(trackTitle, artist, prices, previewURL, moreInfo))
                                    {
                                        extracted.Add(track);
                                        TrackDatasource.LogWriter.Debug("EXTRACTED " + track.DumpTrackData());
                                    }
                                    else
                                    {
                                        TrackDatasource.LogWriter.Warn("Insufficient extracted data, " +
                                                                   track.DumpTrackData());
                                    }
                                }
                                else
                                {
                                    TrackDatasource.LogWriter.Debug("Failed to extract track number");
                                }
                            }
                            else
                            {
                                TrackDatasource.LogWriter.Debug("Abandoned extraction as this genre [" + rawGenre + "] is not active");
                            }
                        }
                        else
                        {
                            TrackDatasource.LogWriter.Debug("Missing Info Cells or basic track data");
                        }
                    }
                }
            }

            // A next-page link is built only when no older track was found and the page shows page
            // numbers. Otherwise nextURL stays null, which ends paging.
            bool pageNumbersExist = doc.DocumentNode.SelectSingleNode(".//div[@class='page-nums']") != null;
            string nextURL = null;
            TrackDatasource.LogWriter.Debug("More pages? OlderTrackFound[" + olderTrackFound + "] PageNumbersExist[" + pageNumbersExist + "]");
            if (!olderTrackFound)
            {
                if (pageNumbersExist)
                {
                    NameValueCollection thisUrlQueryStringItems = StringHelper.GetNameValuePairsFromQueryStringPartOfUrl(sourceUrl);
                    // A missing or non-numeric "page" value is treated as page 1, so the first
                    // follow-up link asks for page 2.
                    int currentPage = 1;
                    int currentPageAsInt;
                    if (thisUrlQueryStringItems.Get("page") != null && Int32.TryParse(thisUrlQueryStringItems.Get("page"), out currentPageAsInt))
                    {
                        currentPage = currentPageAsInt;
                    }
                    // A limit of 0 means unlimited. With a limit of 3, page 3 builds no link to
                    // page 4.
                    if (MaxPagesToFetchOnGetLatest == 0 || currentPage < MaxPagesToFetchOnGetLatest)
                    {
                        TrackDatasource.LogWriter.Debug("Building next page link, current page [" + currentPage + "]");
                        currentPage = currentPage + 1;
                        try
                        {
                            // The link reuses the source URL's scheme, host and path and rebuilds
                            // the query with only "page" changed. For example, a URL ending
                            // "&page=2" gives one ending with page=3 and the other parameters
                            // kept.
                            Uri thisUri = new Uri(sourceUrl);
                            thisUrlQueryStringItems.Set("page", currentPage.ToString(CultureInfo.InvariantCulture));
                            nextURL = String.Format("{0}{1}{2}{3}", thisUri.Scheme, Uri.SchemeDelimiter, thisUri.Authority, thisUri.AbsolutePath) +
                                "?" + StringHelper.GetQueryStringFromNameValuePairs(thisUrlQueryStringItems);
                            TrackDatasource.LogWriter.Debug("Next page link [" + nextURL + "]");

                            if (nextURL != null)
                            {
                                TrackDatasource.LogWriter.Debug("Next[" + nextURL + "]");
                            }
                            else
                            {
                                TrackDatasource.LogWriter.Debug("No next link found");
                            }
                        }
                        catch (Exception e)
                        {
                            // If the source URL cannot be parsed, the error is logged and nextURL
                            // stays null, so paging stops without losing this page's tracks.
                            TrackDatasource.LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, GetName() + "Failed build next page link"));
                        }
                    }
                    else
                    {
                        TrackDatasource.LogWriter.Warn(String.Format("Max GetLatestPages threshold[{0}] reached, current page [{1}]", MaxPagesToFetchOnGetLatest, currentPage));
                    }
                }
            }

            // The tracks kept from this page, the next page's URL or null, and the number of rows
            // that had a genre link.
            return new TrackFetchResult(extracted, nextURL, totalRows);
        }
    }
}
