using System;
using System.IO;
using EmbeddedUI.Extensions;
using EmbeddedUI.Iso19770;

namespace ThisEmbedded
{
    class ProductEdition
    {
        public readonly string UpgradeCode;
        public ProductEdition(string upgradeCode) { UpgradeCode = upgradeCode; }
    }

    /// <summary>
    /// Код и версия продукта, зарегистрированные в папке установленного продукта.
    /// </summary>
    class BinRegInfo
    {
        public string productCode;
        public string productVersion;
    }

    static class KompasInfo
    {
        /// <summary>
        /// Редакции КОМПАС-3D x64 (коды обновления из списка SearchInfoProduct, без дополнительных библиотек).
        /// </summary>
        public static readonly ProductEdition[] BaseFamily64 = {
            new ProductEdition("0146A633-6714-43C0-9C89-71BFFB619700"), // КОМПАС-3D
            new ProductEdition("644D58C8-D317-4E4C-8C36-810665E803E8"), // КОМПАС-3D Home
            new ProductEdition("AA8ACACA-ABBE-4CA7-BE5A-BB9C50624912"), // КОМПАС-3D Study
            new ProductEdition("F344813A-7FCF-4E35-8DE2-7019F5010D42"), // КОМПАС-3D Viewer
        };

        /// <summary>
        /// Базовый пакет комплекта — тот, чье имя файла начинается с «Kompas».
        /// </summary>
        public static bool IsBaseModuleName(string path) =>
            Path.GetFileName(path).StartsWith("Kompas", StringComparison.OrdinalIgnoreCase);

        public static bool IsViewerVersion(string productName) =>
            productName != null && productName.IndexOf("Viewer", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Код и версия продукта из тега ISO/IEC 19770-2 в папке; null, если тега нет.
        /// </summary>
        public static BinRegInfo QueryBinRegInfo(string dir)
        {
            var tag = SoftwareIdentity.Find(dir);
            if (tag == null) return null;
            return new BinRegInfo {
                productCode = tag.TagId.IsValidGuid() ? tag.TagId : null,
                productVersion = tag.Version
            };
        }
    }
}
