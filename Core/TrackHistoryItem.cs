using System;

namespace Core
{
    /// <summary>
    /// One stored entry of the track history; TrackKey is TrackComparisonManager.BuildComparisonTrackKey of the track.
    /// </summary>
    public class TrackHistoryItem
    {
        public string TrackKey { get; set; }
        public string Artist { get; set; }
        public string Title { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
