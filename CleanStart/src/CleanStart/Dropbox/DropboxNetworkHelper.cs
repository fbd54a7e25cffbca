namespace CleanStart.Dropbox
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;

    /// <summary>
    /// Network helper class
    /// </summary>
    internal class DropboxNetworkHelper
    {
        /// <summary>
        /// This will get a dictionary object with default header key value pairs.
        /// </summary>
        /// <returns>ReadOnlyDictionary</returns>
        internal static ReadOnlyDictionary<string, string> GetDefaultHeader()
        {
            var defaultHeaders = new Dictionary<string, string>();
            defaultHeaders.Add("Content-Type", "application/json");

            return new ReadOnlyDictionary<string, string>(defaultHeaders);
        }

        /// <summary>
        ///  Post http request to url and retrives http response 
        /// </summary>
        /// <param name="urlToPost">Server URL</param>
        /// <param name="contentToPost">string message</param>
        /// <param name="contentType">content type</param>
        /// <param name="readOnlyHeaderDictionary">header dictionary</param>
        /// <param name="authenticationHeader">null if not bearer authorize hearder</param>
        /// <returns>Response</returns>
        internal static Task<HttpResponseMessage> PostToServerAsynchronous(string urlToPost, string contentToPost, string contentType, IReadOnlyDictionary<string, string> readOnlyHeaderDictionary, AuthenticationHeaderValue authenticationHeader = null)
        {
            // An invalid or relative URL throws UriFormatException right away instead of returning
            // a Task.
            Uri urlToPostURIObject = new Uri(urlToPost);

            // Contains("http") accepts both http and https. On rejection, this returns a null
            // Task, so a caller that awaits it gets a NullReferenceException. A null body or
            // content type makes Trim throw.
            if (!urlToPostURIObject.Scheme.Contains("http")
                || contentToPost.Trim() == string.Empty
                || contentType.Trim() == string.Empty)
            {
                return null;
            }

            return Task.Run(async () =>
            {
                HttpResponseMessage response = null;

                // A new client is made per call and disposed in finally. PostAsync buffers the
                // response body by default, so callers can still read it afterwards.
                HttpClient client = new HttpClient();
                StringContent content = null;
                try
                {
                    // Three minutes; a timeout surfaces as TaskCanceledException from the task.
                    client.Timeout = new System.TimeSpan(0, 3, 0);

                    // Traverse thru the dictinoary and set Header values accordingly
                    if (readOnlyHeaderDictionary != null && readOnlyHeaderDictionary.Count > 0)
                    {
                        foreach (var item in readOnlyHeaderDictionary)
                        {
                            // The result is ignored: content headers such as Content-Type are
                            // rejected on request headers, so the body's type comes from
                            // contentType alone.
                            client.DefaultRequestHeaders.TryAddWithoutValidation(item.Key, item.Value);
                        }
                    }

                    // Set "if-modified-since" header which can bypasses the cache entirely.
                    client.DefaultRequestHeaders.TryAddWithoutValidation("If-Modified-Since", "Mon, 27 Mar 1972 00:00:00 GMT");

                    client.DefaultRequestHeaders.UserAgent.ParseAdd("IXVEVO JumpStart");

                    if (authenticationHeader != null)
                    {
                        // Replaces any Authorization header set from the dictionary.
                        client.DefaultRequestHeaders.Authorization = authenticationHeader;
                    }
                    
                    content = new StringContent(contentToPost, System.Text.Encoding.UTF8, contentType);

                    // Non-success statuses do not throw; the response is returned for the caller
                    // to inspect.
                    response = await client.PostAsync(urlToPostURIObject, content);
                }
                finally
                {
                    client.Dispose();
                    content?.Dispose();
                }
                return response;
            });
        }
    }
}
