namespace NortaNo;

/// <summary>
/// The program's own message box: dark, translated, centred on the active form, one Button per
/// answer placed directly on the dialog form with its DialogResult set.
/// </summary>
public static class Dialogs
{
    /// <summary>Runs once right before the next dialog opens, then is cleared.</summary>
    public static Action? BeforeModalAction;

    public static DialogResult Show(string text, string caption = "PELDEVIK ATTACK", MessageBoxButtons buttons = MessageBoxButtons.OK)
    {
        DialogResult[] answers = buttons switch
        {
            MessageBoxButtons.OKCancel => [DialogResult.OK, DialogResult.Cancel],
            MessageBoxButtons.YesNo => [DialogResult.Yes, DialogResult.No],
            MessageBoxButtons.YesNoCancel => [DialogResult.Yes, DialogResult.No, DialogResult.Cancel],
            MessageBoxButtons.RetryCancel => [DialogResult.Retry, DialogResult.Cancel],
            MessageBoxButtons.AbortRetryIgnore => [DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore],
            _ => [DialogResult.OK],
        };
        var owner = Form.ActiveForm;
        using var dialog = new Form
        {
            Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = owner is null,
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent, Font = owner?.Font ?? new Font("Segoe UI", 10),
        };
        // A borderless read-only box rather than a Label: a long message scrolls instead of growing
        // past the screen, and its text can be copied.
        var message = new TextBox { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, TabStop = false, Location = new Point(24, 22), Text = Language.T(text).Replace("\r\n", "\n").Replace("\n", Environment.NewLine) };
        dialog.Controls.Add(message);
        var keys = answers.Select(a => new Button { DialogResult = a, Text = a switch
        {
            DialogResult.Yes => "Oui", DialogResult.No => "Non", DialogResult.Cancel => "Annuler", DialogResult.Retry => "Réessayer",
            DialogResult.Abort => "Abandonner", DialogResult.Ignore => "Ignorer", _ => "OK",
        } }).ToArray();
        dialog.Controls.AddRange(keys);
        Appearance.Apply(dialog);
        message.BackColor = Appearance.Back;

        var size = TextRenderer.MeasureText(message.Text, dialog.Font, new Size(640, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix);
        var tallest = Math.Max(Screen.FromControl(owner ?? (Control)dialog).WorkingArea.Height - 220, 120);
        if (size.Height > tallest) { message.ScrollBars = ScrollBars.Vertical; size.Width += SystemInformation.VerticalScrollBarWidth; }
        message.Size = new Size(size.Width + 12, Math.Min(size.Height + 6, tallest));
        foreach (var key in keys) key.Size = new Size(Math.Max(104, key.GetPreferredSize(Size.Empty).Width + 20), 34);
        var width = Math.Max(Math.Max(message.Width, keys.Sum(k => k.Width) + 10 * (keys.Length - 1)), 300) + 48;
        int top = message.Bottom + 22, right = width - 24;
        foreach (var key in keys.Reverse()) { right -= key.Width; key.Location = new Point(right, top); right -= 10; }
        dialog.ClientSize = new Size(width, top + 34 + 18);

        // Escape and the close box give the answer that does nothing: Cancel, otherwise No, otherwise OK.
        var escape = keys.LastOrDefault(k => k.DialogResult is DialogResult.Cancel or DialogResult.No or DialogResult.OK) ?? keys[^1];
        dialog.AcceptButton = keys[0]; dialog.CancelButton = escape;
        Interlocked.Exchange(ref BeforeModalAction, null)?.Invoke();
        var result = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        return result == DialogResult.Cancel ? escape.DialogResult : result;
    }
}
