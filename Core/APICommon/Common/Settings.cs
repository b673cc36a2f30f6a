/*
 * The user's settings as one serializable object, with defaults in the field initializers and a
 * repair step for out-of-range values. DefaultFetchTimespan is left out of the XML;
 * DefaultFetchTimespanDays carries it as a number of days and converts it in both directions.
 */
using System;
using System.Xml.Serialization;

namespace APICommon.Common
{
    /// <summary>
    /// The user's application settings. Public fields, because locked settings are applied by field name
    /// (LockedAppSettingManager.ParseAppSettings). A null country or currency means not yet resolved.
    /// </summary>
    [Serializable]
    public class DLL_Settings
    {
        public string ApplicationInstanceId = "";
        /// <summary>
        /// -1 means no profile, the same value RemoteAppProfile and the login manager use.
        /// </summary>
        public int ProfileId = -1;
        public bool AutoSyncActive;
        public DateTime FeedbackGiven = DateTime.MinValue;
        public string GeoLocationCountryCode;
        public string CurrencyCode;
        public bool UseProxy;
        public string ProxyAddress = "";
        public string ProxyUsername = "";
        public string ProxyPassword = "";
        public string LastActiveVersion = "";
        public string PreviousVersion = "";
        public string sSortKey = "DateTimeAdded";
        public string sSortOrder = "desc";
        /// <summary>
        /// XmlIgnore keeps the TimeSpan itself out of the XML; the days property below stores it.
        /// </summary>
        [XmlIgnore]
        public TimeSpan DefaultFetchTimespan = TimeSpan.FromDays(7);
        /// <summary>
        /// E.g. 7 days reads as 7.0, and setting 1.5 gives 36 hours.
        /// </summary>
        public double DefaultFetchTimespanDays
        {
            get { return DefaultFetchTimespan.TotalDays; }
            set { DefaultFetchTimespan = TimeSpan.FromDays(value); }
        }
        public bool bPreferredFormatIsLossless;
        public bool bMediaPlayerSkipMixesOfSameTrack;
        public bool bMediaPlayerSkipTracksBySameArtist;
        public int iFastPreviewSkipPercent = 25;
        public int iFastPreviewSeconds = 10;
        public int iPlayerSkipPercent = 10;
        public bool bApplicationHasRunBefore;
        public bool bAutoPreloadAfterGetLatest;
        public bool DontStreamPlayback;
        public bool bShowMessageOnPlaybackErrors = true;
        public bool bWarnOnStreamingPlayback = true;
        public bool IgnoreArtistWhenSkipping;
        public bool IgnoreLabelWhenSkipping;
        public bool DeleteOriginalFileAfterConversion;
        public bool RemoveFileFromShortlistAfterTagging;

        /// <summary>
        /// Repairs values that would break the player or the timers.
        /// </summary>
        public void ValidateSettings()
        {
            // Allowed ranges: seconds above 0, skip percentages 1 to 90; e.g. 0 seconds becomes
            // 10, and a skip percent of 95 becomes 25 or 10.
            if (iFastPreviewSeconds <= 0) iFastPreviewSeconds = 10;
            if (iFastPreviewSkipPercent <= 0 || iFastPreviewSkipPercent > 90) iFastPreviewSkipPercent = 25;
            if (iPlayerSkipPercent <= 0 || iPlayerSkipPercent > 90) iPlayerSkipPercent = 10;
            if (string.IsNullOrEmpty(sSortKey)) sSortKey = "DateTimeAdded";
            // Only lowercase "asc" or "desc" are kept; "ASC" becomes "desc".
            if (sSortOrder != "asc" && sSortOrder != "desc") sSortOrder = "desc";
            // A zero or negative span, e.g. after DefaultFetchTimespanDays = 0, goes back to 7
            // days.
            if (DefaultFetchTimespan <= TimeSpan.Zero) DefaultFetchTimespan = TimeSpan.FromDays(7);
            // A null id becomes "", which ApplicationInstanceIdIsValid still rejects, so a new id
            // is needed before the id can be used.
            if (ApplicationInstanceId == null) ApplicationInstanceId = "";
        }
    }
}
