/*
 * Static factories build themed WinForms controls, taking colours and fonts from Theme, so each
 * screen creates fresh instances rather than sharing them. Card and Metrics reuse Text to stack
 * labels inside SurfaceCard panels. Choice draws its own list items and sizes them from the font
 * at ScreenDpi, which is read once when the class first initialises. Metrics lays its cards out
 * again whenever its panel changes size.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SanDesktop;

internal static class Ui
{
    // Common labels are constructed on demand rather than as long-lived Control
    // fields.
    public static Label Text(string text, float size = 10, Color? color = null, bool bold = false) => new()
        { Text = text, ForeColor = color ?? Theme.Muted, Font = Theme.Font(size, bold), AutoSize = true, Margin = new Padding(0,0,0,10), UseMnemonic = false };

    /// <summary>
    /// The title is a bold 13pt label in the main text colour, and the optional description uses
    /// Text's muted default. Callers add any further controls after these two.
    /// </summary>
    public static SurfaceCard Card(string title, string? description = null)
    {
        var card = new SurfaceCard();
        card.Controls.Add(Text(title, 13, Theme.Text, true));
        if (description is not null) card.Controls.Add(Text(description));
        return card;
    }

    /// <summary>
    /// The panel grows and shrinks to fit its buttons and wraps them onto new rows when the width
    /// runs out.
    /// </summary>
    public static FlowLayoutPanel Actions(params Control[] actions)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, BackColor = Color.Transparent, Margin = new Padding(0,2,0,0) };
        panel.Controls.AddRange(actions);
        return panel;
    }
    /// <summary>
    /// Screen readers get the reason through AccessibleDescription, because a disabled button can't
    /// be clicked to explain itself.
    /// </summary>
    public static ActionButton Disabled(string text, string reason) => new(text, null, false) { Enabled = false, AccessibleDescription = reason };
    public static TextBox ReadOnly(string text, string label) => new() { Text = text, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Background, ForeColor = Theme.Text, Font = Theme.Font(10), Height = 34, AccessibleName = label, Margin = new Padding(0,0,0,10) };
    public static TextBox Input(string label, string initial="", int max=2048) => new() { Text = initial, MaxLength = max, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Background, ForeColor = Theme.Text, Font = Theme.Font(10), AccessibleName = label, Margin = new Padding(0,0,0,14) };
    /// <summary>
    /// DropDownList blocks free typing, so only the given values can be picked; with an empty list
    /// SelectedIndex stays at -1.
    /// </summary>
    public static ComboBox Choice(string name, IEnumerable<string> values)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, BackColor = Theme.Raised, ForeColor = Theme.Text, Font = Theme.Font(10), AccessibleName = name, Margin = new Padding(0,0,0,14), IntegralHeight = false, DropDownHeight = 240, ItemHeight = (int)Math.Ceiling(24 * Theme.TextScale) };
        combo.DrawItem += (_, e) =>
        {
            if (e.Index < 0) return; // WinForms may lay out/refresh an empty list.
            // Selected rows get a fixed highlight fill and the rest use Theme.Raised; the brush is
            // disposed after each item is drawn.
            using var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(14, 55, 65) : Theme.Raised);
            e.Graphics.FillRectangle(brush, e.Bounds);
            // NoPrefix shows ampersands literally, matching UseMnemonic = false on labels.
            TextRenderer.DrawText(e.Graphics, combo.Items[e.Index]?.ToString() ?? "", combo.Font, e.Bounds, Theme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            if ((e.State & DrawItemState.Focus) != 0)
                e.DrawFocusRectangle();
        };
        // Item height follows the font at the screen's DPI plus 10px padding, never under 24. A
        // 17px font gives 27. It reruns on font change, replacing the initial value.
        void resize() => combo.ItemHeight = Math.Max(24, (int)Math.Ceiling(combo.Font.GetHeight(Ui.ScreenDpi)) + 10);
        combo.FontChanged += (_, _) => resize();
        resize();
        // Items go in after the draw handler and item height are set up, so the first paint
        // already uses them.
        combo.Items.AddRange([.. values.Cast<object>()]);
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        return combo;
    }
    /// <summary>
    /// The screen's DPI, read once; Mono's controls have no per-control DeviceDpi.
    /// </summary>
    public static readonly float ScreenDpi = ReadScreenDpi();
    /// <summary>
    /// An hwnd of zero gives a Graphics for the whole screen, which is disposed straight after its
    /// DPI is read.
    /// </summary>
    private static float ReadScreenDpi() { using var graphics = Graphics.FromHwnd(IntPtr.Zero); return graphics.DpiX; }
    public static CheckBox Check(string text, bool value) => new() { Text = text, Checked = value, AutoSize = true, ForeColor = Theme.Text, Font = Theme.Font(10), AccessibleName = text, Margin = new Padding(0,6,0,12) };
    /// <summary>
    /// NumericUpDown throws when Value falls outside Minimum and Maximum, so the value is clamped
    /// first: min 1, max 10, value 0 gives 1. Math.Clamp throws if min exceeds max.
    /// </summary>
    public static NumericUpDown Number(string name, int min, int max, int value) => new() { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), BackColor = Theme.Background, ForeColor = Theme.Text, Font = Theme.Font(10), AccessibleName = name, Margin = new Padding(0,0,0,14) };

    public static Control Metrics(params (string Label, string Value, string Detail)[] values)
    {
        var grid = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, BackColor = Theme.Background, Margin = new Padding(0,0,0,4) };
        foreach (var (label, val, detail) in values)
        {
            var card = new SurfaceCard { Margin = new Padding(0,0,12,12), MinimumSize = new Size(200,150) };
            card.Controls.Add(Text(label.ToUpperInvariant(), 8, Theme.Cyan, true));
            card.Controls.Add(Text(val,19,Theme.Text,true));
            card.Controls.Add(Text(detail, 9));
            grid.Controls.Add(card);
        }
        // This runs only when the size changes, so cards keep the 200x150 minimum until the first
        // resize.
        grid.SizeChanged += (_,_) => {
            // At 800px wide this gives 2 columns and w = 400 - 12 = 388. At 300px it gives 1
            // column, w = 288, and at 100px w is lifted to 180.
            int cols = grid.ClientSize.Width < 620 ? 1 : grid.ClientSize.Width < 1000 ? 2 : 3;
            int w = Math.Max(180, grid.ClientSize.Width / cols - 12);
            // A maximum height of 0 leaves height unbounded, while width is pinned to w.
            foreach(Control c in grid.Controls) { c.MinimumSize = new Size(w,150); c.MaximumSize = new Size(w,0); c.Width = w; }
        };
        return grid;
    }

    public static PictureBox Brand(string name, int height)
    {
        var image = new PictureBox { Image = BrandAssets.LoadImage(name), SizeMode = PictureBoxSizeMode.Zoom, Height = height, BackColor = Theme.Background, Margin = new Padding(0,0,0,18), AccessibleName = "Approved SAN logo" };
        // Disposing a PictureBox doesn't dispose its Image, so the loaded image is freed here.
        image.Disposed += (_,_) => image.Image?.Dispose();
        return image;
    }
}
