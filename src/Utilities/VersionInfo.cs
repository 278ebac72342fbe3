/*
 * Downloads the JSON update manifest over HTTP and maps it onto four nullable strings describing
 * the main app and the updater.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZenveNo.Updater.Utilities
{
    public class VersionInfo
    {
        public string? MainAppVersion { get; set; }

        public string? UpdaterAppVersion { get; set; }

        public string? MainAppDownloadUrl { get; set; }

        public string? UpdaterAppDownloadUrl { get; set; }

        public static async Task<VersionInfo?> FromJsonFileAsync(string url)
        {
            using var httpClient = new HttpClient();
            var jsonString = await httpClient.GetStringAsync(url);
            // Default System.Text.Json options match names case-sensitively, so the JSON keys must
            // be spelled exactly like these properties; a JSON null yields null.
            return JsonSerializer.Deserialize<VersionInfo>(jsonString);
        }
    }
}
