using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Core
{
    public static class NetworkHelper
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Opens the URL in the default browser. An application instance id, when given, goes
        /// along as the AppInstanceID query parameter on the vendor's own pages only.
        /// </summary>
        public static void OpenURLInBrowser(string url, string appInstanceId = null)
        {
            if (string.IsNullOrEmpty(url)) return;
            if (!string.IsNullOrEmpty(appInstanceId) && url.IndexOf("www.vendor-site.example", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                url += (url.Contains("?") ? "&" : "?") + "AppInstanceID=" + Uri.EscapeDataString(appInstanceId);
            }
            try
            {
                Process.Start(ContentFetcher.RedirectUrl(url));
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed opening [" + url + "] in the browser: " + ex.Message);
            }
        }

        /// <summary>
        /// Free space of the drive that holds the path, in MB.
        /// </summary>
        public static long GetDiskSpaceFromPathInMB(string path)
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace / (1024 * 1024);
        }
    }
}
