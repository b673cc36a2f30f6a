using System;
using APICommon.Common;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// What this installation holds: sent to the vendor's API when asking for newer configurations.
    /// </summary>
    [Serializable]
    public class LocalTrackDatasourceConfigInfo
    {
        public string ApplicationInstanceID { get; set; }
        public string ApplicationVersion { get; set; }
        public SerializableDictionary<string, long> ConfigVersions { get; set; }

        public LocalTrackDatasourceConfigInfo()
        {
            ConfigVersions = new SerializableDictionary<string, long>();
        }
    }
}
