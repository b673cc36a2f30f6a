/*
 * One transformation step on a scraped value: Type names the step, Match and Value are its
 * arguments, and ScrapeConfig holds a nested item config for steps that read further data.
 */
using System;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// One step applied to a scraped value, such as "replace", "takeafter" or "get-from-url".
    /// </summary>
    [Serializable]
    public class PostProcess
    {
        public string Type { get; set; }
        public string Match { get; set; }
        public string Value { get; set; }
        public TrackDataItemConfig ScrapeConfig { get; set; }

        public PostProcess() : this("", "", "", null)
        {
        }

        public PostProcess(string type) : this(type, "", "", null)
        {
        }

        public PostProcess(string type, string match) : this(type, match, "", null)
        {
        }

        public PostProcess(string type, string match, string value) : this(type, match, value, null)
        {
        }

        public PostProcess(string type, string match, string value, TrackDataItemConfig scrapeConfig)
        {
            // Every constructor ends here, so the three strings are never null after construction;
            // ScrapeConfig may stay null.
            Type = type ?? "";
            Match = match ?? "";
            Value = value ?? "";
            ScrapeConfig = scrapeConfig;
        }
    }
}
