/*
 * Interface languages, each pinned to a fixed integer value from zero.
 */
namespace DesktopDataLink.Host.Localization;

internal enum UiLanguage
{
    English = 0,
    Danish = 1,
    Swedish = 2,
    NorwegianBokmal = 3,
}
