/*
 * Holds every user-facing string of the tray app in one immutable record per language and chooses
 * one of them. All lists four filled-in instances in constructor order, and For looks one up by
 * language, falling back to the first entry. WithEnvironment returns a copy with an environment
 * tag worked into the product-name and sign-in-page titles. ToLoopbackCompletionPageText copies
 * the sign-in page subset into the Auth adapter's own text type, so a tagged copy carries its tags
 * along. Templates keep their composite-format placeholders, which are filled in only where the
 * text is shown.
 */
using DesktopDataLink.Adapters.BusinessNxt.Auth;

namespace DesktopDataLink.Host.Localization;

/// <summary>
/// Every user-facing string in the desktop app, per language. Tray menu text
/// must reflect live state, so strings that carry placeholders are format
/// templates applied at the point of use.
/// </summary>
internal sealed record UiText(
    UiLanguage Language,
    string HtmlLanguage,
    string LanguageMenu,
    string NativeLanguageName,
    string ProductStatus,
    string StatusUnavailable,
    string SignedIn,
    string SignedOut,
    string TooltipSignedIn,
    string TooltipSignedOut,
    string SignInMenu,
    string SignOutMenu,
    string OpenLogsFolder,
    string CheckForUpdates,
    string Quit,
    string UsageDocumentation,
    string VersionFormat,
    string InstalledBalloon,
    string UpdateAppliedGeneric,
    string UpdatedToVersionFormat,
    string SigningIn,
    string SigningOut,
    string SignInOperation,
    string SignOutOperation,
    string SignedInBalloon,
    string SignedOutBalloon,
    string AuthDidNotCompleteFormat,
    string AuthFailedFormat,
    string UpdatesNotConfigured,
    string CheckingForUpdates,
    string UpdateCheckFailedFormat,
    string LatestVersionFormat,
    string LatestVersionName,
    string UpdateAvailable,
    string UpdatePromptFormat,
    string UpdateCanceled,
    string DownloadingUpdate,
    string UpdateNoLongerAvailable,
    string UpdateFailedFormat,
    string ProgressTitle,
    string DownloadingVersionFormat,
    string InstallingUpdateRestarting,
    string SignInPageSuccessTitle,
    string SignInPageSuccessDetail,
    string SignInPageFailedTitleFormat,
    string SignInPageProviderRejected)
{
    /// <summary>
    /// Each entry is positional, so every string must sit in the same slot as its constructor
    /// parameter, and a new parameter needs a value added to all four entries. English comes first
    /// on purpose, because For falls back to All[0]. AuthFailedFormat takes two arguments ({0} and
    /// {1}), while the other templates take one. LatestVersionName and the operation names have no
    /// placeholder at all. The product name has to appear in exactly the same spelling in every
    /// language, or WithEnvironment will not find it to tag.
    /// </summary>
    public static IReadOnlyList<UiText> All { get; } =
    [
        new(
            UiLanguage.English, "en", "Language", "English",
            "Dortania Data Link ({0})", "Dortania Data Link — status unavailable",
            "Signed in", "Signed out",
            "Dortania Data Link — signed in", "Dortania Data Link — signed out",
            "Sign in", "Sign out", "Open logs folder", "Check for updates…", "Quit",
            "Usage documentation",
            "Version {0}",
            "Dortania Data Link is installed and running in the tray.",
            "The update was applied and the connector restarted.",
            "Updated to version {0}.",
            "Signing in…", "Signing out…",
            "Sign-in", "Sign-out",
            "Signed in.", "Signed out.",
            "{0} did not complete.", "{0} failed: {1}",
            "Automatic updates aren't configured for this instance.",
            "Checking for updates…",
            "Update check failed: {0}",
            "You're on the latest version (v{0}).",
            "the latest version",
            "Update available",
            "Version {0} is available.\n\nDownload and install it now? Data Link will restart to finish.",
            "Update canceled — you can check again anytime.",
            "Downloading update…",
            "The update is no longer available.",
            "Update failed: {0}",
            "Updating Dortania Data Link",
            "Downloading version {0}…",
            "Installing update and restarting…",
            "Signed in to Business NXT",
            "You can close this window and return to Excel.",
            "Sign-in failed: {0}",
            "The provider rejected the sign-in request."),
        new(
            UiLanguage.Danish, "da", "Sprog", "Dansk",
            "Dortania Data Link ({0})", "Dortania Data Link — status ikke tilgængelig",
            "Logget ind", "Logget ud",
            "Dortania Data Link — logget ind", "Dortania Data Link — logget ud",
            "Log ind", "Log ud", "Åbn logmappe", "Søg efter opdateringer…", "Afslut",
            "Brugsvejledning",
            "Version {0}",
            "Dortania Data Link er installeret og kører i proceslinjen.",
            "Opdateringen blev installeret, og connectoren genstartede.",
            "Opdateret til version {0}.",
            "Logger ind…", "Logger ud…",
            "Log ind", "Log ud",
            "Du er logget ind.", "Du er logget ud.",
            "{0} blev ikke fuldført.", "{0} mislykkedes: {1}",
            "Automatiske opdateringer er ikke konfigureret for denne instans.",
            "Søger efter opdateringer…",
            "Søgning efter opdateringer mislykkedes: {0}",
            "Du har den nyeste version (v{0}).",
            "den nyeste version",
            "Opdatering tilgængelig",
            "Version {0} er tilgængelig.\n\nVil du hente og installere den nu? Data Link genstarter for at færdiggøre installationen.",
            "Opdatering annulleret — du kan altid søge igen.",
            "Henter opdatering…",
            "Opdateringen er ikke længere tilgængelig.",
            "Opdatering mislykkedes: {0}",
            "Opdaterer Dortania Data Link",
            "Henter version {0}…",
            "Installerer opdatering og genstarter…",
            "Du er logget ind på Business NXT",
            "Du kan lukke dette vindue og vende tilbage til Excel.",
            "Login mislykkedes: {0}",
            "Udbyderen afviste loginanmodningen."),
        new(
            UiLanguage.Swedish, "sv", "Språk", "Svenska",
            "Dortania Data Link ({0})", "Dortania Data Link — status är inte tillgänglig",
            "Inloggad", "Utloggad",
            "Dortania Data Link — inloggad", "Dortania Data Link — utloggad",
            "Logga in", "Logga ut", "Öppna loggmapp", "Sök efter uppdateringar…", "Avsluta",
            "Användardokumentation",
            "Version {0}",
            "Dortania Data Link är installerat och körs i systemfältet.",
            "Uppdateringen installerades och connectorn startades om.",
            "Uppdaterad till version {0}.",
            "Loggar in…", "Loggar ut…",
            "Inloggning", "Utloggning",
            "Du är inloggad.", "Du är utloggad.",
            "{0} slutfördes inte.", "{0} misslyckades: {1}",
            "Automatiska uppdateringar är inte konfigurerade för den här instansen.",
            "Söker efter uppdateringar…",
            "Sökning efter uppdateringar misslyckades: {0}",
            "Du har den senaste versionen (v{0}).",
            "den senaste versionen",
            "Uppdatering tillgänglig",
            "Version {0} finns tillgänglig.\n\nVill du ladda ned och installera den nu? Data Link startas om för att slutföra.",
            "Uppdateringen avbröts — du kan söka igen när som helst.",
            "Laddar ned uppdatering…",
            "Uppdateringen är inte längre tillgänglig.",
            "Uppdateringen misslyckades: {0}",
            "Uppdaterar Dortania Data Link",
            "Laddar ned version {0}…",
            "Installerar uppdatering och startar om…",
            "Du är inloggad på Business NXT",
            "Du kan stänga det här fönstret och återgå till Excel.",
            "Inloggningen misslyckades: {0}",
            "Leverantören avvisade inloggningsbegäran."),
        new(
            UiLanguage.NorwegianBokmal, "nb", "Språk", "Norsk",
            "Dortania Data Link ({0})", "Dortania Data Link — status er ikke tilgjengelig",
            "Logget inn", "Logget ut",
            "Dortania Data Link — logget inn", "Dortania Data Link — logget ut",
            "Logg inn", "Logg ut", "Åpne loggmappen", "Se etter oppdateringer…", "Avslutt",
            "Brukerdokumentasjon",
            "Versjon {0}",
            "Dortania Data Link er installert og kjører i systemstatusfeltet.",
            "Oppdateringen ble installert, og connectoren startet på nytt.",
            "Oppdatert til versjon {0}.",
            "Logger inn…", "Logger ut…",
            "Innlogging", "Utlogging",
            "Du er logget inn.", "Du er logget ut.",
            "{0} ble ikke fullført.", "{0} mislyktes: {1}",
            "Automatiske oppdateringer er ikke konfigurert for denne instansen.",
            "Ser etter oppdateringer…",
            "Søk etter oppdateringer mislyktes: {0}",
            "Du har nyeste versjon (v{0}).",
            "nyeste versjon",
            "Oppdatering tilgjengelig",
            "Versjon {0} er tilgjengelig.\n\nVil du laste den ned og installere den nå? Data Link starter på nytt for å fullføre.",
            "Oppdateringen ble avbrutt — du kan søke igjen når som helst.",
            "Laster ned oppdatering…",
            "Oppdateringen er ikke lenger tilgjengelig.",
            "Oppdatering mislyktes: {0}",
            "Oppdaterer Dortania Data Link",
            "Laster ned versjon {0}…",
            "Installerer oppdatering og starter på nytt…",
            "Du er logget inn på Business NXT",
            "Du kan lukke dette vinduet og gå tilbake til Excel.",
            "Innlogging mislyktes: {0}",
            "Leverandøren avviste innloggingsforespørselen.")
    ];

    /// <summary>
    /// This is the exact text that Tagged searches for. The match is ordinal and case-sensitive, so
    /// a translation that changes its spelling or casing, or splits it, would be left untagged.
    /// </summary>
    public const string ProductName = "Dortania Data Link";

    /// <summary>
    /// This is a linear scan of the four entries, and the first match wins. A UiLanguage value with
    /// no entry makes FirstOrDefault return null, so the English text is returned rather than null.
    /// </summary>
    public static UiText For(UiLanguage language) =>
        All.FirstOrDefault(text => text.Language == language) ?? All[0];

    /// <summary>
    /// Appends an environment tag (e.g. "(TEST)") after every product-name
    /// occurrence, so a TEST tray is instantly distinguishable from PROD.
    /// </summary>
    public UiText WithEnvironment(string environmentTag)
    {
        // Every occurrence of the product name is replaced, and placeholders are left untouched.
        // For example, with tag "(TEST)" the template "Dortania Data Link ({0})" becomes "Dortania
        // Data Link (TEST) ({0})", which can still be formatted with one argument later. The
        // Danish ProgressTitle "Opdaterer Dortania Data Link" becomes "Opdaterer Dortania Data
        // Link (TEST)".
        string Tagged(string value) => value.Replace(
            ProductName,
            $"{ProductName} {environmentTag}",
            StringComparison.Ordinal);

        // A null, empty or whitespace-only tag returns this same instance unchanged, which avoids
        // adding a stray trailing space to any string. Tagged is only declared above and does not
        // run before this check.
        if (string.IsNullOrWhiteSpace(environmentTag))
        {
            return this;
        }

        // The with expression copies the record and changes only the properties listed here. Menu
        // items, balloons without the product name, and the sign-in detail and rejection text stay
        // as they were. The first six properties contain the product name, so they get Tagged. The
        // last three do not contain it, so the tag is appended to the end instead; for example,
        // "Version {0}" becomes "Version {0} (TEST)", and "Sign-in failed: {0}" becomes "Sign-in
        // failed: {0} (TEST)", with the placeholder still in place. Each call appends again, so
        // calling this twice would show the tag twice.
        return this with
        {
            ProductStatus = Tagged(ProductStatus),
            StatusUnavailable = Tagged(StatusUnavailable),
            TooltipSignedIn = Tagged(TooltipSignedIn),
            TooltipSignedOut = Tagged(TooltipSignedOut),
            InstalledBalloon = Tagged(InstalledBalloon),
            ProgressTitle = Tagged(ProgressTitle),
            VersionFormat = $"{VersionFormat} {environmentTag}",
            SignInPageSuccessTitle = $"{SignInPageSuccessTitle} {environmentTag}",
            SignInPageFailedTitleFormat = $"{SignInPageFailedTitleFormat} {environmentTag}"
        };
    }

    /// <summary>
    /// Copies the five sign-in page strings in the positional order of LoopbackCompletionPageText.
    /// HtmlLanguage is the short code ("en", "da", "sv", "nb"). The failed title keeps its {0}
    /// placeholder, which the completion page fills in. Because the values are read from this
    /// instance, calling this on a WithEnvironment copy carries the tagged titles along, while
    /// calling it on an untagged entry does not.
    /// </summary>
    public LoopbackCompletionPageText ToLoopbackCompletionPageText() =>
        new(
            HtmlLanguage,
            SignInPageSuccessTitle,
            SignInPageSuccessDetail,
            SignInPageFailedTitleFormat,
            SignInPageProviderRejected);
}
