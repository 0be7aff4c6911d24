using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.WhatsNew
{
    /// <summary>
    /// Анонс: заголовок, текст и ссылка (announce.json)
    /// </summary>
    public class Content
    {
        public Content()
        {
        }

        public Content(string title, string body, string link)
        {
            Title = title;
            Body = body;
            Link = link;
        }

        public string Title { get; set; }
        public string Body { get; set; }
        public string Link { get; set; }
    }

    /// <summary>
    /// Анонс с сервера содержимого и итог его загрузки
    /// </summary>
    public class ContentModel : Content
    {
        /// <summary>
        /// Адрес сервера содержимого по умолчанию; задается значением ContentServer в HKLM\SOFTWARE\WELLETEC\GARVANEX3.0\AnnounceSettings
        /// </summary>
        public const string DefaultServer = "https://product.example/announce/";

        public bool IsHTTPError { get; set; }
        public bool IsUpdateContent { get; set; }

        /// <summary>
        /// Загружает announce.json и announce.png с сервера; если json отличается от сохраненного в metadataPath,
        /// сохраняет оба файла и отмечает обновление. Заполняет анонс из сохраненного json.
        /// </summary>
        public async Task<ContentModel> GetNewContent(string metadataPath)
        {
            string server = RegistryData.GetLocalMachineReadOnly("ContentServer", "AnnounceSettings")?.ToString() ?? DefaultServer;
            string jsonPath = Path.Combine(metadataPath, "announce.json");

            try
            {
                using (var client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    string json = await client.DownloadStringTaskAsync(new Uri(new Uri(server), "announce.json"));
                    if (!File.Exists(jsonPath) || File.ReadAllText(jsonPath) != json)
                    {
                        byte[] image = await client.DownloadDataTaskAsync(new Uri(new Uri(server), "announce.png"));
                        File.WriteAllBytes(Path.Combine(metadataPath, "announce.png"), image);
                        File.WriteAllText(jsonPath, json);
                        IsUpdateContent = true;
                    }
                }
            }
            catch (WebException)
            {
                IsHTTPError = true;
            }

            if (File.Exists(jsonPath))
            {
                Content content = System.Text.Json.JsonSerializer.Deserialize<Content>(File.ReadAllText(jsonPath));
                Title = content.Title;
                Body = content.Body;
                Link = content.Link;
            }
            return this;
        }
    }
}
