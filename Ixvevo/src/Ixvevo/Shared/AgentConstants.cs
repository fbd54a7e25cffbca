namespace Ixvevo.Shared
{
    public sealed class AgentConstants
    {
        /// <summary>
        /// HH is the 24-hour clock, so names written twelve hours apart differ and sort in order.
        /// </summary>
        public const string DateFormat = "yyyy-MM-dd HH-mm-ss-fffff";
        public const string PathToBridgeFiles = @"%programfiles(x86)%\HP\HP JumpStart Bridge\output\";
        /// <summary>
        /// In each file-name pattern, {0} and {1} are filled by string.Format. The files live under
        /// PathToBridgeFiles, whose environment variable has to be expanded before use.
        /// </summary>
        public const string BridgeFileNameRequest = "{0} bridge_request_{1}.txt";
        public const string BridgeFileNameResponse = "{0} bridge_response_{1}.txt";
        public const string UWPJavaScriptRequest = "{0} javascript_request_{1}.txt";
        public const string UWPJavaScriptResponse = "{0} javascript_response_{1}.txt";
        public const string UWPAppServiceResponse = "{0} appservice_response_{1}.txt";
        public const string AppServiceResponseOk = "Ok";
        public const string AppServiceResponseError = "Error";
        public const string AppServiceResponseKeyStatus = "Status";
        /// <summary>
        /// Static and mutable, so setting it changes the behaviour for the whole process.
        /// </summary>
        public static bool GenerateFiles = false; // True - if for generating local file - for testing - developer/debug
        public static string AgentDefaultMinVersionForSlimHS = "7.0.14";
    }
}
