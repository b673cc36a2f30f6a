/*
 * Base class for a store-specific source of music track listings. It fetches pages, hands each
 * response to a subclass's ExtractTrackDataFromResponse, and pulls single values out of HTML or
 * JSON through configurable extraction and post-processing rules. It also builds search, cart and
 * affiliate URLs and turns a raw price into a comparable one with lossless weighting, tax and
 * currency conversion. For latest-track fetching, Initialise builds one endpoint per unsuppressed
 * genre (or one combined endpoint). A caller then calls GetTrackDataChunk while ChunksToFetch is
 * true, and ChunkCursor and GenreMoreURL carry the position between calls. Extracted values are
 * stored in TrackDataCache by data type name, so later rules can read earlier values through
 * "OtherValue".
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Json;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;
using log4net;

namespace Core
{
    /// <summary>
    /// Mutable per-instance state (cursor, continuation URL, cache, raw page sources) is shared
    /// across calls, so one instance should drive one fetch sequence at a time.
    /// </summary>
    public abstract class TrackDatasource
    {
        /// <summary>
        /// Built from TrackDatasource's own type in a static initialiser, so every subclass writes
        /// through this same logger; the datasource name is added to messages by hand where needed.
        /// </summary>
        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Field initialisers run before the constructor body, so this fetcher exists when the
        /// constructor applies UserAgent to it.
        /// </summary>
        protected ContentFetcher ContentFetcher =
            new ContentFetcher(ConfigurationHelper.sConfigurationPath, false, Encoding.UTF8);

        /// <summary>
        /// Capability flags. The Set/Use pairs below cannot switch a use on while the matching Can
        /// flag is false.
        /// </summary>
        public bool CanSearch = true;
        public bool CanRecheckPrices = true;
        public bool CanGetLatest = true;
        public bool CanUseShoppingCart = true;
        public bool FindFriendly = true;
        /// <summary>
        /// Only ever set to true in this class: on fetch or extraction errors and on a connect
        /// error reported by the fetcher.
        /// </summary>
        public bool ErrorsEncountered = false;

        /// <summary>
        /// Index into DatasourceEndpoints, and also into ActiveGenres through GetCurrentGenre.
        /// GetTrackDataChunk and CancelFetchingFromCurrentGenre advance it, and ResetCursor sets it
        /// back to 0.
        /// </summary>
        protected int ChunkCursor;
        /// <summary>
        /// AddAffiliateTag uses AffiliateTag as the query parameter name and AffiliateId as its
        /// value.
        /// </summary>
        public string AffiliateTag = "";
        public string AffiliateId = "";
        protected bool UseWhenSearching = true;
        protected bool UseWhenRecheckingPrices = true;
        /// <summary>
        /// Upper bound on result pages walked by both search loops, counted from the first page.
        /// </summary>
        protected int MaxSearchPagesToFetch = 15;

        /// <summary>
        /// Endpoint templates. "__GenreString__" is replaced by Initialise, while "__FORMAT__",
        /// "__FromDate__" and "__ToDate__" are replaced when a chunk is fetched.
        /// </summary>
        protected List<string> BaseDatasourceURLs = new List<string>();
        /// <summary>
        /// Compared with DLL_TrackPrice.Source to pick this datasource's price from a track that
        /// holds prices from several sources.
        /// </summary>
        protected string Name = "SET ME";
        protected string Label = "SET ME";
        protected string Description = "";
        /// <summary>
        /// Maps a genre key (used in ActiveGenres and SupressedGenres) to the value substituted
        /// into URLs and matched in text.
        /// </summary>
        protected Dictionary<string, string> Genres = new Dictionary<string, string>();
        /// <summary>
        /// A key mapped to true hides that genre. A missing key or false keeps it.
        /// </summary>
        protected Dictionary<string, bool> SupressedGenres = new Dictionary<string, bool>();
        protected List<string> ActiveGenres = new List<string>();
        /// <summary>
        /// URL of the next page of the current endpoint. Empty or null means the next
        /// GetTrackDataChunk call moves on to a fresh endpoint.
        /// </summary>
        internal string GenreMoreURL = "";
        protected string BaseSearchURL = "";
        /// <summary>
        /// Prefix added by EnsureURLIsComplete to any value that does not already start with it.
        /// </summary>
        internal string BaseDatasourceDomain = "";
        protected string UserAgent = ApplicationLogic.UserAgentString;
        protected bool UseDifferentURLsPerGenre = true;
        protected int MaxPagesToFetchOnGetLatest = 200;
        /// <summary>
        /// A percentage, e.g. 20 adds a fifth of the price in AddTax.
        /// </summary>
        public double TaxRate = 20;
        /// <summary>
        /// Interpreted according to LosslessChargeType: an amount to add, a fraction of the price,
        /// or a replacement price.
        /// </summary>
        public double LosslessWeighting = 1;
        protected APICommon.Common.LosslessChargeType LosslessChargeType;
        /// <summary>
        /// Concrete fetch URLs, null until Initialise or SetDatasourceUrls runs. Indexed by
        /// ChunkCursor.
        /// </summary>
        protected string[] DatasourceEndpoints;
        /// <summary>
        /// When empty, the date tokens in an endpoint are left untouched.
        /// </summary>
        public string DateFormat = "";
        protected bool PreviewUrlRequired = true;
        protected NameValueCollection FixedSearchParameters = new NameValueCollection();
        /// <summary>
        /// Also disables the preview-media validity check in IsEnoughTrackData.
        /// </summary>
        protected bool FollowRequiredForExtraData = false;
        protected bool IgnoreGenreWhenSearching = false;
        /// <summary>
        /// Set to the start of the requested date range on each chunk fetch.
        /// </summary>
        protected DateTime TrackReleaseDateStartThreshold;
        /// <summary>
        /// Track position values substituted for the __TRACKNUMBER__, __ZEROBASEDTRACKNUMBER__ and
        /// __BATCHTRACKCOUNT__ tokens in post-processing.
        /// </summary>
        internal int _currentTrackNumber = 0;
        internal int _tracksThisBatch = 0;

        /// <summary>
        /// When true, SetCurrencyOnSession runs before the first chunk and before each search.
        /// </summary>
        protected bool CurrencyNeedsSettingOnSession = false;
        protected APICommon.Common.CurrencyDefinitionTypes CurrencyDefinitionType;
        protected string FixedCurrencyCode;
        protected string UserDefinedCurrencyCode;
        protected string GeoLocationCountryCode;
        protected string DefaultCurrencyCode;
        protected bool RelaxPreviewMediaRestrictions = false;
        protected string ViewCartURL;
        /// <summary>
        /// Template holding "__CATNO__" and optionally "__FORMAT__", filled in by
        /// GetAddTrackToCartURL.
        /// </summary>
        internal string AddToCartURL;
        internal bool AddToCartIsPost;
        internal bool AddToCartSuppressAffiliateTag;
        internal List<string> AddToCartCustomHeaders = null;
        internal string AddToCartReferer = ApplicationLogic.RefererString;
        internal string AddToCartClientAccepts = null;
        internal string CartPostContentType = "application/x-www-form-urlencoded; charset=UTF-8";
        protected string CartLoginURL;
        internal bool CartRequiresLogin = false;
        internal string CartLoggedInString;
        internal bool CartIsMultiItemCapable = false;
        internal bool AddToCartInBrowser = false;
        internal bool SupressStampingViewCartURL = false;
        /// <summary>
        /// Domain and URL of the last page fetched by a "get-from-url" post-process, read by the
        /// PerRequestURL type and by CompleteAsPerRequestUrl.
        /// </summary>
        internal string PerRequestDomain = "";
        internal string PerRequestUrl = "";
        /// <summary>
        /// URL used by the CurrentURL type and by CompleteAsCurrentPageUrl.
        /// </summary>
        internal string _currentUrl = "";
        protected bool PreferredFormatIsLossless = false;
        protected bool StopWhenOlderTrackFound = false;
        internal string AlbumItemType = "";

        internal bool IsCompilation = false;
        /// <summary>
        /// Whole page and current fragment markup. The "scrape-html" post-process re-parses one of
        /// them, and every HtmlNode extraction overwrites CurrentRawContextSource.
        /// </summary>
        internal string CurrentRawPageSource = "";
        internal string CurrentRawContextSource = "";
        /// <summary>
        /// Cast to HtmlNode when a rule sets UseParentAlbumItemSource, so it must hold an HtmlNode
        /// at that point.
        /// </summary>
        internal object AlbumItem = null;
        public bool UseAffiliateTag = false;

        public APICommon.TrackDatasourceConfig.TrackDatasourceConfig Configuration;
        /// <summary>
        /// Last value produced per data type name. Each GetValueFromConfiguredPath call overwrites
        /// the entry, which "OtherValue" rules and GetValueFromOtherValue then read.
        /// </summary>
        protected Dictionary<string, string> TrackDataCache = new Dictionary<string, string>();

        /// <summary>
        /// A subclass that changes UserAgent in its own constructor does so after this body has
        /// run, so the fetcher keeps the earlier agent unless it is set again.
        /// </summary>
        protected TrackDatasource()
        {
            if (!string.IsNullOrEmpty(UserAgent))
            {
                ContentFetcher.SetUserAgent(UserAgent);
            }
        }

        /// <summary>
        /// Parses one fetched response into tracks and, where paging applies, the next page URL.
        /// GetTracksFromURL wraps it so that a throw becomes an empty result.
        /// </summary>
        public abstract TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData,
                                                                      bool ignoreGenre, bool isSearch);

        /// <summary>
        /// Maps requested genre names to the exact keys in Genres, ignoring case. Unknown names are
        /// dropped, a null array gives an empty array, and a name given twice appears twice.
        /// </summary>
        internal string[] ValidateGenres(string[] genres)
        {
            List<string> genreFinal = new List<string>();

            if (genres != null)
            {
                foreach (string genre in genres)
                {
                    foreach (string genreKey in Genres.Keys)
                    {
                        if (genreKey.ToLower().Equals(genre.ToLower()))
                        {
                            genreFinal.Add(genreKey);
                            break;
                        }
                    }
                }
            }

            return genreFinal.ToArray();
        }

        /// <summary>
        /// Extracts a value from HTML. The raw node source is captured before the node may be
        /// swapped for AlbumItem, so CurrentRawContextSource always reflects the node passed in.
        /// </summary>
        public string GetValueFromConfiguredPath(HtmlNode htmlNode, TrackDataItemConfig config, string dataTypeName)
        {
            LogWriter.Debug(string.Format("GetValueFromConfiguredPath:HtmlNode dataTypeName[{0}]", dataTypeName));

            string returnValue = "";
            CurrentRawContextSource = htmlNode.WriteContentTo();

            if (config != null)
            {
                try
                {
                    // The swap affects only the extraction below, letting a track-level rule read
                    // from its enclosing album markup.
                    if (config.UseParentAlbumItemSource)
                    {
                        htmlNode = (HtmlNode) AlbumItem;
                    }
                    // The Type checks are independent ifs, but each rule has one type, so at most
                    // one branch sets the value. An unrecognised type leaves "" for the shared
                    // string stage to fill.
                    if (config.Type.Equals("RawSource"))
                    {
                        returnValue = htmlNode.WriteContentTo();
                    }
                    if (config.Type.Equals("Node"))
                    {
                        if (config.MultiValue)
                        {
                            returnValue = GetValuesFromHtmlNode(htmlNode, config.ElementPath, dataTypeName);
                        }
                        else
                        {
                            returnValue = GetValueFromHtmlNode(htmlNode, config.ElementPath, dataTypeName);
                        }
                    }
                    if (config.Type.Equals("Attribute"))
                    {
                        returnValue = GetValueFromHtmlNodeAttribute(htmlNode, config.ElementPath,
                            config.AttributeName, dataTypeName);
                    }

                    // Each comma-separated XPath yields one value. With Mask "{0} - {1}" and
                    // values "A" and "B" the result is "A - B", and without a mask it is "AB".
                    if (config.Type.Equals("MultiPath"))
                    {
                        List<string> values = new List<string>();

                        foreach (string path in config.ElementPath.Split(','))
                        {
                            values.Add(GetValueFromHtmlNode(htmlNode, path, dataTypeName));
                        }

                        if (!string.IsNullOrEmpty(config.Mask))
                        {
                            returnValue = string.Format(config.Mask, values.ToArray());
                        }
                        else
                        {
                            returnValue = string.Join("", values);
                        }
                    }
                    else if (!string.IsNullOrEmpty(config.Mask) && !string.IsNullOrEmpty(returnValue))
                    {
                        returnValue = string.Format(config.Mask, returnValue);
                    }

                    // Every overload ends in the string stage, which applies the shared transforms
                    // and writes TrackDataCache.
                    returnValue = GetValueFromConfiguredPath(returnValue, config, dataTypeName);
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
                }
            }

            return returnValue;
        }

        /// <summary>
        /// JSON counterpart of the HTML overload. "RootNode" reads a top-level key, and "Path"
        /// walks a dotted path through GetValueFromJsonPath.
        /// </summary>
        public string GetValueFromConfiguredPath(JsonValue jsonData, TrackDataItemConfig config, string dataTypeName)
        {
            LogWriter.Debug(string.Format("GetValueFromConfiguredPath:JsonValue dataTypeName[{0}]", dataTypeName));

            string returnValue = "";

            if (config != null)
            {
                try
                {
                    if (config.Type.Equals("RootNode"))
                    {
                        returnValue = GetValueFromJsonRootNode(jsonData, config.ElementPath, dataTypeName);
                    }
                    if (config.Type.Equals("Path"))
                    {
                        returnValue = GetValueFromJsonPath(jsonData, config.ElementPath, dataTypeName);
                    }

                    if (config.Type.Equals("MultiPath"))
                    {
                        List<string> values = new List<string>();

                        foreach (string path in config.ElementPath.Split(','))
                        {
                            values.Add(GetValueFromJsonPath(jsonData, path, dataTypeName));
                        }

                        if (!string.IsNullOrEmpty(config.Mask))
                        {
                            returnValue = string.Format(config.Mask, values.ToArray());
                        }
                        else
                        {
                            returnValue = string.Join("", values);
                        }
                    }
                    else if (!string.IsNullOrEmpty(config.Mask))
                    {
                        returnValue = string.Format(config.Mask, returnValue);
                    }

                    returnValue = GetValueFromConfiguredPath(returnValue, config, dataTypeName);
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Shared final stage for every extraction. The order matters: source-less types first,
        /// then prefix and suffix, affiliate tag, name swap, entity decoding, the Genre default,
        /// post-processing, URL completion, trim, and finally the fallback.
        /// </summary>
        internal string GetValueFromConfiguredPath(string returnValue, TrackDataItemConfig config, string dataTypeName)
        {
            LogWriter.Debug(string.Format("GetValueFromConfiguredPath:string dataTypeName[{0}]", dataTypeName));

            if (config != null)
            {
                try
                {
                    // For "FixedValue" and "OtherValue" the AttributeName field carries the
                    // literal value or the cache key rather than an attribute name.
                    if (config.Type.Equals("FixedValue"))
                    {
                        returnValue = GetValueFromFixedValue(config.AttributeName);
                    }
                    // Reads a value extracted earlier for another data type, so that data type
                    // must have been extracted first in the same pass.
                    if (config.Type.Equals("OtherValue"))
                    {
                        returnValue = GetValueFromOtherValue(config.AttributeName);
                    }

                    if (config.Type.Equals("CurrentURL"))
                    {
                        returnValue = _currentUrl;
                    }

                    if (config.Type.Equals("PerRequestURL"))
                    {
                        returnValue = PerRequestUrl;
                    }

                    // Example: Prefix "A-", Suffix "-B" and value "x" give "A-x-B" before any
                    // later step.
                    if (!string.IsNullOrEmpty(config.Prefix))
                    {
                        returnValue = config.Prefix + returnValue;
                    }

                    if (!string.IsNullOrEmpty(config.Suffix))
                    {
                        returnValue = returnValue + config.Suffix;
                    }

                    if (config.AddAffiliateTag)
                    {
                        returnValue = AddAffiliateTag(returnValue);
                    }

                    if (config.SwitchCommaSeparatedNameParts)
                    {
                        returnValue = SwitchNameParts(returnValue);
                    }

                    if (config.DecodeHtmlEntities)
                    {
                        returnValue = StringHelper.DecodeHTMLEntities(returnValue);
                    }

                    // Genre gets "Unspecified" before post-processing runs, so a post-process can
                    // still rewrite it.
                    if (dataTypeName.Equals("Genre") && string.IsNullOrEmpty(returnValue))
                    {
                        returnValue = "Unspecified";
                    }

                    if (config.PostProcessing != null && config.PostProcessing.Count > 0)
                    {
                        returnValue = PerformPostProcessing(returnValue, config.PostProcessing);
                    }

                    // More than one completion flag can be set. Each runs in turn, and a later one
                    // prefixes again only if the value does not start with its own base.
                    if (config.CompleteAsUrl)
                    {
                        returnValue = EnsureURLIsComplete(returnValue);
                    }

                    if (config.CompleteAsPerRequestUrl)
                    {
                        returnValue = EnsureURLIsCompleteFromPerRequest(returnValue);
                    }

                    if (config.CompleteAsCurrentPageUrl)
                    {
                        returnValue = EnsureURLIsCompleteFromCurrentURL(returnValue);
                    }

                    // Trimming comes before the fallback check, so a whitespace-only value counts
                    // as empty and receives FallbackValue.
                    returnValue = returnValue.Trim();

                    if (!string.IsNullOrEmpty(config.FallbackValue) &&
                        string.IsNullOrEmpty(returnValue))
                    {
                        returnValue = config.FallbackValue;
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
                }
            }

            // Runs even when config is null, so a null rule records "" for this data type.
            if (!TrackDataCache.ContainsKey(dataTypeName))
            {
                TrackDataCache.Add(dataTypeName, returnValue);
            }
            else
            {
                TrackDataCache[dataTypeName] = returnValue;
            }

            return returnValue;
        }

        /// <summary>
        /// Applies the configured steps in list order, each on the previous step's output. Before
        /// each step the track tokens are expanded in the Match, Value and the current source text
        /// alike.
        /// </summary>
        protected string PerformPostProcessing(string source, List<PostProcess> processes)
        {
            bool singleProcess = false;

            foreach (PostProcess postProcess in processes)
            {
                // With _currentTrackNumber 3 the tokens become 3 (__TRACKNUMBER__) and 2
                // (__ZEROBASEDTRACKNUMBER__).
                int currentTrackNumberZero = _currentTrackNumber - 1;
                string substituteMatchToken = postProcess.Match.Replace("__ZEROBASEDTRACKNUMBER__",
                    currentTrackNumberZero.ToString(CultureInfo.InvariantCulture));
                substituteMatchToken = substituteMatchToken.Replace("__TRACKNUMBER__",
                    _currentTrackNumber.ToString(CultureInfo.InvariantCulture)
                );
                substituteMatchToken = substituteMatchToken.Replace("__BATCHTRACKCOUNT__",
                    _tracksThisBatch.ToString(CultureInfo.InvariantCulture)
                );

                string substituteValueToken = postProcess.Value.Replace("__ZEROBASEDTRACKNUMBER__",
                    currentTrackNumberZero.ToString(CultureInfo.InvariantCulture));
                substituteValueToken =
                    substituteValueToken.Replace("__TRACKNUMBER__",
                        _currentTrackNumber.ToString(CultureInfo.InvariantCulture)
                    );
                substituteValueToken =
                    substituteValueToken.Replace("__BATCHTRACKCOUNT__",
                        _tracksThisBatch.ToString(CultureInfo.InvariantCulture)
                    );

                source = source.Replace("__ZEROBASEDTRACKNUMBER__",
                    currentTrackNumberZero.ToString(CultureInfo.InvariantCulture));
                source = source.Replace("__TRACKNUMBER__",
                    _currentTrackNumber.ToString(CultureInfo.InvariantCulture));
                source = source.Replace("__BATCHTRACKCOUNT__",
                    _tracksThisBatch.ToString(CultureInfo.InvariantCulture));

                // Type names are matched case-insensitively. Match and Value mean different things
                // per type, as noted on each case.
                switch (postProcess.Type.ToLower())
                {
                    case "capitalise":
                        source = StringHelper.Capitalise(source);
                        break;
                    case "remove-parameters-from-url":
                        source = new URLStructure(source).GetBaseUrl();
                        break;
                    // Plain literal replacement of every occurrence of Match with Value.
                    case "replace":
                        source = source.Replace(substituteMatchToken, substituteValueToken);
                        break;
                    // Keeps the text before the first occurrence of Match. For "abc-def" with
                    // Match "-" this gives "abc", and Value "include" gives "abc-". If there is no
                    // match, the text is left unchanged.
                    case "takebefore":
                        {
                            int indexOfMatchBefore = source.IndexOf(substituteMatchToken, StringComparison.Ordinal);
                            if (indexOfMatchBefore > -1)
                            {
                                int removeFrom = indexOfMatchBefore;

                                if (!string.IsNullOrEmpty(substituteValueToken))
                                {
                                    if (substituteValueToken.Equals("include"))
                                    {
                                        removeFrom = removeFrom + substituteMatchToken.Length;
                                    }
                                }

                                source = source.Substring(0, removeFrom);
                            }
                            break;
                        }
                    // Keeps the text after the first occurrence of Match. For "abc-def" with Match
                    // "-" this gives "def", and Value "include" gives "-def". If there is no
                    // match, the text is left unchanged.
                    case "takeafter":
                        int indexOfMatchAfter = source.IndexOf(substituteMatchToken, StringComparison.Ordinal);
                        if (indexOfMatchAfter > -1)
                        {
                            int removeTo = indexOfMatchAfter + substituteMatchToken.Length;
                            if (!string.IsNullOrEmpty(substituteValueToken))
                            {
                                if (substituteValueToken.Equals("include"))
                                {
                                    removeTo = removeTo - substituteMatchToken.Length;
                                }
                            }

                            source = source.Substring(removeTo);
                        }
                        break;
                    // Match names the input format and Value the output format.
                    case "convert-timespan":
                        source = PerformTimespanConversion(substituteMatchToken, substituteValueToken, source);
                        break;
                    // Match is the input format ("parse-json", "parse-html" or "raw-response"),
                    // Value the JSON path, and the current text is the URL to fetch.
                    case "get-from-url":
                        source = PerformGetFromURL(substituteMatchToken, substituteValueToken, source, postProcess.ScrapeConfig);
                        break;
                    // Match names the function and Value is the divisor.
                    case "math":
                        source = PerformMathsConversion(substituteMatchToken, substituteValueToken, source);
                        break;
                    case "decode-url":
                        source = PerformDecodeUrl(source);
                        break;
                    // Match is a JSON key or dotted path read from the current text.
                    case "parse-json":
                        source = PerformParseJson(source, substituteMatchToken);
                        break;
                    // Match is the text to add. Value "if-not-empty" skips an empty source, and
                    // any other Value always adds.
                    case "add-prefix":
                        if (!substituteValueToken.Equals("if-not-empty") || !string.IsNullOrEmpty(source))
                        {
                            source = substituteMatchToken + source;
                        }

                        break;
                    case "add-suffix":
                        if (!substituteValueToken.Equals("if-not-empty") || !string.IsNullOrEmpty(source))
                        {
                            source = source + substituteMatchToken;
                        }

                        break;
                    // A guard step. For a non-compilation the loop stops after this step, so the
                    // steps after it run only for compilations.
                    case "if-various-artists":
                        {
                            if (!IsCompilation)
                            {
                                singleProcess = true;
                            }
                        }
                        break;
                    // Replaces the text with a cached value from an earlier extraction, or "" if
                    // none.
                    case "get-from-othervalue":
                        source = GetValueFromOtherValue(substituteMatchToken);
                        break;
                    // Match "context" scrapes the current fragment and anything else scrapes the
                    // whole page, using the step's ScrapeConfig. The nested call also overwrites
                    // TrackDataCache["PostProcessScrapeHtml"].
                    case "scrape-html":
                        HtmlDocument htmlDocument = new HtmlDocument();
                        htmlDocument.LoadHtml(substituteMatchToken.Equals("context") ? CurrentRawContextSource : CurrentRawPageSource
                            );
                        source = GetValueFromConfiguredPath(htmlDocument.DocumentNode, postProcess.ScrapeConfig, "PostProcessScrapeHtml");
                        break;
                    case "complete-as-url":
                        source = EnsureURLIsComplete(source);
                        break;
                    // Does nothing beyond the token expansion already done above.
                    case "parse-tokens":
                        break;
                    default:
                        LogWriter.Error("Unknown PostProcessingType[" + postProcess.Type + "]");
                        break;
                }

                if (singleProcess)
                {
                    break;
                }
            }

            return source;
        }

        protected string PerformDecodeUrl(string sourceToDecode)
        {
            return HttpUtility.UrlDecode(sourceToDecode);
        }

        /// <summary>
        /// Turns a relative age into an absolute date string. Any failure to recognise a format or
        /// unit yields "".
        /// </summary>
        protected string PerformTimespanConversion(string inputFormat, string outputFormat, string sourceToConvert)
        {
            LogWriter.Debug(string.Format("Converting InputFormat[{0}] OutputFormat[{1}] SourceToConvert[{2}]", inputFormat, outputFormat, sourceToConvert));

            string convertedValue = "";

            TimeSpan timeSpanToConvert;
            switch (inputFormat.ToLower())
            {
                case "seconds":
                    // int.Parse throws on a non-integer, and the throw reaches the caller's catch
                    // in GetValueFromConfiguredPath.
                    timeSpanToConvert = new TimeSpan(0, 0, 0, int.Parse(sourceToConvert));
                    break;
                // Expects exactly "<number> <unit>", e.g. "3 weeks" becomes 21 days. Only the
                // plural units days, weeks and months are recognised, and a month counts as 31
                // days.
                case "int-then-unit":
                    string[] sourceParts = sourceToConvert.ToLower().Split(' ');

                    if (sourceParts.Length == 2)
                    {
                        string valueString = sourceParts[0];
                        string valueUnit = sourceParts[1];
                        int valueInteger;

                        if (int.TryParse(valueString, out valueInteger))
                        {
                            switch (valueUnit)
                            {
                                case "days":
                                    timeSpanToConvert = new TimeSpan(valueInteger, 0, 0, 0);
                                    break;
                                case "weeks":
                                    timeSpanToConvert = new TimeSpan((valueInteger*7), 0, 0, 0);
                                    break;
                                case "months":
                                    timeSpanToConvert = new TimeSpan((valueInteger * 31), 0, 0, 0);
                                    break;
                                default:
                                    LogWriter.Error(string.Format("Unknown source timespan unit[{0}] in TimeSpan Conversion", valueUnit));
                                    return convertedValue;
                            }
                        }
                        else
                        {
                            LogWriter.Error(string.Format("Failed parsing [int-then-unit] INT out of ValueString[{0}]", valueString));
                            return convertedValue;
                        }
                    }
                    else
                    {
                        LogWriter.Error(string.Format("Failed parsing [int-then-unit] values out of Source[{0}]", sourceToConvert));
                        return convertedValue;
                    }

                    break;
                default:
                    LogWriter.Error("Unknown PostProcessingConversion InputFormat[" + inputFormat + "]");
                    return convertedValue;
            }

            // "now-backwards-to-date" is the only output format recognised. Any other leaves
            // convertedValue as "".
            switch (outputFormat.ToLower())
            {
                case "now-backwards-to-date":
                    DateTime now = DateTime.Now;
                    // Example: "2 days" yields the current local time minus two days, written with
                    // the invariant culture.
                    convertedValue = now.Subtract(timeSpanToConvert).ToString(CultureInfo.InvariantCulture);
                    break;
            }

            LogWriter.Debug(string.Format("ConversionResult[{0}]", convertedValue));

            return convertedValue;
        }

        /// <summary>
        /// Divides the extracted number by the configured Value. An unknown function yields "".
        /// </summary>
        protected string PerformMathsConversion(string functionToPerform, string valueString, string sourceToConvert)
        {
            LogWriter.Debug(string.Format("Maths Conversion Function[{0}] SourceToConvert[{1}]", functionToPerform,
                sourceToConvert));
            string result = "";
            switch (functionToPerform.ToLower())
            {
                case "divide":
                    // Parsed with the current culture. A non-numeric value or a zero divisor
                    // throws to the caller's catch. Example: "10" divided by "4" gives "2.5".
                    decimal sourceNo = decimal.Parse(sourceToConvert);
                    decimal valueNo = decimal.Parse(valueString);

                    decimal resultNo = sourceNo/valueNo;
                    result = resultNo.ToString(CultureInfo.InvariantCulture);
                    break;
                case "currency-divide":
                    // The currency symbol is kept in front: a parsed price of 10 with indicator
                    // "£" divided by "4" gives "£2.5". A price that does not parse or is not above
                    // zero leaves "".
                    PriceData priceData = ConvertRawPriceToCurrency(sourceToConvert);
                    if ((priceData != null) && (priceData.Price > 0))
                    {
                        double valueNoForCurrency = double.Parse(valueString);
                        double resultOfCurrencyDivision = priceData.Price/valueNoForCurrency;
                        result = priceData.CurrencyIndicator + resultOfCurrencyDivision.ToString(CultureInfo.InvariantCulture);
                    }

                    break;
                default:
                    LogWriter.Error("Unknown PostProcessingMaths functionToPerform[" + functionToPerform + "]");
                    return result;
            }

            LogWriter.Debug(string.Format("ConversionResult[{0}]", result));

            return result;
        }

        /// <summary>
        /// A path containing a dot is walked as a path, and otherwise it is a top-level key. Null
        /// input is treated as "", which fails to parse, is logged, and yields "".
        /// </summary>
        protected string PerformParseJson(string sourceData, string dataElementPath)
        {
            try
            {
                JsonValue jsonValue = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(sourceData ?? "")));

                if (dataElementPath.Contains("."))
                {
                    return GetValueFromJsonPath(jsonValue, dataElementPath, "ParseJson" + dataElementPath);
                }

                return GetValueFromJsonRootNode(jsonValue, dataElementPath, "ParseJson" + dataElementPath);
            }
            catch (Exception e)
            {
                LogWriter.Error(
                    ErrorHandler.ExtractExceptionInfo(e, String.Format("Failed parsing from JSON string [{0}] path [{1}]", sourceData, dataElementPath))
                );
                return "";
            }
        }

        /// <summary>
        /// An empty URL returns "" without fetching. Fetch or parse errors are not caught here and
        /// propagate to the enclosing extraction's catch.
        /// </summary>
        protected string PerformGetFromURL(string inputFormat, string dataElementPath, string sourceURL, APICommon.TrackDatasourceConfig.TrackDataItemConfig scrapeConfig)
        {
            if (!String
                .IsNullOrEmpty(sourceURL))
            {
                LogWriter.Debug(string.Format("GettingFromURL InputFormat[{0}] dataElementPath[{1}] SourceUL[{2}]", inputFormat, dataElementPath, sourceURL));

                string resultValue = ContentFetcher.GetContent(sourceURL);
                // Recorded so that later rules can read PerRequestURL or complete relative links
                // against this fetched page's domain.
                PerRequestUrl = sourceURL;
                PerRequestDomain = new URLStructure(sourceURL).GetDomainUrl();

                string result = "";
                switch (inputFormat.ToLower())
                {
                    case "parse-json":
                        JsonValue jsonValue = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(resultValue ?? "")));

                        if (dataElementPath.Contains("."))
                        {
                            result = GetValueFromJsonPath(jsonValue, dataElementPath, "GetFromURL" + sourceURL);
                        }
                        else
                        {
                            result = GetValueFromJsonRootNode(jsonValue, dataElementPath, "GetFromURL" + sourceURL);
                        }

                        break;
                    case "parse-html":
                        HtmlDocument htmlDocument = new HtmlDocument();
                        htmlDocument.LoadHtml(resultValue);
                        // The nested extraction caches its result under "GetFromURL" plus the
                        // source URL.
                        result = GetValueFromConfiguredPath(htmlDocument.DocumentNode, scrapeConfig, "GetFromURL" + sourceURL);
                        break;
                    case "raw-response":
                        result = resultValue;
                        break;
                    default:
                        LogWriter.Error("Unknown PostProcessingGetFromURL InputFormat[" + inputFormat + "]");
                        break;
                }

                LogWriter.Debug(string.Format("GetFromURL Result Length[{0}]", result.Length));

                return result;
            }

            return "";
        }

        /// <summary>
        /// Turns "Smith, John" into "John Smith". Text with no comma or with more than one comma is
        /// returned unchanged.
        /// </summary>
        protected string SwitchNameParts(string name)
        {
            if (name.IndexOf(",", StringComparison.Ordinal) > -1)
            {
                LogWriter.Debug("Switching name parts in [" + name + "]");
                string[] nameParts = name.Split(',');

                if (nameParts.Length == 2)
                {
                    // The second part keeps its leading space. The outer trim removes it, giving
                    // "John Smith" rather than " John Smith".
                    name = nameParts[1] + " " + nameParts[0];
                    name = name.Trim();

                    LogWriter.Debug("Switched name parts to [" + name + "]");
                }
            }

            return name;
        }

        /// <summary>
        /// An absent key and an empty cached value both yield "".
        /// </summary>
        public string GetValueFromOtherValue(string otherValueKey)

        {
            if (TrackDataCache.ContainsKey(otherValueKey) &&
                !string.IsNullOrEmpty(TrackDataCache[otherValueKey]))
            {
                return TrackDataCache[otherValueKey];
            }

            return "";
        }

        public string GetValueFromFixedValue(string fixedValue)

        {
            return fixedValue;
        }

        /// <summary>
        /// A JSON string value's ToString includes its quotes, so the quotes are trimmed before
        /// entity decoding. Any throw from the lookup is logged and yields "".
        /// </summary>
        public string GetValueFromJsonRootNode(JsonValue jsonData, string nodeName, string dataTypeName)

        {
            try
            {
                if (jsonData[nodeName] != null)
                {
                    return StringHelper.DecodeHTMLEntities(jsonData[nodeName].ToString().Trim('"').Trim());
                }
            }
            catch (Exception e)
            {
                LogWriter.Error("[" + Name + "] " +
                                ErrorHandler.ExtractExceptionInfo(e,
                                    "Failed extracting value for [" + dataTypeName +
                                    "] from JsonRootNode[" + nodeName + "]"));
            }

            return "";
        }

        /// <summary>
        /// Walks a dotted path. "a.b[2].c" reads key a, then element 2 of array b, then key c, and
        /// a purely numeric segment such as "0" indexes the current array directly.
        /// </summary>
        public string GetValueFromJsonPath(JsonValue jsonData, string path, string dataTypeName)

        {
            JsonValue returnValue = jsonData;

            try
            {
                string[] pathParts = path.Split('.');
                foreach (string nodeName in pathParts)
                {
                    int elementIndex = -1;
                    string elementName = null;

                    if (nodeName.Contains("["))
                    {
                        string[] parts = nodeName.Split('[');
                        elementName = parts[0];
                        // An index that does not parse leaves elementIndex at 0 here, because
                        // TryParse sets its output to 0 on failure.
                        int.TryParse(parts[1].Replace("]", ""), out elementIndex);
                    }
                    else
                    {
                        int intNodeName;
                        if (int.TryParse(nodeName, out intNodeName))
                        {
                            elementIndex = intNodeName;
                        }
                    }

                    if (elementIndex > -1)
                    {
                        if (!string.IsNullOrEmpty(elementName))
                        {
                            if (returnValue != null)
                            {
                                returnValue = returnValue[elementName][elementIndex];
                            }
                        }
                        else
                        {
                            if (returnValue != null)
                            {
                                returnValue = returnValue[elementIndex];
                            }
                        }
                    }
                    else
                    {
                        if (returnValue != null)
                        {
                            returnValue = returnValue[nodeName];
                        }
                    }
                }

                string result = "";

                if (returnValue != null)
                {
                    // Quotes are trimmed so that string values match what the root-node reader
                    // returns.
                    result = returnValue.ToString().Trim('"').Trim();
                }

                return StringHelper.DecodeHTMLEntities(result);
            }
            catch (Exception e)
            {
                LogWriter.Error("[" + Name + "] " +
                                ErrorHandler.ExtractExceptionInfo(e,
                                    "Failed extracting NodeValue for [" + dataTypeName +
                                    "] from XPath[" + path + "]"));

                return "";
            }
        }

        /// <summary>
        /// Collects the inner text of every XPath match, skipping empty ones, and joins them with
        /// commas. This joined text is not entity-decoded, unlike the single-node path.
        /// </summary>
        public string GetValuesFromHtmlNode(HtmlNode htmlNode, string xPath, string dataTypeName)
        {
            try
            {
                if (htmlNode.SelectNodes(xPath) != null)
                {
                    List<string> valuesFound = new List<string>();

                    foreach (HtmlNode valueNode in htmlNode.SelectNodes(xPath))
                    {
                        if (!string.IsNullOrEmpty(valueNode.InnerText))
                        {
                            valuesFound.Add(valueNode.InnerText);
                        }
                    }

                    if (valuesFound.Count > 0)
                    {
                        return string.Join(",", valuesFound.ToArray());
                    }
                }

                // Reached when nothing matched or every match was empty. The first match's decoded
                // text is returned instead.
                if (htmlNode.SelectSingleNode(xPath) != null)
                {
                    return StringHelper.DecodeHTMLEntities(htmlNode.SelectSingleNode(xPath).InnerText);
                }
            }
            catch (Exception e)
            {
                LogWriter.Error("[" + Name + "] " +
                                ErrorHandler.ExtractExceptionInfo(e,
                                    "Failed extracting NodeValue for [" + dataTypeName +
                                    "] from XPath[" + xPath + "]"));
            }

            return "";
        }

        /// <summary>
        /// Only the first node matching the XPath is used. No match gives "".
        /// </summary>
        public string GetValueFromHtmlNode(HtmlNode htmlNode, string xPath, string dataTypeName)
        {
            try
            {
                if (htmlNode.SelectSingleNode(xPath) != null)
                {
                    return StringHelper.DecodeHTMLEntities(htmlNode.SelectSingleNode(xPath).InnerText);
                }
            }
            catch (Exception e)
            {
                LogWriter.Error("[" + Name + "] " +
                                ErrorHandler.ExtractExceptionInfo(e,
                                    "Failed extracting NodeValue for [" + dataTypeName +
                                    "] from XPath[" + xPath + "]"));
            }

            return "";
        }

        /// <summary>
        /// AttributeName may list alternatives such as "data-src|src". They are tried in order on
        /// the first matching node, and the first non-empty value wins.
        /// </summary>
        public string GetValueFromHtmlNodeAttribute(HtmlNode htmlNode, string xPath, string attributeName,
                                                    string dataTypeName)
        {
            List<string> attsToUse = new List<string>();

            if (attributeName.IndexOf("|", StringComparison.Ordinal) > -1)
            {
                attsToUse = attributeName.Split('|').ToList();
            }
            else
            {
                attsToUse.Add(attributeName);
            }

            try
            {
                if (htmlNode.SelectSingleNode(xPath) != null)
                {
                    foreach (string attName in attsToUse)
                    {
                        HtmlAttribute htmlAttribute = htmlNode.SelectSingleNode(xPath).Attributes[attName];

                        if (htmlAttribute != null)
                        {
                            if (!string.IsNullOrEmpty(htmlAttribute.Value))
                            {
                                return StringHelper.DecodeHTMLEntities(htmlAttribute.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Error("[" + Name + "] " +
                                ErrorHandler.ExtractExceptionInfo(e,
                                    "Failed extracting AttributeValue for [" + dataTypeName +
                                    "] from XPath[" + xPath + "] AttName[" + attributeName + "]"));
            }

            return "";
        }

        /// <summary>
        /// Both cart URLs get the affiliate parameter when it is enabled. A null URL stays null.
        /// </summary>
        public string GetViewCartURL()
        {
            return AddAffiliateTag(ViewCartURL);
        }

        public string GetCartLoginURL()
        {
            return AddAffiliateTag(CartLoginURL);
        }

        /// <summary>
        /// Sets the query parameter named AffiliateTag to AffiliateId, replacing any existing
        /// value. When tagging is off or the tag is empty, the URL is returned as given.
        /// </summary>
        public string AddAffiliateTag(string url)
        {
            if (url != null)
            {
                if (UseAffiliateTag && (!string.IsNullOrEmpty(AffiliateTag)))
                {
                    URLStructure urlStructure = Utils.GetStructureFromURL(url);
                    urlStructure.UpdateParameter(AffiliateTag, AffiliateId);
                    return urlStructure.GetUrl();
                }
            }

            return url;
        }

        /// <summary>
        /// True whenever CanUseShoppingCart is set, even without cart URLs, or when both cart URLs
        /// are configured.
        /// </summary>
        public bool CanPurchase()
        {
            return (!string.IsNullOrEmpty(ViewCartURL) && !string.IsNullOrEmpty(AddToCartURL)) ||
                   CanUseShoppingCart;
        }

        /// <summary>
        /// Uses this source's price entry. The loop does not break, so if several entries share the
        /// source, the last one wins. Returns null when there is no entry or no catalogue number.
        /// </summary>
        internal virtual string GetAddTrackToCartURL(DLL_Track track, bool lossless)
        {
            DLL_TrackPrice priceData = null;

            foreach (DLL_TrackPrice dllTrackPrice in track.Prices)
            {
                if (dllTrackPrice.Source.Equals(GetName()))
                {
                    priceData = dllTrackPrice;
                }
            }

            if ((priceData != null) && (!string.IsNullOrEmpty(priceData.CatNumber)))
            {
                // Example: template "...add?item=__CATNO__&f=__FORMAT__" with number 123 and
                // lossless false becomes "...add?item=123&f=mp3".
                string result = AddToCartURL.Replace("__CATNO__", priceData.CatNumber);

                result = ReplaceFormatToken(result, lossless);

                if (AddToCartSuppressAffiliateTag)
                {
                    return result;
                }

                return AddAffiliateTag(result);
            }

            return null;
        }

        /// <summary>
        /// Cart URLs use "wav" or "mp3". Endpoint URLs use ParseTokensIntoURL's own format strings
        /// instead.
        /// </summary>
        internal virtual string ReplaceFormatToken(string url, bool lossless)
        {
            return url.Replace("__FORMAT__", lossless ? "wav" : "mp3");
        }

        /// <summary>
        /// Picks, per track, the last price entry from this source whose format matches the
        /// lossless choice. Tracks without one are skipped, so the list can be shorter than the
        /// input.
        /// </summary>
        internal virtual List<string> GetAddTracksToCartCatNumberList(List<DLL_Track> tracks, bool lossless)
        {
            List<string> catNumbersToAdd = new List<string>();

            foreach (DLL_Track track in tracks)
            {
                DLL_TrackPrice priceData = null;

                foreach (DLL_TrackPrice dllTrackPrice in track.Prices)
                {
                    if (dllTrackPrice.Source.Equals(GetName()))
                    {
                        if (Utils.TrackFormatMatches(dllTrackPrice.Format, lossless, true))
                        {
                            priceData = dllTrackPrice;
                        }
                    }
                }

                if (priceData != null)
                {
                    catNumbersToAdd.Add(priceData.CatNumber);
                }
            }

            return catNumbersToAdd;
        }

        /// <summary>
        /// The base gives no multi-item cart URL, so callers get null here.
        /// </summary>
        internal virtual string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            return null;
        }

        public bool SupportsLosslessFormat()
        {
            if (LosslessChargeType.Equals(APICommon.Common.LosslessChargeType.NotAvailable))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null once the cursor has passed the last genre. The genre lines up with the
        /// current endpoint only when Initialise built exactly one URL per genre.
        /// </summary>
        public string GetCurrentGenre()
        {
            if (ChunkCursor < ActiveGenres.Count)
            {
                return ActiveGenres[ChunkCursor];
            }

            return null;
        }

        /// <summary>
        /// A source that cannot search stays disabled whatever is passed.
        /// </summary>
        public void SetUseWhenSearching(bool useWhenSearching)
        {
            UseWhenSearching = CanSearch ? useWhenSearching : false;
        }

        public bool UseForSearching()
        {
            return CanSearch && UseWhenSearching;
        }

        public void SetUseWhenRecheckingPrices(bool useWhenRecheckingPrices)
        {
            UseWhenRecheckingPrices = CanRecheckPrices ? useWhenRecheckingPrices : false;
        }

        public bool UseForRecheckingPrices()
        {
            return CanRecheckPrices && UseWhenRecheckingPrices;
        }

        /// <summary>
        /// Stores the caller's dictionary itself, so later changes the caller makes to it are seen
        /// by GetUnsupressedGenres.
        /// </summary>
        public void SetSupressedGenres(Dictionary<string, bool> setSupressedGenres)
        {
            SupressedGenres = setSupressedGenres;
            LogWriter.Debug(SupressedGenres.Count + "/" + Genres.Count + " supressed genres set");
        }

        public bool FollowRequired()
        {
            return FollowRequiredForExtraData;
        }

        public string GetName()
        {
            return Name;
        }

        /// <summary>
        /// Example: a domain "D" and value "/t/1" give "D/t/1". Any value not starting with the
        /// domain is prefixed, and empty or null values come back as given.
        /// </summary>
        public string EnsureURLIsComplete(string sURL)
        {
            if (!string.IsNullOrEmpty(sURL))
            {
                if (!BaseDatasourceDomain.Equals(""))
                {
                    if (!(sURL.StartsWith(BaseDatasourceDomain)))
                    {
                        return BaseDatasourceDomain + sURL;
                    }
                }
            }

            return sURL;
        }

        public string EnsureURLIsCompleteFromPerRequest(string sURL)
        {
            if (!string.IsNullOrEmpty(sURL))
            {
                if (!string.IsNullOrEmpty(PerRequestDomain))
                {
                    if (!(sURL.StartsWith(PerRequestDomain)))
                    {
                        return PerRequestDomain + sURL;
                    }
                }
            }

            return sURL;
        }

        /// <summary>
        /// The prefix is URLStructure's base URL of the current page, applied whenever the value
        /// does not start with the full current URL.
        /// </summary>
        public string EnsureURLIsCompleteFromCurrentURL(string sURL)
        {
            if (!string.IsNullOrEmpty(sURL))
            {
                if (!string.IsNullOrEmpty(_currentUrl))
                {
                    if (!(sURL.StartsWith(_currentUrl)))
                    {
                        URLStructure urlStructure = new URLStructure(_currentUrl);
                        return urlStructure.GetBaseUrl() + sURL;
                    }
                }
            }

            return sURL;
        }

        /// <summary>
        /// Rebuilds the endpoints and active genres from Genres, SupressedGenres and
        /// BaseDatasourceURLs, so those must be set first. The cursor is not reset here.
        /// </summary>
        public void Initialise()
        {
            List<string> datasourceUrls = new List<string>();

            ActiveGenres.Clear();

            Dictionary<string, string> unsupressedGenres = GetUnsupressedGenres();
            foreach (KeyValuePair<string, string> unsupressedGenre in unsupressedGenres)
            {
                // Per-genre mode makes one URL per genre per base URL. Two genres with one base
                // URL give two endpoints, in the genres' dictionary order.
                if (UseDifferentURLsPerGenre)
                {
                    foreach (string datasourceURl in BaseDatasourceURLs)
                    {
                        datasourceUrls.Add(datasourceURl.Replace("__GenreString__", unsupressedGenre.Value));
                        LogWriter.Debug("Added datasource URL for genre [" + unsupressedGenre + "]");
                    }
                }

                ActiveGenres.Add(unsupressedGenre.Key);
            }

            // Combined mode makes one URL per base URL, with all unsuppressed genre values joined
            // by commas in place of the token. For values "h" and "t" this gives "h,t".
            if (!UseDifferentURLsPerGenre)
            {
                foreach (string datasourceURl in BaseDatasourceURLs)
                {
                    string datasourceURlToSet = datasourceURl;
                    if (datasourceURlToSet.Contains("__GenreString__"))
                    {
                        var genreToUse = StringHelper.StringListToString(unsupressedGenres.Values.ToList(), ",");
                        LogWriter.Debug("Adding GenreFilterString[" + genreToUse +
                                     "] to Base URL[" + datasourceURlToSet + "]");
                        datasourceURlToSet = datasourceURlToSet.Replace("__GenreString__", genreToUse);
                    }

                    datasourceUrls.Add(datasourceURlToSet);
                    LogWriter.Debug("Not using different URLs per genre so added base datasource URL[" +
                                 datasourceURlToSet + "]");
                }
            }

            SetDatasourceUrls(datasourceUrls.ToArray());

            // Clears any continuation page so the next chunk starts fresh from an endpoint.
            GenreMoreURL = "";
        }

        public Dictionary<string, bool> GetSupressedGenres()
        {
            return SupressedGenres;
        }

        public Dictionary<string, string> GetAllGenres()
        {
            return Genres;
        }

        /// <summary>
        /// Keeps each genre whose key is absent from SupressedGenres or mapped to false, and keeps
        /// the order of Genres.
        /// </summary>
        public Dictionary<string, string> GetUnsupressedGenres()
        {
            Dictionary<string, string> unsupressedGenres = new Dictionary<string, string>();

            foreach (KeyValuePair<string, string> keyValuePair in Genres)
            {
                if ((!SupressedGenres.ContainsKey(keyValuePair.Key)) ||
                    ((SupressedGenres.ContainsKey(keyValuePair.Key) && (!SupressedGenres[keyValuePair.Key]))))
                {
                    unsupressedGenres.Add(keyValuePair.Key, keyValuePair.Value);
                }
            }

            LogWriter.Debug(unsupressedGenres.Count + "/" + Genres.Count + " unsupressed genres returned");
            return unsupressedGenres;
        }

        public bool GenreHasMore()
        {
            if (!string.IsNullOrEmpty(GenreMoreURL))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drops any pending continuation page and moves to the next endpoint. Always returns true.
        /// </summary>
        public bool CancelFetchingFromCurrentGenre()
        {
            GenreMoreURL = null;
            ChunkCursor++;
            return true;
        }

        public string GetLabel()
        {
            return Label;
        }

        public string GetDescription()
        {
            return Description;
        }

        public void SetNameLabelAndDescription(string sNewName, string sNewLabel, string sNewDescription)
        {
            Name = sNewName;
            Label = sNewLabel;
            Description = sNewDescription;
        }

        public void SetDatasourceUrls(string[] newDatasourceUrls)
        {
            DatasourceEndpoints = newDatasourceUrls;
        }

        /// <summary>
        /// DatasourceEndpoints must already be set. AddRange throws ArgumentNullException on null.
        /// </summary>
        public void AddDatasourceUrl(string datasourceUrl)
        {
            List<string> dataSourceURLsNow = new List<string>();
            dataSourceURLsNow.AddRange(DatasourceEndpoints);
            dataSourceURLsNow.Add(datasourceUrl);

            SetDatasourceUrls(dataSourceURLsNow.ToArray());
        }

        /// <summary>
        /// Restarts latest-track fetching from the first endpoint. The endpoints themselves are
        /// kept.
        /// </summary>
        public void ResetCursor()
        {
            ChunkCursor = 0;
            GenreMoreURL = "";
        }

        public string[] DatasourceURLs()
        {
            return DatasourceEndpoints;
        }

        /// <summary>
        /// Returns true only if title (after removing mix text), artist, currency code, a non-negative
        /// price, the preview URL when required, and the more-info URL are all present.
        /// </summary>
        protected bool IsEnoughTrackData(string title, string artist, PriceData priceData, string previewURL,
                                         string moreInfoURL)
        {
            // The mix text is removed first, so a title made only of mix text counts as missing.
            string cleanedTitle = StringHelper.RemoveMixFromTrackName(title).Trim();

            bool dataMissing = false;
            // Failed checks are concatenated without separators, e.g. "TitlePrice", for the
            // warning below.
            string invalidIndicators = "";

            if (cleanedTitle.Equals(""))
            {
                dataMissing = true;
                invalidIndicators += "Title";
            }

            if (string.IsNullOrEmpty(artist))
            {
                dataMissing = true;
                invalidIndicators += "Artist";
            }

            if (string.IsNullOrEmpty(priceData.CurrencyCode))
            {
                dataMissing = true;
                invalidIndicators += "CurrencyCode";
            }

            // A price of 0 passes, so free tracks are accepted. Only negative prices fail.
            if (priceData.Price < 0)
            {
                dataMissing = true;
                invalidIndicators += "Price";
            }

            if (PreviewUrlRequired)
            {
                if (string.IsNullOrEmpty(previewURL))
                {
                    dataMissing = true;
                    invalidIndicators += "PreviewURL";
                }
            }

            // This media check runs even when PreviewUrlRequired is false, unless restrictions are
            // relaxed or a follow-up fetch is needed.
            if (!RelaxPreviewMediaRestrictions && !FollowRequired())
            {
                if (!StringHelper.MediaIsValidPreview(previewURL))
                {
                    dataMissing = true;
                    invalidIndicators += "InvalidMediaInPreviewURL";
                }
            }

            if (string.IsNullOrEmpty(moreInfoURL))
            {
                dataMissing = true;
                invalidIndicators += "MoreInfoURL";
            }

            if (dataMissing)
            {
                LogWriter.Warn("Critical data missing [" + GetName() + "][" + invalidIndicators + "]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Raises the page number held in the named query parameter by one. With maxPage 5, page 3
        /// becomes 4, and page 5 still becomes 6 because the check is "&lt;=". A maxPage of 0 means
        /// no limit, and past the limit the result is null.
        /// </summary>
        protected string BuildNextPageURLUsingParameter(string url, string parameterName, int maxPage)
        {
            string nextPageUrl = null;
            URLStructure nextPageUrlStructure = Utils.GetStructureFromURL(url);
            int nextPageNumber = nextPageUrlStructure.GetCurrentPaginationPage(parameterName);

            if ((maxPage == 0) || (nextPageNumber <= maxPage))
            {
                nextPageUrlStructure.UpdateParameter(parameterName,
                    (nextPageNumber + 1).ToString(CultureInfo.InvariantCulture));
                nextPageUrl = nextPageUrlStructure.GetUrl();
                LogWriter.Debug("Built NextPageURL [" + nextPageUrl + "]");
            }

            return nextPageUrl;
        }

        /// <summary>
        /// __PAGENUMBER__ in the pattern becomes a numeric capture, and the whole matched part is
        /// rewritten with the number plus one. For example, pattern "/page/__PAGENUMBER__" on
        /// ".../page/3" gives ".../page/4". A maxPage of 0 means there is no limit. A URL that
        /// does not match the pattern gives null.
        /// </summary>
        protected string BuildNextPageURLUsingPattern(string url, string pattern, int maxPage)
        {
            string nextPageUrl = null;
            // The pattern is otherwise used as a regular expression, so any regex characters in it
            // keep their regex meaning.
            string regex = pattern.Replace("__PAGENUMBER__", "(\\d+)");
            int currentPageNumber = -1;

            Regex pageRegex = new Regex(regex, RegexOptions.IgnoreCase);
            Match match = pageRegex.Match(url);
            // A URL without the pattern has no page number to raise, so no next URL is built.
            if (match.Success)
            {
                // The last group is taken as the page number, so extra groups written into the
                // pattern come before it.
                CaptureCollection captureCollection = match.Groups[match.Groups.Count - 1].Captures;

                string pageNumberString = captureCollection[0].ToString();
                currentPageNumber = int.Parse(pageNumberString);
            }

            if (match.Success && ((maxPage == 0) || (currentPageNumber <= maxPage)))
            {
                currentPageNumber = currentPageNumber + 1;
                // Regex.Replace rewrites every match in the URL, not only the first.
                nextPageUrl = pageRegex.Replace(url, pattern.Replace("__PAGENUMBER__", currentPageNumber.ToString()));
                LogWriter.Debug("Built NextPageURL [" + nextPageUrl + "]");
            }

            return nextPageUrl;
        }

        /// <summary>
        /// Only the first price is checked. An empty list is never enough data.
        /// </summary>
        protected bool IsEnoughTrackData(string title, string artist, List<PriceData> priceData, string previewURL,
                                         string moreInfoURL)
        {
            return (priceData.Count > 0
                    &&
                    IsEnoughTrackData(title, artist, priceData[0], previewURL,
                        moreInfoURL)
                   );
        }

        /// <summary>
        /// Null once every endpoint has been used.
        /// </summary>
        public string GetCurrentChunkFetchURL()
        {
            if (ChunkCursor < DatasourceEndpoints.Length)
            {
                return DatasourceEndpoints[ChunkCursor];
            }

            return null;
        }

        /// <summary>
        /// RecheckPricesFields is matched as a substring. A setting such as "artist" drops the
        /// title from the search, and an empty setting keeps both fields.
        /// </summary>
        public string BuildTrackSearchURL(DLL_Track oTrackToFind, int page)
        {
            string artist = oTrackToFind.Artist;
            string title = oTrackToFind.Title;

            if ((Configuration != null) && (!string.IsNullOrEmpty(Configuration.RecheckPricesFields)))
            {
                if (!Configuration.RecheckPricesFields.Contains("artist"))
                {
                    artist = null;
                }

                if (!Configuration.RecheckPricesFields.Contains("title"))
                {
                    title = null;
                }
            }

            SearchCriteria searchCriteria = new SearchCriteria(artist, title);

            return BuildTrackSearchURL(searchCriteria, page);
        }

        /// <summary>
        /// Fetches one page of latest tracks and moves the cursor. The cursor must point at a valid
        /// endpoint even when a continuation page is pending, because the endpoint is read first.
        /// </summary>
        public List<DLL_Track> GetTrackDataChunk(DateTime dtFromDate, DateTime dtToDate)
        {
            LogWriter.Debug("GetTrackDataChunk()");

            string url = ParseTokensIntoURL(DatasourceEndpoints[ChunkCursor]);

            // A pending continuation page overrides the endpoint and is consumed, so it is used
            // only once.
            if (!string.IsNullOrEmpty(GenreMoreURL))
            {
                url = GenreMoreURL;
                GenreMoreURL = "";
            }

            if (!DateFormat.Equals(""))
            {
                url = url.Replace("__FromDate__", dtFromDate.ToString(DateFormat));
                url = url.Replace("__ToDate__", dtToDate.ToString(DateFormat));
            }

            // Subclasses can compare release dates against this threshold while extracting.
            TrackReleaseDateStartThreshold = dtFromDate;

            // Fixed cookies are scoped to the configured domain's host with path "/". One failed
            // cookie is logged and skipped.
            if ((Configuration != null) && (Configuration.FixedCookies != null) && (Configuration.FixedCookies.Count > 0))
            {
                CookieContainer cookieContainer = ContentFetcher.GetCookieContainer();
                foreach (KeyValuePair<string, string> fixedCookie in Configuration.FixedCookies)
                {
                    string name = fixedCookie.Key;
                    string value = HttpUtility.UrlEncode(fixedCookie.Value);
                    string domain = new Uri(Configuration.BaseDatasourceDomain).Host;
                    try
                    {
                        cookieContainer.Add(new System.Net.Cookie(name, value, "/", domain));
                    }
                    catch (Exception e)
                    {
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e,
                            String.Format(
                                "Failed adding fixed cookie Name[{0}] Value[{1}] Path[{2}] Domain[{3}]",
                                name, value, "/", domain)
                        ));
                    }
                }
            }

            PreSessionActions();

            bool currencySetOk;

            // The currency is set only for the first endpoint (cursor 0), on the assumption that
            // the session keeps it for the later chunks.
            if (CurrencyNeedsSettingOnSession && (ChunkCursor < 1))
            {
                try
                {
                    SetCurrencyOnSession();
                    currencySetOk = true;
                }
                catch (Exception)
                {
                    currencySetOk = false;
                }
            }
            else
            {
                currencySetOk = true;
            }

            TrackFetchResult trackFetchResult = null;

            if (currencySetOk)
            {
                try
                {
                    trackFetchResult = GetTracksFromURL(url, false, false);
                    LogWriter.Info("Tracks Found [" + trackFetchResult.NoOfTracksFound() + "]");
                }
                catch (Exception e)
                {
                    ErrorsEncountered = true;
                    LogWriter.Error("[" + GetName() + "] URL[" + url + "]" + ErrorHandler.ExtractExceptionInfo(e));
                }

                // More pages with zero raw tracks means the listing gives no further content. This
                // is logged, and the branch below moves on rather than requesting the same empty
                // paging again.
                if ((trackFetchResult != null) && (trackFetchResult.IsAnotherPageToFetch()))
                {
                    if (trackFetchResult.GetNoOfRawTracksFound() == 0)
                    {
                        LogWriter.Error("[" + GetName() +
                                     "] Another page to fetch yet there were no tracks found on this page, next page is [" +
                                     trackFetchResult.GetNextPageUrl() + "]");
                    }
                }

                // Stay on this endpoint with the next page URL. Otherwise advance to the next
                // endpoint, which also happens after a fetch error because the result is then
                // null.
                if (trackFetchResult != null && (trackFetchResult.IsAnotherPageToFetch()) &&
                    (trackFetchResult.GetNoOfRawTracksFound() > 0))
                {
                    GenreMoreURL = EnsureURLIsComplete(trackFetchResult.GetNextPageUrl());
                }
                else
                {
                    GenreMoreURL = "";
                    ChunkCursor++;
                }
            }
            else
            {
                // A failed currency setup pushes the cursor past the end, so ChunksToFetch returns
                // false and the run stops.
                GenreMoreURL = "";
                ChunkCursor = GetTotalDataChunks();
            }

            if (trackFetchResult == null)
            {
                return new List<DLL_Track>();
            }

            return trackFetchResult.GetTracksFound();
        }

        /// <summary>
        /// Builds a price comparable across sources: lossless weighting, then tax, then conversion
        /// to the target currency. Example: 1.00 with Additional weighting 0.5 and a tax rate of 20
        /// gives 1.5 × 1.2 = 1.80.
        /// </summary>
        public double BuildAccuratePrice(DLL_TrackPrice trackPrice, bool lossless, string targetCurrency)
        {
            LogWriter.Debug("BuildAccuratePrice() : Lossless[" + lossless + "]");

            double price = trackPrice.Price;
            LogWriter.Debug("BasePrice[" + price + "]");

            // Weighting applies only when lossless is wanted and the price entry has no format of
            // its own. A price already tied to a format is used as is.
            if (lossless && string.IsNullOrEmpty(trackPrice.Format))
            {
                if (LosslessChargeType != APICommon.Common.LosslessChargeType.NotAvailable)
                {
                    price = AddLosslessWeighting(price, trackPrice.Currency);
                }
                else
                {
                    // A large sentinel returned before tax or conversion, so the source sorts last
                    // when it cannot supply lossless.
                    return 999999;
                }
            }

            double accurateToSalesTaxPrice = AddTax(price, trackPrice.Currency);

            if (!trackPrice.Currency.Equals(targetCurrency))
            {
                accurateToSalesTaxPrice = CurrencyManager.ConvertPriceToCurrency(accurateToSalesTaxPrice,
                    trackPrice.Currency, targetCurrency);
            }

            return accurateToSalesTaxPrice;
        }

        /// <summary>
        /// Gives "Source,&lt;symbol&gt;&lt;price to 2 decimals&gt;", or "Source, Free" when the
        /// price is not above zero.
        /// </summary>
        public string BuildAccuratePriceString(DLL_TrackPrice trackPrice, bool lossless, string targetCurrency)
        {
            double accurateToSalesTaxPrice = BuildAccuratePrice(trackPrice, lossless, targetCurrency);

            return trackPrice.Source + "," + ((accurateToSalesTaxPrice > 0)
                ? CurrencyManager.GetCurrencySymbol(targetCurrency) + accurateToSalesTaxPrice.ToString("F2")
                : " Free");
        }

        /// <summary>
        /// Returns null for any other definition type.
        /// </summary>
        public string GetCurrencyCode()
        {
            switch (CurrencyDefinitionType)
            {
                case APICommon.Common.CurrencyDefinitionTypes.Fixed:
                    return FixedCurrencyCode;
                case APICommon.Common.CurrencyDefinitionTypes.UserDefined:
                    return UserDefinedCurrencyCode;
                case APICommon.Common.CurrencyDefinitionTypes.GeoSensitive:
                    return CurrencyCodeFromGeoLocation(GeoLocationCountryCode);
                default:
                    return null;
            }
        }

        public void SetGeoLocation(string geoLocationCountryCode)
        {
            GeoLocationCountryCode = geoLocationCountryCode;
        }

        /// <summary>
        /// Adds TaxRate as a percentage. With a rate of 20, 10.00 becomes 12.00. A rate of 0 or
        /// below leaves the price unchanged.
        /// </summary>
        public double AddTax(double price, string currencyCode)
        {
            double rateToUse = GetTaxRate(currencyCode);

            if (rateToUse > 0)
            {
                double taxToAdd = price*(rateToUse/100);
                LogWriter.Debug("TaxToAdd[" + taxToAdd + "]");

                double total = price + taxToAdd;
                LogWriter.Debug("AccuratePrice[" + total + "]");
                return total;
            }

            return price;
        }

        /// <summary>
        /// With Full, the base price already covers lossless and is left unchanged. With
        /// Additional, the weighting is added. With Percent, the weighting is a fraction of the
        /// price added. With Fixed, the weighting replaces the price.
        /// </summary>
        public double AddLosslessWeighting(double price, string currencyCode)
        {
            // Full returns the price untouched without even reading the weighting.
            if (!LosslessChargeType.Equals(APICommon.Common.LosslessChargeType.Full))
            {
                double lossless = GetLosslessWeighting(currencyCode, price);

                if (LosslessChargeType.Equals(APICommon.Common.LosslessChargeType.Additional))
                {
                    price += lossless;
                }

                if (LosslessChargeType.Equals(APICommon.Common.LosslessChargeType.Percent))
                {
                    // Example: weighting 0.5 on 2.00 gives 3.00.
                    price += price * lossless;
                }

                if (LosslessChargeType.Equals(APICommon.Common.LosslessChargeType.Fixed))
                {
                    price = lossless;
                }

                if (LosslessChargeType.Equals(APICommon.Common.LosslessChargeType.NotAvailable))
                {
                    // Ridiculous figure to make it sort to the bottom due to sites not offering that format
                    price = 999999;
                }

                LogWriter.Debug("WithLosslessWeighting[" + price + "]");
            }

            return price;
        }

        /// <summary>
        /// Returns the key of the first genre (in dictionary order) whose value appears anywhere in
        /// the text, ignoring case. Substring matching means a short value can match inside a
        /// longer word.
        /// </summary>
        internal virtual string GetGenreNameFromValueContainedInString(string stringToInspect)
        {
            foreach (var genresToMatch in GetAllGenres())
            {
                if (stringToInspect.ToLower().IndexOf(genresToMatch.Value.ToLower(), StringComparison.Ordinal) >
                    -1)
                {
                    return genresToMatch.Key;
                }
            }

            return null;
        }

        /// <summary>
        /// Endpoints ask for "wav" when lossless is preferred and "mp3_192" otherwise.
        /// </summary>
        public virtual string ParseTokensIntoURL(string url)
        {
            string format = "mp3_192";

            if (PreferredFormatIsLossless)
            {
                format = "wav";
            }

            return url.Replace("__FORMAT__", format);
        }

        /// <summary>
        /// Fetches a page and hands it to the subclass parser. A ContentFetchException is rethrown
        /// to the caller. Any other fetch error is logged, flags ErrorsEncountered, and passes
        /// "&lt;error /&gt;" to the parser instead.
        /// </summary>
        public virtual TrackFetchResult GetTracksFromURL(string sourceUrl, bool ignoreGenre, bool isSearch)
        {
            LogWriter.Info("Getting [" + GetName() + "] track data from [" + sourceUrl + "]");

            string responseData;

            try
            {
                if ((Configuration != null) && (Configuration.FetchIsPost))
                {
                    responseData = ContentFetcher.PostContentAsParameters(sourceUrl);
                }
                else
                {
                    responseData = ContentFetcher.GetContent(sourceUrl);
                }
            }
            catch (ContentFetchException cfe)
            {
                LogWriter.Error("[" + GetName() + "] URL[" + sourceUrl + "] " +
                                ErrorHandler.ExtractExceptionInfo(cfe));
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Error("[" + GetName() + "] URL[" + sourceUrl + "] " +
                                ErrorHandler.ExtractExceptionInfo(e));
                ErrorsEncountered = true;
                responseData = "<error />";
            }

            // The fetcher can report a connect error without throwing, so its flag is checked as
            // well.
            if (ContentFetcher.ConnectErrorRaised)
            {
                ErrorsEncountered = true;
            }

            LogWriter.Debug("About to extract track data from response");
            TrackFetchResult trackFetchResult;
            try
            {
                trackFetchResult = ExtractTrackDataFromResponse(sourceUrl, responseData, ignoreGenre, isSearch);
            }
            catch (Exception e)
            {
                LogWriter.Error("[" + GetName() + "] URL[" + sourceUrl + "] " + ErrorHandler.ExtractExceptionInfo(e));
                // A parser throw becomes an empty result with no next page, so callers that page
                // through results stop.
                trackFetchResult = new TrackFetchResult(new List<DLL_Track>(), null, 0);
            }
            LogWriter.Debug(string.Format("Extracted TrackCount[{0}] RawTrackCount[{1}]",
                trackFetchResult.NoOfTracksFound(), trackFetchResult.GetNoOfRawTracksFound()));

            return trackFetchResult;
        }

        public virtual string BuildFindItOnURL(DLL_Track trackToFind)
        {
            return BuildTrackSearchURL(trackToFind, 1);
        }

        public virtual string BuildSeeItOnURL(string url)
        {
            return AddAffiliateTag(url);
        }

        /// <summary>
        /// "__TITLE__" is always replaced, with "" when there is no title. The artist and label
        /// tokens are replaced only when present, so an absent one stays in the URL.
        /// </summary>
        public virtual string BuildTrackSearchURL(SearchCriteria searchCriteria, int page)
        {
            string searchTitle = "";
            if (!string.IsNullOrEmpty(searchCriteria.Title))
            {
                searchTitle = searchCriteria.Title;
                searchTitle = StringHelper.RemoveOriginalMixSuffixFromTrackTitle(searchTitle);
            }

            if (!string.IsNullOrEmpty(BaseSearchURL))
            {
                string url = BaseSearchURL;
                url = url.Replace("__TITLE__", StringHelper.URLEncode(searchTitle)).Trim();

                if (!string.IsNullOrEmpty(searchCriteria.Artist))
                {
                    url = url.Replace("__ARTIST__", StringHelper.URLEncode(searchCriteria.Artist)).Trim();
                }

                if (!string.IsNullOrEmpty(searchCriteria.Label))
                {
                    url = url.Replace("__LABEL__", StringHelper.URLEncode(searchCriteria.Label)).Trim();
                }

                // The loose term joins title, artist and label with single spaces: title "Song"
                // and artist "Band" give "Song Band".
                string looseTerm = "";
                if (!string.IsNullOrEmpty(searchTitle))
                {
                    looseTerm +=
                        searchTitle;
                }

                if (!string.IsNullOrEmpty(searchCriteria.Artist))
                {
                    if (looseTerm.Length > 0)
                    {
                        looseTerm += " ";
                    }

                    looseTerm += searchCriteria.Artist;
                }

                if (!string.IsNullOrEmpty(searchCriteria.Label))
                {
                    if (looseTerm.Length > 0)
                    {
                        looseTerm += " ";
                    }

                    looseTerm += searchCriteria.Label;
                }

                url = url.Replace("__LOOSETERM__", StringHelper.URLEncode(looseTerm)).Trim();

                return AddAffiliateTag(url);
            }

            // A source with no search template yields "".
            return "";
        }

        public virtual string DownloadTrackCoverArt(DLL_Track track, string targetPath)
        {
            return ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, targetPath);
        }

        /// <summary>
        /// The base ignores the currency and uses one rate. Subclasses can vary it per currency.
        /// </summary>
        public virtual double GetTaxRate(string currencyCode)
        {
            return TaxRate;
        }

        /// <summary>
        /// The base ignores both arguments.
        /// </summary>
        public virtual double GetLosslessWeighting(string currencyCode, double basePrice)
        {
            return LosslessWeighting;
        }

        public virtual bool ResolveExtendedTrackData(DLL_Track oTrackToResolve)
        {
            return true;
        }

        /// <summary>
        /// Called before fetching when CurrencyNeedsSettingOnSession is true. A throw here makes
        /// GetTrackDataChunk end the run.
        /// </summary>
        public virtual void SetCurrencyOnSession()
        {
            // Not needed by default
        }

        /// <summary>
        /// Called before every chunk fetch and before each search.
        /// </summary>
        public virtual void PreSessionActions()
        {
            // Not needed by default
        }

        public virtual string CurrencyCodeFromGeoLocation(string geoLocationCountryCode)
        {
            return CurrencyManager.ResolveGeoLocationToCurrency(geoLocationCountryCode);
        }

        /// <summary>
        /// Zero when latest fetching is disabled, which ends the chunk loop at once. Otherwise
        /// DatasourceEndpoints must already be set.
        /// </summary>
        public virtual int GetTotalDataChunks()
        {
            if (!CanGetLatest)
            {
                return 0;
            }

            return DatasourceEndpoints.Length;
        }

        /// <summary>
        /// Also false when every genre is suppressed, even if endpoints remain.
        /// </summary>
        public virtual bool ChunksToFetch()
        {
            LogWriter.Debug("ChunkCursor[" + ChunkCursor + "] TotalChunks[" + GetTotalDataChunks() +
                            "]");

            if (ChunkCursor < GetTotalDataChunks())
            {
                if (GetUnsupressedGenres().Count >
                    0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stops at the first track on any page that matches the target, or after
        /// MaxSearchPagesToFetch pages or a pending stop. A fetch error propagates to the caller,
        /// whereas SearchTrackData logs it and stops searching.
        /// </summary>
        public virtual DLL_Track SearchRecheckPricesTrackData(DLL_Track trackToFind)
        {
            // The setup call here is outside any catch, so a failure in it propagates to the
            // caller.
            bool moreToFind = true;
            int pageCounter = 0;
            string url = BuildTrackSearchURL(trackToFind, 1);

            PreSessionActions();
            if (CurrencyNeedsSettingOnSession)
            {
                SetCurrencyOnSession();
            }

            LogWriter.Debug("Searching trackdata from [" + url + "]..");
            while (moreToFind && (!BackgroundJobManager.StopIsPending()) &&
                   (pageCounter < MaxSearchPagesToFetch))
            {
                TrackFetchResult trackFetchResult;
                try
                {
                    trackFetchResult = GetTracksFromURL(url, IgnoreGenreWhenSearching, true);
                }
                catch (ContentFetchException e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e,
                        GetName() + " Failed extracting tracks from URL during Search"));
                    throw;
                }

                // The next URL is completed against the base domain. The loop continues only while
                // the result reports another page.
                if (trackFetchResult != null)
                {
                    moreToFind = trackFetchResult.IsAnotherPageToFetch();
                    url = EnsureURLIsComplete(trackFetchResult.GetNextPageUrl());
                }

                // Each loop pass counts as a page, whether or not a result came back.
                pageCounter++;
                if (trackFetchResult != null)
                {
                    LogWriter.Debug("Page " + pageCounter + " - " +
                                 trackFetchResult.GetTracksFound().Count +
                                 " tracks found on page");
                    foreach (DLL_Track track in trackFetchResult.GetTracksFound())
                    {
                        if (TrackComparisonManager.CompareStandardTrackWithPlaylistTrack(track, trackToFind))
                        {
                            // Assumes a matched track has at least one price, because it logs the
                            // first one.
                            LogWriter.Info("Track matched Title[" + track.Title + "] Artist[" +
                                        track.Artist +
                                        "] PriceData[" + track.Prices[0].Currency + "][" +
                                        track.Prices[0].Price + "]");

                            return track;
                        }
                    }
                }

                LogWriter.Info("No tracks matched this page");
            }

            LogWriter.Info("No tracks matched at all");
            return null;
        }

        /// <summary>
        /// Collects every loosely matching track across pages up to MaxSearchPagesToFetch. Tracks
        /// that fail the loose match are dropped.
        /// </summary>
        public virtual List<DLL_Track> SearchTrackData(SearchCriteria searchCriteria)
        {
            List<DLL_Track> tracksToReturn = new List<DLL_Track>();
            bool moreToFind = true;
            int pageCounter = 0;
            string url = BuildTrackSearchURL(searchCriteria, 1);

            PreSessionActions();
            if (CurrencyNeedsSettingOnSession)
            {
                SetCurrencyOnSession();
            }

            LogWriter.Debug("Searching trackdata from [" + url + "]..");
            while (moreToFind && (!BackgroundJobManager.StopIsPending()) &&
                   (pageCounter < MaxSearchPagesToFetch))
            {
                TrackFetchResult trackFetchResult = null;
                try
                {
                    trackFetchResult = GetTracksFromURL(url, IgnoreGenreWhenSearching, true);
                }
                catch (ContentFetchException e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e,
                        GetName() + " Failed extracting tracks from URL during Search"));
                    // A fetch failure ends the search but still returns the tracks collected from
                    // earlier pages.
                    break;
                }

                if (trackFetchResult != null)
                {
                    moreToFind = trackFetchResult.IsAnotherPageToFetch();
                    url = EnsureURLIsComplete(trackFetchResult.GetNextPageUrl());
                }

                pageCounter++;
                if (trackFetchResult != null)
                {
                    LogWriter.Debug("Page " + pageCounter + " - " +
                                 trackFetchResult.GetTracksFound().Count +
                                 " tracks found on page");
                    foreach (DLL_Track track in trackFetchResult.GetTracksFound())
                    {
                        if (searchCriteria.LooseMatches(track))
                        {
                            tracksToReturn.Add(track);
                        }
                    }
                }
            }

            LogWriter.Info("[" + tracksToReturn.Count + "] tracks matched");

            return tracksToReturn;
        }

        /// <summary>
        /// The currency code comes from the parsed symbol when there is one. Otherwise this
        /// source's configured code is used. Assumes the parser returns a non-null PriceData.
        /// </summary>
        protected virtual PriceData ConvertRawPriceToCurrency(string rawPrice)
        {
            LogWriter.Debug("Converting PriceString[" + rawPrice + "]..");

            PriceData returnValue = StringHelper.ParsePriceDataFromString(rawPrice);

            if (!string.IsNullOrEmpty(returnValue.CurrencyIndicator))
            {
                returnValue.CurrencyCode = CurrencyManager.GetCurrencyCodeFromSymbol(returnValue.CurrencyIndicator);
            }

            if (string.IsNullOrEmpty(returnValue.CurrencyCode))
            {
                returnValue.CurrencyCode = GetCurrencyCode();
            }

            LogWriter.Debug("Extracted Price[" + returnValue.Price + "] CurrencyIndicator[" +
                         returnValue.CurrencyIndicator + "] CurrencyCode[" + returnValue.CurrencyCode + "]");
            return returnValue;
        }
    }
}
