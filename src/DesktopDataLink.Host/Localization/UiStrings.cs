/*
 * Stores an optional forced interface language; passing null clears it.
 */
namespace DesktopDataLink.Host.Localization;

internal static class UiStrings
{
    private static UiLanguage? _forcedLanguage;

    public static void OverrideLanguage(UiLanguage? language) => _forcedLanguage = language;
}
