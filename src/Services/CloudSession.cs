using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevKit.Services
{
    /// <summary>
    /// The signed-in cloud session shared by the pane and the windows. The service's address comes
    /// from the REVKIT_CLOUD_URL environment variable when it is set.
    /// </summary>
    public static class CloudSession
    {
        private const string DefaultUrl = "https://cloud.example/";

        public static string BaseUrl
        {
            get
            {
                var url = Environment.GetEnvironmentVariable("REVKIT_CLOUD_URL");
                return (string.IsNullOrWhiteSpace(url) ? DefaultUrl : url).TrimEnd('/') + "/";
            }
        }

        /// <summary>Null while signed out; the windows drop it when the session expires.</summary>
        public static CloudBackendClient Client { get; set; }

        public static bool IsLoggedIn => Client != null;

        /// <summary>Signs in with an e-mail and password; false when the service refuses them.</summary>
        public static async Task<bool> SignInAsync(string email, string password)
        {
            using var http = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(30) };
            var body = new StringContent(JsonConvert.SerializeObject(new { email, password }), Encoding.UTF8, "application/json");
            var response = await http.PostAsync("api/auth/login", body).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return false;
            var token = (string)JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))["token"];
            if (string.IsNullOrEmpty(token)) return false;
            Client = new CloudBackendClient(BaseUrl, token);
            return true;
        }

        public static void SignOut() => Client = null;
    }
}
