using System.Security;

namespace Ixvevo.Bridge.Common
{
    public static class BridgeSecurity
    {
        /// <summary>
        /// The ids name the product's hidden credentials, which are not decoded here: null tells the
        /// caller to leave its value as it is.
        /// </summary>
        public static SecureString GetDecryptedSecret(string id)
        {
            return null;
        }
    }
}
