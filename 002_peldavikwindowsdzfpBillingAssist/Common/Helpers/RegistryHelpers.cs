/*
 * Gives callers a read-only HKLM subkey; the caller owns the returned key and should dispose it.
 */
using System;
using Microsoft.Win32;

namespace peldavik.windows.dzfp.Common.Helpers
{
    public static class RegistryHelpers
    {
        /// <summary>
        /// HKEY_LOCAL_MACHINE 下的键，只读；64 位 Windows 上读 64 位视图；不存在时返回 null
        /// </summary>
        public static RegistryKey GetRegistryKey(string name)
        {
            // Forcing the 64-bit view stops a 32-bit process from being redirected to the
            // WOW6432Node copy. Disposing baseKey does not close the returned subkey.
            RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                return baseKey.OpenSubKey(name, false);
            }
        }
    }
}
