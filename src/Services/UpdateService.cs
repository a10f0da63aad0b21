using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace RevKit.Services
{
    /// <summary>Asks the add-in's service for the latest version and offers its download page.</summary>
    public static class UpdateService
    {
        /// <summary>The feed's latest version and download address, and whether it is newer than this add-in.</summary>
        public static async Task<(bool available, string version, string url)> CheckAsync()
        {
            using var http = new HttpClient { BaseAddress = new Uri(CloudSession.BaseUrl), Timeout = TimeSpan.FromSeconds(20) };
            var feed = JObject.Parse(await http.GetStringAsync("api/updates/latest").ConfigureAwait(false));
            var version = (string)feed["version"] ?? "";
            return (IsNewer(version, typeof(UpdateService).Assembly.GetName().Version), version, (string)feed["url"] ?? "");
        }

        public static bool IsNewer(string latest, Version current)
            => Version.TryParse(latest, out var v) && v > current;

        /// <summary>
        /// With manual set, "up to date" and errors are shown too; otherwise they only go to the log.
        /// </summary>
        public static async Task PromptIfAvailableAsync(Window owner, bool manual)
        {
            try
            {
                var (available, version, url) = await CheckAsync();
                if (!available)
                {
                    if (manual) MessageBox.Show(owner, "RevKit is up to date.", "RevKit");
                    else PaneProvider.Log("Update check: up to date (" + version + ")");
                    return;
                }
                if (MessageBox.Show(owner, $"RevKit {version} is available. Open its download page?", "RevKit update",
                        MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                if (manual) MessageBox.Show(owner, "Couldn't check for updates: " + ex.Message, "RevKit");
                else PaneProvider.Log("Update check failed: " + ex.Message);
            }
        }
    }
}
