/*
 * Immutable holder for one fetched page: the tracks kept, the next page URL, a raw track count and
 * an older-track flag. The raw count is forced to be at least the number of tracks kept.
 */
using System.Collections.Generic;
using APICommon.Common;

namespace Core
{

    public class TrackFetchResult
    {

        /// <summary>
        /// The initializer is replaced by the list passed to either constructor, and that list is
        /// stored by reference, not copied.
        /// </summary>
        readonly List<DLL_Track> _tracksFound = new List<DLL_Track>();
        readonly string _nextPageUrl;
        readonly int _rawTracksFound;
        readonly bool _olderTrackFound;

        public TrackFetchResult(List<DLL_Track> setTracksFound, string setNextPageUrl, int noOfRawTracksFound)
        {
            _tracksFound = setTracksFound;
            _nextPageUrl = setNextPageUrl;            
            // The larger of the two counts wins. For example 5 tracks with a raw count of 3 gives
            // 5, and 2 tracks with a raw count of 7 gives 7.
            _rawTracksFound = (_tracksFound.Count > noOfRawTracksFound) ? _tracksFound.Count : noOfRawTracksFound;
        }

        public TrackFetchResult(List<DLL_Track> setTracksFound, string setNextPageUrl, int noOfRawTracksFound, bool olderTrackFound)
        {
            _tracksFound = setTracksFound;
            _nextPageUrl = setNextPageUrl;
            // Only this overload sets the flag; the other leaves it false.
            _olderTrackFound = olderTrackFound;
            _rawTracksFound = (_tracksFound.Count > noOfRawTracksFound) ? _tracksFound.Count : noOfRawTracksFound;
        }

        public List<DLL_Track> GetTracksFound()
        {
            // Returns the stored list itself, so changes made by a caller are visible through this
            // result.
            return _tracksFound;
        }

        public bool OlderTrackFound()
        {
            return _olderTrackFound;
        }

        public bool IsAnotherPageToFetch()
        {
            // Both null and empty URLs mean there is no further page.
            if (_nextPageUrl != null && !_nextPageUrl.Equals(""))
            {
                return true;
            }

            return false;
        }

        public string GetNextPageUrl()
        {
            return _nextPageUrl;
        }

        public int NoOfTracksFound()
        {
            return _tracksFound.Count;
        }

        public int GetNoOfRawTracksFound()
        {
            return _rawTracksFound;
        }
    }
}
