namespace Core
{
    /// <summary>
    /// The tag values written into an audio file by Tagging; CoverArt is the path of a local image file
    /// </summary>
    public class TrackTAGS
    {
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Year { get; set; }
        public string Label { get; set; }
        public string Remixer { get; set; }
        public string Genre { get; set; }
        public string CoverArt { get; set; }
        public string CoverArt_MIME { get; set; }
    }
}
