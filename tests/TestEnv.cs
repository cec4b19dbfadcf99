using System.Text.Json.Nodes;
using FO3Launcher.Stubs;

namespace FO3Launcher.Tests;

/// <summary>Stand-in game installs and CDN folders for the tests (the server from stubs/setup.sh serves .stand-in/cdn).</summary>
internal static class TestEnv
{
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);

    private static string FindRepo(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    public static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fo3-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A stand-in game install; each given key replaces its value in launcher_config.json.</summary>
    public static string NewGame(params (string Key, string Value)[] config)
    {
        var dir = NewDir();
        FakeGame.WriteInstall(dir, Path.Combine(Repo, "stubs", "fifazf.exe"));
        var path = Path.Combine(dir, "launcher_config.json");
        var node = JsonNode.Parse(File.ReadAllText(path))!;
        foreach (var (key, value) in config)
            node[key] = value;
        File.WriteAllText(path, node.ToJsonString());
        return dir;
    }

    /// <summary>A CDN folder of the test's own on the stand-in server, and the cdn_url that reaches it.</summary>
    public static string NewCdn(out string url)
    {
        var name = "t" + Guid.NewGuid().ToString("N");
        url = "https://cdn.launcher-site.example/" + name;
        return Directory.CreateDirectory(Path.Combine(Repo, ".stand-in", "cdn", name)).FullName;
    }
}
