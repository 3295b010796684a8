using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Draws the few icons the workspace needs instead of shipping image files. Each call returns a
/// new image, so it always matches the current palette and contrast setting.
/// </summary>
static class IconRenderer {
    /// <summary>
    /// A menu icon at the system's small icon size. The only icon is "cancel": a ring with a
    /// cross.
    /// </summary>
    internal static Image RenderMenuIcon(string name) {
        if (name != "cancel") throw new ArgumentException("未知图标。","name");
        Size size = SystemInformation.SmallIconSize;
        var icon = new Bitmap(size.Width,size.Height);
        float unit = size.Width/16f;
        Color color = SystemInformation.HighContrast ? SystemColors.MenuText : WorkspaceStyle.Accent;
        using (Graphics graphics = Graphics.FromImage(icon))
        using (var pen = new Pen(color,1.5f*unit){StartCap = LineCap.Round,EndCap = LineCap.Round}) {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.DrawEllipse(pen,2f*unit,2f*unit,12f*unit,12f*unit);
            graphics.DrawLine(pen,5.5f*unit,5.5f*unit,10.5f*unit,10.5f*unit);
            graphics.DrawLine(pen,10.5f*unit,5.5f*unit,5.5f*unit,10.5f*unit);
        }
        return icon;
    }
}
