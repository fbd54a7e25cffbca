using System.Runtime.InteropServices;

namespace BackgroundCopyManager
{
    /// <summary>
    /// The BITS manager's COM class; new on it gives an IBackgroundCopyManager.
    /// </summary>
    [ComImport]
    [Guid("4991D34B-80A1-4291-83B6-3328366B9097")]
    public class BackgroundCopyManagerClass
    {
    }
}
