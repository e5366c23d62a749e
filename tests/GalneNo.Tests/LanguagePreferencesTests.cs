/*
 * Checks LanguagePreferences. A saved language name is read back as its culture code. Without a
 * usable saved value, Read falls back to the installer file's Language line and then to ru-RU.
 * Each test gets its own temporary folder, which Dispose deletes.
 */
using Xunit;
using GalneNo.Utilites;

namespace GalneNo.Tests;

public class LanguagePreferencesTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("lang").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void SavedLanguageIsReadBackAsItsCulture()
    {
        // The subfolder does not exist yet, so Save has to create it before writing.
        string preference = Path.Combine(dir, "ZaltaFen", "language.txt");
        LanguagePreferences.Save("English", preference);

        Assert.Equal("en-US", LanguagePreferences.Read(preference, Path.Combine(dir, "install.ini")));
    }

    [Fact]
    public void WithoutAUsableSavedLanguageTheInstallerLineThenRussianApply()
    {
        string preference = Path.Combine(dir, "language.txt");
        string installer = Path.Combine(dir, "install.ini");
        File.WriteAllText(preference, "klingon");
        File.WriteAllLines(installer, new[] { "Path=C:\\x", "Language = German" });

        Assert.Equal("de-DE", LanguagePreferences.Read(preference, installer));

        File.WriteAllLines(installer, new[] { "Language=klingon" });
        Assert.Equal("ru-RU", LanguagePreferences.Read(preference, installer));
        Assert.Throws<ArgumentException>(() => LanguagePreferences.Save("klingon", preference));
    }
}
