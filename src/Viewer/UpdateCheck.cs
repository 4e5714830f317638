using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CasualtiesAnalyzer.Viewer;

/// <summary>
/// Fetches the published version file and, when a version newer than this one and newer
/// than the last one the user chose to skip is out, offers to open the website.
/// </summary>
internal static class UpdateCheck
{
    /// <summary>
    /// The published version file. CASUALTIESANALYZER_VERSION_URL points it at another server,
    /// such as one on this machine.
    /// </summary>
    public static string VersionUrl = Environment.GetEnvironmentVariable("CASUALTIESANALYZER_VERSION_URL")
        ?? "https://viewer-site.example/CasualtiesAnalyzer/version.txt";

    /// <summary>The version, if one should be announced this launch; null otherwise.</summary>
    public static Version? ToAnnounce(string? latestText, Version current, Version? dismissed)
    {
        if (!Version.TryParse(latestText?.Trim(), out var latest)) return null;
        if (latest <= current) return null;
        if (dismissed is not null && latest <= dismissed) return null;
        return latest;
    }

    /// <summary>
    /// Where the last update the user chose to skip is kept.
    /// </summary>
    public static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CasualtiesAnalyzer", "viewer-settings.json");

    /// <summary>
    /// <paramref name="openUrl"/> is the same call the viewer's other buttons make. Every
    /// failure here -- no network, a timeout, a dialog that can't be shown -- is swallowed:
    /// this is a convenience check.
    /// </summary>
    public static async Task RunAsync(Action<string> openUrl)
    {
        try
        {
            var latest = ToAnnounce(await Fetch(VersionUrl, TimeSpan.FromSeconds(15)),
                RunningViewer.Current, ReadDismissed());
            if (latest is null) return;

            // Only 'Keep using X' is remembered.
            if (Dialogs.AskUpdate(latest.ToString(), RunningViewer.Current.ToString()) == Dialogs.UpdateChoice.Download)
            {
                openUrl(TrayApp.WebsiteUrl);
                return;
            }

            SaveDismissed(latest);
        }
        catch { }
    }

    /// <returns>The file's text, or null for anything that shouldn't be trusted as such -- a
    /// non-200, a body too long to be a version, a timeout or a failed connection.</returns>
    public static async Task<string?> Fetch(string url, TimeSpan timeout)
    {
        try
        {
            using var http = new HttpClient { Timeout = timeout };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"CasualtiesAnalyzer/{RunningViewer.Current}");
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using var response = await http.GetAsync(url);
            if (response.StatusCode != HttpStatusCode.OK) return null;

            var raw = await response.Content.ReadAsStringAsync();
            return raw.Length > 100 ? null : raw;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return null;
        }
    }

    public static Version? ReadDismissed()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return null;
            return JsonNode.Parse(File.ReadAllText(SettingsPath)) is JsonObject node
                && Version.TryParse(node["dismissedUpdate"]?.GetValue<string>(), out var v) ? v : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    public static void SaveDismissed(Version version)
    {
        try
        {
            JsonObject node;
            try
            {
                // an existing file that won't parse is thrown away rather than guessed at
                node = !File.Exists(SettingsPath)
                    ? new JsonObject()
                    : JsonNode.Parse(File.ReadAllText(SettingsPath)) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                node = new JsonObject();
            }
            node["dismissedUpdate"] = version.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
