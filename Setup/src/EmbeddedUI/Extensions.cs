using System;
using System.IO;

namespace EmbeddedUI.Extensions
{
    static class StringExtensions
    {
        public static bool IsDefined(this string s) => !string.IsNullOrEmpty(s);
        public static bool NotDefined(this string s) => string.IsNullOrEmpty(s);

        public static bool IsValidGuid(this string s) => Guid.TryParse(s, out _);
        public static Guid ToGuid(this string s) => Guid.Parse(s);
        /// <summary>Код в виде {XXXXXXXX-...} заглавными буквами; неопределенный остается как есть.</summary>
        public static string NormalizeGuid(this string s) => s.IsDefined() ? s.ToGuid().ToString("B").ToUpperInvariant() : s;
        public static bool GuidEquals(this string a, string b) =>
            Guid.TryParse(a, out var ga) && Guid.TryParse(b, out var gb) && ga == gb;

        /// <summary>Путь без замыкающих разделителей (корень «\» остается).</summary>
        public static string TrimPathEnd(this string s)
        {
            var t = s?.TrimEnd('\\', '/');
            return t == "" ? s : t;
        }
        /// <summary>Голый диск «C:» становится корнем «C:\».</summary>
        public static string FixDriveRoot(this string s) =>
            s != null && s.Length == 2 && s[1] == ':' ? s + Path.DirectorySeparatorChar : s;
        public static string QuoteWrap(this string s, char q) => q + s + q;
        /// <summary>Имя последней папки пути.</summary>
        public static string PathFolderName(this string s) => Path.GetFileName(s.TrimPathEnd());
        /// <summary>Мажорная часть строки версии («22.1» -> 22); -1, если ее нет.</summary>
        public static int ToMajorVer(this string s) => int.TryParse(s?.Split('.')[0], out var v) ? v : -1;
    }
}
