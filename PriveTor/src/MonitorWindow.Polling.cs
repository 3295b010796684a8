/*
 * Polls the render project, the local hardware and the desktop updater, and writes what it reads
 * into the monitor window's labels, job list and workspace pages. Poll runs due reads in a fixed
 * order, and slow reads run on Task.Run. Each of those captures a version number or path before
 * awaiting and drops its result if the window was disposed or that value changed meanwhile.
 * RefreshStatus rebuilds the job list from job.json files and then calls UpdateView, which fills
 * only the page that is showing from a RenderTaskSnapshot. RunPollAsync follows the local reads
 * with the updater check. OpenOnlineUpdates shows the update view as a panel and, in its finally,
 * resets the shared flags and brings the project poll forward.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed partial class MonitorWindow : Form
{
    /// <summary>
    /// Sets the update button's caption, highlight and tooltip from the updater state; a required
    /// update takes precedence over an optional one in the caption.
    /// </summary>
    void RefreshUpdateControl()
    {
        if (IsDisposed || Disposing) return;
        var title = desktopUpdates.Required ? "强制更新" :
            desktopUpdates.HasUpdate ? "可选更新" : "更新";
        // Text and AccessibleName are written together and only when the caption changes, so
        // repeated polls do not reassign them.
        if (updateButton.Text != title)
            updateButton.Text = updateButton.AccessibleName = title;
        updateButton.Primary = desktopUpdates.Required;
        details.SetToolTip(updateButton, desktopUpdates.HasUpdate
            ? title + " · v" + desktopUpdates.Release.Desktop.Version
            : "在线更新");
        // An open update view is asked to take up the updater's current release as well, so it
        // matches the button.
        visibleUpdate?.ApplyOfficialRelease();
    }

    /// <summary>
    /// Unlike RunPollAsync, which lets a failed check escape, this path swallows it;
    /// RequireUpdateIfReady relies on that to reach its own check.
    /// </summary>
    async Task CheckDesktopUpdate()
    {
        if (IsDisposed || Disposing) return;
        // Check failures are ignored. The button is still refreshed with whatever state the
        // updater holds. The updater itself spaces network checks five minutes apart.
        try { await desktopUpdates.CheckIfDue(); } catch { }
        RefreshUpdateControl();
    }

    async Task RequireUpdateIfReady()
    {
        await CheckDesktopUpdate();
        // ShowOnlineUpdates is async void, so this call returns at its first await and does not
        // wait for the view to close.
        if (desktopUpdates.Required) ShowOnlineUpdates();
    }

    /// <summary>
    /// Another update view may open only while the window is alive, no plugin update runs, no view
    /// is held in visibleUpdate, and panels.Title is null.
    /// </summary>
    bool CanOpenUpdate() { return !IsDisposed && !Disposing && !updatingPlugin && visibleUpdate == null && panels.Title == null; }

    // True only when nothing is still rendering.
    static async Task<bool> CanInstallUpdate()
    {
        return !await OnlineUpdateView.HasActiveWork();
    }

    /// <summary>
    /// Fire-and-forget entry without force; the task from OpenOnlineUpdates is awaited here, so
    /// callers never see it.
    /// </summary>
    async void ShowOnlineUpdates()
    {
        await OpenOnlineUpdates(false);
    }

    async Task OpenOnlineUpdates(bool force)
    {
        // While set, updatingPlugin makes CanOpenUpdate false; the finally below clears it however
        // the view ends.
        updatingPlugin = force;
        // With a verified official release the view offers it, as a gate that cannot be left
        // while a required update waits. Without one the view checks the release list itself.
        visibleUpdate = desktopUpdates.Release == null ? new OnlineUpdateView(project)
            : new OnlineUpdateView(project, desktopUpdates, force && desktopUpdates.Required);
        // Runs after visibleUpdate is assigned, so the refresh also reaches the new view through
        // ApplyOfficialRelease.
        RefreshUpdateControl();
        try
        {
            // Awaits until the panel closes; a cancellation is swallowed silently, and any other
            // failure is shown as a notice if the window still exists.
            await panels.Show(visibleUpdate, updateButton);
            // A plugin written by the view ends in the offer to reopen the project.
            if (visibleUpdate.CompletedPluginUpdate != null && !IsDisposed)
                await OfferToReopenUpdatedProject(visibleUpdate.CompletedPluginUpdate);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                panels.Notify("安装失败", ex.Message);
        }
        finally
        {
            // The view is disposed and released on every exit so CanOpenUpdate can return true
            // again.
            visibleUpdate.Dispose();
            visibleUpdate = null;
            updatingPlugin = false;
            // Setting the next project poll to the minimum time makes the next Poll read the
            // project status at once, since the view may have changed its plugin.
            nextProjectPoll = DateTime.MinValue;
            RefreshUpdateControl();
        }
    }

    async Task OfferToReopenUpdatedProject(PluginUpdater.InstalledUpdate result)
    {
        // The backup line is added only when the updater reported a backup path; otherwise the
        // messages end after the first sentence.
        var backup = String.IsNullOrEmpty(result.Backup) ? "" : "\n\n原插件已备份到\n" + result.Backup;
        // An editor that already has the project open keeps it; only the result is shown.
        var open = await Task.Run(() => ProjectStatus.IsEditorOpen(result.Project));
        // The window can close during the background check, so it is tested after that await, and
        // again after the confirmation below.
        if (IsDisposed) return;
        if (open)
        {
            panels.Notify("更新", "插件已经更新。请保存并重新打开 UE 工程以加载新插件。" + backup);
            return;
        }
        if (!await panels.Confirm("更新", "插件已经更新。现在重新打开 UE 工程？" + backup, "重新打开工程", "稍后") || IsDisposed)
            return;
        // A null editor from Reopen is reported as the project already being open; a returned
        // editor is disposed by the using block once the check is done.
        try
        {
            // Reopen checks again that the project is idle and starts no second editor.
            using (var editor = await Task.Run(() => PluginUpdater.Reopen(result)))
                if (editor == null && !IsDisposed) panels.Notify("更新", "UE 工程已经打开。");
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                panels.Notify("重新打开工程未完成", ex.Message);
        }
    }

    async void RefreshCuda()
    {
        // Every call takes a new number. A read that finishes after a newer call started, or after
        // the project changed, is dropped, so an older result never overwrites a newer one.
        var version = ++cudaVersion;
        var path = project;
        try
        {
            // The probe runs off the UI thread with the install directory and the project path
            // captured before the await.
            var status = await Task.Run(() => HardwareProbe.CheckCuda(installDirectory, path));
            if (IsDisposed || version != cudaVersion || path != project) return;
            // Success shows runtime, NVRTC and device count in the accent colour with an empty
            // tooltip; failure shows the error text in both label and tooltip.
            SetStatus(cudaValue, status.ok ? "CUDA " + status.runtime + " · NVRTC " + status.nvrtc + " · " + status.devices + " 个设备"
                : "不可用 · " + status.error, status.ok ? "" : status.error, status.ok);
        }
        catch (Exception ex)
        {
            // A failed probe is held to the same staleness test as a success, and readable unwraps
            // an AggregateException to its base message.
            if (IsDisposed || version != cudaVersion || path != project) return;
            SetStatus(cudaValue, readable(ex), ex.Message, false);
        }
    }

    async void RefreshHardware()
    {
        // Same versioning as the CUDA refresh. A poll that arrives while a read is still running
        // is skipped, so the probe never samples twice at once.
        if (readingHardware) return;
        // The flag is cleared in the finally, so a failed or stale read still lets the next poll
        // start a new one.
        readingHardware = true;
        var version = ++hardwareVersion;
        var path = project;
        try
        {
            var report = await Task.Run(() => hardware.Read(path));
            // Only the version is compared here; a project change alone does not drop a reading
            // that is already running.
            if (IsDisposed || version != hardwareVersion) return;
            // The charts add the GPU temperature and board power of this reading.
            performanceWorkspace.Apply(report.GpuReading);
            // The performance text is appended only when the report has one, e.g. "GPU ·
            // performance", otherwise just the GPU line.
            SetStatus(performanceValue, report.Performance == null ? report.Gpu : report.Gpu + " · " + report.Performance, report.Detail, false);
            SetStatus(gpuPowerValue, report.GpuPowerLine, report.GpuPowerDetail, false);
            // SetStatus resets ForeColor on each call, so the alert colour must be applied after
            // it and is undone by the next reading without an alert.
            SetStatus(hardwareHealthValue, report.Health, report.Health, false);
            // A triggered thermal or power protection is shown in the warning colour.
            if (report.HardwareAlert) hardwareHealthValue.ForeColor = Color.FromArgb(151, 42, 40);
            SetStatus(systemValue, report.System, report.SystemDetail, false);
            SetStatus(cpuPowerValue, report.CpuPowerLine, report.CpuPowerDetail, false);
        }
        catch (Exception ex)
        {
            if (IsDisposed || version != hardwareVersion) return;
            SetStatus(performanceValue, readable(ex), ex.Message, false);
        }
        finally
        {
            readingHardware = false;
        }
    }
    void SetDiskPath(string output)
    {
        // Without an output folder, the project's folder is used, and with no project, the system
        // directory.
        // Mono has no system directory; the root file system is then the system disk.
        var next = output ?? (project == null ? (Environment.SystemDirectory.Length > 0 ? Environment.SystemDirectory : "/") : Path.GetDirectoryName(project));
        // A path equal except for letter case counts as unchanged, so the current reading and its
        // five-second schedule are kept.
        if (String.Equals(next, diskPath, StringComparison.OrdinalIgnoreCase)) return;
        diskPath = next;
        // Clearing the schedule lets the next RefreshDisk read the new path at once; until then
        // the label shows a placeholder with the path as tooltip.
        nextDiskPoll = DateTime.MinValue;
        SetStatus(diskValue, "正在读取磁盘空间…", next, false);
    }
    async void RefreshDisk()
    {
        var path = diskPath;
        // Throttled to one read per five seconds; the next time is set before the read starts, so
        // a failed read also waits five seconds.
        if (path == null || String.IsNullOrWhiteSpace(path)) return;
        if (DateTime.UtcNow < nextDiskPoll) return;
        nextDiskPoll = DateTime.UtcNow.AddSeconds(5);
        try
        {
            var result = await Task.Run(() =>
            {
                // A path that no longer exists gives null, which leaves the label as it was.
                if (!File.Exists(path) && !Directory.Exists(path)) return null;
                // A root path is used as is; otherwise separators are trimmed and the parent
                // folder is taken, e.g. D:\Renders\Shot1\ becomes D:\Renders, falling back to the
                // root when there is no parent.
                var root = string.Equals(Path.GetPathRoot(path), path, StringComparison.OrdinalIgnoreCase) ?
                    Path.GetPathRoot(path) : Path.GetDirectoryName(path.TrimEnd('\\', '/')) ?? Path.GetPathRoot(path);
                if (string.IsNullOrWhiteSpace(root)) return null;
                var drive = new DriveInfo(root);
                string detail;
                if (!drive.IsReady) detail = drive.Name + " 磁盘不可用";
                else
                {
                    var freeBytes = Math.Max(0, drive.AvailableFreeSpace);
                    // The reserve is one fifth of free space, kept between 8 GB and 64 GB. With
                    // 100 GB free, 20 GB is reserved and 80 GB shown usable; with 20 GB free the
                    // reserve rises to 8 GB, leaving 12 GB; with 500 GB free it is capped at 64
                    // GB, leaving 436 GB; with 5 GB free usable is 0.
                    var reservedBytes = Math.Min(Math.Max(freeBytes / 5, 8_000_000_000), 64_000_000_000);
                    var usableBytes = freeBytes > reservedBytes ? freeBytes - reservedBytes : 0;
                    detail = "可用 " + FormatBytes(usableBytes) + " · 磁盘剩余 " + FormatBytes(freeBytes);
                }
                return detail;
            });
            // The result is discarded if the disk path changed while it was read.
            if (result == null || IsDisposed || path != diskPath)
                return;
            // The tooltip carries the full path, while the label carries the usable and free
            // amounts.
            SetStatus(diskValue, result, Path.GetFullPath(path), false);
        }
        catch (Exception ex)
        {
            if (IsDisposed || path != diskPath)
                return;
            SetStatus(diskValue, "磁盘信息暂时无法读取", path + Environment.NewLine + ex.Message, false);
        }
    }
    /// <summary>
    /// List positions map one to one onto paths; with only the placeholder item, paths is empty and
    /// this returns null.
    /// </summary>
    string SelectedJob()
    {
        var index = jobs.SelectedIndex;
        if (index < 0 || index >= paths.Length) return null;
        return paths[index];
    }
    void RefreshStatus()
    {
        try
        {
            if (!String.IsNullOrEmpty(project))
            {
                // Each job lives in its own subfolder of Saved/SelvefenRender beside the project
                // file, and only subfolders with a job.json count; the newest by creation time
                // comes first.
                var root = Path.Combine(Path.GetDirectoryName(project), "Saved", "SelvefenRender");
                var found = Directory.Exists(root) ? Directory.GetDirectories(root)
                    .Select(entry => Path.Combine(entry, "job.json")).Where(File.Exists)
                    .OrderByDescending(File.GetCreationTimeUtc).ToArray() : new string[0];
                // The list is rebuilt only when the set or order of job files changes, or when it
                // holds no items at all.
                if (!found.SequenceEqual(paths) || jobs.Items.Count == 0)
                {
                    // A requested job, when set, wins over the current selection and is used for
                    // one rebuild only.
                    var previous = requestedJob ?? SelectedJob();
                    requestedJob = null;
                    // updatingJobs stays set for the whole rebuild and is cleared in the finally
                    // even when a job file cannot be read.
                    updatingJobs = true;
                    jobs.BeginUpdate();
                    try
                    {
                        jobs.Items.Clear();
                        foreach (var path in found)
                        {
                            var job = JobFiles.Read<RenderJob>(path);
                            // The entry shows the first inner job's name, or MRQ when there is
                            // none, prefixed when the job carries a repair source.
                            var kind = job.jobs != null && job.jobs.Length > 0 ? job.jobs[0].name : "MRQ";
                            if (!String.IsNullOrEmpty(job.repair_source)) kind = "补帧 · " + kind;
                            jobs.Items.Add(File.GetCreationTime(path).ToString("yyyy-MM-dd HH:mm") + "     " + kind);
                        }
                        // The new list counts only once every job file was read, so a job that
                        // could not be read makes the next poll rebuild it again.
                        paths = found;
                        // The earlier selection is found again by path; if it is gone, FindIndex
                        // gives -1 and the first, newest job is selected.
                        if (paths.Length > 0)
                            jobs.SelectedIndex = Math.Max(0, Array.FindIndex(paths, path => String.Equals(path, previous, StringComparison.OrdinalIgnoreCase)));
                        else
                        {
                            // The placeholder keeps the item count above zero, so with no jobs the
                            // empty file list matches and the next poll does not rebuild.
                            jobs.Items.Add("此工程暂无渲染任务");
                            jobs.SelectedIndex = 0;
                        }
                        jobs.Enabled = paths.Length > 0;
                    }
                    finally { jobs.EndUpdate(); updatingJobs = false; }
                }
            }
            // The view is refreshed on every poll, also when the list was unchanged or no project
            // is set.
            UpdateView();
        }
        catch (Exception ex)
        {
            // A failed scan collapses the summary row to a single line and shows the error in
            // place of the task.
            taskSummaryRow.Height = 37;
            SetPhaseBadge(null);
            status.Text = ex.Message;
            ClearWorkspace(ex.Message, true);
        }
    }
    void ClearWorkspace(string message, bool error = false)
    {
        // Only the page that is showing is cleared; the dispatch page shows the message only for
        // errors and its own hint otherwise.
        if (pages.SelectedPage == homePage) home.Empty(project, message, error);
        if (pages.SelectedPage == interconnectPage)
            dispatch.Empty(error ? message : "连接设备并分配帧段后，这里会显示当前任务的分工。");
        if (pages.SelectedPage == outputPage) outputs.Display(null, new OutputFolder[0]);
    }
    void UpdateView()
    {
        // Every control is first reset to the idle state, and the code below enables only what the
        // selected job supports.
        var job = SelectedJob();
        open.Enabled = job != null;
        openOutput.Enabled = false;
        openEditor.Visible = false;
        reviewTask.Visible = false;
        showMrq.Visible = !String.IsNullOrWhiteSpace(project) || job != null;
        showFailure.Visible = false;
        outputFolders = new OutputFolder[0];
        cancel.Enabled = false;
        logs.Enabled = job != null;
        taskSummaryRow.Height = job == null ? 0 : 72;
        renderFields.Visible = job != null;
        idleRenderHint.Visible = job == null;
        if (job == null)
        {
            ClearWorkspace(project == null
                ? "在 UE 的影片渲染队列提交后台渲染，或选择已有工程。"
                : "此工程暂无后台渲染任务。可从 UE 的影片渲染队列提交。");
            RefreshRecoveryLogs(null);
            SetDiskPath(null);
            SetPhaseBadge(null);
            status.Text = "";
            details.SetToolTip(status, "");
            failureKey = null;
            selectedFailure = null;
            mrqView = null;
            SetStatus(logHint, project == null ? "选择工程和任务后，可在这里查看渲染进度和报错。" :
                "暂无任务日志。在 UE 提交后台渲染后，选择上方任务查看进度和报错。", "", false);
            log.Clear();
            return;
        }
        try
        {
            var task = new RenderTaskSnapshot(job);
            var folder = task.Review.Folder;
            var appliedJob = task.Job;
            var state = task.State;
            var phase = state == null ? "等待控制器" : PhaseText(state.phase);
            // The dispatch page returns early, so the detail labels further down are not updated
            // while it shows.
            if (pages.SelectedPage == interconnectPage)
            {
                dispatch.Display(task, phase, Path.Combine(InterconnectResume.StateDirectory, "status.json"), DateTime.UtcNow);
                return;
            }
            var progress = task.Progress;
            // Outputs are matched to the current inner job by job_index, else by the completed
            // count, or with no index when there is no progress.
            outputFolders = RenderOutputs.Find(job, appliedJob, progress == null ? (int?)null :
                progress.job_index ?? progress.jobs_completed);
            if (pages.SelectedPage == homePage)
            {
                home.Display(task, phase, outputFolders);
                return;
            }
            if (pages.SelectedPage == outputPage)
            {
                outputs.Display(task, outputFolders);
                return;
            }
            // The first output folder that exists on disk is preferred, else the first one listed,
            // and the disk reading follows it.
            var selectedOutput = outputFolders.FirstOrDefault(output => Directory.Exists(output.DirectoryPath)) ?? outputFolders.FirstOrDefault();
            SetDiskPath(selectedOutput == null ? null : selectedOutput.DirectoryPath);
            // The local performance tab stops here, after the disk path is set, so its disk row
            // still tracks the job's output folder.
            if (ViewingLocalPerformance) return;
            RefreshRecoveryLogs(folder);
            var progressIssue = task.ProgressIssue;
            reviewTask.Visible = task.CanReview;
            var gpu = JobFiles.Find<GpuLog>(Path.Combine(folder, "gpu.json"));
            var selectedIndex = task.ItemIndex;
            var settings = task.Item;
            // The settings text is rebuilt only when the job, the selected item or the manifest
            // hash changes, not on every poll.
            var settingsKey = job + "#" + selectedIndex + "#" + appliedJob.manifest_sha256;
            if (settingsKey != renderSettingsKey)
            {
                renderSettingsText = RenderSettings.Describe(folder, settings, selectedIndex);
                renderSettingsKey = settingsKey;
            }
            UpdateFailure(job, folder, appliedJob, settings, state, progress);
            // Each extra failure line, preserved output or resume advice, adds 20 pixels to the
            // summary row.
            if (selectedFailure != null && !String.IsNullOrEmpty(selectedFailure.Preserved))
                taskSummaryRow.Height += 20;
            if (selectedFailure != null && !String.IsNullOrWhiteSpace(RenderFailure.DescribeResume(state, progress)))
                taskSummaryRow.Height += 20;
            UpdateTaskStatus(state, progress, gpu);
            // A resuming job shows the resuming badge unless it is cancelling; a failed job that
            // kept a partial panorama shows as partial.
            var badgePhase = state == null ? null : state.resuming && state.phase != "cancelling" ? "resuming" : state.phase;
            if (badgePhase == "failed" && selectedFailure != null && selectedFailure.HasPartialPanorama)
                badgePhase = "partial";
            SetPhaseBadge(badgePhase, state);
            openOutput.Enabled = RenderOutputs.CanOpen(outputFolders);
            openEditor.Visible = state != null && JobFiles.HasSucceeded(state.phase);
            var folders = String.Join(Environment.NewLine, outputFolders.Select(output => output.Name + "  " + output.DirectoryPath));
            SetStatus(folderValue, selectedOutput == null ? "—" : selectedOutput.DirectoryPath, folders, openOutput.Enabled);
            var name = state == null ? "" : state.phase;
            // Post progress comes from video-export.log while encoding MP4 and from post.log while
            // postprocessing; in other phases there is none.
            var post = name == "postprocessing" || name == "encoding_mp4" ? PostProgress.Read(
                Path.Combine(folder, name == "encoding_mp4" ? "video-export.log" : "post.log")) : null;
            UpdateRenderDetails(settings, state, progress, post == null ? "" : post.Display);
            // Runs after UpdateRenderDetails so that, during rendering, a progress problem
            // replaces the frame value it wrote.
            if (progressIssue != null && state != null && state.phase == "rendering")
                SetStatus(frameValue, "等待进度更新", progressIssue, false);
            var settingsSummary = Combine(renderSettingsText, progress == null || !progress.stereo_cuda_gpu.HasValue ? "" :
                "CUDA 拼接 · GPU " + progress.stereo_cuda_gpu.Value);
            SetStatus(renderSettingValue, ValueOrDash(settingsSummary), settingsSummary, false);
            mrqView = MrqSettingsView.Describe(settings, progress, state);
            SetStatus(antiAliasingValue, mrqView.AntiAliasing, "点击「Movie Render Queue 参数详情」查看采样与暖场。", false);
            SetStatus(gameOverridesValue, mrqView.GameOverrides, "点击「Movie Render Queue 参数详情」查看配置和运行核验。", false);
            SetStatus(highResolutionValue, mrqView.HighResolution, "点击「Movie Render Queue 参数详情」查看瓦片、重叠和历史设置。", false);
            var estimated = estimate.Describe(appliedJob, state, progress, post, outputFolders.Any(location => location.Name == "视频"), DateTime.UtcNow);
            SetStatus(estimatedValue, estimated, estimated, false);
            // Cancel is offered only for a job that has not ended and is not already cancelling.
            cancel.Enabled = state != null && !JobFiles.HasEnded(state.phase) && state.phase != "cancelling";
            var source = (LogSource)logs.SelectedItem;
            // The selected log source names the file inside the job folder; UpdateLog reads its
            // tail.
            UpdateLog(source, Path.Combine(folder, source.FileName));
        }
        catch (Exception ex)
        {
            // A failure in any step blanks every detail field, so no value from an earlier job
            // stays on screen.
            ClearWorkspace(ex.Message, true);
            SetPhaseBadge(null);
            SetDiskPath(null);
            reviewTask.Visible = false;
            showFailure.Visible = false;
            SetStatus(folderValue, "—", "", false);
            SetStatus(estimatedValue, "—", "", false);
            SetStatus(renderSettingValue, "—", "", false);
            SetStatus(antiAliasingValue, "—", "", false);
            SetStatus(gameOverridesValue, "—", "", false);
            SetStatus(highResolutionValue, "—", "", false);
            mrqView = null;
            UpdateRenderDetails(null, null, null, "");
            status.Text = ex.Message;
        }
    }
    void UpdateLog(LogSource source, string path)
    {
        var text = "";
        string missing = null;
        // Read and access errors leave the text empty and produce a retry hint with the error in
        // the tooltip; other exceptions reach UpdateView's handler.
        try { text = JobFiles.Tail(path, 16384); }
        catch (IOException ex) { missing = ex.Message; }
        catch (UnauthorizedAccessException ex) { missing = ex.Message; }
        var hint = missing != null ? "日志暂时无法读取，程序会重新尝试。" : String.IsNullOrEmpty(text) ? "暂无这类日志。" + source.Purpose : source.Purpose;
        SetStatus(logHint, hint, missing == null ? path : path + Environment.NewLine + missing, false);
        // Unchanged text is not reassigned, so the reader's scroll position survives polls; new
        // text scrolls to its end, the newest lines.
        if (text == log.Text) return;
        log.Text = text;
        log.SelectionStart = log.TextLength;
        log.ScrollToCaret();
    }
    void RefreshRecoveryLogs(string folder)
    {
        var additions = folder == null ? new string[0] : JobFiles.ResumeLogs(folder);
        // Items after the fixed standard logs mirror the job's resume logs; when their file names
        // already match in order, the list is left alone.
        if (logs.Items.Cast<LogSource>().Skip(standardLogCount).Select(item => item.FileName)
            .SequenceEqual(additions, StringComparer.OrdinalIgnoreCase)) return;
        var selected = logs.SelectedItem as LogSource;
        var selectedIndex = Math.Max(0, logs.SelectedIndex);
        updatingLogList = true;
        logs.BeginUpdate();
        try
        {
            while (logs.Items.Count > standardLogCount) logs.Items.RemoveAt(logs.Items.Count - 1);
            foreach (var file in additions)
            {
                // The kind is taken from the file name prefix, and any name without a known prefix
                // is labelled MP4.
                var kind = file.StartsWith("render-", StringComparison.OrdinalIgnoreCase) ? "UE 渲染" :
                    file.StartsWith("worker-console-", StringComparison.OrdinalIgnoreCase) ? "离屏进程" :
                    file.StartsWith("post-", StringComparison.OrdinalIgnoreCase) ? "全景后处理" : "MP4 合成";
                // The attempt is the three characters ending four before the end, e.g.
                // render-002.log gives 002 and attempt 2; int.Parse throws if those are not
                // digits.
                var start = file.Length - 7;
                var attempt = int.Parse(file.Substring(start, 3), System.Globalization.CultureInfo.InvariantCulture);
                logs.Items.Add(new LogSource(kind + " · 重启 " + attempt + " 前", file, "查看对应进程退出前保留的日志。"));
            }
            // A selected standard log keeps its index; a selected resume log is found again by
            // file name, or the selection falls back to the first log.
            if (selectedIndex >= standardLogCount)
            {
                var matched = selected == null ? -1 : Array.FindIndex(additions, name => String.Equals(name, selected.FileName, StringComparison.OrdinalIgnoreCase));
                selectedIndex = matched < 0 ? 0 : standardLogCount + matched;
            }
            logs.SelectedIndex = selectedIndex;
        }
        finally { logs.EndUpdate(); updatingLogList = false; }
    }
    void SetPhaseBadge(string phase, Receipt state = null)
    {
        // A null or empty phase hides the badge; its text still goes through the switch below.
        phaseBadge.Visible = !String.IsNullOrEmpty(phase);
        var done = JobFiles.HasSucceeded(phase);
        var failed = phase == "failed" || phase == "interrupted";
        switch (phase)
        {
            case "rendering": phaseBadge.Text = "渲染中"; break;
            case "postprocessing": phaseBadge.Text = "渲染中 · 后处理"; break;
            case "encoding_mp4": phaseBadge.Text = "正在合成 MP4"; break;
            // Shows the attempt count when the receipt has one above zero, otherwise a generic
            // resume caption.
            case "resuming": phaseBadge.Text = state == null || !(state.resume_attempt > 0) ? "正在从断点续跑" :
                "自动恢复第 " + state.resume_attempt + " 次"; break;
            case "waiting_editor":
            case "checking_gpu": phaseBadge.Text = "准备渲染"; break;
            default: phaseBadge.Text = PhaseText(phase) ?? ""; break;
        }
        // Any phase JobFiles counts as succeeded shows the completed caption, overriding the
        // switch.
        if (done) phaseBadge.Text = "已完成";
        // Failed and interrupted use the warm warning colours; all other phases use the workspace
        // selection and accent colours.
        phaseBadge.BackColor = failed ? Color.FromArgb(245, 231, 223) : WorkspaceStyle.Selected;
        phaseBadge.ForeColor = failed ? Color.FromArgb(126, 55, 43) : WorkspaceStyle.Accent;
    }
    void UpdateTaskStatus(Receipt state, Receipt progress, GpuLog gpu)
    {
        // This branch reads state.phase, so it expects state to be non-null whenever a failure is
        // selected.
        if (selectedFailure != null)
        {
            var stopped = state.phase == "cancelled";
            var partial = state.phase == "images_ready" || selectedFailure.HasPartialPanorama;
            // Cancelled jobs and jobs with partial images use amber text, and other failures red.
            status.ForeColor = stopped || partial ? Color.FromArgb(126, 73, 13) : Color.FromArgb(151, 42, 40);
            status.Text = selectedFailure.Stage + "  ·  " + selectedFailure.Summary;
            if (!String.IsNullOrEmpty(selectedFailure.Preserved)) status.Text += Environment.NewLine + selectedFailure.Preserved;
            status.Text += Environment.NewLine + selectedFailure.NextStep;
            var resume = RenderFailure.DescribeResume(state, progress);
            if (!String.IsNullOrWhiteSpace(resume)) status.Text += Environment.NewLine + resume;
            details.SetToolTip(status, status.Text);
            return;
        }
        var phase = state == null ? "等待控制器" : PhaseText(state.phase);
        status.ForeColor = WorkspaceStyle.Ink;
        // The first line reads like "rendering     MRQ 1/3     files 240" when progress exists,
        // otherwise just the phase.
        status.Text = phase + (progress == null ? "" : "     MRQ " + progress.jobs_completed + "/" + progress.jobs_total + "     文件 " + progress.files_written);
        if (state != null)
        {
            status.Text += Environment.NewLine + state.message;
            // A resuming job shows its checkpoint; otherwise a resume note is added, except in the
            // resuming phase.
            if (state.resuming)
            {
                var checkpoint = RenderFailure.DescribeCheckpoint(progress, true);
                if (!String.IsNullOrWhiteSpace(checkpoint))
                    status.Text += Environment.NewLine + checkpoint;
            }
            else if (!String.IsNullOrWhiteSpace(state.resume_note) && state.phase != "resuming")
                status.Text += Environment.NewLine + state.resume_note;
        }
        if (gpu != null && gpu.before != null && gpu.after != null)
            status.Text += Environment.NewLine + "GPU 显存 " + gpu.before.used_mib + " → " + gpu.after.used_mib + " MiB";
        // The full text goes into the tooltip only for jobs that are resuming or have resumed at
        // least once.
        details.SetToolTip(status, state == null || (!state.resuming && !(state.resume_attempt > 0)) ? "" : status.Text);
    }
    static string SequenceName(RenderItem entry)
    {
        // The stored name wins; otherwise the sequence path is trimmed of quotes and cut after its
        // last dot, so '/Game/Seq/Main.Main' gives Main and a path with no dot is kept whole. A
        // null entry gives an empty string.
        var result = entry == null ? "" : entry.sequence_name;
        if (entry != null && String.IsNullOrWhiteSpace(result) && !String.IsNullOrWhiteSpace(entry.sequence))
        {
            var source = entry.sequence.Trim('"', '\'');
            result = source.Substring(source.LastIndexOf('.') + 1);
        }
        return result;
    }

    /// <summary>
    /// Reads what is due now. The project is read every four seconds and CUDA once a minute; the
    /// hardware probe runs only while its tab shows. The slow reads report back on their own.
    /// </summary>
    void Poll()
    {
        if (IsDisposed) return;
        var now = DateTime.UtcNow;
        // The project status read keeps its own schedule in nextProjectPoll; the update view
        // clears it to force a read.
        if (project != null && now >= nextProjectPoll) ReadProjectStatus();
        if (now >= nextCudaPoll)
        {
            // The next CUDA time is set before the refresh starts, so polls within the minute do
            // not start another probe.
            nextCudaPoll = now.AddMinutes(1);
            RefreshCuda();
        }
        if (ViewingLocalPerformance) RefreshHardware();
        // The fleet tab reads the same interconnect record as the dispatch tab, while it shows.
        if (pages.SelectedPage == interconnectPage && interconnectTabs.SelectedPage == fleetPage)
            fleetPerformance.Poll(Path.Combine(InterconnectResume.StateDirectory, "status.json"));
        // The job list and the disk are read on every poll, after the reads above.
        RefreshStatus();
        RefreshDisk();
    }

    async Task RunPollAsync(System.Threading.CancellationToken cancellation)
    {
        // Cancellation is checked only between the local reads and the network check; a failed
        // check throws out of this method.
        Poll();
        // The update check follows the local reads. The updater spaces its own network checks,
        // and a required update is offered only when nothing is rendering.
        cancellation.ThrowIfCancellationRequested();
        await desktopUpdates.CheckIfDue();
        // The window can close during the network check, so controls are touched only if it still
        // exists.
        if (IsDisposed) return;
        RefreshUpdateControl();
        await PromptRequiredUpdate();
    }

    void SetStatus(Label label, string text, string tooltip, bool positive)
    {
        // Unchanged text is left alone, so a poll does not repaint every label.
        if (label.Text != text) label.Text = text;
        details.SetToolTip(label, tooltip ?? "");
        // A confirmed state, such as a connected plugin or an existing output folder, is drawn in
        // the accent colour. Otherwise the log hint keeps its muted colour and the rest use ink.
        label.ForeColor = positive ? WorkspaceStyle.Accent
            : ReferenceEquals(label, logHint) ? WorkspaceStyle.Muted : WorkspaceStyle.Ink;
    }

    static Label StatusValue(string text)
    {
        // Mnemonics are off so an ampersand in a path shows as typed, and long values end in an
        // ellipsis instead of wrapping.
        return new Label
        {
            Text = text, Dock = DockStyle.Fill, AutoEllipsis = true, UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft
        };
    }

    /// <summary>
    /// The navigation shows the page's Text as its tab caption.
    /// </summary>
    static Panel WorkspacePage(string title)
    {
        return new Panel { Text = title, BackColor = WorkspaceStyle.Paper, Margin = Padding.Empty };
    }

    static string readable(Exception error)
    {
        // A failed background read arrives wrapped; its own message is the useful one.
        return (error is AggregateException ? error.GetBaseException() : error).Message;
    }

    /// <summary>
    /// Decimal units, as the disk reserve above counts them: 80,000,000,000 bytes give "80.0 GB",
    /// and anything under a gigabyte is shown in whole megabytes.
    /// </summary>
    static string FormatBytes(long bytes)
    {
        // Megabytes come from integer division, so 999,999,999 bytes show as 999 MB, not 1.0 GB.
        return bytes >= 1_000_000_000
            ? (bytes / 1e9).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB"
            : (bytes / 1_000_000).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB";
    }

    Control BuildRenderDetails()
    {
        // The panel has a 41-pixel title row above a body row that takes the rest of the height.
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty,
            Padding = new Padding(12, 3, 12, 10), BackColor = WorkspaceStyle.Surface
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 41));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.Controls.Add(WorkspaceStyle.Label("渲染详情", 12F, true), 0, 0);
        // One row per value label, in the order of the renderFields rows.
        var names = new[] { "主序列", "子序列", "摄像机", "输出规格", "输出目录", "渲染进度", "渲染设置", "抗锯齿", "游戏覆盖", "高分辨率", "预计时间" };
        // Names and values are paired by position, so both arrays must keep the same order and
        // length.
        var values = new[] { sequenceValue, shotValue, cameraValue, outputValue, folderValue, frameValue, renderSettingValue, antiAliasingValue, gameOverridesValue, highResolutionValue, estimatedValue };
        renderFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 77));
        renderFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddValueRows(renderFields, names, values, 28);
        // The fields and the idle hint share one cell, and UpdateView shows one of the two. The
        // fields keep their height and scroll when the pane is short.
        var body = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, AutoScroll = true };
        renderFields.Dock = DockStyle.Top;
        // With eleven rows of 28 pixels the field table is 308 pixels high, which the scrolling
        // body keeps.
        renderFields.Height = values.Length * 28;
        idleRenderHint.TextAlign = ContentAlignment.TopLeft;
        idleRenderHint.ForeColor = WorkspaceStyle.Muted;
        body.Controls.Add(renderFields);
        body.Controls.Add(idleRenderHint);
        panel.Controls.Add(body, 0, 1);
        return panel;
    }

    Control BuildPerformancePage()
    {
        var names = new[] { "GPU", "GPU 供电", "GPU 保护", "系统", "CPU 供电", "磁盘" };
        var values = new[] { performanceValue, gpuPowerValue, hardwareHealthValue, systemValue, cpuPowerValue, diskValue };
        // Six rows of 29 pixels plus 16 pixels of vertical padding make the page 190 pixels high.
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Top, ColumnCount = 2, RowCount = values.Length, Margin = Padding.Empty,
            Padding = new Padding(24, 8, 24, 8), BackColor = WorkspaceStyle.Surface,
            Height = values.Length * 29 + 16, AccessibleName = "本机硬件读数"
        };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86));
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddValueRows(page, names, values, 29);
        return page;
    }

    /// <summary>Fills a two-column table with one muted name and its value per row.</summary>
    static void AddValueRows(TableLayoutPanel table, string[] names, Control[] values, int height)
    {
        // The row count comes from the values, so names must be at least as long; each row gets a
        // fixed height and a muted caption in column 0.
        for (var row = 0; row < values.Length; row++)
        {
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            var name = StatusValue(names[row]);
            name.ForeColor = WorkspaceStyle.Muted;
            table.Controls.Add(name, 0, row);
            table.Controls.Add(values[row], 1, row);
        }
    }
}
