/*
 * Asks the configuration service for newer datasource configurations. It serializes the local info
 * to XML, posts it as the form field "info", and deserializes the reply as a list of
 * TrackDatasourceConfig. Every failure path is logged and turned into an empty list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using Core;
using log4net;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// Client of the vendor's datasource configuration service.
    /// </summary>
    public static class TrackDatasourceConfigManager
    {
        /// <summary>
        /// The logger is named after the declaring type, which MethodBase finds at run time.
        /// </summary>
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string ConfigurationUpdatesUrl = "http://www.vendor-site.example/api/datasourceconfig/updates";

        /// <summary>
        /// Sends what this installation holds and returns the newer configurations the service offers.
        /// Returns an empty list, never null, when the service cannot be reached or answers nonsense.
        /// </summary>
        public static List<TrackDatasourceConfig> GetNewTrackDatasourceConfigurations(LocalTrackDatasourceConfigInfo info)
        {
            try
            {
                string infoXml;
                using (var writer = new StringWriter())
                {
                    new XmlSerializer(typeof(LocalTrackDatasourceConfigInfo)).Serialize(writer, info);
                    infoXml = writer.ToString();
                }

                var fetcher = new ContentFetcher(ConfigurationHelper.sConfigurationPath, false, Encoding.UTF8);
                // 10000 ms means the update check gives up after ten seconds.
                fetcher.TimeoutMilliseconds = 10000;
                string response = fetcher.PostContent(ConfigurationUpdatesUrl, new NameValueCollection { { "info", infoXml } });
                // An empty reply is treated as "no updates" before deserializing, because
                // XmlSerializer would throw on empty input.
                if (string.IsNullOrEmpty(response))
                {
                    return new List<TrackDatasourceConfig>();
                }

                using (var reader = new StringReader(response))
                {
                    // The reply must be XML whose root is the default name for a
                    // List<TrackDatasourceConfig>, ArrayOfTrackDatasourceConfig. Any other root
                    // throws and ends in the catch below.
                    var configs = (List<TrackDatasourceConfig>)new XmlSerializer(typeof(List<TrackDatasourceConfig>)).Deserialize(reader);
                    LogWriter.Info("Datasource configuration updates received [" + (configs == null ? 0 : configs.Count) + "]");
                    return configs ?? new List<TrackDatasourceConfig>();
                }
            }
            catch (Exception e)
            {
                // Network errors, timeouts and malformed XML all come here, and the caller sees
                // them only as an empty list.
                LogWriter.Warn("No datasource configuration updates: " + e.Message);
                return new List<TrackDatasourceConfig>();
            }
        }
    }
}
