/*
 * Builds the tray application's settings window and its password dialog. MainWindow lays out
 * connection fields and live status. It sends each change through LocalPipeClient.SendAsync as a
 * request that carries the session token, and the reply's Ok flag decides whether the form takes
 * the returned data or shows the reply's Error text. ShowStatus is called from outside with a
 * ClientStatus to refresh the status panel. PasswordDialog either collects a new password for its
 * caller to send, or sends an "unlock" request itself and exposes the reply through its
 * properties. Both windows shrink to the screen's working area on load.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenmeTro.Core;

namespace ZenmeTro.Tray;

internal sealed class MainWindow : Form
{
    /// <summary>
    /// Session token sent with every request from this window; replaced by setup and
    /// password-change replies, and taken and nulled when the window closes so it can be sent with
    /// "lock".
    /// </summary>
    private string? token;
    /// <summary>
    /// True during first-time setup; it decides whether confirm validates locally, whether it sends
    /// "setup" or "save", and whether pause, change and update checks are enabled.
    /// </summary>
    private bool setup;
    /// <summary>
    /// Copied from the last ClientStatus passed to ShowStatus; the pause button sends "resume" when
    /// this is true and "pause" otherwise.
    /// </summary>
    private bool paused;
    private readonly TextBox hostname = new(), username = new(), server = new();
    private readonly SavedPasswordBox password = new();
    private readonly NumericUpDown interval = new();
    private readonly Label state = Theme.Label("Connecting", 17, true), message = Theme.Label("", 10), details = Theme.Label("", 10), error = Theme.Label("", 10), dot = Theme.Label("●", 22, true);
    private readonly Button confirm = Theme.Button("✓ Save and Confirm", true), pause = Theme.Button("Ⅱ Pause DDNS updating"), checkUpdates = Theme.Button("Check for Updates"), close = Theme.Button("Lock and Close");
    private readonly Label notice = Theme.Label("", 9);
    /// <summary>
    /// 5 * 60 * 1000 = 300,000 ms; a tick closes the window, which sends "lock". It only runs when
    /// ApplyPasswordProtection is given true outside setup.
    /// </summary>
    private readonly System.Windows.Forms.Timer lockTimer = new() { Interval = 5 * 60 * 1000 };

    public MainWindow(ClientConfig config, string? sessionToken, bool firstSetup, int savedPasswordLength = 0, bool applicationPasswordRequired = true)
    {
        // Paired with ResumeLayout(true) at the end of the constructor so the whole tree is laid
        // out once.
        SuspendLayout();
        AutoScaleDimensions = new(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
        token = sessionToken; setup = firstSetup;
        Text = "DDNS.rip Dynamic Update Client"; Icon = Theme.Logo();
        Font = new("Segoe UI", 10); StartPosition = FormStartPosition.CenterScreen; ClientSize = new(980, 640);
        MinimumSize = new(820, 520);
        BackColor = Color.FromArgb(244, 247, 250);

        // Rows, top to bottom: header, scrolling body that takes the remaining height, button row,
        // lock notice.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.AutoSize));
        Controls.Add(root);

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, RowCount = 1, BackColor = Theme.Navy, Padding = new(20, 12, 20, 12), Margin = Padding.Empty };
        header.ColumnStyles.Add(new(SizeType.AutoSize));
        header.ColumnStyles.Add(new(SizeType.Percent, 100));
        header.ColumnStyles.Add(new(SizeType.AutoSize));
        var logo = new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Size = new(40,40), Anchor = AnchorStyles.Left, Margin = new(0,0,14,0) };
        var title = Theme.Label("DDNS.rip", 22, true); title.ForeColor = Color.White;
        var subtitle = Theme.Label("DYNAMIC UPDATE CLIENT", 9); subtitle.ForeColor = Color.FromArgb(126,218,185);
        var titlePanel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill, Margin = Padding.Empty }; titlePanel.Controls.Add(title); titlePanel.Controls.Add(subtitle);
        // Disabled during setup; the setup reply handler enables it once a token exists.
        checkUpdates.Anchor = AnchorStyles.Right; checkUpdates.Margin = Padding.Empty; checkUpdates.Enabled = !setup;
        header.Controls.Add(logo, 0, 0); header.Controls.Add(titlePanel, 1, 0); header.Controls.Add(checkUpdates, 2, 0);
        root.Controls.Add(header, 0, 0);
        // The lambda reads the token field when clicked, so a token obtained during setup is used
        // without re-wiring.
        checkUpdates.Click += (s, e) => { using var dialog = new UpdateDialog(token); dialog.ShowDialog(this); };

        // Connection settings sit on the left and live status on the right.
        // The body scrolls rather than clipping fields or controls.
        var scrollable = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(20,16,20,8), Margin = Padding.Empty, TabIndex = 0 };
        // Docked top and auto-sized rather than filled, so when the body is taller than the
        // viewport the scrolling panel shows a scrollbar.
        var body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        body.ColumnStyles.Add(new(SizeType.Percent, 57)); body.ColumnStyles.Add(new(SizeType.Percent, 43));
        scrollable.Controls.Add(body);
        root.Controls.Add(scrollable, 0, 1);

        var settings = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, BackColor = Color.White, Padding = new(16), Margin = new(0,0,16,0) };
        settings.ColumnStyles.Add(new(SizeType.Percent, 100));
        body.Controls.Add(settings, 0, 0);
        settings.Controls.Add(Theme.Label(setup ? "Connect your hostname" : "Connection settings", 13, true));
        AddField(settings, "DDNS.rip hostname", hostname); AddField(settings, "DDNS username", username); AddField(settings, "DDNS password", password);
        // The saved password text is never put in the box; only its length is passed to
        // ShowSavedPassword.
        hostname.Text = config.Hostname; username.Text = config.Username; password.ShowSavedPassword(savedPasswordLength);
        AddField(settings, "Server address", server); server.Text = config.Server;
        // Minimum and Maximum are set before Value because NumericUpDown throws
        // ArgumentOutOfRangeException when Value falls outside its range, as a configured interval
        // outside 30–3,600 would.
        interval.Minimum = 30; interval.Maximum = 3_600; interval.Value = config.IntervalSeconds; interval.Increment = 30; interval.Width = 90;
        settings.Controls.Add(Theme.Label("Check-in interval (seconds, 30–3,600)", 10)); settings.Controls.Add(interval);
        error.ForeColor = Color.Firebrick; error.Margin = new(0,8,0,0); settings.Controls.Add(error);
        // Docking every child to the top makes labels and fields stretch across the card's single
        // column.
        foreach (Control child in settings.Controls) child.Dock = DockStyle.Top;

        var status = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, BackColor = Theme.Mint, Padding = new(16), Margin = Padding.Empty };
        status.ColumnStyles.Add(new(SizeType.Percent, 100));
        body.Controls.Add(status, 1, 0);
        var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = Padding.Empty };
        top.ColumnStyles.Add(new(SizeType.AutoSize)); top.ColumnStyles.Add(new(SizeType.Percent, 100));
        dot.Margin = new(0,0,8,0); state.Anchor = AnchorStyles.Left; top.Controls.Add(dot,0,0); top.Controls.Add(state,1,0);
        status.Controls.Add(top);
        message.Margin = new(0,8,0,16); status.Controls.Add(message);
        details.Font = new("Segoe UI", 9); details.Margin = new(0,0,0,16); status.Controls.Add(details);
        notice.Margin = new(0,4,0,12); status.Controls.Add(notice);
        var version = Theme.Label($"Version {Product.Version} · Encrypted HTTPS connection", 9); version.ForeColor = Color.SlateGray;
        status.Controls.Add(version);
        foreach (Control child in status.Controls) child.Dock = DockStyle.Top;

        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new(20,10,12,10), Margin = Padding.Empty, TabIndex = 1 };
        var change = Theme.Button("Change application password");
        foreach (var button in new[] { confirm, pause, change, close }) { button.Margin = new(0,0,8,6); row.Controls.Add(button); }
        root.Controls.Add(row, 0, 2);
        // Password changes and pausing need a session, so both stay disabled until setup succeeds.
        change.Enabled = !setup; pause.Enabled = !setup;
        var lockNotice = Theme.Label("Closing the application will not stop DDNS updating. The service stays running, and the application is available in the system tray.", 9);
        lockNotice.Dock = DockStyle.Fill; lockNotice.BackColor = Theme.Mint; lockNotice.Padding = new(20, 10, 20, 10); lockNotice.Margin = Padding.Empty;
        root.Controls.Add(lockNotice, 0, 3);

        confirm.Click += async (_, _) => {
            string? newPassword = null;
            // Password comes from ReplacementPassword rather than the box's visible text, so the
            // saved-password placeholder is not sent as a password.
            var candidate = new ClientConfig { Hostname = hostname.Text, Username = username.Text, Password = password.ReplacementPassword, Server = server.Text, IntervalSeconds = (int)interval.Value };
            // Only setup validates locally; in save mode a bad value comes back as the reply's
            // Error and is shown in the same label.
            if (setup)
            {
                try { candidate.Validate(); }
                catch (ArgumentException ex) { error.Text = ex.Message; return; }
            }
            // Setup also needs an application password; cancelling the dialog stops here before
            // anything is sent.
            if (setup) {
                using var dialog = new PasswordDialog(create: true);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                newPassword = dialog.NewPassword;
            }
            await Busy(async () => {
                // The same request shape serves both modes; NewPassword stays null on a plain
                // save.
                RpcReply result = await LocalPipeClient.SendAsync(new() { Operation = setup ? "setup" : "save", Token = token, Config = candidate, NewPassword = newPassword });
                if (!result.Ok) { error.Text = result.Error; return; }
                // After a successful setup the window switches to normal mode: it keeps the new
                // token, leaves setup and enables the controls that need a session.
                if (setup) {
                    token = result.Token;
                    setup = false;
                    // Called after setup is cleared, because ApplyPasswordProtection only starts
                    // the lock timer outside setup.
                    ApplyPasswordProtection(true);
                    change.Enabled = true;
                    checkUpdates.Enabled = true;
                }
                // Fields are refilled from the configuration the service returned; Config is
                // dereferenced without a null check once Ok is true.
                password.ShowSavedPassword(result.SavedPasswordLength); hostname.Text = result.Config!.Hostname; username.Text = result.Config.Username; server.Text = result.Config.Server;
                state.Text = result.Config.Paused ? "Paused" : "Syncing";
                message.Text = result.Config.Paused ? "Settings saved. Resume DDNS updating to check in." : "Settings saved. Confirming your WAN address and DNS…";
                error.Text = "";
            });
        };
        // The choice comes from the last ShowStatus, not from this reply, so the button label only
        // flips on the next status refresh.
        pause.Click += async (_, _) => await SendAction(paused ? "resume" : "pause");
        change.Click += async (_, _) => {
            // allowRemoval lets two blank fields through, which the service receives as an empty
            // NewPassword.
            using var dialog = new PasswordDialog(create: true, allowRemoval: true);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            await Busy(async () => {
                var result = await LocalPipeClient.SendAsync(new() { Operation = "change-password", Token = token, NewPassword = dialog.NewPassword });
                if (!result.Ok) { error.Text = result.Error; return; }
                token = result.Token;
                // The reply's flag, not the dialog input, decides whether the lock timer runs and
                // which texts appear.
                ApplyPasswordProtection(result.ApplicationPasswordRequired);
                error.Text = result.ApplicationPasswordRequired ? "Application password changed." : "Application password removed.";
            });
        };
        close.Click += (_, _) => Close();
        // A timeout takes the same path as the Close button, so the FormClosed handler below also
        // runs for it.
        lockTimer.Tick += (_, _) => Close();
        // Applied after all handlers are wired; in setup mode this only sets texts, since the
        // timer needs setup to be false.
        ApplyPasswordProtection(applicationPasswordRequired);
        // On close the timer is stopped, the password box is cleared, and the token is copied and
        // nulled before the await so nothing in this window reuses it; the "lock" reply is
        // ignored.
        FormClosed += async (_, _) => {
            lockTimer.Stop();
            lockTimer.Dispose();
            password.Clear();
            string? sessionToken = token; token = null;
            if (sessionToken is not null) await LocalPipeClient.SendAsync(new() { Operation = "lock", Token = sessionToken });
        };
        ResumeLayout(true);
    }

    /// <summary>
    /// Stopping first means each call restarts the five-minute count rather than leaving an earlier
    /// start running.
    /// </summary>
    private void ApplyPasswordProtection(bool required)
    {
        lockTimer.Stop();
        if (required && !setup) lockTimer.Start();
        close.Text = required ? "Lock and Close" : "Close";
        notice.Text = required
            ? "The window locks after 5 minutes. Forgotten application password? Uninstall and reinstall to reset, then enter your DDNS credentials. No dashboard approval is needed."
            : "Application password is off. Anyone using this PC can open and change DDNS.rip settings. Use Change application password to set one again.";
    }

    /// <summary>
    /// Keeps the window on small screens: with a working area 800 pixels wide, the minimum width
    /// 820 drops to 800 first and then the width drops to 800. The order matters because Size
    /// cannot go below MinimumSize.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var work = Screen.FromControl(this).WorkingArea;
        MinimumSize = new(Math.Min(MinimumSize.Width, work.Width),
            Math.Min(MinimumSize.Height, work.Height));
        Size = new(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
    }

    /// <summary>
    /// Adds a caption and a field to the card; every field is capped at 256 characters.
    /// </summary>
    private static void AddField(TableLayoutPanel body, string label, TextBox field)
    {
        body.Controls.Add(Theme.Label(label, 10));
        field.Dock = DockStyle.Top; field.Margin = new(0,0,0,8); field.MaxLength = 256; body.Controls.Add(field);
    }

    /// <summary>
    /// Disables the action buttons while the work runs. The finally block re-enables them only if
    /// the window still exists, and re-enables pause and update checks only outside setup, since
    /// setup may have ended during the action.
    /// </summary>
    private async Task Busy(Func<Task> action)
    {
        confirm.Enabled = false; pause.Enabled = false; checkUpdates.Enabled = false;
        try { await action(); } finally { if (!IsDisposed) { confirm.Enabled = true; pause.Enabled = !setup; checkUpdates.Enabled = !setup; } }
    }
    /// <summary>
    /// On success the error label is cleared; on failure it shows the reply's Error.
    /// </summary>
    private async Task SendAction(string operation)
    {
        await Busy(async () => { var result = await LocalPipeClient.SendAsync(new RpcRequest { Operation = operation, Token = token }); error.Text = result.Ok ? "" : result.Error; });
    }
    /// <summary>
    /// Ignores a null status and calls that arrive after the window is disposed.
    /// </summary>
    public void ShowStatus(ClientStatus? status)
    {
        if (IsDisposed || status is null) return;
        state.Text = status.State;
        // During setup, while the service reports no configuration, a setup prompt replaces the
        // service's message.
        message.Text = setup && !status.Configured
            ? "Enter your hostname and DDNS credentials below."
            : status.Message;
        // The details block only shows once the service reports a configuration.
        paused = status.Paused; details.Visible = status.Configured;
        pause.Text = paused ? "▶ Resume DDNS updating" : "Ⅱ Pause DDNS updating";
        // "Operational" gives green. "Needs attention", "Name collision", or a state containing
        // "error" or "unavailable" (case-sensitive) gives red. Anything else, such as
        // "Connecting", gives goldenrod.
        dot.ForeColor = status.State == "Operational" ? Theme.Green : status.State == "Needs attention" || status.State == "Name collision" || status.State.Contains("error") || status.State.Contains("unavailable") ? Color.Firebrick : Color.DarkGoldenrod;
        // A missing IP or installation ID shows a waiting text; the times go through LocalTime.
        details.Text = $"Confirmed WAN IP: {status.ConfirmedIp ?? "Waiting for confirmation"}\nLast successful check-in: {LocalTime(status.LastSuccessUtc)}\nNext check-in: {LocalTime(status.NextCheckUtc)}\nInstallation ID: {status.InstallationId ?? "Not assigned"}";
    }
    /// <summary>
    /// Parses with the current culture and prints the short date-and-time pattern; a null or
    /// unparseable value gives a dash. ToLocalTime treats a time with no zone as UTC.
    /// </summary>
    private static string LocalTime(string? value) => DateTime.TryParse(value, out DateTime time) ? time.ToLocalTime().ToString("g") : "—";
}

/// <summary>
/// Modal password form with two modes: create collects a new password for its caller, and unlock
/// checks a password with the service itself.
/// </summary>
internal sealed class PasswordDialog : Form
{
    /// <summary>
    /// Token, Config, SavedPasswordLength and ApplicationPasswordRequired are only set by a
    /// successful unlock; create mode fills only NewPassword.
    /// </summary>
    public string? Token { get; private set; }
    public ClientConfig? Config { get; private set; }
    public int SavedPasswordLength { get; private set; }
    public string? NewPassword { get; private set; }
    public bool ApplicationPasswordRequired { get; private set; } = true;
    public PasswordDialog(bool create, bool allowRemoval = false)
    {
        SuspendLayout();
        AutoScaleDimensions = new(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
        Text = create ? (allowRemoval ? "Change application password" : "Set a Local Password") : "Unlock DDNS.rip";
        Icon = Theme.Logo();
        // Create mode is taller to fit the confirmation field.
        Font = new("Segoe UI", 10); ClientSize = new(480, create ? 440 : 320);
        MinimumSize = new(360, 280); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true; MinimizeBox = false;
        BackColor = Color.White;
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(24,20,24,12), TabIndex = 0 };
        var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 0 };
        panel.ColumnStyles.Add(new(SizeType.Percent, 100));
        scroll.Controls.Add(panel);
        panel.Controls.Add(Theme.Label(create ? (allowRemoval ? "Change application password" : "Set a Local Password") : "Enter the application password", 15, true));
        var help = Theme.Label(create
            ? (allowRemoval
                ? "Enter a new password of at least 5 characters, or leave both fields blank to remove the application password. Anyone using this PC can then open and change DDNS.rip settings."
                : "This password is required for first-time setup. Use a minimum 5 character password, and record this in the job notes. You can remove it later in Change application password.")
            : "This is the local password set during installation.", 10);
        help.Margin = new(0,4,0,16); panel.Controls.Add(help);
        panel.Controls.Add(Theme.Label("Local password", 10));
        var passwordEntry = new PasswordEntry("Local password"); panel.Controls.Add(passwordEntry);
        var password = passwordEntry.Input;
        // Always built, but only added to the form in create mode, so it is disposed explicitly
        // when the form closes.
        var confirmEntry = new PasswordEntry("Confirm password");
        var confirm = confirmEntry.Input;
        if (create) { panel.Controls.Add(Theme.Label("Confirm password", 10)); panel.Controls.Add(confirmEntry); }
        var error = Theme.Label("", 10); error.ForeColor = Color.Firebrick; error.MinimumSize = new(0, 35); panel.Controls.Add(error);
        foreach (Control child in panel.Controls) child.Dock = DockStyle.Top;
        var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new(24,12,24,16), BackColor = Theme.Mint, TabIndex = 1 };
        var ok = Theme.Button(create ? (allowRemoval ? "Save password" : "Set password") : "Unlock", true);
        var cancel = Theme.Button("Cancel"); cancel.DialogResult = DialogResult.Cancel;
        row.Controls.Add(ok); row.Controls.Add(cancel); Controls.Add(scroll); Controls.Add(row); AcceptButton = ok; CancelButton = cancel;
        ok.Click += async (_, _) => {
            ok.Enabled = false;
            try
            {
                if (create)
                {
                    // Needs five or more characters: "abc" fails, and "" passes only when
                    // allowRemoval is set, after which the confirmation must also be empty to
                    // match.
                    if (password.Text.Length < 5 && !(allowRemoval && password.Text.Length == 0)) { error.Text = "Use at least 5 characters."; scroll.ScrollControlIntoView(error); password.Focus(); return; }
                    if (password.Text != confirm.Text) { error.Text = "Passwords do not match."; scroll.ScrollControlIntoView(error); confirm.Focus(); return; }
                    // Create mode sends nothing; the caller reads NewPassword after OK.
                    NewPassword = password.Text; DialogResult = DialogResult.OK; Close(); return;
                }
                // The password is cleared as soon as the reply arrives, whether the unlock
                // succeeded or failed.
                var result = await LocalPipeClient.SendAsync(new() { Operation = "unlock", Password = password.Text });
                password.Clear();
                if (!result.Ok) { error.Text = result.Error; return; }
                Token = result.Token; Config = result.Config; SavedPasswordLength = result.SavedPasswordLength; ApplicationPasswordRequired = result.ApplicationPasswordRequired; DialogResult = DialogResult.OK; Close();
            }
            finally
            {
                // A successful unlock has already closed the form, so the button is re-enabled
                // only while the form still exists.
                if (!IsDisposed) ok.Enabled = true;
            }
        };
        // Both entries conceal their text whenever the dialog loses focus.
        Deactivate += (_, _) => { passwordEntry.Conceal(); confirmEntry.Conceal(); };
        FormClosed += (_, _) => { password.Clear(); confirm.Clear(); confirmEntry.Dispose(); };
        ResumeLayout(true);
    }

    /// <summary>
    /// Same shrink-to-screen as MainWindow.OnLoad: MinimumSize is lowered first so Size can shrink
    /// to the working area.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var work = Screen.FromControl(this).WorkingArea;
        MinimumSize = new(Math.Min(MinimumSize.Width, work.Width),
            Math.Min(MinimumSize.Height, work.Height));
        Size = new(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
    }
}
