/*
 * Runs the connector's notification-area icon and menu. The constructor builds the menu, loads the
 * strings for the saved language and installs the UI synchronization context that every background
 * result is posted back through. Sign-in, sign-out and update commands set the shared _busy flag
 * through BeginBusy and run their work on a thread-pool thread. Finish or FinishWithDialog then
 * clears the flag on the UI thread and refreshes the status. The sign-in status is probed again
 * from the gateway each time the menu opens. An update found at startup or on request leads to a
 * Yes/No prompt, then download, staging and apply behind a progress dialog.
 */
using DesktopDataLink.Abstractions;
using DesktopDataLink.Core;
using DesktopDataLink.Core.Update;
using DesktopDataLink.Host.Localization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Host;

/// Tray icon with connector commands and UI language selection.
internal sealed partial class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Source of the sign-in status shown in the menu; the constructor also casts it to the
    /// interactive-login interface.
    /// </summary>
    private readonly INxtGateway _adapter;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly UpdateCoordinator _updates;
    private readonly ILogger _logger;
    /// <summary>
    /// Null when the gateway does not implement interactive login; sign-in and sign-out then stay
    /// disabled, which is what the null-forgiving access in SignIn and SignOut relies on.
    /// </summary>
    private readonly IInteractiveLoginProvider? _login;
    private readonly string? _documentationUrl;
    private readonly string? _environmentTag;
    private readonly string _productName;
    /// <summary>
    /// UI-thread context captured at construction; background continuations, queued balloons and
    /// ShutDown all go through it.
    /// </summary>
    private readonly SynchronizationContext _sync;
    private readonly UiSettingsStore _settingsStore;

    private readonly NotifyIcon _notifyIcon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _signInItem;
    private readonly ToolStripMenuItem _signOutItem;
    private readonly ToolStripMenuItem _openLogsItem;
    private readonly ToolStripMenuItem _checkUpdatesItem;
    private readonly ToolStripMenuItem _quitItem;
    private readonly ToolStripMenuItem _versionItem;
    private readonly ToolStripMenuItem _languageMenuItem;
    /// <summary>
    /// One checkable item per entry in UiText.All, keyed by language so ApplyText can move the
    /// checkmark.
    /// </summary>
    private readonly Dictionary<UiLanguage, ToolStripMenuItem> _languageItems = new();
    /// <summary>
    /// Null when no documentation URL was given; the menu then has no documentation entry.
    /// </summary>
    private readonly ToolStripMenuItem? _usageDocumentationItem;
    private readonly Icon _icon;
    /// <summary>
    /// False for the shared system icon, which Dispose must not release; true for icons that
    /// LoadIcon created.
    /// </summary>
    private readonly bool _ownsIcon;

    /// <summary>
    /// Replaced as a whole on a language switch, so a read sees either the old string set or the
    /// new one.
    /// </summary>
    private UiText _text;
    /// <summary>
    /// Set by BeginBusy and cleared only by Finish or FinishWithDialog; while it is set, new
    /// commands are ignored and RefreshStatus keeps the busy label.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Non-null only while a download is running; CloseProgress disposes it and clears the field.
    /// </summary>
    private UpdateProgressForm? _progressForm;

    public TrayApplicationContext(
        INxtGateway adapter,
        IHostApplicationLifetime lifetime,
        UpdateCoordinator updates,
        string? documentationUrl,
        string? environmentTag,
        ILogger logger)
    {
        _adapter = adapter;
        _lifetime = lifetime;
        _updates = updates;
        _logger = logger;
        _login = adapter as IInteractiveLoginProvider;
        _documentationUrl = documentationUrl;
        _environmentTag = environmentTag;
        // With an environment tag, the tray title is the product name followed by a space and the
        // tag.
        _productName = environmentTag is null ? UiText.ProductName : $"{UiText.ProductName} {environmentTag}";
        _settingsStore = UiSettingsStore.Default;
        _text = UiText.For(_settingsStore.LoadLanguage()).WithEnvironment(environmentTag);
        // Reuses the caller's context when there is one, otherwise creates a WinForms context;
        // installing it makes _sync.Post and Progress callbacks target this thread.
        _sync = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(_sync);

        // Disabled items serve as read-only labels for the status and the version.
        _statusItem = new ToolStripMenuItem { Enabled = false };
        // Captions start empty and are filled by ApplyText, so every caption comes from the
        // current language in one place.
        _signInItem = new ToolStripMenuItem(string.Empty, null, (_, _) => SignIn());
        _signOutItem = new ToolStripMenuItem(string.Empty, null, (_, _) => SignOut());
        _openLogsItem = new ToolStripMenuItem(string.Empty, null, (_, _) => OpenLogs());
        _checkUpdatesItem = new ToolStripMenuItem(string.Empty, null, (_, _) => CheckForUpdates());
        _quitItem = new ToolStripMenuItem(string.Empty, null, (_, _) => Quit());
        _versionItem = new ToolStripMenuItem { Enabled = false };
        _languageMenuItem = new ToolStripMenuItem();
        foreach (var text in UiText.All)
        {
            var language = text.Language;
            // Each language is labelled in its own language, so it stays recognisable whatever the
            // current language is; a click switches to that language.
            var item = new ToolStripMenuItem(text.NativeLanguageName, null, (_, _) => ChangeLanguage(language));
            _languageItems.Add(language, item);
            _languageMenuItem.DropDownItems.Add(item);
        }

        _menu = new ContextMenuStrip();
        _menu.Items.Add(_statusItem);
        _menu.Items.Add(_versionItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_signInItem);
        _menu.Items.Add(_signOutItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_openLogsItem);
        if (!string.IsNullOrWhiteSpace(_documentationUrl))
        {
            _usageDocumentationItem = new ToolStripMenuItem(string.Empty, null, (_, _) => OpenDocumentation());
            _menu.Items.Add(_usageDocumentationItem);
        }

        _menu.Items.Add(_checkUpdatesItem);
        _menu.Items.Add(_languageMenuItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_quitItem);
        // The sign-in state is probed again every time the menu opens, so the menu shows a current
        // state.
        _menu.Opening += (_, _) => RefreshStatus();

        (_icon, _ownsIcon) = LoadIcon();
        _notifyIcon = new NotifyIcon
        {
            Text = _productName,
            Icon = _icon,
            Visible = true,
            ContextMenuStrip = _menu
        };
        // refreshStatus is false because the status probe runs on the next line.
        ApplyText(refreshStatus: false);

        RefreshStatus();
        // First launch after an apply or an install: confirm it once with a balloon, posted to the UI thread.
        if (UpdateNotice.TryConsumeAppliedVersion(out var appliedVersion))
            _sync.Post(_ => ShowUpdateAppliedBalloon(appliedVersion), null);
        else if (UpdateNotice.TryConsumeInstalled())
        {
            logger.LogInformation("First start after install; showing the installed confirmation.");
            _sync.Post(_ => _notifyIcon.ShowBalloonTip(
                    6000,
                    _productName,
                    _text.InstalledBalloon,
                    ToolTipIcon.Info),
                null);
        }

        // Not awaited: the constructor returns at once, and the result is posted back to the UI
        // thread later.
        if (_updates.IsEnabled) _ = RunStartupUpdateCheckAsync();
    }

    private void ShowUpdateAppliedBalloon(string version)
    {
        // A blank version falls back to the generic wording; "1.4.0+abc" is shown as "1.4.0".
        var formatted = string.IsNullOrWhiteSpace(version) ? null : FormatVersion(version);
        var text = formatted is null ? _text.UpdateAppliedGeneric : string.Format(_text.UpdatedToVersionFormat, formatted);
        _notifyIcon.ShowBalloonTip(4000, _productName, text, ToolTipIcon.Info);
    }

    /// The one place the tray's working language is switched: update the strings and the checkmarks, make the balloon
    /// notes follow from their next issue, and persist the choice for the next session (falling back to this session
    /// only when the settings file cannot be written)
    private void ChangeLanguage(UiLanguage language)
    {
        // Picking the active language does nothing, so it is neither saved nor reapplied.
        if (_text.Language == language)
            return;

        try
        {
            _settingsStore.SaveLanguage(language);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Saving the tray UI language failed; applying it for this session only.");
        }

        // The new string set gets the same environment tag as the initial one.
        _text = UiText.For(language).WithEnvironment(_environmentTag);
        ApplyText();
    }

    /// Update visible menu text, including any open progress dialog.
    private void ApplyText(bool refreshStatus = true)
    {
        // The status caption is filled with the connector's provider id; RefreshStatus then
        // overwrites it with the sign-in state.
        _statusItem.Text = string.Format(_text.ProductStatus, ConnectorConstants.ProviderId);
        _signInItem.Text = _text.SignInMenu;
        _signOutItem.Text = _text.SignOutMenu;
        _openLogsItem.Text = _text.OpenLogsFolder;
        _checkUpdatesItem.Text = _text.CheckForUpdates;
        _quitItem.Text = _text.Quit;
        _versionItem.Text = string.Format(_text.VersionFormat, FormatVersion(ConnectorVersion.Current));
        _languageMenuItem.Text = _text.LanguageMenu;
        if (_usageDocumentationItem is not null)
            _usageDocumentationItem.Text = _text.UsageDocumentation;
        // An open progress dialog is relabelled too, so a switch made during a download also shows
        // there.
        _progressForm?.ApplyText(_text);
        foreach (var (language, item) in _languageItems)
        {
            // Each caption comes from its own language's string set, independent of _text; only
            // the active language is checked.
            item.Text = UiText.For(language).NativeLanguageName;
            item.Checked = language == _text.Language;
        }

        if (refreshStatus)
            RefreshStatus();
    }

    /// May be called from any thread; the tray is hidden and its message loop exited on the UI thread.
    public void ShutDown() => _sync.Post(
        _ =>
        {
            // The icon is hidden before the loop exits, so it is removed while the UI thread can
            // still process that change.
            _notifyIcon.Visible = false;
            ExitThread();
        },
        null);

    private void RefreshStatus()
    {
        // While a command runs, the status line shows its busy label and the states set by
        // BeginBusy must stay, so the probe is skipped.
        if (_busy) return;

        // Re-enables the item that BeginBusy disabled; this is the first refresh after the busy
        // flag is cleared.
        _checkUpdatesItem.Enabled = true;

        bool signedIn;
        try
        {
            // Waits synchronously on the UI thread; Task.Run starts the probe off the UI context,
            // so its continuations do not need the UI thread that is waiting for them.
            signedIn = Task.Run(() => _adapter.GetAuthStatusAsync()).GetAwaiter().GetResult().Authenticated;
        }
        catch (Exception ex)
        {
            // Any probe failure shows the status as unavailable: sign-in stays offered when login
            // is supported, and sign-out is disabled.
            _logger.LogDebug(ex, "Tray status probe failed.");
            _statusItem.Text = _text.StatusUnavailable;
            _notifyIcon.Text = _text.StatusUnavailable;
            _signInItem.Enabled = _login is not null;
            _signOutItem.Enabled = false;
            return;
        }

        _statusItem.Text = signedIn ? _text.SignedIn : _text.SignedOut;
        _notifyIcon.Text = signedIn ? _text.TooltipSignedIn : _text.TooltipSignedOut;
        // Only the action that changes the current state is enabled, and neither is enabled when
        // login is unsupported.
        _signInItem.Enabled = _login is not null && !signedIn;
        _signOutItem.Enabled = _login is not null && signedIn;
    }

    private void SignIn()
    {
        // Ignored while another command runs; BeginBusy also disables the item.
        if (_busy) return;

        BeginBusy(_text.SigningIn);
        // The null-forgiving access relies on the item being enabled only when _login is set.
        _ = RunAuthAsync(_login!.LoginAsync, expectAuthenticated: true, _text.SignInOperation);
    }

    private void SignOut()
    {
        if (_busy) return;

        BeginBusy(_text.SigningOut);
        _ = RunAuthAsync(_login!.LogoutAsync, expectAuthenticated: false, _text.SignOutOperation);
    }

    /// <summary>
    /// expectAuthenticated is the state that counts as success; label names the operation in the
    /// result messages.
    /// </summary>
    private async Task RunAuthAsync(Func<CancellationToken, Task<AuthStatus>> action, bool expectAuthenticated, string label)
    {
        try
        {
            // Run the action on a thread-pool thread so the tray stays responsive.
            var status = await Task.Run(() => action(_lifetime.ApplicationStopping));

            // A call that completes but leaves the wrong state, for example a sign-in returning
            // Authenticated false, gives a warning balloon rather than an error.
            var succeeded = status.Authenticated == expectAuthenticated;
            var message = succeeded
                ? expectAuthenticated ? _text.SignedInBalloon : _text.SignedOutBalloon
                : string.Format(_text.AuthDidNotCompleteFormat, label);
            // Finish touches controls and clears _busy, so it is queued on the UI thread through
            // Post.
            Post(() => Finish(message, succeeded ? ToolTipIcon.Info : ToolTipIcon.Warning));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Label} from the tray failed.", label);
            // Any exception from the action, including cancellation when the host stops, gives an
            // error balloon that quotes its message.
            Post(() => Finish(string.Format(_text.AuthFailedFormat, label, ex.Message), ToolTipIcon.Error));
        }
    }

    private void CheckForUpdates()
    {
        if (_busy) return;

        // Without update configuration no busy state is entered; an information dialog is shown
        // directly.
        if (!_updates.IsEnabled)
        {
            ShowResultDialog(_text.UpdatesNotConfigured, MessageBoxIcon.Information);
            return;
        }

        BeginBusy(_text.CheckingForUpdates);
        _ = RunUpdateCheckAsync();
    }

    private async Task RunUpdateCheckAsync()
    {
        try
        {
            var result = await Task.Run(() => _updates.CheckAsync(_lifetime.ApplicationStopping));
            Post(() => HandleCheckResult(result));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Checking for updates from the tray failed.");
            Post(() => FinishWithDialog(string.Format(_text.UpdateCheckFailedFormat, ex.Message), MessageBoxIcon.Error));
        }
    }

    private void HandleCheckResult(UpdateCheckResult result)
    {
        // Any outcome other than up to date or available is reported with the not-configured
        // message.
        switch (result.Outcome)
        {
            case UpdateCheckOutcome.UpToDate:
                FinishWithDialog(
                    string.Format(_text.LatestVersionFormat, FormatVersion(ConnectorVersion.Current)), MessageBoxIcon.Information);
                break;

            case UpdateCheckOutcome.UpdateAvailable:
                // A download only happens on this explicit prompt's "Yes"; "No" changes nothing.
                PromptDownload(result.TargetVersion ?? _text.LatestVersionName);
                break;

            default:
                FinishWithDialog(_text.UpdatesNotConfigured, MessageBoxIcon.Information);
                break;
        }
    }

    /// Startup check: silent unless an update is actually available; discovery failures only touch the local log.
    private async Task RunStartupUpdateCheckAsync()
    {
        try
        {
            var result = await Task.Run(() => _updates.CheckAsync(_lifetime.ApplicationStopping));
            Post(() => HandleStartupCheckResult(result));
        }
        catch (Exception ex)
        {
            // Logged at debug level only; _busy was never set, so there is nothing to reset.
            _logger.LogDebug(ex, "The launch update check failed; the tray stays available.");
        }
    }

    private void HandleStartupCheckResult(UpdateCheckResult result)
    {
        // Only an available update interrupts the user, and never while another command is running
        if (result.Outcome != UpdateCheckOutcome.UpdateAvailable || _busy) return;

        // Marks busy before the modal prompt, so other commands and the status probe wait until
        // Finish or FinishWithDialog runs.
        BeginBusy(_text.UpdateAvailable);
        PromptDownload(result.TargetVersion ?? _text.LatestVersionName);
    }

    /// Shows the prompt, then (only on "Yes") downloads and applies behind a dedicated progress dialog so the work stays
    /// visible; a "No" changes nothing.
    private void PromptDownload(string version)
    {
        // Modal prompt on the UI thread; both callers have already set _busy.
        var choice = MessageBox.Show(
            string.Format(_text.UpdatePromptFormat, version),
            _environmentTag is null ? _text.UpdateAvailable : $"{_text.UpdateAvailable} {_environmentTag}",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (choice != DialogResult.Yes)
        {
            // Declining clears the busy state and confirms it with an info balloon.
            Finish(_text.UpdateCanceled, ToolTipIcon.Info);
            return;
        }

        _statusItem.Text = _text.DownloadingUpdate;
        _progressForm = new UpdateProgressForm(version, _text);
        _progressForm.Show();
        // Not awaited; the progress form stays open until RunUpdateAsync closes it or the install
        // ends the process.
        _ = RunUpdateAsync(version);
    }

    /// Downloads and stages the update behind the progress dialog (%), then applies it. On failure the dialog is closed
    /// and the reason is shown in a message box.
    private async Task RunUpdateAsync(string version)
    {
        try
        {
            // Progress<int> captures the UI context at creation, so percentages reach the dialog
            // on the UI thread; the ?. skips them once CloseProgress has cleared the form.
            var percent = new Progress<int>(p => _progressForm?.SetPercent(p));
            var result = await Task.Run(() => _updates.StageFoundAsync(_lifetime.ApplicationStopping, percent));
            if (result.Outcome != UpdateCheckOutcome.ReadyToApply)
            {
                // The target disappeared meanwhile; nothing was applied, so there is nothing to restart into
                CloseProgress();
                FinishWithDialog(_text.UpdateNoLongerAvailable, MessageBoxIcon.Information);
                return;
            }

            // 100% is only half the story: installing stops the process, so say it before the handover
            _progressForm?.SetInstalling(_text);
            // A short pause gives the dialog time to paint the installing text before ApplyStaged
            // runs.
            await Task.Delay(TimeSpan.FromMilliseconds(300));
            _updates.ApplyStaged();
            // Normally never returns — the install stops the process; on a no-op nothing was applied, so the tray is freed
            CloseProgress();
            FinishWithDialog(_text.UpdateNoLongerAvailable, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Every failure path closes the dialog before the message box, so the message box does
            // not appear alongside a stale progress window.
            _logger.LogError(ex, "Downloading or installing the update from the tray failed.");
            CloseProgress();
            FinishWithDialog(string.Format(_text.UpdateFailedFormat, ex.Message), MessageBoxIcon.Error);
        }
    }

    private void CloseProgress()
    {
        // The form is closed and disposed, then the field is cleared, so later progress callbacks
        // and ApplyText find no form to touch.
        _progressForm?.ForceClose();
        _progressForm?.Dispose();
        _progressForm = null;
    }

    private void BeginBusy(string label)
    {
        // Disables every command that starts work; Quit and the language menu stay usable.
        _busy = true;
        _statusItem.Text = label;
        _signInItem.Enabled = false;
        _signOutItem.Enabled = false;
        _checkUpdatesItem.Enabled = false;
    }

    private void Finish(string balloon, ToolTipIcon icon)
    {
        // The flag is cleared before RefreshStatus, which returns early while busy.
        _busy = false;
        RefreshStatus();
        _notifyIcon.ShowBalloonTip(3000, _productName, balloon, icon);
    }

    private void FinishWithDialog(string message, MessageBoxIcon icon)
    {
        // Same order as Finish: clear the flag, refresh the status, then show the modal result
        // dialog.
        _busy = false;
        RefreshStatus();
        ShowResultDialog(message, icon);
    }

    private void ShowResultDialog(string message, MessageBoxIcon icon) =>
        MessageBox.Show(message, _productName, MessageBoxButtons.OK, icon);

    private void OpenLogs()
    {
        try
        {
            var dir = ConnectorPaths.DefaultLogDirectory();
            // Created first so the folder opens even before any log file has been written.
            Directory.CreateDirectory(dir);
            // With UseShellExecute the shell opens the folder in its file browser instead of
            // trying to run it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Opening the logs folder from the tray failed.");
        }
    }

    private void OpenDocumentation()
    {
        // The menu item exists only when a URL is set; this check makes the call do nothing
        // otherwise.
        if (string.IsNullOrWhiteSpace(_documentationUrl)) return;

        try
        {
            // The shell opens the URL with its default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_documentationUrl)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Opening the usage documentation from the tray failed.");
        }
    }

    /// <summary>
    /// Asks the host to stop rather than tearing the tray down directly.
    /// </summary>
    private void Quit() =>
        _lifetime.StopApplication();

    /// The user strings show the release without the build metadata after '+'.
    private static string FormatVersion(string version)
    {
        // "2.1.0+build.7" gives "2.1.0"; without a '+' the string is returned unchanged.
        var plus = version.IndexOf('+');
        return plus < 0 ? version : version[..plus];
    }

    /// Continuations requested from background threads run through the UI synchronization context.
    /// Exceptions are logged rather than thrown onto the host thread pool.
    private void Post(Action action)
    {
        try
        {
            // Nothing awaits the posted callback, so exceptions from the action are caught and
            // logged inside it.
            _sync.Post(_ =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "A queued tray UI update failed.");
                }
            }, null);
        }
        catch (Exception ex)
        {
            // Posting only fails once the message loop is already gone (the tray is shutting down)
            _logger.LogDebug(ex, "Posting to the tray UI thread failed; it is shutting down.");
        }
    }

    /// The embedded icon at the small system size, else the executable's icon, else the generic application icon.
    private (Icon Icon, bool Owned) LoadIcon()
    {
        // 1. The connector's own embedded icon, scaled to the small system size.
        try
        {
            // Searches the assembly that holds TrayIconService and matches the resource by
            // file-name suffix, ignoring case, so the namespace prefix of the manifest name does
            // not matter.
            var assembly = typeof(TrayIconService).Assembly;
            var resource = Array.Find(
                assembly.GetManifestResourceNames(),
                n => n.EndsWith("dortania-datalink.ico", StringComparison.OrdinalIgnoreCase));
            if (resource is not null)
            {
                using var stream = assembly.GetManifestResourceStream(resource);
                if (stream is not null)
                {
                    using var source = new Icon(stream);
                    // The source icon is disposed here; the resized copy is owned by this class
                    // and released in Dispose.
                    return (new Icon(source, SystemInformation.SmallIconSize), true);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Embedded tray icon unavailable; falling back to the exe icon.");
        }

        // 2. Otherwise reuse the connector executable's own icon, if it has one.
        try
        {
            // When ProcessPath is null or empty this step is skipped and the generic icon is used.
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                var extracted = Icon.ExtractAssociatedIcon(exe);
                if (extracted is not null)
                    return (extracted, true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Falling back to the default tray icon.");
        }

        // 3. Otherwise the generic application icon.
        return (SystemIcons.Application, false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the progress dialog, the tray icon and the menu, but the icon only when
            // LoadIcon created it.
            _progressForm?.Dispose();
            _notifyIcon.Dispose();
            _menu.Dispose();
            if (_ownsIcon)
                _icon.Dispose();
        }

        base.Dispose(disposing);
    }
}
