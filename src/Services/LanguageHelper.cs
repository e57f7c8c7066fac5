using System;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace ObsaRex.Services;

public static class LanguageHelper
{
    /// <summary>
    /// Holds "uk" until Apply runs; afterwards it is always a code from Supported.
    /// </summary>
    public static string Current { get; private set; } = "uk";
    private const string Fallback = "en";

    /// <summary>
    /// Language codes that have a strings dictionary.
    /// </summary>
    public static readonly string[] Supported =
    {
        "uk", "en", "es", "ru", "pl", "de", "fr", "it", "ro", "cs", "bg", "nl", "pt",
        "tr", "hu", "el", "sk", "sv", "da", "nb", "fi", "ja", "ko", "zh-hant",
    };

    /// <summary>Normalises a language code; an unsupported one falls back to the system language.</summary>
    public static string Resolve(string? lang)
    {
        // Null counts as no setting, and " DE " becomes "de". Anything outside Supported defers to
        // the OS language.
        string code = (lang ?? "").Trim().ToLowerInvariant();
        return Supported.Contains(code) ? code : SystemLanguage();
    }

    /// <summary>
    /// The OS display language when it is supported, otherwise the fallback.
    /// </summary>
    public static string SystemLanguage()
    {
        try
        {
            var culture = CultureInfo.CurrentUICulture;
            // Traditional vs Simplified is by script, else by region (TW/HK/MO ⇒ Traditional).
            if (string.Equals(culture.TwoLetterISOLanguageName, "zh", StringComparison.OrdinalIgnoreCase))
            {
                string tag = culture.Name.ToLowerInvariant();
                // zh-TW or zh-Hant-CN give "zh-hant"; zh-CN gets the fallback, as Simplified
                // Chinese has no entry in Supported.
                return tag.Contains("hant") || tag.EndsWith("-tw") || tag.EndsWith("-hk") || tag.EndsWith("-mo")
                    ? "zh-hant"
                    : Fallback;
            }
            // The region is dropped, so de-AT gives "de".
            string code = culture.TwoLetterISOLanguageName.ToLowerInvariant();
            return Supported.Contains(code) ? code : Fallback;
        }
        catch { return Fallback; }
    }

    public static string DisplayName(string code) => code switch
    {
        "uk" => "Українська",
        "en" => "English",
        "es" => "Español",
        "ru" => "Русский",
        "pl" => "Polski",
        "de" => "Deutsch",
        "fr" => "Français",
        "it" => "Italiano",
        "ro" => "Română",
        "cs" => "Čeština",
        "bg" => "Български",
        "nl" => "Nederlands",
        "pt" => "Português",
        "tr" => "Türkçe",
        "hu" => "Magyar",
        "el" => "Ελληνικά",
        "sk" => "Slovenčina",
        "sv" => "Svenska",
        "da" => "Dansk",
        "nb" => "Norsk",
        "fi" => "Suomi",
        "ja" => "日本語",
        "ko" => "한국어",
        "zh-hant" => "繁體中文",
        _ => "English",
    };

    /// <summary>
    /// "uk" owns the unsuffixed base file, and the zh-hant file name is cased differently from its
    /// code.
    /// </summary>
    public static string FileFor(string code) => code switch
    {
        "uk" => "Themes/Strings.xaml",
        "zh-hant" => "Themes/Strings.zh-Hant.xaml",
        _ => $"Themes/Strings.{code}.xaml",
    };

    /// <summary>Replaces the merged strings dictionaries with the fallback language plus the chosen one.</summary>
    public static void Apply(string lang)
    {
        Current = Resolve(lang);

        var merged = Application.Current.Resources.MergedDictionaries;
        // Matches every dictionary whose source mentions Strings. ToList takes a snapshot because
        // removing items while enumerating the collection throws.
        foreach (var d in merged.Where(d => d.Source != null && d.Source.OriginalString.Contains("Strings", StringComparison.OrdinalIgnoreCase)).ToList())
            merged.Remove(d);

        // The fallback goes in first because later merged dictionaries win lookups, so keys
        // missing from the chosen language still resolve in English.
        merged.Add(new ResourceDictionary { Source = new Uri(FileFor(Fallback), UriKind.Relative) });
        if (Current != Fallback)
            merged.Add(new ResourceDictionary { Source = new Uri(FileFor(Current), UriKind.Relative) });
        // Texts bound through L do not follow the dictionaries by themselves.
        Converters.L.I.Refresh();
    }
}
