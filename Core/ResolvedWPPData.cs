using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// One What People Play release as read from its track list XML.
    /// </summary>
    public class ResolvedWPPData
    {
        public string CoverUrl { get; private set; }
        public List<WPPTrack> Tracks { get; private set; }

        public ResolvedWPPData(string coverUrl)
        {
            CoverUrl = coverUrl;
            Tracks = new List<WPPTrack>();
        }
    }

    /// <summary>
    /// One track of a What People Play release: the attribute values of its XML element.
    /// </summary>
    public class WPPTrack
    {
        public string productId;
        public string artist;
        public string title;
        public string price;
        public string mp3Sample;
    }
}
