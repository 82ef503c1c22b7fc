namespace NortaNo;

/// <summary>
/// Button for a timing action: green for one that starts something, red for one that stops it, grey
/// while disabled. Appearance.Apply leaves its colours alone.
/// </summary>
public class TimingActionButton : Button
{
    static readonly Color Green = Color.FromArgb(30, 128, 72), Red = Color.FromArgb(176, 42, 42), Disabled = Color.FromArgb(58, 61, 68);
    bool green;

    public TimingActionButton() { FlatStyle = FlatStyle.Flat; Recolor(); }

    public bool GreenAction { get => green; set { green = value; Recolor(); } }

    protected override void OnEnabledChanged(EventArgs e) { Recolor(); base.OnEnabledChanged(e); }

    void Recolor()
    {
        var color = !Enabled ? Disabled : green ? Green : Red;
        BackColor = color; ForeColor = Enabled ? Color.White : Color.FromArgb(130, 134, 142);
        FlatAppearance.BorderColor = Enabled ? ControlPaint.Light(color) : Appearance.Line;
        FlatAppearance.MouseOverBackColor = ControlPaint.Light(color, 0.3f);
        FlatAppearance.MouseDownBackColor = ControlPaint.Dark(color, 0.1f);
    }
}
