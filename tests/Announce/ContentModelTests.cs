/*
 * Exercises ContentModel.GetNewContent against a local HttpListener that serves announcement files
 * from an in-memory map keyed by URL path. Each test starts with its own temp folder holding a
 * saved announcement, and Fetch writes the listener's base URL into the ContentServer registry
 * value before every call. One test serves a new announcement twice and expects the first fetch to
 * store it and the second to report no update. The other never starts the listener and expects an
 * HTTP error with the saved announcement kept. Dispose stops the listener, deletes the registry
 * value and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Welletec.AU.WhatsNew;
using Welletec.GARVANEX.DiagnosticService.Common;
using Xunit;

namespace Welletec.Tests.Announce
{
    public class ContentModelTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives every test a separate
        /// folder and saved announcement.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "announce-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Keys are absolute URL paths such as /announce/announce.json, because Serve looks them up
        /// by Request.Url.AbsolutePath.
        /// </summary>
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private readonly HttpListener listener = new HttpListener();
        private readonly int port = FreePort();

        public ContentModelTests()
        {
            Directory.CreateDirectory(dir);
            // Сохраненный анонс, как его пишет первый запуск плагина
            File.WriteAllText(Path.Combine(dir, "announce.json"), "{\"Title\":\"Старый\",\"Body\":\"b\",\"Link\":\"https://old.example/\"}");
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick a free loopback port, which is read back and
        /// released for the listener to use.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        private void Serve()
        {
            // HttpListener prefixes must end with a slash; this is the same base URL that Fetch
            // stores as ContentServer.
            listener.Prefixes.Add($"http://127.0.0.1:{port}/announce/");
            listener.Start();
            Task.Run(async () =>
            {
                // Loops until Dispose stops the listener.
                while (listener.IsListening)
                {
                    var ctx = await listener.GetContextAsync();
                    // A path missing from the map gets a 404 with an empty body.
                    if (files.TryGetValue(ctx.Request.Url.AbsolutePath, out byte[] data))
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                    else
                        ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            });
        }

        private Task<ContentModel> Fetch()
        {
            // ContentServer under AnnounceSettings is written before every fetch, so the model
            // reads the port of the current test.
            RegistryData.SetLocalMachine("ContentServer", $"http://127.0.0.1:{port}/announce/", RegistryValueKind.String, "AnnounceSettings");
            return new ContentModel().GetNewContent(dir);
        }

        [Fact]
        public async Task NewContentIsStoredOnceThenSameContentIsNoUpdate()
        {
            string json = "{\"Title\":\"Новый анонс\",\"Body\":\"Текст\",\"Link\":\"https://new.example/a\"}";
            byte[] png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3 };
            files["/announce/announce.json"] = Encoding.UTF8.GetBytes(json);
            files["/announce/announce.png"] = png;
            Serve();

            // The saved title is "Старый" and the served one differs, so the first fetch is
            // expected to report an update and overwrite both files byte for byte.
            var first = await Fetch();
            Assert.True(first.IsUpdateContent);
            Assert.False(first.IsHTTPError);
            Assert.Equal(("Новый анонс", "Текст", "https://new.example/a"), (first.Title, first.Body, first.Link));
            Assert.Equal(json, File.ReadAllText(Path.Combine(dir, "announce.json")));
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(dir, "announce.png")));

            // The server still returns what was just stored, so the second fetch is expected to
            // report no update while still giving the stored title.
            var second = await Fetch();
            Assert.False(second.IsUpdateContent);
            Assert.False(second.IsHTTPError);
            Assert.Equal("Новый анонс", second.Title);
        }

        [Fact]
        public async Task ServerDownGivesHttpErrorAndKeepsStoredAnnouncement()
        {
            // Serve is never called, so nothing listens on the port and the saved announcement
            // must come back unchanged.
            var result = await Fetch();
            Assert.True(result.IsHTTPError);
            Assert.False(result.IsUpdateContent);
            Assert.Equal(("Старый", "https://old.example/"), (result.Title, result.Link));
        }

        public void Dispose()
        {
            // Only stopped if started; the server-down test never starts it.
            if (listener.IsListening)
                listener.Stop();
            using (var key = Registry.LocalMachine.OpenSubKey(RegistryData.RootKey + "\\AnnounceSettings", true))
                key?.DeleteValue("ContentServer", false);
            Directory.Delete(dir, true);
        }
    }
}
