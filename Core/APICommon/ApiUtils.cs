/*
 * Client calls to the vendor API: a process-wide proxy setting, creation and format check of the
 * 40-character installation id, and the profile update. The update flattens the user actions into
 * text lines, posts them with the installation's id, platform, version, country and context, and
 * wraps the outcome in an ApiCallResult instead of throwing. Every request goes through
 * VendorHttp, whose proxy SetProxy sets, so the proxy has to be set before an update is sent.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using APICommon.ActionTracking;
using APICommon.Authentication;
using APICommon.Common;

namespace APICommon
{
    /// <summary>
    /// Client of the vendor's API: installation id and profile update.
    /// </summary>
    public static class ApiUtils
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A SHA-1 hash is 20 bytes, and two hex digits per byte give 40 characters.
        /// </summary>
        private const int InstanceIdLength = 40;

        /// <summary>
        /// The proxy for every vendor API request; null means a direct connection.
        /// </summary>
        public static void SetProxy(WebProxy proxy)
        {
            VendorHttp.Proxy = proxy;
        }

        public static bool ApplicationInstanceIdIsValid(string applicationInstanceId)
        {
            // Only lowercase hex passes, matching the x2 format used when the id is generated; an
            // id with uppercase letters such as "A1..." is rejected.
            return !string.IsNullOrEmpty(applicationInstanceId) &&
                   applicationInstanceId.Length == InstanceIdLength &&
                   applicationInstanceId.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        public static string GenerateApplicationInstanceIdFromEntity(ApplicationInstanceEntity entity)
        {
            // The current UTC ticks make each call return a different id even for identical entity
            // values, so an id cannot be recreated from the entity later and must be kept.
            var source = entity.PlatformIdentifier + "|" + entity.ApplicationVersion + "|" + entity.RandomKey + "|" + DateTime.UtcNow.Ticks;
            using (var sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(source));
                // Each byte becomes two lowercase digits, e.g. 0x0A gives "0a", so the 20 hash
                // bytes give the 40 characters the validator expects.
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Sends this installation's profile and the unconsumed actions; on success Message holds
        /// the ProfileUpdatePiggybackResponse XML.
        /// </summary>
        public static ApiCallResult SendApplicationProfileUpdate(string applicationInstanceId, string platformIdentifier, Version applicationVersion, string geoLocationCountryCode, UserActionCollection actions, PiggybackProfileUpdateContext context)
        {
            var actionLines = new StringBuilder();
            // With null actions the Actions field is sent as an empty string.
            if (actions != null)
            {
                foreach (var action in actions)
                {
                    // One line per action: id|type|timestamp|detail plus a newline. In Detail,
                    // newlines become spaces and '|' becomes '/', so "a|b\nc" is sent as "a/b c"
                    // and the detail keeps the line and field layout.
                    actionLines.Append(action.ActionId).Append('|').Append(action.ActionType).Append('|')
                               .Append(action.Created.ToString("yyyy-MM-ddTHH:mm:ss")).Append('|')
                               .Append((action.Detail ?? "").Replace('\n', ' ').Replace('|', '/')).Append('\n');
                }
            }

            try
            {
                // applicationVersion.ToString() runs inside the try, so a null version ends in the
                // catch and is returned as a failed result; a null country is sent as empty.
                var response = VendorHttp.PostForm(VendorHttp.ApiBaseUrl + "ProfileUpdate",
                                                   "InstanceId", applicationInstanceId,
                                                   "Platform", platformIdentifier,
                                                   "Version", applicationVersion.ToString(),
                                                   "Country", geoLocationCountryCode ?? "",
                                                   "Context", context.ToString(),
                                                   "Actions", actionLines.ToString());
                // On success Message is the raw response text; the call label carries the context,
                // e.g. "ProfileUpdate(AppLoad)".
                return new ApiCallResult("ProfileUpdate(" + context + ")", true, response);
            }
            catch (Exception ex)
            {
                LogWriter.Debug(ErrorHandler.ExtractExceptionInfo(ex, "Profile update failed"));
                // The exception is logged at Debug level and never rethrown, so callers learn of a
                // failure only by checking Success.
                return new ApiCallResult("ProfileUpdate(" + context + ")", false, VendorHttp.DescribeFailure(ex));
            }
        }
    }

    public class ApiCallResult
    {
        public ApiCallResult(string call, bool success, string message)
        {
            Call = call;
            Success = success;
            Message = message;
        }

        public string Call { get; private set; }
        public bool Success { get; private set; }
        public string Message { get; private set; }

        public override string ToString()
        {
            // E.g. "ProfileUpdate(AppExit) failed: " followed by the failure description.
            return string.Format("{0} {1}: {2}", Call, Success ? "succeeded" : "failed", Message);
        }
    }
}
