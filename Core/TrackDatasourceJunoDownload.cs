using APICommon.TrackDatasourceConfig;

namespace Core
{
    /// <summary>
    /// Juno Download (tracks and stems), scraped from its configuration. Its cart takes the
    /// configured sale format names ("mp3_192", "wav").
    /// </summary>
    public class TrackDatasourceJunoDownload : TrackDatasourceHtml
    {
        internal TrackDatasourceJunoDownload(TrackDatasourceConfig configuration) : base(configuration)
        {
        }

        internal override string ReplaceFormatToken(string url, bool lossless)
        {
            return url.Replace("__FORMAT__", lossless ? Configuration.LosslessFormatKey : Configuration.LossyFormatKey);
        }
    }
}
