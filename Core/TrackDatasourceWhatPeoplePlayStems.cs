/*
 * Narrows the inherited What People Play datasource to its stems catalogue. The parent constructor
 * runs first and supplies the domain, genres, currency, cart URLs and search URL; this constructor
 * replaces the listing URL, lossless weighting and flags. Each listing page goes through the
 * overridden extraction, which takes a release id from every listing, fetches that release's XML
 * track list through the inherited ResolveExtendedTrackData, and prices each track in the stem
 * formats. The result carries a next page URL built by the inherited GetNextPageUrl.
 * GetAddTrackToCartURL then turns a stored stem price back into a cart request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using APICommon.Common;
using HtmlAgilityPack;
using Newtonsoft.Json;

namespace Core {
    /// <summary>
    /// Stem variant of the store: reads the stems listing, prices tracks as "stem-lossy" and
    /// "stem-lossless", and is excluded from search and price rechecks.
    /// </summary>
    public class TrackDatasourceWhatPeoplePlayStems : TrackDatasourceWhatPeoplePlay {
        /// <summary>
        /// Only the settings below differ from the parent; everything else it sets stays in force.
        /// </summary>
        public TrackDatasourceWhatPeoplePlayStems() {
            // Prices and sources are stored under Name, and GetAddTrackToCartURL matches on it, so
            // a distinct name keeps stem prices apart from the parent's.
            SetNameLabelAndDescription("WhatPeoplePlayStems", "What People Play Stems", "Stem tracks from WhatPeoplePlay.com");
            // Clear first so the parent's full release listing URL is not fetched by this source
            // as well.
            BaseDatasourceURLs.Clear();
            // The trailing slash matters to GetNextPageUrl: with no "page" token it appends
            // "page/2", giving ".../items/50/page/2".
            BaseDatasourceURLs.Add("https://www.whatpeopleplay.com/stems/null/id/all/order/releasedate/items/50/");
            LosslessChargeType = LosslessChargeType.Percent;
            // Stems use a larger lossless weighting than the parent's 1.99.
            LosslessWeighting = 3.29;

            CanSearch = false;
            CanRecheckPrices = false;
        }

        /// <summary>
        /// Same selection as the parent but keyed on "stem-lossless" instead of "WAV", since stem
        /// prices use their own format names.
        /// </summary>
        internal override string GetAddTrackToCartURL(DLL_Track track, bool lossless) {
            // Reassigned on every match, so when several prices of this source fit the request the
            // last one in track.Prices is used.
            DLL_TrackPrice foundPrice = null;
            foreach (DLL_TrackPrice trkP in track.Prices) {
                if (trkP.Source.Equals(Name)) {
                    // When lossless is true only "stem-lossless" matches; when false, any other
                    // format of this source matches, which for tracks built below means
                    // "stem-lossy".
                    if ((trkP.Format.Equals("stem-lossless") && lossless != false) || (!trkP.Format.Equals("stem-lossless") && !lossless)) {
                        foundPrice = trkP;
                    }
                }
            }

            if (foundPrice != null && !string.IsNullOrEmpty(foundPrice.CatNumber)) {
                // For a lossless request the stored catalogue number already carries the "w"
                // prefix, so "12345" yields ".../ajax/addToCart/w12345".
                string URL = AddToCartURL.Replace("__CATNO__", foundPrice.CatNumber);
                URL = ReplaceFormatToken(URL, lossless);

                return AddAffiliateTag(URL);
            }

            // Reached when no price of this source fits the request or its catalogue number is
            // empty.
            return null;
        }

        /// <summary>
        /// Mostly mirrors the parent's extraction; the differences are the stem title cleanup and
        /// the stem price formats. Changes to shared steps need making in both.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch) {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(oResponseData);

            LogWriter.Debug("HTML loaded");

            List<DLL_Track> pageTracks = new List<DLL_Track>();
            bool olderTrackFound = false;
            int numRawTracks = 0;

            // If there are releases then save them
            HtmlNodeCollection items = doc.DocumentNode.SelectNodes(".//div[@class='listItem ' or @class='listItem listItem_bgCol']");

            if (items != null) {
                HtmlNode[] itemArray = new HtmlNode[items.Count];
                items.CopyTo(itemArray, 0);
                // The loop runs over an array copy of the matched nodes.
                foreach (HtmlNode item in itemArray) {
                    if (BackgroundJobManager.StopIsPending()) {
                        break;
                    }

                    string trackUrl = GetAttributeValue(item, "./div[@class='col_2']/div/p/a", "href");
                    if (trackUrl != null) {
                        trackUrl = BaseDatasourceDomain + trackUrl;
                    }

                    string labelValue = GetHtmlNodeValue(item, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='text']/a[3]");

                    List<string> genres = new List<string>();
                    // A value such as "House, Deep House" splits into two trimmed genres, each
                    // kept only when active unless this is a search.
                    string trackGenreValue = GetHtmlNodeValue(item, "./div[@class='headline']/div[@class='headline_3']") ?? "Unspecified";
                    foreach (string tGenre in trackGenreValue.Split(',')) {
                        if (isSearch || ActiveGenres.Contains(tGenre.Trim()))
                            genres.Add(tGenre.Trim());
                    }

                    // Counting skipped listings keeps numRawTracks above zero, so a page of
                    // inactive genres does not end paging.
                    if (genres.Count == 0) {
                        numRawTracks++;
                        continue;
                    }

                    string releaseDateValue = GetHtmlNodeValue(item, "./div[@class='headline']/div[@class='headline_1']");

                    DateTime tReleaseDate;
                    if (releaseDateValue != null) {
                        releaseDateValue = releaseDateValue.Substring(0, 10);
                        string dateFormat = Utils.GetFormatFromDateString(releaseDateValue, "-") ?? "dd-MM-yyyy";
                        try {
                            tReleaseDate = DateTime.ParseExact(releaseDateValue, dateFormat, CultureInfo.InvariantCulture);
                            LogWriter.Debug("RDate[" + tReleaseDate + "]");
                        } catch (Exception) {
                            LogWriter.Warn("[" + Name + "] Failed parsing release date from [" + releaseDateValue + "] using format [" + dateFormat + "], Jumping to next");
                            continue;
                        }
                    } else {
                        LogWriter.Debug("Jumping to next");
                        continue;
                    }

                    // This is a break, not a continue, so the remaining listings on the page are
                    // dropped on the assumption that the stems URL is ordered by release date.
                    if (!isSearch && tReleaseDate.Date < TrackReleaseDateStartThreshold.Date) {
                        olderTrackFound = true;
                        LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + tReleaseDate.Date + "] FromDate[" + TrackReleaseDateStartThreshold.Date + "]");
                        break;
                    }

                    LogWriter.Debug("Extracting CoverURL");
                    string coverUrl = GetAttributeValue(item, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='img']/a/img", "src");
                    if (coverUrl != null) {
                        // The listing shows the medium image; swapping the path segment requests
                        // the large one.
                        coverUrl = BaseDatasourceDomain + coverUrl.Replace("/medium/", "/large/");
                    }
                    LogWriter.Debug("CoverURL[" + coverUrl + "]");

                    string playLinkAttribute = "href";
                    string releaseIdPrefix = "javascript:playRelease(";
                    string releaseIdSuffix = ");";
                    if (isSearch) {
                        playLinkAttribute = "onclick";
                        releaseIdPrefix = "playRelease('";
                        releaseIdSuffix = "');";
                    }

                    string productId = GetAttributeValue(item, "./div[@class='foot']/div[@class='playaddalltoplayer']/a[1]", playLinkAttribute);
                    // A listing href of "javascript:playRelease(123);" becomes "123"; on search
                    // pages "playRelease('123');" from onclick gives the same.
                    productId = (productId ?? "").Replace(releaseIdPrefix, "").Replace(releaseIdSuffix, "");

                    if (!StringHelper.StringIsNumber(productId)) {
                        LogWriter.Warn("Failed to extract catalogue number");
                        continue;
                    }

                    // A null result, from a failed fetch or a release with no complete track, adds
                    // nothing to numRawTracks for this listing.
                    ResolvedWPPData resolvedTrackData = ResolveExtendedTrackData(productId);
                    if (resolvedTrackData != null) {
                        foreach (WPPTrack wppTrk in resolvedTrackData.Tracks) {
                            // Trim cannot meet a null here, because ResolveExtendedTrackData keeps
                            // only tracks whose artist and title are present.
                            string artist = wppTrk.artist.Trim();
                            // The "(plus STEM)" marker is removed so titles match the same track
                            // from other sources.
                            string title = wppTrk.title.Replace("(plus STEM)", "").Trim();

                            string mp3Sample = wppTrk.mp3Sample;
                            LogWriter.Debug("PreviewURL[" + mp3Sample + "]");

                            var extractedPrices = new List<PriceData>();
                            // The raw price already carries the "€" prefix added during
                            // resolution.
                            PriceData pd = ConvertRawPriceToCurrency(wppTrk.price);

                            // Unlike the parent, a failed price conversion yields no prices
                            // instead of a null dereference; IsEnoughTrackData then decides
                            // whether the track is kept.
                            if (pd != null) {
                                // The lossy stem price keeps the converted amount and currency,
                                // with the track's own product id as catalogue number.
                                var pdSd = new PriceData(pd.Price, pd.CurrencyIndicator, pd.CurrencyCode, "stem-lossy", wppTrk.productId);
                                extractedPrices.Add(pdSd);

                                // The lossless catalogue number uses the same "w" prefix as the
                                // parent, e.g. "12345" becomes "w12345".
                                var pdHD = new PriceData(AddLosslessWeighting(pd.Price, pd.CurrencyCode), pd.CurrencyIndicator, pd.CurrencyCode, "stem-lossless", "w" + wppTrk.productId);
                                // The lossless price is the lossy one raised by the Percent
                                // weighting of 3.29 set in the constructor.
                                extractedPrices.Add(pdHD);
                            }

                            // Counted before the sufficiency check, so tracks rejected below still
                            // keep paging going.
                            numRawTracks++;
                            DLL_Track dlT = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(title, artist, "", labelValue, genres.ToArray(), tReleaseDate, mp3Sample, coverUrl));

                            foreach (PriceData priceD in extractedPrices) {
                                dlT.AddPrice(Name, priceD);
                            }

                            dlT.AddSource(Name, trackUrl);

                            // Rejected tracks are only logged; a track whose price failed to
                            // convert has no prices and is checked the same way.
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

            // Staying null tells the caller there is no further page to fetch.
            string nextPageUrl = null;

            LogWriter.Debug("More pages? OlderTrackFound[" + olderTrackFound + "] noOfRawTracks[" + numRawTracks + "]");
            // Same paging rule as the parent: stop on the first track older than the threshold or
            // on a page with no listings.
            if (!olderTrackFound && numRawTracks > 0) {
                nextPageUrl = GetNextPageUrl(sourceUrl);
            }

            // numRawTracks is returned alongside the accepted tracks, so callers can tell an empty
            // page from one whose tracks were all filtered out.
            return new TrackFetchResult(pageTracks, nextPageUrl, numRawTracks);
        }
    }
}
