/*
 * Runs as a windowless WPF process that reads JSON messages, one per line, from an anonymous pipe
 * whose handle arrives on the command line, and forwards each message to a UWP app service.
 * Startup parses the handles and starts a background reader loop. Each line goes through
 * ProcessMessage, which checks once whether the parent process is signed with the same public key
 * as this executable, then opens a connection and sends the message through CallAppService, with
 * retries. The connection and the allow/deny decision are held in static fields, and the
 * connection is disposed after every send, so each attempt opens a fresh one.
 */
using Ixvevo.Bridge.Common;
using Ixvevo.Bridge.Log;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using NativeInterop;
using System.Threading.Tasks;

namespace Ixvevo.Bridge
{
    public class Communicator : System.Windows.Application
    {
        #region Members
        /// <summary>
        /// Null whenever no connection is open; ConnectToMyAppService fills it and CallAppService
        /// disposes and clears it after each send.
        /// </summary>
        private static AppServiceConnection HPWelcomeAppService;
        /// <summary>
        /// Starts as NotSet and is set by the first message that passes a parent handle; after that
        /// the decision is not recomputed.
        /// </summary>
        private static CommunicationState CurrentCommunicationState = CommunicationState.NotSet;
        private enum CommunicationState { NotSet, Allowed, NotAllowed }
        #endregion

        #region Constructor
        /// <summary>
        /// Starting point for the BridgeCommunication background process, BridgeCommunication is the exe running without UI 
        /// started from the parent process via Process.Start
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Communicator app = new Ixvevo.Bridge.Communicator();
            app.InitializeComponent();
            // Run blocks until the application shuts down, so the log line after it runs only at
            // exit.
            app.Run();

            BridgeEventSource.Log.Info($"BridgeCommunication woke up.");
        }
        #endregion

        public void InitializeComponent()
        {
            this.Startup += new System.Windows.StartupEventHandler(Communicator_Startup);
        }
        private void Communicator_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            string[] args = e.Args;
            string pipeInHandle = string.Empty;
            string pipeOutHandle = string.Empty;

            // Each argument must look like name:value, and the handle is the text after the first
            // colon, so "in:1234" yields "1234". A missing argument or one without a colon throws
            // here, before the handler below is attached.
            pipeInHandle = args[0].Split(':')[1];
            pipeOutHandle = args[1].Split(':')[1];

            // Registered after the argument parsing, so a failure while parsing the arguments is
            // not logged through this handler.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {
                SetupPipes(pipeInHandle, pipeOutHandle);
            }
            catch (Exception ex)
            {
                BridgeEventSource.Log.Error("Problem while stting up the pipes. This will prevent communication back to the UWP. " + ex.Message);
            }
        }
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            BridgeEventSource.Log.Error("Unhandled exception in BridgeCommunication. " + e.ExceptionObject.ToString());
        }
        private void SetupPipes(string pipeInHandle, string pipeOutHandle)
        {
            // The reader runs on a thread-pool task so Startup can return and the WPF dispatcher
            // keeps the process alive; only the inbound handle is opened here.
            Task.Run(async () =>
            {
                BridgeEventSource.Log.Info("BridgeCommunication setting up pipes.");
                AnonymousPipeClientStream pipeIn = new AnonymousPipeClientStream(PipeDirection.In, pipeInHandle);
                StreamReader streamReader = new StreamReader(pipeIn);
                SemaphoreSlim mainSemaphore = new SemaphoreSlim(1);

                do
                {
                    try
                    {
                        // Messages are handled one at a time: the semaphore is taken before
                        // reading and released in finally. A message that throws, such as bad JSON
                        // or a missing key, is logged, and the loop moves on to the next line.
                        await mainSemaphore.WaitAsync();
                        var line = await streamReader.ReadLineAsync();
                        await ProcessMessage(line);

                        BridgeEventSource.Log.Info("Message sent to the AppService.");
                    }
                    catch(Exception ex)
                    {
                        BridgeEventSource.Log.Warn(ex.Message);
                    }
                    finally
                    {
                        mainSemaphore.Release();
                    }
                }
                while (pipeIn.IsConnected);

                BridgeEventSource.Log.Warn("Looks like the pipe is disconnected.");
            });
        }
        private async Task ProcessMessage(string message)
        {
            BridgeEventSource.Log.Info("BridgeCommunicator process message.");

            // ReadLineAsync returns null at end of stream, so a closed pipe also lands here and is
            // only logged.
            if (message == null || (message != null && message.Trim().Equals("")))
            {
                BridgeEventSource.Log.Warn("BridgeCommunicator got an empty message.");
            }
            else
            {
                // Required keys are ParentProcessHandle, PackageFamilyName, AppServiceName,
                // Content, Source and Token; isUwpRunning is optional. A missing required key
                // throws KeyNotFoundException up to the reader loop.
                ValueSet messageObj = JsonConvert.DeserializeObject<ValueSet>(message);


                if (messageObj.ContainsKey("ParentProcessHandle") &&
                    IsParentProcessAllowedToCommunicate(messageObj["ParentProcessHandle"].ToString()))
                {
                    // The post-increment test lets the body run at most three times: 0<2 and 1<2
                    // continue, and 2<2 stops.
                    var attemptsSoFar = 0;
                    string appServiceResponse = string.Empty;
                    string isUwpRunning = null;

                    do
                    {
                        // Called on every pass because CallAppService disposes the connection
                        // after each send. If opening fails, the field stays null, the send then
                        // throws, and CallAppService reports "Error", which triggers another pass.
                        await ConnectToMyAppService(messageObj["PackageFamilyName"].ToString(), messageObj["AppServiceName"].ToString());

                        if (messageObj.ContainsKey("isUwpRunning"))
                        {
                            isUwpRunning = messageObj["isUwpRunning"].ToString();
                        }

                        appServiceResponse = await CallAppService(messageObj["Content"].ToString(), messageObj["Source"].ToString(), messageObj["Token"].ToString(), isUwpRunning);

                        // CallAppService returns "Ok" for every delivered message of a source other
                        // than lorvodor, so those are retried only when the send failed.
                        if (appServiceResponse.Equals("Ok"))
                        {
                            break;
                        }
                    }
                    while (attemptsSoFar++ < 2);
                }
                else
                {
                    BridgeEventSource.Log.Warn("Message was rejected by the BridgeCommunicator.");
                }
            }
        }
        private static bool IsParentProcessAllowedToCommunicate(string parentProcessHandle)
        {
            bool validParent = false;

            // Only the first message's handle is inspected, and its result is cached for the life
            // of the process, so a rejected parent stays rejected even if later messages name
            // another handle.
            if (CurrentCommunicationState == CommunicationState.NotSet)
            {
                // The handle arrives as a decimal number and is turned into an IntPtr for the
                // native lookup of the parent's executable path.
                string parentExePath = NativeMethods.GetValidPath(NativeMethods.GetParentExePath(new IntPtr(Convert.ToInt64(parentProcessHandle))));

                validParent = CheckIfValidParent(parentExePath);
                CurrentCommunicationState = validParent ? CommunicationState.Allowed : CommunicationState.NotAllowed;
                BridgeEventSource.Log.Info($"Communication between parent and child: {validParent}");
            }

            return CurrentCommunicationState == CommunicationState.Allowed;
        }

        private static bool CheckIfValidParent(string parentExePath)
        {
            bool allow = false;

            try
            {
                X509Certificate2 parentCertificate;
                // CreateFromSignedFile reads the Authenticode signer certificate, so an unsigned
                // parent throws and the catch leaves allow false.
                parentCertificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(parentExePath));

                X509Certificate2 certificateCurrentProcess;
                // This executable is located through the current working directory, not the
                // assembly location, so launching it with another working directory makes the
                // check fail.
                certificateCurrentProcess = new X509Certificate2(X509Certificate.CreateFromSignedFile(Path.Combine(Environment.CurrentDirectory, "BridgeCommunication.exe")));

                var parentPublicKey = Convert.ToBase64String(parentCertificate.PublicKey.EncodedKeyValue.RawData);
                var currentClientPublicKey = Convert.ToBase64String(certificateCurrentProcess.PublicKey.EncodedKeyValue.RawData);
                // Only the public keys are compared, so two certificates issued for the same key
                // still match.
                allow = string.Equals(parentPublicKey, currentClientPublicKey);

                BridgeEventSource.Log.Info($"Certificate Public Keys Equal: {allow}");
            }
            catch (Exception ex)
            {
                BridgeEventSource.Log.Error("Problem while checking if parent process is valid. " + ex.Message);
            }

            return allow;
        }
        private static async Task<bool> ConnectToMyAppService(string packageFamilyName, string backgroundTaskName)
        {
            bool success = true;

            try
            {
                // An existing connection is reused. On any status other than Success, the field is
                // reset to null so the next call tries the open again.
                if (HPWelcomeAppService == null)
                {
                    HPWelcomeAppService = new AppServiceConnection();
                    HPWelcomeAppService.AppServiceName = backgroundTaskName;
                    HPWelcomeAppService.PackageFamilyName = packageFamilyName;

                    var status = await HPWelcomeAppService.OpenAsync();
                    BridgeEventSource.Log.Info($"Connect App Service Status: {status}");

                    if (status != AppServiceConnectionStatus.Success)
                    {
                        HPWelcomeAppService = null;
                        success = false;
                    }
                }
            }
            catch (Exception ex)
            {
                BridgeEventSource.Log.Warn("Problem while connecting to the AppService. " + ex.Message);
                success = false;
            }

            return success;
        }
        private static async Task<string> CallAppService(string content, string source, string token, string isUwpRunning)
        {
            // Stays "Ok" unless the lorvodor branch below replaces it with the service's Status
            // value, or the send fails.
            string appServiceResponseStatus = "Ok";
            try
            {
                ValueSet message = new ValueSet();
                message.Add("Content", content);
                message.Add("Source", source);
                message.Add("Token", token);
                message.Add("isUwpRunning", isUwpRunning);

                AppServiceResponse response;
                var attempt = 0;
                // The source comparison ignores case. For this source the message is resent up to
                // three times while the service's Status value is "Error", and the last Status
                // becomes the return value. A response without a Status entry throws and yields
                // "Error".
                if (source.ToLowerInvariant().Equals("lorvodor"))
                {
                    do
                    {
                        response = await HPWelcomeAppService.SendMessageAsync(message);

                        BridgeEventSource.Log.Info($"App Service Message status (attempt {attempt + 1}): {response.Status}");
                    } while (response.Message["Status"].Equals("Error") && attempt++ < 2);

                    appServiceResponseStatus = response?.Message["Status"].ToString();
                }
                else
                {
                    // Other sources get a single send, and its response is not inspected.
                    response = await HPWelcomeAppService.SendMessageAsync(message);
                }
            }
            catch (Exception ex)
            {
                BridgeEventSource.Log.Warn("Problem while sending the message to the AppService. " + ex.Message);
                appServiceResponseStatus = "Error";
            }
            finally
            {
                // Runs after both success and failure, so no connection outlives a single call.
                HPWelcomeAppService?.Dispose();
                HPWelcomeAppService = null;
            }

            return appServiceResponseStatus;
        }
    }
}
