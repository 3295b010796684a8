/*
 * Two WinForms pages show a local render task. LocalRenderPage switches between an idle prompt and
 * a task area with the title, frame counters, a progress bar and the preferred output folder.
 * LocalOutputPage lists every output folder with whether it exists on disk, keeps the selection
 * across refreshes and opens the selected folder. Callers push data in through Empty and Display,
 * and user actions come back out through the Action delegates passed to the constructors.
 * OutputFolder is the name and path pair both pages consume.
 */
using PriveTor;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Built once in the constructor; afterwards only Empty, Display and the progress helpers change
/// the text, visibility and row heights of the controls created here.
/// </summary>
internal sealed class LocalRenderPage : UserControl
{
    private readonly TableLayoutPanel taskArea;
    private readonly Label idle;
    private readonly WorkspaceButton reviewButton, renderButton, outputButton;
    private readonly Label title = TextLine("", 21, true), context = TextLine("", 10, false), stage = TextLine("", 19, true),
        progressText = TextLine("", 10, false), message = TextLine("", 10, false), range = TextLine("", 14, true),
        timeline = TextLine("", 14, true), written = TextLine("", 14, true), outputKind = TextLine("", 14, true),
        outputPath = TextLine("", 10, false);
    private readonly Panel track = new Panel { Dock = DockStyle.Fill, Margin = new Padding(3, 8, 3, 8) }, fill = new Panel(), body = new Panel
    {
        Dock = DockStyle.Fill,
        Margin = Padding.Empty
    };
    private readonly ToolTip tips = new ToolTip();
    /// <summary>
    /// Row styles at index 2 and 3 of the render section, holding the progress text and the bar
    /// track; SetProgress collapses them to zero height when there is nothing to show.
    /// </summary>
    private readonly RowStyle progressLine, progressTrack;
    /// <summary>
    /// Last progress ratio in the range 0 to 1, kept so DrawProgress can resize the fill again
    /// whenever the track itself is resized.
    /// </summary>
    private double fraction;

    internal LocalRenderPage(Action pickProject, Action review, Action openRender, Action openOutputs)
    {
        Dock = DockStyle.Fill;
        BackColor = DispatchRouteView.Paper;
        ForeColor = DispatchRouteView.Ink;
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 14, 24, 18),
            ColumnCount = 1,
            RowCount = 3
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 63));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        reviewButton = WorkspaceStyle.Button("核对并确认…", review);
        reviewButton.Primary = true;
        renderButton = WorkspaceStyle.Button("查看渲染", openRender);
        root.Controls.Add(WorkspaceStyle.Heading(title,
            WorkspaceStyle.Button("选择工程…", pickProject), reviewButton, renderButton), 0, 0);
        context.ForeColor = WorkspaceStyle.Muted;
        root.Controls.Add(context, 0, 1);
        root.Controls.Add(body, 0, 2);

        taskArea = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 252,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        taskArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        taskArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        // Six absolute heights give seven rows: caption 29, stage 51, progress text 24, track 19,
        // indicators 59, message 48, then a percent filler row.
        var render = Section(new Padding(0, 4, 8, 0), 29, 51, 24, 19, 59, 48);
        progressLine = render.RowStyles[2];
        progressTrack = render.RowStyles[3];
        render.Controls.Add(TextLine("渲染进度", 10, true), 0, 0);
        render.Controls.Add(stage, 0, 1);
        render.Controls.Add(progressText, 0, 2);
        track.BackColor = PerformanceChart.Sand;
        fill.BackColor = PerformanceChart.Brown;
        track.Controls.Add(fill);
        // Redrawing on resize keeps the fill width proportional to fraction when the page is
        // resized.
        track.Resize += (s, e) => DrawProgress();
        render.Controls.Add(track, 0, 3);
        var indicators = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 2,
            Margin = new Padding(0, 4, 0, 0)
        };
        indicators.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
        indicators.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var captions = new[] { "任务帧范围", "时间线帧", "已写出文件" };
        var values = new[] { range, timeline, written };
        for (int i = 0; i < captions.Length; i++)
        {
            // Each of the three indicator columns gets an equal share, 100/3 percent.
            indicators.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / captions.Length));
            var caption = TextLine(captions[i], 10, false);
            caption.ForeColor = PerformanceChart.Muted;
            indicators.Controls.Add(caption, i, 0);
            indicators.Controls.Add(values[i], i, 1);
        }

        render.Controls.Add(indicators, 0, 4);
        message.ForeColor = PerformanceChart.Muted;
        message.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        render.Controls.Add(message, 0, 5);
        taskArea.Controls.Add(render, 0, 0);
        // Output section rows: caption 29, folder kind 47, path 66, button 40, plus the filler
        // row.
        var output = Section(new Padding(6, 4, 0, 0), 29, 47, 66, 40);
        output.Controls.Add(TextLine("本机输出", 10, true), 0, 0);
        output.Controls.Add(outputKind, 0, 1);
        outputPath.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        outputPath.ForeColor = PerformanceChart.Muted;
        output.Controls.Add(outputPath, 0, 2);
        outputButton = WorkspaceStyle.Button("查看输出", openOutputs);
        outputButton.Dock = DockStyle.None;
        outputButton.Anchor = AnchorStyles.Left;
        output.Controls.Add(outputButton, 0, 3);
        taskArea.Controls.Add(output, 1, 0);
        idle = TextLine("", 13, false);
        idle.Dock = DockStyle.Top;
        idle.Height = 81;
        idle.Padding = new Padding(15, 0, 15, 0);
        idle.BackColor = WorkspaceStyle.Surface;
        idle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // taskArea and idle are both docked Top in body; Empty and Display show exactly one of
        // them and bring it to the front.
        body.Controls.Add(taskArea);
        body.Controls.Add(idle);
        Controls.Add(root);
        // The page starts in the idle state with no project, so the render button is hidden.
        Empty(null, "在 UE 的影片渲染队列提交后台任务，或选择已有工程。");
    }

    /// <summary>
    /// Adds one absolute row per given height and then a trailing 100 percent row that absorbs
    /// leftover space. The border is redrawn on every paint.
    /// </summary>
    private static TableLayoutPanel Section(Padding margin, params int[] heights)
    {
        var section = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = margin,
            Padding = new Padding(16, 8, 16, 3),
            ColumnCount = 1,
            RowCount = heights.Length + 1,
            BackColor = WorkspaceStyle.Surface
        };
        section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        foreach (int value in heights)
            section.RowStyles.Add(new RowStyle(SizeType.Absolute, value));
        section.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        section.Paint += (sender, args) => ControlPaint.DrawBorder(args.Graphics, section.ClientRectangle, WorkspaceStyle.Line,
            ButtonBorderStyle.Solid);
        return section;
    }
    internal static Label TextLine(string value, float size, bool bold = false) { return WorkspaceStyle.Label(value, size, bold); }

    /// <summary>
    /// The error flag only changes the title text. The render button stays visible only for a
    /// non-blank project path, and the review button is always hidden here.
    /// </summary>
    internal void Empty(string project, string prompt, bool error = false)
    {
        title.Text = error ? "当前任务暂不可读" : "暂无渲染任务";
        SetContext(project);
        idle.Text = prompt;
        taskArea.Visible = false;
        idle.Visible = true;
        idle.BringToFront();
        renderButton.Visible = !string.IsNullOrWhiteSpace(project);
        reviewButton.Visible = false;
    }

    private void SetContext(string project)
    {
        // Example: project "C:\Work\Film.uproject" on host HOST gives "本机渲染 · HOST    /    Film";
        // a blank project drops everything after the machine name.
        context.Text = "本机渲染 · " + Environment.MachineName + (string.IsNullOrWhiteSpace(project)
            ? "" : "    /    " + Path.GetFileNameWithoutExtension(project));
    }

    /// <summary>
    /// Fills the task area from one snapshot. folders must be non-null because Length and
    /// FirstOrDefault are called on it.
    /// </summary>
    internal void Display(RenderTaskSnapshot task, string phase, OutputFolder[] folders)
    {
        var item = task.Item;
        var state = task.State;
        var progress = task.Progress;
        // Title falls back from name to sequence_name to fixed text.
        title.Text = item == null ? "当前渲染任务" : item.name ?? item.sequence_name ?? "当前渲染任务";
        SetContext(task.Job.project);
        reviewButton.Visible = task.CanReview;
        renderButton.Visible = true;
        idle.Visible = false;
        taskArea.Visible = true;
        taskArea.BringToFront();
        stage.Text = phase;
        // The state message is shown only when it differs from the phase text, so the same
        // sentence never appears twice.
        message.Text = state != null && !string.Equals(state.message, phase, StringComparison.Ordinal) ? state.message ?? "" : "";

        // The frame range starts from the item, and progress overrides it only when
        // frame_range_verified is true; each bound falls back separately when progress lacks it.
        int? first = item == null ? null : item.frame_start, last = item == null ? null : item.frame_end;
        if (progress != null && progress.frame_range_verified == true)
        {
            first = progress.frame_start ?? first;
            last = progress.frame_end ?? last;
        }

        // Example: first 12 and last 240 give "0012–0240". If a bound is missing or last is below
        // first, it shows "跟随 UE" when there is an item and "—" when there is not.
        range.Text = first.HasValue && last.HasValue && last >= first ? first.Value.ToString("0000") + "–" + last.Value.ToString("0000")
            : (item == null ? "—" : "跟随 UE");
        // In reverse rendering the timeline counter shows reverse_frame instead of timeline_frame.
        timeline.Text = FormatCount(progress == null ? null : (progress.render_reverse ? progress.reverse_frame : progress.timeline_frame));
        // Files written are taken from the final Result first, then from live progress, and from
        // state only when state reports a positive count.
        written.Text = FormatCount(task.Result == null
            ? (progress == null ? (state != null && state.files_written > 0 ? (int?)state.files_written : null)
                : (int?)progress.files_written)
            : (int?)task.Result.files_written);
        RenderProgress(task);
        // Prefers the first folder that already exists on disk, else the first listed. The button
        // is enabled whenever any folder is listed, even if none exists yet.
        var folder = folders.FirstOrDefault(candidate => Directory.Exists(candidate.DirectoryPath)) ?? folders.FirstOrDefault();
        outputKind.Text = folder == null ? "等待输出" : folder.Name;
        outputPath.Text = folder == null ? "任务建立输出目录后可从这里查看。" : OutputLocation(folder.DirectoryPath);
        tips.SetToolTip(outputPath, folder == null ? "" : folder.DirectoryPath);
        outputButton.Enabled = folders.Length > 0;
    }

    /// <summary>
    /// Paths of up to 54 characters are returned unchanged. Longer paths with at least four
    /// segments keep only the last three, joined with backslashes after "…\". For example, a long
    /// "D:\Renders\Film\Seq\Shot" style path becomes "…\Film\Seq\Shot".
    /// </summary>
    private static string OutputLocation(string directory)
    {
        if (directory.Length <= 54)
            return directory;
        var parts = directory.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        return parts.Length < 4 ? directory : "…\\" + string.Join("\\", parts.Skip(parts.Length - 3));
    }

    /// <summary>
    /// Uses the current culture's grouping, e.g. 12345 becomes "12,345" under en-US; null becomes
    /// "—".
    /// </summary>
    private static string FormatCount(int? value)
    {
        return value.HasValue ? value.Value.ToString("N0", CultureInfo.CurrentCulture) : "—";
    }

    /// <summary>
    /// Picks the first source that yields a visible bar, in this order: the post-processing or
    /// encoding log, native stitch counts, reverse completion, UE frame counts. If none does, it
    /// hides the bar.
    /// </summary>
    private void RenderProgress(RenderTaskSnapshot task)
    {
        var state = task.State;
        var worker = task.Progress;
        if (state != null)
        {
            // In these two phases the method returns even when the log cannot be read, leaving the
            // bar hidden rather than falling back to frame counts.
            if (state.phase == "postprocessing" || state.phase == "encoding_mp4")
            {
                var post = PostProgress.Read(Path.Combine(task.Review.Folder,
                    state.phase == "encoding_mp4" ? "video-export.log" : "post.log"));
                SetProgress(post == null ? "" : post.Display, post == null ? (int?)null : post.Count,
                    post == null ? (int?)null : post.Total, true);
                return;
            }
        }
        // Stitch data from the finished Result is preferred over the live worker's copy.
        var native = task.Result != null && task.Result.native_stitch != null ? task.Result.native_stitch
            : (worker == null ? null : worker.native_stitch);
        // Stitch counts that belong to a different item index are ignored, so the bar falls
        // through to the worker's counts.
        if (native != null && native.job_index == task.ItemIndex &&
            SetProgress("已拼接全景", native.completed, native.expected))
            return;
        if (worker != null)
        {
            if (worker.render_reverse && SetProgress("已完成整帧", worker.reverse_completed, worker.reverse_total))
                return;
            if (SetProgress("UE 渲染进度", worker.current_frame, worker.total_frames)) return;
        }
        SetProgress("", null, null);
    }

    /// <summary>
    /// Visible only when current is at least 0, maximum is above 0, and current does not exceed
    /// maximum. Comparisons with a null value are false, so a missing value hides the bar. Returns
    /// that flag so RenderProgress can try the next source.
    /// </summary>
    private bool SetProgress(string caption, int? current, int? maximum, bool captionIncludesCount = false)
    {
        bool visible = current >= 0 && maximum > 0 && current <= maximum;
        // Example: caption "UE 渲染进度", current 30 and maximum 120 give "UE 渲染进度    30 / 120 帧" and
        // a fraction of 0.25. When captionIncludesCount is set, the caption is shown as given.
        progressText.Text = !visible ? "" : captionIncludesCount ? caption : caption + "    " + FormatCount(current) + " / "
            + FormatCount(maximum) + " 帧";
        fraction = visible ? (double)current / maximum.Value : 0;
        progressLine.Height = visible ? 24 : 0;
        progressTrack.Height = visible ? 19 : 0;
        // The task area shrinks when the progress rows collapse and grows back when they reappear.
        taskArea.Height = visible ? 252 : 219;
        track.Visible = visible;
        DrawProgress();
        return visible;
    }

    /// <summary>
    /// Fill width is the track width times fraction, rounded, e.g. 400 px × 0.25 = 100 px, at the
    /// full track height.
    /// </summary>
    private void DrawProgress() { fill.SetBounds(0, 0, (int)Math.Round(track.ClientSize.Width * fraction), track.ClientSize.Height); }
    protected override void Dispose(bool disposing)
    {
        // The ToolTip is a component outside the Controls collection, so it is disposed here
        // explicitly.
        if (disposing) tips.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Lists output folders for the chosen task and opens the selected one.
/// </summary>
internal sealed class LocalOutputPage : UserControl
{
    private readonly Label heading = WorkspaceStyle.Label("输出", 20, true);
    private readonly Label notice = WorkspaceStyle.Label("", 10, false);
    private readonly ListView list = new ListView
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        BorderStyle = BorderStyle.None,
        BackColor = WorkspaceStyle.Surface,
        HeaderStyle = ColumnHeaderStyle.Nonclickable,
        AccessibleName = "渲染输出目录",
        ShowItemToolTips = true
    };
    private readonly TextBox selectedPath = new TextBox
    {
        ReadOnly = true,
        Multiline = true,
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None,
        BackColor = WorkspaceStyle.Surface,
        ForeColor = WorkspaceStyle.Ink,
        ScrollBars = ScrollBars.Vertical,
        AccessibleName = "所选输出目录的完整路径"
    };
    private readonly Button open;
    /// <summary>
    /// The bottom path row is 0 high with no selection and 63 high when a folder is selected;
    /// UpdateOpen sets it.
    /// </summary>
    private readonly RowStyle pathRow = new RowStyle(SizeType.Absolute, 0);
    /// <summary>
    /// Text key of the rows last shown; an unchanged key skips the rebuild, so selection and scroll
    /// position survive repeated Display calls.
    /// </summary>
    private string listed;

    internal LocalOutputPage(Action chooseTask)
    {
        Dock = DockStyle.Fill;
        BackColor = DispatchRouteView.Paper;
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 14, 24, 18),
            ColumnCount = 1,
            RowCount = 4
        };

        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (int height in new[] { 55, 35 })
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.RowStyles.Add(pathRow);
        open = WorkspaceStyle.Button("打开文件夹", OpenSelected);
        list.Columns.Add("输出类型", 175);
        list.Columns.Add("状态", 110);
        list.Columns.Add("目录", 520);
        list.ForeColor = DispatchRouteView.Ink;
        // Both size handlers stretch the directory column: this one uses a fixed 308 px offset
        // with a 125 minimum. The handler below subtracts the scroll bar width and the other two
        // columns, with a 150 minimum.
        list.SizeChanged += (sender, e) => list.Columns[2].Width = Math.Max(125, list.ClientSize.Width - 308);
        list.SelectedIndexChanged += (sender, e) => UpdateOpen();
        // Double-click opens a folder only when the button is enabled, which requires the selected
        // folder to exist.
        list.DoubleClick += (sender, e) => { if (open.Enabled) OpenSelected(); };
        list.ClientSizeChanged += (sender, e) =>
        {
            int clientWidth = list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 3;
            list.Columns[2].Width = Math.Max(150, clientWidth - list.Columns[0].Width - list.Columns[1].Width);
        };
        root.Controls.Add(WorkspaceStyle.Heading(heading, WorkspaceStyle.Button("切换任务", chooseTask), open), 0, 0);
        notice.ForeColor = WorkspaceStyle.Muted;
        root.Controls.Add(notice, 0, 1);
        var border = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceStyle.Line, Padding = new Padding(1) };
        border.Controls.Add(list);
        root.Controls.Add(border, 0, 2);
        var pathPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(12, 8, 10, 5),
            Margin = new Padding(3, 9, 3, 0),
            BackColor = WorkspaceStyle.Surface
        };
        pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 91));
        pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pathPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var pathLabel = WorkspaceStyle.Label("所选目录", 10, false);
        pathLabel.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        pathLabel.ForeColor = WorkspaceStyle.Muted;
        pathPanel.Controls.Add(pathLabel, 0, 0);
        pathPanel.Controls.Add(selectedPath, 1, 0);
        root.Controls.Add(pathPanel, 0, 3);
        Controls.Add(root);
        // Starts with no task and an empty folder list.
        Display(null, Array.Empty<OutputFolder>());
    }

    internal void Display(RenderTaskSnapshot task, OutputFolder[] folders)
    {
        string name = task == null || task.Item == null ? null : task.Item.name ?? task.Item.sequence_name;
        notice.Text = task == null ? "在「渲染」选择任务后，可查看它的输出目录。" : string.IsNullOrWhiteSpace(name) ? "当前渲染任务" : name;
        // A task with no output folders gets a suffix after its name.
        if (task != null && folders.Length == 0)
            notice.Text += " · 暂无输出目录";
        var rows = folders.Select(folder =>
        {
            var row = new ListViewItem(new[] { folder.Name, Directory.Exists(folder.DirectoryPath) ? "已建立" : "待生成", folder.DirectoryPath });
            row.Tag = folder;
            row.ToolTipText = folder.DirectoryPath;
            return row;
        }).ToArray();
        // The key joins cell texts with tabs and rows with newlines. Because it includes the
        // status text, a folder that becomes created changes the key and forces a rebuild.
        string key = string.Join("\n", rows.Select(row => string.Join("\t", row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(item =>
            item.Text))));
        if (key == listed)
            return;
        listed = key;
        // The selected path is captured before Items.Clear, which would discard the selection.
        string previous = list.SelectedItems.Count == 0 ? null : ((OutputFolder)list.SelectedItems[0].Tag).DirectoryPath;
        list.BeginUpdate();
        try
        {
            list.Items.Clear();
            list.Items.AddRange(rows);
            // The earlier selection is restored by a case-insensitive path match, otherwise the
            // first row is selected; an empty list leaves nothing selected.
            var selected = rows.FirstOrDefault(row => string.Equals(((OutputFolder)row.Tag).DirectoryPath, previous,
                StringComparison.OrdinalIgnoreCase)) ?? rows.FirstOrDefault();
            if (selected != null) selected.Selected = true;
        }
        finally { list.EndUpdate(); }

        // Called explicitly after the rebuild so the button state and path row reflect the new
        // selection. The early return above skips it because nothing changed.
        UpdateOpen();
    }

    private void UpdateOpen()
    {
        var selected = list.SelectedItems.Count == 0 ? null : (OutputFolder)list.SelectedItems[0].Tag;
        open.Enabled = selected != null && Directory.Exists(selected.DirectoryPath);
        pathRow.Height = selected == null ? 0 : 63;
        selectedPath.Text = selected == null ? "" : selected.DirectoryPath;
    }
    private void OpenSelected()
    {
        // Does nothing when no row is selected.
        if (list.SelectedItems.Count != 0)
            RenderOutputs.Open(open, new[] { (OutputFolder)list.SelectedItems[0].Tag });
    }
}

/// <summary>
/// Immutable name and path pair; the directory may not exist yet, which the pages check with
/// Directory.Exists.
/// </summary>
internal sealed class OutputFolder
{
    public readonly string Name;
    public readonly string DirectoryPath;
    public OutputFolder(string name, string directory) { Name = name; DirectoryPath = directory; }
}
