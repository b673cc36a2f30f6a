using System;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// For album based stores: where the albums of a listing or search page are, and how each
    /// album's track page is reached.
    /// </summary>
    [Serializable]
    public class TrackDataAlbumScrapeConfig
    {
        public TrackDataItemConfig RootAlbumsJsonBlob { get; set; }
        public TrackDataItemConfig RootAlbumsArrayPath { get; set; }
        public TrackDataItemConfig RootAlbumsNextPageUrl { get; set; }
        public TrackDataItemConfig AlbumBasedTrackInfoUrl { get; set; }
        public TrackDataItemConfig SearchRootAlbumsJsonBlob { get; set; }
        public TrackDataItemConfig SearchRootAlbumsArrayPath { get; set; }
        public TrackDataItemConfig SearchRootAlbumsNextPageUrl { get; set; }
        public TrackDataItemConfig SearchAlbumBasedTrackInfoUrl { get; set; }
    }
}
