/*
 * Keeps the list of track datasources and runs a get-latest pass across them, one page (chunk) at
 * a time. The constructor loads stored last fetch times and user settings, then sets the geo
 * location on every datasource. ResetAllCursors starts a run. ChunksToFetch and GetNextChunk are
 * then called in turn until nothing is left, and the cursor only moves forward through the
 * datasources that can get latest. When a datasource finishes without errors, its fetch time is
 * saved. The price, link, cover and preview methods look up the datasource by the name stored on a
 * price, source or marked URL, and fall back when that name is not registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// The registry of datasources and the driver of get-latest: it walks every datasource's chunks
    /// (genre pages) in turn, keeps each datasource's last fetch time, applies the user's datasource
    /// settings and suppressed genres, and answers price, link and preview questions by datasource.
    /// </summary>
    public class DatasourceManager
    {
        /// <summary>
        /// Shared by every instance; used for initialise failures, failed preview resolving, and
        /// the chunk fetch log line.
        /// </summary>
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Prefix of a preview URL in the form "needsresolving:&lt;datasource name&gt;|&lt;raw
        /// url&gt;", built by FormatUrlAsNeedsResolving.
        /// </summary>
        private const string NeedsResolvingMarker = "needsresolving:";
        /// <summary>
        /// Prefix of a preview URL that is played without the prefix but needs the store session;
        /// see GetSessionPreviewUrl.
        /// </summary>
        private const string NeedsSessionMarker = "needssession:";
        /// <summary>
        /// These two keys are used in both directions: written by GetDatasourceSettings and read
        /// back in ApplyDatasourceUserSettings. Renaming one makes saved values stop applying.
        /// </summary>
        private const string UseWhenSearchingKey = "UseWhenSearching";
        private const string UseWhenRecheckingPricesKey = "UseWhenRecheckingPrices";

        private readonly List<TrackDatasource> _datasources;
        private readonly DataAccessManager _dataAccessManager;
        private readonly DLL_Settings _appSettings;
        /// <summary>
        /// Datasource name -&gt; start time of the last run that fetched every chunk of it without
        /// error. Replaced, not merged, by ReloadLastFetchTimes.
        /// </summary>
        private SerializableDictionary<string, DateTime> _lastFetchTimes = new SerializableDictionary<string, DateTime>();
        /// <summary>
        /// Days fetched back from today when a datasource has no entry in _lastFetchTimes and
        /// GetNextChunk is given a negative daysFrom.
        /// </summary>
        private int _defaultFetchDays;
        /// <summary>
        /// Index into the list from GetRegisteredDatasourcesForGetLatest, not into _datasources.
        /// Between ResetAllCursors calls it only moves forward.
        /// </summary>
        private int _datasourceCursor;
        /// <summary>
        /// Set by every GetNextChunk call, and null once no datasource has chunks left.
        /// GenreHasMore and the other current-datasource methods read it.
        /// </summary>
        private TrackDatasource _currentDatasource;
        /// <summary>
        /// Set at construction and by ResetAllCursors. It is the time stored as a finished
        /// datasource's last fetch.
        /// </summary>
        private DateTime _fetchRunStarted = DateTime.Now;
        /// <summary>
        /// Names of datasources that had an error on any chunk in this run. A name stays in the set
        /// until ResetAllCursors, even if later chunks succeed.
        /// </summary>
        private readonly HashSet<string> _datasourcesWithErrors = new HashSet<string>();

        public DatasourceManager(List<TrackDatasource> datasources, DataAccessManager dataAccessManager, DLL_Settings appSettings)
        {
            // A null list becomes empty, so every loop and query below runs without a null check.
            _datasources = datasources ?? new List<TrackDatasource>();
            _dataAccessManager = dataAccessManager;
            _appSettings = appSettings;
            // TotalDays is truncated by the cast, so a 7.5-day timespan gives 7. Without settings
            // the default is 7.
            _defaultFetchDays = (appSettings != null) ? (int)appSettings.DefaultFetchTimespan.TotalDays : 7;

            // Fetch times are loaded first. Applying settings then calls Initialise on every
            // datasource, and the geo location is set last, after initialisation.
            ReloadLastFetchTimes();
            ReloadDatasourceSettings();
            if (appSettings != null)
            {
                SetGeoLocationOnDatasources(appSettings.GeoLocationCountryCode);
            }
        }

        #region Registry

        public List<TrackDatasource> GetAllRegisteredDatasources()
        {
            // A new list, so a caller that adds or removes items does not change the registry. The
            // datasource objects are still shared.
            return new List<TrackDatasource>(_datasources);
        }

        public List<TrackDatasource> GetRegisteredDatasourcesForGetLatest()
        {
            // The cursor methods below index into this filtered list. The list is rebuilt on each
            // call, so its order follows _datasources.
            return _datasources.Where(ds => ds.CanGetLatest).ToList();
        }

        public List<TrackDatasource> GetRegisteredDatasourcesForSearching()
        {
            return _datasources.Where(ds => ds.UseForSearching()).ToList();
        }

        /// <summary>
        /// With onlyEnabled, the datasources the user keeps for rechecking; otherwise every
        /// datasource able to recheck.
        /// </summary>
        public List<TrackDatasource> GetRegisteredDatasourcesForRecheckingPrices(bool onlyEnabled)
        {
            return _datasources.Where(ds => onlyEnabled ? ds.UseForRecheckingPrices() : ds.CanRecheckPrices).ToList();
        }

        public List<TrackDatasource> GetFindFriendlyRegisteredDatasources()
        {
            return _datasources.Where(ds => ds.FindFriendly).ToList();
        }

        public TrackDatasource GetRegisteredDatasourceByName(string name)
        {
            if (name == null)
            {
                return null;
            }
            // Exact, case-sensitive match on GetName. When two datasources share a name, the first
            // registered one wins.
            return _datasources.FirstOrDefault(ds => name.Equals(ds.GetName()));
        }

        public IEnumerable<KeyValuePair<string, long>> GetConfigurationVersionInformation()
        {
            // Datasources without a Configuration are left out. ToList runs the query now instead
            // of when the caller enumerates.
            return _datasources.Where(ds => ds.Configuration != null)
                               .Select(ds => new KeyValuePair<string, long>(ds.GetName(), ds.Configuration.ConfigurationVersion))
                               .ToList();
        }

        public void SetGeoLocationOnDatasources(string geoLocationCountryCode)
        {
            foreach (TrackDatasource datasource in _datasources)
            {
                datasource.SetGeoLocation(geoLocationCountryCode);
            }
        }

        #endregion

        #region User settings

        /// <summary>
        /// Datasource name -> genre -> suppressed, holding every genre of every datasource.
        /// </summary>
        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetSupressedGenres()
        {
            var result = new SerializableDictionary<string, SerializableDictionary<string, bool>>();
            foreach (TrackDatasource datasource in _datasources)
            {
                var genres = new SerializableDictionary<string, bool>();
                Dictionary<string, bool> supressed = datasource.GetSupressedGenres();
                // Only genres in GetAllGenres appear. A genre missing from the suppressed map
                // counts as false, and suppressed entries for unknown genres are dropped.
                foreach (string genre in datasource.GetAllGenres().Keys)
                {
                    genres[genre] = supressed.ContainsKey(genre) && supressed[genre];
                }
                result[datasource.GetName()] = genres;
            }
            return result;
        }

        /// <summary>
        /// Datasource name -> {"UseWhenSearching", "UseWhenRecheckingPrices"} for every datasource.
        /// </summary>
        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetDatasourceSettings()
        {
            var result = new SerializableDictionary<string, SerializableDictionary<string, bool>>();
            foreach (TrackDatasource datasource in _datasources)
            {
                // Values are read back from each datasource, so they show what is in effect, not
                // what was last saved.
                result[datasource.GetName()] = new SerializableDictionary<string, bool>
                    {
                        { UseWhenSearchingKey, datasource.UseForSearching() },
                        { UseWhenRecheckingPricesKey, datasource.UseForRecheckingPrices() }
                    };
            }
            return result;
        }

        public void SetDatasourceUserSettings(DatasourceUserSettings settings)
        {
            // The settings are applied first. What gets saved is then read back from the
            // datasources, so the stored copy covers every registered datasource and drops names
            // that are not registered.
            ApplyDatasourceUserSettings(settings);
            _dataAccessManager.SaveDatasourceUserSettings(new DatasourceUserSettings
                {
                    DatasourceSettings = GetDatasourceSettings(),
                    SuppressedGenres = GetSupressedGenres()
                });
        }

        public void ReloadDatasourceSettings()
        {
            ApplyDatasourceUserSettings(_dataAccessManager.LoadDatasourceUserSettings());
        }

        public void ReloadSupressedGenres()
        {
            DatasourceUserSettings stored = _dataAccessManager.LoadDatasourceUserSettings();
            // Only SuppressedGenres is passed, so the searching and rechecking flags keep their
            // current values. Every datasource is still re-initialised.
            ApplyDatasourceUserSettings(new DatasourceUserSettings
                {
                    SuppressedGenres = (stored != null) ? stored.SuppressedGenres : null
                });
        }

        /// <summary>
        /// Applies what the settings hold and initialises every datasource, so each one is ready
        /// before the next fetch.
        /// </summary>
        private void ApplyDatasourceUserSettings(DatasourceUserSettings settings)
        {
            foreach (TrackDatasource datasource in _datasources)
            {
                string name = datasource.GetName();
                // A datasource missing from the settings, or mapped to null, keeps its current
                // suppressed genres.
                if (settings != null && settings.SuppressedGenres != null && settings.SuppressedGenres.ContainsKey(name) &&
                    settings.SuppressedGenres[name] != null)
                {
                    // The datasource gets a copy of the genre map, so later changes to the
                    // settings object do not reach it.
                    datasource.SetSupressedGenres(new Dictionary<string, bool>(settings.SuppressedGenres[name]));
                }
                if (settings != null && settings.DatasourceSettings != null && settings.DatasourceSettings.ContainsKey(name) &&
                    settings.DatasourceSettings[name] != null)
                {
                    SerializableDictionary<string, bool> dsSettings = settings.DatasourceSettings[name];
                    // Each flag is set only when its key is present, so a partial settings map
                    // leaves the other flag alone.
                    if (dsSettings.ContainsKey(UseWhenSearchingKey))
                    {
                        datasource.SetUseWhenSearching(dsSettings[UseWhenSearchingKey]);
                    }
                    if (dsSettings.ContainsKey(UseWhenRecheckingPricesKey))
                    {
                        datasource.SetUseWhenRecheckingPrices(dsSettings[UseWhenRecheckingPricesKey]);
                    }
                }
                // A failing Initialise is logged and the loop goes on, so one broken datasource
                // does not stop the others from being set up.
                try
                {
                    datasource.Initialise();
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed initialising datasource [" + name + "]"));
                }
            }
        }

        #endregion

        #region Last fetch times

        public SerializableDictionary<string, DateTime> GetLastFetchTimes()
        {
            // Returns the live dictionary, not a copy, so changes made by a caller show up in
            // later fetches and in Persist.
            return _lastFetchTimes;
        }

        public void ReloadLastFetchTimes()
        {
            _lastFetchTimes = _dataAccessManager.LoadDatasourceLastFetchTimes() ?? new SerializableDictionary<string, DateTime>();
        }

        public void ClearLastFetchTimes()
        {
            // Saving the empty map means every datasource falls back to _defaultFetchDays on its
            // next fetch with a negative daysFrom, even after a restart.
            _lastFetchTimes.Clear();
            _dataAccessManager.SaveDatasourceLastFetchTimes(_lastFetchTimes);
        }

        /// <summary>
        /// The number of days fetched for a datasource that has never been fetched.
        /// </summary>
        public void SetDefaultFetchDays(int days)
        {
            // Anything below 1 is raised to 1; for example 0 or -5 both give 1.
            _defaultFetchDays = (days > 0) ? days : 1;
        }

        public void Persist()
        {
            // Called after each datasource finishes in GetNextChunk, so a run that is cut short
            // keeps the times already recorded.
            _dataAccessManager.SaveDatasourceLastFetchTimes(_lastFetchTimes);
        }

        #endregion

        #region Get latest

        /// <summary>
        /// Call this before each get-latest run. Without it the cursor stays past the finished
        /// datasources, the error set carries over, and the stored fetch time would be an old start
        /// time.
        /// </summary>
        public void ResetAllCursors()
        {
            foreach (TrackDatasource datasource in _datasources)
            {
                datasource.ResetCursor();
                // Clears the error flag on every datasource.
                datasource.ErrorsEncountered = false;
            }
            _datasourceCursor = 0;
            _currentDatasource = null;
            _fetchRunStarted = DateTime.Now;
            _datasourcesWithErrors.Clear();
        }

        /// <summary>
        /// Every chunk (genre endpoint) of every datasource that fetches latest tracks.
        /// </summary>
        public int GetTotalDataChunks()
        {
            int total = 0;
            foreach (TrackDatasource datasource in GetRegisteredDatasourcesForGetLatest())
            {
                // A datasource with every genre suppressed adds nothing to the total, whatever its
                // own chunk count is.
                if (datasource.GetUnsupressedGenres().Count > 0)
                {
                    total += datasource.GetTotalDataChunks();
                }
            }
            return total;
        }

        public bool ChunksToFetch()
        {
            // Has the side effect of moving _datasourceCursor past datasources that have no chunks
            // left.
            return GetDatasourceWithChunks() != null;
        }

        /// <summary>
        /// The next page of the current datasource and genre. daysFrom -1 fetches since the
        /// datasource's last fetch, or the default number of days when it was never fetched. A page
        /// that failed to load raises ContentFetchException.
        /// </summary>
        public List<DLL_Track> GetNextChunk(FilterMode filterMode, int daysFrom)
        {
            // Also moves the cursor. The result is stored even when it is null, so GenreHasMore
            // reports false once the run is over.
            TrackDatasource datasource = GetDatasourceWithChunks();
            _currentDatasource = datasource;
            if (datasource == null)
            {
                return new List<DLL_Track>();
            }

            string name = datasource.GetName();
            DateTime fromDate;
            if (daysFrom >= 0)
            {
                // Counts from midnight today; daysFrom 3 means three days before today at 00:00,
                // and 0 means today from midnight.
                fromDate = DateTime.Today.AddDays(-daysFrom);
            }
            else if (_lastFetchTimes.ContainsKey(name))
            {
                fromDate = _lastFetchTimes[name];
            }
            else
            {
                // Example: no stored time and _defaultFetchDays 7 fetches from midnight seven days
                // ago.
                fromDate = DateTime.Today.AddDays(-_defaultFetchDays);
            }

            LogWriter.Info("Fetching chunk from [" + name + "] Genre[" + datasource.GetCurrentGenre() + "] From[" + fromDate + "]");
            // Cleared before the call so that the flag reflects only this chunk.
            datasource.ErrorsEncountered = false;
            List<DLL_Track> tracks = datasource.GetTrackDataChunk(fromDate, DateTime.Now);
            bool failed = datasource.ErrorsEncountered;
            if (failed)
            {
                _datasourcesWithErrors.Add(name);
            }

            // A datasource that has run through all of its chunks without error is fetched from
            // this run's start next time. Followed-only runs keep the time, since they keep only
            // some of the tracks.
            if (!datasource.ChunksToFetch() && filterMode == FilterMode.Exclude && !_datasourcesWithErrors.Contains(name))
            {
                // The run's start time is stored, not the current time, so the next run's range
                // covers the whole time this run was going.
                _lastFetchTimes[name] = _fetchRunStarted;
                Persist();
            }

            // A failed page that still returned tracks is handed back, and the name still goes
            // into the error set. Only a failure with no tracks is raised as an exception.
            if (failed && tracks.Count == 0)
            {
                throw new ContentFetchException("[" + name + "] failed fetching [" + datasource.GetCurrentChunkFetchURL() + "]");
            }
            return tracks;
        }

        public bool GenreHasMore()
        {
            return _currentDatasource != null && _currentDatasource.GenreHasMore();
        }

        public bool CurrentDatasourceRequiresFollow()
        {
            return _currentDatasource != null && _currentDatasource.FollowRequired();
        }

        public bool ResolveExtendedTrackDataUsingCurrentDatasource(DLL_Track track)
        {
            return _currentDatasource != null && _currentDatasource.ResolveExtendedTrackData(track);
        }

        private TrackDatasource GetDatasourceWithChunks()
        {
            List<TrackDatasource> datasources = GetRegisteredDatasourcesForGetLatest();
            while (_datasourceCursor < datasources.Count)
            {
                // Datasources whose chunks are used up are skipped for good. The cursor goes back
                // to 0 only in ResetAllCursors.
                if (datasources[_datasourceCursor].ChunksToFetch())
                {
                    return datasources[_datasourceCursor];
                }
                _datasourceCursor++;
            }
            return null;
        }

        #endregion

        #region Prices and links

        /// <summary>
        /// The price with the lowest comparable value (tax, lossless charge and currency applied)
        /// among the prices of the preferred kind, or among all when none is of that kind.
        /// </summary>
        public DLL_TrackPrice GetCheapestAccuratePrice(DLL_Track track, bool lossless, string currencyCode)
        {
            if (track == null || track.Prices == null || track.Prices.Count == 0)
            {
                return null;
            }
            List<DLL_TrackPrice> candidates = track.Prices
                .Where(p => string.IsNullOrEmpty(p.Format) || Utils.TrackFormatMatches(p.Format, lossless, true)).ToList();
            if (candidates.Count == 0)
            {
                // When no price matches the wanted kind, all prices are compared rather than
                // returning null.
                candidates = track.Prices;
            }

            DLL_TrackPrice cheapest = null;
            double cheapestValue = double.MaxValue;
            foreach (DLL_TrackPrice price in candidates)
            {
                TrackDatasource datasource = GetRegisteredDatasourceByName(price.Source);
                // Prices from an unregistered datasource, or with no currency, are skipped. If
                // every price is skipped the result is null.
                if (datasource == null || string.IsNullOrEmpty(price.Currency))
                {
                    continue;
                }
                double value = datasource.BuildAccuratePrice(price, lossless, currencyCode);
                // A strict comparison keeps the first of equal values; for example, values 1.29,
                // 0.99, 0.99 return the second price.
                if (value < cheapestValue)
                {
                    cheapestValue = value;
                    cheapest = price;
                }
            }
            return cheapest;
        }

        public string BuildAccuratePriceString(DLL_TrackPrice price, bool lossless, string currencyCode)
        {
            TrackDatasource datasource = (price != null) ? GetRegisteredDatasourceByName(price.Source) : null;
            // Null for a null price or an unregistered source.
            return (datasource != null) ? datasource.BuildAccuratePriceString(price, lossless, currencyCode) : null;
        }

        public string BuildSeeItOnURL(DLL_TrackSource source)
        {
            if (source == null)
            {
                return null;
            }
            TrackDatasource datasource = GetRegisteredDatasourceByName(source.Source);
            // An unregistered source gets its stored URL back unchanged.
            return (datasource != null) ? datasource.BuildSeeItOnURL(source.URL) : source.URL;
        }

        /// <summary>
        /// Downloads the cover through the datasource the track came from (the first known one), or
        /// straight from its cover URL. Returns the saved path, or null.
        /// </summary>
        public string DownloadCoverArt(DLL_Track track, string targetPath)
        {
            foreach (DLL_TrackSource source in track.Sources)
            {
                TrackDatasource datasource = GetRegisteredDatasourceByName(source.Source);
                if (datasource != null)
                {
                    // The first source with a registered datasource decides. Its result, even
                    // null, is returned without trying the cover URL.
                    return datasource.DownloadTrackCoverArt(track, targetPath);
                }
            }
            return ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, targetPath);
        }

        #endregion

        #region Previews

        /// <summary>
        /// Marks a preview URL that its datasource must resolve before it can be played.
        /// </summary>
        public static string FormatUrlAsNeedsResolving(string rawUrl, string datasourceName)
        {
            return NeedsResolvingMarker + datasourceName + "|" + rawUrl;
        }

        public static bool UrlNeedsResolving(string url)
        {
            return url != null && url.StartsWith(NeedsResolvingMarker);
        }

        /// <summary>
        /// The URL inside a needs-resolving mark, or null when the URL carries no mark.
        /// </summary>
        public static string GetResolveUrl(string previewUrl)
        {
            if (!UrlNeedsResolving(previewUrl))
            {
                return null;
            }
            int separator = previewUrl.IndexOf('|');
            // Splits at the first '|', so a '|' inside the raw URL stays in the result.
            return (separator >= 0) ? previewUrl.Substring(separator + 1) : null;
        }

        /// <summary>
        /// The playable URL of a preview marked as needing the store session.
        /// </summary>
        public static string GetSessionPreviewUrl(string previewUrl)
        {
            // Null and unmarked URLs are returned as they are.
            return (previewUrl != null && previewUrl.StartsWith(NeedsSessionMarker))
                       ? previewUrl.Substring(NeedsSessionMarker.Length)
                       : previewUrl;
        }

        public bool TrackPreviewUrlNeedsResolving(DLL_Track track)
        {
            return track != null && UrlNeedsResolving(track.GetPreviewURL());
        }

        public bool TrackPreviewUrlNeedsSession(DLL_Track track)
        {
            return track != null && track.GetPreviewURL() != null && track.GetPreviewURL().StartsWith(NeedsSessionMarker);
        }

        /// <summary>
        /// Resolves the track's preview through the datasource named in its mark (else the first
        /// datasource it came from). False when there is none or it fails.
        /// </summary>
        public bool ResolveExtendedTrackData(DLL_Track track)
        {
            if (track == null)
            {
                return false;
            }
            TrackDatasource datasource = null;
            string previewUrl = track.GetPreviewURL();
            if (UrlNeedsResolving(previewUrl))
            {
                int separator = previewUrl.IndexOf('|');
                // The name must have at least one character. An empty name, or a name that is not
                // registered, falls through to the track's sources.
                if (separator > NeedsResolvingMarker.Length)
                {
                    datasource = GetRegisteredDatasourceByName(previewUrl.Substring(NeedsResolvingMarker.Length, separator - NeedsResolvingMarker.Length));
                }
            }
            if (datasource == null)
            {
                // Sources are searched in order, and the first one whose name is registered is
                // used.
                datasource = track.Sources.Select(s => GetRegisteredDatasourceByName(s.Source)).FirstOrDefault(ds => ds != null);
            }
            if (datasource == null)
            {
                return false;
            }
            try
            {
                // Counts as success only when the datasource reports success and it also replaced
                // the marked URL. A URL that is still marked returns false.
                return datasource.ResolveExtendedTrackData(track) && !UrlNeedsResolving(track.GetPreviewURL());
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed resolving preview [" + previewUrl + "]"));
                return false;
            }
        }

        /// <summary>
        /// The configured datasource whose preview domain or own domain the URL is on; null when none.
        /// </summary>
        public TrackDatasource GetDatasourceFromPreviewURL(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            return _datasources.FirstOrDefault(ds => ds.Configuration != null &&
                                                     ((!string.IsNullOrEmpty(ds.Configuration.PreviewDomain) && url.Contains(ds.Configuration.PreviewDomain)) ||
                                                      (!string.IsNullOrEmpty(ds.Configuration.BaseDatasourceDomain) && url.StartsWith(ds.Configuration.BaseDatasourceDomain.TrimEnd('/')))));
        }

        /// <summary>
        /// The most preview bytes the URL's datasource allows; 0 for no limit.
        /// </summary>
        public long GetMaxPreviewSizeFromPreviewURL(string url)
        {
            TrackDatasource datasource = GetDatasourceFromPreviewURL(url);
            // An unrecognised URL also gives 0, the same as no limit.
            return (datasource != null) ? datasource.Configuration.MaxPreviewBytes : 0;
        }

        #endregion
    }
}
