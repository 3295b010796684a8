using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Menus in the workspace palette. Current is the one renderer; WorkspaceStyle makes it the
/// manager's renderer, so menus that keep the default render mode use it.
/// </summary>
static class WorkspaceMenuStyle {
    internal static readonly ToolStripRenderer Current = new Renderer();
    sealed class Renderer:ToolStripProfessionalRenderer {
        internal Renderer():base(new Palette()) { RoundedEdges = false; }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs args) {
            // High contrast keeps the system's text colours.
            if (!SystemInformation.HighContrast) args.TextColor = args.Item.Enabled ? WorkspaceStyle.Ink : WorkspaceStyle.Muted;
            base.OnRenderItemText(args);
        }
    }
    /// <summary>
    /// Each colour falls back to the system's one under high contrast.
    /// </summary>
    sealed class Palette:ProfessionalColorTable {
        static Color Pick(Color workspace,Color system) { return SystemInformation.HighContrast ? system : workspace; }
        public override Color MenuBorder { get { return Pick(WorkspaceStyle.Line,base.MenuBorder); } }
        public override Color MenuItemBorder { get { return Pick(WorkspaceStyle.Accent,base.MenuItemBorder); } }
        public override Color MenuItemSelected { get { return Pick(WorkspaceStyle.Selected,base.MenuItemSelected); } }
        public override Color MenuItemSelectedGradientBegin { get { return Pick(WorkspaceStyle.Selected,base.MenuItemSelectedGradientBegin); } }
        public override Color MenuItemSelectedGradientEnd { get { return Pick(WorkspaceStyle.Selected,base.MenuItemSelectedGradientEnd); } }
        public override Color MenuItemPressedGradientBegin { get { return Pick(WorkspaceStyle.Selected,base.MenuItemPressedGradientBegin); } }
        public override Color MenuItemPressedGradientMiddle { get { return Pick(WorkspaceStyle.Selected,base.MenuItemPressedGradientMiddle); } }
        public override Color MenuItemPressedGradientEnd { get { return Pick(WorkspaceStyle.Selected,base.MenuItemPressedGradientEnd); } }
        public override Color ToolStripDropDownBackground { get { return Pick(WorkspaceStyle.Surface,base.ToolStripDropDownBackground); } }
        public override Color ImageMarginGradientBegin { get { return Pick(WorkspaceStyle.Surface,base.ImageMarginGradientBegin); } }
        public override Color ImageMarginGradientMiddle { get { return Pick(WorkspaceStyle.Surface,base.ImageMarginGradientMiddle); } }
        public override Color ImageMarginGradientEnd { get { return Pick(WorkspaceStyle.Surface,base.ImageMarginGradientEnd); } }
        public override Color SeparatorDark { get { return Pick(WorkspaceStyle.Line,base.SeparatorDark); } }
        public override Color SeparatorLight { get { return Pick(WorkspaceStyle.Surface,base.SeparatorLight); } }
        public override Color CheckBackground { get { return Pick(WorkspaceStyle.Selected,base.CheckBackground); } }
        public override Color CheckSelectedBackground { get { return Pick(WorkspaceStyle.Selected,base.CheckSelectedBackground); } }
        public override Color CheckPressedBackground { get { return Pick(WorkspaceStyle.Selected,base.CheckPressedBackground); } }
    }
}
