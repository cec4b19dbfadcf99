/*
 * Runs the hosts-file handling of LauncherService and the parsing and rewriting of HostsEditor
 * against a hosts file in a fresh temporary folder. UseNewSystemRoot points the SystemRoot
 * environment variable at that folder, and each test calls it before using the service. The
 * HostsEditor theories need no folder and test the string rules on their own.
 */
using Xunit;

namespace FO3Launcher.Tests;

/// <summary>The hosts entry and CHECK FILES, on a stand-in SystemRoot of the test's own.</summary>
public class HostsTests
{
    /// <summary>
    /// Sets SystemRoot for the whole process and returns the hosts path below it; the etc folder
    /// exists but the hosts file does not.
    /// </summary>
    private static string UseNewSystemRoot()
    {
        var root = TestEnv.NewDir();
        Directory.CreateDirectory(Path.Combine(root, "System32", "drivers", "etc"));
        Environment.SetEnvironmentVariable("SystemRoot", root);
        return Path.Combine(root, "System32", "drivers", "etc", "hosts");
    }

    [Fact]
    public void Absent_hosts_file_is_created_then_reported_present()
    {
        var hosts = UseNewSystemRoot();
        var svc = new LauncherService(TestEnv.NewGame());

        var first = svc.EnsureGameHostsEntry();
        Assert.Equal(new HostsResult(true, true, false, "hosts APSEODESK172 diperbarui otomatis"), first);
        // The created file holds only the mapping, ended with CRLF.
        Assert.Equal("127.0.0.1 APSEODESK172\r\n", File.ReadAllText(hosts));
        // A second call finds the mapping and reports Ok without a change.
        var second = svc.EnsureGameHostsEntry();
        Assert.True(second.Ok);
        Assert.False(second.Changed);
    }

    [Fact]
    public void Stale_and_shared_mappings_are_rewritten_keeping_other_lines_and_endings()
    {
        var hosts = UseNewSystemRoot();
        // The file mixes LF and CRLF endings. The stale APSEODESK172 line is dropped, and the name
        // is removed without regard to case from the shared line while its other names and comment
        // stay. The mapping is then appended with an LF ending.
        File.WriteAllText(hosts, "# comment\n127.0.0.1 localhost\r\n10.1.1.1 APSEODESK172\n10.2.2.2 other apseodesk172 more # note\n");
        var svc = new LauncherService(TestEnv.NewGame());

        Assert.True(svc.EnsureGameHostsEntry().Changed);
        Assert.Equal("# comment\n127.0.0.1 localhost\r\n10.2.2.2 other more # note\n127.0.0.1 APSEODESK172\n", File.ReadAllText(hosts));
        Assert.False(svc.EnsureGameHostsEntry().Changed);
    }

    [Fact]
    public void Bad_vps_ip_writes_nothing()
    {
        var hosts = UseNewSystemRoot();
        var svc = new LauncherService(TestEnv.NewGame(("vps_ip", "127.0.0.01")));

        var result = svc.EnsureGameHostsEntry();
        Assert.False(result.Ok);
        Assert.Equal("vps_ip di launcher_config.json tidak valid.", result.Message);
        Assert.False(File.Exists(hosts));
    }

    [Fact]
    public void Check_files_reports_the_game_and_the_hosts_entry()
    {
        UseNewSystemRoot();
        var game = TestEnv.NewGame();
        var svc = new LauncherService(game);
        svc.SetLanguage("eng");

        var found = svc.CheckFiles();
        // The first check writes the entry, so its text says "updated". The second finds the entry
        // already there and also reports fifazf.exe missing.
        Assert.Equal(new FilesCheck(true, true, true, "fifazf.exe found · hosts APSEODESK172 updated automatically"), found);
        File.Delete(Path.Combine(game, "fifazf.exe"));
        var missing = svc.CheckFiles();
        Assert.Equal(new FilesCheck(false, false, true, "fifazf.exe was not found in the game folder · hosts APSEODESK172 is already installed"), missing);
    }

    /// <summary>
    /// Only the canonical dotted quad passes; short forms, trailing space, trailing text and IPv6
    /// are refused.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("127.1", false)]
    [InlineData("1.2.3.4 ", false)]
    [InlineData("1.2.3.4#x", false)]
    [InlineData("::1", false)]
    public void Vps_ip_must_be_a_canonical_dotted_quad(string raw, bool ok) =>
        Assert.Equal(ok, HostsEditor.TryParseIpv4Strict(raw, out _));

    /// <summary>
    /// The name is matched without regard to case, and a tab separates fields. A trailing comment,
    /// an extra alias or another address fails.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1\tapseodesk172\r\n", true)]
    [InlineData("127.0.0.1 APSEODESK172 # game\r\n", false)]
    [InlineData("127.0.0.1 APSEODESK172 alias\r\n", false)]
    [InlineData("127.0.0.2 APSEODESK172\r\n", false)]
    public void Only_a_bare_mapping_verifies(string text, bool ok) =>
        Assert.Equal(ok, HostsEditor.ContainsMapping(text, "127.0.0.1", "APSEODESK172"));

    [Fact]
    public void Rewrite_appends_after_an_unterminated_last_line_in_the_files_own_style()
    {
        // The last line has no newline, so one is added in the file's existing LF style before the
        // mapping is appended.
        Assert.True(HostsEditor.TryRewrite("a b\nc d", "127.0.0.1", out var updated, out var changed));
        Assert.True(changed);
        Assert.Equal("a b\nc d\n127.0.0.1 APSEODESK172\n", updated);
    }
}
