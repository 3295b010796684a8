using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Small actions shared by the buttons of the monitor window's panels.
/// </summary>
internal static class WorkspaceActionExecutor
{
    internal static void CopyText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        try
        {
            Clipboard.SetText(text);
        }
        catch (ExternalException)
        {
            // Another program may hold the clipboard for a moment. Nothing is copied then, and
            // the button can simply be clicked again.
        }
    }

    /// <summary>
    /// Gives the focus to the primary action when it can take it, else to the fallback text. The
    /// choice is also kept as the panel's initial focus, so it holds when the panel opens later.
    /// </summary>
    internal static void FocusPrimary(Control primary, Control fallbackText)
    {
        Control target = primary.Visible && primary.Enabled ? primary : fallbackText;
        for (Control parent = target.Parent; parent != null; parent = parent.Parent)
        {
            WorkspacePanel panel = parent as WorkspacePanel;
            if (panel != null)
            {
                panel.InitialFocus = target;
                break;
            }
        }
        if (target.CanSelect)
        {
            target.Select();
        }
    }
}
