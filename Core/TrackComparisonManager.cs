using System.Text.RegularExpressions;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// Brings tracks read from different stores into one form and decides when two of them are the
    /// same track, so that a track listed by several stores is held once with all its prices.
    /// </summary>
    public static class TrackComparisonManager
    {
        /// <summary>
        /// Tidies the text fields of a freshly scraped track in place (whitespace, bracket style of
        /// the mix part) and returns it.
        /// </summary>
        public static DLL_Track TransformRawTrackToStandardFormat(DLL_Track rawTrack)
        {
            rawTrack.Title = StandardiseTitle(rawTrack.Title);
            rawTrack.Artist = StringHelper.CollapseWhitespace(rawTrack.Artist);
            rawTrack.Remixer = StringHelper.CollapseWhitespace(rawTrack.Remixer);
            rawTrack.PublishingLabel = StringHelper.CollapseWhitespace(rawTrack.PublishingLabel);
            for (int i = 0; i < rawTrack.Genres.Count; i++)
            {
                rawTrack.Genres[i] = StringHelper.CollapseWhitespace(rawTrack.Genres[i]);
            }
            return rawTrack;
        }

        /// <summary>
        /// Key that is equal for the same track from any store: artist and title ignoring case,
        /// spacing, punctuation and an "(Original Mix)" suffix.
        /// </summary>
        public static string BuildComparisonTrackKey(DLL_Track track)
        {
            return StringHelper.LooseForm(track.Artist) + "|" +
                   StringHelper.LooseForm(StringHelper.RemoveOriginalMixSuffixFromTrackTitle(track.Title));
        }

        public static bool CompareStandardTrackWithPlaylistTrack(DLL_Track candidateTrack, DLL_Track listTrack)
        {
            if (candidateTrack == null || listTrack == null)
            {
                return false;
            }
            return BuildComparisonTrackKey(candidateTrack).Equals(BuildComparisonTrackKey(listTrack));
        }

        /// <summary>
        /// "Song [Dub Mix]" and "Song  (Dub Mix) " both become "Song (Dub Mix)".
        /// </summary>
        private static string StandardiseTitle(string title)
        {
            string result = StringHelper.CollapseWhitespace(title);
            result = Regex.Replace(result, @"\[([^\[\]]*)\]", "($1)");
            result = Regex.Replace(result, @"\(\s*", "(");
            result = Regex.Replace(result, @"\s*\)", ")");
            result = Regex.Replace(result, @"(\S)\(", "$1 (");
            return result;
        }
    }
}
