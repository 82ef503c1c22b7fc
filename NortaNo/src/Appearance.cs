namespace NortaNo;

/// <summary>
/// The program's dark look and on-screen translation. Apply may run again on the same tree, after a
/// language switch or when a grid moves: colours are set again and every shown text is looked up again
/// through Language.T, which recognises a text in any of its languages.
/// </summary>
public static class Appearance
{
    public static readonly Color Gold = Color.FromArgb(232, 182, 46);
    internal static readonly Color Back = Color.FromArgb(24, 26, 31), Surface = Color.FromArgb(36, 39, 46), Input = Color.FromArgb(46, 50, 59),
        Line = Color.FromArgb(76, 82, 94), Fore = Color.FromArgb(228, 231, 236), Muted = Color.FromArgb(140, 146, 156), Accent = Color.FromArgb(56, 88, 136);

    /// <summary>
    /// Labels, check boxes and group boxes keep no colour of their own: they inherit the form's, so a
    /// fore colour set on purpose (status line, clock, brand) stays as it is.
    /// </summary>
    public static void Apply(Control root)
    {
        switch (root)
        {
            case Form or TabPage: root.BackColor = Back; root.ForeColor = Fore; break;
            case TimingActionButton: break;
            case Button button: button.FlatStyle = FlatStyle.Flat; button.BackColor = Surface; button.ForeColor = Fore; button.FlatAppearance.BorderColor = Line; break;
            case ComboBox box: box.FlatStyle = FlatStyle.Flat; box.BackColor = Input; box.ForeColor = Fore; break;
            case TextBoxBase or UpDownBase or ListBox: root.BackColor = Input; root.ForeColor = Fore; break;
            case DataGridView grid: Grid(grid); break;
        }
        if (root is Form or Label or ButtonBase or GroupBox or TabPage && !string.IsNullOrWhiteSpace(root.Text))
        {
            var text = Language.T(root.Text);
            if (text != root.Text) root.Text = text;
        }
        // Inputs and grids hold internal child controls (edit box, scroll bars) that are left alone.
        if (root is not (TextBoxBase or UpDownBase or ComboBox or ListBox or DataGridView))
            foreach (Control child in root.Controls) Apply(child);
    }

    static void Grid(DataGridView grid)
    {
        grid.BackgroundColor = Back; grid.GridColor = Line; grid.BorderStyle = BorderStyle.None; grid.EnableHeadersVisualStyles = false;
        // The fonts are set too because Mono fixes a grid's cell font when the grid is created,
        // before it inherits the form's.
        var cells = grid.DefaultCellStyle; cells.Font = grid.Font; cells.BackColor = Surface; cells.ForeColor = Fore; cells.SelectionBackColor = Accent; cells.SelectionForeColor = Color.White;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(41, 45, 53);
        foreach (var header in new[] { grid.ColumnHeadersDefaultCellStyle, grid.RowHeadersDefaultCellStyle })
        { header.Font = grid.Font; header.BackColor = header.SelectionBackColor = Input; header.ForeColor = header.SelectionForeColor = Gold; }
        // Columns made later by DataSource binding take the grid's cell styles and get their header
        // translated as they are added; the handler is removed first so repeated Apply adds it once.
        grid.ColumnAdded -= TranslateHeader; grid.ColumnAdded += TranslateHeader;
        foreach (DataGridViewColumn column in grid.Columns) column.HeaderText = Language.T(column.HeaderText);
    }

    static void TranslateHeader(object? sender, DataGridViewColumnEventArgs e) => e.Column.HeaderText = Language.T(e.Column.HeaderText);

    /// <summary>
    /// Shows the items of a list through Language.T while Items, SelectedItem and Text keep the raw
    /// values the code compares. The items are drawn here rather than formatted, because a formatted
    /// ComboBox returns the formatted text from Text under Mono.
    /// </summary>
    public static void LocalizeItems(ComboBox box)
    {
        box.DrawMode = DrawMode.OwnerDrawFixed;
        box.DrawItem -= DrawItem; box.DrawItem += DrawItem;
        box.Invalidate();
    }

    static void DrawItem(object? sender, DrawItemEventArgs e)
    {
        var box = (ComboBox)sender!;
        bool selected = (e.State & DrawItemState.Selected) != 0, disabled = (e.State & DrawItemState.Disabled) != 0 || !box.Enabled;
        using (var fill = new SolidBrush(selected && !disabled ? Accent : Input)) e.Graphics.FillRectangle(fill, e.Bounds);
        if (e.Index < 0 || e.Index >= box.Items.Count) return;
        var bounds = Rectangle.FromLTRB(e.Bounds.Left + 3, e.Bounds.Top, e.Bounds.Right, e.Bounds.Bottom);
        TextRenderer.DrawText(e.Graphics, Language.T(box.GetItemText(box.Items[e.Index])), e.Font ?? box.Font, bounds, disabled ? Muted : selected ? Color.White : Fore,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    /// <summary>An image shipped beside the program, read into memory so the file stays free; null if absent or unreadable.</summary>
    public static Bitmap? Asset(string name)
    {
        var file = Path.Combine(AppContext.BaseDirectory, name);
        if (!File.Exists(file)) return null;
        try
        {
            using var stream = new MemoryStream(File.ReadAllBytes(file));
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch (ArgumentException) { return null; }
    }
}
