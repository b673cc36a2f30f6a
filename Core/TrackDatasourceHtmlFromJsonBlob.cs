/*
 * Reads track data from pages that carry it in an embedded JSON blob or in repeated album blocks.
 * For album-based configurations it picks either the search settings or the normal ones, locates
 * the album list as a JSON array or as HTML nodes, and extracts one track fragment per album. Each
 * fragment goes through the base class's row extraction, using either the top-level or the
 * drill-down scrape configuration, and the results are summed into one page result. After the
 * album loop it restores the page-level URL and source and works out the next page from the whole
 * document. Configurations that are not album-based go straight to the base class's HTML
 * extraction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;

namespace Core
{
    /// <summary>
    /// Variant for pages whose track data sits in an embedded JSON blob or in album blocks. Each
    /// album's track fragment goes through the base HTML row extraction.
    /// </summary>
    public class TrackDatasourceHtmlFromJsonBlob : TrackDatasourceHtml
    {
        /// <summary>
        /// Set only by the configuration constructor, so an instance built with the parameterless
        /// constructor holds null here and fails on its first album lookup.
        /// </summary>
        protected readonly TrackDataAlbumScrapeConfig AlbumScrapeConfig;

        // ReSharper disable once UnusedMember.Global
        internal TrackDatasourceHtmlFromJsonBlob()
        {
        }

        /// <summary>
        /// The base constructor copies every shared setting first. This constructor only adds the
        /// album scrape settings.
        /// </summary>
        internal TrackDatasourceHtmlFromJsonBlob(TrackDatasourceConfig configuration)
            : base(configuration)
        {
            AlbumScrapeConfig = configuration.AlbumScrapeConfig;
        }

        /// <summary>
        /// Overrides the base entry point. Album-based configurations take the album loop, and all
        /// others fall through to the base row extraction further down.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData,
                                                                      bool ignoreGenre, bool isSearch)
        {
            // These three are declared outside the try block, so the catch path still returns
            // whatever albums finished before the failure.
            string nextPageUrl = null;
            List<DLL_Track> tracksFound = new List<DLL_Track>();
            int noOfRawTracksFound = 0;

            // Any failure, including invalid JSON, is logged, and the tracks collected so far are
            // returned without a next page.
            try
            {
                // The page is parsed once. The same document serves the blob lookup, the HTML
                // album lookup and the next-page link.
                HtmlDocument htmlDocument = new HtmlDocument();
                htmlDocument.LoadHtml(oResponseData);
                LogWriter.Debug("HTML loaded");
                _currentUrl = sourceUrl;
                bool olderTrackFound = false;
                LogWriter.Debug("Getting track items");
                // Assigned only in the album-based branch. The non-album branch returns before
                // this value is ever read.
                TrackDataItemConfig nextPagePath;
                string rootElement = null;
                // The search blob is used only for a search that has it configured. Otherwise the
                // normal blob is used, and with neither configured rootElement stays null.
                if (isSearch && (AlbumScrapeConfig.SearchRootAlbumsJsonBlob != null))
                {
                    rootElement = GetValueFromConfiguredPath(htmlDocument.DocumentNode,
                                                             AlbumScrapeConfig.SearchRootAlbumsJsonBlob, "Blob");
                }
                else if (AlbumScrapeConfig.RootAlbumsJsonBlob != null)
                {
                    rootElement = GetValueFromConfiguredPath(htmlDocument.DocumentNode,
                                                             AlbumScrapeConfig.RootAlbumsJsonBlob, "Blob");
                }
                JsonValue rootJsonValue = null;
                // A null or empty blob leaves rootJsonValue null. In that case a JSON album path
                // is read against null, while HTML album paths do not use it.
                if (!string.IsNullOrEmpty(rootElement))
                {
                    // parse out into a JsonValue...
                    rootJsonValue = JsonArray.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(rootElement)));
                }
                else
                {
                    LogWriter.Debug("No Relevant Blob Data Extracted from HTML");
                }
                if (Configuration.IsAlbumBased)
                {
                    object albumNodes;
                    int rootAlbumsCount = 0;
                    TrackDataItemConfig rootAlbumsArrayPath;
                    TrackDataItemConfig albumBasedTrackInfoUrl;
                    // The three search settings are chosen together, as a set, only when the
                    // search array path exists. For example, a search with no
                    // SearchRootAlbumsArrayPath uses the normal array path, the normal track-info
                    // item and the normal next-page item.
                    if (isSearch && (AlbumScrapeConfig.SearchRootAlbumsArrayPath != null))
                    {
                        rootAlbumsArrayPath = AlbumScrapeConfig.SearchRootAlbumsArrayPath;
                        albumBasedTrackInfoUrl = AlbumScrapeConfig.SearchAlbumBasedTrackInfoUrl;
                        nextPagePath = AlbumScrapeConfig.SearchRootAlbumsNextPageUrl;
                    }
                    else
                    {
                        rootAlbumsArrayPath = AlbumScrapeConfig.RootAlbumsArrayPath;
                        albumBasedTrackInfoUrl = AlbumScrapeConfig.AlbumBasedTrackInfoUrl;
                        nextPagePath = AlbumScrapeConfig.RootAlbumsNextPageUrl;
                    }
                    // The path is taken from the search settings or the normal settings. A missing
                    // value parses as an empty string.
                    if (rootAlbumsArrayPath.DataType.Equals("json"))
                    {
                        // JSON extraction
                        string rootAlbumsJson = GetValueFromConfiguredPath(rootJsonValue, rootAlbumsArrayPath,
                                                                         "RootAlbums");
                        // The "as JsonArray" cast makes a JSON value that is not an array come out
                        // as null. That null leaves rootAlbumsCount at 0, and no albums are
                        // processed.
                        albumNodes = JsonArray.Load(
                            new MemoryStream(System.Text.Encoding.UTF8.GetBytes(rootAlbumsJson ?? ""))) as JsonArray;
                        if (albumNodes != null)
                        {
                            rootAlbumsCount = (albumNodes as JsonArray).Count;
                        }
                    }
                    else
                    {
                        // HTML extraction
                        if (isSearch && (AlbumScrapeConfig.SearchRootAlbumsArrayPath != null))
                        {
                            // This repeats the same search-or-normal test as above, so the XPath
                            // used here always matches rootAlbumsArrayPath.
                            albumNodes =
                                htmlDocument.DocumentNode.SelectNodes(AlbumScrapeConfig.SearchRootAlbumsArrayPath.
                                                                          ElementPath);
                        }
                        else
                        {
                            albumNodes = htmlDocument.DocumentNode.SelectNodes(AlbumScrapeConfig.RootAlbumsArrayPath.
                                                                                   ElementPath);
                        }
                        // HtmlAgilityPack's SelectNodes returns null when nothing matches. That
                        // case is handled here and again below.
                        if (albumNodes != null)
                        {
                            rootAlbumsCount = (albumNodes as HtmlNodeCollection).Count;
                        }
                    }

                    // With no album nodes no tracks are added, but the next-page check below still
                    // runs with a count of 0.
                    if (albumNodes != null)
                    {
                        LogWriter.Debug("Album items extracted [" + rootAlbumsCount + "]");
                        for (int i = 0; i < rootAlbumsCount; i++)
                        {
                            // Every album starts on the top-level configuration. Only the HTML
                            // drill-down test can switch it.
                            string scrapeConfigName = "toplevel";
                            // AlbumItemType and AlbumItem are instance state set before the nested
                            // extraction runs. Each album overwrites the values left by the
                            // previous one.
                            AlbumItemType = rootAlbumsArrayPath.DataType;
                            string trackInfoNodes;
                            if (AlbumItemType.Equals("json"))
                            {
                                // The album's track-info value is a string. It is handed to the
                                // base extraction as if it were a response body.
                                JsonValue albumJson = (albumNodes as JsonArray)[i];
                                AlbumItem = albumJson;
                                trackInfoNodes = GetValueFromConfiguredPath(albumJson, albumBasedTrackInfoUrl,
                                                                            "AlbumBasedRootTracks");
                            }
                            else
                            {
                                // DataType is not "json" in this branch, so albumNodes was built
                                // as an HtmlNodeCollection above.
                                HtmlNode loopAlbum = ((HtmlNodeCollection) albumNodes)[i];
                                AlbumItem = loopAlbum;
                                trackInfoNodes = GetValueFromConfiguredPath(loopAlbum, albumBasedTrackInfoUrl,
                                                                            "AlbumBasedRootTracks");
                                // An album switches to the drill-down scrape configuration only
                                // when its match source equals the configured match value exactly.
                                // The three drill-down settings must all be present.
                                if ((Configuration.DrillDownMatchSource != null) &&
                                    (Configuration.DrillDownScrapeConfig != null) &&
                                    (Configuration.DrillDownMatchValue != null))
                                {
                                    string drillDownMatchValue = GetValueFromConfiguredPath(loopAlbum,
                                                                                            Configuration.
                                                                                                DrillDownMatchSource,
                                                                                            "DrillDownTest");
                                    if (drillDownMatchValue.Equals(Configuration.DrillDownMatchValue))
                                    {
                                        scrapeConfigName = "drilldown";
                                    }
                                }
                            }
                            // By default the tracks record the listing page URL as their source.
                            string loopUrl = sourceUrl;
                            // Some track-info items take their URL from the per-request URL rather
                            // than the listing page, so those tracks record that URL as their
                            // source.
                            if (albumBasedTrackInfoUrl.GetsValueFromUrlRequest())
                            {
                                loopUrl = PerRequestUrl;
                            }

                            TrackFetchResult loopResult;
                            if (scrapeConfigName.Equals("drilldown"))
                            {
                                // ignoreGenre and isSearch pass through unchanged, so the
                                // start-date threshold applies to each album except during
                                // searches.
                                loopResult = ExtractTrackDataFromResponse(Configuration.DrillDownScrapeConfig, loopUrl,
                                                                          trackInfoNodes, ignoreGenre, isSearch);
                            }
                            else
                            {
                                loopResult = ExtractTrackDataFromResponse(Configuration.HtmlScrapeConfig, loopUrl,
                                                                          trackInfoNodes, ignoreGenre, isSearch);
                            }
                            // Tracks are appended in album order, after any tracks from earlier
                            // albums.
                            tracksFound.AddRange(loopResult.GetTracksFound());
                            // The flag reflects only the latest album, and the loop breaks at the
                            // first album that holds an older track.
                            olderTrackFound = loopResult.OlderTrackFound();
                            // Counts are summed across albums. An album that yields no usable
                            // tracks does not stop the loop.
                            noOfRawTracksFound += loopResult.GetNoOfRawTracksFound();
                            if (olderTrackFound)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Non-album configurations read the page with the plain row rules.
                    return base.ExtractTrackDataFromResponse(sourceUrl, oResponseData, ignoreGenre, isSearch);
                }
                // The album loop left the last album page as the current page.
                _currentUrl = sourceUrl;
                // The nested extractions overwrote this with an album fragment, so the full page
                // body is restored here.
                CurrentRawPageSource = oResponseData;
                // The next page is read from the full document, using whichever next-page item,
                // search or normal, was chosen above.
                string rawNextUrl = GetValueFromConfiguredPath(htmlDocument.DocumentNode, nextPagePath, "NextPage");
                // Paging stops only when an older track was found and StopWhenOlderTrackFound is
                // set.
                if ((!olderTrackFound) || (!StopWhenOlderTrackFound))
                {
                    // ContinueWhenNoRawTracksFound lets paging go on past pages that yielded no
                    // usable tracks.
                    if (((noOfRawTracksFound > 0) || Configuration.ContinueWhenNoRawTracksFound) &&
                        !string.IsNullOrEmpty(rawNextUrl))
                    {
                        // The "currentpage:" prefixes are markers and not URLs. Everything after
                        // the last "=" is the page parameter name or pattern used to build the
                        // next page from the current URL, capped at MaxPagesToFetchOnGetLatest.
                        if (rawNextUrl.StartsWith("currentpage:parameter="))
                        {
                            // turn into a url with page numbers and increment...
                            string paramName = rawNextUrl.Substring(rawNextUrl.LastIndexOf("=", StringComparison.Ordinal) + 1,
                                                                    rawNextUrl.Length -
                                                                    (rawNextUrl.LastIndexOf("=", StringComparison.Ordinal) + 1));
                            // For example, "currentpage:parameter=page" has its last "=" at index
                            // 21, so the substring from index 22 gives "page".
                            nextPageUrl = BuildNextPageURLUsingParameter(sourceUrl, paramName, MaxPagesToFetchOnGetLatest);
                        }
                        else if (rawNextUrl.StartsWith("currentpage:pattern="))
                        {
                            // turn into a url with page numbers and increment...
                            string pattern = rawNextUrl.Substring(rawNextUrl.LastIndexOf("=", StringComparison.Ordinal) + 1,
                                                                  rawNextUrl.Length -
                                                                  (rawNextUrl.LastIndexOf("=", StringComparison.Ordinal) + 1));
                            // Only the text after the last "=" is kept. For example,
                            // "currentpage:pattern=a=b" passes just "b" as the pattern.
                            nextPageUrl = BuildNextPageURLUsingPattern(sourceUrl, pattern, MaxPagesToFetchOnGetLatest);
                        }
                        else
                        {
                            // A literal next-page URL gets the same fetch query parameters that
                            // the base extraction adds.
                            nextPageUrl = StringHelper.AddQueryParametersToUrl(rawNextUrl,
                                                                               Configuration.FetchUrlQueryParameters);
                            LogWriter.Debug("Extracted NextPageURL [" + nextPageUrl + "]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged under the datasource name, and execution falls through to
                // return the partial result.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e,
                                                                  string.Format("Source[{0}] Failed extracting trackdata from response",
                                                                                Name)));
            }
            // Reached after the album path or after a failure, since the non-album path has
            // already returned the base result.
            return new TrackFetchResult(tracksFound, nextPageUrl, noOfRawTracksFound);
        }
    }
}
