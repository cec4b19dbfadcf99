using System.Text.Json;
using Xunit;

namespace FO3Launcher.Tests;

/// <summary>Login and play against the stand-in site and game server (stubs/Server/users.txt).</summary>
public class LoginTests
{
    private static string ArgsFile(string game) => Path.Combine(game, "fifazf.args");

    [Fact]
    public async Task Login_binds_the_session_starts_the_game_and_remembers_the_username()
    {
        var game = TestEnv.NewGame();
        var svc = new LauncherService(game);

        // The username is given with spaces; the result, the args file and the saved prefs all
        // expect it trimmed.
        var result = await svc.LoginAndLaunchAsync(" player ", "open-beta", true);

        Assert.Equal(new LoginResult(true, "OK — membuka game sebagai player"), result);
        // The game starts on its own, so the test polls up to 50 times at 100 ms, about five
        // seconds, for the args file.
        for (var i = 0; i < 50 && !File.Exists(ArgsFile(game)); i++)
            await Task.Delay(100);
        var args = File.ReadAllLines(ArgsFile(game));
        Assert.Equal("player", args[0]);
        Assert.Matches("^[0-9a-f]{32}$", args[1]);
        var prefs = JsonDocument.Parse(File.ReadAllText(Path.Combine(game, "launcher_prefs.json"))).RootElement;
        Assert.Equal("player", prefs.GetProperty("username").GetString());
        Assert.True(prefs.GetProperty("remember_username").GetBoolean());
    }

    [Fact]
    public async Task Wrong_password_gives_the_servers_refusal_and_starts_nothing()
    {
        var game = TestEnv.NewGame();

        var result = await new LauncherService(game).LoginAndLaunchAsync("player", "nope", true);

        // The server's refusal text is passed through unchanged, and failed logins save no prefs.
        Assert.Equal(LoginResult.Fail("Wrong username or password."), result);
        Assert.False(File.Exists(ArgsFile(game)));
        Assert.False(File.Exists(Path.Combine(game, "launcher_prefs.json")));
    }

    [Fact]
    public async Task Blank_password_missing_game_and_unreachable_site_each_give_their_text()
    {
        var game = TestEnv.NewGame(("site_url", "https://nowhere.launcher-site.example"));
        var svc = new LauncherService(game);

        // This site_url reaches nothing, yet the first two calls return their own texts, so the
        // blank-password and missing-game checks must come before any network call.
        Assert.Equal(LoginResult.Fail("Isi username dan password."), await svc.LoginAndLaunchAsync("player", "", true));
        File.Delete(Path.Combine(game, "fifazf.exe"));
        Assert.Equal(LoginResult.Fail("fifazf.exe TIDAK ditemukan di folder game"), await svc.LoginAndLaunchAsync("player", "x", true));
        var unreachable = await new LauncherService(TestEnv.NewGame(("site_url", "https://nowhere.launcher-site.example"))).LoginAndLaunchAsync("player", "x", true);
        Assert.StartsWith("Tidak bisa", unreachable.Message);
    }
}
