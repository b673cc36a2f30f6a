using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// Gives the statistics window the playlist figures of the running application.
    /// </summary>
    public static class StatsHelper
    {
        private static ApplicationLogic _appLogic;

        public static void SetAppLogic(ApplicationLogic appLogic)
        {
            _appLogic = appLogic;
        }

        /// <summary>
        /// Playlist counts by section title ("Stores", "Release dates", "Genres", "Labels",
        /// "Artists"), each a list of name and track count; empty before the application has started.
        /// </summary>
        public static Dictionary<string, List<KeyValuePair<string, int>>> GetPlaylistStats()
        {
            var stats = new Dictionary<string, List<KeyValuePair<string, int>>>();
            if (_appLogic == null)
            {
                return stats;
            }
            stats.Add("Stores", _appLogic.GetPlaylistSourcesCounts());
            stats.Add("Release dates", _appLogic.GetPlaylistDateCounts());
            stats.Add("Genres", _appLogic.GetPlaylistGenreCounts());
            stats.Add("Labels", _appLogic.GetPlaylistLabelCounts());
            stats.Add("Artists", _appLogic.GetPlaylistArtistCounts());
            return stats;
        }
    }
}
