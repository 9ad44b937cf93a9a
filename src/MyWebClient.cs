/*
 * WebClient whose requests take their timeout from the request_timeout setting, in whole
 * milliseconds; PaymentApi.POST uses it.
 */
using System;
using System.Net;

namespace Resto.Front.Api.M2Plugin
{
    public class MyWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest webRequest = base.GetWebRequest(uri);
            webRequest.Timeout = (int)Properties.Settings.Default.request_timeout.TotalMilliseconds;
            return webRequest;
        }
    }
}
