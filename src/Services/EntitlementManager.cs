using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevKit.Services
{
    /// <summary>
    /// The licence: a key the licence server on the add-in's service accepted. The key is stored only
    /// after the server accepted it, and IsLicensed is true only while the server says so for this
    /// key; a server that can't be reached means not licensed.
    /// </summary>
    public static class EntitlementManager
    {
        private static string KeyPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RevKit", "license.key");

        public static bool IsLicensed { get; private set; }
        public static string UserName { get; private set; } = "";
        public static string UserExpiryDate { get; private set; } = "";

        /// <summary>At start-up: a stored key is checked in the background, so start-up never waits on the server.</summary>
        public static void Init()
        {
            if (HasStoredKey()) Task.Run(CheckStored);
        }

        public static bool HasStoredKey()
        {
            try { return File.Exists(KeyPath) && File.ReadAllText(KeyPath).Trim().Length > 0; }
            catch { return false; }
        }

        /// <summary>Asks the server about the stored key.</summary>
        public static bool CheckStored() => HasStoredKey() ? Ask("validate", File.ReadAllText(KeyPath).Trim()) : (IsLicensed = false);

        public static bool Activate(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || !Ask("activate", key.Trim())) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath));
            File.WriteAllText(KeyPath, key.Trim());
            return true;
        }

        /// <summary>At shut-down: gives the seat back to the server when licensed.</summary>
        public static void ReleaseSeat()
        {
            if (!IsLicensed || !HasStoredKey()) return;
            Post("release", File.ReadAllText(KeyPath).Trim());
        }

        /// <summary>Log out: releases the seat and forgets the stored key and the licence.</summary>
        public static void Release()
        {
            ReleaseSeat();
            try { if (File.Exists(KeyPath)) File.Delete(KeyPath); } catch (Exception ex) { PaneProvider.Log("Licence key not removed: " + ex.Message); }
            IsLicensed = false;
            UserName = UserExpiryDate = "";
        }

        private static bool Ask(string action, string key)
        {
            var answer = Post(action, key);
            IsLicensed = answer?["valid"]?.Type == JTokenType.Boolean && (bool)answer["valid"];
            UserName = IsLicensed ? (string)answer["user"] ?? "" : "";
            UserExpiryDate = IsLicensed ? (string)answer["expires"] ?? "" : "";
            return IsLicensed;
        }

        /// <summary>The server's answer, or null when it can't be reached or fails.</summary>
        private static JObject Post(string action, string key)
        {
            try
            {
                using var http = new HttpClient { BaseAddress = new Uri(CloudSession.BaseUrl), Timeout = TimeSpan.FromSeconds(20) };
                var body = new StringContent(JsonConvert.SerializeObject(new { key, machine = Environment.MachineName }), Encoding.UTF8, "application/json");
                var response = http.PostAsync("api/license/" + action, body).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode) return null;
                return JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
            catch (Exception ex)
            {
                PaneProvider.Log($"Licence {action} failed: {ex.Message}");
                return null;
            }
        }
    }
}
