/*
 * Builds the text shown in the monitor's status panel and failure view from a render item, a state
 * receipt and a progress receipt, and holds the window's command handlers. UpdateRenderDetails
 * composes each status line from small pieces that Combine joins, skipping blanks, and ValueOrDash
 * turns an empty result into a dash. UpdateFailure caches the failure report under a key made from
 * the path, phase and update time or message, so repeated polls rebuild it only when that key
 * changes. The nested handler classes hold their owning window and reach its controls and services
 * through it. The connection page and the AI chat are built lazily when their pages open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class MonitorWindow : Form
{
    /// <summary>
    /// Indexed by the item's cube_face, which must be 0 to 5; the label shows index + 1 out of 6,
    /// so the order here must match the face numbering.
    /// </summary>
    static readonly string[] CaptureDirections = { "前", "右", "后", "左", "上", "下" };
    /// <summary>
    /// Every piece of the progress line is optional, and Combine drops empty pieces, so a missing
    /// value leaves no stray separator. Phase-specific cases later in the method overwrite pieces
    /// built earlier, so their order decides what is shown.
    /// </summary>
    void UpdateRenderDetails(RenderItem entry, Receipt state, Receipt progress, string postProgress)
    {
        var sequence = SequenceName(entry);
        // The tooltip carries the raw sequence value, or is empty when there is no item.
        SetStatus(sequenceValue, ValueOrDash(sequence), entry == null ? "" : entry.sequence, false);
        var running = progress == null ? null : progress.subsequence;
        var runningKnown = !string.IsNullOrWhiteSpace(running);
        // Only the "rendering" phase counts as active; a known subsequence outside that phase gets
        // the last-rendered suffix instead of being shown as current.
        var active = state != null && state.phase == "rendering";
        var shot = runningKnown ? running : "—";
        // The shot count is appended only for a positive total; for example shot_number 2 with
        // shots_total 5 gives "name    2/5".
        if(runningKnown && progress.shots_total is int total && total > 0)
            shot += "    " + progress.shot_number + "/" + progress.shots_total;
        if(runningKnown && !active) shot += "    （最后渲染）";
        SetStatus(shotValue, shot, runningKnown ? running : "", false);
        SetStatus(cameraValue, ValueOrDash(progress == null ? null : progress.camera), "", false);
        var output = "—"; var outputTip = "";
        if(entry != null)
        {
            // Resolution and per-face capture size each need both dimensions positive, otherwise
            // that piece is left out, e.g. 1920 × 1080.
            var resolution = entry.width > 0 && entry.height > 0 ? entry.width + " × " + entry.height : "";
            var captureRule = entry.capture_width > 0 && entry.capture_height > 0
                ? "单面 " + entry.capture_width + " × " + entry.capture_height : "";
            // If resolution, frame rate and capture size are all empty, the output line falls back
            // to a dash.
            output = ValueOrDash(Combine(resolution, FormatFrameRate(entry.fps), captureRule));
            outputTip = entry.output_root;
        }
        // The tooltip repeats the output text and adds the output root folder.
        SetStatus(outputValue, output, Combine(output, outputTip), false);
        // In normal mode the planned piece is the output frame count, shown only when total_frames
        // is a positive int.
        string planned = progress != null && progress.total_frames is int totalFrames && totalFrames > 0
            ? "输出帧 " + progress.current_frame + "/" + progress.total_frames : "";
        var stitching = entry != null && entry.mode == "selvefen_stitch";
        // In stitch mode the count becomes captured slices instead; native_output_index is
        // zero-based, so index 41 shows 42, a negative index is clamped to 0, and without an index
        // current_frame or 0 is used.
        if(stitching && progress != null)
            planned = "采集切片 " + (progress.native_output_index is int outputIndex
                ? Math.Max(0, outputIndex + 1) : progress.current_frame ?? 0) + " 张";
        string timeline = progress != null && progress.timeline_frame is int timelineFrame
            ? "时间线第 " + progress.timeline_frame + " 帧" : "";
        // Speed shows only while rendering, with at most two decimals in invariant culture, so
        // 12.345 shows "12.35"; the unit is slices per second in stitch mode.
        string speed = active && progress != null && progress.render_fps is double fps
            ? "渲染 " + fps.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                + (stitching ? " 张/秒" : " 帧/秒") : "";
        // The direction piece needs a non-negative job_index and a face index in range; cube_face
        // 2 shows the third label and "3/6". A missing face becomes -1, which hides it.
        int directionIndex = entry == null ? -1 : entry.cube_face ?? -1;
        string direction = progress != null && progress.job_index is int jobIndex
            && jobIndex >= 0 && directionIndex >= 0 && directionIndex < CaptureDirections.Length
            ? "方向 " + CaptureDirections[directionIndex] + " " + (directionIndex + 1) + "/6" : "";
        var native = progress == null ? null : progress.native_stitch;
        // The panorama count shows completed, then "/expected" only when expected is known, plus a
        // pending-review count when deferred is above zero.
        string stitch = native != null
            ? "已拼全景 " + native.completed + (native.expected == null ? "" : "/" + native.expected) + " 张"
            + (native.deferred > 0 ? "（" + native.deferred + " 张待复核）" : "") : "";
        // During repair the planned piece shows the original slice index, or a waiting message
        // when no index has been reported.
        if(state != null && state.phase == "repairing")
            planned = progress != null && progress.native_output_index is int nativeIndex
                ? "原切片位置 " + nativeIndex : "等待 UE 读取补帧范围";
        // While stitching repairs, the frame and timeline pieces are cleared and the panorama
        // count is relabelled as accepted images.
        if(state != null && state.phase == "repair_stitching")
        {
            planned = "";
            timeline = "";
            if(native != null)
                stitch = "已验收全景 " + native.completed + (native.expected == null ? "" : "/" + native.expected) + " 张";
        }
        // In post-processing and MP4 encoding the caller's postProgress text replaces all render
        // pieces, falling back to the phase label when it is empty.
        var postPhaseRunning = state != null
            && (state.phase == "postprocessing" || state.phase == "encoding_mp4");
        var progressText = postPhaseRunning
            ? (string.IsNullOrEmpty(postProgress) ? PhaseText(state.phase) : postProgress)
            : Combine(direction, stitch, planned, timeline, speed);
        // Reverse rendering during the rendering phase replaces the whole progress text with
        // whole-frame counts and the current timeline frame.
        if(progress != null && progress.render_reverse && state != null
            && state.phase == "rendering")
        {
            progressText = Combine("倒序",
                "整帧 " + progress.reverse_completed + "/" + progress.reverse_total,
                progress.reverse_frame is int reverseFrame
                    ? "时间线第 " + progress.reverse_frame + " 帧" : "");
        }
        // An explicit frame range is appended in every phase, but only when both start and end are
        // present.
        var frameRanges = progress != null && progress.frame_start is int frameStart
            && progress.frame_end is int frameEnd
            ? "指定 " + RenderReview.FrameRangeLabel(frameStart, frameEnd) : "";
        progressText = Combine(progressText, frameRanges);
        // The verification note is added only when a range is actually shown and the receipt marks
        // it verified as true.
        string progressTip = progress != null && progress.frame_range_verified == true
            && frameRanges.Length > 0 ? progressText + Environment.NewLine + "已从 UE 运行配置核验指定范围。"
            : progressText;
        SetStatus(frameValue, ValueOrDash(progressText), progressTip, false);
    }

    /// <summary>
    /// Rebuilds the failure report only when the key changes, so polls with the same state reuse
    /// the earlier text. When the key turns null the report is dropped and the button hidden,
    /// though failureText keeps its last value.
    /// </summary>
    void UpdateFailure(string path, string folder, RenderJob job, RenderItem entry,
        Receipt state, Receipt progress)
    {
        // && binds tighter than ||, so the key exists only with a state whose phase is an issue or
        // "cancelled"; updated_utc, or the message when there is none, separates repeated failures
        // of one path and phase.
        var key = state != null && JobFiles.HasIssue(state.phase)
            || (state != null && state.phase == "cancelled") ? path + "#" + state.phase + "#"
            + (state.updated_utc ?? state.message) : null;
        if(key != failureKey)
        {
            // Inspect may yield null, in which case no text is built and the button stays hidden.
            selectedFailure = key == null ? null : RenderFailure.Inspect(folder, state, entry, progress);
            failureKey = key;
            if(selectedFailure != null)
            {
                // Sections are separated by blank lines, and each optional section is left out
                // when its value is empty.
                var details = new StringBuilder();
                details.AppendLine(selectedFailure.Summary);
                if(!string.IsNullOrEmpty(selectedFailure.Explanation))
                    details.AppendLine().AppendLine(selectedFailure.Explanation);
                if(!string.IsNullOrWhiteSpace(selectedFailure.Preserved))
                    details.AppendLine().AppendLine("保留的成品")
                        .AppendLine(selectedFailure.Preserved);
                if(!string.IsNullOrWhiteSpace(selectedFailure.ProblemPath))
                    details.AppendLine().AppendLine("出错路径")
                        .AppendLine(selectedFailure.ProblemPath);
                details.AppendLine().AppendLine("下一步").AppendLine(selectedFailure.NextStep);
                var resumeDetails = RenderFailure.DescribeResume(state, progress);
                if(!string.IsNullOrWhiteSpace(resumeDetails))
                    details.AppendLine().AppendLine("断点续渲染").AppendLine(resumeDetails);
                if(!string.IsNullOrEmpty(selectedFailure.OutputNote))
                    details.AppendLine().AppendLine("输出设置检查")
                        .AppendLine(selectedFailure.OutputNote);
                details.AppendLine().AppendLine("任务位置");
                details.AppendLine("发生阶段  " + selectedFailure.Stage);
                // updated_utc is read round-trip and shown in local time; an interrupted run
                // labels it the last record time, and an unparseable value leaves the line out.
                if(System.DateTime.TryParse(state.updated_utc, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var failedAt))
                    details.AppendLine((state.phase == "interrupted" ? "最后记录时间  " : "结束时间  ")
                        + failedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                details.AppendLine("工程  " + Path.GetFileNameWithoutExtension(job.project));
                // The item's map wins, falling back to the job's map; with no item only the job's
                // map is used.
                var detailMap = entry != null ? entry.map ?? job.map : job.map;
                if(!string.IsNullOrWhiteSpace(detailMap))
                    details.AppendLine("关卡  " + detailMap);
                details.AppendLine("主序列  " + ValueOrDash(SequenceName(entry)));
                if(!string.IsNullOrWhiteSpace(renderSettingsText))
                    details.AppendLine("渲染设置  " + renderSettingsText);
                if(progress != null)
                {
                    details.AppendLine("子序列  " + ValueOrDash(progress.subsequence));
                    details.AppendLine("摄像机  " + ValueOrDash(progress.camera));
                    // Stitch mode reports the last slice as a one-based number; otherwise output
                    // frames are shown only when both current and total are known.
                    if(entry != null && entry.mode == "selvefen_stitch"
                        && progress.native_output_index != null)
                        details.AppendLine("最后记录的切片编号  " + (progress.native_output_index.Value + 1));
                    else if(progress.current_frame != null && progress.total_frames != null)
                        details.AppendLine("最后记录的输出帧  " + progress.current_frame
                            + " / " + progress.total_frames);
                    if(progress.timeline_frame != null)
                        details.AppendLine("最后记录的时间线帧  " + progress.timeline_frame);
                }
                if(!string.IsNullOrWhiteSpace(selectedFailure.Evidence))
                    details.AppendLine().AppendLine("原始报错与日志证据")
                        .AppendLine(selectedFailure.Evidence);
                if(!string.IsNullOrEmpty(selectedFailure.LogName))
                    details.AppendLine().AppendLine("相关日志  "
                        + Path.Combine(folder, selectedFailure.LogName));
                // Only the first line of the controller message is used, and it is added only when
                // the evidence does not already contain it (ordinal match), so it is not repeated.
                var message = (state.message ?? "").Split('\n')[0].Trim();
                if(message.Length > 0 && (selectedFailure.Evidence ?? "")
                    .IndexOf(message, StringComparison.Ordinal) < 0)
                    details.AppendLine().AppendLine("控制器记录  " + message);
                failureText = details.ToString();
            }
        }
        // Visibility is set on every call, including calls where the key did not change.
        showFailure.Visible = selectedFailure != null;
    }
    /// <summary>
    /// Returns the path itself when it is an existing directory, else its parent when that exists,
    /// else null; for example a rooted log file path yields its folder. Empty, relative or
    /// malformed paths give null instead of an exception.
    /// </summary>
    static string ExistingDirectoryFor(string path)
    {
        try
        {
            if(string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return null;
            string candidate = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            return Directory.Exists(candidate) ? candidate : null;
        }
        catch(ArgumentException) { return null; }
    }

    /// <summary>
    /// Launch errors are reported on the owner control instead of being thrown to the caller.
    /// </summary>
    static void OpenFailureFile(Control owner, string path)
    {
        try
        {
            // Explorer opens the file with the program the shell associates with it, as a shell
            // launch does. The process handle is disposed right away, because only the launch is needed.
            using(Process.Start(new ProcessStartInfo("explorer.exe", Selvefen.Win.Quote(path)))) { }
        }
        catch(Exception error) { WorkspacePanels.Report(owner, "无法打开文件", error.Message); }
    }

    /// <summary>
    /// Expects "numerator/denominator" with both parts positive; anything else gives "". "24/1"
    /// gives "24 FPS", while "30000/1001" gives "29.97 FPS" followed by the original ratio, because
    /// a ratio that does not divide evenly is shown as well.
    /// </summary>
    static string FormatFrameRate(string fps)
    {
        if(string.IsNullOrWhiteSpace(fps)) return "";
        var parts = fps.Split('/');
        if(parts.Length != 2 || !int.TryParse(parts[0], out var numerator)
            || !int.TryParse(parts[1], out var denominator)
            || numerator <= 0 || denominator <= 0) return "";
        var value = ((double)numerator / denominator).ToString("0.###",
            System.Globalization.CultureInfo.InvariantCulture) + " FPS";
        if(numerator % denominator != 0) value += "（" + fps + "）";
        return value;
    }

    /// <summary>
    /// Joins only non-blank values with a spaced dot, so all-blank input gives an empty string.
    /// </summary>
    static string Combine(params string[] values)
    {
        return string.Join("    ·    ", System.Linq.Enumerable.Where(values, value => {
            return !string.IsNullOrWhiteSpace(value); }));
    }

    static string ValueOrDash(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "—" : value;
    }

    sealed class LogSource
    {
        public readonly string Name, FileName, Purpose;
        public LogSource(string name, string fileName, string purpose)
        {
            Name = name;
            FileName = fileName;
            Purpose = purpose;
        }
        /// <summary>
        /// The display form is the name followed by the file name in full-width brackets.
        /// </summary>
        public override string ToString() { return Name + "（" + FileName + "）"; }
    }
    /// <summary>
    /// Maps known phase codes to display labels; an unknown code is returned unchanged, so null
    /// stays null.
    /// </summary>
    static string PhaseText(string phase)
    {
        switch(phase)
        {
            case "awaiting_confirmation": return "待确认";
            case "confirming": return "已确认，正在准备";
            case "review_source_closed": return "原 UE 已退出";
            case "waiting_editor": return "等待 UE 退出";
            case "checking_gpu": return "检查显存";
            case "rendering": return "UE 离屏渲染";
            case "interrupted": return "渲染已中断";
            case "repair_queued": return "已确认补帧";
            case "repairing": return "正在补渲染";
            case "repair_stitching": return "正在拼接缺失全景";
            case "postprocessing": return "图像后处理";
            case "encoding_mp4": return "正在合成 MP4";
            case "resuming": return "正在从断点续跑";
            case "completed": return "已完成";
            case "completed_reopen_failed": return "输出完成，UE 重开失败";
            case "cancelling": return "正在取消";
            case "cancelled": return "已取消";
            case "failed": return "失败";
            case "partial": return "部分成品已保存";
            case "images_ready": return "图像完成 · MP4 待合成";
            default: return phase;
        }
    }

    /// <summary>
    /// Both this method and ShowJobList open the same details view.
    /// </summary>
    void ShowLogList() { ShowMrqDetails(true); }

    void OpenOutputPage() { pages.SelectedPage = outputPage; }

    void ShowJobList() { ShowMrqDetails(true); }

    /// <summary>
    /// The sign-in view is opened when there is no live, signed-in account view; the role request
    /// then goes only to a view that is not disposed.
    /// </summary>
    void OpenIntercomAccount(object sender, EventArgs args)
    {
        if(accountSync == null || accountSync.IsDisposed || !accountSync.SignedIn)
            OpenAccountSync();
        if(accountSync != null && !accountSync.IsDisposed)
            accountSync.RequestRoles(deviceRoles);
    }
    void OpenUpdates(object sender, EventArgs args) { ShowOnlineUpdates(); }
    void OpenWorkspaceSettings(object sender, EventArgs args) { ShowWorkspaceSettings(); }

    void OpenSelectedTaskFolder(object sender, EventArgs args) { OpenTaskFolder(); }
    void CancelTask(object sender, EventArgs args) { CancelSelectedTask(); }

    /// <summary>
    /// Releases the CPU telemetry when the form has closed.
    /// </summary>
    void ClosedMonitor(object sender, FormClosedEventArgs args) { cpuTelemetry.Dispose(); }

    void Browse(object sender, EventArgs args) { PickProject(); }
    void RefreshTasks(object sender, EventArgs args)
    {
        // Moving the project, CUDA and disk poll times to DateTime.MinValue before polling puts
        // all three in the past.
        nextProjectPoll = nextCudaPoll = nextDiskPoll = DateTime.MinValue;
        Poll();
    }
    void OpenProject(object sender, EventArgs args) { OpenSelectedProject(); }
    void PopOutTaskMonitor(object sender, EventArgs args) { OpenTaskFolder(); }
    /// <summary>
    /// The outputs menu is anchored to the open-output button.
    /// </summary>
    void ShowOutputs(object sender, EventArgs args)
    {
        RenderOutputs.Open(openOutput, outputFolders);
    }
    void OpenPluginUpdate(object sender, LinkLabelLinkClickedEventArgs args)
    {
        ApplyPluginUpdate();
    }

    void ShowFailureFull(object sender, EventArgs args) { ShowFailureDetails(); }

    void ShowDetails(object sender, EventArgs args) { ShowMrqDetails(true); }

    void CancelSelected(object sender, EventArgs args) { CancelSelectedTask(); }

    /// <summary>
    /// Selection events are ignored while updatingJobs is set, so filling the list does not trigger
    /// view updates.
    /// </summary>
    void ApplyJobSelection(object sender, EventArgs args)
    {
        if(!updatingJobs) UpdateView();
    }

    void ApplyLogSelection(object sender, EventArgs args)
    {
        if(!updatingLogList) UpdateView();
    }

    /// <summary>
    /// If the window first shows on the AI page or on the connection tab, that page is built before
    /// the first poll.
    /// </summary>
    void StartMonitoring(object sender, EventArgs args)
    {
        if(pages.SelectedPage == aiPage) GetAiChat();
        if(pages.SelectedPage == interconnectPage && interconnectTabs.SelectedPage == connectionPage)
            PopulateConnectionPage();
        Poll();
    }

    void PollWhenRenderPageOpens(object sender, EventArgs args)
    {
        if(pages.SelectedPage == renderPage) Poll();
    }

    void PollWhenInterconnectPageOpens(object sender, EventArgs args)
    {
        // Other pages are ignored; the connection tab is rebuilt only when it is the one showing.
        if(pages.SelectedPage != interconnectPage) return;
        if(interconnectTabs.SelectedPage == connectionPage) PopulateConnectionPage();
        Poll();
    }

    void CloseMonitor(object sender, FormClosingEventArgs args)
    {
        // Only user-initiated closes can be vetoed by the panels; other close reasons always go
        // through.
        if(args.CloseReason == CloseReason.UserClosing && !panels.CanCloseWindow())
            args.Cancel = true;
    }

    /// <summary>
    /// Carries the launch selection and install directory to handlers that run after launch,
    /// reaching the window through owner.
    /// </summary>
    sealed class LaunchHandlers
    {
        public MonitorWindow owner;
        public string selection, installDirectory;
        public void OpenSelectedProject(object sender, EventArgs args)
        {
            string selected = owner.SelectedJob();
            if(selected != null)
                CompletionView.TryOpenProject(owner, selected, installDirectory);
        }

        /// <summary>
        /// The order matters: the launch selection is applied and polled once before the timer
        /// starts, and update checks run only after that, on the UI thread after each await.
        /// </summary>
        public async void StartAfterLaunch(object sender, EventArgs args)
        {
            owner.ApplyLaunchSelection(selection);
            owner.Poll();
            owner.timer.Start();
            await owner.desktopUpdates.Restore();
            await owner.CheckDesktopUpdate();
        }

        /// <summary>
        /// Runs the launch steps at once, outside any event.
        /// </summary>
        public void RunNow() { StartAfterLaunch(owner, EventArgs.Empty); }
    }

    /// <summary>
    /// Holds the command bar controls so the overflow menu and the visible buttons can be kept in
    /// step with the window's own buttons.
    /// </summary>
    sealed class CommandBarHandlers : IDisposable
    {
        public LaunchHandlers launch;
        public TableLayoutPanel rows;
        public WorkspaceButton more;
        public ContextMenuStrip overflow;
        public ToolStripMenuItem taskDirectory, outputDirectory, cancelTask;
        public Action fitCommands;
        public void OpenOutputs(object sender, EventArgs args)
        {
            RenderOutputs.Open(more, launch.owner.outputFolders);
        }

        /// <summary>
        /// The overflow items copy the enabled state of the open, open-output and cancel buttons
        /// each time the menu opens.
        /// </summary>
        public void SyncMenu(object sender, System.ComponentModel.CancelEventArgs args)
        {
            taskDirectory.Enabled = launch.owner.open.Enabled;
            outputDirectory.Enabled = launch.owner.openOutput.Enabled;
            cancelTask.Enabled = launch.owner.cancel.Enabled;
        }

        public void ShowOverflow(object sender, EventArgs args) { overflow.Show(more, 0, more.Height); }
        /// <summary>
        /// Under 860 px of usable width the three buttons hide and the More button shows; for
        /// example width 900 with 48 px of horizontal padding leaves 852, so More is shown.
        /// </summary>
        public void FitCommands()
        {
            bool showMore = rows.ClientSize.Width - rows.Padding.Horizontal < 860;
            launch.owner.open.Visible = launch.owner.openOutput.Visible = launch.owner.cancel.Visible
                = !showMore;
            more.Visible = showMore;
        }

        public void FitOnResize(object sender, EventArgs args) { fitCommands(); }
        /// <summary>
        /// Disposes the window's update service, panels, timer, details and the overflow menu; the
        /// closing event arguments are not used, so Dispose can pass null.
        /// </summary>
        public void DisposeOnClose(object sender, FormClosedEventArgs args)
        {
            launch.owner.desktopUpdates.Dispose();
            launch.owner.panels.Dispose();
            launch.owner.timer.Dispose();
            launch.owner.details.Dispose();
            overflow.Dispose();
        }

        public void Dispose() { DisposeOnClose(launch.owner, null); }
    }

    async void CheckForUpdates(object sender, EventArgs args)
    {
        Poll();
        await CheckDesktopUpdate();
    }

    /// <summary>
    /// The disposed check after the awaited confirm keeps a window closed during the dialog from
    /// acting. The job is read and its location validated before cancelling, errors become a
    /// notice, and the status is refreshed in either case.
    /// </summary>
    async void CancelSelectedTask()
    {
        string dir = SelectedJob();
        if(dir != null && await panels.Confirm("取消任务", "取消此任务？已写入的输出将保留。",
            "确认取消", "保留任务") && !IsDisposed)
        {
            try { JobFiles.Cancel(JobFiles.ValidateLocation(dir, JobFiles.Read<RenderJob>(dir))); }
            catch(Exception error) { panels.Notify("取消任务", error.Message); }
            RefreshStatus();
        }
    }

    sealed class ReviewContext
    {
        public RenderReview review;
        public RenderJob inspectedJob;
        public Receipt progress;
        public MonitorWindow owner;
    }

    void OpenRenderTasks()
    {
        pages.SelectedPage = renderPage;
        renderTabs.SelectedPage = taskPage;
    }

    void OpenTaskFolder()
    {
        var job = SelectedJob();
        // The folder opened is the parent directory of the selected job path.
        if(job != null) OpenFolder(Path.GetDirectoryName(job));
    }

    void OpenFolder(string folder)
    {
        try
        {
            // Explorer gets the folder as one quoted argument; only the launch is needed, so the
            // process handle is disposed right away.
            using(Process.Start("explorer.exe", Selvefen.Win.Quote(folder))) { }
        }
        catch(Exception error) { WorkspacePanels.Report(this, "无法打开文件夹", error.Message); }
    }

    /// <summary>
    /// Sign-in lives on the connection tab, so that tab is brought up and filled.
    /// </summary>
    void OpenAccountSync()
    {
        pages.SelectedPage = interconnectPage;
        interconnectTabs.SelectedPage = connectionPage;
        PopulateConnectionPage(true);
    }

    void PopulateConnectionPage(bool account = false)
    {
        var job = SelectedJob();
        Control next;
        // A view that is busy, connected or already showing the selected task stays as it is.
        // Otherwise the tab is rebuilt for that task: the account view once sign-in was opened
        // (OpenAccountSync) or a saved sign-in can be restored, which connects through its own
        // interconnect view once signed in, else the manual one.
        if(account || accountSync != null && !accountSync.IsDisposed || SavedAccountSession())
        {
            if(accountSync != null && !accountSync.IsDisposed && accountSync.MatchesTask(job)) return;
            next = accountSync = new AccountSyncView(job, OutputFolderFor(job));
        }
        else
        {
            if(interconnect != null && !interconnect.IsDisposed && interconnect.MatchesTask(job)) return;
            next = interconnect = new InterconnectView(job, OutputFolderFor(job));
        }
        // The old controls are copied out first because disposing a control removes it from its
        // parent's collection; the new view is added before the old ones are disposed.
        var previous = new Control[connectionPage.Controls.Count];
        connectionPage.Controls.CopyTo(previous, 0);
        connectionPage.Controls.Add(next);
        foreach(var old in previous) old.Dispose();
    }

    /// <summary>
    /// Whether a saved account session can be restored; one that cannot be read counts as none.
    /// </summary>
    static bool SavedAccountSession()
    {
        try { return RenderAccountClient.Restore() != null; }
        catch(Exception) { return false; }
    }

    /// <summary>
    /// The first existing output folder of the job, which the interconnect view uses as its image
    /// folder; null without a job or when none exists yet.
    /// </summary>
    static string OutputFolderFor(string job)
    {
        if(job == null) return null;
        try
        {
            // Returns the first output in the order Find yields them whose directory exists on
            // disk.
            foreach(var output in RenderOutputs.Find(job, new RenderReview(job).ReadAppliedJob()))
                if(Directory.Exists(output.DirectoryPath)) return output.DirectoryPath;
        }
        // A job that cannot be read leaves the view on its default folder.
        catch(Exception) { }
        return null;
    }

    /// <summary>
    /// The chat is built when its page first opens and follows the selected project after that.
    /// </summary>
    void GetAiChat()
    {
        if(aiChat == null || aiChat.IsDisposed)
        {
            aiChat = new LocalAiChat(installDirectory, project);
            aiPage.Controls.Add(aiChat);
        }
        else aiChat.SetProject(project);
    }

    /// <summary>
    /// Preferences are read before any panel is built; a read error shows a notice and no panel
    /// opens.
    /// </summary>
    async void ShowWorkspaceSettings()
    {
        RenderPreferences preferences;
        try { preferences = JobFiles.ReadPreferences(); }
        catch(Exception error) { panels.Notify("无法读取设置", error.Message); return; }
        using(var view = new WorkspacePanel { Text = "设置" })
        {
            // Eight rows: three checkbox and hint pairs of 34 and 30 px, a stretching filler row,
            // and a 48 px button row at index 7.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8,
                Padding = new Padding(24, 6, 24, 18) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach(var height in new[] { 34, 30, 34, 30, 34, 30 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            var autoOpen = new WorkspaceCheckBox { Text = "渲染完成后自动打开 UE 工程", AutoSize = true,
                Checked = preferences.auto_open_editor };
            var resume = new WorkspaceCheckBox { Text = "渲染崩溃后从断点继续", AutoSize = true,
                Checked = preferences.resume_on_crash };
            var mp4 = new WorkspaceCheckBox { Text = "渲染完成后自动合成 MP4", AutoSize = true,
                Checked = preferences.auto_make_mp4 };
            var row = 0;
            // Each option adds its checkbox and muted hint to consecutive rows, so row ends at 6
            // and the filler row stays empty.
            foreach(var option in new[] {
                new { Box = autoOpen, Hint = "关闭时显示完成提示，由你决定何时打开工程。" },
                new { Box = resume, Hint = "UE 后台进程意外退出时，从最近的断点自动重启渲染。" },
                new { Box = mp4, Hint = "成品图像验收后，用这些图像合成 MP4。" } })
            {
                var hint = StatusValue(option.Hint);
                hint.ForeColor = WorkspaceStyle.Muted;
                layout.Controls.Add(option.Box, 0, row++);
                layout.Controls.Add(hint, 0, row++);
            }
            // The flow runs right to left, so Save, added first, sits at the right edge.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false, Margin = Padding.Empty };
            var save = WorkspaceStyle.Button("保存", null);
            save.Primary = true;
            buttons.Controls.Add(save);
            buttons.Controls.Add(WorkspaceStyle.Button("取消", () => view.Finish(DialogResult.Cancel)));
            layout.Controls.Add(buttons, 0, 7);
            save.Click += delegate
            {
                // The panel stays open when the file cannot be written, so nothing chosen is lost.
                try
                {
                    // Only the three checkbox values are written, into a new preferences object.
                    JobFiles.SavePreferences(new RenderPreferences { auto_open_editor = autoOpen.Checked,
                        resume_on_crash = resume.Checked, auto_make_mp4 = mp4.Checked });
                    view.Finish(DialogResult.OK);
                }
                catch(Exception error) { panels.Notify("无法保存设置", error.Message); }
            };
            view.Controls.Add(layout);
            view.DefaultButton = save;
            // The panel is anchored to the settings button; the using block disposes it only after
            // the awaited panel has closed.
            await panels.Show(view, settingsButton);
        }
    }
}
