/*
 * Brings the game folder in line with the CDN's manifest.json. FetchManifestAsync reads it,
 * FindOutdated picks the entries whose file is absent or has a different SHA-256, and ApplyAsync
 * downloads each one into a .download file beside its target, checks the hash and moves it in.
 * Every entry path goes through Resolve, which keeps targets inside the game folder. An entry that
 * is the running launcher goes through SelfUpdateService.SwapAndRestart instead of a plain move,
 * and the result flags the restart. DownloadAsync also serves the language packs and the
 * launcher's own update.
 */
using System.Net.Http;
using System.Text.Json;

namespace FO3Launcher;

/// <summary>
/// Keeps the game files in step with the CDN's manifest: finds the missing or changed ones,
/// downloads them from {cdn_url}/files/, verifies each and replaces it.
/// </summary>
internal sealed class UpdaterService
{
    private readonly string _gameDir;
    private readonly LauncherConfig _config;

    public UpdaterService(string gameDir)
    {
        // Made absolute so that the prefix test in Resolve compares two full paths.
        _gameDir = Path.GetFullPath(gameDir);
        _config = LauncherConfig.Load(gameDir);
    }

    /// <summary>Null when the CDN is unreachable or its URL is refused.</summary>
    public async Task<UpdateManifest?> FetchManifestAsync()
    {
        if (!DownloadSecurity.IsFo3DownloadUrl(_config.CdnUrl + "/manifest.json", out var uri))
            return null;
        try
        {
            return JsonSerializer.Deserialize<UpdateManifest>(await LauncherService.Http.GetStringAsync(uri), LauncherService.Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Entries whose file is missing or hashes differently. Paths leaving the game folder are refused.</summary>
    public List<ManifestFile> FindOutdated(UpdateManifest manifest)
    {
        var outdated = new List<ManifestFile>();
        // A manifest without a files list gives an empty result.
        foreach (var file in manifest.Files ?? new List<ManifestFile>())
        {
            var target = Resolve(file.Path);
            if (target != null && (!File.Exists(target) || !DownloadSecurity.HashEquals(DownloadSecurity.Sha256File(target), file.Sha256)))
                outdated.Add(file);
        }
        return outdated;
    }

    private string? Resolve(string? path)
    {
        // Empty and rooted paths are refused outright. Others are joined and normalized, so "../x"
        // that climbs out of the folder fails the prefix test, and the appended separator keeps a
        // sibling folder such as "Game2" from matching "Game".
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
            return null;
        var full = Path.GetFullPath(Path.Combine(_gameDir, path));
        return full.StartsWith(_gameDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    public async Task<UpdateResult> ApplyAsync(IReadOnlyList<ManifestFile> outdated, Action<string, int> progress)
    {
        var result = new UpdateResult();
        for (var i = 0; i < outdated.Count; i++)
        {
            var file = outdated[i];
            var target = Resolve(file.Path);
            var staged = target + ".download";
            try
            {
                var url = _config.CdnUrl + "/files/" + string.Join("/", file.Path!.Split('/', '\\').Select(Uri.EscapeDataString));
                var done = i;
                // Overall percent across all files: with 4 files, the third (done = 2) at 50%
                // reports (200 + 50) / 4 = 62.
                await DownloadAsync(url, staged, pct => progress(file.Path, (done * 100 + pct) / outdated.Count));
                // A hash mismatch only marks this file failed; continue still runs the finally,
                // which deletes the staged copy.
                if (!DownloadSecurity.HashEquals(DownloadSecurity.Sha256File(staged), file.Sha256))
                {
                    result.Failed.Add(file.Path);
                    continue;
                }
                // The running launcher cannot be overwritten in place, so it is renamed aside and
                // the new build is started, with RestartPending telling the caller.
                if (string.Equals(target, Path.GetFullPath(Elevation.LauncherPath), StringComparison.OrdinalIgnoreCase))
                {
                    SelfUpdateService.SwapAndRestart(staged);
                    result.RestartPending = true;
                }
                else
                {
                    File.Move(staged, target!, true);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                // A failure of one file only adds it to Failed and the loop goes on; exceptions of
                // other types propagate and end the run.
                result.Failed.Add(file.Path ?? "");
            }
            finally
            {
                if (File.Exists(staged))
                    File.Delete(staged);
            }
        }
        return result;
    }

    /// <summary>Downloads an https URL that passes the CDN rule into a file, reporting 0-100.</summary>
    internal static async Task DownloadAsync(string url, string dest, Action<int>? progress)
    {
        // The URL is checked before any directory or file is created.
        if (!DownloadSecurity.IsFo3DownloadUrl(url, out var uri))
            throw new HttpRequestException("refused URL: " + url);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // ResponseHeadersRead makes the body stream as it arrives instead of being buffered whole
        // first.
        using var response = await LauncherService.Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? 0;
        using var input = await response.Content.ReadAsStreamAsync();
        using var output = File.Create(dest);
        var buffer = new byte[81920];
        long read = 0;
        int n, reported = 0;
        progress?.Invoke(0);
        while ((n = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            await output.WriteAsync(buffer, 0, n);
            read += n;
            // With a Content-Length of 1000, 250 bytes read gives 25; without the header total is
            // 0, so the percent stays 0 until the final 100. A report is sent only when the
            // percent changes.
            var pct = total > 0 ? (int)(read * 100 / total) : 0;
            if (pct != reported)
                progress?.Invoke(reported = pct);
        }
        // Ensures the caller always sees 100 at the end, even with no Content-Length or an empty
        // body.
        if (reported != 100)
            progress?.Invoke(100);
    }
}

internal sealed class UpdateManifest
{
    public string? Announcement { get; set; }
    public List<ManifestFile>? Files { get; set; }
}

internal sealed class ManifestFile
{
    public string? Path { get; set; }
    public string? Sha256 { get; set; }
    public long Size { get; set; }
}

internal sealed class UpdateResult
{
    /// <summary>
    /// Holds manifest paths, with an empty string for a failed entry whose path was null.
    /// </summary>
    public List<string> Failed { get; } = new();
    public bool RestartPending { get; set; }
}
