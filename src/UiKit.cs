/*
 * Provides a shared color palette and font factory, plus three WinForms controls styled from them:
 * a flat button, a vertical auto-sizing stack, and a bordered card built on that stack. TextScale
 * and StrongFocus are static settings read only when a font is created or a focused button paints,
 * so changing them affects only fonts and paints made afterwards.
 */
using System.Drawing.Drawing2D;

namespace SanDesktop;

internal static class Theme
{
	public static readonly Color Background = ColorTranslator.FromHtml("#070B12");
	public static readonly Color Surface = ColorTranslator.FromHtml("#0F172A");
	public static readonly Color Raised = ColorTranslator.FromHtml("#172237");
	public static readonly Color Text = ColorTranslator.FromHtml("#F8FAFC");
	public static readonly Color Muted = ColorTranslator.FromHtml("#CBD5E1");
	public static readonly Color Cyan = ColorTranslator.FromHtml("#00F2FE");
	public static readonly Color Violet = ColorTranslator.FromHtml("#8B5CF6");
	public static readonly Color Amber = ColorTranslator.FromHtml("#F59E0B");
	public static readonly Color Border = ColorTranslator.FromHtml("#334155");
	/// <summary>
	/// Multiplies every size passed to Font; 1 leaves sizes unchanged.
	/// </summary>
	public static float TextScale { get; set; } = 1;
	public static bool StrongFocus { get; set; } = true;
	/// <summary>
	/// Each call creates a new Font. For example, Font(9, true) with TextScale 1.5 gives 13.5-point
	/// bold.
	/// </summary>
	public static Font Font(float size = 10, bool bold = false) => new Font("Segoe UI", size * TextScale, bold ? FontStyle.Bold : FontStyle.Regular);
}

internal sealed class ActionButton : Button
{
	public ActionButton(string text, Action? action = null, bool primary = false)
	{
		Text = text;
		// Mnemonics are off so an ampersand in the label shows literally. The disabled paint path
		// uses NoPrefix to match.
		UseMnemonic = false;
		AccessibleName = text;
		AutoSize = true;
		MinimumSize = new Size(100, 40);
		Padding = new Padding(12, 6, 12, 6);
		Margin = new Padding(0, 4, 10, 4);
		FlatStyle = FlatStyle.Flat;
		BackColor = primary ? Color.FromArgb(14, 55, 65) : Theme.Raised;
		ForeColor = primary ? Theme.Cyan : Theme.Text;
		Font = Theme.Font(9, true);
		Cursor = Cursors.Hand;
		FlatAppearance.BorderColor = primary ? Theme.Cyan : Theme.Border;
		FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 48, 68);
		FlatAppearance.MouseDownBackColor = Color.FromArgb(38, 63, 80);
		// A null action leaves the button with no click handler.
		if (action != null) Click += (_, _) => action();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		// Disabled buttons are drawn entirely here, with muted text on the surface color instead
		// of the base rendering.
		if (!Enabled)
		{
			e.Graphics.Clear(Theme.Surface);
			using Pen border = new(Theme.Border);
			e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
			TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
			return;
		}
		base.OnPaint(e);
		if (Focused)
		{
			using Pen focus = new(Theme.Cyan, Theme.StrongFocus ? 3 : 1) { DashStyle = DashStyle.Dot };
			// Inset 4 px on each side: the rectangle spans x 4 to Width-5, which leaves 4 px
			// before the last column at Width-1.
			e.Graphics.DrawRectangle(focus, 4, 4, Width - 9, Height - 9);
		}
	}
}

internal class StackPanel : FlowLayoutPanel
{
	public StackPanel()
	{
		FlowDirection = FlowDirection.TopDown;
		WrapContents = false;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		BackColor = Theme.Background;
		Margin = new Padding(0, 0, 0, 16);
	}

	/// <summary>
	/// Sets each child's width to the column width before the base layout positions the children.
	/// Labels get a MaximumSize so they wrap, and other controls get that width directly.
	/// </summary>
	protected override void OnLayout(LayoutEventArgs levent)
	{
		// With client width 400 and padding 20 on each side, the column is 360, and a child with
		// 10 px horizontal margin gets 350. Max(1, ...) keeps widths positive when the panel is
		// narrower than its padding.
		int available = Math.Max(1, ClientSize.Width - Padding.Horizontal);
		foreach (Control child in Controls)
		{
			int width = Math.Max(1, available - child.Margin.Horizontal);
			if (child is Label label) label.MaximumSize = new Size(width, 0);
			else
			{
				child.Width = width;
				// Stacked finance panels must fill the same content column; leaving
			// them wrapped to intrinsic width makes them appear detached.
				if (child is Panel) { child.MinimumSize = new Size(width, child.MinimumSize.Height); child.MaximumSize = new Size(width, 0); }
			}
		}
		// Runs after the widths are set, so flow positions use them.
		base.OnLayout(levent);
	}
}

internal sealed class SurfaceCard : StackPanel
{
	/// <summary>
	/// Keeps the stacking layout and adds 20 px padding on every side.
	/// </summary>
	public SurfaceCard() { BackColor = Theme.Surface; Padding = new Padding(20); }
	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		using Pen pen = new(Theme.Border);
		// Drawn after the base paint, at Width-1 and Height-1, so the one-pixel outline stays
		// inside the client area.
		e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
	}
}
