using APICommon.Common;

namespace Core
{
    /// <summary>
    /// A "Find it on" web search for a track: the query template with the track's artist and title
    /// filled in, URL-encoded and appended to the base URL.
    /// </summary>
    public class CustomFindItOnLink
    {
        private const string ArtistToken = "__ARTIST__";
        private const string TitleToken = "__TITLE__";

        private readonly string _baseUrl;
        private readonly string _queryTemplate;

        public CustomFindItOnLink(string label, string baseUrl, string queryTemplate)
        {
            Label = label;
            _baseUrl = baseUrl;
            _queryTemplate = queryTemplate;
        }

        public string Label { get; private set; }

        public string GetURL(DLL_Track track)
        {
            string query = _queryTemplate.Replace(ArtistToken, track.Artist).Replace(TitleToken, track.Title);
            return _baseUrl + StringHelper.URLEncode(query.Trim());
        }
    }
}
