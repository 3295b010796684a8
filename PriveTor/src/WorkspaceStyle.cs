using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The workspace palette and the factories for the few controls every page shares. The colours
/// are static readonly rather than const, so other classes can copy them into their own static
/// readonly fields.
/// </summary>
static class WorkspaceStyle {
    internal static readonly Color Paper = Color.FromArgb(249,246,240);
    internal static readonly Color Surface = Color.FromArgb(255,253,249);
    internal static readonly Color Header = Color.FromArgb(242,236,226);
    internal static readonly Color Ink = Color.FromArgb(45,37,30);
    internal static readonly Color Muted = Color.FromArgb(117,95,71);
    internal static readonly Color Accent = Color.FromArgb(128,96,68);
    internal static readonly Color Line = Color.FromArgb(224,217,207);
    internal static readonly Color Selected = Color.FromArgb(238,226,209);
    static WorkspaceStyle() {
        // Menus that keep the default render mode take their renderer from the manager, so every
        // context menu in the window uses WorkspaceMenuStyle.Current once the style is first used.
        ToolStripManager.Renderer = WorkspaceMenuStyle.Current;
    }
    /// <summary>
    /// A single overload with an optional action, so calls that pass null stay unambiguous.
    /// </summary>
    internal static WorkspaceButton Button(string text,Action click = null) {
        var button = new WorkspaceButton{Text = text};
        if (click != null) button.Click += delegate { click(); };
        return button;
    }
    /// <summary>
    /// The label fills its cell, centres its text vertically and ends clipped text with an
    /// ellipsis. Callers that want a free-standing label turn off Dock and turn on AutoSize.
    /// </summary>
    internal static Label Label(string text,float size,bool bold = false) {
        return new Label{Text = text,Dock = DockStyle.Fill,AutoEllipsis = true,TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Microsoft YaHei UI",size,bold ? FontStyle.Bold : FontStyle.Regular)};
    }
    /// <summary>
    /// A title on the left and the commands on the right, in the order given, so the last one
    /// sits at the right edge. Hidden commands leave no gap.
    /// </summary>
    internal static Control Heading(Control title,params Control[] commands) {
        var heading = new TableLayoutPanel{Dock = DockStyle.Fill,Margin = Padding.Empty,ColumnCount = 2,RowCount = 1};
        heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        heading.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        heading.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var strip = new FlowLayoutPanel{AutoSize = true,AutoSizeMode = AutoSizeMode.GrowAndShrink,WrapContents = false,
            Margin = Padding.Empty,Anchor = AnchorStyles.Right};
        strip.Controls.AddRange(commands);
        heading.Controls.Add(title,0,0);heading.Controls.Add(strip,1,0);
        return heading;
    }
}
