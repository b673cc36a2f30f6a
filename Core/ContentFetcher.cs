/*
 * Sends HTTP requests for one datasource and returns the response body as text. GetContent,
 * PostContent and PostContentAsParameters all end in Fetch, which takes a request from the static
 * CreateRequest (URL rewritten by RedirectUrl, shared proxy, gzip and deflate decoding), adds this
 * instance's cookies for the caller's URL, writes any form body, keeps returned cookies and
 * decodes the body. The redirect base and proxy are static and shared by every instance and by
 * DownloadCoverArtFromURL, while cookies, encoding, user agent and timeout belong to each
 * instance.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Fetches pages for one datasource, keeping that datasource's cookies between requests. Every
    /// request is sent through RedirectUrl, so the appSettings value OutboundRequestBase can point
    /// every outbound request of the program at one server.
    /// </summary>
    public class ContentFetcher
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string OutboundRequestBaseKey = "OutboundRequestBase";
        /// <summary>
        /// Null means not yet read from appSettings; the getter fills it on first use and keeps it,
        /// and assigning null through the setter makes the next read go back to appSettings.
        /// </summary>
        private static string _outboundRequestBase;
        private static IWebProxy _proxy;

        private readonly CookieContainer _cookieContainer = new CookieContainer();
        private readonly Encoding _encoding;
        private readonly bool _logResponses;
        private string _userAgent;
        private bool _warnOnConnectError = true;

        /// <summary>
        /// Reset at the start of each Fetch, so it only describes the most recent request of this
        /// instance.
        /// </summary>
        public bool ConnectErrorRaised { get; private set; }
        public int TimeoutMilliseconds { get; set; }

        public ContentFetcher(string configurationPath, bool logResponses, Encoding encoding)
        {
            _logResponses = logResponses;
            // A null encoding falls back to UTF-8; this encoding is only used when a response
            // names no charset the runtime knows.
            _encoding = encoding ?? Encoding.UTF8;
            _userAgent = ApplicationLogic.UserAgentString;
            TimeoutMilliseconds = 30000;
        }

        /// <summary>
        /// The base every outbound request is sent to, as &lt;base&gt;/host/path?query. Set here by
        /// tests, otherwise read from the appSettings key OutboundRequestBase; empty means direct.
        /// </summary>
        public static string OutboundRequestBase
        {
            get
            {
                if (_outboundRequestBase != null)
                {
                    return _outboundRequestBase;
                }
                try
                {
                    // Read once: under Mono the appSettings read back empty once System.Web has
                    // been used.
                    _outboundRequestBase = ConfigurationManager.AppSettings[OutboundRequestBaseKey] ?? "";
                }
                catch (Exception)
                {
                    _outboundRequestBase = "";
                }
                return _outboundRequestBase;
            }
            set { _outboundRequestBase = value; }
        }

        /// <summary>
        /// scheme://host[:port]/path?query becomes &lt;OutboundRequestBase&gt;/host/path?query when the
        /// base is set. Other URLs, and URLs already on the base, are returned unchanged.
        /// </summary>
        public static string RedirectUrl(string url)
        {
            string redirectBase = OutboundRequestBase;
            if (string.IsNullOrEmpty(redirectBase) || string.IsNullOrEmpty(url))
            {
                return url;
            }
            // Trailing slashes are dropped so that exactly one '/' separates the base from the
            // host.
            redirectBase = redirectBase.TrimEnd('/');
            // A URL already pointing at the base is not wrapped again, so RedirectUrl can run more
            // than once on the same URL without nesting the base.
            if (url.StartsWith(redirectBase + "/", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            Uri uri;
            // Relative URLs and schemes other than http and https, for example ftp, pass through
            // untouched.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                !(uri.Scheme.Equals(Uri.UriSchemeHttp) || uri.Scheme.Equals(Uri.UriSchemeHttps)))
            {
                return url;
            }

            string rest = url.Substring(url.IndexOf("://", StringComparison.Ordinal) + 3);
            int pathStart = rest.IndexOfAny(new[] { '/', '?' });
            string pathAndQuery = (pathStart >= 0) ? rest.Substring(pathStart) : "/";
            int fragmentStart = pathAndQuery.IndexOf('#');
            if (fragmentStart >= 0)
            {
                pathAndQuery = pathAndQuery.Substring(0, fragmentStart);
            }
            if (pathAndQuery.StartsWith("?"))
            {
                pathAndQuery = "/" + pathAndQuery;
            }

            return redirectBase + "/" + uri.Host + pathAndQuery;
        }

        /// <summary>
        /// The proxy for every request made from now on; null for a direct connection.
        /// </summary>
        public static void SetProxy(WebProxy proxy)
        {
            // Static, so it changes the proxy for every instance; requests already created keep
            // the proxy they were given.
            _proxy = proxy;
        }

        /// <summary>
        /// A request for the (redirected) URL with the proxy set by SetProxy.
        /// </summary>
        public static HttpWebRequest CreateRequest(string url)
        {
            // WebRequest.Create returns an HttpWebRequest for http and https URLs, which this cast
            // relies on.
            var request = (HttpWebRequest)WebRequest.Create(RedirectUrl(url));
            if (_proxy != null)
            {
                request.Proxy = _proxy;
            }
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return request;
        }

        public void SetUserAgent(string userAgent)
        {
            _userAgent = userAgent;
        }

        public void SetWarnOnConnectError(bool warnOnConnectError)
        {
            _warnOnConnectError = warnOnConnectError;
        }

        public CookieContainer GetCookieContainer()
        {
            return _cookieContainer;
        }

        public string GetContent(string url)
        {
            return Fetch(url, "GET", null);
        }

        /// <summary>
        /// Posts to the URL without its query string, sending the query string as the form body.
        /// </summary>
        public string PostContentAsParameters(string url)
        {
            int queryStart = url.IndexOf('?');
            if (queryStart < 0)
            {
                return Fetch(url, "POST", "");
            }
            return Fetch(url.Substring(0, queryStart), "POST", url.Substring(queryStart + 1));
        }

        public string PostContent(string url, NameValueCollection form)
        {
            var body = new StringBuilder();
            if (form != null)
            {
                // Every value of a multi-valued key becomes its own key=value pair, both
                // URL-encoded (a space becomes '+'), joined by '&'; a null form still posts, with
                // an empty body.
                foreach (string key in form.AllKeys)
                {
                    string[] values = form.GetValues(key) ?? new string[0];
                    foreach (string value in values)
                    {
                        if (body.Length > 0)
                        {
                            body.Append('&');
                        }
                        body.Append(HttpUtility.UrlEncode(key)).Append('=').Append(HttpUtility.UrlEncode(value));
                    }
                }
            }
            return Fetch(url, "POST", body.ToString());
        }

        private string Fetch(string url, string method, string formBody)
        {
            ConnectErrorRaised = false;
            LogWriter.Debug(method + " [" + url + "]");
            try
            {
                HttpWebRequest request = CreateRequest(url);
                request.Method = method;
                // Cookies are kept under the store's own address, whichever server the request goes to.
                Uri originalUri;
                // A relative URL leaves originalUri null, and then no cookies are sent or kept for
                // this request.
                Uri.TryCreate(url, UriKind.Absolute, out originalUri);
                if (originalUri != null)
                {
                    // The container is not attached to the request; only the cookies matching the
                    // original URL are copied into a Cookie header.
                    string cookieHeader = _cookieContainer.GetCookieHeader(originalUri);
                    if (!string.IsNullOrEmpty(cookieHeader))
                    {
                        request.Headers[HttpRequestHeader.Cookie] = cookieHeader;
                    }
                }
                request.Timeout = TimeoutMilliseconds;
                request.ReadWriteTimeout = TimeoutMilliseconds;
                if (!string.IsNullOrEmpty(_userAgent))
                {
                    request.UserAgent = _userAgent;
                }
                if (formBody != null)
                {
                    // The body is always UTF-8, matching the charset in the content type, whatever
                    // encoding this instance reads responses with; ContentLength has to be set
                    // before the request stream is opened.
                    byte[] bodyBytes = Encoding.UTF8.GetBytes(formBody);
                    request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                    request.ContentLength = bodyBytes.Length;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                    }
                }

                // GetResponse throws WebException for HTTP error statuses as well as for network
                // failures, so both reach the catch below.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    string setCookie = response.Headers[HttpResponseHeader.SetCookie];
                    if (originalUri != null && !string.IsNullOrEmpty(setCookie))
                    {
                        try
                        {
                            // A malformed Set-Cookie is logged and dropped so the page body is
                            // still returned.
                            _cookieContainer.SetCookies(originalUri, setCookie);
                        }
                        catch (CookieException ce)
                        {
                            LogWriter.Warn("Cookie not kept [" + setCookie + "] " + ce.Message);
                        }
                    }
                    Encoding encoding = _encoding;
                    if (!string.IsNullOrEmpty(response.CharacterSet))
                    {
                        try
                        {
                            // Quotes around the charset name are removed; a name the runtime does
                            // not know throws ArgumentException and the instance encoding stays in
                            // use.
                            encoding = Encoding.GetEncoding(response.CharacterSet.Trim('"'));
                        }
                        catch (ArgumentException)
                        {
                        }
                    }
                    using (var reader = new StreamReader(response.GetResponseStream(), encoding))
                    {
                        string content = reader.ReadToEnd();
                        if (_logResponses)
                        {
                            LogWriter.Debug("Response [" + content + "]");
                        }
                        return content;
                    }
                }
            }
            catch (WebException we)
            {
                // Only these four statuses count as a connect error; HTTP error statuses and other
                // failures are thrown without setting the flag.
                if (we.Status == WebExceptionStatus.ConnectFailure || we.Status == WebExceptionStatus.NameResolutionFailure ||
                    we.Status == WebExceptionStatus.Timeout || we.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                {
                    ConnectErrorRaised = true;
                    if (_warnOnConnectError)
                    {
                        LogWriter.Warn("Connect error [" + we.Status + "] URL[" + url + "]");
                    }
                }
                // The exception thrown here is not caught by the general catch below, since catch
                // clauses of one try do not handle each other's throws.
                throw new ContentFetchException("Failed fetching [" + url + "]: " + we.Message, we);
            }
            catch (Exception e)
            {
                throw new ContentFetchException("Failed fetching [" + url + "]: " + e.Message, e);
            }
        }

        /// <summary>
        /// Saves the image at the URL as targetPath plus the image's own extension (from its content
        /// type, else from the URL). Returns the saved path, or null when nothing was saved.
        /// </summary>
        public static string DownloadCoverArtFromURL(string url, string targetPath)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(targetPath))
            {
                return null;
            }
            try
            {
                // A protocol-relative URL such as //example.com/c.png is given http: before the
                // request is made.
                if (url.StartsWith("//"))
                {
                    url = "http:" + url;
                }
                HttpWebRequest request = CreateRequest(url);
                // The application user agent and a fixed 30-second timeout are used, not the
                // settings or cookies of any instance.
                request.UserAgent = ApplicationLogic.UserAgentString;
                request.Timeout = 30000;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    string extension = ImageExtension(response.ContentType, url);
                    if (extension == null)
                    {
                        LogWriter.Warn("Not an image [" + response.ContentType + "] URL[" + url + "]");
                        return null;
                    }
                    // Example: targetPath covers/album with content type image/png saves
                    // covers/album.png; a targetPath already ending in .png stays as it is.
                    string savePath = targetPath.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                                          ? targetPath
                                          : targetPath + extension;
                    string directory = Path.GetDirectoryName(savePath);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    using (Stream responseStream = response.GetResponseStream())
                    using (FileStream fileStream = File.Create(savePath))
                    {
                        responseStream.CopyTo(fileStream);
                    }
                    return savePath;
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed downloading cover art [" + url + "]"));
                return null;
            }
        }

        /// <summary>
        /// Known image types in the content type win; because Contains is used, values such as
        /// image/pjpeg also map to .jpg.
        /// </summary>
        private static string ImageExtension(string contentType, string url)
        {
            string type = (contentType ?? "").ToLowerInvariant();
            if (type.Contains("jpeg") || type.Contains("jpg")) return ".jpg";
            if (type.Contains("png")) return ".png";
            if (type.Contains("gif")) return ".gif";
            if (type.Contains("bmp")) return ".bmp";
            // Only an image/ type, an empty type or octet-stream fall back to the URL's extension,
            // read from the part before any '?'.
            if (type.StartsWith("image/") || type.Equals("") || type.Contains("octet-stream"))
            {
                string urlExtension = Path.GetExtension(url.Split('?')[0]).ToLowerInvariant();
                if (urlExtension == ".jpg" || urlExtension == ".jpeg" || urlExtension == ".png" ||
                    urlExtension == ".gif" || urlExtension == ".bmp")
                {
                    // Example: application/octet-stream with a URL ending c.JPEG?s=1 gives .jpeg,
                    // which is stored as .jpg.
                    return urlExtension == ".jpeg" ? ".jpg" : urlExtension;
                }
                // An image/ type with no known extension, such as image/webp, is saved as .jpg; an
                // empty or octet-stream type without one yields null and nothing is saved.
                return type.StartsWith("image/") ? ".jpg" : null;
            }
            return null;
        }
    }

    /// <summary>
    /// A page could not be fetched: network failure or an HTTP error status.
    /// </summary>
    public class ContentFetchException : Exception
    {
        public ContentFetchException(string message) : base(message)
        {
        }

        /// <summary>
        /// Fetch always uses this overload, so InnerException holds the original error, for example
        /// a WebException whose Status a caller can check.
        /// </summary>
        public ContentFetchException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
