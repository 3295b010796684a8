using System.Windows.Forms;

/// <summary>
/// Menus of the workspace. Current is the one renderer; WorkspaceStyle makes it the manager's
/// renderer, so menus that keep the default render mode use it.
/// </summary>
static class WorkspaceMenuStyle {
    internal static readonly ToolStripRenderer Current = new ToolStripProfessionalRenderer();
}
