using System;
using System.IO;
using System.Linq;
using WindowsInstaller;

namespace EmbeddedUI.MsiTools
{
    /// <summary>
    /// Состояние продукта по данным Windows Installer: по коду продукта или по пакету .msi.
    /// Свойства Product* и UpgradeCode — из пакета (для кода продукта — из его сохраненной копии),
    /// Installed* и InstallSource — установленного продукта: того же или родственного (тот же код обновления).
    /// </summary>
    class ProductState
    {
        public string ProductCode { get; private set; }
        public string UpgradeCode { get; private set; }
        public string ProductName { get; private set; }
        public Version ProductVersion { get; private set; }
        /// <summary>Пакет, который будет установлен (только для состояния по пакету).</summary>
        public string TargetMsi { get; }

        public bool ProductInstalled { get; private set; }
        /// <summary>Установлен именно этот пакет (тот же код продукта).</summary>
        public bool PackageInstalled { get; }
        public string InstalledName { get; private set; }
        public Version InstalledVersion { get; private set; }
        public string InstallSource { get; private set; }

        /// <summary>Установлен родственный продукт более старой версии, чем пакет.</summary>
        public bool NeedUpgrade => ProductInstalled && !PackageInstalled && InstalledVersion < ProductVersion;

        public ProductState(Guid productCode)
        {
            string code = productCode.ToString("B").ToUpperInvariant();
            if (Msi.QueryProductState(code) != InstallState.Default) return;
            ReadPackage(Msi.GetProductInfo(code, "LocalPackage"));
            ReadInstalled(code);
        }

        public ProductState(string msiPath)
        {
            TargetMsi = Path.GetFullPath(msiPath);
            ReadPackage(TargetMsi);
            PackageInstalled = Msi.QueryProductState(ProductCode) == InstallState.Default;
            string code = PackageInstalled ? ProductCode : Msi.EnumRelatedProducts(UpgradeCode).FirstOrDefault();
            if (code != null) ReadInstalled(code);
        }

        void ReadPackage(string msi)
        {
            var props = Msi.GetPackageProperties(msi);
            props.TryGetValue("ProductCode", out var code);
            props.TryGetValue("UpgradeCode", out var upgrade);
            props.TryGetValue("ProductName", out var name);
            props.TryGetValue("ProductVersion", out var version);
            ProductCode = code;
            UpgradeCode = upgrade;
            ProductName = name;
            ProductVersion = ParseVersion(version);
        }

        void ReadInstalled(string code)
        {
            ProductInstalled = true;
            InstalledName = Msi.GetProductInfo(code, "InstalledProductName");
            InstalledVersion = ParseVersion(Msi.GetProductInfo(code, "VersionString"));
            InstallSource = Msi.GetProductInfo(code, "InstallSource");
        }

        static Version ParseVersion(string s) => Version.TryParse(s, out var v) ? v : null;
    }
}
