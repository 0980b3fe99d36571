/*
 * RestrictionInfo holds a ban record and derives its heading and duration text from it.
 * AccessBlockedException carries that record next to its message. RestrictionDialog shows the
 * record in a fixed-size modal window, with a single button that closes it.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace LordeLio;

public sealed class RestrictionInfo
{
    public int Id { get; set; }
    /// <summary>
    /// Only the exact value "hardware" selects the hardware-ban heading; any other kind gets the
    /// account heading.
    /// </summary>
    public string Kind { get; set; } = "account";
    public string Reason { get; set; } = "Нарушение правил сервера";
    public long? ExpiresAt { get; set; }
    public bool Permanent { get; set; }
    public string Heading => Kind == "hardware" ? "Блокировка по железу" : "Блокировка аккаунта";
    /// <summary>
    /// The lifted comparison is false for null, so a null, zero or negative ExpiresAt shows
    /// "forever". Permanent is not read here. A timestamp becomes local time with its UTC offset.
    /// </summary>
    public string Duration => ExpiresAt > 0
        ? "До " + DateTimeOffset.FromUnixTimeSeconds(ExpiresAt.Value).ToLocalTime().ToString("dd.MM.yyyy HH:mm zzz")
        : "Навсегда";
}

public sealed class AccessBlockedException : InvalidOperationException
{
    public AccessBlockedException(RestrictionInfo restriction, string message) : base(message)
    {
        Restriction = restriction;
    }
    public RestrictionInfo Restriction { get; }
}

public sealed class RestrictionDialog : Form
{
    public RestrictionDialog(RestrictionInfo restriction, LauncherSettings settings = null)
    {
        Text = "LordeLio — доступ заблокирован";
        ClientSize = new Size(620, 390);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(15, 23, 29);
        ForeColor = Color.FromArgb(230, 234, 236);
        Font = new Font("Segoe UI", 11F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Controls.Add(new Label { Text = restriction.Heading, Location = new Point(28, 23), Size = new Size(564, 40), Font = new Font("Segoe UI", 20F, FontStyle.Bold), ForeColor = Color.FromArgb(226, 184, 117) });
        Controls.Add(new Label { Text = "Срок: " + restriction.Duration, Location = new Point(30, 85), Size = new Size(560, 28) });
        Controls.Add(new Label { Text = "Причина", Location = new Point(30, 135), Size = new Size(560, 25), ForeColor = Color.FromArgb(160, 174, 181) });
        // The reason text passes through LauncherDisplayText.HideServerIp with the optional
        // settings before display, and overflow is cut with an ellipsis.
        Controls.Add(new Label { Text = LauncherDisplayText.HideServerIp(restriction.Reason, settings), Location = new Point(30, 168), Size = new Size(560, 95), AutoEllipsis = true });
        Controls.Add(new Label { Text = "Запуск игры недоступен. Бан №" + restriction.Id, Location = new Point(30, 285), Size = new Size(560, 24), ForeColor = Color.FromArgb(160, 174, 181) });
        var close = new Button { Text = "Понятно", DialogResult = DialogResult.OK, Location = new Point(440, 332), Size = new Size(150, 36), FlatStyle = FlatStyle.Flat };
        // The button is both AcceptButton and CancelButton, so Enter and Escape both close the
        // dialog with OK.
        Controls.Add(close); CancelButton = AcceptButton = close;
    }
}
