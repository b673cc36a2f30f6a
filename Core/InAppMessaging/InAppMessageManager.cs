/*
 * Keeps no messages in memory. Each operation loads the whole list from the DataAccessManager,
 * changes it and saves it back while holding MessagesLock, so storage stays the only copy.
 * SetupManager must run first, because every other method uses the fields it sets. GetMessage
 * applies the display rules in IsDisplayable and picks the message with the earliest ReleaseDate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using APICommon.InAppMessaging;

namespace Core.InAppMessaging
{
    /// <summary>
    /// Keeps the in-app messages the vendor's server queued, and picks the next one to show.
    /// </summary>
    public static class InAppMessageManager
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object MessagesLock = new object();
        private static ApplicationLogic _appLogic;
        private static DataAccessManager _dataAccessManager;

        /// <summary>
        /// Both references are kept in static fields and shared by all callers until SetupManager
        /// is called again.
        /// </summary>
        public static void SetupManager(ApplicationLogic appLogic, DataAccessManager dataAccessManager)
        {
            _appLogic = appLogic;
            _dataAccessManager = dataAccessManager;
        }

        /// <summary>
        /// Adds messages not already known (by MessageID).
        /// </summary>
        public static void QueueMessages(List<InAppMessage> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return;
            }

            lock (MessagesLock)
            {
                var stored = _dataAccessManager.LoadInAppMessages();
                // Messages without an id are dropped. Because accepted messages are added to
                // stored at once, a repeated id within the same batch is also skipped.
                foreach (var message in messages.Where(m => !string.IsNullOrEmpty(m.MessageID)))
                {
                    if (stored.All(m => m.MessageID != message.MessageID))
                    {
                        LogWriter.Info("Queued in-app message [" + message.MessageID + "]");
                        stored.Add(message);
                    }
                }
                // The list is saved even when nothing new was added.
                _dataAccessManager.SaveInAppMessages(stored);
            }
        }

        /// <summary>
        /// The oldest released message this installation should still show, or null.
        /// </summary>
        public static InAppMessage GetMessage()
        {
            lock (MessagesLock)
            {
                // OrderBy is stable, so messages with equal ReleaseDate keep their stored order.
                return _dataAccessManager.LoadInAppMessages()
                                         .Where(IsDisplayable)
                                         .OrderBy(m => m.ReleaseDate)
                                         .FirstOrDefault();
            }
        }

        public static void MarkMessageRead(string messageId)
        {
            UpdateMessage(messageId, m => m.Read = true);
        }

        public static void MarkMessageActionTaken(string messageId, string actionTaken)
        {
            UpdateMessage(messageId, m =>
                {
                    m.Read = true;
                    m.ActionTaken = actionTaken ?? "";
                });
        }

        private static void UpdateMessage(string messageId, Action<InAppMessage> change)
        {
            lock (MessagesLock)
            {
                var stored = _dataAccessManager.LoadInAppMessages();
                // Only the first message with the id changes; an unknown id changes and saves
                // nothing.
                var message = stored.FirstOrDefault(m => m.MessageID == messageId);
                if (message != null)
                {
                    change(message);
                    _dataAccessManager.SaveInAppMessages(stored);
                }
            }
        }

        private static bool IsDisplayable(InAppMessage message)
        {
            if (message.ReleaseDate > DateTime.Now)
            {
                return false;
            }
            // DateTime.MinValue means the message has no expiry date.
            if (message.ExpirationDate != DateTime.MinValue && message.ExpirationDate < DateTime.Now)
            {
                return false;
            }

            // Under ExpirationDate, a message without a date is shown until it has been read.
            switch (message.ExpirationCriteria)
            {
                case ExpirationCriterias.NotRead:
                    if (message.Read) return false;
                    break;
                case ExpirationCriterias.NoActionTaken:
                    if (!string.IsNullOrEmpty(message.ActionTaken)) return false;
                    break;
                case ExpirationCriterias.ExpirationDate:
                    if (message.ExpirationDate == DateTime.MinValue && message.Read) return false;
                    break;
            }

            // Any platform identifier containing "mac", ignoring case, counts as Mac; other target
            // values pass this check.
            var isMac = (ApplicationLogic.PlatformIdentifier ?? "").IndexOf("mac", StringComparison.OrdinalIgnoreCase) >= 0;
            if ((message.TargetPlatform == TargetPlatforms.Mac && !isMac) || (message.TargetPlatform == TargetPlatforms.Windows && isMac))
            {
                return false;
            }

            // An empty TargetVersions list means every version; otherwise the current code version
            // string must be listed exactly.
            if (message.TargetVersions.Count > 0 && !message.TargetVersions.Contains(ApplicationLogic.GetCodeVersion().ToString()))
            {
                return false;
            }

            // A ProfileId of -1 or less means no profile. A display criterion other than the three
            // tested here is never shown.
            var hasProfile = _appLogic.GetApplicationSettings().ProfileId > -1;
            return message.DisplayCriteria == DisplayCriterias.All ||
                   (message.DisplayCriteria == DisplayCriterias.WithProfile && hasProfile) ||
                   (message.DisplayCriteria == DisplayCriterias.WithoutProfile && !hasProfile);
        }
    }
}
