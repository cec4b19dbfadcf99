using System.Security.Cryptography;
using Xunit;

namespace FO3Launcher.Tests;

/// <summary>Game file updates from the stand-in CDN, and the launcher's self-update rules.</summary>
public class UpdateTests
{
    private static string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    [Fact]
    public async Task Update_replaces_changed_and_missing_files_and_leaves_the_rest()
    {
        var cdn = TestEnv.NewCdn(out var url);
        var game = TestEnv.NewGame(("cdn_url", url));
        Directory.CreateDirectory(Path.Combine(cdn, "files", "data", "new"));
        File.WriteAllText(Path.Combine(cdn, "files", "data", "readme.txt"), "changed\n");
        File.WriteAllText(Path.Combine(cdn, "files", "data", "new", "a b.txt"), "added\n");
        // launcher_config.json is published with the game's own content, so it matches and is not
        // listed as outdated.
        File.WriteAllText(Path.Combine(cdn, "files", "launcher_config.json"), File.ReadAllText(Path.Combine(game, "launcher_config.json")));
        File.WriteAllText(Path.Combine(cdn, "announcement.txt"), "news");
        var updater = new UpdaterService(game);

        var manifest = await updater.FetchManifestAsync();
        Assert.Equal("news", manifest!.Announcement);
        var outdated = updater.FindOutdated(manifest);
        // The order of results is not relied on, so both sides are compared sorted; the path with
        // a space must survive the round trip.
        Assert.Equal(["data/new/a b.txt", "data/readme.txt"], outdated.Select(f => f.Path).Order());
        var progress = new List<int>();
        var result = await updater.ApplyAsync(outdated, (_, pct) => progress.Add(pct));

        Assert.Empty(result.Failed);
        Assert.False(result.RestartPending);
        // Progress is reported as a percentage that ends at 100.
        Assert.Equal(100, progress.Last());
        Assert.Equal("changed\n", File.ReadAllText(Path.Combine(game, "data", "readme.txt")));
        Assert.Equal("added\n", File.ReadAllText(Path.Combine(game, "data", "new", "a b.txt")));
        Assert.Empty(updater.FindOutdated(manifest));
    }

    [Fact]
    public async Task Files_failing_their_hash_or_leaving_the_game_folder_are_not_written()
    {
        var cdn = TestEnv.NewCdn(out var url);
        var game = TestEnv.NewGame(("cdn_url", url));
        Directory.CreateDirectory(Path.Combine(cdn, "files", "data"));
        File.WriteAllText(Path.Combine(cdn, "files", "data", "readme.txt"), "served\n");
        var updater = new UpdaterService(game);
        // A hand-built manifest lists readme.txt with a hash the served content cannot match, plus
        // a relative escape and an absolute path.
        var manifest = new UpdateManifest
        {
            Files =
            [
                new ManifestFile { Path = "data/readme.txt", Sha256 = Sha("expected\n") },
                new ManifestFile { Path = "../escape.txt", Sha256 = Sha("x") },
                new ManifestFile { Path = "/etc/escape.txt", Sha256 = Sha("x") },
            ],
        };

        var outdated = updater.FindOutdated(manifest);
        // Both escaping paths are dropped by FindOutdated, leaving readme.txt alone.
        Assert.Equal("data/readme.txt", Assert.Single(outdated).Path);
        var result = await updater.ApplyAsync(outdated, (_, _) => { });

        // The hash mismatch puts readme.txt in Failed, keeps the installed copy and leaves no
        // .download file behind.
        Assert.Equal(["data/readme.txt"], result.Failed);
        Assert.Equal("Stand-in game install.\n", File.ReadAllText(Path.Combine(game, "data", "readme.txt")));
        Assert.False(File.Exists(Path.Combine(game, "data", "readme.txt.download")));
    }

    [Fact]
    public async Task An_unreachable_cdn_gives_no_manifest_and_no_launcher_info()
    {
        var game = TestEnv.NewGame(("cdn_url", "https://nowhere.launcher-site.example"));

        // Both services are expected to return null rather than throw when the host cannot be
        // reached.
        Assert.Null(await new UpdaterService(game).FetchManifestAsync());
        Assert.Null(await new SelfUpdateService(game).FetchAsync());
    }

    /// <summary>
    /// Each version is compared with 1.2.7. 1.3.0 and v1.2.10 are newer, since 10 beats 7 as a
    /// number and a leading v is allowed. A fourth zero part, a lower version, a non-numeric part
    /// and null are not newer.
    /// </summary>
    [Theory]
    [InlineData("1.3.0", true)]
    [InlineData("v1.2.10", true)]
    [InlineData("1.2.7.0", false)]
    [InlineData("1.2.6", false)]
    [InlineData("1.3.x", false)]
    [InlineData(null, false)]
    public void Only_a_higher_dotted_version_is_newer(string? remote, bool newer) =>
        Assert.Equal(newer, SelfUpdateService.IsNewer(remote, "1.2.7"));

    [Fact]
    public async Task Launcher_build_failing_its_hash_or_the_url_rule_is_not_staged()
    {
        var cdn = TestEnv.NewCdn(out var url);
        var game = TestEnv.NewGame(("cdn_url", url));
        Directory.CreateDirectory(Path.Combine(cdn, "launcher"));
        File.WriteAllText(Path.Combine(cdn, "launcher", "FO3_Launcher.exe"), "new build");
        File.WriteAllText(Path.Combine(cdn, "launcher", "version.txt"), "1.3.0\nFixes");
        var self = new SelfUpdateService(game);
        // The running launcher's bytes are kept so the test can show that neither refusal replaces
        // it.
        var running = File.ReadAllBytes(Elevation.LauncherPath);

        var info = await self.FetchAsync();
        // The first line of version.txt is the version and the rest is the changelog. The URL is
        // built from the folder's prefix, which gives cdn_url + "/launcher/FO3_Launcher.exe".
        Assert.Equal(("1.3.0", "Fixes", url + "/launcher/FO3_Launcher.exe", Sha("new build")), (info!.Version, info.Changelog, info.Url, info.Sha256));
        info.Sha256 = Sha("other build");
        // Changing only the expected hash makes staging refuse with "sha256 mismatch".
        Assert.Equal((false, "sha256 mismatch"), await self.DownloadAndStageAsync(info, (_, _) => { }));
        // A URL outside the CDN host is refused as well, and neither attempt changes the launcher
        // or leaves a .download file.
        info.Url = "https://evil.example/FO3_Launcher.exe";
        Assert.False((await self.DownloadAndStageAsync(info, (_, _) => { })).Item1);
        Assert.Equal(running, File.ReadAllBytes(Elevation.LauncherPath));
        Assert.False(File.Exists(Elevation.LauncherPath + ".download"));
    }
}
