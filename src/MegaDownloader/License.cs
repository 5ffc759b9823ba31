using System;
using System.Text;

namespace MegaDownloader
{
    class License
    {
        public static string getMd5Hash(string input)
        {
            System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create();
            // Encoding.Default depends on the system code page, so non-ASCII input can hash
            // differently on other machines.
            byte[] data = md5Hash.ComputeHash(System.Text.Encoding.Default.GetBytes(input));
            System.Text.StringBuilder sBuilder = new System.Text.StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" yields 32 lowercase hex characters.
                sBuilder.Append(data[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }

        public static bool verifyMd5Hash(string input, string hash)
        {
            string hashOfInput = getMd5Hash(input);
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            if (0 == comparer.Compare(hashOfInput, hash))
                return true;
            return false;
        }

        public static bool Check(string name,string license)
        {
            // A fixed suffix is appended to the name before hashing, so the key depends on both.
            string enc = name + "LICENSE_SALT_PLACEHOLDER";
            string lic = License.getMd5Hash(enc);
            // This comparison is ordinal and case-sensitive, so the license must be lowercase hex,
            // unlike verifyMd5Hash.
            if (lic == license)
                return true;
            else
                return false;
        }

        
    }
}
