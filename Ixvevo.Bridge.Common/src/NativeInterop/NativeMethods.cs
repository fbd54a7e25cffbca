using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace NativeInterop
{
    public static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);

        /// <summary>
        /// The image path of the process behind the handle, or an empty string when it can't be read.
        /// </summary>
        public static string GetParentExePath(IntPtr processHandle)
        {
            StringBuilder exePath = new StringBuilder(1024);
            int size = exePath.Capacity;
            return QueryFullProcessImageName(processHandle, 0, exePath, ref size) ? exePath.ToString() : string.Empty;
        }

        /// <summary>
        /// The full path of an existing file, or an empty string.
        /// </summary>
        public static string GetValidPath(string path)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path) ? Path.GetFullPath(path) : string.Empty;
        }
    }
}
