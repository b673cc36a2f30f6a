/*
 * Builds a diagnostic zip holding version details, the current settings and the log files, then
 * uploads such a zip to the vendor's server. CreateApplicationReport writes the archive into the
 * configured report folder and hands back its path. SendApplicationReport takes that path, posts
 * the raw bytes and turns the XML reply into a SendCrashReportResult. Both methods catch every
 * exception, log it, and report failure through their return value instead of throwing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using APICommon;
using APICommon.Common;
using Core.SyncLogic;
using ICSharpCode.SharpZipLib.Zip;

namespace Core
{
    public static partial class Utils
    {
        private static readonly log4net.ILog ReportLogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Zips the logs, the settings and the version information (and the exception, when given) into the
        /// report folder; returns the zip's path, or null when it could not be made.
        /// </summary>
        public static string CreateApplicationReport(Exception exception, string reportName)
        {
            try
            {
                var reportFolder = ConfigurationHelper.sApplicationReportLocation;
                if (!EnsureDirectoryExists(reportFolder))
                {
                    return null;
                }
                // The local timestamp has one-second resolution. Two reports with the same name
                // created within one second get the same path, and File.Create then overwrites the
                // first.
                var reportPath = Path.Combine(reportFolder, reportName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip");

                var version = new StringBuilder();
                version.AppendLine("Version: " + ApplicationLogic.GetCodeVersion());
                version.AppendLine("Platform: " + ApplicationLogic.PlatformIdentifier);
                version.AppendLine("OS: " + Environment.OSVersion);
                version.AppendLine("CLR: " + Environment.Version);
                version.AppendLine("Created: " + DateTime.Now.ToString("s"));
                version.AppendLine(ApplicationLogic.DetailedVersionInformation);
                if (exception != null)
                {
                    // The exception details follow a blank line after the version block.
                    version.AppendLine().AppendLine(ErrorHandler.ExtractExceptionInfo(exception, reportName));
                }

                // Disposing the ZipOutputStream completes the archive, which is why the path is
                // returned only after this block.
                using (var zip = new ZipOutputStream(File.Create(reportPath)))
                {
                    AddReportEntry(zip, "VersionInformation.txt", Encoding.UTF8.GetBytes(version.ToString()));

                    if (SyncHelper.AppLogic != null)
                    {
                        var settings = ObjectCopier.Clone(SyncHelper.AppLogic.GetApplicationSettings());
                        // The password is blanked on the object returned by Clone before
                        // serializing, so it does not appear in Settings.xml.
                        settings.ProxyPassword = "";
                        // A null serialization result still produces an entry, just an empty one.
                        AddReportEntry(zip, "Settings.xml", Encoding.UTF8.GetBytes(SerializerHelper.SerializeToXml(settings) ?? ""));
                    }

                    var logFolder = Path.Combine(ConfigurationHelper.sConfigurationPath, "logs");
                    if (Directory.Exists(logFolder))
                    {
                        // Only files directly in the logs folder are included, with no subfolders,
                        // each under a "logs/" prefix.
                        foreach (var logFile in Directory.GetFiles(logFolder))
                        {
                            // The sharing flags let the open succeed while the logger still holds
                            // the file open for writing.
                            using (var log = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (var memory = new MemoryStream())
                            {
                                // The log is buffered whole because AddReportEntry takes a byte
                                // array.
                                log.CopyTo(memory);
                                AddReportEntry(zip, "logs/" + Path.GetFileName(logFile), memory.ToArray());
                            }
                        }
                    }
                }
                return reportPath;
            }
            catch (Exception ex)
            {
                ReportLogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed creating application report"));
                return null;
            }
        }

        /// <summary>
        /// Uploads a report made by CreateApplicationReport to the vendor's server.
        /// </summary>
        public static SendCrashReportResult SendApplicationReport(string reportPath)
        {
            try
            {
                // Both query values come from the instance id and the report's bare file name. A
                // missing report file makes ReadAllBytes throw, which lands in the catch below.
                var response = VendorHttp.PostBytes(VendorHttp.ApiBaseUrl + "ApplicationReport?" +
                                                    VendorHttp.BuildQuery("InstanceId", ApplicationLogic.ApplicationInstanceId, "FileName", Path.GetFileName(reportPath)),
                                                    File.ReadAllBytes(reportPath), "application/octet-stream");
                var root = XDocument.Parse(response).Root;
                // A reply without a Success element counts as a failure, and a missing Message
                // element becomes an empty string.
                return new SendCrashReportResult { Successful = (bool?)root.Element("Success") ?? false, Message = (string)root.Element("Message") ?? "" };
            }
            catch (Exception ex)
            {
                ReportLogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed sending application report"));
                // Failures keep the same result shape as a normal reply, with the message
                // describing why the upload did not complete.
                return new SendCrashReportResult { Successful = false, Message = "The report could not be sent: " + VendorHttp.DescribeFailure(ex) };
            }
        }

        private static void AddReportEntry(ZipOutputStream zip, string name, byte[] content)
        {
            // Each entry is stamped with the current time and closed before the next one opens, so
            // the entries never overlap in the stream.
            zip.PutNextEntry(new ZipEntry(name) { DateTime = DateTime.Now });
            zip.Write(content, 0, content.Length);
            zip.CloseEntry();
        }
    }
}
