/*
 * Runs the project side of the monitor window: choosing a project, reading and updating its
 * plugin, starting its editor, prompting for required desktop updates, and showing the Movie
 * Render Queue details page, which also serves as the confirm step before a background render. The
 * async void handlers guard against re-entry with the openingProject, readingProject and
 * updatingPlugin flags. They run blocking work through Task.Run, then touch controls only if the
 * window still exists and the same project is still selected. Setting nextProjectPoll to
 * DateTime.MinValue makes the next poll read the project at once, while a finished read schedules
 * the next one four seconds later.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

internal sealed partial class MonitorWindow : Form
{
    /// <summary>
    /// With reviewing false, shows the details of the selected job, or of the project alone when no
    /// job is selected. With reviewing true, a selected job is required, and the page also offers
    /// the options that RenderReview.Confirm takes.
    /// </summary>
    private async void ShowMrqDetails(bool reviewing)
    {
        string selectedJob = SelectedJob();
        // Without a job, viewing still works once a project is chosen, because inspectedJob then
        // carries only the project path; reviewing returns here because it needs a RenderReview to
        // confirm.
        if (selectedJob == null && (reviewing || string.IsNullOrWhiteSpace(project)))
        {
            return;
        }

        RenderReview review = null;
        RenderJob inspectedJob = new RenderJob { project = project };
        Receipt progress = null;
        // Any failure while loading the job is shown as a notice, and the method ends before a
        // window is built.
        try
        {
            if (selectedJob != null)
            {
                string workerFile;
                review = new RenderReview(selectedJob);
                // Review mode shows the job as it was submitted; the plain view shows the applied
                // job that ReadAppliedJob reads back.
                inspectedJob = reviewing ? review.Job : review.ReadAppliedJob();
                // The out value workerFile is not used here; only the progress receipt is passed
                // to the inventory.
                progress = JobFiles.FindWorkerProgress(review.Folder, review.Job.job_id, out workerFile);
            }
        }
        catch (Exception ex)
        {
            panels.Notify("Movie Render Queue 参数详情", ex.Message);
            return;
        }

        // Both the panel and the timer are disposed once panels.Show completes, whether the user
        // confirmed or cancelled.
        using (WorkspacePanel view = new WorkspacePanel { Text = reviewing ? "确认后台渲染 · Movie Render Queue 参数详情" : "Movie Render Queue 参数详情" })
        using (System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 1200 })
        {
            // In review mode there are four rows: 40 px hint, 272 px options, the inventory
            // filling the rest, and 44 px buttons. Otherwise there are two rows: the hint and the
            // inventory.
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = reviewing ? 4 : 2,
                ColumnCount = 1,
                Padding = new Padding(12)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            if (reviewing)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 272f));
            }
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            if (reviewing)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            }
            layout.Controls.Add(StatusValue(reviewing ? "核对提交的 MRQ 配置。点击「没问题，开始渲染」后，会正常退出原 UE 编辑器并启动离屏渲染。" : "请在 UE 的影片渲染队列中配置参数。这里显示提交值和运行核验结果。"), 0, 0);

            ComboBox tileChoice = null;
            ComboBox order = null;
            CheckBox cudaStereo = null;
            CheckBox cudaMono = null;
            TextBox firstFrame = null;
            TextBox lastFrame = null;
            if (reviewing)
            {
                AddReviewOptions(layout, review, out tileChoice, out cudaStereo, out cudaMono, out firstFrame, out lastFrame, out order);
            }

            // This index is the row that has the 100 percent style in either layout.
            int inventoryRow = reviewing ? 2 : 1;
            // cudaMono is null unless reviewing, and the && short-circuits before it is read. The
            // first inventory reflects the mono state that AddReviewOptions set from a suggestion
            // or from the mono-only rule.
            MrqInventory inventory = new MrqInventory(reviewing && cudaMono.Checked ? inspectedJob.WithCudaMono() : inspectedJob, review == null ? null : review.Folder, progress);
            layout.Controls.Add(inventory.View, 0, inventoryRow);

            if (reviewing)
            {
                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    WrapContents = false,
                    FlowDirection = FlowDirection.RightToLeft,
                    Margin = Padding.Empty
                };
                buttons.Controls.Add(WorkspaceStyle.Button("暂不渲染", () => view.Finish(DialogResult.Cancel)));
                // Toggling mono rebuilds the inventory from the WithCudaMono job and disposes the
                // old view. Because the captured inventory variable is reassigned, later timer
                // ticks refresh the new view.
                cudaMono.CheckedChanged += (sender, args) =>
                {
                    Control previous = inventory.View;
                    inventory = new MrqInventory(cudaMono.Checked ? inspectedJob.WithCudaMono() : inspectedJob, review.Folder, progress);
                    layout.Controls.Remove(previous);
                    previous.Dispose();
                    layout.Controls.Add(inventory.View, 0, inventoryRow);
                };
                // The tile count is read from TileChoices at the combo's index, and order index 1
                // means reverse. If ParseFrame or Confirm throws, the dialog stays open and only
                // the message is shown.
                WorkspaceButton start = WorkspaceStyle.Button("没问题，开始渲染", null);
                start.Primary = true;
                start.Click += (sender, args) =>
                {
                    try
                    {
                        review.Confirm(RenderReview.TileChoices[tileChoice.SelectedIndex], cudaStereo.Checked, cudaMono.Checked, RenderReview.ParseFrame(firstFrame.Text), RenderReview.ParseFrame(lastFrame.Text), order.SelectedIndex == 1);
                        view.Finish(DialogResult.OK);
                    }
                    catch (Exception ex)
                    {
                        panels.Notify("任务尚未开始", ex.Message);
                    }
                };
                buttons.Controls.Add(start);
                layout.Controls.Add(buttons, 0, 3);
            }

            view.Controls.Add(layout);
            // Every 1200 ms the worker progress is read again. Without a review there is no job
            // folder, so Refresh receives null.
            refresh.Tick += (sender, args) =>
            {
                string workerFile;
                inventory.Refresh(review == null ? null : JobFiles.FindWorkerProgress(review.Folder, review.Job.job_id, out workerFile));
            };
            // Stopping on disposal keeps a tick from refreshing a view that has already been torn
            // down.
            view.Disposed += (sender, args) => refresh.Stop();
            refresh.Start();
            await panels.Show(view, null);
        }

        // Only a confirmed or cancelled review refreshes the job status, and only while this
        // window still exists.
        if (reviewing && !IsDisposed)
        {
            RefreshStatus();
        }
    }

    /// <summary>
    /// Opening is skipped while a plugin update runs or another open is still pending. The project
    /// is captured so that a switch during the launch can be detected.
    /// </summary>
    private async void OpenSelectedProject()
    {
        if (project == null || updatingPlugin || openingProject)
        {
            return;
        }

        string selected = project;
        openingProject = true;
        openProject.Enabled = false;
        try
        {
            try
            {
                // LaunchProjectEditor blocks while it resolves and starts the editor, so it runs
                // off the UI thread.
                await Task.Run(() => LaunchProjectEditor(selected));
                // An immediate status read is forced only if the user has not switched projects
                // while the editor was starting.
                if (!IsDisposed && selected == project)
                {
                    nextProjectPoll = DateTime.MinValue;
                    ReadProjectStatus();
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    panels.Notify("打开工程失败", ex.Message);
                }
            }
        }
        finally
        {
            openingProject = false;
            if (!IsDisposed)
            {
                // The button comes back only when a project exists and no plugin update holds it;
                // ApplyPluginUpdate's finally makes the matching check on openingProject.
                openProject.Enabled = project != null && !updatingPlugin;
            }
        }
    }

    /// <summary>
    /// Only one read runs at a time, and none runs during a plugin update; ApplyPluginUpdate's
    /// finally starts a fresh read once the flag is cleared.
    /// </summary>
    private async void ReadProjectStatus()
    {
        if (readingProject || updatingPlugin)
        {
            return;
        }

        readingProject = true;
        string selected = project;
        try
        {
            try
            {
                ProjectStatus status = await Task.Run(() => ProjectStatus.Inspect(selected, true, null));
                // A result is dropped if the window closed, the project changed, or a plugin
                // update began during the read.
                if (!IsDisposed && selected == project && !updatingPlugin)
                {
                    SetStatus(projectValue, "Unreal Engine " + (status.EngineVersion ?? "版本待确认") + "   ·   工程目录 " + selected, selected, false);
                    SetStatus(pluginValue, status.Text, status.Detail, status.Connected);
                    SetPluginUpdate(status.Update);
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed && selected == project && !updatingPlugin)
                {
                    SetStatus(pluginValue, "插件状态读取失败", ex.Message, false);
                    SetPluginUpdate(null);
                }
            }
        }
        finally
        {
            readingProject = false;
            // Only the same project gets the four-second delay. After a switch, SetProject has
            // already set nextProjectPoll to MinValue, and leaving it untouched keeps the new
            // project's immediate read.
            if (selected == project)
            {
                nextProjectPoll = DateTime.UtcNow.AddSeconds(4d);
            }
        }
    }

    /// <summary>
    /// Installs or updates the plugin of the selected project. Picking a project, the update link
    /// and opening the editor are all disabled until it ends.
    /// </summary>
    private async void ApplyPluginUpdate()
    {
        if (pluginUpdate == null || updatingPlugin || project == null)
        {
            return;
        }

        string selected = project;
        string action = pluginUpdate.FirstInstall ? "安装" : "更新";
        updatingPlugin = true;
        pick.Enabled = pluginUpdateLink.Enabled = openProject.Enabled = false;
        try
        {
            try
            {
                PluginUpdater.InstalledUpdate installed;
                // Each pass tries Apply. If it is blocked, the user can retry, which loops again,
                // or cancel, which returns; the finally still re-enables controls and re-reads the
                // status. Any other exception goes to the outer catch.
                while (true)
                {
                    SetStatus(pluginValue, "正在" + action + "插件…", selected, false);
                    PluginUpdateBlockedException blocked;
                    try
                    {
                        installed = await Task.Run(() => PluginUpdater.Apply(selected));
                        break;
                    }
                    catch (PluginUpdateBlockedException ex)
                    {
                        blocked = ex;
                    }

                    if (IsDisposed)
                    {
                        return;
                    }
                    SetStatus(pluginValue, "等待 UE 工程关闭后" + action, selected, false);
                    string message = selected + Environment.NewLine + Environment.NewLine + blocked.Message + Environment.NewLine + "准备好后，点击「重试」继续" + action + "。";
                    bool retry = await panels.Confirm("暂缓插件" + action, message, "重试", "取消");
                    if (!retry || IsDisposed)
                    {
                        return;
                    }
                }

                if (IsDisposed)
                {
                    return;
                }
                // A null result means Apply installed nothing, so the user is pointed to the
                // connection status, which the finally reads again.
                if (installed == null)
                {
                    panels.Notify("插件更新", "已重新检查所选工程，请查看插件连接状态。");
                    return;
                }
                SetPluginUpdate(null);
                SetStatus(pluginValue, "插件已" + action + " · " + installed.Version, installed.Directory, true);
                // Because this is awaited inside the try, the controls stay disabled and
                // updatingPlugin stays set until the reopen offer is answered.
                await OfferToReopenUpdatedProject(installed);
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    panels.Notify("插件" + action + "未完成", ex.Message);
                }
            }
        }
        finally
        {
            // The flag is cleared before ReadProjectStatus is called, because that method returns
            // at once while updatingPlugin is true.
            updatingPlugin = false;
            if (!IsDisposed)
            {
                pick.Enabled = pluginUpdateLink.Enabled = true;
                openProject.Enabled = project != null && !openingProject;
                nextProjectPoll = DateTime.MinValue;
                ReadProjectStatus();
            }
        }
    }

    /// <summary>
    /// A required update that is already known is acted on first. The online check runs only if the
    /// window survived that prompt, and then the required update is checked again.
    /// </summary>
    private async Task CheckForUpdates()
    {
        RefreshUpdateControl();
        await RequireUpdateIfReady();
        if (IsDisposed || Disposing)
        {
            return;
        }
        await desktopUpdates.CheckIfDue();
        RefreshUpdateControl();
        await RequireUpdateIfReady();
    }

    private async Task PromptRequiredUpdate()
    {
        // Throttled by nextRequiredUpdateCheck to one attempt every five seconds.
        if (!CanOpenUpdate() || !desktopUpdates.Required || DateTime.UtcNow < nextRequiredUpdateCheck)
        {
            return;
        }
        // The next check time is set before awaiting, so calls that arrive during the await return
        // early.
        nextRequiredUpdateCheck = DateTime.UtcNow.AddSeconds(5d);
        bool canInstall = await CanInstallUpdate();
        // Required is read again because it may have changed while CanInstallUpdate was awaited.
        if (canInstall && desktopUpdates.Required)
        {
            await OpenOnlineUpdates(true);
        }
    }

    private void PickProject()
    {
        // The dialog opens in the current project's folder; cancelling leaves the project and its
        // state untouched.
        using (OpenFileDialog dialog = new OpenFileDialog { Title = "选择 UE 工程", Filter = "UE 工程 (*.uproject)|*.uproject", CheckFileExists = true })
        {
            if (!string.IsNullOrEmpty(project))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(project);
            }
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            SetProject(dialog.FileName);
        }
        // Remembering and polling happen after the dialog is disposed, and only for a confirmed
        // choice.
        RememberProject();
        Poll();
    }

    private void RememberProject()
    {
        // The choice is only remembered for the next start; failing to save it changes nothing now.
        try
        {
            JobFiles.RememberProject(project);
        }
        catch (Exception ex)
        {
            panels.Notify("无法保存工程选择", ex.Message);
        }
    }

    /// <summary>
    /// Switches the window to another project. Its job list, plugin state, CUDA check and disk
    /// reading are all read again on the next poll.
    /// </summary>
    private void SetProject(string path)
    {
        // Launch and requested jobs belong to the previous project, so they are cleared with it.
        project = path;
        launchJob = null;
        requestedJob = null;
        // MinValue is earlier than any current time, so all three polls run on the next pass.
        nextProjectPoll = nextCudaPoll = nextDiskPoll = DateTime.MinValue;
        SetStatus(projectValue, path ?? "请选择 .uproject 工程文件", path ?? "", false);
        SetStatus(pluginValue, path == null ? "请先选择工程" : "正在读取插件状态…", "", false);
        SetPluginUpdate(null);
        // The open button stays disabled while an update or an open is still running.
        openProject.Enabled = path != null && !updatingPlugin && !openingProject;
        if (aiChat != null && !aiChat.IsDisposed)
        {
            aiChat.SetProject(path);
        }
    }

    /// <summary>
    /// The command line may name a project or a job. Without one, the job the launcher opened last
    /// is selected again, or else the project chosen last time.
    /// </summary>
    private void ApplyLaunchSelection(string selection)
    {
        // Without a command-line selection, JobFiles.Latest supplies the path, which may name
        // either a project or a job.
        string path = selection ?? JobFiles.Latest();
        // A project path is taken only if it has the .uproject extension in any letter case and
        // the file exists.
        if (path != null && path.EndsWith(".uproject", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
        {
            SetProject(Path.GetFullPath(path));
            RememberProject();
            return;
        }
        if (path != null)
        {
            try
            {
                // Any other path is read as a job. If RenderReview throws, the code falls through
                // to the last-chosen project.
                RenderReview review = new RenderReview(path);
                SetProject(review.Job.project);
                // requestedJob lets the job list select this job once it is rebuilt.
                requestedJob = review.Path;
                // Only a job named on the command line is opened on the render page.
                if (selection != null)
                {
                    launchJob = review.Path;
                }
                return;
            }
            catch (Exception ex)
            {
                // A remembered job that has gone since is passed over without a message.
                if (selection != null)
                {
                    panels.Notify("无法打开任务", selection + Environment.NewLine + ex.Message);
                }
            }
        }
        // Reached when there is no path, or when the job could not be read.
        SetProject(JobFiles.SelectedProject());
    }

    /// <summary>
    /// Selects the job in the list and shows its render page. A job the list does not hold yet is
    /// selected by the next rebuild.
    /// </summary>
    private void OpenJob(string job)
    {
        // Paths are compared without regard to case, so a job named with different letter case
        // still matches its list entry.
        int index = Array.FindIndex(paths, path => string.Equals(path, job, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            jobs.SelectedIndex = index;
        }
        else
        {
            // RefreshStatus rebuilds the list, and the rebuild selects requestedJob when it
            // appears.
            requestedJob = job;
            RefreshStatus();
        }
        OpenRenderTasks();
    }

    /// <summary>
    /// True when the application configuration file names a value for the key in appSettings.
    /// </summary>
    private static bool Configured(string key)
    {
        // The configuration file is parsed directly as XML; a missing file or path means nothing
        // is configured.
        string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
        {
            return false;
        }
        // Only the first add element with a matching key counts. A value that is empty or
        // whitespace is treated as unset, so key="x" value=" " returns false.
        XElement setting = XDocument.Load(file).Descendants("appSettings").Elements("add")
            .FirstOrDefault(entry => (string)entry.Attribute("key") == key);
        return setting != null && !string.IsNullOrWhiteSpace((string)setting.Attribute("value"));
    }

    /// <summary>
    /// The editor of the engine the project is associated with, or null when no installed engine
    /// holds one.
    /// </summary>
    private string GuessUnreal()
    {
        try
        {
            // Only a missing file or folder yields null; any other exception from ResolveEditor
            // reaches the caller.
            return project == null ? null : PluginUpdater.ResolveEditor(project);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts the project's editor and returns it, or null when an editor that already has the
    /// project was brought to the front instead.
    /// </summary>
    private static Process StartEditor(string selected)
    {
        // An editor that already has this project is activated rather than started a second time.
        if (ProjectStatus.TryActivateEditor(selected))
        {
            return null;
        }
        // The project path is quoted so a path with spaces reaches the editor as one argument.
        ProcessStartInfo start = new ProcessStartInfo(PluginUpdater.ResolveEditor(selected), Selvefen.Win.Quote(selected));
        start.WorkingDirectory = Path.GetDirectoryName(selected);
        start.UseShellExecute = false;
        // The editor must not inherit a render job from this process's environment.
        start.EnvironmentVariables.Remove("SELVEFEN_WORKER_JOB");
        start.EnvironmentVariables.Remove("SELVEFEN_RESTORE_JOB");
        // The returned Process must be disposed by its caller. Disposing it releases only the
        // handle; the editor keeps running.
        return Process.Start(start);
    }

    /// <summary>
    /// Blocks while the editor is looked up and started, so it runs off the UI thread.
    /// </summary>
    private static void LaunchProjectEditor(string selected)
    {
        // The using statement accepts the null that StartEditor returns for an activated editor.
        using (StartEditor(selected))
        {
        }
    }

    /// <summary>
    /// Returns the started editor, or null when none was started: the project is already open or
    /// the launch failed, which is reported.
    /// </summary>
    private Process LaunchUnreal()
    {
        try
        {
            // Unlike OpenSelectedProject, this runs on the calling thread and reports its own
            // failure.
            return project == null ? null : StartEditor(project);
        }
        catch (Exception ex)
        {
            panels.Notify("打开 UE 工程失败", ex.Message);
            return null;
        }
    }

    private void SetPluginUpdate(ProjectStatus.PluginUpdate update)
    {
        // A null update hides the link, and ApplyPluginUpdate then returns at its first check.
        pluginUpdate = update;
        pluginUpdateLink.Visible = update != null;
        if (update == null)
        {
            return;
        }
        // The link names what ApplyPluginUpdate will do: finish an interrupted replacement,
        // install the plugin, or update it.
        pluginUpdateLink.Text = update.Pending ? "继续更新插件" : update.FirstInstall ? "安装插件 " + update.Target : "更新插件至 " + update.Target;
        // The tooltip shows only the resume hint for a pending update, only the target version for
        // a first install, and both the current and target versions otherwise.
        details.SetToolTip(pluginUpdateLink, update.Pending ? "上次插件更新未完成，点击继续。"
            : (update.FirstInstall ? "" : "当前 " + update.Current + Environment.NewLine) + "可用 " + update.Target);
    }

    /// <summary>
    /// Builds the options table in row 1 of the review layout and hands its controls back through
    /// out parameters, which ShowMrqDetails reads when the user starts the render.
    /// </summary>
    private void AddReviewOptions(TableLayoutPanel layout, RenderReview review, out ComboBox tileChoice, out CheckBox cudaStereo, out CheckBox cudaMono, out TextBox firstFrame, out TextBox lastFrame, out ComboBox order)
    {
        RenderJob job = review.Job;
        TableLayoutPanel options = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 5,
            Margin = new Padding(0, 0, 0, 6),
            Padding = new Padding(12, 4, 12, 4),
            BackColor = WorkspaceStyle.Surface
        };
        options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
        options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        ComboBox tiles = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Anchor = AnchorStyles.Left, AccessibleName = "单帧分块" };
        // Items are added in TileChoices order, so the combo's SelectedIndex indexes TileChoices
        // directly in Confirm.
        foreach (int count in RenderReview.TileChoices)
        {
            tiles.Items.Add(RenderReview.TileChoiceLabel(count));
        }
        tiles.SelectedIndex = 0;
        // Each option is enabled only when the job carries its feature object and that feature is
        // enabled; mono instead needs a plan.
        tiles.Enabled = job.frame_tiling != null && job.frame_tiling.enabled;
        CheckBox stereo = new WorkspaceCheckBox { Text = "CUDA 双目拼接", AutoSize = true };
        stereo.Enabled = job.stereo_cuda != null && job.stereo_cuda.enabled;
        CheckBox mono = new WorkspaceCheckBox { Text = "CUDA 单目全景", AutoSize = true };
        mono.Enabled = job.cuda_mono != null && job.cuda_mono.plan != null;
        // Only one CUDA panorama mode can be confirmed, so choosing one clears the other.
        stereo.CheckedChanged += (sender, args) =>
        {
            if (stereo.Checked)
            {
                mono.Checked = false;
            }
        };
        mono.CheckedChanged += (sender, args) =>
        {
            if (mono.Checked)
            {
                stereo.Checked = false;
            }
        };
        TextBox first = new TextBox { Width = 90, AccessibleName = "起始帧" };
        TextBox last = new TextBox { Width = 90, AccessibleName = "结束帧" };
        int lowest;
        int highest;
        // When no common frame range exists, both boxes are disabled and the label says the UE
        // setting is used.
        bool ranged = RenderReview.TryFrameBounds(job, out lowest, out highest);
        first.Enabled = last.Enabled = ranged;
        Label range = StatusValue(ranged ? "可选 " + RenderReview.FrameRangeLabel(lowest, highest) + "，留空则跟随 UE 设置" : "此队列没有可共同应用的帧范围，跟随 UE 设置");
        range.AutoSize = true;
        range.Dock = DockStyle.None;
        range.Anchor = AnchorStyles.Left;
        range.ForeColor = WorkspaceStyle.Muted;
        ComboBox renderOrder = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Anchor = AnchorStyles.Left, AccessibleName = "渲染顺序" };
        renderOrder.Items.AddRange(new object[] { "正序", "倒序" });
        renderOrder.SelectedIndex = 0;
        renderOrder.Enabled = job.reverse_render != null && job.reverse_render.enabled;

        // A job whose standard mode has an issue can only run as CUDA mono, which is then the
        // starting choice. A suggestion written for this exact job fills the controls instead;
        // Confirm checks every value again.
        bool monoOnly = !string.IsNullOrEmpty(job.standard_issue) && mono.Enabled;
        RenderReview.McpSuggestion suggestion = review.ReadMcpSuggestion();
        if (suggestion != null)
        {
            // IndexOf returns -1 for a tile count that is not among TileChoices, and a null count
            // is looked up as 0; Math.Max turns -1 into the first choice.
            tiles.SelectedIndex = Math.Max(0, Array.IndexOf(RenderReview.TileChoices, suggestion.frame_tiles ?? 0));
            // Stereo is set before mono, so when the suggestion names mono, checking mono clears
            // stereo through the handlers above. A missing cuda_mode falls back to the mono-only
            // rule.
            stereo.Checked = suggestion.cuda_mode == "stereo";
            mono.Checked = suggestion.cuda_mode == "mono" || (suggestion.cuda_mode == null && monoOnly);
            renderOrder.SelectedIndex = suggestion.render_order == "reverse" ? 1 : 0;
            first.Text = suggestion.frame_start.HasValue ? suggestion.frame_start.Value.ToString(CultureInfo.InvariantCulture) : "";
            last.Text = suggestion.frame_end.HasValue ? suggestion.frame_end.Value.ToString(CultureInfo.InvariantCulture) : "";
        }
        else
        {
            mono.Checked = monoOnly;
        }

        FlowLayoutPanel cuda = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Left, WrapContents = false, Margin = Padding.Empty };
        cuda.Controls.AddRange(new Control[] { stereo, mono });
        Label to = StatusValue("至");
        to.AutoSize = true;
        to.Dock = DockStyle.None;
        to.Anchor = AnchorStyles.Left;
        FlowLayoutPanel frames = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Left, WrapContents = false, Margin = Padding.Empty };
        frames.Controls.AddRange(new Control[] { first, to, last, range });
        string[] names = { "单帧分块", "CUDA 全景", "帧范围", "渲染顺序" };
        Control[] fields = { tiles, cuda, frames, renderOrder };
        // The four option rows come first; the remaining row, at index 4, holds the notes.
        AddValueRows(options, names, fields, 40);
        options.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // The reasons an option is unavailable are listed under the options.
        string[] issues =
        {
            job.standard_issue,
            job.frame_tiling == null || job.frame_tiling.enabled ? null : job.frame_tiling.issue,
            job.stereo_cuda == null || job.stereo_cuda.enabled ? null : job.stereo_cuda.issue,
            job.cuda_mono == null ? null : job.cuda_mono.issue,
            job.reverse_render == null || job.reverse_render.enabled ? null : job.reverse_render.issue
        };
        Label notes = StatusValue(string.Join(Environment.NewLine, issues.Where(issue => !string.IsNullOrWhiteSpace(issue))));
        notes.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        notes.ForeColor = WorkspaceStyle.Muted;
        options.Controls.Add(notes, 0, 4);
        options.SetColumnSpan(notes, 2);
        layout.Controls.Add(options, 0, 1);

        // The out parameters are assigned last, after every control has been configured and
        // placed.
        tileChoice = tiles;
        cudaStereo = stereo;
        cudaMono = mono;
        firstFrame = first;
        lastFrame = last;
        order = renderOrder;
    }
}
