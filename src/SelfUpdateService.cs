using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace FO3Launcher;

/// <summary>
/// The launcher's own update: {cdn_url}/launcher.json names the newest build, which is downloaded,
/// verified and put in place of the running executable, then started.
/// </summary>
internal sealed class SelfUpdateService
{
    private readonly LauncherService _svc;

    public SelfUpdateService(string gameDir) => _svc = new LauncherService(gameDir);

    /// <summary>Null when unreachable, or when the build it names is the one already running.</summary>
    public async Task<LauncherUpdateInfo?> FetchAsync()
    {
        try
        {
            var info = JsonSerializer.Deserialize<LauncherUpdateInfo>(
                await LauncherService.Http.GetStringAsync(_svc.Config.CdnUrl + "/launcher.json"), LauncherService.Json);
            return info != null && DownloadSecurity.HashEquals(DownloadSecurity.Sha256File(Elevation.LauncherPath), info.Sha256) ? null : info;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            return null;
        }
    }

    /// <summary>Dotted versions compared number by number; a leading v/V is ignored and an unparsable one is not newer.</summary>
    public static bool IsNewer(string? remote, string current)
    {
        var r = Parse(remote);
        var c = Parse(current);
        if (r == null || c == null)
            return false;
        for (var i = 0; i < Math.Max(r.Length, c.Length); i++)
        {
            var a = i < r.Length ? r[i] : 0;
            var b = i < c.Length ? c[i] : 0;
            if (a != b)
                return a > b;
        }
        return false;
    }

    private static int[]? Parse(string? version)
    {
        var parts = (version ?? "").Trim().TrimStart('v', 'V').Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out numbers[i]) || numbers[i] < 0)
                return null;
        }
        return numbers;
    }

    public async Task<(bool, string?)> DownloadAndStageAsync(LauncherUpdateInfo info, Action<string, int> progress)
    {
        // DownloadAsync refuses a URL that fails IsFo3DownloadUrl before anything is written.
        var exe = Elevation.LauncherPath;
        var staged = exe + ".download";
        try
        {
            var name = Path.GetFileName(exe);
            await UpdaterService.DownloadAsync(info.Url ?? "", staged,
                pct => progress(LauncherStrings.Format(_svc.GetLanguage(), "update_dl", name, pct), pct));
            if (!DownloadSecurity.HashEquals(DownloadSecurity.Sha256File(staged), info.Sha256))
                return (false, "sha256 mismatch");
            SwapAndRestart(staged);
            return (true, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            return (false, ex.Message);
        }
        finally
        {
            if (File.Exists(staged))
                File.Delete(staged);
        }
    }

    /// <summary>
    /// Moves the running executable aside (a running file can be renamed, not overwritten), puts
    /// the staged one in its place and starts it.
    /// </summary>
    internal static void SwapAndRestart(string staged)
    {
        var exe = Elevation.LauncherPath;
        var old = exe + ".old";
        if (File.Exists(old))
            File.Delete(old);
        File.Move(exe, old);
        File.Move(staged, exe);
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Environment.CurrentDirectory });
    }
}

internal sealed class LauncherUpdateInfo
{
    public string? Version { get; set; }
    public string? Changelog { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
}
