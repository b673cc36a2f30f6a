using System;
using System.Collections.Generic;
using System.Linq;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// How one value is read: its source Type ("Node", "Attribute", "RootNode", "Path", "FixedValue", ...),
    /// its path, and what is done to it afterwards.
    /// </summary>
    [Serializable]
    public class TrackDataItemConfig
    {
        public string Type { get; set; }
        public string DataType { get; set; }
        public string ElementPath { get; set; }
        public string AttributeName { get; set; }
        public bool MultiValue { get; set; }
        public string Mask { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public bool AddAffiliateTag { get; set; }
        public bool SwitchCommaSeparatedNameParts { get; set; }
        public bool DecodeHtmlEntities { get; set; }
        public List<PostProcess> PostProcessing { get; set; }
        public bool CompleteAsUrl { get; set; }
        public bool CompleteAsPerRequestUrl { get; set; }
        public bool CompleteAsCurrentPageUrl { get; set; }
        public string FallbackValue { get; set; }
        public bool UseParentAlbumItemSource { get; set; }
        public string DateFormat { get; set; }
        public string StopMatch { get; set; }
        public TrackDataItemConfig PostScrapeAction { get; set; }
        public TrackDataItemConfig DelayedScrape { get; set; }

        public TrackDataItemConfig()
        {
            Type = "";
        }

        /// <summary>
        /// True when the value comes from a page this item fetches itself.
        /// </summary>
        public bool GetsValueFromUrlRequest()
        {
            return "PerRequestURL".Equals(Type) ||
                   (PostProcessing != null && PostProcessing.Any(p => "get-from-url".Equals(p.Type)));
        }
    }
}
