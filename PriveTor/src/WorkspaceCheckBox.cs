using System.Windows.Forms;

/// <summary>
/// The check box of the workspace pages; callers set its look through the CheckBox properties.
/// </summary>
sealed class WorkspaceCheckBox:CheckBox {
}
