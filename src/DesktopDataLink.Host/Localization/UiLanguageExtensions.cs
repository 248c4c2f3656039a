/*
 * Maps UI languages to short lowercase codes and back, falling back to English for any unlisted
 * language and for a null, empty or unrecognized code.
 */
namespace DesktopDataLink.Host.Localization;

internal static class UiLanguageExtensions
{
    public static string Code(this UiLanguage language)
    {
        return language switch
        {
            UiLanguage.Danish => "da",
            UiLanguage.Swedish => "sv",
            UiLanguage.NorwegianBokmal => "nb",
            _ => "en",
        };
    }

    public static UiLanguage FromCode(string? code)
    {
        // Input is trimmed and lowercased first, so " DK " reads as Danish, and aliases are
        // accepted only on read.
        return code?.Trim().ToLowerInvariant() switch
        {
            "da" or "dk" => UiLanguage.Danish,
            "sv" or "se" => UiLanguage.Swedish,
            "nb" or "no" or "nb-no" => UiLanguage.NorwegianBokmal,
            _ => UiLanguage.English,
        };
    }
}
