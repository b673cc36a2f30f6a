/*
 * Holds the program's folder paths in static fields and builds the paths of the old list and
 * history files under the configuration folder. SetConfigurationPath has to run before any
 * Get*StoragePath call, because Path.Combine throws ArgumentNullException while sConfigurationPath
 * is still null. The two Load methods read those files through LoadLegacyFile, which returns a new
 * empty dictionary when the path is empty, the file is absent or deserialising yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// The application's folders, and the list and history files kept by versions before the database.
    /// </summary>
    public class ConfigurationHelper
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string PlaylistFileName = "playlist.dat";
        private const string ShortlistFileName = "shortlist.dat";
        private const string TrackHistoryFileName = "history.dat";
        private const string WhatsNewFileName = "whatsnew.txt";

        public static string sConfigurationPath;
        public static string sApplicationInstallPath;
        public static string sApplicationReportLocation;

        public static string WhatsNewFilePath
        {
            // With no install path set, the folder of the running application is used; an empty
            // install path instead gives the bare file name, which resolves against the current
            // directory.
            get { return Path.Combine(sApplicationInstallPath ?? AppDomain.CurrentDomain.BaseDirectory, WhatsNewFileName); }
        }

        public static void SetConfigurationPath(string configurationPath)
        {
            sConfigurationPath = configurationPath;
            // A folder that cannot be created is only logged, so the path is still stored and this
            // call returns normally.
            CreateFolder(configurationPath);
        }

        public static void SetApplicationInstallPath(string applicationInstallPath)
        {
            sApplicationInstallPath = applicationInstallPath;
        }

        public static void SetApplicationReportLocation(string applicationReportLocation)
        {
            sApplicationReportLocation = applicationReportLocation;
            // Same rule as the configuration folder: a creation failure is logged, not thrown.
            CreateFolder(applicationReportLocation);
        }

        public string GetPlaylistStoragePath()
        {
            return Path.Combine(sConfigurationPath, PlaylistFileName);
        }

        public string GetShortlistStoragePath()
        {
            return Path.Combine(sConfigurationPath, ShortlistFileName);
        }

        public string GetTrackHistoryStoragePath()
        {
            return Path.Combine(sConfigurationPath, TrackHistoryFileName);
        }

        /// <summary>
        /// The tracks of an old list file; empty when there is no file or it cannot be read.
        /// </summary>
        public Dictionary<string, DLL_Track> LoadLegacyTrackList(string storagePath)
        {
            return LoadLegacyFile<Dictionary<string, DLL_Track>>(storagePath);
        }

        /// <summary>
        /// The entries of the old history file; empty when there is no file or it cannot be read.
        /// </summary>
        public Dictionary<string, DLL_ListenedTrack> LoadTrackHistory()
        {
            return LoadLegacyFile<Dictionary<string, DLL_ListenedTrack>>(GetTrackHistoryStoragePath());
        }

        /// <summary>
        /// The new() constraint lets a missing file, or one that deserialises to null, come back as
        /// a new empty instance rather than null, so callers can enumerate the result without a
        /// null check.
        /// </summary>
        private static T LoadLegacyFile<T>(string path) where T : new()
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                LogWriter.Debug("Loading legacy file [" + path + "]");
                var loaded = SerializerHelper.Deserialize<T>(path);
                if (loaded != null)
                {
                    return loaded;
                }
            }
            return new T();
        }

        private static void CreateFolder(string path)
        {
            // Null or empty paths are skipped, and an existing folder is left as it is.
            if (string.IsNullOrEmpty(path) || Directory.Exists(path))
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed creating folder [" + path + "]"));
            }
        }
    }
}
