/*
 * Reads each setting once in the constructor, through Read for paths and text and ReadInt for
 * numbers, and exposes them as read-only properties. ApplicationDataPath is read first because the
 * report, update, preload and cover-art defaults are built from it, so setting only that key moves
 * all four.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Core;

namespace LantaRel
{
    /// <summary>
    /// The machine-specific values the controller needs, read from the exe's appSettings. A key
    /// that is missing or empty gives the default: data under the user's application-data folder,
    /// the install folder is the exe's folder, and the report, update, preload and cover-art
    /// folders sit under the data folder.
    /// </summary>
    public class EnvironmentSettings : IEnvironmentSettings
    {
        public EnvironmentSettings()
        {
            ApplicationDataPath = Read("ApplicationDataPath", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LantaRel"));
            ApplicationInstallPath = Read("ApplicationInstallPath", AppDomain.CurrentDomain.BaseDirectory);
            ApplicationReportPath = Read("ApplicationReportPath", Path.Combine(ApplicationDataPath, "reports"));
            // The default here is a file, setup.exe in an update subfolder of the data folder, not
            // a folder.
            TempAppUpdateFilePath = Read("TempAppUpdateFilePath", Path.Combine(ApplicationDataPath, "update", "setup.exe"));
            PreloadDirectory = Read("PreloadDirectory", Path.Combine(ApplicationDataPath, "preloads"));
            CoverArtDirectory = Read("CoverArtDirectory", Path.Combine(ApplicationDataPath, "coverart"));
            PlatformIdentifier = Read("PlatformIdentifier", "Windows");
            MaxSearchResults = ReadInt("MaxSearchResults", 200);
            MaxTracklistItems = ReadInt("MaxTracklistItems", 5000);
            MinDiskSpaceAllowedInMB = ReadInt("MinDiskSpaceAllowedInMB", 100);
            ExchangeRateStaleThesholdDays = ReadInt("ExchangeRateStaleThesholdDays", 7);
            MaxGetLatestDays = ReadInt("MaxGetLatestDays", 90);
            MinGetLatestDays = ReadInt("MinGetLatestDays", 1);
            AutoSyncPollIntervalSeconds = ReadInt("AutoSyncPollIntervalSeconds", 300);
            // Starts empty; nothing in this class adds to it.
            LockedAppSettings = new List<LockedAppSetting>();
            // Only the data folder is created, along with any missing parents; a folder that
            // already exists is left as it is. The report, preload and cover-art folders are not
            // created here.
            Directory.CreateDirectory(ApplicationDataPath);
        }

        public string ApplicationDataPath { get; private set; }
        public string ApplicationInstallPath { get; private set; }
        public string ApplicationReportPath { get; private set; }
        public string TempAppUpdateFilePath { get; private set; }
        public string PreloadDirectory { get; private set; }
        public string CoverArtDirectory { get; private set; }
        public string PlatformIdentifier { get; private set; }
        public int MaxSearchResults { get; private set; }
        public int MaxTracklistItems { get; private set; }
        public int MinDiskSpaceAllowedInMB { get; private set; }
        public int ExchangeRateStaleThesholdDays { get; private set; }
        public int MaxGetLatestDays { get; private set; }
        public int MinGetLatestDays { get; private set; }
        public int AutoSyncPollIntervalSeconds { get; private set; }
        public List<LockedAppSetting> LockedAppSettings { get; private set; }

        static string Read(string key, string defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            // A configured value may contain environment variables such as %APPDATA%, and these
            // are expanded. Defaults are used as built and are not expanded. A null or empty value
            // falls back to the default.
            return string.IsNullOrEmpty(value) ? defaultValue : Environment.ExpandEnvironmentVariables(value);
        }

        static int ReadInt(string key, int defaultValue)
        {
            int value;
            // A missing, non-numeric, zero or negative value gives the default. For example,
            // MaxSearchResults set to 0 or "abc" gives 200, while 50 gives 50.
            return int.TryParse(ConfigurationManager.AppSettings[key], out value) && value > 0 ? value : defaultValue;
        }
    }
}
