using System;
using System.Collections.Generic;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Keeps the track filters: include (follow) filters pick the tracks wanted when getting followed tracks, exclude filters keep
    /// unwanted tracks out. A filter tests one field of a track (artist, remixer, label, genre) against its value, either
    /// "contains" or "is only" (the field is the value and nothing else). Filters are stored through the DataAccessManager.
    /// </summary>
    public class FilterManager
    {
        public delegate void FilterStartEventHandler(int totalTrackCount);

        public delegate void FilterProgressEventHandler(int progressValue);

        public delegate void FilterFinishedEventHandler();

        public event FilterStartEventHandler FilterStartEvent;
        public event FilterProgressEventHandler FilterProgressEvent;
        public event FilterFinishedEventHandler FilterFinishedEvent;

        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataAccessManager _dataAccessManager;
        private readonly object _filterLock = new object();
        private List<DLL_Filter> _filters = new List<DLL_Filter>();

        public FilterManager(DataAccessManager setDataAccessManager)
        {
            _dataAccessManager = setDataAccessManager;
            ReloadFilters();
        }

        /// <summary>
        /// Replace the filters in memory with those in storage
        /// </summary>
        public void ReloadFilters()
        {
            var loaded = _dataAccessManager.LoadFilters() ?? new List<DLL_Filter>();
            lock (_filterLock)
            {
                _filters = new List<DLL_Filter>(loaded);
            }
            LogWriter.Debug("Loaded [" + loaded.Count + "] filters");
        }

        /// <summary>
        /// Write all filters to storage
        /// </summary>
        public void Persist()
        {
            _dataAccessManager.SaveFilters(GetFilters());
        }

        public List<DLL_Filter> GetFilters()
        {
            lock (_filterLock)
            {
                return new List<DLL_Filter>(_filters);
            }
        }

        public bool HasIncludeFilters()
        {
            lock (_filterLock)
            {
                return _filters.Exists(IsIncludeFilter);
            }
        }

        /// <summary>
        /// Add a filter; a filter on the same field and value is replaced by it
        /// </summary>
        public void AddFilter(DLL_Filter filterToAdd, bool persist)
        {
            lock (_filterLock)
            {
                PutFilter(filterToAdd);
            }
            if (persist)
            {
                Persist();
            }
        }

        public void AddFilters(List<DLL_Filter> filtersToAdd, bool persist)
        {
            lock (_filterLock)
            {
                foreach (var filter in filtersToAdd)
                {
                    PutFilter(filter);
                }
            }
            if (persist)
            {
                Persist();
            }
        }

        /// <summary>
        /// Change the mode and match of the filters with the same field and value
        /// </summary>
        public void UpdateFilters(List<DLL_Filter> filtersToUpdate, bool persist)
        {
            AddFilters(filtersToUpdate, persist);
        }

        public void RemoveFilters(List<DLL_Filter> filtersToRemove, bool persist)
        {
            lock (_filterLock)
            {
                foreach (var filter in filtersToRemove)
                {
                    _filters.RemoveAll(f => IsSameFilter(f, filter));
                }
            }
            if (persist)
            {
                Persist();
            }
        }

        /// <summary>
        /// Remove every filter
        /// </summary>
        public void RemoveFilters(bool persist)
        {
            lock (_filterLock)
            {
                _filters.Clear();
            }
            if (persist)
            {
                Persist();
            }
        }

        private void PutFilter(DLL_Filter filter)
        {
            var existing = _filters.FindIndex(f => IsSameFilter(f, filter));
            if (existing >= 0)
            {
                _filters[existing] = filter;
            }
            else
            {
                _filters.Add(filter);
            }
        }

        private static bool IsSameFilter(DLL_Filter a, DLL_Filter b)
        {
            return string.Equals(a.Key, b.Key, StringComparison.OrdinalIgnoreCase) && string.Equals(a.Value, b.Value, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsIncludeFilter(DLL_Filter filter)
        {
            return string.Equals(filter.Mode, "include", StringComparison.OrdinalIgnoreCase) || string.Equals(filter.Mode, "follow", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Include mode keeps only the tracks that match an include filter; exclude mode drops the tracks that match an exclude filter
        /// </summary>
        public List<DLL_Track> FilterTracks(List<DLL_Track> tracks, FilterMode filterMode)
        {
            var result = new List<DLL_Track>();
            if (tracks == null || tracks.Count == 0)
            {
                return result;
            }
            var include = filterMode == FilterMode.Include;
            var filters = GetFilters().FindAll(f => IsIncludeFilter(f) == include);
            if (filters.Count == 0)
            {
                // Nothing is followed, so nothing passes in include mode; nothing is excluded in exclude mode.
                if (!include)
                {
                    result.AddRange(tracks);
                }
                return result;
            }

            RaiseFilterStartEvent(tracks.Count);
            for (var i = 0; i < tracks.Count; i++)
            {
                var track = tracks[i];
                var matched = filters.Exists(f => TrackMatchesFilter(track, f));
                if (matched == include)
                {
                    result.Add(track);
                }
                else if (LogWriter.IsDebugEnabled)
                {
                    LogWriter.Debug("Filtered out Artist[" + track.Artist + "] Title[" + track.Title + "] Mode[" + filterMode + "]");
                }
                RaiseFilterProgressEvent(i + 1);
            }
            RaiseFilterFinishedEvent();
            LogWriter.Debug("Filtered [" + tracks.Count + "] tracks Mode[" + filterMode + "] Passed[" + result.Count + "]");
            return result;
        }

        /// <summary>
        /// True if the track stays with this filter in force: it matches an include filter, or does not match an exclude filter
        /// </summary>
        public bool TrackPassesThroughFilter(DLL_Track track, DLL_Filter filter)
        {
            return TrackMatchesFilter(track, filter) == IsIncludeFilter(filter);
        }

        /// <summary>
        /// How many of the tracks the filter matches
        /// </summary>
        public static int TestFilter(DLL_Filter filter, List<DLL_Track> tracks)
        {
            var count = 0;
            if (tracks != null)
            {
                foreach (var track in tracks.ToArray())
                {
                    if (TrackMatchesFilter(track, filter))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        private static bool TrackMatchesFilter(DLL_Track track, DLL_Filter filter)
        {
            if (track == null || filter == null || string.IsNullOrWhiteSpace(filter.Value) || filter.Key == null)
            {
                return false;
            }
            switch (filter.Key.ToLowerInvariant())
            {
                case "artist":
                    return FieldMatches(track.Artist, filter);
                case "remixer":
                    return FieldMatches(track.Remixer, filter);
                case "label":
                    return FieldMatches(track.PublishingLabel, filter);
                case "genre":
                    if (track.Genres == null || track.Genres.Count == 0)
                    {
                        return false;
                    }
                    if (IsOnlyMatch(filter))
                    {
                        return track.Genres.TrueForAll(g => FieldMatches(g, filter));
                    }
                    return track.Genres.Exists(g => FieldMatches(g, filter));
                default:
                    LogWriter.Warn("Unknown filter field [" + filter.Key + "]");
                    return false;
            }
        }

        private static bool IsOnlyMatch(DLL_Filter filter)
        {
            return !string.Equals(filter.Match, "contains", StringComparison.OrdinalIgnoreCase);
        }

        private static bool FieldMatches(string fieldValue, DLL_Filter filter)
        {
            if (string.IsNullOrEmpty(fieldValue))
            {
                return false;
            }
            if (IsOnlyMatch(filter))
            {
                return string.Equals(fieldValue.Trim(), filter.Value.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            return fieldValue.IndexOf(filter.Value.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void RaiseFilterStartEvent(int totalTrackCount)
        {
            var handler = FilterStartEvent;
            if (handler != null)
            {
                handler(totalTrackCount);
            }
        }

        private void RaiseFilterProgressEvent(int progressValue)
        {
            var handler = FilterProgressEvent;
            if (handler != null)
            {
                handler(progressValue);
            }
        }

        private void RaiseFilterFinishedEvent()
        {
            var handler = FilterFinishedEvent;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
