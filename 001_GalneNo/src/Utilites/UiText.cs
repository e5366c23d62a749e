/*
 * Fetches UI strings from application resources, returning the key itself when none is found, and
 * formats them with the current culture.
 */
using System.Globalization;
using System.Windows;

namespace GalneNo.Utilites;

internal static class UiText
{
    public static string Get(string key)
    {
        return Application.Current?.TryFindResource(key) as string ?? key;
    }

    public static string Format(string key, params object[] arguments)
    {
        return string.Format(CultureInfo.CurrentCulture, Get(key), arguments);
    }
}
