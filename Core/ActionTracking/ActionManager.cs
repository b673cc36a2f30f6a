/*
 * Keeps a store of user actions in the DataAccessManager that SetDataAccessManager supplies. That
 * call must come first, or every method fails on a null manager. Each operation loads the whole
 * collection, changes it and saves it back while holding one lock. This covers adding actions,
 * listing the unconsumed ones, flagging sent ones as consumed by id, and pruning.
 */
using System;
using System.Linq;
using System.Reflection;
using APICommon.ActionTracking;
using APICommon.Common;

namespace Core.ActionTracking
{
    /// <summary>
    /// Records user actions; they go to the vendor's server with the next profile update.
    /// </summary>
    public static class ActionManager
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string AddToShortlistActionType = "AddToShortlist";
        private const string RecheckPricesActionType = "RecheckPrices";
        /// <summary>
        /// Actions older than 90 days are dropped by CleanDeadActions even if they were never
        /// consumed.
        /// </summary>
        private const int DeadActionAgeDays = 90;

        /// <summary>
        /// Serializes the load-change-save cycles inside this process, so two concurrent saves
        /// cannot overwrite each other's additions.
        /// </summary>
        private static readonly object ActionsLock = new object();
        private static DataAccessManager _dataAccessManager;

        public static void SetDataAccessManager(DataAccessManager dataAccessManager)
        {
            _dataAccessManager = dataAccessManager;
        }

        public static void SaveAddToShortlistAction(DLL_Track track)
        {
            // The detail reads "Artist - Title [Source]" and uses only the first source. For
            // example, a track with no sources gives "Artist - Title []".
            var source = track.Sources.Count > 0 ? track.Sources[0].Source : "";
            SaveAction(AddToShortlistActionType, track.Artist + " - " + track.Title + " [" + source + "]");
        }

        public static void SaveRecheckPricesAction()
        {
            SaveAction(RecheckPricesActionType, "");
        }

        public static UserActionCollection GetActionsToConsumeRemotely()
        {
            lock (ActionsLock)
            {
                // Returns a snapshot. Actions saved after this call are not included and stay
                // unconsumed for a later round.
                return new UserActionCollection(_dataAccessManager.LoadUserActions().Where(a => !a.Consumed));
            }
        }

        public static void MarkActionsConsumed(UserActionCollection consumedActions)
        {
            lock (ActionsLock)
            {
                // Matching is by ActionId against a fresh load, so actions added since the
                // collection was taken are kept, and ids no longer stored are ignored.
                var consumedIds = consumedActions.Select(a => a.ActionId).ToList();
                var actions = _dataAccessManager.LoadUserActions();
                foreach (var action in actions.Where(a => consumedIds.Contains(a.ActionId)))
                {
                    action.Consumed = true;
                }
                _dataAccessManager.SaveUserActions(actions);
            }
        }

        /// <summary>
        /// Drops consumed actions, and actions too old to be worth sending.
        /// </summary>
        public static void CleanDeadActions()
        {
            lock (ActionsLock)
            {
                var actions = _dataAccessManager.LoadUserActions();
                // An action survives only if it is unconsumed and was created within the last 90
                // local-time days. An action created 91 days ago is removed even if unsent.
                var liveActions = new UserActionCollection(actions.Where(a => !a.Consumed && a.Created > DateTime.Now.AddDays(-DeadActionAgeDays)));
                // The store is rewritten only when at least one action was dropped.
                if (liveActions.Count != actions.Count)
                {
                    LogWriter.Debug("Removing [" + (actions.Count - liveActions.Count) + "] dead actions");
                    _dataAccessManager.SaveUserActions(liveActions);
                }
            }
        }

        private static void SaveAction(string actionType, string detail)
        {
            lock (ActionsLock)
            {
                var actions = _dataAccessManager.LoadUserActions();
                // The id is a new GUID in "N" format, which is 32 hex digits without hyphens.
                // Created uses local time, which the age check compares against.
                actions.Add(new UserAction { ActionId = Guid.NewGuid().ToString("N"), ActionType = actionType, Created = DateTime.Now, Detail = detail });
                _dataAccessManager.SaveUserActions(actions);
            }
        }
    }
}
