using System.Reflection;
using Xunit;

namespace FO3Launcher.Tests;

/// <summary>What bootstrap reads: config, prefs, the language rules and the URL rules the links and downloads rest on.</summary>
public class BootstrapTests
{
    [Fact]
    public void Bootstrap_reads_config_and_saved_prefs_from_the_game_folder()
    {
        var game = TestEnv.NewGame(("discord_url", "https://discord.gg/x"), ("cdn_url", "https://cdn.launcher-site.example/mirror/"));
        File.WriteAllText(Path.Combine(game, "launcher_prefs.json"), """{"language":"vie","remember_username":true,"username":"ana"}""");
        var svc = new LauncherService(game);

        Assert.Equal("127.0.0.1", svc.Config.VpsIp);
        Assert.Equal("https://discord.gg/x", svc.Config.DiscordUrl);
        // The trailing slash given for cdn_url is expected to be dropped, so ".../mirror/" reads
        // back as ".../mirror".
        Assert.Equal("https://cdn.launcher-site.example/mirror", svc.Config.CdnUrl);
        Assert.Equal("OPEN BETA", svc.Config.Announcement?.Title);
        var prefs = svc.LoadUserPrefs();
        Assert.True(prefs.RememberUsername);
        Assert.Equal("ana", prefs.Username);
        Assert.Equal("vie", svc.GetLanguage());
    }

    /// <summary>
    /// Four cases: no config file, malformed JSON, a site_url with a path beside a plain-http
    /// cdn_url, and a foreign site beside a cdn_url carrying user info. The URL fields fall back to
    /// defaults in all four, while a valid vps_ip is kept even when the URLs beside it are refused.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("""{"vps_ip":"10.0.0.9","site_url":"https://launcher-site.example/login","cdn_url":"http://cdn.launcher-site.example"}""")]
    [InlineData("""{"site_url":"https://evil.example","cdn_url":"https://user@cdn.launcher-site.example"}""")]
    public void Missing_unreadable_or_refused_settings_give_the_defaults(string? json)
    {
        var game = TestEnv.NewDir();
        if (json != null)
            File.WriteAllText(Path.Combine(game, "launcher_config.json"), json);
        // The prefs file is broken in every case, so the language and the remember flag must come
        // from their defaults too.
        File.WriteAllText(Path.Combine(game, "launcher_prefs.json"), "[1,2");
        var svc = new LauncherService(game);

        Assert.Equal("https://launcher-site.example", svc.Config.SiteUrl);
        Assert.Equal("https://cdn.launcher-site.example", svc.Config.CdnUrl);
        Assert.Equal(json?.Contains("10.0.0.9") == true ? "10.0.0.9" : "203.0.113.10", svc.Config.VpsIp);
        Assert.Equal("ind", svc.GetLanguage());
        Assert.False(svc.LoadUserPrefs().RememberUsername);
    }

    [Theory]
    [InlineData("ENG ", "eng")]
    [InlineData("msa", "msa")]
    [InlineData("fra", "ind")]
    [InlineData(null, "ind")]
    public void Languages_normalize_to_the_five_codes(string? lang, string expected) =>
        Assert.Equal(expected, LauncherService.NormalizeLanguage(lang));

    [Fact]
    public void Language_notice_says_whether_the_pack_is_present()
    {
        var game = TestEnv.NewGame();
        var svc = new LauncherService(game);
        // With eng selected, the notices are expected in English text, which the exact strings
        // below rely on.
        svc.SetLanguage("eng");

        Assert.Equal("English: in-game language will not change until language_eng.big is added.", svc.LanguageNotice("eng"));
        Assert.Equal("Bahasa Indonesia — language pack ready.", svc.LanguageNotice("ind"));
        File.Delete(Path.Combine(game, "data", "loc", "ind.big"));
        Assert.StartsWith("Bahasa Indonesia: ", svc.LanguageNotice("ind"));
    }

    [Fact]
    public void Every_text_has_all_five_languages()
    {
        // Reads the private static Map by reflection, so renaming or retyping that field breaks
        // this test at run time rather than at compile time. Each row must hold five non-blank
        // texts.
        var map = (Dictionary<string, string[]>)typeof(LauncherStrings)
            .GetField("Map", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Assert.All(map, row => Assert.Equal(5, row.Value.Count(t => !string.IsNullOrWhiteSpace(t))));
    }

    /// <summary>
    /// Only https to the CDN host passes, with case and a trailing dot in the host tolerated. User
    /// info, look-alike hosts, empty or leading-hyphen labels, IP literals and the empty string are
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("https://cdn.launcher-site.example/packs/a.big", true)]
    [InlineData("https://CDN.Launcher-Site.Example./x", true)]
    [InlineData("http://cdn.launcher-site.example/x", false)]
    [InlineData("https://launcher-site.example@evil.example/x", false)]
    [InlineData("https://evil-launcher-site.example/x", false)]
    [InlineData("https://a..launcher-site.example/x", false)]
    [InlineData("https://-a.launcher-site.example/x", false)]
    [InlineData("https://127.0.0.1/x", false)]
    [InlineData("", false)]
    public void Downloads_only_come_from_the_site_over_https(string url, bool allowed) =>
        Assert.Equal(allowed, DownloadSecurity.IsFo3DownloadUrl(url, out _));

    /// <summary>
    /// An origin is scheme, host and optional port only. For example, ":8443/" yields the origin
    /// ending in ":8443" with no slash, while any path or query refuses the URL and leaves the out
    /// value empty.
    /// </summary>
    [Theory]
    [InlineData("https://launcher-site.example:8443/", true, "https://launcher-site.example:8443")]
    [InlineData("https://launcher-site.example/api", false, "")]
    [InlineData("https://launcher-site.example/?a=1", false, "")]
    public void Site_url_must_be_a_plain_origin(string url, bool allowed, string origin)
    {
        Assert.Equal(allowed, DownloadSecurity.IsFo3Origin(url, out var actual));
        Assert.Equal(origin, actual);
    }

    /// <summary>
    /// The discord.gg link over https passes; the CDN host, plain http and file URLs are refused.
    /// </summary>
    [Theory]
    [InlineData("https://discord.gg/fo3", true)]
    [InlineData("https://cdn.launcher-site.example/x", false)]
    [InlineData("http://discord.gg/fo3", false)]
    [InlineData("file:///etc/passwd", false)]
    public void Links_open_only_the_site_and_discord(string url, bool allowed) =>
        Assert.Equal(allowed, DownloadSecurity.IsAllowedBrowserUrl(url, out _));
}
