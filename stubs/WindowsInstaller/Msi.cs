// Заглушка (stand-in): Windows Installer (msi.dll), которого нет вне Windows; только вызовы,
// которые делает EmbeddedUI.MsiTools.ProductState. Установленные продукты — разделы реестра
// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{код продукта} со значениями
// WindowsInstaller=1, DisplayName, DisplayVersion, InstallSource и LocalPackage (копия пакета .msi).
// Свойства пакета читаются из самого .msi командой msitools «msiinfo export <msi> Property».
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace WindowsInstaller
{
    /// <summary>INSTALLSTATE_*</summary>
    public enum InstallState { Unknown = -1, Default = 5 }

    public static class Msi
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        // INSTALLPROPERTY_* -> значение раздела Uninstall
        static readonly Dictionary<string, string> infoValues = new Dictionary<string, string> {
            { "InstalledProductName", "DisplayName" },
            { "VersionString", "DisplayVersion" },
            { "InstallSource", "InstallSource" },
            { "LocalPackage", "LocalPackage" },
        };

        static RegistryKey OpenProduct(string productCode)
        {
            var key = Registry.LocalMachine.OpenSubKey(UninstallKey + "\\" + productCode);
            if (key != null && !(key.GetValue("WindowsInstaller") is int wi && wi == 1)) {
                key.Dispose();
                key = null;
            }
            return key;
        }

        /// <summary>MsiQueryProductState</summary>
        public static InstallState QueryProductState(string productCode)
        {
            using (var key = OpenProduct(productCode))
                return key != null ? InstallState.Default : InstallState.Unknown;
        }

        /// <summary>MsiGetProductInfo; null для неизвестного продукта (ERROR_UNKNOWN_PRODUCT)</summary>
        public static string GetProductInfo(string productCode, string property)
        {
            using (var key = OpenProduct(productCode))
                return key?.GetValue(infoValues[property]) as string;
        }

        /// <summary>MsiEnumRelatedProducts: установленные продукты с данным кодом обновления</summary>
        public static List<string> EnumRelatedProducts(string upgradeCode)
        {
            string[] codes;
            using (var root = Registry.LocalMachine.OpenSubKey(UninstallKey))
                codes = root?.GetSubKeyNames() ?? new string[0];
            return codes.Where(code => {
                string pkg = GetProductInfo(code, "LocalPackage");
                return pkg != null && File.Exists(pkg) && GetPackageProperties(pkg).TryGetValue("UpgradeCode", out var uc) &&
                    string.Equals(uc, upgradeCode, StringComparison.OrdinalIgnoreCase);
            }).ToList();
        }

        /// <summary>MsiOpenPackage + MsiGetProperty: таблица Property пакета</summary>
        public static Dictionary<string, string> GetPackageProperties(string msiPath)
        {
            var psi = new ProcessStartInfo("msiinfo", "export \"" + msiPath + "\" Property") {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };
            string text;
            using (var p = Process.Start(psi)) {
                text = p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new IOException("Не удалось открыть пакет установки: " + msiPath); // ERROR_INSTALL_PACKAGE_OPEN_FAILED
            }
            // Первые три строки — имена столбцов, их типы и имя таблицы
            var props = new Dictionary<string, string>();
            foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(3)) {
                int tab = line.IndexOf('\t');
                if (tab > 0) props[line.Substring(0, tab)] = line.Substring(tab + 1);
            }
            return props;
        }
    }
}
