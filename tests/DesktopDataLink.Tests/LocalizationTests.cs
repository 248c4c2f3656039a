/*
 * Checks the UI text tables and language handling. An environment tag is placed after the product
 * name and into the version and sign-in page strings. Language codes and their aliases parse to a
 * UiLanguage whose own code parses back to it. UiSettingsStore falls back to English for a missing
 * or unreadable file but still persists a saved language.
 */
using DesktopDataLink.Host.Localization;

namespace DesktopDataLink.Tests;

public sealed class LocalizationTests
{
    [Fact]
    public void An_environment_tag_follows_the_product_name_and_marks_the_version_and_sign_in_page()
    {
        var text = UiText.For(UiLanguage.English).WithEnvironment("(TEST)");

        Assert.Equal("Dortania Data Link (TEST) — signed in", text.TooltipSignedIn);
        Assert.Equal("Version {0} (TEST)", text.VersionFormat);
        Assert.Equal("Signed in to Business NXT (TEST)", text.ToLoopbackCompletionPageText().SuccessTitle);
        // A blank tag returns the very same instance rather than a tagged copy.
        Assert.Same(UiText.For(UiLanguage.Danish), UiText.For(UiLanguage.Danish).WithEnvironment(" "));
    }

    [Theory]
    [InlineData("da", nameof(UiLanguage.Danish))]
    [InlineData("DK", nameof(UiLanguage.Danish))]
    [InlineData(" se", nameof(UiLanguage.Swedish))]
    [InlineData("no", nameof(UiLanguage.NorwegianBokmal))]
    [InlineData("nb-NO", nameof(UiLanguage.NorwegianBokmal))]
    [InlineData("fr", nameof(UiLanguage.English))]
    [InlineData(null, nameof(UiLanguage.English))]
    public void Language_codes_and_their_aliases_map_to_a_language_that_round_trips(string? code, string language)
    {
        var expected = Enum.Parse<UiLanguage>(language);
        Assert.Equal(expected, UiLanguageExtensions.FromCode(code));
        Assert.Equal(expected, UiLanguageExtensions.FromCode(expected.Code()));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void The_settings_store_falls_back_to_English_and_keeps_a_saved_language(string? content)
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var store = new UiSettingsStore(directory);
        // null leaves no file at all; the other case writes text that is not JSON.
        if (content is not null) File.WriteAllText(Path.Combine(directory, UiSettingsStore.SettingsFileName), content);

        Assert.Equal(UiLanguage.English, store.LoadLanguage());
        store.SaveLanguage(UiLanguage.Swedish);
        // A second store on the same directory reads what the first one saved, so the language
        // lives on disk and not only in memory.
        Assert.Equal(UiLanguage.Swedish, new UiSettingsStore(directory).LoadLanguage());
    }
}
