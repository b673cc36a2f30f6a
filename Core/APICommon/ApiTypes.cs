/*
 * Data types for the vendor API exchange: why a profile update is sent and what comes back, the
 * server's view of the profile, the values an installation id is hashed from, and the user actions
 * reported with each update.
 */
using System.Collections.Generic;
using APICommon.InAppMessaging;

namespace APICommon
{
    /// <summary>
    /// Why a profile update is sent.
    /// </summary>
    public enum PiggybackProfileUpdateContext
    {
        /// <summary>
        /// The numbers are fixed, but SendApplicationProfileUpdate sends the member name through
        /// context.ToString(), so renaming a member changes what the server receives.
        /// </summary>
        AppLoad = 0,
        AppExit = 1,
        DailyMaintenance = 2
    }

    /// <summary>
    /// The vendor's answer to a profile update.
    /// </summary>
    public class ProfileUpdatePiggybackResponse
    {
        public ProfileUpdatePiggybackResponse()
        {
            // Starts as an empty list so a response without messages can be enumerated without a
            // null check; the public setter can still replace it.
            InAppMessages = new List<InAppMessage>();
        }

        public RemoteAppProfile RemoteAppProfile { get; set; }
        public List<InAppMessage> InAppMessages { get; set; }
    }

    /// <summary>
    /// The server's view of the profile this installation belongs to.
    /// </summary>
    public class RemoteAppProfile
    {
        public RemoteAppProfile()
        {
            // -1 means no profile, the same value that DLL_Settings.ProfileId and the login
            // manager use for not logged in.
            ProfileId = -1;
            ProfileName = "";
        }

        public int ProfileId { get; set; }
        public string ProfileName { get; set; }
    }

    /// <summary>
    /// Marks the API library's assembly (its name and version are reported).
    /// </summary>
    public static class GeneralHelper
    {
    }
}

namespace APICommon.Authentication
{
    public class ApplicationInstanceEntity
    {
        /// <summary>
        /// GenerateApplicationInstanceIdFromEntity joins these three values with a timestamp;
        /// private setters keep them fixed after construction.
        /// </summary>
        public ApplicationInstanceEntity(string platformIdentifier, string applicationVersion, string randomKey)
        {
            PlatformIdentifier = platformIdentifier;
            ApplicationVersion = applicationVersion;
            RandomKey = randomKey;
        }

        public string PlatformIdentifier { get; private set; }
        public string ApplicationVersion { get; private set; }
        public string RandomKey { get; private set; }
    }
}

namespace APICommon.ActionTracking
{
    public class UserAction
    {
        public UserAction()
        {
            // Empty rather than null, so the action-line builder in ApiUtils can append them
            // directly; it still guards Detail, because the setter accepts null.
            ActionId = "";
            ActionType = "";
            Detail = "";
        }

        public string ActionId { get; set; }
        public string ActionType { get; set; }
        public System.DateTime Created { get; set; }
        public string Detail { get; set; }
        public bool Consumed { get; set; }
    }

    public class UserActionCollection : List<UserAction>
    {
        public UserActionCollection()
        {
        }

        /// <summary>
        /// Copies the given actions into the new list; a null sequence throws ArgumentNullException
        /// from the List constructor.
        /// </summary>
        public UserActionCollection(IEnumerable<UserAction> actions) : base(actions)
        {
        }
    }
}
