using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EmbeddedUI.Iso19770
{
    /// <summary>
    /// Тег идентификации ПО по ISO/IEC 19770-2 (файл *.swidtag с корневым элементом SoftwareIdentity).
    /// Для продукта Windows Installer tagId — код продукта, version — его версия.
    /// </summary>
    class SoftwareIdentity
    {
        public readonly string TagId;
        public readonly string Version;

        SoftwareIdentity(XElement root)
        {
            TagId = (string)root.Attribute("tagId");
            Version = (string)root.Attribute("version");
        }

        /// <summary>
        /// Первый тег в папке или в ее подпапке swidtag; null, если тега нет.
        /// </summary>
        public static SoftwareIdentity Find(string dir)
        {
            var file = new[] { dir, Path.Combine(dir, "swidtag") }.Where(Directory.Exists)
                .SelectMany(d => Directory.EnumerateFiles(d, "*.swidtag")).FirstOrDefault();
            return file == null ? null : new SoftwareIdentity(XDocument.Load(file).Root);
        }
    }
}
