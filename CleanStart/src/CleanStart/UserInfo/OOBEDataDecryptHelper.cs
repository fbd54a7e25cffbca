/*
 * Loads an OOBE choices XML file and decrypts OOBE user data through the Windows CryptoAPI. Both
 * DecryptToPlainText overloads run the same chain: acquire a named key container, import a fixed
 * key from a hex string, read sessionkey.blob and import it unwrapped with that key, read
 * userdata.blob and decrypt it with the session key, then decode the result as UTF-8. They differ
 * only in the folder: the parameterless one uses the expanded Sysnative OOBE path, the other takes
 * a folder as given. Every failure yields an empty string, with most steps logging their cause.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using Ixvevo.Bridge.Log;

namespace CleanStart.UserInfo
{
    public class OOBEDataDecryptHelper
    {
        private const string FILE_NAME_PUB_KEY = "pubkey.blob";
        private const string FILE_NAME_SESSION_KEY = "sessionkey.blob";
        private const string FILE_NAME_OOBE_DATA = "userdata.blob";
        private const string FILE_NAME_CHECKBOX_DATA = "userchoices.xml";

        /// <summary>
        /// Sysnative is the alias through which a 32-bit process on 64-bit Windows reaches the real
        /// System32 instead of the redirected one; LoadCheckBoxFile and the parameterless decrypt
        /// both read from here.
        /// </summary>
        private static string OOBE_Data_Folder = "%windir%\\Sysnative\\oobe\\info";

        private static string OOBE32_Data_Folder = "%windir%\\System32\\oobe\\info";

        /// <summary>
        /// Loads userchoices.xml file into an XmlDocument object
        /// </summary>
        public static bool LoadCheckBoxFile(XmlDocument CheckBoxDoc)
        {
            //Set file path
            string filePath = Environment.ExpandEnvironmentVariables(OOBE_Data_Folder) + "\\" + FILE_NAME_CHECKBOX_DATA;

            try
            {
                // A null resolver stops the load from fetching external DTDs or entities.
                CheckBoxDoc.XmlResolver = null;
                // Any load failure, including a missing file or malformed XML, is logged and
                // reported as false.
                CheckBoxDoc.Load(filePath);
                return true;
            }
            catch (Exception e)
            {
                CleanStartEventSource.Log.Error("Load userchoices.xml file error" + e.Message);
                return false;
            }
        }

        /// <returns>If Success, plaintext string. Otherwise, empty string.</returns>
        public static string DecryptToPlainText(string oobeBlobPath)
        {
            // The folder is used verbatim, without environment-variable expansion, and each blob
            // name is appended after a backslash.
            try
            {
                CleanStartEventSource.Log.Info("CleanStart - DecryptToPlainText1");
                IntPtr hCryptProv = IntPtr.Zero;
                string containerName = "OEMDecryptContainer";

                // PROV_RSA_AES, CRYPT_NEWKEYSET
                var result = Crypto32.CryptAcquireContext(ref hCryptProv, containerName,
                    "Microsoft Enhanced RSA and AES Cryptographic Provider", 24, 8);

                // Creating the container fails with NTE_EXISTS when an earlier run already made
                // it; the retry with flags 0 opens that existing container. Any other error falls
                // through to the final else and is logged.
                if (!result)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    // NTE_EXISTS
                    if (lastError == -2146893809)
                    {
                        result = Crypto32.CryptAcquireContext(ref hCryptProv, containerName,
                            "Microsoft Enhanced RSA and AES Cryptographic Provider", 24, 0);
                    }
                }

                if (result)
                {
                    // Two hex characters make each byte, and the resulting array length becomes
                    // the blob size passed to the import; malformed hex throws and is caught below
                    // as an empty result.
                    byte[] bKeyBlob =
                        StringToByteArray(
                            "RSA_KEY_BLOB_HEX_PLACEHOLDER");
                    int publicKeySize = bKeyBlob.Length;

                    IntPtr hPublicKey = IntPtr.Zero;

                    CleanStartEventSource.Log.Info("DecryptToPlainText1 - " + oobeBlobPath);

                    // No import key is given, so the blob is taken in unencrypted key-blob form.
                    if (Crypto32.CryptImportKey(hCryptProv, bKeyBlob, publicKeySize, IntPtr.Zero, 0, ref hPublicKey))
                    {
                        byte[] sessionKeyBlob = null;
                        int sessionKeyBlobSize = ReadFileToBytesArray(oobeBlobPath + "\\" + FILE_NAME_SESSION_KEY,
                            ref sessionKeyBlob);
                        // A missing file (-1) and a read error or empty file (0) both fail this
                        // check and return empty without a Win32 error entry; ReadFileToBytesArray
                        // logs its own cause.
                        if (sessionKeyBlobSize > 0)
                        {
                            IntPtr hPrivateKey = IntPtr.Zero;
                            // The key imported above is passed as the import key, so the session
                            // key blob is decrypted with it during import.
                            if (Crypto32.CryptImportKey(hCryptProv, sessionKeyBlob, sessionKeyBlobSize, hPublicKey, 0,
                                    ref hPrivateKey))
                            {
                                byte[] userDataBlob = null;
                                //Then, decrypt container
                                int userDataBlobSize = ReadFileToBytesArray(oobeBlobPath + "\\" + FILE_NAME_OOBE_DATA,
                                    ref userDataBlob);
                                if (userDataBlobSize > 0)
                                {
                                    byte[] plainData = null;
                                    int plainDateSize = 0;
                                    var plainText = DecryptHelper(userDataBlob, userDataBlobSize, hPrivateKey, plainData,
                                        ref plainDateSize);
                                    // A failed or empty decryption falls through to the
                                    // empty-string return; DecryptHelper has already logged a
                                    // failed decrypt.
                                    if (!string.IsNullOrEmpty(plainText))
                                    {
                                        return plainText;
                                    }
                                }
                            }
                            else
                            {
                                LogWin32Error(Marshal.GetLastWin32Error());
                            }
                        }
                    }
                    else
                    {
                        LogWin32Error(Marshal.GetLastWin32Error());
                    }
                }
                else
                {
                    // The code read here comes from the last CryptAcquireContext attempt, which is
                    // the retry when the first attempt failed with NTE_EXISTS.
                    LogWin32Error(Marshal.GetLastWin32Error());
                }

                return string.Empty;
            }
            catch (Exception e)
            {
                // Exceptions, for example from malformed hex, are logged under the same tag
                // LogWin32Error uses and give an empty string.
                CleanStartEventSource.Log.CommandError("DecrptToPlainText", e.Message);
                return string.Empty;
            }
        }

        /// <returns>If Success, plaintext string. Otherwise, empty string.</returns>
        public static string DecryptToPlainText()
        {
            try
            {
                CleanStartEventSource.Log.Info("CleanStart - DecryptToPlainText");
                IntPtr hCryptProv = IntPtr.Zero;
                string containerName = "OEMDecryptContainer";

                // PROV_RSA_AES, CRYPT_NEWKEYSET
                var result = Crypto32.CryptAcquireContext(ref hCryptProv, containerName,
                    "Microsoft Enhanced RSA and AES Cryptographic Provider", 24, 8);

                if (!result)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    // NTE_EXISTS
                    if (lastError == -2146893809)
                    {
                        result = Crypto32.CryptAcquireContext(ref hCryptProv, containerName,
                            "Microsoft Enhanced RSA and AES Cryptographic Provider", 24, 0);
                    }
                }

                if (result)
                {
                    byte[] bKeyBlob =
                        StringToByteArray(
                            "RSA_KEY_BLOB_HEX_PLACEHOLDER");
                    int publicKeySize = bKeyBlob.Length;

                    IntPtr hPublicKey = IntPtr.Zero;

                    // Only this overload expands %windir%, so the folder resolves to the Sysnative
                    // OOBE path; every other step mirrors the folder-taking overload.
                    string oobeBlobFilePath = Environment.ExpandEnvironmentVariables(OOBE_Data_Folder);
                    CleanStartEventSource.Log.Info("DecryptToPlainText - " + oobeBlobFilePath);

                    if (Crypto32.CryptImportKey(hCryptProv, bKeyBlob, publicKeySize, IntPtr.Zero, 0, ref hPublicKey))
                    {
                        byte[] sessionKeyBlob = null;
                        int sessionKeyBlobSize = ReadFileToBytesArray(oobeBlobFilePath + "\\" + FILE_NAME_SESSION_KEY,
                            ref sessionKeyBlob);
                        if (sessionKeyBlobSize > 0)
                        {
                            IntPtr hPrivateKey = IntPtr.Zero;
                            if (Crypto32.CryptImportKey(hCryptProv, sessionKeyBlob, sessionKeyBlobSize, hPublicKey, 0,
                                    ref hPrivateKey))
                            {
                                byte[] userDataBlob = null;
                                //Then, decrypt container
                                int userDataBlobSize = ReadFileToBytesArray(oobeBlobFilePath + "\\" + FILE_NAME_OOBE_DATA,
                                    ref userDataBlob);
                                if (userDataBlobSize > 0)
                                {
                                    byte[] plainData = null;
                                    int plainDateSize = 0;
                                    var plainText = DecryptHelper(userDataBlob, userDataBlobSize, hPrivateKey, plainData,
                                        ref plainDateSize);
                                    if (!string.IsNullOrEmpty(plainText))
                                    {
                                        return plainText;
                                    }
                                }
                            }
                            else
                            {
                                LogWin32Error(Marshal.GetLastWin32Error());
                            }
                        }
                    }
                    else
                    {
                        LogWin32Error(Marshal.GetLastWin32Error());
                    }
                }
                else
                {
                    LogWin32Error(Marshal.GetLastWin32Error());
                }

                return string.Empty;
            }
            catch (Exception e)
            {
                CleanStartEventSource.Log.CommandError("DecrptToPlainText", e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns -1 when the file is missing, 0 when opening or reading throws, and otherwise the
        /// buffer length, which is the file length at open; blob is replaced only once the stream
        /// has opened.
        /// </summary>
        private static int ReadFileToBytesArray(string filePath, ref byte[] blob)
        {
            Console.WriteLine("Read file in " + filePath);
            if (!File.Exists(filePath))
            {
                CleanStartEventSource.Log.Info("File not exist  " + filePath);
                Console.WriteLine("File not exist  " + filePath);
                return -1;
            }
            try
            {
                using (var reader = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    blob = new byte[reader.Length];
                    int bytesInBuffer = (int)reader.Length;
                    int offset = 0;
                    // Stream.Read may return fewer bytes than asked, so the loop advances offset
                    // until the count is met; a 1000-byte file read as 600 then 400 ends with
                    // offset 1000 and bytesInBuffer 0. A zero-byte read stops early.
                    while (bytesInBuffer > 0)
                    {
                        int bytesRead = reader.Read(blob, offset, bytesInBuffer);
                        if (0 == bytesRead) //End of File
                        {
                            break;
                        }

                        offset += bytesRead;
                        bytesInBuffer -= bytesRead;
                    }

                    return blob.Length;
                }
            }
            catch (System.Security.SecurityException e)
            {
                // SecurityException is caught first only to log a distinct message; both catch
                // paths return 0.
                CleanStartEventSource.Log.Info("Can't access the file " + filePath + " " + e.Message);
                Console.WriteLine("Can't access the file " + filePath, e);
            }
            catch (System.Exception e)
            {
                CleanStartEventSource.Log.Info("Error when read file" + filePath + " " + e.Message);
                Console.WriteLine("Error when read file" + filePath, e);
            }

            return 0;
        }

        private static byte[] StringToByteArray(string hex)
        {
            // Takes every even index and parses the two characters there as a base-16 byte, so
            // "0A1F" gives {0x0A, 0x1F}; an odd length makes the last Substring throw, and non-hex
            // characters make Convert.ToByte throw.
            return Enumerable.Range(0, hex.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                .ToArray();
        }

        private static string DecryptHelper(byte[] userData, int userDataLength, IntPtr hPrvKey, byte[] plainData,
            ref int plainDataLenth)
        {
            string plainText = null;

            // CryptDecrypt works in place, so the ciphertext is copied first to leave the caller's
            // buffer untouched.
            byte[] data = new byte[userDataLength];
            Buffer.BlockCopy(userData, 0, data, 0, userDataLength);
            int dataSize = userDataLength;
            // Final is true, so padding is stripped and dataSize comes back as the plaintext
            // length, which can be smaller than the input length.
            if (Crypto32.CryptDecrypt(hPrvKey, IntPtr.Zero, true, 0, data, ref dataSize))
            {
                byte[] temp = new byte[dataSize];
                Buffer.BlockCopy(data, 0, temp, 0, dataSize);
                // Only the first dataSize bytes are decoded; on failure plainText stays null,
                // which both callers treat like empty.
                plainText = System.Text.Encoding.UTF8.GetString(temp);
            }
            else
            {
                LogWin32Error(Marshal.GetLastWin32Error());
            }

            return plainText;
        }

        private static void LogWin32Error(int errorCode)
        {
            // Win32Exception turns the numeric code into its system message, which is the text
            // that reaches the event log.
            var ex = new Win32Exception(errorCode);
            Console.WriteLine("Win32 Error", ex);
            CleanStartEventSource.Log.CommandError("DecrptToPlainText", ex.Message);
        }
    }
}
