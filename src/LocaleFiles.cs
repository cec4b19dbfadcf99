/*
 * Writes the chosen language's locale.ini into the game's data/loc folder and copies the same
 * bytes into whichever locale archives exist there. Apply loads the text from an embedded template
 * through Build and Template, then writes the loose file, then updates the archives. Each failure
 * is logged without stopping the later steps, apart from a template load failure, which stops
 * everything.
 */
using System;
using System.IO;
using System.Reflection;

namespace FO3Launcher;

/// <summary>
/// Writes the locale.ini for the chosen language and updates the locale archives.
/// </summary>
internal static class LocaleFiles
{
    /// <summary>Engine DEFAULT_LANGUAGE tokens.</summary>
    public static string DefaultLanguage(string lang) => LauncherService.NormalizeLanguage(lang) switch
    {
        "tha" => "tha,th",
        "vie" => "vie,vn",
        _ => "eng,us",
    };

    /// <summary>Language pack filename.</summary>
    public static string CdnPackFile(string lang) => "language_" + LauncherService.NormalizeLanguage(lang) + ".big";

    /// <summary>
    /// Only tha and vie have their own templates. Every other normalized code, including msa, gets
    /// the English template.
    /// </summary>
    public static byte[] Build(string lang)
    {
        lang = LauncherService.NormalizeLanguage(lang);
        return lang switch
        {
            "tha" => Template("locale.tha.ini"),
            "vie" => Template("locale.vie.ini"),
            _ => Template("locale.eng.ini"),
        };
    }

    /// <summary>
    /// A missing embedded template throws inside Build. It is caught here, logged, and ends the
    /// call before any file or archive is touched. The log callback may be null.
    /// </summary>
    public static void Apply(string gameDir, string lang, Action<string>? log)
    {
        lang = LauncherService.NormalizeLanguage(lang);
        byte[] bytes;
        try
        {
            bytes = Build(lang);
        }
        catch (Exception ex)
        {
            log?.Invoke("locale template fail: " + ex.Message);
            return;
        }

        // A failed write of the loose locale.ini is only logged, so the archives below are still
        // updated with the same bytes.
        var locDir = Path.Combine(gameDir, "data", "loc");
        var iniPath = Path.Combine(locDir, "locale.ini");
        try
        {
            Directory.CreateDirectory(locDir);
            File.WriteAllBytes(iniPath, bytes);
            log?.Invoke(
                $"locale.ini written bytes={bytes.Length} DEFAULT_LANGUAGE={DefaultLanguage(lang)} " +
                $"AVAILABLE follows template path={iniPath}");
        }
        catch (Exception ex)
        {
            log?.Invoke("locale.ini write fail: " + ex.Message);
        }

        // Both archive entry names receive identical contents. The ordinal comparer makes the
        // entry names case-sensitive.
        var updates = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["locale.ini"] = bytes,
            ["locale@id.ini"] = bytes,
        };

        // Each archive is handled on its own: a missing one is skipped, and a failed update does
        // not prevent trying the next.
        foreach (var big in new[] { "locale.big", "locale_eng.big", "locale_tha.big" })
        {
            var path = Path.Combine(locDir, big);
            if (!File.Exists(path))
            {
                log?.Invoke("locale archive missing: " + path);
                continue;
            }

            try
            {
                BigLocale.Update(path, updates);
                log?.Invoke($"locale archive updated {big} entries=locale.ini,locale@id.ini bytes={bytes.Length}");
            }
            catch (Exception ex)
            {
                log?.Invoke("locale archive fail " + big + ": " + ex.Message);
            }
        }
    }

    private static byte[] Template(string logicalName)
    {
        // GetManifestResourceStream returns null for an unknown resource name, so the null case is
        // turned into FileNotFoundException, which Apply catches.
        using var s = typeof(LocaleFiles).Assembly.GetManifestResourceStream(logicalName)
                      ?? throw new FileNotFoundException("Embedded locale template missing: " + logicalName);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
