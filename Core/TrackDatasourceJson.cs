/*
 * Extracts tracks from one JSON page returned by a configured store. The page is parsed, a dotted
 * path is walked down to the track array, and each row is read through the inherited
 * configured-value lookups into a standardised DLL_Track with one price per configured format.
 * Rows without a title, a parsable date or a price are skipped, and so are future tracks when the
 * configuration asks for it and tracks older than the threshold outside searches. The next-page
 * URL is read from the page root and is returned only when the page yielded tracks and paging
 * should continue. Inherited per-page and per-row state is reset here before the lookups that read
 * it.
 */
using System;
using System.Collections.Generic;
using System.Json;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Core.TrackDatasourceConfiguration;

namespace Core
{
    /// <summary>
    /// A configured datasource whose pages are JSON: the track array is at HtmlScrapeConfig.RootTracksPath
    /// (or the page itself), and each value is read with the configured JSON items.
    /// </summary>
    public class TrackDatasourceJson : TrackDatasourceHtml
    {
        internal TrackDatasourceJson(TrackDatasourceConfig configuration) : base(configuration)
        {
        }

        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData,
                                                                      bool ignoreGenre, bool isSearch)
        {
            // The raw page and URL are stored on the inherited fields before any value lookup
            // runs.
            CurrentRawPageSource = oResponseData;
            _currentUrl = sourceUrl;
            TrackDataHtmlScrapeConfig scrapeConfig = HTMLScrapeConfig;
            var tracksFound = new List<DLL_Track>();
            int noOfRawTracksFound = 0;
            bool olderTrackFound = false;

            JsonValue root;
            try
            {
                root = JsonValue.Parse(oResponseData);
            }
            catch (Exception e)
            {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, "Response is not JSON"));
                // A page that is not JSON yields no tracks and no next page, so paging stops
                // there.
                return new TrackFetchResult(tracksFound, null, 0);
            }

            JsonValue items = root;
            if (scrapeConfig.RootTracksPath != null && !string.IsNullOrEmpty(scrapeConfig.RootTracksPath.ElementPath))
            {
                // Each dotted part selects a property of the current object. "data.tracks" reaches
                // root["data"]["tracks"], and a missing part or a non-object along the way leaves
                // items null.
                foreach (string part in scrapeConfig.RootTracksPath.ElementPath.Split('.'))
                {
                    items = (items is JsonObject && ((JsonObject)items).ContainsKey(part)) ? items[part] : null;
                    if (items == null)
                    {
                        break;
                    }
                }
            }

            var rows = new List<JsonValue>();
            // An array gives one row per element and a single object is treated as one row.
            // Anything else, including null from a failed path, gives no rows and so an empty
            // result.
            if (items is JsonArray)
            {
                rows.AddRange((JsonArray)items);
            }
            else if (items is JsonObject)
            {
                rows.Add(items);
            }

            _currentTrackNumber = 0;
            _tracksThisBatch = rows.Count;
            foreach (JsonValue row in rows)
            {
                _currentTrackNumber++;
                // A pending stop ends the page early, and the tracks gathered so far are still
                // returned.
                if (BackgroundJobManager.StopIsPending())
                {
                    break;
                }
                // Reset for every row so that nothing stored in it for one row carries over into
                // the next.
                TrackDataCache = new Dictionary<string, string>();
                IsCompilation = false;

                if (IsStopped(row, scrapeConfig))
                {
                    continue;
                }

                string title = GetValueFromConfiguredPath(row, scrapeConfig.Title, "Title");
                string mixName = GetValueFromConfiguredPath(row, scrapeConfig.MixName, "MixName");
                if (string.IsNullOrEmpty(title))
                {
                    LogWriter.Warn("[" + Name + "] Failed extracting Title");
                    // A row without a title is dropped before any other value is read.
                    continue;
                }
                if (!string.IsNullOrEmpty(mixName))
                {
                    // The mix name is appended in brackets: "Song" with mix "Dub Mix" becomes
                    // "Song (Dub Mix)".
                    title = title + " (" + mixName + ")";
                }

                // The catalogue number is read first: other items refer to it through OtherValue.
                string catNo = GetValueFromConfiguredPath(row, scrapeConfig.CatalogueNumber, "CatNumber");
                string moreInfoUrl = GetValueFromConfiguredPath(row, scrapeConfig.MoreInfoUrl, "MoreInfo");
                string artist = GetValueFromConfiguredPath(row, scrapeConfig.Artist, "Artist");
                string remixer = GetValueFromConfiguredPath(row, scrapeConfig.Remixer, "Remixer");
                string label = GetValueFromConfiguredPath(row, scrapeConfig.PublishingLabel, "Label");

                string[] genres = new string[] { };
                if (Configuration.GetGenreFromCurrent)
                {
                    // The genre comes from the current genre setting instead of the row when the
                    // configuration says so.
                    genres = new[] { GetCurrentGenre() };
                }
                else
                {
                    string rawGenres = GetValueFromConfiguredPath(row, scrapeConfig.Genres, "Genre");
                    if (!string.IsNullOrEmpty(rawGenres))
                    {
                        // The comma-separated value is split without trimming here;
                        // TransformRawTrackToStandardFormat collapses the whitespace later.
                        genres = rawGenres.Split(',');
                    }
                }
                if (Configuration.ValidateGenres)
                {
                    genres = ValidateGenres(genres);
                }
                // Validation can remove every genre, so the empty case is checked after it. The
                // configured fallback is used, or "Unspecified" when none is set.
                if (genres.Length == 0)
                {
                    genres = new[] { string.IsNullOrEmpty(Configuration.FallbackGenre) ? "Unspecified" : Configuration.FallbackGenre };
                }

                string rawReleaseDate = GetValueFromConfiguredPath(row, scrapeConfig.ReleaseDate, "ReleaseDate");
                // The date item's own format wins over the datasource format. With neither, the
                // format parse is skipped and only the general parse below is tried.
                string dateFormat = (scrapeConfig.ReleaseDate != null && !string.IsNullOrEmpty(scrapeConfig.ReleaseDate.DateFormat))
                                        ? scrapeConfig.ReleaseDate.DateFormat
                                        : DateFormat;
                DateTime releaseDate = string.IsNullOrEmpty(dateFormat)
                                           ? DateTime.MinValue
                                           : StringHelper.ConvertStringToDateUsingFormat(rawReleaseDate, dateFormat);
                if (releaseDate.Equals(DateTime.MinValue))
                {
                    releaseDate = StringHelper.ConvertStringToDate(rawReleaseDate);
                }
                // The date is required, so a row with an unparsable date is dropped.
                if (releaseDate.Equals(DateTime.MinValue))
                {
                    LogWriter.Warn("[" + Name + "] Failed parsing extracted ReleaseDate [" + rawReleaseDate + "]");
                    continue;
                }
                if (Configuration.StopWhenReleaseDateInFuture && releaseDate.Date > DateTime.Today)
                {
                    // Future tracks are skipped without setting olderTrackFound, so they do not
                    // affect paging.
                    continue;
                }
                // Searches ignore the date threshold. Otherwise an older track is dropped and
                // marked, and the mark can stop paging below.
                if (!isSearch && releaseDate.Date < TrackReleaseDateStartThreshold.Date)
                {
                    olderTrackFound = true;
                    continue;
                }

                string previewUrl = GetValueFromConfiguredPath(row, scrapeConfig.PreviewUrl, "PreviewURL");

                string rawPrice = GetValueFromConfiguredPath(row, scrapeConfig.Price, "Price");
                PriceData parsedPrice = ConvertRawPriceToCurrency(rawPrice);
                // A missing or negative price drops the row; a price of zero is kept.
                if (parsedPrice == null || parsedPrice.Price < 0.0)
                {
                    LogWriter.Warn(string.Format("No price data extracted from RawPriceString[{0}]", rawPrice));
                    continue;
                }
                List<PriceData> prices = BuildPrices(parsedPrice, catNo);

                string coverUrl = GetValueFromConfiguredPath(row, scrapeConfig.CoverUrl, "CoverUrl");

                DLL_Track track = TrackComparisonManager.TransformRawTrackToStandardFormat(
                    new DLL_Track(title, artist, remixer, label, genres, releaseDate, previewUrl, coverUrl));
                foreach (PriceData price in prices)
                {
                    track.AddPrice(Name, price);
                }
                track.AddSource(Name, moreInfoUrl);
                // Only tracks that pass this check are returned and counted; others are logged
                // with their data and dropped.
                if (IsEnoughTrackData(title, artist, prices, previewUrl, moreInfoUrl))
                {
                    tracksFound.Add(track);
                    noOfRawTracksFound++;
                    LogWriter.Debug("EXTRACTED " + track.DumpTrackData());
                }
                else
                {
                    LogWriter.Warn(string.Format("Insufficient extracted track data, SourceURL [{0}] EXTRACTED: {1}", sourceUrl, track.DumpTrackData()));
                }
            }

            string nextPageUrl = null;
            // The next-page link is read from the page root, not from a row.
            string rawNextUrl = GetValueFromConfiguredPath(root, scrapeConfig.NextPageUrl, "NextPage");
            // Paging continues only when at least one track was accepted and either no older track
            // was seen or the datasource does not stop on older tracks. For example, a page with
            // five accepted tracks and one older track gives no next page when
            // StopWhenOlderTrackFound is set.
            if ((!olderTrackFound || !StopWhenOlderTrackFound) && noOfRawTracksFound > 0 && !string.IsNullOrEmpty(rawNextUrl))
            {
                nextPageUrl = StringHelper.AddQueryParametersToUrl(rawNextUrl, Configuration.FetchUrlQueryParameters);
            }
            return new TrackFetchResult(tracksFound, nextPageUrl, noOfRawTracksFound, olderTrackFound);
        }

        /// <summary>
        /// True when one of the stop markers has its stop value, e.g. a track that is not downloadable.
        /// </summary>
        private bool IsStopped(JsonValue row, TrackDataHtmlScrapeConfig scrapeConfig)
        {
            // Without stop markers no row is stopped.
            if (scrapeConfig.StopMarkers == null)
            {
                return false;
            }
            foreach (TrackDataItemConfig stopMarker in scrapeConfig.StopMarkers)
            {
                string value = GetValueFromConfiguredPath(row, stopMarker, "StopMarker");
                // Matching ignores case; a marker with no StopMatch, or a value that was not
                // found, never stops a row.
                if (stopMarker.StopMatch != null && stopMarker.StopMatch.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One price per configured format; Unknown and the mixes are priced as the lossy format.
        /// With no formats configured, a lossy and a lossless price.
        /// </summary>
        private List<PriceData> BuildPrices(PriceData parsedPrice, string catNo)
        {
            var prices = new List<PriceData>();
            // Prices follow the configured format list, so a format listed twice yields two
            // prices.
            List<ValidMusicFormat> formats = Configuration.AvailableFormats;
            if (formats == null || formats.Count == 0)
            {
                // With the default list, a parsed price of 1.49 gives a 1.49 price under
                // LossyFormatKey and a lossless-weighted price under LosslessFormatKey.
                formats = new List<ValidMusicFormat> { ValidMusicFormat.OriginalMix, ValidMusicFormat.OriginalMixLossless };
            }
            foreach (ValidMusicFormat format in formats)
            {
                switch (format)
                {
                    case ValidMusicFormat.OriginalMixLossless:
                        // Lossless formats take the parsed price after AddLosslessWeighting for
                        // its currency; the lossy formats keep the parsed price as it is.
                        prices.Add(new PriceData(AddLosslessWeighting(parsedPrice.Price, parsedPrice.CurrencyCode), parsedPrice.CurrencyIndicator,
                                                 parsedPrice.CurrencyCode, Configuration.LosslessFormatKey, catNo));
                        break;
                    case ValidMusicFormat.Stems:
                        prices.Add(new PriceData(parsedPrice.Price, parsedPrice.CurrencyIndicator, parsedPrice.CurrencyCode,
                                                 Configuration.LossyStemFormatKey, catNo));
                        break;
                    case ValidMusicFormat.StemsLossless:
                        prices.Add(new PriceData(AddLosslessWeighting(parsedPrice.Price, parsedPrice.CurrencyCode), parsedPrice.CurrencyIndicator,
                                                 parsedPrice.CurrencyCode, Configuration.LosslessStemFormatKey, catNo));
                        break;
                    default:
                        prices.Add(new PriceData(parsedPrice.Price, parsedPrice.CurrencyIndicator, parsedPrice.CurrencyCode,
                                                 Configuration.LossyFormatKey, catNo));
                        break;
                }
            }
            return prices;
        }
    }
}
