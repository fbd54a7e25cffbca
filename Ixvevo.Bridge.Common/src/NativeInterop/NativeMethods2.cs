using System;
using System.Diagnostics;

namespace NativeInterop
{
    public static class NativeMethods2
    {
        /// <summary>
        /// The handle of a running process of that name in that session, IntPtr.Zero when there is none.
        /// </summary>
        public static IntPtr GetProcessHandle(string processName, int sessionId)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                if (process.SessionId == sessionId)
                {
                    return process.Handle;
                }
            }
            return IntPtr.Zero;
        }
    }
}
