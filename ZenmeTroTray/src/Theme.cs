using System.Drawing;
using System.Windows.Forms;

namespace ZenmeTro.Tray;

internal static class Theme
{
    public static readonly Color Navy = Color.FromArgb(16, 37, 66), Mint = Color.FromArgb(230, 247, 240), Green = Color.FromArgb(22, 150, 90);

    public static Label Label(string text, float size, bool bold = false) => new() { Text = text, AutoSize = true, Font = new("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };

    public static Button Button(string text, bool primary = false) => new()
    {
        Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Padding = new(8, 4, 8, 4),
        BackColor = primary ? Green : Color.White, ForeColor = primary ? Color.White : Navy
    };

    /// <summary>
    /// The window and notification-area icon. The embedded file is a blank placeholder until the
    /// product art is added.
    /// </summary>
    public static Icon Logo() => new(typeof(Theme).Assembly.GetManifestResourceStream("ZenmeTro.Tray.logo.ico")!);
}
