/*
 * Builds and applies sync packages that move chosen data between installations. A package is a zip
 * archive holding one XML entry per data type, plus the preview audio files under a preload
 * folder. It is written to a chosen folder, or staged under the application data path and then
 * uploaded to or downloaded from the vendor's server for the profile. SyncHelper checks the
 * request and dispatches to SyncManager.Send or SyncManager.Receive. Both of these read the
 * ApplicationLogic and environment settings that SetAppLogic stores, so SetAppLogic must run
 * before any sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using APICommon;
using APICommon.Common;
using ICSharpCode.SharpZipLib.Zip;

namespace Core.SyncLogic
{
    /// <summary>
    /// Carries a message meant for the user; the sync methods raise it directly or wrap other
    /// failures in it, so callers only need to catch this one type.
    /// </summary>
    public class SyncException : Exception
    {
        public SyncException(string message) : base(message)
        {
        }

        public SyncException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Manual sync between installations: a package of the chosen data, written to a folder or sent through the
    /// vendor's server for the profile.
    /// </summary>
    public static class SyncHelper
    {
        /// <summary>
        /// The same name is used for a package in a user's folder and, with an "upload-" or
        /// "download-" prefix, for the staged network copies.
        /// </summary>
        public const string PackageFileName = "TrackhunterSync.thsync";

        internal static ApplicationLogic AppLogic { get; private set; }
        internal static IEnvironmentSettings EnvironmentSettings { get; private set; }

        /// <summary>
        /// Must be called before any other member: NetworkSyncAvailable, Send and Receive read
        /// these properties without checking them for null.
        /// </summary>
        public static void SetAppLogic(ApplicationLogic appLogic, IEnvironmentSettings environmentSettings)
        {
            AppLogic = appLogic;
            EnvironmentSettings = environmentSettings;
        }

        public static string GetPackageFileName()
        {
            return PackageFileName;
        }

        /// <summary>
        /// A profile id of -1 or lower means no account is connected, so only the filesystem method
        /// can be offered.
        /// </summary>
        public static bool NetworkSyncAvailable()
        {
            return AppLogic.GetApplicationSettings().ProfileId > -1;
        }

        /// <summary>
        /// Sends or receives the chosen data; throws SyncException with a message for the user when it cannot.
        /// </summary>
        public static bool Synchronise(SyncDirection direction, SyncTransferMethod transferMethod, List<SyncDataType> dataTypes, SynchWriteAction writeAction, string folder)
        {
            // All checks run before any work starts, so a rejected request leaves no package file
            // behind and does not set SynchInProgress.
            if (dataTypes == null || dataTypes.Count == 0)
            {
                throw new SyncException("Choose what to synchronise");
            }
            if (transferMethod == SyncTransferMethod.Network && !NetworkSyncAvailable())
            {
                throw new SyncException("Please connect to your Facebook account to synchronise over the network");
            }
            if (transferMethod == SyncTransferMethod.Filesystem && (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)))
            {
                throw new SyncException("Choose an existing folder for the sync package");
            }

            if (direction == SyncDirection.Send)
            {
                SyncManager.Send(dataTypes, transferMethod, folder);
            }
            else
            {
                SyncManager.Receive(dataTypes, transferMethod, writeAction, folder);
            }
            // Failures never return false; they surface as SyncException, so true only means the
            // chosen direction finished.
            return true;
        }
    }

    public static class SyncManager
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Prefix of the zip entries that hold preview audio files; Send and ReceivePreloads must
        /// build entry names the same way.
        /// </summary>
        private const string PreloadFolder = "Preload/";

        /// <summary>
        /// Set for the length of one Send or Receive and cleared in their finally blocks, whether
        /// they succeed or fail.
        /// </summary>
        public static bool SynchInProgress { get; private set; }

        internal static void Send(List<SyncDataType> dataTypes, SyncTransferMethod transferMethod, string folder)
        {
            var appLogic = SyncHelper.AppLogic;
            // For the filesystem method the package goes straight into the chosen folder, and
            // File.Create replaces any package already there. For the network method it is staged
            // locally and deleted after the upload.
            var packagePath = transferMethod == SyncTransferMethod.Filesystem
                                  ? Path.Combine(folder, SyncHelper.PackageFileName)
                                  : Path.Combine(SyncHelper.EnvironmentSettings.ApplicationDataPath, "upload-" + SyncHelper.PackageFileName);
            SynchInProgress = true;
            try
            {
                BackgroundJobManager.UpdateGUIForJobState("Building sync package..", 10, true);
                using (var zip = new ZipOutputStream(File.Create(packagePath)))
                {
                    // Distinct keeps a type that is listed twice from writing two entries with the
                    // same name.
                    foreach (var dataType in dataTypes.Distinct())
                    {
                        switch (dataType)
                        {
                            case SyncDataType.Playlist:
                                AddEntry(zip, dataType, SerializerHelper.SerializeToXml(appLogic.GetPlaylistArray()));
                                break;
                            case SyncDataType.Shortlist:
                                AddEntry(zip, dataType, SerializerHelper.SerializeToXml(appLogic.GetShortlistArray()));
                                break;
                            case SyncDataType.History:
                                AddEntry(zip, dataType, SerializerHelper.SerializeToXml(appLogic.GetDataAccessManager().LoadTrackHistory()));
                                break;
                            case SyncDataType.Filters:
                                AddEntry(zip, dataType, SerializerHelper.SerializeToXml(appLogic.GetFilters()));
                                break;
                            case SyncDataType.Settings:
                                // Settings use the string serializer rather than the XML one; the
                                // Settings branch of ReceiveDataType reads them back with the
                                // matching DeserializeFromString.
                                AddEntry(zip, dataType, SerializerHelper.SerializeToString(appLogic.GetApplicationSettings()));
                                break;
                            case SyncDataType.Preload:
                                // Only previews whose file still exists on disk are packaged. The
                                // track list entry is written first, and then each audio file gets
                                // its own entry named by its file name alone, which
                                // ReceivePreloads looks up again.
                                var preloaded = appLogic.GetPlaylistManager().GetPreloadedTracks()
                                                        .Concat(appLogic.GetShortlistManager().GetPreloadedTracks())
                                                        .Where(t => File.Exists(t.PreloadedPreviewURL)).ToList();
                                AddEntry(zip, dataType, SerializerHelper.SerializeToXml(preloaded));
                                foreach (var track in preloaded)
                                {
                                    zip.PutNextEntry(new ZipEntry(PreloadFolder + Path.GetFileName(track.PreloadedPreviewURL)));
                                    using (var preview = File.OpenRead(track.PreloadedPreviewURL))
                                    {
                                        preview.CopyTo(zip);
                                    }
                                    zip.CloseEntry();
                                }
                                break;
                        }
                    }
                }

                // The zip has been closed by the end of the using block, so the bytes read here
                // are the complete archive.
                if (transferMethod == SyncTransferMethod.Network)
                {
                    BackgroundJobManager.UpdateGUIForJobState("Sending sync package..", 60, true);
                    var settings = appLogic.GetApplicationSettings();
                    VendorHttp.PostBytes(VendorHttp.ApiBaseUrl + "Sync/Upload?" + VendorHttp.BuildQuery("ProfileId", settings.ProfileId.ToString(), "InstanceId", settings.ApplicationInstanceId),
                                         File.ReadAllBytes(packagePath), "application/octet-stream");
                    File.Delete(packagePath);
                }
                BackgroundJobManager.UpdateGUIForJobState("Sync package sent", 100, false);
                LogWriter.Info("Sync package sent [" + string.Join(",", dataTypes) + "] by [" + transferMethod + "]");
            }
            catch (SyncException)
            {
                // Rethrown unchanged, so messages such as the one from AddEntry reach the user
                // without the "Sending failed" wrapper.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure (I/O, serialisation, HTTP) is logged in full and reported with
                // the server-failure description.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Sync send failed"));
                throw new SyncException("Sending failed: " + VendorHttp.DescribeFailure(ex), ex);
            }
            finally
            {
                SynchInProgress = false;
            }
        }

        internal static void Receive(List<SyncDataType> dataTypes, SyncTransferMethod transferMethod, SynchWriteAction writeAction, string folder)
        {
            var appLogic = SyncHelper.AppLogic;
            string packagePath;
            SynchInProgress = true;
            try
            {
                if (transferMethod == SyncTransferMethod.Filesystem)
                {
                    packagePath = Path.Combine(folder, SyncHelper.PackageFileName);
                    // A missing package is reported with the folder it was looked for in, before
                    // any archive is opened.
                    if (!File.Exists(packagePath))
                    {
                        throw new SyncException("There is no sync package (" + SyncHelper.PackageFileName + ") in " + folder);
                    }
                }
                else
                {
                    BackgroundJobManager.UpdateGUIForJobState("Fetching sync package..", 5, true);
                    var settings = appLogic.GetApplicationSettings();
                    byte[] package;
                    try
                    {
                        package = VendorHttp.Send(VendorHttp.ApiBaseUrl + "Sync/Download?" + VendorHttp.BuildQuery("ProfileId", settings.ProfileId.ToString(), "InstanceId", settings.ApplicationInstanceId), "GET", null, null);
                    }
                    catch (System.Net.WebException ex)
                    {
                        // Only the download is wrapped here, so a failed fetch gets its own
                        // message rather than the general "Receiving failed" one.
                        throw new SyncException("No sync package could be fetched for your profile: " + VendorHttp.DescribeFailure(ex), ex);
                    }
                    packagePath = Path.Combine(SyncHelper.EnvironmentSettings.ApplicationDataPath, "download-" + SyncHelper.PackageFileName);
                    // The downloaded bytes are staged as a file because ZipFile opens an archive
                    // by path.
                    File.WriteAllBytes(packagePath, package);
                }

                using (var zip = new ZipFile(packagePath))
                {
                    // Preload is moved to the end, and the sort keeps the other types in their
                    // order. The preview files can only be attached to playlist and shortlist
                    // tracks that already exist locally, so those lists are received first.
                    var ordered = dataTypes.Distinct().OrderBy(t => t == SyncDataType.Preload ? 1 : 0).ToList();
                    for (int i = 0; i < ordered.Count; i++)
                    {
                        // Progress runs from 10 towards 100 in integer steps; with three types the
                        // steps are 10, 40 and 70.
                        BackgroundJobManager.UpdateGUIForJobState("Receiving " + ordered[i] + "..", 10 + 90 * i / ordered.Count, true);
                        // Types are applied one by one, so if a later type throws, the types
                        // applied before it stay applied.
                        ReceiveDataType(zip, ordered[i], writeAction);
                    }
                }

                if (transferMethod == SyncTransferMethod.Network)
                {
                    // Only the staged download is removed. A package in the user's folder is left
                    // in place, and the using block has already closed the archive.
                    File.Delete(packagePath);
                }
                BackgroundJobManager.UpdateGUIForJobState("Sync package received", 100, false);
                LogWriter.Info("Sync package received [" + string.Join(",", dataTypes) + "] with [" + writeAction + "]");
            }
            catch (SyncException)
            {
                // Clears the progress display, which would otherwise keep showing the last step,
                // before the user's message is passed on.
                BackgroundJobManager.UpdateGUIForJobState("", 0, false);
                throw;
            }
            catch (Exception ex)
            {
                BackgroundJobManager.UpdateGUIForJobState("", 0, false);
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Sync receive failed"));
                throw new SyncException("Receiving failed: " + ex.Message, ex);
            }
            finally
            {
                SynchInProgress = false;
            }
        }

        /// <summary>
        /// Reads the type's XML entry from the package and merges it into local data or replaces
        /// local data with it, according to writeAction. Only the Playlist, Shortlist and Filters
        /// branches check writeAction.
        /// </summary>
        private static void ReceiveDataType(ZipFile zip, SyncDataType dataType, SynchWriteAction writeAction)
        {
            var appLogic = SyncHelper.AppLogic;
            var text = ReadEntry(zip, dataType);
            switch (dataType)
            {
                case SyncDataType.Playlist:
                    var playlistTracks = SerializerHelper.DeserializeFromXml<List<DLL_Track>>(text);
                    // Received tracks are un-preloaded before they are added; the Preload step
                    // later points matching tracks at files in this installation's preload
                    // directory.
                    playlistTracks.ForEach(t => t.UnPreload());
                    if (writeAction == SynchWriteAction.Overwrite)
                    {
                        appLogic.ClearPlaylist();
                    }
                    // With Overwrite the list is cleared first; otherwise received tracks are
                    // added to or update the existing ones, and the add event is raised for the
                    // tracks that were returned.
                    var added = appLogic.AddOrUpdateTracksToPlaylist(playlistTracks, false);
                    appLogic.RaiseTracksAddedToPlaylistEvent(added);
                    break;
                case SyncDataType.Shortlist:
                    var shortlistTracks = SerializerHelper.DeserializeFromXml<List<DLL_Track>>(text);
                    shortlistTracks.ForEach(t => t.UnPreload());
                    if (writeAction == SynchWriteAction.Overwrite)
                    {
                        appLogic.ClearShortlist();
                    }
                    appLogic.GetShortlistManager().AddTracksToList(shortlistTracks, false).ForEach(appLogic.RaiseTrackLikedEvent);
                    appLogic.RaiseUpdateShortlistUIEvent();
                    break;
                case SyncDataType.History:
                    // History items are always added to the local history; no branch here clears
                    // it first.
                    appLogic.GetDataAccessManager().AddTrackHistoryItems(SerializerHelper.DeserializeFromXml<List<TrackHistoryItem>>(text));
                    break;
                case SyncDataType.Filters:
                    var filters = SerializerHelper.DeserializeFromXml<List<DLL_Filter>>(text);
                    if (writeAction == SynchWriteAction.Overwrite)
                    {
                        appLogic.SetFilters(filters);
                    }
                    else
                    {
                        var current = appLogic.GetFilters();
                        // When merging, a received filter is skipped only if a local filter has
                        // the same key and value. For example, with a local Genre=House, a
                        // received Genre=House is dropped and a received Genre=Techno is added.
                        appLogic.AddFilters(filters.Where(f => !current.Any(c => c.Key == f.Key && c.Value == f.Value)).ToList());
                    }
                    // Persisted in both modes, since SetFilters and AddFilters are each followed
                    // by this call.
                    appLogic.PersistFilters();
                    break;
                case SyncDataType.Settings:
                    var received = SerializerHelper.DeserializeFromString<DLL_Settings>(text);
                    // A null result means the Settings text could not be read, and the local
                    // settings are left untouched.
                    if (received == null)
                    {
                        throw new SyncException("The Settings data could not be read");
                    }
                    var local = appLogic.GetApplicationSettings();
                    // Identity, account and connection settings belong to this installation.
                    received.ApplicationInstanceId = local.ApplicationInstanceId;
                    received.ProfileId = local.ProfileId;
                    received.AutoSyncActive = local.AutoSyncActive;
                    received.GeoLocationCountryCode = local.GeoLocationCountryCode;
                    received.UseProxy = local.UseProxy;
                    received.ProxyAddress = local.ProxyAddress;
                    received.ProxyUsername = local.ProxyUsername;
                    received.ProxyPassword = local.ProxyPassword;
                    // The received settings are validated and saved only after the local identity,
                    // account and connection fields have been copied onto them.
                    received.ValidateSettings();
                    appLogic.SetAndSaveApplicationSettings(received);
                    break;
                case SyncDataType.Preload:
                    ReceivePreloads(zip, SerializerHelper.DeserializeFromXml<List<DLL_Track>>(text));
                    break;
            }
        }

        /// <summary>
        /// Attaches packaged preview files to local playlist and shortlist tracks that match
        /// received preloaded tracks and are not yet preloaded. Each file is extracted into the
        /// preload directory at most once, even when both lists match.
        /// </summary>
        private static void ReceivePreloads(ZipFile zip, List<DLL_Track> preloadedTracks)
        {
            var appLogic = SyncHelper.AppLogic;
            var preloadDirectory = SyncHelper.EnvironmentSettings.PreloadDirectory;
            Utils.EnsureDirectoryExists(preloadDirectory);
            foreach (var received in preloadedTracks)
            {
                var fileName = Path.GetFileName(received.PreloadedPreviewURL);
                var entry = zip.GetEntry(PreloadFolder + fileName);
                // A listed track whose audio entry is missing from the package is skipped, and
                // nothing is raised for it.
                if (entry == null)
                {
                    continue;
                }
                foreach (var listType in new[] { TrackListType.Playlist, TrackListType.Shortlist })
                {
                    var manager = listType == TrackListType.Playlist ? appLogic.GetPlaylistManager() : appLogic.GetShortlistManager();
                    var track = manager.GetTrackListItemThatMatches(received);
                    // Tracks with no local match, or that already have a preview, are left
                    // unchanged; the lookup is repeated for each list.
                    if (track == null || track.IsPreloaded())
                    {
                        continue;
                    }
                    var localPath = Path.Combine(preloadDirectory, fileName);
                    // An existing file with the same name is reused, not overwritten, so the
                    // second list's match points at the file extracted for the first.
                    if (!File.Exists(localPath))
                    {
                        using (var input = zip.GetInputStream(entry))
                        using (var output = File.Create(localPath))
                        {
                            input.CopyTo(output);
                        }
                    }
                    track.PreloadedPreviewURL = localPath;
                    // The new path is written to storage under the list it belongs to, and then
                    // the UI is told about that track.
                    appLogic.GetDataAccessManager().UpdateTrackInList(track, listType, "Preload");
                    appLogic.RaiseTrackUpdatedEvent(track, listType);
                }
            }
            // Raised once after the loop, even if no track was changed.
            appLogic.RaisePreloadsChangedEvent();
        }

        /// <summary>
        /// Writes one data type as a UTF-8 entry named after the type; a null serialisation result
        /// stops the whole package with a message that names the type.
        /// </summary>
        private static void AddEntry(ZipOutputStream zip, SyncDataType dataType, string content)
        {
            if (content == null)
            {
                throw new SyncException("The " + dataType + " data could not be packaged");
            }
            zip.PutNextEntry(new ZipEntry(dataType + ".xml"));
            var bytes = Encoding.UTF8.GetBytes(content);
            zip.Write(bytes, 0, bytes.Length);
            zip.CloseEntry();
        }

        /// <summary>
        /// Returns the UTF-8 text of a type's entry. Receiving a type that the sender did not
        /// include fails here with a message that names the type.
        /// </summary>
        private static string ReadEntry(ZipFile zip, SyncDataType dataType)
        {
            var entry = zip.GetEntry(dataType + ".xml");
            if (entry == null)
            {
                throw new SyncException("The sync package holds no " + dataType + " data");
            }
            using (var reader = new StreamReader(zip.GetInputStream(entry), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
