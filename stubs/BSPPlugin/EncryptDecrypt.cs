// Stand-in for the integration platform's library (the host): only what the plug-in calls.
//
// AES-256 (CBC, PKCS7) under a key made at random for each process, which is kept nowhere: the output,
// base64 of the IV followed by the cipher text, hides a password written to the log.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Obdalia.Pub.Utils
{
    public static class EncryptDecrypt
    {
        private static readonly byte[] _abKey = NewKey();

        public static string Encrypt(string sText)
        {
            byte[] abPlain = Encoding.UTF8.GetBytes(sText ?? string.Empty);
            using (Aes oAes = Aes.Create())
            {
                oAes.Key = _abKey;
                oAes.GenerateIV();
                using (ICryptoTransform oEncryptor = oAes.CreateEncryptor())
                    return Convert.ToBase64String(oAes.IV.Concat(oEncryptor.TransformFinalBlock(abPlain, 0, abPlain.Length)).ToArray());
            }
        }

        private static byte[] NewKey()
        {
            using (Aes oAes = Aes.Create())
            {
                oAes.KeySize = 256;
                oAes.GenerateKey();
                return oAes.Key;
            }
        }
    }
}
