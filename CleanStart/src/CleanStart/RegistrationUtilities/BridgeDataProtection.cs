using System;
using System.Security.Cryptography;
using System.Text;

namespace CleanStart.RegistrationUtilities
{
    public static class BridgeDataProtection
    {
        /// <summary>
        /// Reads what the service saved: base64 of UTF-8 text protected for the machine with the entropy.
        /// </summary>
        public static string UnProtect(string text, byte[] entropy)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(text), entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }
    }
}
