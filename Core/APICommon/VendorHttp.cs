/*
 * Performs raw HTTP exchanges. CreateRequest applies the shared settings: the redirected URL,
 * timeouts, user agent and the static Proxy. Send writes an optional body and reads the whole
 * reply into memory. GetString, PostForm and PostBytes wrap Send and decode the reply as UTF-8.
 * DescribeFailure turns the exceptions those calls throw into readable text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Core;

namespace APICommon
{
    /// <summary>
    /// HTTP access to the vendor's API and the sign-in service. Every request goes through
    /// ContentFetcher.RedirectUrl and the proxy set by ApiUtils.SetProxy.
    /// </summary>
    internal static class VendorHttp
    {
        internal const string ApiBaseUrl = "http://www.vendor-site.example/api/";
        /// <summary>
        /// 30000 ms, or 30 seconds, is used both for waiting on the response and for each read or
        /// write on the streams.
        /// </summary>
        internal const int TimeoutMilliseconds = 30000;

        /// <summary>
        /// Shared by every request. While it is null, requests connect directly with no proxy.
        /// </summary>
        internal static IWebProxy Proxy;

        internal static HttpWebRequest CreateRequest(string url, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(ContentFetcher.RedirectUrl(url));
            request.Method = method;
            request.Timeout = TimeoutMilliseconds;
            request.ReadWriteTimeout = TimeoutMilliseconds;
            // Only a null agent string falls back to the fixed name. An empty string is sent as it
            // is.
            request.UserAgent = ApplicationLogic.UserAgentString ?? "Trackhunter";
            request.Proxy = Proxy;
            return request;
        }

        internal static string BuildQuery(params string[] keysAndValues)
        {
            var query = new StringBuilder();
            // Arguments are read as key/value pairs, and an odd trailing key is dropped. For
            // example, ("q", "a b", "x") gives "q=a%20b". A null value becomes empty, but a null
            // key makes Uri.EscapeDataString throw.
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
            {
                if (query.Length > 0)
                {
                    query.Append('&');
                }
                query.Append(Uri.EscapeDataString(keysAndValues[i])).Append('=').Append(Uri.EscapeDataString(keysAndValues[i + 1] ?? ""));
            }
            return query.ToString();
        }

        internal static byte[] Send(string url, string method, byte[] body, string contentType)
        {
            var request = CreateRequest(url, method);
            // Content type and length must be set before GetRequestStream, because HttpWebRequest
            // rejects them afterwards. A null body sends no content at all.
            if (body != null)
            {
                request.ContentType = contentType;
                request.ContentLength = body.Length;
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }
            }

            // GetResponse throws WebException for error statuses, so this method returns only for
            // successful replies. A reply without a stream yields an empty array.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var responseStream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                if (responseStream != null)
                {
                    responseStream.CopyTo(memory);
                }
                return memory.ToArray();
            }
        }

        internal static string GetString(string url)
        {
            // The reply is decoded as UTF-8 whatever charset the server declares.
            return Encoding.UTF8.GetString(Send(url, "GET", null, null));
        }

        internal static string PostForm(string url, params string[] keysAndValues)
        {
            var body = Encoding.UTF8.GetBytes(BuildQuery(keysAndValues));
            return Encoding.UTF8.GetString(Send(url, "POST", body, "application/x-www-form-urlencoded; charset=utf-8"));
        }

        internal static string PostBytes(string url, byte[] body, string contentType)
        {
            return Encoding.UTF8.GetString(Send(url, "POST", body, contentType));
        }

        /// <summary>
        /// The text of a failed response (status and body), for logs and user messages.
        /// </summary>
        internal static string DescribeFailure(Exception ex)
        {
            var webException = ex as WebException;
            // Only a WebException that carries a response has a status code. Timeouts and
            // connection failures have no Response and fall through to the plain message.
            if (webException != null && webException.Response != null)
            {
                var response = (HttpWebResponse)webException.Response;
                string body = "";
                // If reading the error body fails, the body is left empty so that the status line
                // can still be returned.
                try
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        body = reader.ReadToEnd();
                    }
                }
                catch (Exception)
                {
                }
                // Produces text such as "404 Not Found: reason", and drops the colon part when the
                // body is empty.
                return (int)response.StatusCode + " " + response.StatusDescription + (body.Length > 0 ? ": " + body : "");
            }
            return ex.Message;
        }
    }
}
