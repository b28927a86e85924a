/*
 * Checks for a newer client release and, if the user asks, downloads its installer and starts it.
 * Showing the form runs CheckAsync, which first confirms the session with the service. A newer
 * release is stored in release and makes the install button visible; clicking it runs
 * DownloadAsync on that stored release. Both steps go through Run. While a step runs, Run keeps
 * its CancellationTokenSource in work, so Cancel or closing the form can stop it. Run also turns
 * the expected download, data and cancellation failures into text in the dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenmeTro.Core;

namespace ZenmeTro.Tray;

internal sealed class UpdateDialog : Form
{
    /// <summary>
    /// The session token from the main window; it may be null and is passed unchanged to the
    /// "config" request.
    /// </summary>
    private readonly string? token;
    private readonly Label text = Theme.Label("Checking for updates…", 10);
    private readonly ProgressBar progress = new() { Visible = false };
    private readonly Button install = Theme.Button("Download and install", true), cancel = Theme.Button("Cancel");
    /// <summary>
    /// Not null only while a step is running; the Cancel button uses this to choose between
    /// cancelling the step and closing the dialog.
    /// </summary>
    private CancellationTokenSource? work;
    /// <summary>
    /// Set by CheckAsync and read by DownloadAsync. The install button becomes visible only after
    /// this has been set.
    /// </summary>
    private ClientRelease? release;

    public UpdateDialog(string? token)
    {
        this.token = token;
        Text = "Check for Updates"; Icon = Theme.Logo();
        Font = new("Segoe UI", 10); ClientSize = new(480, 220); StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; BackColor = Color.White;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(24, 20, 24, 12) };
        panel.Controls.Add(Theme.Label("Check for Updates", 15, true)); panel.Controls.Add(text); panel.Controls.Add(progress);
        text.MaximumSize = new(420, 0); text.Margin = new(0, 8, 0, 12);
        // Docking every child to the top stacks the heading, message and progress bar in the order
        // they were added.
        foreach (Control child in panel.Controls) child.Dock = DockStyle.Top;
        var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new(24, 12, 24, 16), BackColor = Theme.Mint };
        install.Visible = false;
        row.Controls.Add(install); row.Controls.Add(cancel); Controls.Add(panel); Controls.Add(row);
        // The button is disabled before the download starts and is never enabled again, so a
        // second download cannot overlap the first, including after a failure or cancel.
        install.Click += async (_, _) => { install.Enabled = false; await Run(DownloadAsync); };
        // Cancel stops a running check or download; with nothing running it closes the dialog.
        cancel.Click += (_, _) => { if (work is null) Close(); else work.Cancel(); };
        Shown += async (_, _) => await Run(CheckAsync);
        // Closing the form cancels any running step, so a download does not continue after the
        // form is gone.
        FormClosed += (_, _) => work?.Cancel();
    }

    private async Task Run(Func<CancellationToken, Task> step)
    {
        // The same source is shared through work, and the using statement disposes it when the
        // step ends; the finally block then clears work.
        using var source = work = new CancellationTokenSource();
        // Only invalid data, HTTP failures and cancellation become dialog text. Cancellation gets
        // a fixed message saying nothing was installed; any other exception propagates out of the
        // click or Shown handler.
        try { await step(source.Token); }
        catch (Exception ex) when (ex is InvalidDataException || ex is HttpRequestException || ex is OperationCanceledException) { text.Text = ex is OperationCanceledException ? "Cancelled. Nothing has been installed." : ex.Message; }
        finally { work = null; }
    }

    private async Task CheckAsync(CancellationToken cancellation)
    {
        // The session is confirmed with the service first, so only an unlocked client checks.
        var session = await LocalPipeClient.SendAsync(new() { Operation = "config", Token = token });
        // A locked or expired session shows the service's error, and the release server is not
        // contacted.
        if (!session.Ok) { text.Text = session.Error; return; }
        using var updates = new SoftwareUpdates();
        release = await updates.CheckAsync(cancellation);
        // The install button appears only when the fetched release is newer than the running
        // Product.Version.
        bool newer = SoftwareUpdates.IsNewer(release, Product.Version);
        text.Text = newer ? $"Version {release.Version} is available. This is version {Product.Version}." : $"Version {Product.Version} is up to date.";
        install.Visible = newer;
    }

    private async Task DownloadAsync(CancellationToken cancellation)
    {
        // The choice follows the operating system's bitness, not the process's: a 32-bit process
        // on 64-bit Windows still gets the x64 installer.
        bool is64 = Environment.Is64BitOperatingSystem;
        // Each download goes into a new random temp folder, so the file name taken from the URL
        // cannot collide with an existing file.
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // The file name is the last segment of the installer URL's path. For example,
        // .../downloads/Setup-2.0-x64.exe is saved as Setup-2.0-x64.exe inside the new folder.
        string path = Path.Combine(Directory.CreateDirectory(folder).FullName, Path.GetFileName(new Uri(release!.Installer(is64).Url).LocalPath));
        text.Text = $"Downloading version {release.Version}…"; progress.Visible = true;
        using var updates = new SoftwareUpdates();
        // Progress<int> is created on the UI thread and posts its callbacks there, so setting
        // progress.Value from the download is done on the right thread.
        await updates.DownloadAsync(release, is64, Product.Version, path, new Progress<int>(percent => progress.Value = percent), cancellation);
        // This is reached only if DownloadAsync completed without throwing; a failure or cancel
        // leaves the file unstarted and the dialog open.
        Process.Start(path);
        Close();
    }
}
