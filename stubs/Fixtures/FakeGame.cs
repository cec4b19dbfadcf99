// Stand-in for a game install and its CDN content (BIg4 archives, config, language packs),
// used only for runs and tests here; not part of the launcher.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FO3Launcher.Stubs;

/// <summary>Writes a stand-in game install and stand-in CDN content.</summary>
internal static class FakeGame
{
    private const uint Key = 0x2938FA72;

    /// <summary>Writes an uncompressed BIg4 archive in the layout BigLocale reads.</summary>
    public static void WriteBig(string path, IReadOnlyList<(string Name, byte[] Data)> entries)
    {
        var header = 17;
        foreach (var e in entries) header += 17 + Encoding.Latin1.GetByteCount(e.Name);
        var total = header;
        foreach (var e in entries) total += e.Data.Length;

        var table = new byte[header];
        "BIg4"u8.CopyTo(table);
        table[4] = (byte)total; table[5] = (byte)(total >> 8);
        table[6] = (byte)(total >> 16); table[7] = (byte)(total >> 24);
        PutBe(table, 8, Enc((uint)entries.Count));
        PutBe(table, 12, Enc((uint)header));
        var pos = 17;
        var offset = header;
        foreach (var (name, data) in entries)
        {
            var nb = Encoding.Latin1.GetBytes(name);
            PutBe(table, pos, Enc((uint)offset));
            PutBe(table, pos + 4, Enc((uint)data.Length));
            PutBe(table, pos + 8, Enc(0));
            PutBe(table, pos + 12, Enc((uint)nb.Length));
            // Name obfuscation keyed by the low byte of the entry's size, as BigLocale encodes it.
            var xk = data.Length & 255;
            for (var i = 0; i < nb.Length; i++)
            {
                var x = nb[i] ^ xk;
                table[pos + 16 + i] = (byte)(((x << 4) | (x >> 4)) & 0xFF);
                xk = ((x != 0 ? x : (data.Length & 255)) - 102) & 0xFF;
            }
            pos += 17 + nb.Length;
            offset += data.Length;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var fs = File.Create(path);
        fs.Write(table);
        foreach (var e in entries) fs.Write(e.Data);
    }

    /// <summary>A deterministic language JSON (over 1200 bytes) whose strings name the language.</summary>
    public static byte[] LanguageJson(string code)
    {
        var sb = new StringBuilder();
        sb.Append("{\"language\":\"").Append(code).Append("\",\"strings\":{");
        for (var i = 1; i <= 60; i++)
        {
            if (i > 1) sb.Append(',');
            sb.Append($"\"MENU_{i:000}\":\"{code} text {i}\"");
        }
        sb.Append("}}");
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>A locale.ini with the given default language.</summary>
    public static byte[] LocaleIni(string defaultLanguage) =>
        Encoding.ASCII.GetBytes("[LOCALE]\r\nDEFAULT_LANGUAGE=" + defaultLanguage
            + "\r\nAVAILABLE_LANGUAGES=ind,id;eng,us;vie,vn;tha,th\r\n");

    /// <summary>Writes a stand-in game install with the Indonesian language in place.</summary>
    public static void WriteInstall(string gameDir, string fifazfScript)
    {
        Directory.CreateDirectory(gameDir);
        var exe = Path.Combine(gameDir, "fifazf.exe");
        File.Copy(fifazfScript, exe, true);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
        File.WriteAllText(Path.Combine(gameDir, "launcher_config.json"), """
            {
              "vps_ip": "127.0.0.1",
              "site_url": "https://launcher-site.example",
              "cdn_url": "https://cdn.launcher-site.example",
              "signup_url": "https://launcher-site.example/signup",
              "discord_url": "https://discord.gg/fo3",
              "announcement": { "title": "OPEN BETA", "body": "Stand-in server for local runs." }
            }
            """);
        var ind = LanguageJson("ind");
        WriteBig(Path.Combine(gameDir, "data", "loc", "ind.big"),
            [("data/ui/external/LANGUAGESTRING_IND.json", ind)]);
        WriteBig(Path.Combine(gameDir, "data", "loc", "locale.big"),
            [("locale.ini", LocaleIni("ind,id")), ("locale@id.ini", LocaleIni("ind,id"))]);
        WriteBig(Path.Combine(gameDir, "data", "ui", "localization", "language.big"),
        [
            ("data/ui/localization/LANGUAGESTRING_IND.json", ind),
            ("data/ui/localization/LANGUAGESTRING_ENG.json", ind),
            ("data/ui/localization/LANGUAGESTRING_THA.json", ind),
            ("data/ui/localization/LANGUAGESTRING_VIE.json", ind),
        ]);
        File.WriteAllText(Path.Combine(gameDir, "data", "readme.txt"), "Stand-in game install.\n");
    }

    /// <summary>Writes stand-in CDN content: language packs and game files.</summary>
    public static void WriteCdn(string cdnDir)
    {
        foreach (var code in new[] { "eng", "vie", "tha" })
        {
            WriteBig(Path.Combine(cdnDir, "packs", "language_" + code + ".big"),
                [("data/ui/external/LANGUAGESTRING_" + code.ToUpperInvariant() + ".json", LanguageJson(code))]);
        }
        Directory.CreateDirectory(Path.Combine(cdnDir, "files", "data", "ui"));
        File.WriteAllText(Path.Combine(cdnDir, "files", "data", "readme.txt"), "Stand-in game install, updated from the CDN.\n");
        File.WriteAllText(Path.Combine(cdnDir, "files", "data", "ui", "news.txt"), "Stand-in news from the CDN.\n");
    }

    private static uint NibSwap(uint x) => ((x << 4) & 0xF0F0F0F0u) | ((x >> 4) & 0x0F0F0F0Fu);
    internal static uint Enc(uint v) => NibSwap(~v ^ Key);
    internal static void PutBe(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
}
