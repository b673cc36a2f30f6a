/*
 * Every member is a getter, so Core only reads these values through this interface; each host that
 * implements it decides what they are.
 */
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// The platform's folders, limits and locked settings, supplied by the program that hosts Core.
    /// </summary>
    public interface IEnvironmentSettings
    {
        int MaxSearchResults { get; }
        int MaxTracklistItems { get; }
        int MinDiskSpaceAllowedInMB { get; }
        int ExchangeRateStaleThesholdDays { get; }
        /// <summary>
        /// MinGetLatestDays and MaxGetLatestDays form a pair of day counts; nothing declared here
        /// requires the minimum to be below the maximum.
        /// </summary>
        int MaxGetLatestDays { get; }
        int MinGetLatestDays { get; }
        string ApplicationDataPath { get; }
        string ApplicationInstallPath { get; }
        string ApplicationReportPath { get; }
        string TempAppUpdateFilePath { get; }
        string PreloadDirectory { get; }
        string CoverArtDirectory { get; }
        string PlatformIdentifier { get; }
        List<LockedAppSetting> LockedAppSettings { get; }
        int AutoSyncPollIntervalSeconds { get; }
    }
}
