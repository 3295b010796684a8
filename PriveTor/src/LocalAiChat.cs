/*
 * A chat panel for putting questions about the current project to a model through LocalAiClient
 * and showing the replies. Conversations are grouped under a key made of the project path,
 * provider name, address and model. Each group holds its sessions, listed in the sidebar newest
 * first. Text typed in the input is kept as the active conversation's draft. Enter or the send
 * button runs Submit, which records a turn, sends the question with the conversation's context,
 * summary and render draft, and folds the reply back into that conversation. While a reply is
 * pending, the non-null `request` turns the send button into a stop button and locks settings, new
 * chat and session switching; UpdateComposer recomputes those states after each change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class LocalAiChat : UserControl
{
    /// <summary>
    /// Built from the install directory. It serves both the chat calls in Submit and the connection
    /// test inside the settings view.
    /// </summary>
    private readonly LocalAiClient client;
    private readonly AiChatTranscript transcript = new AiChatTranscript();
    private readonly ChatInput question = new ChatInput();
    private readonly ListBox recent = new ListBox
    {
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None,
        DrawMode = DrawMode.OwnerDrawFixed,
        ItemHeight = 34,
        IntegralHeight = false,
        Margin = Padding.Empty,
        BackColor = WorkspaceStyle.Header,
        ForeColor = WorkspaceStyle.Ink,
        AccessibleName = "最近对话"
    };
    private readonly Label placeholder = WorkspaceStyle.Label("", 11, false);
    private readonly Label model = WorkspaceStyle.Label("", 9, false);
    private readonly Label projectLabel = WorkspaceStyle.Label("", 9, false);
    private readonly Label status = WorkspaceStyle.Label("", 9, false);
    private readonly Label chatTitle = WorkspaceStyle.Label("新对话", 15, true);
    private readonly Label emptyTitle = WorkspaceStyle.Label("", 20, true);
    private readonly Label emptyHint = WorkspaceStyle.Label("", 10, false);
    private readonly Control emptyView;
    private readonly Control suggestions;
    private readonly WorkspaceButton send = WorkspaceStyle.Button("发送", null);
    private readonly WorkspaceButton newChat = WorkspaceStyle.Button("＋ 新对话", null);
    private readonly WorkspaceButton connection = WorkspaceStyle.Button("模型设置", null);
    private readonly ColumnStyle readingWidth = new ColumnStyle(SizeType.Absolute, 752);
    private readonly ToolTip tips = new ToolTip();
    /// <summary>
    /// The key is the upper-cased project path, provider name, address and model. Changing any of
    /// them in settings moves to another group, and changing back finds the earlier sessions again.
    /// Groups are added here and never removed.
    /// </summary>
    private readonly Dictionary<Tuple<string, string, string, string>, ConversationGroup> conversations = new Dictionary<Tuple<string, string, string, string>, ConversationGroup>();
    /// <summary>
    /// Non-null only while Submit awaits a reply. Stop cancels it but does not clear it; Submit's
    /// finally block sets it back to null.
    /// </summary>
    private System.Threading.CancellationTokenSource request;
    /// <summary>
    /// Current group for the project and model. ShowConversation keeps its Selected equal to
    /// `active`, so returning to this group reopens the same session.
    /// </summary>
    private ConversationGroup group;
    private Conversation active;
    private LocalAiOptions options;
    private string project;
    /// <summary>
    /// True while RefreshSidebar clears and refills the list. This stops the SelectedIndexChanged
    /// events raised by that rebuild from calling ShowConversation again.
    /// </summary>
    private bool refreshingSessions;
    /// <summary>
    /// Turns feed the transcript. Context is the message history sent to the client, trimmed to 16
    /// entries by Submit. Summary and RenderDraft are carried from one reply into the next request.
    /// ToString supplies the text DrawSession draws for each sidebar row.
    /// </summary>
    private sealed class Conversation
    {
        internal readonly List<AiChatTurn> Turns = new List<AiChatTurn>();
        internal readonly List<LocalAiMessage> Context = new List<LocalAiMessage>();
        internal string Draft = "";
        internal string Summary = "";
        internal string Title = "新对话";
        internal LocalAiRenderDraft RenderDraft;
        public override string ToString() { return Title; }
    }

    private sealed class ConversationGroup
    {
        internal readonly List<Conversation> Sessions = new List<Conversation>();
        internal Conversation Selected;
    }

    /// <summary>
    /// A RichTextBox switched to plain-text mode that also records whether text composition is in
    /// progress, so Enter can be ignored while composing.
    /// </summary>
    private sealed class ChatInput : RichTextBox
    {
        private const int SetTextMode = 0x459;
        private const int PlainText = 1;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        internal bool Composing { get; private set; }

        /// <summary>
        /// MaxLength caps input at 4000 characters.
        /// </summary>
        internal ChatInput()
        {
            Dock = DockStyle.Fill;
            Multiline = true;
            DetectUrls = false;
            MaxLength = 4000;
            ScrollBars = RichTextBoxScrollBars.Vertical;
            BorderStyle = BorderStyle.None;
            BackColor = WorkspaceStyle.Surface;
            ForeColor = WorkspaceStyle.Ink;
            AccessibleName = "对话输入";
        }

        protected override void OnHandleCreated(EventArgs args)
        {
            // Sent before the base handler runs, while the new control is still empty.
            SendMessage(Handle, SetTextMode, new IntPtr(PlainText), IntPtr.Zero);
            base.OnHandleCreated(args);
        }

        /// <summary>
        /// Composing turns true on message 0x010D and false on 0x010E. Both messages still reach
        /// the base handler. The KeyDown handler in LocalAiChat does not submit while Composing is
        /// true.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x010D)
            {
                Composing = true;
            }
            else if (message.Msg == 0x010E)
            {
                Composing = false;
            }
            base.WndProc(ref message);
        }
    }

    /// <summary>
    /// A panel painted as a rounded box behind the input area. Its border switches to the accent
    /// colour while focus is inside it. LocalAiChat invalidates it on the input's focus changes so
    /// the border colour follows.
    /// </summary>
    private sealed class ComposerSurface : Panel
    {
        internal ComposerSurface()
        {
            // ResizeRedraw repaints the whole surface on resize, so the right and bottom corners
            // are redrawn in their new places.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        private new int DeviceDpi { get { using (Graphics graphics = CreateGraphics()) return (int)Math.Round(graphics.DpiX); } }

        protected override void OnPaint(PaintEventArgs args)
        {
            base.OnPaint(args);
            // The corner diameter scales with DPI and has a floor of 8. At 96 dpi it is 20; at 144
            // dpi, 20 * 144 / 96 = 30.
            int diameter = Math.Max(8, 20 * DeviceDpi / 96);
            // Below this size the four corner arcs would overlap, so only the base background is
            // painted.
            if (Width <= diameter + 2 || Height <= diameter + 2)
            {
                return;
            }
            args.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
            using (SolidBrush fill = new SolidBrush(WorkspaceStyle.Surface))
            using (Pen border = new Pen(ContainsFocus ? WorkspaceStyle.Accent : WorkspaceStyle.Line))
            {
                // The arcs are inset 1 pixel at the top and left and 2 pixels at the right and
                // bottom, so the 1-pixel pen stays inside the client area.
                path.AddArc(1, 1, diameter, diameter, 180, 90);
                path.AddArc(Width - diameter - 2, 1, diameter, diameter, 270, 90);
                path.AddArc(Width - diameter - 2, Height - diameter - 2, diameter, diameter, 0, 90);
                path.AddArc(1, Height - diameter - 2, diameter, diameter, 90, 90);
                path.CloseFigure();
                args.Graphics.FillPath(fill, path);
                args.Graphics.DrawPath(border, path);
            }
        }
    }

    private new int DeviceDpi { get { using (Graphics graphics = CreateGraphics()) return (int)Math.Round(graphics.DpiX); } }

    /// <summary>
    /// Builds three columns: a 218-pixel sidebar, a 1-pixel divider and the chat area. The chat
    /// area stacks the header, a divider and the body, and the body centres a reading column
    /// between two 50% columns. Options must be loaded before SetProject runs, because
    /// SelectConversation builds its key from them and Display reads options.enabled.
    /// </summary>
    internal LocalAiChat(string installDirectory, string projectFile)
    {
        client = new LocalAiClient(installDirectory);
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        BackColor = WorkspaceStyle.Paper;
        AccessibleName = "AI 对话";

        TableLayoutPanel surface = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 3, RowCount = 1
        };
        surface.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 218));
        surface.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1));
        surface.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        surface.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        surface.Controls.Add(BuildSidebar(), 0, 0);
        surface.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceStyle.Line, Margin = Padding.Empty }, 1, 0);

        TableLayoutPanel chatArea = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            ColumnCount = 1,
            RowCount = 3,
            AccessibleName = "对话工作区"
        };
        chatArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        chatArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        chatArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
        chatArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        chatArea.Controls.Add(BuildHeader(), 0, 0);
        chatArea.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceStyle.Line, Margin = new Padding(26, 0, 26, 0) }, 0, 1);

        TableLayoutPanel body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 3,
            Padding = new Padding(26, 12, 26, 9),
            Margin = Padding.Empty
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        body.ColumnStyles.Add(readingWidth);
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 116));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        // Keeps the reading column at 752 pixels scaled by DPI, shrunk to fit the body. At 96 dpi
        // a body 1000 pixels wide leaves 948 after padding, so the width stays 752. A body 600
        // pixels wide leaves 548, and the column narrows to 548.
        body.ClientSizeChanged += delegate
        {
            int available = Math.Max(0, body.ClientSize.Width - body.Padding.Horizontal);
            readingWidth.Width = Math.Min(752 * DeviceDpi / 96, available);
        };
        Panel transcriptRegion = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            AccessibleName = "对话正文"
        };
        emptyView = BuildEmptyView(out suggestions);
        // Both share one region; Display shows the transcript once there are turns and the empty
        // view before that.
        transcriptRegion.Controls.AddRange(new Control[] { transcript, emptyView });
        body.Controls.Add(transcriptRegion, 1, 0);
        body.Controls.Add(BuildComposer(), 1, 1);
        status.ForeColor = WorkspaceStyle.Muted;
        status.AccessibleName = "对话状态";
        body.Controls.Add(status, 1, 2);
        chatArea.Controls.Add(body, 0, 2);
        surface.Controls.Add(chatArea, 2, 0);
        Controls.Add(surface);

        // Every text change becomes the active conversation's draft. This includes question.Clear
        // in Submit, which empties the sending conversation's draft.
        question.TextChanged += delegate
        {
            if (active != null)
            {
                active.Draft = question.Text;
            }
            UpdateComposer();
        };
        question.GotFocus += delegate { UpdateComposer(); };
        question.LostFocus += delegate { UpdateComposer(); };
        // Plain Enter submits, and SuppressKeyPress keeps it from inserting a newline. Shift+Enter
        // has a modifier, so it falls through and adds a line break.
        question.KeyDown += async delegate(object sender, KeyEventArgs args)
        {
            if (args.KeyCode == Keys.Return && args.Modifiers == Keys.None && !question.Composing)
            {
                args.SuppressKeyPress = true;
                await Submit();
            }
        };
        // The send button doubles as the stop button while a request is pending.
        send.Click += async delegate
        {
            if (request != null)
            {
                Stop();
                return;
            }
            await Submit();
        };
        newChat.Click += delegate { StartNewConversation(); };
        connection.Click += delegate { ShowConnectionSettings(FindForm()); };
        recent.DrawItem += DrawSession;
        recent.SelectedIndexChanged += delegate
        {
            if (!refreshingSessions && recent.SelectedItem != null)
            {
                ShowConversation((Conversation)recent.SelectedItem);
            }
        };
        tips.SetToolTip(send, "Enter 发送，Shift+Enter 换行");

        // When loading fails, defaults are used. The message is written after SetProject, because
        // ShowConversation clears the status text.
        string loadError = "";
        try
        {
            options = LocalAiOptions.Load();
        }
        catch (Exception failure)
        {
            options = new LocalAiOptions();
            loadError = "无法加载模型设置。 " + failure.Message;
        }
        SetProject(projectFile);
        status.Text = loadError;
    }

    private Control BuildHeader()
    {
        chatTitle.Margin = new Padding(26, 4, 26, 4);
        chatTitle.UseMnemonic = false;
        chatTitle.AccessibleName = "当前对话标题";
        return chatTitle;
    }

    /// <summary>
    /// Rows from top to bottom: title, new-chat button, project label, list heading, the session
    /// list taking the spare height, and the settings button.
    /// </summary>
    private Control BuildSidebar()
    {
        TableLayoutPanel sidebar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(16, 13, 16, 13),
            Margin = Padding.Empty,
            BackColor = WorkspaceStyle.Header,
            AccessibleName = "对话侧栏"
        };
        sidebar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (int height in new[] { 34, 42, 34, 26 })
        {
            sidebar.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        }
        sidebar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        sidebar.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        sidebar.Controls.Add(WorkspaceStyle.Label("对话", 15, true), 0, 0);
        newChat.Dock = connection.Dock = DockStyle.Fill;
        newChat.Margin = connection.Margin = new Padding(0, 5, 0, 4);
        newChat.AutoSize = connection.AutoSize = false;
        sidebar.Controls.Add(newChat, 0, 1);
        projectLabel.ForeColor = WorkspaceStyle.Muted;
        projectLabel.UseMnemonic = false;
        sidebar.Controls.Add(projectLabel, 0, 2);
        Label recentHeading = WorkspaceStyle.Label("最近对话", 9, true);
        recentHeading.ForeColor = WorkspaceStyle.Muted;
        sidebar.Controls.Add(recentHeading, 0, 3);
        sidebar.Controls.Add(recent, 0, 4);
        sidebar.Controls.Add(connection, 0, 5);
        return sidebar;
    }

    /// <summary>
    /// Index is negative when there is no item to draw. High-contrast mode swaps to system colours.
    /// NoPrefix shows an ampersand in a title literally, and text is inset 9 pixels on each side.
    /// </summary>
    private void DrawSession(object sender, DrawItemEventArgs args)
    {
        if (args.Index < 0)
        {
            return;
        }
        bool selected = (args.State & DrawItemState.Selected) != 0;
        Color background = selected ? WorkspaceStyle.Selected : WorkspaceStyle.Header;
        Color text = WorkspaceStyle.Ink;
        if (SystemInformation.HighContrast)
        {
            background = selected ? SystemColors.Highlight : SystemColors.Control;
            text = selected ? SystemColors.HighlightText : SystemColors.ControlText;
        }
        using (SolidBrush brush = new SolidBrush(background))
        {
            args.Graphics.FillRectangle(brush, args.Bounds);
        }
        Rectangle bounds = Rectangle.Inflate(args.Bounds, -9, 0);
        TextRenderer.DrawText(args.Graphics, recent.Items[args.Index].ToString(), recent.Font, bounds, text,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        args.DrawFocusRectangle();
    }

    /// <summary>
    /// The 44% and 56% rows around the fixed rows place the title, hint and starter buttons a
    /// little above centre. The starter row is passed out so the constructor can keep it in the
    /// readonly `suggestions` field.
    /// </summary>
    private Control BuildEmptyView(out Control suggestionRow)
    {
        TableLayoutPanel empty = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Margin = Padding.Empty
        };
        empty.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        empty.RowStyles.Add(new RowStyle(SizeType.Percent, 44));
        empty.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        empty.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        empty.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        empty.RowStyles.Add(new RowStyle(SizeType.Percent, 56));
        emptyTitle.TextAlign = emptyHint.TextAlign = ContentAlignment.MiddleCenter;
        emptyHint.ForeColor = WorkspaceStyle.Muted;
        empty.Controls.Add(emptyTitle, 0, 1);
        empty.Controls.Add(emptyHint, 0, 2);
        FlowLayoutPanel starterRow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.None,
            WrapContents = false,
            Margin = new Padding(0, 8, 0, 0)
        };
        starterRow.Controls.AddRange(new Control[]
        {
            Starter("提交 360 渲染", "帮我渲染 地图名 序列名 8K 上下 360 双目"),
            Starter("查看渲染进度", "查看当前工程最近的渲染任务，告诉我目前进度和接下来要做什么。"),
            Starter("查看 MRQ 参数", "读取当前工程最近的渲染任务，列出输出分辨率、帧段和采样参数。"),
            Starter("排查渲染失败", "查看当前工程最近失败的渲染任务，按日志说明失败阶段和可能原因。")
        });
        empty.Controls.Add(starterRow, 0, 3);
        suggestionRow = starterRow;
        return empty;
    }

    /// <summary>
    /// A starter replaces the input text, which through TextChanged also becomes the draft.
    /// UpdateComposer disables the starters once the input has text, so typed text is not
    /// overwritten.
    /// </summary>
    private WorkspaceButton Starter(string caption, string text)
    {
        return WorkspaceStyle.Button(caption, delegate
        {
            question.Text = text;
            FocusInput();
        });
    }

    /// <summary>
    /// The placeholder label sits in front of the input in the same host. Clicking it focuses the
    /// input, or opens settings when no model is enabled, since the input is disabled then.
    /// </summary>
    private Control BuildComposer()
    {
        ComposerSurface composer = new ComposerSurface
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 11, 9, 6),
            Margin = Padding.Empty,
            AccessibleName = "对话输入区"
        };
        TableLayoutPanel layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = WorkspaceStyle.Surface,
            Margin = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));

        Panel inputHost = new Panel { Dock = DockStyle.Fill, Margin = new Padding(1, 0, 3, 3) };
        inputHost.Controls.AddRange(new Control[] { question, placeholder });
        placeholder.TextAlign = ContentAlignment.TopLeft;
        placeholder.ForeColor = WorkspaceStyle.Muted;
        placeholder.Click += delegate
        {
            if (options.enabled) { FocusInput(); } else { connection.PerformClick(); }
        };
        placeholder.BringToFront();
        layout.Controls.Add(inputHost, 0, 0);

        TableLayoutPanel bar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty
        };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        model.ForeColor = WorkspaceStyle.Muted;
        model.UseMnemonic = false;
        bar.Controls.Add(model, 0, 0);
        Label hint = WorkspaceStyle.Label("Shift+Enter 换行", 9, false);
        hint.ForeColor = WorkspaceStyle.Muted;
        hint.AutoSize = true;
        hint.Dock = DockStyle.None;
        hint.Anchor = AnchorStyles.Right;
        hint.Margin = new Padding(6, 0, 12, 0);
        bar.Controls.Add(hint, 1, 0);
        send.Anchor = AnchorStyles.Right;
        send.MinimumSize = new Size(66, 30);
        send.Primary = true;
        bar.Controls.Add(send, 2, 0);
        layout.Controls.Add(bar, 0, 1);
        composer.Controls.Add(layout);
        // The surface repaints on focus changes so its border colour matches the input's focus.
        question.GotFocus += delegate { composer.Invalidate(); };
        question.LostFocus += delegate { composer.Invalidate(); };
        return composer;
    }

    /// <summary>
    /// Returns early when the project is unchanged, compared without case, and a conversation is
    /// already shown. Because `active` starts null, the call from the constructor always goes
    /// through. A pending request is cancelled before switching; Submit itself clears `request`
    /// later.
    /// </summary>
    internal void SetProject(string filename)
    {
        if (active != null && string.Equals(filename, project, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (request != null)
        {
            Stop();
        }
        project = filename;
        projectLabel.Text = string.IsNullOrEmpty(project) ? "当前工程 · 未选择" : "当前工程 · " + Path.GetFileNameWithoutExtension(project);
        tips.SetToolTip(projectLabel, project ?? "");
        SelectConversation();
    }

    /// <summary>
    /// Finds or creates the group for the current key; a new group starts with one empty
    /// conversation. Its last selected conversation is then shown and the sidebar rebuilt.
    /// </summary>
    private void SelectConversation()
    {
        // Upper-casing makes project paths that differ only in case share a group, matching the
        // case-insensitive check in SetProject.
        Tuple<string, string, string, string> key = Tuple.Create((project ?? "").ToUpperInvariant(), options.ProviderName,
            options.Address, options.Model);
        if (!conversations.TryGetValue(key, out group))
        {
            group = new ConversationGroup { Selected = new Conversation() };
            group.Sessions.Add(group.Selected);
            conversations.Add(key, group);
        }
        ShowConversation(group.Selected);
        RefreshSidebar();
    }

    /// <summary>
    /// Restoring the draft raises TextChanged, which writes the same text back to the draft.
    /// </summary>
    private void ShowConversation(Conversation conversation)
    {
        active = group.Selected = conversation;
        question.Text = active.Draft;
        status.Text = "";
        Display(true);
    }

    /// <summary>
    /// Rebuilds the list from the group's session order and reselects the active conversation.
    /// </summary>
    private void RefreshSidebar()
    {
        refreshingSessions = true;
        recent.BeginUpdate();
        try
        {
            recent.Items.Clear();
            foreach (Conversation session in group.Sessions)
            {
                recent.Items.Add(session);
            }
            try
            {
                recent.SelectedItem = active;
            }
            catch (ArgumentOutOfRangeException)
            {
                // Mono's ListBox, when its handle exists but it is shorter than one row (as in the
                // constructor), scrolls past the last item while selecting it and then throws. The
                // selection is already made, so only the top row is set back.
                recent.TopIndex = 0;
            }
        }
        finally
        {
            recent.EndUpdate();
            refreshingSessions = false;
        }
    }

    /// <summary>
    /// Returns early when no panel host is found for the owner. Settings are refused while a reply
    /// is pending. After OK, the new options can change the conversation key, so SelectConversation
    /// may move to a different group.
    /// </summary>
    internal async void ShowConnectionSettings(Control owner)
    {
        WorkspacePanels panels = WorkspacePanels.Find(owner);
        if (panels == null)
        {
            return;
        }
        if (request != null)
        {
            panels.Notify("模型设置", "当前对话结束后即可更改模型设置。");
            return;
        }
        LocalAiSettingsView settings = new LocalAiSettingsView(client, options);
        if (await panels.Show(settings, null) == DialogResult.OK && !IsDisposed)
        {
            options = settings.Result;
            SelectConversation();
            status.Text = options.enabled ? "已保存模型设置。" : "AI 对话已关闭。";
        }
        // The panel host leaves the panel to its caller, so it is disposed here; that also cancels
        // a connection test still running.
        settings.Dispose();
    }

    /// <summary>
    /// Does nothing while a reply is pending. If the active conversation has no turns and no draft,
    /// it is reused instead of adding another blank session. A new session goes to the top of the
    /// list.
    /// </summary>
    private void StartNewConversation()
    {
        if (request != null)
        {
            return;
        }
        if (active.Turns.Count > 0 || active.Draft.Length > 0)
        {
            Conversation replacement = new Conversation();
            group.Sessions.Insert(0, replacement);
            ShowConversation(replacement);
            RefreshSidebar();
        }
        FocusInput();
    }

    /// <summary>
    /// Shows either the transcript or the empty view, and refreshes the title, the model label and
    /// the texts that depend on whether a model is enabled. The title is tagged with
    /// DesktopUiSnapshot.PrivateText only once there are turns; the default title carries no tag.
    /// </summary>
    private void Display(bool latest)
    {
        bool hasTurns = active.Turns.Count > 0;
        chatTitle.Text = active.Title;
        chatTitle.Tag = hasTurns ? DesktopUiSnapshot.PrivateText : null;
        transcript.Visible = hasTurns;
        emptyView.Visible = !hasTurns;
        if (hasTurns)
        {
            transcript.Display(active.Turns, latest);
        }
        else
        {
            transcript.Clear();
        }
        emptyTitle.Text = options.enabled ? "问问当前工程" : "连接模型后开始对话";
        emptyHint.Text = options.enabled ? "输入关卡、序列和全景规格即可提交渲染。" : "在模型设置中选择本地 Ollama 或云端 API。";
        suggestions.Visible = options.enabled;
        // With a model name the label reads provider, a dot separator and the model; with an empty
        // name it reads just the provider.
        model.Text = options.enabled ? options.ProviderName + (options.Model.Length > 0 ? " · " + options.Model : "") : "模型未启用";
        tips.SetToolTip(model, model.Text);
        UpdateComposer();
    }

    /// <summary>
    /// Returns while options or the active conversation are not yet set. Text changes made during
    /// construction can arrive before then.
    /// </summary>
    private void UpdateComposer()
    {
        if (options == null || active == null)
        {
            return;
        }
        bool sending = request != null;
        bool ready = options.enabled;
        question.Enabled = ready;
        placeholder.Text = ready ? "输入你的问题…" : "启用模型后可发送消息";
        placeholder.Visible = question.TextLength == 0 && !question.Focused;
        send.Text = sending ? "停止" : "发送";
        send.AccessibleName = sending ? "停止本轮对话" : "发送消息";
        send.Primary = !sending;
        // While sending, the stop button is disabled once cancellation has been requested, so a
        // second stop is not possible. Otherwise sending needs an enabled model and non-blank
        // text.
        send.Enabled = sending ? !request.IsCancellationRequested : ready && !string.IsNullOrWhiteSpace(question.Text);
        connection.Enabled = !sending;
        // Session switching and new chat stay locked while a reply is pending, so the active
        // conversation normally stays fixed during Submit.
        newChat.Enabled = recent.Enabled = !sending;
        suggestions.Enabled = string.IsNullOrWhiteSpace(question.Text);
        tips.SetToolTip(send, sending ? "停止等待本轮回复" : "Enter 发送，Shift+Enter 换行");
    }

    /// <summary>
    /// Moves the caret to the end after focusing, so starter text can be extended straight away.
    /// </summary>
    private void FocusInput()
    {
        if (question.Enabled && question.Focus())
        {
            question.SelectionStart = question.TextLength;
        }
    }

    /// <summary>
    /// Does nothing when there is no request or it is already cancelled. Cancel can throw
    /// AggregateException when a registered callback fails; the status then asks the user to wait.
    /// </summary>
    private void Stop()
    {
        if (request == null || request.IsCancellationRequested)
        {
            return;
        }
        try
        {
            request.Cancel();
            status.Text = "正在停止本轮对话…";
        }
        catch (AggregateException)
        {
            status.Text = "AI 进程仍在退出，请稍候。";
        }
        UpdateComposer();
    }

    /// <summary>
    /// Records the turn before sending, so the question appears at once. It then awaits the client
    /// and merges the reply into the conversation captured at the start, which stays the target
    /// even if the shown conversation changes meanwhile. The whole turn completes before `request`
    /// is cleared.
    /// </summary>
    private async Task Submit()
    {
        if (!options.enabled || request != null || string.IsNullOrWhiteSpace(question.Text))
        {
            return;
        }
        Conversation owner = active;
        string text = question.Text;
        AiChatTurn turn = new AiChatTurn(text.Trim(), options.Model);
        if (owner.Turns.Count == 0)
        {
            // The title is the first line of the first question. A 70-character line becomes its
            // first 64 characters plus an ellipsis. If the 64th character is a high surrogate, the
            // cut is made at 63 so a surrogate pair is not split.
            string title = turn.Question.Split(new[] { '\r', '\n' }, 2)[0].Trim();
            if (title.Length > 64)
            {
                title = title.Substring(0, char.IsHighSurrogate(title[63]) ? 63 : 64) + "…";
            }
            owner.Title = title;
        }
        owner.Turns.Add(turn);
        // Moves the conversation to the top of the sidebar.
        group.Sessions.Remove(owner);
        group.Sessions.Insert(0, owner);
        RefreshSidebar();
        // Clearing raises TextChanged while the owner is still active, so the owner's draft
        // becomes empty.
        question.Clear();
        // The source is stored in `request` for Stop and cleared in finally before the using block
        // disposes it.
        using (System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource())
        {
            request = cancellation;
            status.Text = "助手正在处理请求…";
            Display(true);
            FocusInput();
            try
            {
                // The context sent here holds only earlier turns; this question is added to it
                // after the reply arrives.
                LocalAiReply reply = await client.ChatAsync(options, project, turn.Question, owner.Context, owner.Summary,
                    owner.RenderDraft, cancellation.Token);
                // The control can be disposed while awaiting; Dispose calls Stop, and nothing more
                // is touched here.
                if (IsDisposed)
                {
                    return;
                }
                // The reply reports how many of the oldest context entries it dropped. That count
                // is applied only when it fits: with 10 entries and 4 dropped, the first 4 are
                // removed.
                if (reply.dropped > 0 && reply.dropped <= owner.Context.Count)
                {
                    owner.Context.RemoveRange(0, reply.dropped);
                }
                // A null summary keeps the previous one.
                owner.Summary = reply.summary ?? owner.Summary;
                // A submitted render clears the carried draft. A new draft replaces it. Otherwise
                // the old draft is kept for the next request.
                if (reply.render_submitted)
                {
                    owner.RenderDraft = null;
                }
                else if (reply.render_draft != null)
                {
                    owner.RenderDraft = reply.render_draft;
                }
                owner.Context.Add(new LocalAiMessage { role = "user", content = turn.Question });
                string answer = reply.answer ?? "";
                // The stored answer is cut to 20000 characters.
                owner.Context.Add(new LocalAiMessage { role = "assistant", content = answer.Substring(0, Math.Min(20000, answer.Length)) });
                // Keeps the newest 16 entries, which is eight question-and-answer pairs. With 18
                // entries the first 2 are removed.
                if (owner.Context.Count > 16)
                {
                    owner.Context.RemoveRange(0, owner.Context.Count - 16);
                }
                turn.Reply = reply;
                if (owner == active)
                {
                    status.Text = "";
                }
            }
            catch (Exception failure)
            {
                if (IsDisposed)
                {
                    return;
                }
                bool stopped = cancellation.IsCancellationRequested;
                turn.Notice = stopped ? "本轮已停止。" : "发送失败 · " + failure.Message;
                // Restores the question as the draft so it can be sent again, but only if nothing
                // new was typed for this conversation meanwhile. The input box changes only when
                // that conversation is still shown.
                if (owner.Draft.Length == 0)
                {
                    owner.Draft = text;
                    if (owner == active)
                    {
                        question.Text = text;
                    }
                }
                if (owner == active)
                {
                    status.Text = "";
                }
            }
            finally
            {
                // Cleared before the refresh below, so the button returns to "send". A
                // conversation that is no longer shown only needs the composer states updated.
                request = null;
                if (!IsDisposed)
                {
                    if (owner == active)
                    {
                        Display(false);
                    }
                    else
                    {
                        UpdateComposer();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stop cancels a pending request, so Submit's continuation finds the control disposed and
    /// returns without touching it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Stop();
            tips.Dispose();
        }
        base.Dispose(disposing);
    }
}
