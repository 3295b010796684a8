/*
 * Renders a list of chat turns into a read-only rich text box by building a whole RTF document on
 * every Display call. The user's question is set right-aligned, and the reply is read as light
 * Markdown: fenced code, headings, list items, inline code and bold. AiChatTurn holds one
 * exchange, and its Reply stays null while the answer is pending. Each Display replaces all the
 * text, so it first saves the selection and scroll offset and restores them unless the reader was
 * near the bottom, in which case it scrolls to the end. The followingLatest flag, kept by
 * scrolling, lets a resize re-pin the view to the latest content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// One question and its reply; Question and Model are fixed at creation, while Reply and Notice are
/// filled in later.
/// </summary>
sealed class AiChatTurn
{
    internal readonly string Question;
    internal readonly string Model;
    /// <summary>
    /// While this is null, Display shows Notice, or the waiting line when Notice is also null.
    /// </summary>
    internal LocalAiReply Reply;
    internal string Notice;
    internal AiChatTurn(string question, string model)
    {
        Question = question;
        Model = model;
    }
}

sealed class AiChatTranscript : RichTextBox
{
    /// <summary>
    /// Message IDs sent through SendMessage with a Point to read and write the scroll offset, so a
    /// rebuild can return to the same view.
    /// </summary>
    private const int GetScrollPosition = 0x04DD;
    private const int SetScrollPosition = 0x04DE;
    /// <summary>
    /// True while the view sits at or near the bottom; set by OnVScroll, ScrollToLatest and
    /// Display, and read by OnSizeChanged.
    /// </summary>
    private bool followingLatest = true;
    internal AiChatTranscript()
    {
        Dock = DockStyle.Fill;
        Margin = new Padding(0, 0, 0, 11);
        BorderStyle = BorderStyle.None;
        BackColor = WorkspaceStyle.Paper;
        ForeColor = WorkspaceStyle.Ink;
        ReadOnly = true;
        DetectUrls = false;
        ScrollBars = RichTextBoxScrollBars.Vertical;
        AccessibleName = "对话消息";
    }
    internal void Display(IList<AiChatTurn> turns, bool jumpToLatest = false)
    {
        Point position = Point.Empty;
        // Decided before Rtf is replaced, because the new text would change what IsNearEnd
        // measures.
        bool follow = jumpToLatest || IsNearEnd();
        int selectionStart = SelectionStart;
        int selectionLength = SelectionLength;
        // The offset is read only when it will be restored; a following view ignores it.
        if (!follow) SendMessage(Handle, GetScrollPosition, IntPtr.Zero, ref position);
        // Font 0 is the body font and font 1 is monospace. The colour table opens with an empty
        // auto entry, so the four AppendColor entries become \cf1 Ink, \cf2 Muted, \cf3 Accent and
        // \cf4 Header, and \highlight4 uses Header as the code background.
        StringBuilder rtf = new StringBuilder("{\\rtf1\\ansi\\deff0\\uc1{\\fonttbl{\\f0 Microsoft YaHei UI;}{\\f1 Consolas;}}{\\colortbl;");
        AppendColor(rtf, WorkspaceStyle.Ink);
        AppendColor(rtf, WorkspaceStyle.Muted);
        AppendColor(rtf, WorkspaceStyle.Accent);
        AppendColor(rtf, WorkspaceStyle.Header);
        rtf.Append("}");
        foreach (AiChatTurn turn in turns)
        {
            // The question header and lines are right-aligned with a wide left indent, which
            // places the user's side on the right.
            Paragraph(rtf, "\\qr\\li2100\\ri230\\sb220\\sa95\\fs19\\b\\cf3", "你");
            foreach (string line in SplitLines(turn.Question))
                Paragraph(rtf, "\\qr\\li2100\\ri230\\sa35\\fs22\\cf1", line);
            // The model name is passed as meta, so it follows the title in small muted text.
            Paragraph(rtf, "\\ql\\ri260\\sb235\\sa100\\fs21\\b\\cf1", "Selvefen 助手", false, turn.Model);
            if (turn.Reply != null)
            {
                AppendAnswer(rtf, turn.Reply.answer);
                if (turn.Reply.tools != null && turn.Reply.tools.Length > 0)
                {
                    // Distinct collapses repeated tools for the label list, but the count uses the
                    // full array; tools {list_jobs, job_logs, list_jobs} lists two labels and
                    // appends 3. Names without a label are shown as they are.
                    var labels = turn.Reply.tools.Distinct().Select(
                        name => name != null && ToolLabels.ContainsKey(name) ? ToolLabels[name] : name);
                    string text = "Selvefen 工具 · " + string.Join("、", labels);
                    if (turn.Reply.tools.Length != 1) text += "（" + turn.Reply.tools.Length + " 次）";
                    Paragraph(rtf, "\\ql\\ri260\\sb65\\sa100\\fs18\\cf2", text);
                }
            }
            else Paragraph(rtf, "\\ql\\ri260\\sa100\\fs21\\cf2", turn.Notice ?? "正在等待回复…");
        }
        rtf.Append("}");
        Rtf = rtf.ToString();
        if (follow) ScrollToLatest();
        else
        {
            // Clamps the old selection to the new text: if the text shrinks to 300 characters and
            // the selection was 280 with length 50, it becomes 280 with length 20.
            Select(Math.Min(selectionStart, TextLength), Math.Min(selectionLength, Math.Max(TextLength - selectionStart, 0)));
            SendMessage(Handle, SetScrollPosition, IntPtr.Zero, ref position);
            // Restoring an earlier position means the reader is not following, so a later resize
            // will not jump to the end.
            followingLatest = false;
        }
    }
    protected override void OnVScroll(EventArgs args)
    {
        base.OnVScroll(args);
        followingLatest = IsNearEnd();
    }
    protected override void OnSizeChanged(EventArgs args)
    {
        // Read before the base handler runs so it reflects the view as it was before the resize.
        bool follow = followingLatest;
        base.OnSizeChanged(args);
        // Changing the chat panel width changes every wrapped line. Re-pin to the latest content if the
        // user was already reading there, without forcing focus or caret movement into the transcript.
        if (follow && IsHandleCreated && Visible && TextLength > 0)
            BeginInvoke(new MethodInvoker(() => { if (!IsDisposed && Visible) ScrollToLatest(); }));
    }
    /// <summary>
    /// True with no handle or no text, so a fresh transcript starts out following. With a client
    /// height of 400 and a font height of 20, the view counts as near the end while the last
    /// character's top is above 440.
    /// </summary>
    private bool IsNearEnd()
    {
        if (!IsHandleCreated || TextLength == 0) return true;

        Point lastCharacter = GetPositionFromCharIndex(TextLength - 1);
        return lastCharacter.Y < ClientSize.Height + (Font.Height * 2);
    }
    /// <summary>
    /// Moves the caret to the end and scrolls it into view without focusing the control.
    /// </summary>
    private void ScrollToLatest()
    {
        Select(TextLength, 0);
        ScrollToCaret();
        followingLatest = true;
    }
    /// <summary>
    /// A line starting with ``` after leading spaces toggles code mode and is not shown itself.
    /// Code lines keep their indentation, use the monospace font and skip inline Markdown, and an
    /// unclosed fence leaves every remaining line as code. Blank lines outside code become tiny
    /// \fs9 paragraphs that act as spacing.
    /// </summary>
    private static void AppendAnswer(StringBuilder rtf, string answer)
    {
        bool code = false;
        foreach (string line in SplitLines(answer))
        {
            string trimmed = line.TrimStart();
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                code = !code;
            }
            else if (code)
            {
                Paragraph(rtf, "\\ql\\li180\\ri260\\sa18\\f1\\fs20\\cf1\\highlight4", line, false);
            }
            else
            {
                Match heading = Heading.Match(trimmed);
                // Heading is tested first, so "# - item" is shown as a heading and not as a list
                // item.
                Match list = ListMarker.Match(line);
                if (heading.Success)
                {
                    Paragraph(rtf, "\\ql\\ri260\\sb80\\sa75\\fs23\\b\\cf1", heading.Groups[1].Value, true);
                }
                else if (list.Success)
                {
                    string marker = list.Groups[1].Value;
                    // The bullets -, + and * become a bullet sign, while numbered markers such as
                    // "12." or "3)" are kept. The hanging indent and tab stop line up the text
                    // after the marker.
                    if (marker.Length == 1) marker = "•";
                    Paragraph(rtf, "\\ql\\li365\\fi-300\\tx365\\ri260\\sa45\\fs22\\cf1", marker + "\t" + list.Groups[2].Value, true);
                }
                else
                {
                    Paragraph(rtf, trimmed.Length == 0 ? "\\ql\\fs9" : "\\ql\\ri260\\sa55\\fs22\\cf1", line, true);
                }
            }
        }
    }
    /// <summary>
    /// CRLF and lone CR both become LF, and null yields one empty line, so a null question still
    /// produces one paragraph.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text)
    {
        return (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    }
    /// <summary>
    /// Group 1 is inline code, while groups 2 and 3 are bold; spans cannot nest or cross lines.
    /// </summary>
    private static readonly Regex Inline = new Regex("`([^`\\n]+)`|\\*\\*([^*\\n]+)\\*\\*|__([^_\\n]+)__");
    private static readonly Regex Heading = new Regex("^#{1,6}\\s+(.+)$");
    private static readonly Regex ListMarker = new Regex("^\\s*([-+*]|\\d{1,3}[.)])\\s+(.+)$");
    private static readonly Dictionary<string, string> ToolLabels = new Dictionary<string, string>
    {
        { "connect_software", "检查软件连接" }, { "list_jobs", "查询渲染任务" }, { "job_status", "查看任务状态" },
        { "mrq_settings", "读取 MRQ 参数" }, { "resolve_render_assets", "核对 UE 资源" }, { "create_render_task", "新建 UE 渲染任务" },
        { "start_render_task", "提交本机渲染" }, { "job_failure", "排查失败" }, { "job_logs", "读取日志" },
        { "job_outputs", "检查输出" }, { "interconnect_status", "查看互联状态" }
    };
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr unused, ref Point point);
    /// <summary>
    /// \pard\plain resets paragraph and character formatting so that no style carries over from the
    /// previous paragraph. In Markdown mode, the text between matches is escaped plainly and each
    /// match is wrapped in its own RTF group.
    /// </summary>
    private static void Paragraph(StringBuilder rtf, string style, string text, bool markdown = false, string meta = null)
    {
        rtf.Append("\\pard\\plain\\f0").Append(style).Append(' ');
        if (markdown)
        {
            int cursor = 0;
            foreach (Match match in Inline.Matches(text))
            {
                Escape(rtf, text.Substring(cursor, match.Index - cursor));
                bool code = match.Groups[1].Success;
                rtf.Append(code ? "{\\f1\\fs20\\highlight4 " : "{\\b ");
                Escape(rtf, code ? match.Groups[1].Value : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value);
                rtf.Append('}');
                cursor = match.Index + match.Length;
            }
            Escape(rtf, text.Substring(cursor));
        }
        else Escape(rtf, text);
        // The meta text follows three spaces, with bold turned off, in the muted colour and a
        // smaller size.
        if (!string.IsNullOrEmpty(meta)) { rtf.Append("\\b0\\cf2\\fs18   "); Escape(rtf, meta); }
        rtf.Append("\\par ");
    }
    private static void AppendColor(StringBuilder rtf, Color color)
    {
        rtf.Append("\\red").Append(color.R).Append("\\green").Append(color.G).Append("\\blue").Append(color.B).Append(';');
    }
    private static void Escape(StringBuilder rtf, string text)
    {
        foreach (char character in text)
        {
            if (character == '\\' || character == '{' || character == '}') rtf.Append('\\').Append(character);
            else if (character == '\t') rtf.Append("\\tab ");
            else if (character >= ' ' && character < 127) rtf.Append(character);
            else if (character >= 160) rtf.Append("\\u").Append((short)character).Append('?');
        }
    }
}
