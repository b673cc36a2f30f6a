using System;
using System.Collections.Generic;

namespace APICommon.InAppMessaging
{
    public enum TargetPlatforms
    {
        All,
        Windows,
        Mac
    }

    /// <summary>
    /// When a message stops being shown: once read, once an action button was used, or after ExpirationDate.
    /// </summary>
    public enum ExpirationCriterias
    {
        NotRead,
        NoActionTaken,
        ExpirationDate
    }

    /// <summary>
    /// Which installations show a message: all, only those with a remote profile, or only those without.
    /// </summary>
    public enum DisplayCriterias
    {
        All,
        WithProfile,
        WithoutProfile
    }

    public class InAppMessageActionButton
    {
        public InAppMessageActionButton()
        {
            Label = "";
            URL = "";
        }

        public InAppMessageActionButton(string label, string url)
        {
            Label = label;
            URL = url;
        }

        public string Label { get; set; }
        public string URL { get; set; }
    }

    /// <summary>
    /// A message the vendor's server queues for this installation; shown as a web page with action buttons.
    /// Read and ActionTaken are kept locally.
    /// </summary>
    public class InAppMessage
    {
        public InAppMessage()
        {
            MessageID = "";
            URL = "";
            TargetVersions = new List<string>();
            ActionButtons = new List<InAppMessageActionButton>();
            ActionTaken = "";
        }

        public InAppMessage(string messageId, DateTime releaseDate, TargetPlatforms targetPlatform, List<string> targetVersions, ExpirationCriterias expirationCriteria, DisplayCriterias displayCriteria, string url, DateTime expirationDate, List<InAppMessageActionButton> actionButtons)
            : this()
        {
            MessageID = messageId;
            ReleaseDate = releaseDate;
            TargetPlatform = targetPlatform;
            if (targetVersions != null)
            {
                TargetVersions = targetVersions;
            }
            ExpirationCriteria = expirationCriteria;
            DisplayCriteria = displayCriteria;
            URL = url;
            ExpirationDate = expirationDate;
            if (actionButtons != null)
            {
                ActionButtons = actionButtons;
            }
        }

        public string MessageID { get; set; }
        public DateTime ReleaseDate { get; set; }
        public TargetPlatforms TargetPlatform { get; set; }
        public List<string> TargetVersions { get; set; }
        public ExpirationCriterias ExpirationCriteria { get; set; }
        public DisplayCriterias DisplayCriteria { get; set; }
        public string URL { get; set; }
        public DateTime ExpirationDate { get; set; }
        public List<InAppMessageActionButton> ActionButtons { get; set; }
        public bool Read { get; set; }
        public string ActionTaken { get; set; }
    }
}
