/*
 * Starts the tray client and keeps it running in the notification area until Exit is chosen. Every
 * 5 seconds TrayContext sends a "status" request over the local pipe and passes the reply to the
 * icon's tooltip and to any open MainWindow. OpenAsync uses that same status reply to pick the
 * window to show: a setup window when nothing is configured, a password dialog when an application
 * password is required, and otherwise an unlock with an empty password. Only one MainWindow exists
 * at a time, and a later open request just activates it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenmeTro.Core;

namespace ZenmeTro.Tray;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Running a context instead of a form keeps the message loop alive with no window open; it
        // returns only after ExitThread.
        Application.Run(new TrayContext());
    }
}

/// <summary>
/// Keeps the client in the notification area until Exit. The window opens once at start and again
/// from the icon, and a timer passes the service's status to the icon and the open window.
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon icon = new() { Icon = Theme.Logo(), Text = "DDNS.rip", Visible = true, ContextMenuStrip = new() };
    /// <summary>
    /// This resolves to the Windows Forms timer, so Tick runs on the UI thread and RefreshAsync can
    /// update the icon and window directly.
    /// </summary>
    private readonly Timer timer = new() { Interval = 5000 };
    private MainWindow? window;
    /// <summary>
    /// Set while OpenAsync is awaiting, so a double-click during that wait does not start a second
    /// window or dialog.
    /// </summary>
    private bool opening;

    public TrayContext()
    {
        icon.ContextMenuStrip.Items.Add("Open", null, async (_, _) => await OpenAsync());
        // Hiding the icon before ExitThread keeps it from staying in the notification area after
        // the process ends.
        icon.ContextMenuStrip.Items.Add("Exit", null, (_, _) => { window?.Close(); icon.Visible = false; ExitThread(); });
        icon.DoubleClick += async (_, _) => await OpenAsync();
        timer.Tick += async (_, _) => await RefreshAsync();
        timer.Start();
        _ = OpenAsync();
    }

    private async Task<RpcReply> RefreshAsync()
    {
        var reply = await LocalPipeClient.SendAsync(new() { Operation = "status" });
        // A reply without a status gets a placeholder carrying the error, so the tooltip and
        // window still show something.
        reply.Status ??= new() { State = "Service unavailable", Message = reply.Error };
        icon.Text = "DDNS.rip: " + reply.Status.State;
        window?.ShowStatus(reply.Status);
        return reply;
    }

    private async Task OpenAsync()
    {
        // A window that is already open is brought forward instead of being opened a second time.
        if (window is not null) { window.Activate(); return; }
        if (opening) return;
        opening = true;
        try
        {
            var reply = await RefreshAsync();
            if (!reply.Configured) window = new MainWindow(new ClientConfig(), null, true);
            else if (reply.ApplicationPasswordRequired)
            {
                using var dialog = new PasswordDialog(create: false);
                // If the dialog is cancelled, no window is created, and the finally block still
                // clears opening.
                if (dialog.ShowDialog() != DialogResult.OK) return;
                window = new MainWindow(dialog.Config!, dialog.Token, false, dialog.SavedPasswordLength, dialog.ApplicationPasswordRequired);
            }
            else
            {
                // With the application password off, the engine accepts an empty one.
                var unlock = await LocalPipeClient.SendAsync(new() { Operation = "unlock", Password = "" });
                if (!unlock.Ok) { MessageBox.Show(unlock.Error, "DDNS.rip"); return; }
                window = new MainWindow(unlock.Config!, unlock.Token, false, unlock.SavedPasswordLength, unlock.ApplicationPasswordRequired);
            }
            // Clearing the field lets the next Open build a fresh window.
            window.FormClosed += (_, _) => window = null;
            window.Show();
            // Shows the status already fetched, so the window does not wait for the next timer
            // tick.
            window.ShowStatus(reply.Status);
        }
        finally { opening = false; }
    }
}
