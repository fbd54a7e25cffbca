/*
 * Holds a registry key path and the value names kept under it for bridge app settings such as
 * environment, discovery, minimum agent version, progress forwarding and auto-launch.
 */
namespace Ixvevo.JumpStart.Portable
{
    public sealed class GeneralConstants
    {
        /// <summary>
        /// Relative subkey path with no hive in it, so the caller chooses the root key.
        /// </summary>
        public const string JumpStartRegistryKeyPath = @"SOFTWARE\HP\HP JumpStart";
        public const string WinRegistryBridgeAppEnvironment = "bridge.app.environment";
        public const string WinRegistryBridgeAppDiscovery = "bridge.app.discovery";
        public const string WinRegistryBridgeAppAgentMinVersion =
				"bridge.app.minagentversion";
        public const string WinRegistryBridgeAppAutoLaunched =
				"bridge.app.autolaunched";
        public const string WinRegistryBridgeAppProgressForwarding =
				"bridge.app.progressfwding";
        public const string WinRegistryBridgeAutoLaunchEnabled =
				"bridge.app.autolaunchenabled";
    }
}
