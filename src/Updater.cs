using System.Reflection;
using System.Text.Json;

namespace DesktopRain;

// Update checks run through the licence server, which needs the licence key.

static class Updater
{
    public sealed record Release(Version Version, string Tag, string DownloadUrl);

    const string Product = "desktop-rain";
    const string AssetName = "DesktopRain.exe";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Falls back to 1.0 when the assembly carries no version.
    /// </summary>
    public static Version Current { get; } =
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0);

    public static string CurrentText => $"{Current.Major}.{Current.Minor}.{Current.Build}";

    static HttpRequestMessage GateRequest(string url, string key) // talk to our own gate with the key, to GitHub plainly
    {
        HttpRequestMessage request = new(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("DesktopRain/" + CurrentText);
        if (url.StartsWith(Licence.Server, StringComparison.OrdinalIgnoreCase))
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
        return request;
    }

    // The next release, or null when up to date, without a key, or when the server has no matching asset.
    public static async Task<Release?> CheckAsync()
    {
        string? key = Licence.UpdateKey;
        if (key is null) return null;

        string url = $"{Licence.Server}v1/{Product}/latest";
        using HttpRequestMessage request = GateRequest(url, key);
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        using HttpResponseMessage response = await Http.SendAsync(request);
        // A failed status means no update; request and JSON exceptions reach the caller.
        if (!response.IsSuccessStatusCode) return null;

        using JsonDocument json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        string tag = json.RootElement.GetProperty("tag_name").GetString() ?? "";
        // A leading v or V is dropped so "v1.4.0" parses as 1.4.0; an equal or older version means
        // no update.
        if (!Version.TryParse(tag.TrimStart('v', 'V'), out Version? latest) || latest <= Current)
            return null;

        foreach (JsonElement asset in json.RootElement.GetProperty("assets").EnumerateArray())
        {
            // Only an asset named like AssetName, ignoring case, counts; the first match wins.
            if (!string.Equals(asset.GetProperty("name").GetString(), AssetName, StringComparison.OrdinalIgnoreCase))
                continue;
            return new Release(latest, tag, asset.GetProperty("browser_download_url").GetString() ?? "");
        }
        return null;
    }

    // Downloads the new exe into temp, then leaves a tiny helper behind that waits for this process
    // to exit, swaps the files in place (main exe plus screensaver alias, if you use one), and starts
    // the new version. Windows won't allow replacing a running exe, so the swap is the helper's job.
    public static async Task PrepareAsync(Release release)
    {
        string key = Licence.UpdateKey ?? throw new InvalidOperationException("Updates need a valid licence key.");
        // The version in the file name keeps releases apart; a file from the same version is
        // overwritten.
        string download = Path.Combine(Path.GetTempPath(), $"DesktopRain-{release.Version}.exe");
        // Only the headers are awaited, so the exe streams to disk instead of being buffered in
        // memory.
        using (HttpRequestMessage request = GateRequest(release.DownloadUrl, key))
        using (HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            using Stream source = await response.Content.ReadAsStreamAsync();
            using FileStream file = File.Create(download);
            await source.CopyToAsync(file);
        }

        string exe = Environment.ProcessPath!;
        // An empty path leaves the screensaver copy line out of the script.
        string screensaver = Installer.IsScreensaverSet() ? Installer.ScreensaverPath : "";
        int pid = Environment.ProcessId;
        string helper = Path.Combine(Path.GetTempPath(), "DesktopRain-update.cmd");
        // The script polls once a second until the process id leaves the task list, and ends by
        // deleting itself.
        File.WriteAllText(helper,
            "@echo off\r\n" +
            ":wait\r\n" +
            $"tasklist /fi \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
            $"copy /y \"{download}\" \"{exe}\" >nul\r\n" +
            (screensaver.Length > 0 ? $"copy /y \"{download}\" \"{screensaver}\" >nul\r\n" : "") +
            $"start \"\" \"{exe}\" --installed\r\n" +
            $"del \"{download}\"\r\n" +
            "(goto) 2>nul & del \"%~f0\"\r\n");

        // CreateNoWindow only takes effect with UseShellExecute off.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c \"{helper}\"")
        {
            CreateNoWindow = true, UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        });
    }
}
