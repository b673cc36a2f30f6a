/*
 * Holds the settings for one datasource and is read from and written to XML with XmlSerializer.
 * The constructor fills in defaults, and XmlSerializer then overwrites only the members present in
 * the XML. The two enum members are hidden from the serializer and travel instead as string
 * properties, which parse names case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using APICommon.Common;
using Core.TrackDatasourceConfiguration;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// Everything a configured datasource needs: its addresses, genres, scrape rules, prices and cart.
    /// Stored as XML, so every member is public and settable. The defaults are the ones a datasource
    /// field starts with, so a configuration that leaves a member unset keeps the store fetching.
    /// </summary>
    [Serializable]
    public class TrackDatasourceConfig
    {
        public long ConfigurationVersion { get; set; }
        public string CodeVersionRequired { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Together with BaseDatasourceURLs, this is one of the only two collections the
        /// constructor creates. FixedCookies, AvailableFormats and AddToCartCustomHeaders stay null
        /// unless the configuration supplies them, so callers must check those for null.
        /// </summary>
        public SerializableDictionary<string, string> AvailableGenres { get; set; }
        public List<string> BaseDatasourceURLs { get; set; }
        public string BaseSearchURL { get; set; }
        public string BaseDatasourceDomain { get; set; }
        public bool IgnoreGenreWhenSearching { get; set; }
        public bool RelaxPreviewMediaRestrictions { get; set; }
        public string DateFormat { get; set; }
        public string UserAgent { get; set; }
        public bool UseDifferentURLsPerGenre { get; set; }
        public bool FetchIsPost { get; set; }
        public string FetchUrlQueryParameters { get; set; }
        public SerializableDictionary<string, string> FixedCookies { get; set; }

        public double TaxRate { get; set; }
        public double LosslessWeighting { get; set; }
        /// <summary>
        /// The serializer skips the enum value itself. It is written and read only through
        /// LosslessChargeTypeName, so code that sets this property directly changes what gets
        /// saved.
        /// </summary>
        [XmlIgnore]
        public LosslessChargeType LosslessChargeType { get; set; }
        public bool CurrencyNeedsSettingOnSession { get; set; }
        /// <summary>
        /// Like LosslessChargeType, this is carried in XML only by CurrencyDefinitionTypeName.
        /// </summary>
        [XmlIgnore]
        public CurrencyDefinitionTypes CurrencyDefinitionType { get; set; }
        public string FixedCurrencyCode { get; set; }
        public List<ValidMusicFormat> AvailableFormats { get; set; }
        public string LossyFormatKey { get; set; }
        public string LosslessFormatKey { get; set; }
        public string LossyStemFormatKey { get; set; }
        public string LosslessStemFormatKey { get; set; }

        public bool CanSearch { get; set; }
        public bool CanRecheckPrices { get; set; }
        public bool CanGetLatest { get; set; }
        public bool FindFriendly { get; set; }
        public bool CanUseShoppingCart { get; set; }
        public int MaxSearchPagesToFetch { get; set; }
        public string RecheckPricesFields { get; set; }

        public bool CartRequiresLogin { get; set; }
        public bool CartIsMultiItemCapable { get; set; }
        public bool AddToCartIsPost { get; set; }
        public bool AddToCartInBrowser { get; set; }
        public bool SupressStampingViewCartURL { get; set; }
        public bool AddToCartSuppressAffiliateTag { get; set; }
        public string CartLoggedInString { get; set; }
        public string CartLoginURL { get; set; }
        public string ViewCartURL { get; set; }
        public string AddToCartURL { get; set; }
        public string CartPostContentType { get; set; }
        public string AddToCartClientAccepts { get; set; }
        public string AddToCartReferer { get; set; }
        public List<string> AddToCartCustomHeaders { get; set; }
        public string AffiliateId { get; set; }
        public string AffiliateTag { get; set; }
        public bool UseAffiliateTag { get; set; }

        /// <summary>
        /// HtmlScrapeConfig starts as an empty object. DrillDownScrapeConfig, DrillDownMatchSource
        /// and AlbumScrapeConfig start as null, so a configuration without them leaves them null.
        /// </summary>
        public TrackDataHtmlScrapeConfig HtmlScrapeConfig { get; set; }
        public TrackDataHtmlScrapeConfig DrillDownScrapeConfig { get; set; }
        public TrackDataItemConfig DrillDownMatchSource { get; set; }
        public string DrillDownMatchValue { get; set; }
        public TrackDataAlbumScrapeConfig AlbumScrapeConfig { get; set; }
        public bool IsAlbumBased { get; set; }
        public bool ContinueWhenNoRawTracksFound { get; set; }
        public bool GetGenreFromCurrent { get; set; }
        public bool ValidateGenres { get; set; }
        public string FallbackGenre { get; set; }
        public bool StopWhenReleaseDateInFuture { get; set; }
        public bool StopWhenOlderTrackFound { get; set; }

        public bool TimeSensitivePreviews { get; set; }
        public string PreviewDomain { get; set; }
        public long MaxPreviewBytes { get; set; }

        /// <summary>
        /// The enums are stored by name, since several of their names share one value.
        /// </summary>
        [XmlElement("LosslessChargeType")]
        public string LosslessChargeTypeName
        {
            // When several enum names share one value, ToString returns just one of them. A round
            // trip therefore keeps the value but may write a different name than was read.
            get { return LosslessChargeType.ToString(); }
            // Parsing ignores case, so "none" and "None" give the same member. A numeric string is
            // also accepted. A null or unknown name throws, and during deserialization that
            // failure aborts reading the whole configuration.
            set { LosslessChargeType = (LosslessChargeType)Enum.Parse(typeof(LosslessChargeType), value, true); }
        }

        [XmlElement("CurrencyDefinitionType")]
        public string CurrencyDefinitionTypeName
        {
            get { return CurrencyDefinitionType.ToString(); }
            // Follows the same parsing rules as LosslessChargeTypeName, with the same result for
            // unknown names.
            set { CurrencyDefinitionType = (CurrencyDefinitionTypes)Enum.Parse(typeof(CurrencyDefinitionTypes), value, true); }
        }

        /// <summary>
        /// XmlSerializer calls this parameterless constructor before reading elements. So every
        /// value set here is the one a datasource keeps when its XML omits that member.
        /// </summary>
        public TrackDatasourceConfig()
        {
            Name = "";
            Label = "";
            Description = "";
            AvailableGenres = new SerializableDictionary<string, string>();
            BaseDatasourceURLs = new List<string>();
            BaseSearchURL = "";
            BaseDatasourceDomain = "";
            DateFormat = "";
            // Per-genre URLs are on by default and must be switched off explicitly for datasources
            // that use one URL for all genres.
            UseDifferentURLsPerGenre = true;
            TaxRate = 20;
            LosslessWeighting = 1;
            LossyFormatKey = "320 MP3";
            LosslessFormatKey = "WAV";
            LossyStemFormatKey = "stem-lossy";
            LosslessStemFormatKey = "stem-lossless";
            // All five capability flags start true. A datasource supports search, price recheck,
            // latest tracks, find-friendly and the cart unless its configuration turns each one
            // off.
            CanSearch = true;
            CanRecheckPrices = true;
            CanGetLatest = true;
            FindFriendly = true;
            CanUseShoppingCart = true;
            // Limits a search to at most 15 result pages unless the configuration sets another
            // number.
            MaxSearchPagesToFetch = 15;
            CartPostContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            HtmlScrapeConfig = new TrackDataHtmlScrapeConfig();
        }
    }
}
