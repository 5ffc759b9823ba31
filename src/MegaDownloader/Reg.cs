using System;
using Microsoft.Win32;

namespace MegaDownloader
{
    class Reg
    {
        private const string rkey = @"Software\MegaVideoDownloader\MegaVideoDownloader";
        public static void SetKey(string key,string val)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(rkey, true);
            if (rk==null)
            {
                // The key lives under HKCU, so each Windows user has separate settings.
                rk=Registry.CurrentUser.CreateSubKey(rkey);
            }
            rk.SetValue(key, val);
            rk.Close();
        }

        public static string GetKey(string key)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(rkey, true);
            if (rk == null)
            {
                // A missing key and a missing value both give "", indistinguishable from a stored
                // empty string.
                return "";
            }
            object val = rk.GetValue(key);
            String r = "";
            if (val != null)
            {
                // Non-string registry values come back through ToString.
                r = val.ToString();
            }
            rk.Close();
            return r;
        }


    }
}
