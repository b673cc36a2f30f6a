using System;
using System.Net;

namespace Core
{
    /// <summary>
    /// A WebClient whose requests go through ContentFetcher's redirect and proxy.
    /// </summary>
    public class WebClientEx : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            return ContentFetcher.CreateRequest(address.OriginalString);
        }
    }
}
