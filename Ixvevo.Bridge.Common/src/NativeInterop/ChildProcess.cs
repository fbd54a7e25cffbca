using System.Diagnostics;

namespace NativeInterop
{
    /// <summary>
    /// The bridge's handle on a child process it started.
    /// </summary>
    public class ChildProcess
    {
        public ChildProcess(Process process)
        {
            Process = process;
        }

        public Process Process { get; }
    }
}
