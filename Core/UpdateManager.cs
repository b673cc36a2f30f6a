/*
 * Asks the vendor's server whether a newer version exists, remembers where that version can be
 * downloaded, and later starts the downloaded package. UpdateIsAvailable has to run first, because
 * it fills the static package URL that PackageUrl exposes and sets the checked flag. PrepareUpdate
 * may then move the download target away from the temp path set by the constructor. InstallUpdate
 * runs last and launches whatever file sits at that target.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using APICommon;

namespace Core
{
    /// <summary>
    /// Asks the vendor's server for a newer version, and starts the downloaded package at exit.
    /// </summary>
    public class UpdateManager
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static, so every instance and the static PackageUrl share the URL from the most recent
        /// check.
        /// </summary>
        private static string _packageUrl;
        private bool _versionChecked;

        public UpdateManager(ConfigurationHelper configurationHelper, IEnvironmentSettings environmentSettings)
        {
            UpdateTargetFileSystemPath = environmentSettings.TempAppUpdateFilePath;
        }

        /// <summary>
        /// Where the package offered by the last check is downloaded from.
        /// </summary>
        public static string PackageUrl
        {
            // Returns null until a check has returned a non-empty PackageUrl element.
            get { return string.IsNullOrEmpty(_packageUrl) ? null : ContentFetcher.RedirectUrl(_packageUrl); }
        }

        public string UpdateTargetFileSystemPath { get; private set; }

        public bool IsVersionChecked()
        {
            return _versionChecked;
        }

        public bool UpdateIsAvailable()
        {
            var currentVersion = ApplicationLogic.GetCodeVersion();
            var response = VendorHttp.GetString(VendorHttp.ApiBaseUrl + "Update/Check?" +
                                                VendorHttp.BuildQuery("Version", currentVersion.ToString(),
                                                                      "Platform", ApplicationLogic.PlatformIdentifier,
                                                                      "InstanceId", ApplicationLogic.ApplicationInstanceId));
            var root = XDocument.Parse(response).Root;
            // Set only after the response has parsed, so a failed request or malformed XML leaves
            // the flag false.
            _versionChecked = true;

            // A missing UpdateAvailable element counts as no update.
            var available = (bool?)root.Element("UpdateAvailable") ?? false;
            var latestVersion = (string)root.Element("LatestVersion");
            _packageUrl = (string)root.Element("PackageUrl");
            if (available && (string.IsNullOrEmpty(_packageUrl) || new Version(latestVersion) <= currentVersion))
            {
                available = false;
            }
            LogWriter.Info("Update check: current [" + currentVersion + "] latest [" + latestVersion + "] available [" + available + "]");
            return available;
        }

        public bool IsUpdateSaveLocationValid(string savePath)
        {
            if (string.IsNullOrEmpty(savePath))
            {
                return false;
            }
            var folder = Path.GetDirectoryName(Path.GetFullPath(savePath));
            // Besides checking the path, this creates the target folder. A path whose directory
            // part is null, such as a drive root, counts as invalid.
            return !string.IsNullOrEmpty(folder) && Utils.EnsureDirectoryExists(folder);
        }

        public void PrepareUpdate(string savePath)
        {
            if (!IsUpdateSaveLocationValid(savePath))
            {
                throw new IOException("Can't save the update to [" + savePath + "]");
            }
            UpdateTargetFileSystemPath = savePath;
        }

        /// <summary>
        /// Starts the downloaded package; called as the application exits.
        /// </summary>
        public void InstallUpdate()
        {
            if (!File.Exists(UpdateTargetFileSystemPath) || new FileInfo(UpdateTargetFileSystemPath).Length == 0)
            {
                LogWriter.Error("No update package at [" + UpdateTargetFileSystemPath + "]");
                return;
            }
            LogWriter.Info("Starting update package [" + UpdateTargetFileSystemPath + "]");
            // UseShellExecute hands the file to the shell, so it opens through its file
            // association and is not required to be an executable.
            Process.Start(new ProcessStartInfo(UpdateTargetFileSystemPath) { UseShellExecute = true });
        }
    }
}
