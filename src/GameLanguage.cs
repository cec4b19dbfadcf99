/*
 * Switches the game's in-game text language. Apply maps the launcher language to a game code with
 * FlashCode, then finds that language's JSON through ReadSelected. ReadSelected tries the pack
 * archives first and, for ind only, several fallback locations, and it accepts a blob only when
 * LooksLikeJson passes. Apply hands the selected JSON to BigLocale.ReplaceRaw for language.big,
 * writes the same entries as loose files, and finally copies the eng/tha/vie packs into the cache.
 * The loose files and cache copies are written only after the archive replacement succeeds.
 */
namespace FO3Launcher;

/// <summary>
/// Language switching for the game. The selected language JSON is written
/// into language.big under the LANGUAGESTRING_IND entry (and the other
/// languages under their own entries), mirrored as loose files in
/// data/ui/external, and the language packs are copied into the cache.
///   ind - Indonesian (default)
///   eng - English
///   vie - Vietnamese
///   tha - Thai
/// </summary>
internal static class GameLanguage
{
    /// <summary>Game language code for a launcher language.</summary>
    public static string FlashCode(string? lang)
    {
        // "msa" shares the English strings, and any unrecognised value falls back to ind.
        return LauncherService.NormalizeLanguage(lang) switch
        {
            "eng" or "msa" => "eng",
            "vie" => "vie",
            "tha" => "tha",
            _ => "ind",
        };
    }

    public static void Apply(string gameDir, string? launcherLang, Action<string>? log)
    {
        string code = FlashCode(launcherLang);
        // For example, a launcher language of "vie" gives code "vie", which reads entry
        // LANGUAGESTRING_VIE.json from data/loc/language_vie.big.
        byte[]? selected = ReadSelected(gameDir, code);
        if (selected is null)
        {
            // With the default Indonesian pack present, missing ind data is tolerated and nothing
            // on disk is touched.
            if (code == "ind" && LauncherService.HasDefaultIndonesianPack(gameDir))
            {
                log?.Invoke("game strings selected=ind via default Indonesian pack");
                return;
            }
            throw new FileNotFoundException("Paket bahasa tidak ada: language_" + code + ".big");
        }

        string bigPath = Path.Combine(gameDir, "data", "ui", "localization", "language.big");
        if (!File.Exists(bigPath))
        {
            if (code == "ind" && LauncherService.HasDefaultIndonesianPack(gameDir))
            {
                log?.Invoke("game strings selected=ind via default Indonesian pack");
                return;
            }
            throw new FileNotFoundException("language.big tidak ada.");
        }
        // The selected language always goes under the IND entry, whatever the code; choosing "tha"
        // puts the Thai bytes under both IND and THA.
        var replacements = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["data/ui/localization/LANGUAGESTRING_IND.json"] = selected,
        };
        foreach (string lc in new[] { "eng", "tha", "vie" })
        {
            // The selected language reuses the bytes already read. Any other language whose pack
            // is missing or fails the JSON check is left out, so its entry in language.big is not
            // replaced.
            byte[]? data = lc == code ? selected : ReadSelected(gameDir, lc);
            if (data is not null)
            {
                replacements["data/ui/localization/LANGUAGESTRING_" + lc.ToUpperInvariant() + ".json"] = data;
            }
        }

        try
        {
            // Only an IOException is rewrapped with the close-the-game message; other exception
            // types propagate unchanged.
            BigLocale.ReplaceRaw(bigPath, replacements);
        }
        catch (IOException ex)
        {
            throw new IOException(
                "Tutup game dulu. language.big sedang dipakai, jadi teks dalam game belum bisa diganti.", ex);
        }

        WriteLoose(gameDir, "IND", selected);
        foreach (string lc in new[] { "eng", "tha", "vie" })
        {
            string entry = "data/ui/localization/LANGUAGESTRING_" + lc.ToUpperInvariant() + ".json";
            // Loose files are written only for languages that made it into the replacement set, so
            // a language without a valid pack keeps its existing loose file.
            if (replacements.TryGetValue(entry, out byte[]? replacementData))
            {
                WriteLoose(gameDir, lc.ToUpperInvariant(), replacementData);
            }
        }
        // Keep the cache copies of the language packs consistent.
        foreach (string lc in new[] { "eng", "tha", "vie" })
        {
            CopyPackToCache(gameDir, lc);
        }

        log?.Invoke($"game strings selected={code} launcher={LauncherService.NormalizeLanguage(launcherLang)} " +
                    $"bytes={selected.Length} via language.big LANGUAGESTRING_IND");
    }

    private static void WriteLoose(string gameDir, string code, byte[] bytes)
    {
        string path = Path.Combine(gameDir, "data", "ui", "external", "LANGUAGESTRING_" + code + ".json");
        string? parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // Identical content is not rewritten, so the file is left untouched when nothing changed.
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))
        {
            return;
        }
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>Copies a language pack into the cache folder.</summary>
    private static void CopyPackToCache(string gameDir, string code)
    {
        // A missing source pack is skipped silently, while an existing cache copy is overwritten.
        string src = Path.Combine(gameDir, "data", "loc", "language_" + code + ".big");
        if (!File.Exists(src))
        {
            return;
        }
        string dst = Path.Combine(gameDir, "_cache", "cdn", "externalAssets", "language_" + code + ".big");
        string? parent = Path.GetDirectoryName(dst);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }
        File.Copy(src, dst, overwrite: true);
    }

    /// <summary>
    /// Selected language JSON. ind also falls back to the default Indonesian
    /// locations so a half-switched install stays playable.
    /// </summary>
    private static byte[]? ReadSelected(string gameDir, string code)
    {
        // The first source for every code is the data/ui/external entry inside
        // data/loc/language_<code>.big.
        byte[]? data = TryReadJson(Path.Combine(gameDir, "data", "loc", "language_" + code + ".big"),
            "data/ui/external/LANGUAGESTRING_" + code.ToUpperInvariant() + ".json");
        if (data is not null)
        {
            return data;
        }
        if (code != "ind")
        {
            return null;
        }
        // ind.big may carry the pack under either entry name.
        foreach (string entry in new[]
        {
            "data/ui/external/LANGUAGESTRING_IND.json",
            "data/ui/localization/LANGUAGESTRING_IND.json",
        })
        {
            byte[]? packed = TryReadJson(Path.Combine(gameDir, "data", "loc", "ind.big"), entry);
            if (packed is not null)
            {
                return packed;
            }
        }
        // For ind, the lookup order is language_ind.big, then ind.big under both entry names, then
        // this IND entry in language.big, and last the loose file.
        data = TryReadJson(Path.Combine(gameDir, "data", "ui", "localization", "language.big"),
            "data/ui/localization/LANGUAGESTRING_IND.json");
        if (data is not null)
        {
            return data;
        }
        return TryReadLoose(Path.Combine(gameDir, "data", "ui", "external", "LANGUAGESTRING_IND.json"));
    }

    private static byte[]? TryReadJson(string path, string entry)
    {
        // Whatever BigLocale returns is kept only if it passes the JSON heuristic.
        byte[]? bytes = BigLocale.TryReadStored(path, entry);
        return LooksLikeJson(bytes) ? bytes : null;
    }

    private static byte[]? TryReadLoose(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            byte[] bytes = File.ReadAllBytes(path);
            return LooksLikeJson(bytes) ? bytes : null;
        }
        catch
        {
            // Any read failure is treated the same as an absent file.
            return null;
        }
    }

    private static bool LooksLikeJson(byte[]? bytes)
    {
        // The check is a heuristic: at least 1024 bytes, with the first byte after tab, LF, CR or
        // space being '[' or '{'. A 2000-byte file starting with "\r\n {" passes, while a valid
        // 500-byte JSON file is rejected.
        if (bytes is null || bytes.Length < 1024)
        {
            return false;
        }
        int offset = 0;
        while (offset < bytes.Length && (bytes[offset] is 0x09 or 0x0A or 0x0D or 0x20))
        {
            offset++;
        }
        return offset < bytes.Length && (bytes[offset] is 0x5B or 0x7B);
    }
}
