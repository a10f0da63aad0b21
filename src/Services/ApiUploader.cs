/*
 * Posts a family's metadata and files to a web API as one multipart form. Configure must run
 * first: it builds the one shared HttpClient with its base address, a 30-second timeout and an
 * ApiKey authorization header. UploadAsync throws InvalidOperationException while that client is
 * still null. Each upload sends a JSON metadata part and the .rfa bytes, plus a PNG thumbnail when
 * a path is given.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RevKit.Models;

namespace RevKit.Services
{
    public static class ApiUploader
    {
        /// <summary>
        /// This client is shared by every upload. It stays null until Configure runs, and each
        /// later Configure replaces it with a new client.
        /// </summary>
        private static HttpClient? _client;

        /// <summary>
        /// Sets the base URL and API key from config.
        /// </summary>
        public static void Configure(string baseUrl, string apiKey)
        {
            // Null, empty or whitespace-only URLs are rejected here. A non-absolute URL fails
            // instead in the Uri constructor below, with UriFormatException.
            if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException("BaseUrl cannot be empty.", nameof(baseUrl));

            _client = new HttpClient
            {
                BaseAddress = new Uri(baseUrl, UriKind.Absolute),
                Timeout = TimeSpan.FromSeconds(30)
            };
            // attach API key header
            _client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("ApiKey", apiKey);
        }

        public static async Task UploadAsync(FamilyMetadata metadata, string rfaPath, string? thumbnailPath)
        {
            if (_client == null)
                throw new InvalidOperationException("ApiUploader not configured. Call Configure() first.");

            using var content = new MultipartFormDataContent();

            // 1) metadata
            var metaJson = JsonConvert.SerializeObject(metadata);
            content.Add(new StringContent(metaJson, Encoding.UTF8, "application/json"), "metadata");

            // 2) RFA file (stream is disposed together with the multipart content)
            var fs = File.OpenRead(rfaPath);
            var fileContent = new StreamContent(fs);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The third argument sets the part's filename, so only the file name is sent and not
            // its local directory.
            content.Add(fileContent, "rfaFile", Path.GetFileName(rfaPath));

            // 3) optional thumbnail
            if (thumbnailPath != null)
            {
                var ts = File.OpenRead(thumbnailPath);
                var img = new StreamContent(ts);
                img.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                content.Add(img, "thumbnail", Path.GetFileName(thumbnailPath));
            }

            // The relative path is resolved against BaseAddress. A base whose path ends in a slash
            // keeps its last segment; without the slash, that segment is replaced by this path.
            var response = await _client.PostAsync("api/families/upload", content).ConfigureAwait(false);
            // Any non-2xx status throws HttpRequestException; the response body is never read.
            response.EnsureSuccessStatusCode();
        }
    }
}
