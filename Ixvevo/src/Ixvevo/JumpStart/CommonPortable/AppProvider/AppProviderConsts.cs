/*
 * Holds the string constants needed to launch an external app-provider executable and to read or
 * build its messages: a launch path, an argument template, message field names, command names and
 * status strings. The static constructor maps each status string to an AppStatus value in
 * appStatus, so status text from a message can be turned into the enum with one lookup.
 */
using System.Collections.Generic;

namespace Ixvevo.JumpStart.CommonPortable.AppProvider
{
    public sealed class AppProviderConsts
    {
        /// <summary>
        /// Contains the %programfiles(x86)% environment-variable token, so it must be expanded
        /// before it can be used as a file path.
        /// </summary>
        public const string Path = "%programfiles(x86)%\\HP\\HP JumpStart Apps\\Hpjumpstartapps.exe";
        /// <summary>
        /// Template with brace-delimited placeholders such as {WORKSPACE} and {PIPE_HANDLE}; the
        /// workspace placeholder sits inside escaped quotes so that a path containing spaces stays
        /// one argument once it is substituted.
        /// </summary>
        public const string Args = "\"{WORKSPACE}\" otthandle:{PIPE_HANDLE} otthandle2:{PIPE_HANDLE2} bhandle:{BRIDGE_HANDLE}";
        public const string MessageFieldFuncName = "funcName";
        public const string MessageFieldId = "id";
        public const string MessageFieldType = "type";
        public const string MessageFieldApps = "apps";
        public const string MessageFieldParentProcessHandle = "parentProcessHandle";
        public const string MessageFieldAppVendorToken = "appVendorToken";
        public const string MessageUwpVersion = "uwpAppVersion";
        public const string MessageFieldCycle = "cycle";
        public const string MessageFieldEnvironment = "environment";
        public const string MessageBackgroundTaskName = "backgroundTaskName";
        public const string MessageFieldPackageFamilyName = "packageFamilyName";
        public const string MessageFieldApp = "app";
        public const string MessageFieldStatus = "status";
        public const string MessageFieldProgress = "progress";
        public const string MessageTypeEor = "eor";
        public const string EnableDiscovery = "enableDiscovery";
        public const string CommandInit = "init";
        public const string CommandHandshake = "handshake";
        public const string CommandShutdown = "shutdown";
        public const string CommandStatusOfQueue = "statusOfItemsInTheQueue";
        public const string StatusInstallComplete = "install_complete";
        public const string StatusInstallFailed = "install_failed";
        public const string StatusDownloading = "downloading";
        public const string StatusInstalling = "installing";
        public const string StatusPending = "pending";
        public const string StatusInstallStoppedIntentionally = "install_stopped_intentionally";
        /// <summary>
        /// Keys are the six Status* strings above. Lookups use the default case-sensitive string
        /// comparer, so text in other casing or any unlisted status is not found.
        /// </summary>
        public static readonly Dictionary<string, AppStatus> appStatus;
        public enum ISMessage
        {
            ShutdownAgent,
            QueryStatusOfItemWasPlacedInQueue,
            SlimHandshakeComplete,
            InitAgent
        }
        static AppProviderConsts()
        {
            appStatus = new Dictionary<string, AppStatus>
            {
                { StatusInstallComplete, AppStatus.InstallComplete },
                { StatusInstallFailed, AppStatus.InstallFailed },
                { StatusDownloading, AppStatus.Downloading },
                { StatusInstalling, AppStatus.Installing },
                { StatusPending, AppStatus.Pending },
                { StatusInstallStoppedIntentionally, AppStatus.InstallStoppedIntentionally }
            };
        }
    }
}
