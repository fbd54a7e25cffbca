/*
 * Declares three CryptoAPI imports from advapi32 that are used in order: acquire a provider
 * context, import a key blob into it, then decrypt in place with that key. The order matters
 * because each call takes the handle that the previous one returned.
 */
using System;
using System.Runtime.InteropServices;

namespace CleanStart.UserInfo
{
    /// <summary>
    /// The CryptoAPI calls of OOBEDataDecryptHelper.
    /// </summary>
    internal static class Crypto32
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, int dwProvType, int dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptImportKey(IntPtr hProv, byte[] pbData, int dwDataLen, IntPtr hPubKey, int dwFlags, ref IntPtr phKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptDecrypt(IntPtr hKey, IntPtr hHash, bool Final, int dwFlags, byte[] pbData, ref int pdwDataLen);
    }
}
