using System;
using System.Windows.Forms;

/// <summary>
/// A page-like dialog shown inside the main window by WorkspacePanels. Text is its title. It
/// closes when it calls Finish, and the DialogResult given there completes WorkspacePanels.Show.
/// </summary>
class WorkspacePanel:UserControl {
    public WorkspacePanel() { Dock = DockStyle.Fill;Margin = Padding.Empty; }
    /// <summary>
    /// Clicked by Enter unless a button or a control that takes Enter itself has the focus.
    /// </summary>
    internal Button DefaultButton { get; set; }
    /// <summary>
    /// Receives the focus when the panel opens. Without it the default button does.
    /// </summary>
    internal Control InitialFocus { get; set; }
    /// <summary>
    /// The host showing this panel, or null while it is not shown. Only WorkspacePanels sets it.
    /// </summary>
    internal WorkspacePanels Host { get; set; }
    /// <summary>
    /// Asked before the back button or Esc leaves the panel; false keeps it open. A panel may
    /// refuse now and call Finish itself later.
    /// </summary>
    internal virtual bool TryLeave() { return true; }
    /// <summary>
    /// False hides the back button and makes Esc do nothing.
    /// </summary>
    internal virtual bool ShowBackButton { get { return true; } }
    /// <summary>
    /// Asked when the user closes the window while this panel is open; false keeps the window
    /// open. By default closing the window is leaving the panel.
    /// </summary>
    internal virtual bool TryCloseWindow() { return TryLeave(); }
    internal void Finish(DialogResult result) {
        if (Host != null) Host.Close(this,result);
    }
    /// <summary>
    /// Shows the panel without waiting for it. A panel that is already shown stays where it is;
    /// any other opens in the panel host of the active window.
    /// </summary>
    internal void Open() {
        if (Host != null) return;
        WorkspacePanels panels = WorkspacePanels.Find(this) ?? WorkspacePanels.Find(Form.ActiveForm);
        if (panels == null) throw new InvalidOperationException("没有可以显示此面板的窗口。");
        panels.Show(this,null);
    }
}
