using System.Text;
using System.Security.Cryptography;
using System;

namespace Melsania {
    public class HashUtils {

        /// <summary>
        /// Each byte becomes two uppercase hex digits, so a 16-byte input gives 32 characters and
        /// an empty array gives "".
        /// </summary>
        public static String GetMD5StringHash(byte[] hash) {
            var md5Sum = new StringBuilder();
            for (int i = 0; i < hash.Length; i++) {
                md5Sum.Append(hash[i].ToString("X2"));
            }
            return md5Sum.ToString();
        }
    }

}
