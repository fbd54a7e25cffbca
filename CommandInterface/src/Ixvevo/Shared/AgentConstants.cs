/*
 * Holds shared agent settings: a static switch, a timestamp format, an output folder, file-name
 * templates and app-service status strings.
 */
namespace Ixvevo.Shared
{
    public sealed class AgentConstants
    { 
        //OutOfProcBridgeAgent
        public static bool GenerateFiles = false;

        /// <summary>
        /// Hyphens separate the time parts, and fffff gives five digits of fractional seconds.
        /// </summary>
        public const string DateFormat = "yyyy-MM-dd HH-mm-ss-fffff";

        /// <summary>
        /// The %programfiles(x86)% part stays literal text until environment variables are
        /// expanded.
        /// </summary>
        public const string PathToBridgeFiles = @"%programfiles(x86)%\HP\HP JumpStart Bridge\output\";
        public const string BridgeFileNameRequest = @"{0} bridge_request_{1}.txt";
        public const string BridgeFileNameResponse = @"{0} bridge_response_{1}.txt";
        public const string UWPJavaScriptRequest = @"{0} javascript_request_{1}.txt";
        public const string UWPJavaScriptResponse = @"{0} javascript_response_{1}.txt";
        public const string UWPAppServiceResponse = @"{0} appservice_response_{1}.txt";

        //AgentAppServiceProxy
        public const string AppServiceResponseOk = "Ok";
        /// <summary>
        /// This value and Ok are the status strings defined for the Status key below.
        /// </summary>
        public const string AppServiceResponseError = "Error";
        //Response OK/Error
        public const string AppServiceResponseKeyStatus = "Status"; 
    }
}
