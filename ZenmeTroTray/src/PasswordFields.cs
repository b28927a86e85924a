using System.Windows.Forms;

namespace ZenmeTro.Tray;

/// <summary>
/// Shows a masked stand-in for a stored DDNS password. ReplacementPassword stays empty until the
/// user types a new one, so a save keeps the stored password.
/// </summary>
internal sealed class SavedPasswordBox : TextBox
{
    private bool standIn;

    public SavedPasswordBox()
    {
        UseSystemPasswordChar = true;
        TextChanged += (_, _) => standIn = false;
    }

    public string ReplacementPassword => standIn ? "" : Text;

    public void ShowSavedPassword(int length)
    {
        Text = new string('*', length);
        standIn = length > 0;
    }
}

/// <summary>
/// A password field with a toggle that shows or hides what is typed.
/// </summary>
internal sealed class PasswordEntry : TableLayoutPanel
{
    private readonly CheckBox show = new() { Text = "Show", AutoSize = true, Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat };

    public TextBox Input { get; } = new() { UseSystemPasswordChar = true, Dock = DockStyle.Fill };

    public PasswordEntry(string name)
    {
        AccessibleName = name; Input.AccessibleName = name; show.AccessibleName = "Show " + name;
        AutoSize = true; ColumnCount = 2; Margin = new(0, 0, 0, 8);
        ColumnStyles.Add(new(SizeType.Percent, 100)); ColumnStyles.Add(new(SizeType.AutoSize));
        Controls.Add(Input, 0, 0); Controls.Add(show, 1, 0);
        show.CheckedChanged += (_, _) => Input.UseSystemPasswordChar = !show.Checked;
    }

    public void Conceal() => show.Checked = false;
}
