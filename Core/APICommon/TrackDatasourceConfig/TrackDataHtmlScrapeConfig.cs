/*
 * One store's map of where track values sit on a page: first the row selection, paging and stop
 * markers, then one TrackDataItemConfig for each value read from a row.
 */
using System;
using System.Collections.Generic;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// Where each track value is found on a page: the rows, then one item per value.
    /// </summary>
    [Serializable]
    public class TrackDataHtmlScrapeConfig
    {
        /// <summary>
        /// A plain XPath string, unlike RootTracksPath, which is a full item config.
        /// </summary>
        public string RootTracksElementXPath { get; set; }
        public TrackDataItemConfig RootTracksPath { get; set; }
        public TrackDataItemConfig NextPageUrl { get; set; }
        /// <summary>
        /// No constructor sets this list, so it stays null until it is assigned.
        /// </summary>
        public List<TrackDataItemConfig> StopMarkers { get; set; }

        public TrackDataItemConfig VariousArtistsIdentifier { get; set; }
        public TrackDataItemConfig Title { get; set; }
        public TrackDataItemConfig MixName { get; set; }
        public TrackDataItemConfig MoreInfoUrl { get; set; }
        public TrackDataItemConfig Artist { get; set; }
        public TrackDataItemConfig Remixer { get; set; }
        public TrackDataItemConfig PublishingLabel { get; set; }
        public TrackDataItemConfig Genres { get; set; }
        public TrackDataItemConfig ReleaseDate { get; set; }
        public TrackDataItemConfig CatalogueNumber { get; set; }
        public TrackDataItemConfig PreviewUrl { get; set; }
        public TrackDataItemConfig Price { get; set; }
        public TrackDataItemConfig CoverUrl { get; set; }
    }
}
