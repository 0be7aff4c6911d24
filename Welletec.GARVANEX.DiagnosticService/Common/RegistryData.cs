/*
 * Reads and writes settings values under one root key, either in HKLM or in the current user's
 * hive. The subKey argument selects a child key such as DiagnosticSettings or AnnounceSettings.
 */
using Microsoft.Win32;

namespace Welletec.GARVANEX.DiagnosticService.Common
{
    /// <summary>
    /// Настройки набора в реестре: раздел SOFTWARE\WELLETEC\GARVANEX3.0\&lt;subKey&gt;
    /// </summary>
    public static class RegistryData
    {
        public const string RootKey = @"SOFTWARE\WELLETEC\GARVANEX3.0";

        /// <summary>
        /// A null or empty subKey gives the root itself, and "DiagnosticSettings" gives
        /// SOFTWARE\WELLETEC\GARVANEX3.0\DiagnosticSettings.
        /// </summary>
        private static string KeyPath(string subKey) => string.IsNullOrEmpty(subKey) ? RootKey : RootKey + "\\" + subKey;

        /// <summary>
        /// Значение из HKLM; null, если его нет
        /// </summary>
        public static object GetLocalMachineReadOnly(string name, string subKey = null)
        {
            // The default view follows the process bitness, so a 32-bit process on 64-bit Windows
            // reads the redirected view. A missing key yields null.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(KeyPath(subKey), false))
                return key?.GetValue(name);
        }

        public static void SetLocalMachine(string name, object value, RegistryValueKind kind, string subKey = null)
        {
            // CreateSubKey makes the key if it is absent, and writing under HKLM needs
            // administrator rights.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).CreateSubKey(KeyPath(subKey), true))
                key.SetValue(name, value, kind);
        }

        /// <summary>
        /// Значение текущего пользователя; defaultValue, если его нет
        /// </summary>
        public static object Get(string name, object defaultValue, RegistryValueKind kind, string subKey = null)
        {
            // Returns defaultValue both when the key is missing and when the value is missing.
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath(subKey), false))
                return key == null ? defaultValue : key.GetValue(name, defaultValue);
        }

        public static void Set(string name, object value, RegistryValueKind kind, string subKey = null)
        {
            // Creates the user key when it is absent, so the first Set also works on a fresh
            // profile.
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath(subKey), true))
                key.SetValue(name, value, kind);
        }
    }
}
