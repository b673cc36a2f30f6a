using System;
using System.Net;

namespace Core
{
    /// <summary>
    /// A WebClient whose web requests go through ContentFetcher's redirect and proxy; a local file
    /// is copied as WebClient itself copies it.
    /// </summary>
    public class WebClientEx : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            if (address.IsFile)
                return base.GetWebRequest(address);
            return ContentFetcher.CreateRequest(address.OriginalString);
        }
    }
}
