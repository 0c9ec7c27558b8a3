using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Garvora.UI.Localization;

/// <summary>The current UI language code ("en", "ru", ...).</summary>
public static class GarvoraLanguage
{
    /// <summary>The languages the label tables know.</summary>
    private static readonly string[] Supported =
        ["en", "ru", "ka", "uk", "de", "es", "fr", "tr", "hy", "az", "kk", "uz", "pl", "zh", "ko", "ja"];

    /// <summary>Settable; starts as the OS UI language when the tables know it, else "en".</summary>
    public static string Current { get; set; } = Supported.Contains(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
        ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : "en";
}

/// <summary>
/// A string table over the embedded resources named by <c>baseName</c> (a ResourceManager base name), read in the
/// <see cref="GarvoraLanguage.Current"/> language with the neutral resources as fallback, then the key itself.
/// Every read looks the string up again; nothing throws.
/// </summary>
public sealed class GarvoraStringTable(Assembly assembly, string baseName, string id)
{
    private readonly ResourceManager _resources = new(baseName, assembly);

    public string Id { get; } = id;

    public string Get(string key)
    {
        try { return _resources.GetString(key, CultureInfo.GetCultureInfo(GarvoraLanguage.Current)) ?? key; }
        catch (Exception e) when (e is MissingManifestResourceException or MissingSatelliteAssemblyException or CultureNotFoundException)
        { return key; }
    }

    /// <summary>Fills the named <c>{name}</c> placeholders.</summary>
    public string Format(string key, params (string Name, object? Value)[] args)
    {
        string text = Get(key);
        foreach (var (name, value) in args)
            text = text.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.CurrentCulture));
        return text;
    }

    /// <summary>Fills <c>{0}</c>, <c>{1}</c>, ... placeholders; a template that does not fit is returned as it is.</summary>
    public string FormatPositional(string key, params object?[] args)
    {
        string text = Get(key);
        try { return string.Format(CultureInfo.CurrentCulture, text, args); }
        catch (FormatException) { return text; }
    }
}

/// <summary>The string tables of the process, by id.</summary>
public static class GarvoraStrings
{
    private static readonly ConcurrentDictionary<string, GarvoraStringTable> Tables = new();

    public static void Register(GarvoraStringTable table) => Tables[table.Id] = table;
}
