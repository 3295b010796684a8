using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Shows WorkspacePanel dialogs inside the window, in the page area of its main navigation. Open
/// panels form a stack: the newest one is shown, and finishing it brings back the one below it,
/// or the page once none is left. The navigation is disabled while any panel is open.
/// </summary>
sealed class WorkspacePanels:IDisposable {
    /// <summary>
    /// Hosts that Find can return, one per attached window.
    /// </summary>
    static readonly List<WorkspacePanels> attached = new List<WorkspacePanels>();
    readonly Form owner;
    readonly WorkspaceNavigation navigation;
    readonly List<Frame> open = new List<Frame>();
    Form window;
    internal WorkspacePanels(Form owner,WorkspaceNavigation navigation) {
        this.owner = owner;this.navigation = navigation;
    }
    /// <summary>
    /// The title of the panel on top, or null while no panel is open.
    /// </summary>
    internal string Title { get { return open.Count == 0 ? null : Top.Panel.Text; } }
    Frame Top { get { return open.Count == 0 ? null : open[open.Count-1]; } }
    /// <summary>
    /// From now on Find resolves the controls of this window to this host. It is called once the
    /// window is shown, so its handle exists for the status updates handed to the UI thread.
    /// </summary>
    internal void AttachTo(Form form) {
        attached.Remove(this);
        window = form;
        attached.Add(this);
        form.Disposed += delegate { Dispose(); };
    }
    /// <summary>
    /// The host of the window that holds control, or null when the control is not in an attached
    /// window.
    /// </summary>
    internal static WorkspacePanels Find(Control control) {
        Form form = control == null ? null : control.FindForm();
        return form == null ? null : attached.Find(host => host.window == form);
    }
    /// <summary>
    /// Shows the panel over the current page or panel. The task completes with the result the
    /// panel passes to Finish. The focus then returns to opener, or, without one, to the control
    /// that had it when the panel opened. The caller keeps ownership of the panel.
    /// </summary>
    internal Task<DialogResult> Show(WorkspacePanel panel,Control opener) {
        var frame = new Frame(panel,opener ?? FocusedControl(owner));
        Frame covered = Top;
        open.Add(frame);
        panel.Host = this;
        frame.Visible = false;
        navigation.PanelArea.Controls.Add(frame);
        if (covered == null) navigation.SetPanelOpen(true); else covered.Hide();
        navigation.ShowPanel(frame,false);
        frame.FocusPanel();
        return frame.Result.Task;
    }
    /// <summary>
    /// Called through WorkspacePanel.Finish. A panel below the top one is removed quietly.
    /// </summary>
    internal void Close(WorkspacePanel panel,DialogResult result) {
        int index = open.FindIndex(frame => frame.Panel == panel);
        if (index < 0) return;
        Frame closing = open[index];
        open.RemoveAt(index);
        panel.Host = null;
        navigation.PanelArea.Controls.Remove(closing);
        closing.Release();
        if (index == open.Count) {
            if (Top == null) navigation.SetPanelOpen(false); else navigation.ShowPanel(Top,true);
            Control opener = closing.Opener;
            if (opener != null && !opener.IsDisposed && opener.CanFocus) opener.Focus();
            else if (Top != null) Top.FocusPanel();
        }
        closing.Result.TrySetResult(result);
    }
    /// <summary>
    /// Asks the open panels, top first, whether the window may close. The first refusal keeps it
    /// open.
    /// </summary>
    internal bool CanCloseWindow() {
        Frame[] frames = open.ToArray();
        for (int index = frames.Length-1; index >= 0; index--) {
            if (!frames[index].Panel.TryCloseWindow()) return false;
        }
        return true;
    }
    internal async Task<bool> Confirm(string title,string text,string yes,string no) {
        using (var view = new MessageView(title,text)) {
            WorkspaceButton accept = view.AddButton(yes,DialogResult.OK);
            accept.Primary = true;
            view.AddButton(no,DialogResult.Cancel);
            view.DefaultButton = accept;
            return await Show(view,null) == DialogResult.OK;
        }
    }
    /// <summary>
    /// Shows a message without waiting for it. With no text, the title is also the message.
    /// </summary>
    internal async void Notify(string title,string text = null) {
        using (var view = new MessageView(title,string.IsNullOrEmpty(text) ? title : text)) {
            view.DefaultButton = view.AddButton("知道了",DialogResult.OK);
            await Show(view,null);
        }
    }
    /// <summary>
    /// Shows a report, such as an error, without waiting for it.
    /// </summary>
    internal async void Report(string title,string text) {
        using (var view = new MessageView(title,string.IsNullOrEmpty(text) ? title : text)) {
            view.DefaultButton = view.AddButton("关闭",DialogResult.OK);
            await Show(view,null);
        }
    }
    /// <summary>
    /// Reports in the panel host of owner's window. A control outside any host gets a message
    /// box instead.
    /// </summary>
    internal static void Report(Control owner,string title,string text) {
        WorkspacePanels panels = Find(owner);
        if (panels != null) panels.Report(title,text);
        else MessageBox.Show(text,title,MessageBoxButtons.OK,MessageBoxIcon.Warning);
    }
    public void Dispose() {
        attached.Remove(this);
        window = null;
    }
    static Control FocusedControl(Form form) {
        Control focused = form;
        while (focused is ContainerControl && ((ContainerControl)focused).ActiveControl != null) {
            focused = ((ContainerControl)focused).ActiveControl;
        }
        return focused == form ? null : focused;
    }
    /// <summary>
    /// Holds a shown panel under a header with its title and, unless the panel hides it, a back
    /// button. Esc goes back and Enter clicks the panel's default button.
    /// </summary>
    sealed class Frame:TableLayoutPanel {
        internal readonly WorkspacePanel Panel;
        internal readonly Control Opener;
        /// <summary>
        /// Continuations run later rather than inside Finish, so a caller that disposes the panel
        /// after awaiting does not do so inside the panel's own click handler.
        /// </summary>
        internal readonly TaskCompletionSource<DialogResult> Result =
            new TaskCompletionSource<DialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly Label title;
        internal Frame(WorkspacePanel panel,Control opener) {
            Panel = panel;Opener = opener;
            Dock = DockStyle.Fill;Margin = Padding.Empty;ColumnCount = 1;RowCount = 2;
            BackColor = WorkspaceStyle.Paper;ForeColor = WorkspaceStyle.Ink;
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            RowStyles.Add(new RowStyle(SizeType.Absolute,52));
            RowStyles.Add(new RowStyle(SizeType.Percent,100));
            var header = new TableLayoutPanel{Dock = DockStyle.Fill,Margin = Padding.Empty,Padding = new Padding(24,8,24,0),ColumnCount = 2,RowCount = 1};
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            header.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            var back = WorkspaceStyle.Button("‹ 返回",GoBack);
            back.AccessibleName = "返回";back.Anchor = AnchorStyles.Left;back.Visible = panel.ShowBackButton;
            title = WorkspaceStyle.Label(panel.Text,15,true);
            title.UseMnemonic = false;title.AccessibleName = "面板标题";
            header.Controls.Add(back,0,0);header.Controls.Add(title,1,0);
            Controls.Add(header,0,0);Controls.Add(panel,0,1);
            panel.TextChanged += ShowTitle;
        }
        void ShowTitle(object sender,EventArgs args) { title.Text = Panel.Text; }
        void GoBack() { if (Panel.TryLeave()) Panel.Finish(DialogResult.Cancel); }
        internal void FocusPanel() {
            Control target = Panel.InitialFocus ?? Panel.DefaultButton;
            if (target != null && target.CanSelect) target.Select();
            // Without a focus target the first control of the panel takes it, or else the back
            // button, so no key reaches the page hidden below.
            else if (!Panel.ContainsFocus && !Panel.SelectNextControl(null,true,true,true,false)) {
                SelectNextControl(null,true,true,true,false);
            }
        }
        /// <summary>
        /// Takes the panel out so the frame can be disposed while the caller still owns it.
        /// </summary>
        internal void Release() {
            Panel.TextChanged -= ShowTitle;
            Controls.Remove(Panel);
            Dispose();
        }
        protected override bool ProcessDialogKey(Keys keyData) {
            if (keyData == Keys.Escape && Panel.ShowBackButton) { GoBack();return true; }
            Button button = Panel.DefaultButton;
            // A focused button takes Enter itself, as it does in a dialog.
            if (keyData == Keys.Enter && button != null && button.Visible && button.Enabled &&
                !(FocusedControl(FindForm()) is IButtonControl)) {
                button.PerformClick();return true;
            }
            return base.ProcessDialogKey(keyData);
        }
    }
    /// <summary>
    /// A message with buttons along the bottom, each finishing the panel with its own result.
    /// </summary>
    sealed class MessageView:WorkspacePanel {
        readonly FlowLayoutPanel buttons;
        internal MessageView(string title,string text) {
            Text = title;
            var layout = new TableLayoutPanel{Dock = DockStyle.Fill,Margin = Padding.Empty,Padding = new Padding(24,6,24,18),ColumnCount = 1,RowCount = 2};
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
            // The text is read-only and tagged as prompt text, so it can be selected and copied,
            // and the desktop snapshot may read it.
            var body = new TextBox{Text = text ?? "",Dock = DockStyle.Fill,Multiline = true,ReadOnly = true,
                BorderStyle = BorderStyle.None,ScrollBars = ScrollBars.Vertical,
                BackColor = WorkspaceStyle.Paper,ForeColor = WorkspaceStyle.Ink,
                AccessibleName = title,Tag = DesktopUiSnapshot.PromptText};
            body.Visible = body.TextLength > 0;
            // A message shows a scroll bar only when its text is taller than the box.
            body.Resize += delegate {
                int width = Math.Max(1,body.ClientSize.Width-SystemInformation.VerticalScrollBarWidth);
                Size text = TextRenderer.MeasureText(body.Text,body.Font,new Size(width,int.MaxValue),TextFormatFlags.WordBreak|TextFormatFlags.TextBoxControl);
                ScrollBars bars = text.Height > body.ClientSize.Height ? ScrollBars.Vertical : ScrollBars.None;
                if (body.ScrollBars != bars) body.ScrollBars = bars;
            };
            buttons = new FlowLayoutPanel{Dock = DockStyle.Fill,FlowDirection = FlowDirection.RightToLeft,WrapContents = false,
                Margin = Padding.Empty,Padding = new Padding(0,8,0,0)};
            layout.Controls.Add(body,0,0);layout.Controls.Add(buttons,0,1);
            Controls.Add(layout);
        }
        /// <summary>
        /// Buttons are laid out from the right, so the first one added is the rightmost.
        /// </summary>
        internal WorkspaceButton AddButton(string text,DialogResult result) {
            WorkspaceButton button = WorkspaceStyle.Button(text,delegate { Finish(result); });
            buttons.Controls.Add(button);
            return button;
        }
    }
}
