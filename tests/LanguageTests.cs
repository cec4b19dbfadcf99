using System.Security.Cryptography;
using System.Text;
using FO3Launcher.Stubs;
using Xunit;

namespace FO3Launcher.Tests;

/// <summary>The language switch against the stand-in CDN, and BigLocale's own rules.</summary>
public class LanguageTests
{
    private static readonly byte[] Eng = FakeGame.LanguageJson("eng");

    [Fact]
    public async Task Switching_to_eng_downloads_the_pack_and_puts_english_everywhere()
    {
        var game = TestEnv.NewGame();
        var svc = new LauncherService(game);
        svc.SetLanguage("eng");
        var steps = new List<string>();

        // The pack is expected to be downloaded in one step, copied under both the IND and ENG
        // names in language.big and in data/ui/external, and cached under _cache. locale.ini is
        // also expected to be rewritten, both as a loose file and inside locale.big.
        var (ok, message) = await svc.EnsureLanguagePackAsync("eng", (text, _) => steps.Add(text));

        Assert.True(ok, message);
        Assert.Equal("English — language pack ready.", message);
        Assert.Equal(["Downloading language_eng.big…"], steps);
        var language = Path.Combine(game, "data", "ui", "localization", "language.big");
        Assert.Equal(Eng, BigLocale.Read(language, "data/ui/localization/LANGUAGESTRING_IND.json"));
        Assert.Equal(Eng, BigLocale.Read(language, "data/ui/localization/LANGUAGESTRING_ENG.json"));
        Assert.Equal(Eng, File.ReadAllBytes(Path.Combine(game, "data", "ui", "external", "LANGUAGESTRING_IND.json")));
        Assert.Equal(Eng, File.ReadAllBytes(Path.Combine(game, "data", "ui", "external", "LANGUAGESTRING_ENG.json")));
        Assert.True(File.Exists(Path.Combine(game, "_cache", "cdn", "externalAssets", "language_eng.big")));
        var ini = File.ReadAllBytes(Path.Combine(game, "data", "loc", "locale.ini"));
        // The line is matched with CRLF on both sides, so the line endings of locale.ini are part
        // of what is tested.
        Assert.Contains("\r\nDEFAULT_LANGUAGE=eng,us\r\n", Encoding.ASCII.GetString(ini));
        Assert.Equal(ini, BigLocale.Read(Path.Combine(game, "data", "loc", "locale.big"), "locale.ini"));
        Assert.Contains("game strings selected=eng", File.ReadAllText(Path.Combine(game, "launcher.log")));
    }

    [Fact]
    public async Task A_pack_failing_its_hash_or_its_entry_check_is_not_installed()
    {
        // A CDN folder of the test's own holds two bad packs. The .sha256 file of tha cannot match
        // its archive, and the archive of vie carries the ENG file instead of its own.
        var cdn = TestEnv.NewCdn(out var url);
        var game = TestEnv.NewGame(("cdn_url", url));
        var svc = new LauncherService(game);
        var packs = Path.Combine(cdn, "packs");
        FakeGame.WriteBig(Path.Combine(packs, "language_tha.big"), [("data/ui/external/LANGUAGESTRING_THA.json", FakeGame.LanguageJson("tha"))]);
        File.WriteAllText(Path.Combine(packs, "language_tha.big.sha256"), new string('0', 64));
        FakeGame.WriteBig(Path.Combine(packs, "language_vie.big"), [("data/ui/external/LANGUAGESTRING_ENG.json", Eng)]);

        Assert.Equal((false, "language_tha.big gagal verifikasi dan tidak dipasang."), await svc.EnsureLanguagePackAsync("tha", (_, _) => { }));
        Assert.Equal((false, "language_vie.big tidak valid setelah unduh."), await svc.EnsureLanguagePackAsync("vie", (_, _) => { }));
        // eng is not on this CDN, so its download fails; none of the three attempts may leave a
        // language_* file in data/loc.
        var (ok, message) = await svc.EnsureLanguagePackAsync("eng", (_, _) => { });
        Assert.False(ok);
        Assert.StartsWith("Gagal unduh language_eng.big: ", message);
        Assert.Empty(Directory.GetFiles(Path.Combine(game, "data", "loc"), "language_*"));
    }

    /// <summary>
    /// Gives exactly size bytes: the 10-byte "[LOCALE]\r\n" header plus size - 10 fill characters,
    /// so 100 gives 90 fills. size must be at least 10.
    /// </summary>
    private static byte[] Locale(char fill, int size) =>
        Encoding.ASCII.GetBytes("[LOCALE]\r\n" + new string(fill, size - 10));

    private static string NewLocaleBig(params (string Name, byte[] Data)[] entries)
    {
        var path = Path.Combine(TestEnv.NewDir(), "locale.big");
        FakeGame.WriteBig(path, entries);
        return path;
    }

    [Fact]
    public void Same_size_is_written_in_place_and_other_sizes_are_appended_and_retargeted()
    {
        var path = NewLocaleBig(("locale.ini", Locale('a', 100)), ("locale@id.ini", Locale('b', 100)), ("other", Locale('c', 50)));
        var length = new FileInfo(path).Length;

        // The new entry has the same size, 100, so it is overwritten in place and the file length
        // does not change.
        BigLocale.Update(path, new Dictionary<string, byte[]> { ["locale.ini"] = Locale('x', 100) });
        Assert.Equal(length, new FileInfo(path).Length);
        Assert.Equal(Locale('x', 100), BigLocale.Read(path, "locale.ini"));

        // A larger entry is appended and its record retargeted. The expected length of 2048 + 3000
        // means its data starts at 2048, and the entries around it must stay readable.
        BigLocale.Update(path, new Dictionary<string, byte[]> { ["locale@id.ini"] = Locale('y', 3000) });
        Assert.Equal(2048 + 3000, new FileInfo(path).Length);
        Assert.Equal(Locale('y', 3000), BigLocale.Read(path, "locale@id.ini"));
        Assert.Equal(Locale('x', 100), BigLocale.Read(path, "locale.ini"));
        Assert.Equal(Locale('c', 50), BigLocale.Read(path, "other"));
    }

    [Fact]
    public void Compressed_non_locale_and_unknown_entries_are_refused_untouched()
    {
        var path = NewLocaleBig(("locale.ini", Locale('a', 100)), ("plain.txt", new byte[100]));
        var bytes = File.ReadAllBytes(path);
        // Sets the field at 17 + 8 in the first record to mark locale.ini as compressed.
        FakeGame.PutBe(bytes, 17 + 8, FakeGame.Enc(500));
        File.WriteAllBytes(path, bytes);

        // locale.ini is refused after the patch, plain.txt as a non-locale entry, and missing.ini
        // as unknown; the file bytes must stay identical.
        foreach (var name in new[] { "locale.ini", "plain.txt", "missing.ini" })
            Assert.Throws<InvalidDataException>(() => BigLocale.Update(path, new Dictionary<string, byte[]> { [name] = Locale('x', 100) }));
        Assert.Equal(bytes, File.ReadAllBytes(path));
    }

    [Fact]
    public void A_failed_verification_restores_the_backup()
    {
        // Two records sharing one data slot: writing the second overwrites the first.
        var path = NewLocaleBig(("locale.ini", Locale('a', 100)), ("locale@id.ini", Locale('b', 100)));
        var bytes = File.ReadAllBytes(path);
        // The first data starts after the 17-byte header and two records of 17 bytes plus their
        // names: 17 + 34 + 10 + 13 = 74.
        var firstOffset = 17 + 2 * 17 + "locale.ini".Length + "locale@id.ini".Length;
        FakeGame.PutBe(bytes, 17 + 17 + "locale.ini".Length, FakeGame.Enc((uint)firstOffset));
        File.WriteAllBytes(path, bytes);

        // Writing the second entry lands in the shared slot, so verification fails. The update
        // throws and restores the original bytes, which also remain in the .bak-lang backup.
        Assert.Throws<InvalidDataException>(() => BigLocale.Update(path,
            new Dictionary<string, byte[]> { ["locale.ini"] = Locale('x', 100), ["locale@id.ini"] = Locale('y', 100) }));
        Assert.Equal(bytes, File.ReadAllBytes(path));
        Assert.Equal(bytes, File.ReadAllBytes(path + ".bak-lang"));
    }
}
