using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using MibeFen.Models;

namespace MibeFen.Services
{
    /// <summary>
    /// Reads the published stable and beta versions and the changelog from AppSettings.UpdateServerUrl
    /// (version.txt holds "stable=x.x.x.x" and "beta=x.x.x.x" lines; changelog.txt the text), and
    /// downloads a build as MibeFen-{version}.exe.
    /// </summary>
    public static class UpdateService
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        public static Version LatestStableVersion { get; private set; } = new Version(0, 0);
        public static Version LatestBetaVersion { get; private set; } = new Version(0, 0);
        public static string FetchedChangelog { get; private set; } = "";
        public static string BaseUrl { get; private set; } = new AppSettings().UpdateServerUrl;

        public static async Task<bool> CheckForUpdatesAsync(AppSettings settings, string currentVersion)
        {
            BaseUrl = settings.UpdateServerUrl.TrimEnd('/') + "/";
            string versions = await _httpClient.GetStringAsync(BaseUrl + "version.txt");
            foreach (var line in versions.Split('\n'))
            {
                var parts = line.Trim().Split('=');
                if (parts.Length != 2 || !Version.TryParse(parts[1].Trim(), out var v)) continue;
                if (parts[0].Trim().Equals("stable", StringComparison.OrdinalIgnoreCase)) LatestStableVersion = v;
                else if (parts[0].Trim().Equals("beta", StringComparison.OrdinalIgnoreCase)) LatestBetaVersion = v;
            }
            try { FetchedChangelog = await _httpClient.GetStringAsync(BaseUrl + "changelog.txt"); } catch (HttpRequestException) { }

            Version current = Version.Parse(currentVersion);
            Version latest = settings.EnableBetaUpdates && LatestBetaVersion > LatestStableVersion ? LatestBetaVersion : LatestStableVersion;
            return latest > current;
        }

        public static async Task DownloadUpdateAsync(string version, Form owner)
        {
            string target = Path.Combine(AppPaths.Data, "Updates", $"MibeFen-{version}.exe");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using (var response = await _httpClient.GetAsync(BaseUrl + $"MibeFen-{version}.exe"))
                {
                    response.EnsureSuccessStatusCode();
                    File.WriteAllBytes(target, await response.Content.ReadAsByteArrayAsync());
                }
                if (MessageBox.Show(owner, $"Version {version} was downloaded to:\n{target}\n\nStart it now and close this one?", "Update Downloaded", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, $"Downloading version {version} failed: {ex.Message}", "Update Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
