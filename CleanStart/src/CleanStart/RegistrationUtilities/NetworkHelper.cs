using CleanStart.Dropbox;
using Ixvevo.Bridge.Log;
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace CleanStart.RegistrationUtilities
{
    public static class NetworkHelper
    {
        public static bool IsConnectedToNetwork()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// The text encoded as the value of a form field.
        /// </summary>
        public static string GetUrlEncodedData(string text)
        {
            return WebUtility.UrlEncode(text);
        }

        /// <summary>
        /// Posts the already encoded form body and returns the response's body, or "" on any failure.
        /// </summary>
        public static string PostDataToServer(string data, string url)
        {
            try
            {
                using (var response = DropboxNetworkHelper.PostToServerAsynchronous(url, data, "application/x-www-form-urlencoded", null).Result)
                {
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception e)
            {
                BridgeEventSource.Log.CommandError("Unable to post the data to " + url, e.Message);
                return string.Empty;
            }
        }
    }
}
