/*
 * Backs the launcher page with its file, network and process jobs, all rooted in one game folder
 * whose launcher_config.json is read once in the constructor. The chosen language lives in
 * launcher_prefs.json and is read again on every S call, so each message comes out in the language
 * saved at that moment. A language switch first makes sure data/loc holds the pack: it downloads
 * the pack to a .download file, checks its hash and its language entry, and moves it in. Only then
 * does it call GameLanguage and LocaleFiles. Login posts to the site, binds the returned session
 * at the game server, saves the prefs, then starts fifazf.exe with the username and session as its
 * two arguments.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace FO3Launcher;

/// <summary>
/// The launcher's jobs behind the page: config and prefs, the hosts entry, language packs, login
/// and the game start. Texts come from LauncherStrings in the saved language.
/// </summary>
internal sealed class LauncherService
{
    /// <summary>Every JSON file of the launcher uses snake_case keys.</summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// One client used by this class, SelfUpdateService and UpdaterService alike; its 30-second
    /// timeout shows up as TaskCanceledException, which those callers catch.
    /// </summary>
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public LauncherService(string gameDir)
    {
        GameDir = gameDir;
        // Loaded once per instance, so later edits to launcher_config.json are not seen until a
        // new LauncherService is made.
        Config = LauncherConfig.Load(gameDir);
    }

    public string GameDir { get; }

    public LauncherConfig Config { get; }

    private string PrefsPath => Path.Combine(GameDir, "launcher_prefs.json");

    private string GamePath => Path.Combine(GameDir, "fifazf.exe");

    /// <summary>A missing or unreadable prefs file gives the defaults.</summary>
    public UserPrefs LoadUserPrefs()
    {
        try
        {
            // A file holding the literal null deserializes to null, hence the fallback; read and
            // parse errors land in the catch instead.
            return JsonSerializer.Deserialize<UserPrefs>(File.ReadAllText(PrefsPath), Json) ?? new UserPrefs();
        }
        catch
        {
            return new UserPrefs();
        }
    }

    /// <summary>
    /// Replaces the whole file, so callers load the current prefs and change only their own field,
    /// keeping the other settings.
    /// </summary>
    private void SaveUserPrefs(UserPrefs prefs) => File.WriteAllText(PrefsPath, JsonSerializer.Serialize(prefs, Json));

    /// <summary>
    /// Reads the prefs from disk on each call, so a SetLanguage takes effect at once for every
    /// later message.
    /// </summary>
    public string GetLanguage() => NormalizeLanguage(LoadUserPrefs().Language);

    public void SetLanguage(string lang)
    {
        var prefs = LoadUserPrefs();
        prefs.Language = NormalizeLanguage(lang);
        SaveUserPrefs(prefs);
    }

    /// <summary>One of ind, eng, vie, tha, msa; anything else is ind.</summary>
    public static string NormalizeLanguage(string? lang)
    {
        var code = (lang ?? "").Trim().ToLowerInvariant();
        // Trimmed and lower-cased first, so " ENG " gives "eng", while "fr", "" or null give
        // "ind".
        return code is "eng" or "vie" or "tha" or "msa" ? code : "ind";
    }

    public static bool HasDefaultIndonesianPack(string gameDir) => File.Exists(Path.Combine(gameDir, "data", "loc", "ind.big"));

    /// <summary>
    /// Without arguments the key is looked up as is; with arguments it goes through Format so
    /// placeholders are filled, e.g. S("pack_fail", pack, ex.Message).
    /// </summary>
    private string S(string key, params object[] args) => args.Length == 0
        ? LauncherStrings.T(GetLanguage(), key)
        : LauncherStrings.Format(GetLanguage(), key, args);

    /// <summary>
    /// A pack counts as present when data/loc holds the CDN file name, or, when code is ind, when
    /// data/loc/ind.big exists even though the CDN name is absent.
    /// </summary>
    private bool HasPack(string code, string pack) =>
        File.Exists(Path.Combine(GameDir, "data", "loc", pack)) || (code == "ind" && HasDefaultIndonesianPack(GameDir));

    public string LanguageNotice(string? lang)
    {
        // Only reports what it finds; unlike EnsureLanguagePackAsync it downloads nothing and
        // changes no game files.
        var code = GameLanguage.FlashCode(lang);
        var pack = LocaleFiles.CdnPackFile(code);
        var label = LauncherStrings.DisplayLabel(NormalizeLanguage(lang));
        return HasPack(code, pack) ? S("lang_ready", label) : S("lang_missing", label, pack);
    }

    /// <summary>
    /// Downloads the language's pack when it is absent, checks its hash and its language entry,
    /// moves it into data/loc, then switches the game's strings and locale files.
    /// </summary>
    public async Task<(bool Ok, string Message)> EnsureLanguagePackAsync(string lang, Action<string, int> progress)
    {
        // Normalized first, so an unknown code falls back to ind before the pack name is derived.
        lang = NormalizeLanguage(lang);
        var code = GameLanguage.FlashCode(lang);
        var pack = LocaleFiles.CdnPackFile(code);
        var packPath = Path.Combine(GameDir, "data", "loc", pack);
        if (!HasPack(code, pack))
        {
            progress(S("downloading_pack", pack), 30);
            // Downloaded beside the final path under a .download name, so a failed or rejected
            // download never sits under the pack's own name; the finally deletes it on every
            // outcome, and after a successful move it no longer exists.
            var staged = packPath + ".download";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(packPath)!);
                var url = Config.CdnUrl + "/packs/" + pack;
                await UpdaterService.DownloadAsync(url, staged, null);
                // The .sha256 reply may carry more than the hash, as in sha256sum's "hash  name"
                // form; only the first token after trimming is compared.
                var expected = (await Http.GetStringAsync(url + ".sha256")).Trim().Split(' ', '\t', '\r', '\n')[0];
                if (!DownloadSecurity.HashEquals(DownloadSecurity.Sha256File(staged), expected))
                    return (false, S("pack_untrusted", pack));
                // Besides the hash, the archive must hold data/ui/external/LANGUAGESTRING_
                // followed by the upper-cased code and .json; a pack without that entry is
                // refused.
                if (BigLocale.TryReadStored(staged, "data/ui/external/LANGUAGESTRING_" + code.ToUpperInvariant() + ".json") == null)
                    return (false, S("pack_invalid", pack));
                File.Move(staged, packPath, true);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                return (false, S("pack_fail", pack, ex.Message));
            }
            finally
            {
                if (File.Exists(staged))
                    File.Delete(staged);
            }
        }

        try
        {
            // GameLanguage runs before LocaleFiles, and an exception from either is returned as
            // the message rather than thrown.
            GameLanguage.Apply(GameDir, lang, Log);
            LocaleFiles.Apply(GameDir, lang, Log);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        return (true, S("lang_ready", LauncherStrings.DisplayLabel(lang)));
    }

    private void Log(string line)
    {
        try
        {
            // Failures to write the log are swallowed, so a locked or read-only log never breaks
            // the step that logs.
            File.AppendAllText(Path.Combine(GameDir, "launcher.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Falls back to C:\Windows when the SystemRoot variable is unset.
    /// </summary>
    private static string HostsPath => Path.Combine(
        Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "System32", "drivers", "etc", "hosts");

    /// <summary>
    /// Maps the game server's name to vps_ip in the hosts file, writing only on a change, then
    /// reads the file back to verify.
    /// </summary>
    public HostsResult EnsureGameHostsEntry()
    {
        // A vps_ip that fails the strict IPv4 parse stops here, before the hosts file is read or
        // touched.
        if (!HostsEditor.TryParseIpv4Strict(Config.VpsIp, out var ip))
            return new HostsResult(false, false, false, S("vps_ip_bad"));

        bool changed;
        try
        {
            // Latin-1 keeps every byte of the file as it was.
            string updated;
            if (File.Exists(HostsPath))
            {
                // TryRewrite reports through changed whether the text needs a new version; when it
                // does not, nothing is written.
                HostsEditor.TryRewrite(File.ReadAllText(HostsPath, Encoding.Latin1), ip, out updated, out changed);
            }
            else
            {
                updated = HostsEditor.BuildFresh(ip);
                changed = true;
            }
            // No write when nothing changed, so an entry already in place needs no write access.
            if (changed)
                File.WriteAllText(HostsPath, updated, Encoding.Latin1);
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied while already administrator gives hosts_denied_av with NeedsElevation
            // false, since relaunching elevated would not help; for a normal user NeedsElevation
            // is true so the caller can relaunch through Elevation.
            return Elevation.IsAdministrator()
                ? new HostsResult(false, false, false, S("hosts_denied_av"))
                : new HostsResult(false, false, true, S("hosts_need_admin"));
        }
        catch (IOException ex)
        {
            return new HostsResult(false, false, false, S("hosts_write_fail", ex.Message));
        }

        // Read back after any write: every name in ManagedHostNames must map to ip, else the
        // result fails while Changed still tells whether a write happened.
        var written = File.ReadAllText(HostsPath, Encoding.Latin1);
        if (!HostsEditor.ManagedHostNames.All(name => HostsEditor.ContainsMapping(written, ip, name)))
            return new HostsResult(false, changed, false, S("hosts_verify_fail"));
        return new HostsResult(true, changed, false, S(changed ? "hosts_ok_updated" : "hosts_ok_present"));
    }

    public FilesCheck CheckFiles()
    {
        // Also runs the hosts step, so a files check may write the hosts file; Ok needs both the
        // game executable and a verified entry.
        var hasGame = File.Exists(GamePath);
        var hosts = EnsureGameHostsEntry();
        var message = S(hasGame ? "game_found" : "game_missing") + " · " + hosts.Message;
        return new FilesCheck(hasGame && hosts.Ok, hasGame, hosts.Ok, message);
    }

    /// <summary>
    /// Signs in at the site, binds the session at the game server, saves the prefs and starts the
    /// game with the username and session.
    /// </summary>
    public async Task<LoginResult> LoginAndLaunchAsync(string user, string password, bool remember)
    {
        // The username is trimmed, but the password is sent exactly as typed.
        user = (user ?? "").Trim();
        if (user.Length == 0 || string.IsNullOrEmpty(password))
            return LoginResult.Fail(S("need_user"));
        if (!File.Exists(GamePath))
            return LoginResult.Fail(S("game_missing"));

        string session;
        try
        {
            using var response = await Http.PostAsync(Config.SiteUrl + "/api/login", JsonBody(new { username = user, password }));
            var reply = ReadReply(await response.Content.ReadAsStringAsync());
            // A non-success status or an explicit ok:false fails, showing the site's message when
            // it sent one and login_bad otherwise; a body that is not JSON gives a null reply, so
            // only the status decides.
            if (!response.IsSuccessStatusCode || reply?.Ok == false)
                return LoginResult.Fail(string.IsNullOrWhiteSpace(reply?.Message) ? S("login_bad") : reply!.Message!);
            // A 200 reply such as {"ok":true} with no session still fails here, because the game
            // server needs one.
            if (string.IsNullOrWhiteSpace(reply?.Session))
                return LoginResult.Fail(S("session_required"));
            session = reply!.Session!;
        }
        catch (TaskCanceledException)
        {
            // The shared client's 30-second timeout arrives as TaskCanceledException and becomes
            // the timeout message.
            return LoginResult.Fail(S("timeout"));
        }
        catch (HttpRequestException ex)
        {
            return LoginResult.Fail(S("site_fail", ex.Message));
        }

        try
        {
            // A separate client built on the handler from
            // DownloadSecurity.CreatePinnedGameServerHandler; the shared Http client is not used
            // for this call.
            using var client = new HttpClient(DownloadSecurity.CreatePinnedGameServerHandler()) { Timeout = TimeSpan.FromSeconds(30) };
            using var response = await client.PostAsync("https://APSEODESK172/session/bind", JsonBody(new { username = user, session }));
            // 401 and 403 mean the game server refused the session; any other failure reports its
            // numeric status, e.g. bind_fail with 500.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return LoginResult.Fail(S("session_rejected"));
            if (!response.IsSuccessStatusCode)
                return LoginResult.Fail(S("bind_fail", (int)response.StatusCode));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return LoginResult.Fail(S("bind_fail", ex.Message));
        }

        // Prefs are saved only after the bind succeeds; with remember off, the stored username is
        // cleared to null.
        var prefs = LoadUserPrefs();
        prefs.RememberUsername = remember;
        prefs.Username = remember ? user : null;
        SaveUserPrefs(prefs);

        // The game receives the username and session as two quoted arguments and runs with the
        // game folder as its working directory.
        Process.Start(new ProcessStartInfo(GamePath, $"\"{user}\" \"{session}\"")
        {
            UseShellExecute = false,
            WorkingDirectory = GameDir,
        });
        return new LoginResult(true, S("opening", user));
    }

    /// <summary>
    /// Serialized with default options, so keys keep their C# names (username, password, session)
    /// rather than passing through the snake_case Json options.
    /// </summary>
    private static StringContent JsonBody(object body) =>
        new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    private static LoginReply? ReadReply(string body)
    {
        try
        {
            // Parsed with the shared options, so the ok, message and session keys match
            // case-insensitively.
            return JsonSerializer.Deserialize<LoginReply>(body, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Opens only the links DownloadSecurity allows, with the shell. Never throws.</summary>
    public void OpenUrl(string url)
    {
        try
        {
            // Only a URL that IsAllowedBrowserUrl accepts is opened, using the AbsoluteUri of the
            // Uri it hands back.
            if (DownloadSecurity.IsAllowedBrowserUrl(url, out var uri))
                ShellOpen(uri!.AbsoluteUri);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unlike OpenUrl, a failure to start the shell here is not caught.
    /// </summary>
    public void OpenGameFolder() => ShellOpen(GameDir);

    /// <summary>Opens a link or folder with the shell; under Mono on Linux, whose shell execute fails, with xdg-open.</summary>
    private static void ShellOpen(string target) => Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
        ? new ProcessStartInfo("xdg-open", $"\"{target}\"") { UseShellExecute = false }
        : new ProcessStartInfo(target) { UseShellExecute = true });

    /// <summary>
    /// Shape of the site's login reply; every field is optional, and a missing ok counts as success
    /// in LoginAndLaunchAsync, which fails only on ok == false.
    /// </summary>
    private sealed class LoginReply
    {
        public bool? Ok { get; set; }
        public string? Message { get; set; }
        public string? Session { get; set; }
    }
}

/// <summary>
/// launcher_config.json in the game folder. A missing or unreadable file gives the defaults, and a
/// URL that fails its rule gives its default.
/// </summary>
internal sealed class LauncherConfig
{
    private const string DefaultSiteUrl = "https://launcher-site.example";
    private const string DefaultCdnUrl = "https://cdn.launcher-site.example";

    public string VpsIp { get; set; } = "203.0.113.10";
    public string SiteUrl { get; set; } = DefaultSiteUrl;
    public string CdnUrl { get; set; } = DefaultCdnUrl;
    public string SignupUrl { get; set; } = "";
    public string DiscordUrl { get; set; } = "";
    /// <summary>
    /// Null when launcher_config.json has no announcement object.
    /// </summary>
    public Announcement? Announcement { get; set; }

    public static LauncherConfig Load(string gameDir)
    {
        LauncherConfig config;
        try
        {
            config = JsonSerializer.Deserialize<LauncherConfig>(
                File.ReadAllText(Path.Combine(gameDir, "launcher_config.json")), LauncherService.Json) ?? new LauncherConfig();
        }
        catch
        {
            config = new LauncherConfig();
        }

        // The site URL becomes the origin that IsFo3Origin hands back, or the default when it is
        // refused.
        config.SiteUrl = DownloadSecurity.IsFo3Origin(config.SiteUrl, out var origin) ? origin : DefaultSiteUrl;
        config.CdnUrl = DownloadSecurity.IsFo3DownloadUrl(config.CdnUrl, out _) ? config.CdnUrl.Trim().TrimEnd('/') : DefaultCdnUrl;
        return config;
    }
}

internal sealed class Announcement
{
    public string? Title { get; set; }
    public string? Body { get; set; }
}

/// <summary>launcher_prefs.json in the game folder.</summary>
internal sealed class UserPrefs
{
    /// <summary>
    /// Null until a language is set; GetLanguage turns null into ind.
    /// </summary>
    public string? Language { get; set; }
    public bool RememberUsername { get; set; }
    public string? Username { get; set; }
}

/// <summary>
/// NeedsElevation is true only when the write was denied and the process is not an administrator.
/// </summary>
internal sealed record HostsResult(bool Ok, bool Changed, bool NeedsElevation, string Message);

internal sealed record FilesCheck(bool Ok, bool HasGame, bool HostsOk, string Message);

internal sealed record LoginResult(bool Ok, string Message)
{
    /// <summary>
    /// Always Ok false; the message is the only detail a failure carries.
    /// </summary>
    public static LoginResult Fail(string message) => new(false, message);
}
