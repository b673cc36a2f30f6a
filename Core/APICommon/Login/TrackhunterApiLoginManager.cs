/*
 * Keeps the profile id of the last sign-in in one static field: IsLoggedIn reads it, Logout clears
 * it, and the sign-in call sets it. The sign-in call posts the account details, the instance id
 * and the current profile id, reads ProfileId from the XML answer and stores it. A refusal, an
 * unreadable answer and a network failure all leave the state logged out and return -1 instead of
 * throwing.
 */
using System;
using System.Reflection;
using System.Xml.Linq;
using APICommon.Common;

namespace APICommon.Login
{
    /// <summary>
    /// Signs this installation into the vendor's API with the sign-in service's account and keeps the profile id.
    /// </summary>
    public static class TrackhunterApiLoginManager
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// -1 means logged out; being static, it is one state for the whole process.
        /// </summary>
        private static int _loggedInProfileId = -1;

        public static bool IsLoggedIn
        {
            // Any id of 0 or above counts as logged in.
            get { return _loggedInProfileId > -1; }
        }

        internal static void Logout()
        {
            _loggedInProfileId = -1;
        }

        /// <summary>
        /// Returns the profile id, or -1 when the server refuses or cannot be reached.
        /// </summary>
        public static int LoginWithFacebook(string facebookUserId, string name, string emailAddress, string applicationInstanceId, int currentProfileId)
        {
            try
            {
                var response = VendorHttp.PostForm(VendorHttp.ApiBaseUrl + "Login/Facebook",
                                                   "FacebookUserId", facebookUserId,
                                                   "Name", name,
                                                   "Email", emailAddress,
                                                   "InstanceId", applicationInstanceId,
                                                   "CurrentProfileId", currentProfileId.ToString());
                var root = XDocument.Parse(response).Root;
                // A missing ProfileId element casts to null, so int.Parse throws and the catch
                // below treats it as a failed sign-in.
                var profileId = int.Parse((string)root.Element("ProfileId"));
                if (profileId < 0)
                {
                    // A negative id is a refusal; a missing Error element logs as empty brackets.
                    LogWriter.Warn("Login refused [" + (string)root.Element("Error") + "]");
                    _loggedInProfileId = -1;
                    return -1;
                }
                _loggedInProfileId = profileId;
                LogWriter.Info("Logged in with profile [" + profileId + "]");
                return profileId;
            }
            catch (Exception ex)
            {
                // Logged at Error level together with the failure description, then the state is
                // reset as for a refusal.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Login failed: " + VendorHttp.DescribeFailure(ex)));
                _loggedInProfileId = -1;
                return -1;
            }
        }
    }
}
