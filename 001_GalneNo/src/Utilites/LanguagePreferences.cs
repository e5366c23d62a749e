/*
 * Resolves the interface culture from the user's preference file first, then from a Language= line
 * in the installer config, and falls back to ru-RU. Both sources pass through one case-insensitive
 * alias table that maps culture codes and English language names to canonical codes. Save accepts
 * only names in that table and writes the canonical code.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalneNo.Utilites;

/// <summary>Reads the shared interface-language setting used by the installer and application.</summary>
public static class LanguagePreferences
{
    /// <summary>
    /// Lookup ignores case, so "english", "EN-en" and "en-US" all map to "en-US".
    /// </summary>
    static readonly Dictionary<string, string> Cultures = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ru-RU"] = "ru-RU", ["russian"] = "ru-RU",
        ["en-US"] = "en-US", ["en-EN"] = "en-US", ["english"] = "en-US",
        ["es-ES"] = "es-ES", ["spanish"] = "es-ES", ["zh-CN"] = "zh-CN", ["chinese"] = "zh-CN",
        ["fr-FR"] = "fr-FR", ["french"] = "fr-FR", ["tr-TR"] = "tr-TR", ["turkish"] = "tr-TR",
        ["de-DE"] = "de-DE", ["german"] = "de-DE", ["pt-BR"] = "pt-BR", ["brazilianportuguese"] = "pt-BR",
        ["uz-Arab"] = "uz-Arab", ["uzbek"] = "uz-Arab"
    };

    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaltaFen", "UnionLabel", "language.txt");

    public static string Read(string preferencePath, string installerConfigPath)
    {
        try
        {
            // An I/O or access error, a missing file or an unknown value here falls through to the
            // installer config.
            if (File.Exists(preferencePath) && Cultures.TryGetValue(File.ReadAllText(preferencePath).Trim(), out var culture)) return culture;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        try
        {
            foreach (string line in File.ReadAllLines(installerConfigPath))
            {
                // Splitting stops at the first '=', so a value may itself contain '='. The first
                // Language line with a known value wins.
                var parts = line.Split('=', 2);
                if (parts.Length == 2 && parts[0].Trim().Equals("Language", StringComparison.OrdinalIgnoreCase)
                    && Cultures.TryGetValue(parts[1].Trim(), out var culture)) return culture;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return "ru-RU";
    }

    public static void Save(string cultureName, string preferencePath)
    {
        // An unknown name throws before any directory or file is touched.
        if (!Cultures.TryGetValue(cultureName, out var canonicalCulture))
            throw new ArgumentException("Unsupported interface language.", nameof(cultureName));
        // Creates the parent directory of the full path when it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(preferencePath)));
        File.WriteAllText(preferencePath, canonicalCulture);
    }
}
