/*
 * Downloads and launches the Dropbox installer described by a JSON request. The request gives a
 * delay in minutes, an access token, an OEM code, a server URL and a caller id. It asks the server
 * for a pre-authenticated installer URL, saves the installer beside the executing assembly, checks
 * that the file is signed by DropboxSignerName and starts it elevated in the requesting user's
 * session. A static semaphore lets one request do this work at a time. The request and its raw
 * JSON are kept in fields so the download completion handler, SendEvent and ShowToast can read
 * them later. Every response is a JSON string from FormatResponse, and a toast is shown whenever
 * its error flag is true.
 */
namespace CleanStart.Dropbox
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using BridgeExtension;
    using BridgeExtension.Message;
    using BridgeExtension.Session;
    using Ixvevo.Bridge.CleanStart;
    using Ixvevo.Bridge.Common;
    using Ixvevo.Bridge.Log;
    using Ixvevo.Bridge.Message;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using NativeInterop;
    using Windows.Foundation.Collections;

    /// <summary>
    /// This class will download and install dropbox client
    /// </summary>
    public class DropboxDownloadHelper
    {
        /// <summary>
        /// This will hold dropbox dowload message instance to track the status of the request.(Success/failure)
        /// </summary>
        private HPBridgeRequestMessage _requestMessage;

        /// <summary>
        /// This will mangage the hp protected structure.
        /// </summary>
        private ProtectedSettings _protectedSettings;

        /// <summary>
        /// Static with a count of 1, so it is shared by all instances and lets one request at a
        /// time run the delay, URL lookup and download; it is released in the finally block of
        /// DownloadAndInstallAsync.
        /// </summary>
        private static SemaphoreSlim _downloadRequestSemaphore = new SemaphoreSlim(1);

        /// <summary>
        /// The only signer whose installer is started.
        /// </summary>
        private const string DropboxSignerName = "Dropbox, Inc";

        /// <summary>
        /// The installer always goes to the same file next to the executing assembly, so each
        /// download overwrites the previous one; the settings file path in the constructor is also
        /// built from this directory.
        /// </summary>
        private string install_path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DropboxInstaller.exe");
        /// <summary>
        /// Raw JSON of the current request, kept so the download completion handler, SendEvent and
        /// ShowToast can read the caller id and error message after DownloadAndInstallAsync has
        /// returned.
        /// </summary>
        private string _data = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        public DropboxDownloadHelper()
        {
            // The protected settings file lives in the same directory as the installer and
            // supplies the decrypted tokens used by SendEvent and ShowToast.
            _protectedSettings = new ProtectedSettings(Path.Combine(Path.GetDirectoryName(install_path), "set.hpps"));
        }

        /// <summary>
        /// This will download dropbox client from the download url and install it.
        /// </summary>
        /// <param name="data">Dropbox installation url , dnsName of dropbox certification file.</param>
        /// <param name="request">Hp Bridge Request message.</param>
        /// <returns>Download request status</returns>
        public async Task<string> DownloadAndInstallAsync(string data, HPBridgeRequestMessage request)
        {
            // Starts as a generic failure; the result of the Task.Run block or one of the catch
            // blocks replaces it.
            string response = FormatResponse(true, "DownloadAndInstallFailed", "Failed to download and install client");

            // Stored here because SendEvent, ShowToast and InstallDropboxClient read its UserId
            // later.
            _requestMessage = request;
            try
            {
                // Wait for another running request to complete.
                await _downloadRequestSemaphore.WaitAsync();
                // Set only after the semaphore is acquired, so SendEvent calls inside the block
                // below read this request's caller id.
                _data = data;
                // The whole sequence runs on the thread pool, and the string it returns becomes
                // the response.
                response = await Task.Run(async () =>
                {
                    string action = string.Empty;

                    // Malformed JSON throws here and ends in the generic catch, which returns an
                    // ApplicationException response.
                    var jsonObject = JObject.Parse(data);

                    //Sleep for N min before starting the download
                    double delayTime = 0;
                    // A missing or non-numeric delay leaves 0, so there is no wait; "2" waits two
                    // minutes and "0.5" waits thirty seconds. The semaphore is held during the
                    // wait, so queued requests wait as well.
                    double.TryParse((string)jsonObject["delay"], out delayTime);
                    Thread.Sleep(TimeSpan.FromMinutes(delayTime));

                    // The returned set always carries value, errorCode, error, errorSummary and
                    // hstatus, so the lookups below find their keys on every path.
                    var ValueSet = await TryToGetdownloadURL((string)jsonObject["accesstoken"], (string)jsonObject["dropboxoemcode"], (string)jsonObject["url"]);

                    // Empty on every failure path of TryToGetdownloadURL, which sends control to
                    // the else branch below.
                    string installerurl = (string)ValueSet["value"];

                    if (!string.IsNullOrEmpty(installerurl))
                    {
                        // The caller id picks the flow: "dropboxuwp" downloads and installs before
                        // returning, and any other value, including a missing one, downloads in
                        // the background.
                        if (string.Equals(GetCallerID(data), "dropboxuwp"))
                        {
                            using (var WebClient = new System.Net.WebClient())
                            {
                                SendEvent("Register", "DropboxDownloadStart");

                                // Download the file and save it to the installation path
                                WebClient.DownloadFile(new Uri(installerurl), install_path);
                            }

                            // On this path the install result is the response, so a signature or
                            // launch failure reaches the caller directly.
                            action = InstallDropboxClient(data);
                        }
                        else
                        {
                            // The WebClient is disposed when this block exits, right after
                            // DownloadFileAsync has started.
                            using (var WebClient = new System.Net.WebClient())
                            {
                                // setup in event handler
                                WebClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(DownloadWebClient_DownloadFileCompleted);
                                // DownloadFileAsync returns at once, and
                                // DownloadWebClient_DownloadFileCompleted handles the rest after
                                // this method has returned and released the semaphore.
                                WebClient.DownloadFileAsync(new Uri(installerurl), install_path);
                                SendEvent("Register", "DropboxDownloadStart");
                                // The response returned next has error false and empty fields, so
                                // no toast is shown for this path at the end of the method.
                                CleanStartEventSource.Log.CommandInfo($"{nameof(DropboxDownloadHelper)}:{nameof(DownloadAndInstallAsync)}", "start dropbox download");
                                // Return from here as we are downloading in async
                                return FormatResponse(false);
                            }
                        }
                    }
                    else
                    {
                        // Failed to get install URL from dropbox server
                        SendEvent("Register", "DropboxDownloadURLError");
                        // The server's error code, summary and HTTP status are passed through
                        // unchanged in the response below.
                        CleanStartEventSource.Log.CommandInfo($"{nameof(DropboxDownloadHelper)}:{nameof(DownloadAndInstallAsync)}", "failed to get installer url from dropbox server");
                        action = FormatResponse(true, (string)ValueSet["errorCode"], (string)ValueSet["errorSummary"], (string)ValueSet["hstatus"]);
                    }
                    return action;
                });
            }
            catch (System.Net.WebException we)
            {
                // hstatus is the HTTP status code when the exception carries a response; for
                // example a 403 reply gives "403", and no reply gives an empty string.
                response = FormatResponse(true, "NetworkError", "Failed to download and install client" + ", " + we.Message, DropboxDownloadHelper.GetStatusCode(we));
                CleanStartEventSource.Log.CommandError($"{nameof(DropboxDownloadHelper)}:{nameof(DownloadAndInstallAsync)}", "exception : " + we.Message);
            }

            catch (Exception ex)
            {
                response = FormatResponse(true, "ApplicationException", "Failed to download and install client" + ", " + ex.Message);
                CleanStartEventSource.Log.CommandError($"{nameof(DropboxDownloadHelper)}:{nameof(DownloadAndInstallAsync)}", "exception : " + ex.Message);
            }
            finally
            {
                // Paired with WaitAsync above, so the next queued request can run even after an
                // exception.
                _downloadRequestSemaphore.Release();
            }

                // The error flag is true for every failure response, so each failed request on the
                // synchronous or lookup path gets a toast; background download failures get theirs
                // from the completion handler.
                if (GetDownloadStatusfromMessage(response))
                {
                    ShowToast(data);
                }

            return response;
        }

        /// <summary>
        /// This event will trigger when dropbox download completed.
        /// </summary>
        /// <param name="sender">CurrentObject.</param>
        /// <param name="e">DownloadFile_Completed EventArgs.</param>
        private void DownloadWebClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            try
            {
                // Exactly one branch runs: cancelled, failed with an error, or finished, which
                // goes on to the install step.
                if (e.Cancelled)
                {
                    SendEvent("Register", "DropboxDownloadFailed");
                    CleanStartEventSource.Log.CommandError($"{nameof(DropboxDownloadHelper)}:{nameof(DownloadWebClient_DownloadFileCompleted)}", "Dropbox download cancelled");
                    ShowToast(_data);
                }
                else if (e.Error != null)
                {
                    SendEvent("Register", "DropboxDownloadFailed");

                    CleanStartEventSource.Log.CommandError($"{nameof(DropboxDownloadHelper)}:{nameof(DownloadWebClient_DownloadFileCompleted)}", e.Error.Message);
                    ShowToast(_data);
                }
                else
                {
                    // The response string returned here is discarded because the caller already
                    // has its reply; install failures still send events and show toasts inside
                    // InstallDropboxClient.
                    InstallDropboxClient(_data);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the install step is logged and turned into a toast instead of
                // escaping the event handler.
                CleanStartEventSource.Log.CommandInfo($"{nameof(DropboxDownloadHelper)}:{nameof(DownloadWebClient_DownloadFileCompleted)}", "exception : " + ex.Message);
                ShowToast(_data);
            }
        }

        /// <summary>
        /// This will install dropbox client.and send response to the caller.
        /// </summary>
        /// <returns>Status of InstallDropboxClient method.</returns>
        private string InstallDropboxClient(string data)
        {
            // Precondition check: Check if installer exists
            if (!File.Exists(install_path))
            {
                // A missing file means the download did not produce the installer, so it is
                // reported as DownloadFailed rather than as a certificate error.
                SendEvent("Register", "DropboxDownloadFailed");
                return FormatResponse(true, "DownloadFailed", "Failed to download and install client");
            }
            SendEvent("Register", "DropboxDownloadEnd");

            // Precondition check: Check if the packge is dropbox installer and signed by them. The
            // signer is fixed here, not taken from the request.
            if (BridgeSecurity.IsFileTrustedAndIssuedTo(install_path, DropboxSignerName))
            {
                // The session is looked up from the requesting user so the installer runs in that
                // user's session, not the session of this process.
                int sessionId = SessionsManager.GetSessionIdBasedOnUserName(_requestMessage.UserId);
                // The installer is started with the "/s" argument; false here means the elevated
                // process could not be created.
                if (NativeMethods2.CreateProcessElevated(install_path, "/s", sessionId))
                {
                    SendEvent("Register", "DropboxInstallStart");
                    CleanStartEventSource.Log.CommandInfo($"{nameof(DropboxDownloadHelper)}:{nameof(DownloadWebClient_DownloadFileCompleted)}", "start installing dropbox");
                    // Success means the installer process was started; this method does not wait
                    // for the installer to finish.
                    return FormatResponse(false, "InstallSuccess", "Successfully installed client");
                }
                else
                {
                    SendEvent("Register", "DropboxInstallFailed");
                    CleanStartEventSource.Log.CommandInfo($"{nameof(DropboxDownloadHelper)}:{nameof(DownloadWebClient_DownloadFileCompleted)}", "Failed to install dropbox, user token error");
                    ShowToast(data);
                    return FormatResponse(true, "InstallFailed", "Failed to install client");
                }
            }
            else
            {
                // An unsigned file or one issued to another signer is never run, and the caller
                // gets a CertificateError response.
                SendEvent("Register", "DropboxCertificateError");
                CleanStartEventSource.Log.CommandInfo($"{nameof(DropboxDownloadHelper)}:{nameof(DownloadWebClient_DownloadFileCompleted)}", "IsFileTrustedAndIssuedTo failed");
                ShowToast(data);
                return FormatResponse(true, "CertificateError", "certificate validation failed");
            }
        }

        /// <summary>
        /// This will extract status field  from the message.
        /// </summary>
        /// <param name="statusResponse">Response from server.</param>
        /// <returns>status in the response message</returns>
        private bool GetDownloadStatusfromMessage(string statusResponse)
        {
            // Every response from FormatResponse has a boolean "error" key, so this cast succeeds
            // for all responses produced in this class.
            var jsonObject = JObject.Parse(statusResponse);
            return (bool)jsonObject["error"];
        }

        /// <summary>
        /// This will exract CallerID from the message.
        /// </summary>
        /// <param name="data">Request message.</param>
        /// <returns>caller id</returns>
        private string GetCallerID(string data)
        {
            var jsonObject = JObject.Parse(data);
            // A missing "callerid" key yields null, which never equals "dropboxuwp", so such
            // requests take the non-"dropboxuwp" branches.
            string callerid = (string)jsonObject["callerid"];
            return callerid;
        }

        /// <summary>
        /// This will prepare the response for the request.
        /// </summary>
        /// <param name="errorStatus">true/false</param>
        /// <param name="errorCode">error code</param>
        /// <param name="erroReason">error reason</param>
        /// <returns>Formatted response</returns>
        private string FormatResponse(bool errorStatus, string errorCode = "", string erroReason = "", string hStatus = "")
        {
            // Builds a JSON object with four keys; FormatResponse(false) gives errorCode "", error
            // false, errorSummary "" and hstatus "".
            var valueSet = new ValueSet();
            valueSet.Add("errorCode", errorCode);
            valueSet.Add("error", errorStatus);
            valueSet.Add("errorSummary", erroReason);
            valueSet.Add("hstatus", hStatus);
            return JsonConvert.SerializeObject(valueSet);
        }

        /// <summary>
        ///  SendEvent
        /// </summary>
        /// <param name="GAEvent">Event</param>
        /// <param name="msg">message</param>
        /// <param name="username">username</param>
        /// <param name="token">token</param>
        /// <returns>bool value</returns>
        private async Task<bool> SendEvent(string GAevent, string msg, string username = "", string token = "")
        {

            // Defaults to the user who sent the current request.
            if (String.IsNullOrEmpty(username))
            {
                username = _requestMessage.UserId;
            }

            if (String.IsNullOrEmpty(token))
            {
                // The token comes from the protected settings file for that user.
                token = await _protectedSettings.GetTokenDecryted(username, HPBridgeMessageType.CleanStart);
            }
            Dictionary<string, string> customDimensions = new Dictionary<string, string>();
            // Custom dimension "59" is "OEM" for "dropboxuwp" callers and "JumpStart" for all
            // others.
            if (!string.Equals(GetCallerID(_data), "dropboxuwp"))
            {
                customDimensions.Add("59", "JumpStart");
            }
            else
            {
                customDimensions.Add("59", "OEM");
            }
            var formated = JsonConvert.SerializeObject(customDimensions);
            // The event name, message, serialized dimensions, user and token are handed to
            // GAMessage.Send3, and its result is returned.
            return GAMessage.Send3(GAevent, msg, formated, username, token);
        }

        /// <summary>
        /// To show toast notification
        /// </summary>
        /// <param name="data">data</param>
        /// <param name="username">username</param>
        /// <param name="token">token</param>
        /// <returns>void</returns>
        private async Task ShowToast(string data, string username = "", string token = "")
        {
            try
            {
                // "dropboxuwp" callers never get a toast, so failures for them are reported only
                // through the response and events.
                if (string.Equals(GetCallerID(data), "dropboxuwp"))
                {
                    return;
                }

                if (String.IsNullOrEmpty(username))
                {
                    username = _requestMessage.UserId;
                }

                if (String.IsNullOrEmpty(token))
                {
                    token = await _protectedSettings.GetTokenDecryted(username, HPBridgeMessageType.CleanStart);
                }

                JObject jsonObject = JObject.Parse(data);

                if (jsonObject != null)
                {
                    // The toast text is the request's own "errormessage" field, not the failure
                    // reason in the response.
                    ToastMessage.Send((string)jsonObject["errormessage"], username, token);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a failed toast never changes the response.
                CleanStartEventSource.Log.CommandError($"{nameof(DropboxDownloadHelper)}:ShowTost", "exception : " + ex.Message);
            }
        }

        /// <summary>
        /// This will prepare the response format.
        /// </summary>
        /// <param name="value">view url</param>
        /// <param name="errorStatus">true/false</param>
        /// <param name="errorCode">error code</param>
        /// <param name="errorSummary">Failed reason</param>
        /// <returns>formatted response</returns>
        private ValueSet PrepareResponse(string value, bool errorStatus, string errorCode, string errorSummary, string hStatus = "")
        {
            // Same keys as FormatResponse plus "value", which carries the installer URL on success
            // and an empty string otherwise.
            var valueSet = new ValueSet();
            valueSet.Add("value", value);
            valueSet.Add("errorCode", errorCode);
            valueSet.Add("error", errorStatus);
            valueSet.Add("errorSummary", errorSummary);
            valueSet.Add("hstatus", hStatus);
            return valueSet;
        }

        /// <summary>
        /// This will get install URL from the dropbox Server.
        /// </summary>
        /// <param name="access_token">access_token</param>
        /// <param name="dropboxoemcode">dropboxoemcode</param>
        /// <param name="downloadinstallerurl">downloadinstallerurl</param>
        /// <returns>response  - download url</returns>
        private async Task<ValueSet> TryToGetdownloadURL(string access_token, string dropboxoemcode, string downloadinstallerurl)
        {
            try
            {
                // An empty or missing access token skips the server call and falls through to the
                // AccessTokenError response at the end.
                if (!string.IsNullOrEmpty(access_token))
                {
                    var requestHeaders = new Dictionary<string, string>();
                    requestHeaders.Add("Content-Type", "application/json");
                    requestHeaders.Add("Authorization", $"Bearer {access_token}");
                    var tempHeaders = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(requestHeaders);

                    // The OEM code is posted as the request body with a JSON content type and a
                    // bearer token; if the helper returns no task, for a non-http scheme or an
                    // empty code, awaiting it throws and the generic catch gives an
                    // ApplicationException response.
                    var response = await DropboxNetworkHelper.PostToServerAsynchronous(downloadinstallerurl, dropboxoemcode, "application/json", tempHeaders);
                    var httpResponse = response;
                    
                    if (httpResponse != null && httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string responseString = await httpResponse.Content.ReadAsStringAsync();
                        if (!string.IsNullOrEmpty(responseString))
                        {
                            // The installer URL is read from the "url" field of the server's JSON
                            // reply.
                            string installerurl = (string)JObject.Parse(responseString)["url"];
                            if (!string.IsNullOrEmpty(installerurl))
                            {
                                CleanStartEventSource.Log.CommandInfo($"{nameof(DropboxDownloadHelper)}:{nameof(TryToGetdownloadURL)}-installerurl", "installer url received");
                                return PrepareResponse(installerurl, false, "NoError", "NoError", "200");
                            }
                        }
                        // A 200 reply with an empty body or no "url" field still fails, with
                        // hstatus "200".
                        return PrepareResponse(string.Empty, true, "NetworkError", "Failed to retrieve pre authenticated download url", ((int)httpResponse.StatusCode).ToString());
                    }
                    else
                    {
                        if (httpResponse != null)
                        {
                            string responseString = await httpResponse.Content.ReadAsStringAsync();
                            if (!string.IsNullOrEmpty(responseString))
                            {
                                CleanStartEventSource.Log.CommandInfo($"{nameof(DropboxDownloadHelper)}:{nameof(TryToGetdownloadURL)}",responseString);
                                // For a non-OK reply, its body becomes the error summary and its
                                // numeric status the hstatus, for example "401".
                                return PrepareResponse(string.Empty, true, "NetworkError", responseString, ((int)httpResponse.StatusCode).ToString());
                            }

                            return PrepareResponse(string.Empty, true, "NetworkError", "Failed to retrieve pre authenticated download url", ((int)httpResponse.StatusCode).ToString());
                        }
                       
                        CleanStartEventSource.Log.CommandInfo($"{nameof(DropboxDownloadHelper)}:{nameof(TryToGetdownloadURL)}", "error downloading dropbox installer url");
                        // No reply object at all leaves hstatus empty.
                        return PrepareResponse(string.Empty, true, "NetworkError", "httpResponse null, Failed to retrieve pre authenticated download url");
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                CleanStartEventSource.Log.CommandError($"{nameof(DropboxDownloadHelper)}:{nameof(TryToGetdownloadURL)}", "exception : " + ex.Message);
                // A WebException keeps the HTTP status code when the exception carries a response.
                return PrepareResponse(string.Empty, true, "NetworkError", ex.Message, DropboxDownloadHelper.GetStatusCode(ex));
            }
            catch (Exception ex)
            {
                CleanStartEventSource.Log.CommandError($"{nameof(DropboxDownloadHelper)}:{nameof(TryToGetdownloadURL)}", "exception : " +ex.Message);
                return PrepareResponse(string.Empty, true, "ApplicationException", ex.Message);
            }
            // Reached only when the access token is null or empty.
            return PrepareResponse(string.Empty, true, "AccessTokenError", "Invalid Access Token");
        }

        /// <summary>
        /// This will retrieve status code from web exception
        /// </summary>
        /// <param name="e">WebException object</param>
        /// <returns>Statuscode</returns>
        private static string GetStatusCode(System.Net.WebException e)
        {
            // A response object exists only when the server replied; for a 404 it gives "404", and
            // failures with no reply, such as a timeout, give an empty string.
            if (e.Response != null)
            {
                System.Net.HttpWebResponse hrs = (System.Net.HttpWebResponse)e.Response;
                return ((int)hrs.StatusCode).ToString();
            }
            return string.Empty;
        }
    }
}
