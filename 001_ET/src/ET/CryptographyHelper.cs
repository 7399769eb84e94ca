using System.Security.Cryptography;
using System.Text;

namespace ET
{
    public static class CryptographyHelper
    {
        private static byte[] key;

        /// <summary>
        /// Keeps the SHA-256 of the seed as the key.
        /// </summary>
        public static void Init(string seed)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                key = sha256.ComputeHash(Encoding.UTF8.GetBytes(seed));
            }
        }
    }
}
