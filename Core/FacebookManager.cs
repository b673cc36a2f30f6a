/*
 * Handles sign-in with the sign-in service through a web dialog shown by the caller, and keeps the
 * signed-in account in one FacebookAccountState, which is loaded at construction and written back
 * by SaveState. Sign-in relies on the caller showing GetLoginUrl and passing the address the
 * dialog ends on to LoginIsLikely and then PerformLogin. PerformLogin reads the access token from
 * that address, fetches the profile from the graph service and stores the avatar locally. The
 * getters return empty strings until a token is held, and ClearLogin discards everything. Share
 * dialogs are not opened here; they are handed to subscribers of OpenWebDialogEvent.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Web;
using APICommon;
using APICommon.Common;
using APICommon.Login;
using Core.WebDialog;
using Newtonsoft.Json.Linq;

namespace Core
{
    /// <summary>
    /// The account: sign-in through the sign-in service's web pages, the signed-in user's details and avatar, sharing.
    /// </summary>
    public class FacebookManager
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void OpenWebDialogEventHandler(WebDialogSpec webDialogSpec);
        /// <summary>
        /// Raised by OpenShareDialog with the dialog to show; when nothing is subscribed, a share
        /// request does nothing.
        /// </summary>
        public event OpenWebDialogEventHandler OpenWebDialogEvent;

        private const string AppId = "TH_APP_ID";
        private const string LoginSuccessUrl = "https://www.facebook.com/connect/login_success.html";
        private const string LoginDialogUrl = "https://www.facebook.com/dialog/oauth";
        private const string LogoutUrl = "https://www.facebook.com/logout.php";
        private const string FeedDialogUrl = "https://www.facebook.com/dialog/feed";
        private const string GraphUrl = "https://graph.facebook.com/";
        private const string FanpageUrl = "https://www.facebook.com/vendorsite";
        private const string ApplicationShareUrl = "http://www.vendor-site.example/";
        /// <summary>
        /// The downloaded avatar and the placeholder are both written under this one name in the
        /// data path, so each overwrites the other.
        /// </summary>
        private const string AvatarFileName = "avatar.png";

        private readonly DataAccessManager _dataAccessManager;
        private readonly string _dataPath;
        /// <summary>
        /// Null, or holding an empty token, means signed out; PerformLogin replaces it whole and
        /// ClearLogin sets it to null.
        /// </summary>
        private FacebookAccountState _state;

        public FacebookManager(DataAccessManager dataAccessManager, string dataPath)
        {
            _dataAccessManager = dataAccessManager;
            _dataPath = dataPath;
            // This can be null when nothing is stored, so each reader goes through IsConnected or
            // a null check.
            _state = _dataAccessManager.LoadFacebookAccountState();
        }

        public bool IsConnected()
        {
            return _state != null && !string.IsNullOrEmpty(_state.AccessToken);
        }

        public string GetUserId()
        {
            return IsConnected() ? _state.UserId : "";
        }

        public string GetUsersName()
        {
            return IsConnected() ? _state.Name : "";
        }

        public string GetUsersEmailAddress()
        {
            return IsConnected() ? _state.Email : "";
        }

        /// <summary>
        /// The local avatar image (a 1 pixel placeholder when the picture could not be had), or "" when not connected.
        /// </summary>
        public string GetUserAvatarPath()
        {
            if (!IsConnected())
            {
                return "";
            }
            // A missing or deleted file is replaced by a placeholder. The new path is kept only in
            // memory until SaveState writes it.
            if (string.IsNullOrEmpty(_state.AvatarPath) || !File.Exists(_state.AvatarPath))
            {
                _state.AvatarPath = WritePlaceholderAvatar();
            }
            return _state.AvatarPath;
        }

        public string GetFanpageUrl()
        {
            return FanpageUrl;
        }

        public string GetLoginUrl()
        {
            // response_type=token asks for the token in the fragment of the redirect, where
            // GetResponseValue finds it; scope=email asks for the address that PerformLogin
            // requires.
            return LoginDialogUrl + "?client_id=" + AppId + "&redirect_uri=" + Uri.EscapeDataString(LoginSuccessUrl) + "&response_type=token&scope=email";
        }

        public string GetLogoutUrl()
        {
            var token = _state != null ? _state.AccessToken : "";
            // This also works when signed out, sending an empty token; the ?? guards a stored
            // state whose token is null.
            return LogoutUrl + "?next=" + Uri.EscapeDataString(LoginSuccessUrl) + "&access_token=" + Uri.EscapeDataString(token ?? "");
        }

        public bool URLIsFacebookCancelLoginUrl(string url)
        {
            // Arriving at the success address with an error parameter, rather than a token, counts
            // as a cancelled sign-in.
            return IsLoginSuccessAddress(url) && GetResponseValue(url, "error") != null;
        }

        /// <summary>
        /// True when the dialog has reached the success address with an access token.
        /// </summary>
        public bool LoginIsLikely(string responseData)
        {
            return IsLoginSuccessAddress(responseData) && !string.IsNullOrEmpty(GetResponseValue(responseData, "access_token"));
        }

        public FacebookLoginResult PerformLogin(string responseData)
        {
            // A missing token returns before any network call. Every failure return below leaves
            // the previous _state untouched.
            var token = GetResponseValue(responseData, "access_token");
            if (string.IsNullOrEmpty(token))
            {
                return new FacebookLoginResult(false, "MissingToken");
            }

            JObject profile;
            try
            {
                // Any failure in the request or in parsing the JSON goes to the catch and returns
                // ProfileUnavailable.
                profile = JObject.Parse(VendorHttp.GetString(GraphUrl + "me?fields=id,name,email&access_token=" + Uri.EscapeDataString(token)));
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed reading the account profile: " + VendorHttp.DescribeFailure(ex)));
                return new FacebookLoginResult(false, "ProfileUnavailable");
            }

            // A missing JSON field casts to null, so an absent id or email falls into the checks
            // below.
            var userId = (string)profile["id"];
            if (string.IsNullOrEmpty(userId))
            {
                return new FacebookLoginResult(false, "ProfileUnavailable");
            }
            var email = (string)profile["email"];
            if (string.IsNullOrEmpty(email))
            {
                return new FacebookLoginResult(false, "MissingEmail");
            }

            // The state is built only once both id and email are known, then saved so the sign-in
            // survives a restart; a missing name becomes "".
            _state = new FacebookAccountState { AccessToken = token, UserId = userId, Name = (string)profile["name"] ?? "", Email = email };
            _state.AvatarPath = DownloadAvatar(userId);
            SaveState();
            LogWriter.Info("Signed in as [" + _state.Name + "]");
            return new FacebookLoginResult(true, "");
        }

        public void ClearLogin()
        {
            if (_state != null && !string.IsNullOrEmpty(_state.AvatarPath) && File.Exists(_state.AvatarPath))
            {
                try
                {
                    File.Delete(_state.AvatarPath);
                }
                catch (Exception ex)
                {
                    LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed removing avatar"));
                }
            }
            // The state is cleared before SaveState, so storage receives null.
            _state = null;
            TrackhunterApiLoginManager.Logout();
            SaveState();
        }

        public void SaveState()
        {
            // Writing null when not connected means a state without a token is never stored.
            _dataAccessManager.SaveFacebookAccountState(IsConnected() ? _state : null);
        }

        public void ShareTrackWithDialog(string title, string url)
        {
            OpenShareDialog(title, url);
        }

        public void ShareTrackhunterWithDialog()
        {
            OpenShareDialog("Trackhunter: find new music", ApplicationShareUrl);
        }

        private void OpenShareDialog(string name, string link)
        {
            var spec = new WebDialogSpec
                {
                    Action = WebDialogActions.FacebookShare,
                    Title = "Share on Facebook",
                    URL = FeedDialogUrl + "?app_id=" + AppId + "&link=" + Uri.EscapeDataString(link ?? "") + "&name=" + Uri.EscapeDataString(name ?? "") +
                          "&redirect_uri=" + Uri.EscapeDataString(LoginSuccessUrl)
                };
            if (OpenWebDialogEvent != null)
            {
                OpenWebDialogEvent(spec);
            }
        }

        private static bool IsLoginSuccessAddress(string url)
        {
            // This matches the path fragment anywhere in the address, ignoring case, so the host
            // and any query or fragment do not affect it.
            return !string.IsNullOrEmpty(url) && url.IndexOf("/connect/login_success.html", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A value from the fragment or the query of the success address.
        /// </summary>
        private static string GetResponseValue(string url, string key)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            var start = url.IndexOfAny(new[] { '?', '#' });
            if (start < 0)
            {
                return null;
            }
            // Every '?' and '#' after the first becomes '&', which merges the query and the
            // fragment into one list. For example, "…html?x=1#access_token=abc" becomes
            // "x=1&access_token=abc". Values are URL-decoded, and an absent key gives null.
            var values = HttpUtility.ParseQueryString(url.Substring(start + 1).Replace('#', '&').Replace('?', '&'));
            return values[key];
        }

        private string DownloadAvatar(string userId)
        {
            var avatarPath = Path.Combine(_dataPath, AvatarFileName);
            try
            {
                // The bytes are loaded as an image and saved again as PNG, so a response that is
                // not an image fails over to the placeholder.
                var bytes = VendorHttp.Send(GraphUrl + Uri.EscapeDataString(userId) + "/picture?type=normal", "GET", null, null);
                using (var image = Image.FromStream(new MemoryStream(bytes)))
                {
                    image.Save(avatarPath, ImageFormat.Png);
                }
                return avatarPath;
            }
            catch (Exception ex)
            {
                LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "No avatar picture, using a placeholder"));
                return WritePlaceholderAvatar();
            }
        }

        private string WritePlaceholderAvatar()
        {
            var avatarPath = Path.Combine(_dataPath, AvatarFileName);
            try
            {
                // A 1 by 1 bitmap gives callers a file to show. If even this write fails, "" is
                // returned and GetUserAvatarPath tries again on its next call.
                using (var placeholder = new Bitmap(1, 1))
                {
                    placeholder.Save(avatarPath, ImageFormat.Png);
                }
                return avatarPath;
            }
            catch (Exception ex)
            {
                LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed writing placeholder avatar"));
                return "";
            }
        }
    }

    /// <summary>
    /// The outcome of PerformLogin. ErrorCode is "" on success, otherwise MissingToken,
    /// ProfileUnavailable or MissingEmail.
    /// </summary>
    public class FacebookLoginResult
    {
        public FacebookLoginResult(bool loginSuccessful, string errorCode)
        {
            LoginSuccessful = loginSuccessful;
            ErrorCode = errorCode;
        }

        public bool LoginSuccessful { get; private set; }
        public string ErrorCode { get; private set; }
    }

    /// <summary>
    /// The signed-in account as stored between runs.
    /// </summary>
    public class FacebookAccountState
    {
        /// <summary>
        /// Non-empty exactly when IsConnected returns true.
        /// </summary>
        public string AccessToken { get; set; }
        public string UserId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Full path of the PNG under the data path, or "" when no file could be written.
        /// </summary>
        public string AvatarPath { get; set; }
    }
}
