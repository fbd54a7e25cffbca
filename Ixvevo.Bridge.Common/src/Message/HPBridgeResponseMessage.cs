namespace Ixvevo.Bridge.Message
{
    /// <summary>
    /// Message that the bridge service sends back over the pipe.
    /// </summary>
    public class HPBridgeResponseMessage
    {
        public string ParentProcess { get; set; }
        public string PackageFamilyName { get; set; }
        public string AppServiceName { get; set; }
    }
}
