/*
 * Talks to the cloud service through one HttpClient that carries the bearer token. Every request
 * passes through SendAsync, which turns an HTTP 401 into CloudAuthException. Reads built on
 * GetStringAsync throw on any other failure status. Downloads and uploads go through PairAsync,
 * which reports failure statuses and network, file and timeout errors as (false, reason) and runs
 * an optional step on success. Multipart forms are filled inside the send delegate, so reading the
 * file to upload falls within that error handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RevKit.Models;

namespace RevKit.Services
{
    /// <summary>A published project (template) in the cloud.</summary>
    public class CloudTemplateInfo
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>A family in the cloud's Family Library.</summary>
    public class CloudFamilyInfo
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string Collection { get; set; } = "";
    }

    /// <summary>The service refused the session (HTTP 401): sign in again.</summary>
    public class CloudAuthException : Exception
    {
        public CloudAuthException() : base("The cloud session has expired.") { }
    }

    /// <summary>
    /// The signed-in client of the cloud service. A 401 throws CloudAuthException; other failures of the
    /// calls that answer (ok, message) come back as (false, reason).
    /// </summary>
    public class CloudBackendClient
    {
        private readonly HttpClient _http;

        public CloudBackendClient(string baseUrl, string token)
        {
            // The base address gets exactly one trailing slash, so relative paths such as
            // api/templates are appended to it instead of replacing its last segment. The
            // five-minute timeout covers every call, uploads included.
            _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(5) };
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// A 401 throws CloudAuthException, and any other failure status throws from
        /// GetStringAsync. A body of JSON null gives a null list.
        /// </summary>
        public async Task<List<CloudTemplateInfo>> ListTemplatesAsync()
            => JsonConvert.DeserializeObject<List<CloudTemplateInfo>>(await GetStringAsync("api/templates").ConfigureAwait(false));

        /// <summary>The manifest JSON of a published project.</summary>
        public Task<string> GetTemplateManifestAsync(string id) => GetStringAsync($"api/templates/{Uri.EscapeDataString(id)}/manifest");

        /// <summary>
        /// Ids are escaped, so any character in them stays inside one path segment.
        /// </summary>
        public Task<(bool ok, string message)> DownloadTemplateToFileAsync(string id, string path)
            => DownloadAsync($"api/templates/{Uri.EscapeDataString(id)}/file", path);

        /// <summary>The collection names in use in the Family Library.</summary>
        public async Task<List<string>> GetCollectionsAsync()
            => JsonConvert.DeserializeObject<List<string>>(await GetStringAsync("api/collections").ConfigureAwait(false));

        public async Task<List<CloudFamilyInfo>> ListFamiliesAsync()
            => JsonConvert.DeserializeObject<List<CloudFamilyInfo>>(await GetStringAsync("api/families").ConfigureAwait(false));

        public Task<(bool ok, string message)> DownloadFamilyToFileAsync(string id, string path)
            => DownloadAsync($"api/families/{Uri.EscapeDataString(id)}/file", path);

        /// <summary>Puts a family file into the Family Library under a collection.</summary>
        public Task<(bool ok, string message)> UploadFamilyAsync(string name, string category, string revitVersion, string collection,
            IEnumerable<string> tags, string description, string rfaPath, byte[] previewPng = null)
        {
            // Tags are copied into a new list, so later changes to the caller's sequence do not
            // reach the metadata.
            var meta = new FamilyMetadata { FamilyName = name, Category = category, RevitVersion = revitVersion, Description = description, Tags = new List<string>(tags) };
            return PostFormAsync("api/families/upload", form =>
            {
                form.Add(new StringContent(JsonConvert.SerializeObject(meta), Encoding.UTF8, "application/json"), "metadata");
                form.Add(new StringContent(collection ?? ""), "collection");
                // The file is read whole into memory when the form is filled. Because filling runs
                // inside PairAsync, a missing file ends as (false, message). The thumbnail part is
                // added only when preview bytes are given.
                form.Add(new ByteArrayContent(File.ReadAllBytes(rfaPath)), "rfaFile", Path.GetFileName(rfaPath));
                if (previewPng != null) form.Add(new ByteArrayContent(previewPng), "thumbnail", "preview.png");
            });
        }

        /// <summary>Publishes a saved project file with its manifest as a template.</summary>
        public Task<(bool ok, string message)> PublishTemplateAsync(string name, string description, string revitVersion,
            string rvtPath, TemplateManifest manifest)
            => PostFormAsync("api/templates", form =>
            {
                // Null text fields are sent as empty strings. The manifest goes as a JSON part,
                // and the project file goes under its own file name.
                form.Add(new StringContent(name ?? ""), "name");
                form.Add(new StringContent(description ?? ""), "description");
                form.Add(new StringContent(revitVersion ?? ""), "revitVersion");
                form.Add(new StringContent(JsonConvert.SerializeObject(manifest), Encoding.UTF8, "application/json"), "manifest");
                form.Add(new ByteArrayContent(File.ReadAllBytes(rvtPath)), "file", Path.GetFileName(rvtPath));
            });

        // --- transport ------------------------------------------------------------------------

        private async Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> send)
        {
            var response = await send().ConfigureAwait(false);
            // Only 401 is raised here; every other status is returned for the caller to judge.
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new CloudAuthException();
            return response;
        }

        private async Task<string> GetStringAsync(string url)
        {
            var response = await SendAsync(() => _http.GetAsync(url)).ConfigureAwait(false);
            // Failure statuses other than 401 throw HttpRequestException here and reach the
            // caller, unlike the calls that return a pair.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        private Task<(bool ok, string message)> DownloadAsync(string url, string path) => PairAsync(() => _http.GetAsync(url), async response =>
        {
            // This runs only after a success status. The target folder is created as needed, the
            // whole body is held in memory, and any existing file at path is replaced.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
        });

        private Task<(bool ok, string message)> PostFormAsync(string url, Action<MultipartFormDataContent> fill) => PairAsync(() =>
        {
            // The form is built inside the send delegate rather than beforehand, so file reads in
            // fill are covered by PairAsync's catch.
            var form = new MultipartFormDataContent();
            fill(form);
            return _http.PostAsync(url, form);
        }, null);

        private async Task<(bool ok, string message)> PairAsync(Func<Task<HttpResponseMessage>> send, Func<HttpResponseMessage, Task> onSuccess)
        {
            try
            {
                var response = await SendAsync(send).ConfigureAwait(false);
                // A failure status becomes its numeric code followed by the response body,
                // trimmed. For example, a 413 with an empty body gives "413".
                if (!response.IsSuccessStatusCode)
                    return (false, $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}".Trim());
                if (onSuccess != null) await onSuccess(response).ConfigureAwait(false);
                return (true, "");
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is TaskCanceledException)
            {
                // TaskCanceledException covers the client's timeout. CloudAuthException does not
                // match the filter, so it passes through to the caller.
                return (false, ex.Message);
            }
        }
    }
}
