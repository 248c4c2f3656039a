/*
 * Shows a fixed, always-on-top dialog with a status label and a 0–100 bar while an update
 * downloads, then switches to a marquee once installing begins. The caller reports percentages,
 * switches to the installing state, may re-apply localized text, and finishes with ForceClose.
 * Until then other close attempts are cancelled, except application exit and Windows shutdown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DesktopDataLink.Host.Localization;

namespace DesktopDataLink.Host;

internal sealed class UpdateProgressForm : Form
{
    private readonly Label _status;
    private readonly ProgressBar _bar;
    private readonly string _version;
    private bool _allowClose;

    public UpdateProgressForm(string version, UiText text)
    {
        _version = version;

        Text = text.ProgressTitle;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ClientSize = new Size(400, 116);

        _status = new Label
        {
            AutoSize = false,
            Location = new Point(18, 18),
            Size = new Size(364, 40),
            Text = string.Format(text.DownloadingVersionFormat, version),
        };

        _bar = new ProgressBar
        {
            Location = new Point(18, 64),
            Size = new Size(364, 24),
            Minimum = 0,
            Maximum = 100,
            Style = ProgressBarStyle.Continuous,
        };

        Controls.Add(_status);
        Controls.Add(_bar);
    }

    public void SetPercent(int percent)
    {
        _bar.Style = ProgressBarStyle.Continuous;
        // Clamping keeps a report such as 105 or -1 from making ProgressBar.Value throw.
        _bar.Value = Math.Clamp(percent, 0, 100);
    }

    public void SetInstalling(UiText text)
    {
        _status.Text = text.InstallingUpdateRestarting;
        _bar.Style = ProgressBarStyle.Marquee;
        _bar.MarqueeAnimationSpeed = 30;
        // Repaints at once rather than waiting for the next paint message.
        Refresh();
    }

    public void ApplyText(UiText text)
    {
        Text = text.ProgressTitle;
        // The bar style records which phase is showing, so a language change keeps the current
        // message.
        if (_bar.Style != ProgressBarStyle.Marquee)
            _status.Text = string.Format(text.DownloadingVersionFormat, _version);
        else
            _status.Text = text.InstallingUpdateRestarting;
    }

    public void ForceClose()
    {
        _allowClose = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Without the ForceClose flag, close attempts are cancelled, but application exit and
        // Windows shutdown pass so they are never blocked.
        if (!_allowClose &&
            e.CloseReason is not CloseReason.ApplicationExitCall and not CloseReason.WindowsShutDown)
        {
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }
}
