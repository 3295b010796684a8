using System;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class MonitorWindow : Form
{
    private async void ShowMrqDetails(bool reviewing)
    {
        string selectedJob = SelectedJob();
        // Review needs a selected job; the plain details view can still show the bare project
        // settings when no job is selected, as long as a project is chosen.
        if (selectedJob == null && (reviewing || string.IsNullOrWhiteSpace(project)))
        {
            return;
        }

        RenderReview review = null;
        RenderJob inspectedJob = new RenderJob { project = project };
        WorkerProgress progress = null;
        try
        {
            if (selectedJob != null)
            {
                string workerFile;
                review = new RenderReview(selectedJob);
                // Reviewing shows the submitted job as queued, while the details view shows the
                // settings that were actually applied to the run.
                inspectedJob = reviewing ? review.Job : review.ReadAppliedJob();
                progress = JobFiles.FindWorkerProgress(review.Folder, review.Job.job_id, out workerFile);
            }
        }
        catch (Exception ex)
        {
            panels.Notify("Movie Render Queue 参数详情", ex.Message);
            return;
        }

        using (WorkspacePanel view = new WorkspacePanel { Text = reviewing ? "确认后台渲染 · Movie Render Queue 参数详情" : "Movie Render Queue 参数详情" })
        using (System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 1200 })
        {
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

            int inventoryRow = reviewing ? 2 : 1;
            // cudaMono is only assigned when reviewing, so the short-circuit on reviewing keeps
            // this from reading an unset checkbox in the plain details view.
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
                // Swapping the CUDA mono option rebuilds the inventory, removing and disposing the
                // old view before the new one takes the same row so the row never holds two
                // controls.
                cudaMono.CheckedChanged += (sender, args) =>
                {
                    Control previous = inventory.View;
                    inventory = new MrqInventory(cudaMono.Checked ? inspectedJob.WithCudaMono() : inspectedJob, review.Folder, progress);
                    layout.Controls.Remove(previous);
                    previous.Dispose();
                    layout.Controls.Add(inventory.View, 0, inventoryRow);
                };
                WorkspaceButton start = WorkspaceStyle.Button("没问题，开始渲染", null);
                start.Primary = true;
                start.Click += (sender, args) =>
                {
                    try
                    {
                        // Frame text is parsed only on confirm; a parse or confirm failure is
                        // reported and the panel stays open so the user can correct it.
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
            refresh.Tick += (sender, args) =>
            {
                string workerFile;
                // Without a review there is no job folder, so the inventory is refreshed with no
                // worker progress.
                inventory.Refresh(review == null ? null : JobFiles.FindWorkerProgress(review.Folder, review.Job.job_id, out workerFile));
            };
            // Stops the timer as soon as the panel is disposed so a tick cannot refresh an
            // inventory whose view is already gone.
            view.Disposed += (sender, args) => refresh.Stop();
            refresh.Start();
            await panels.Show(view, null);
        }

        // The panel has closed by now, so the status is refreshed to pick up a render the user may
        // have just confirmed or cancelled.
        if (reviewing && !IsDisposed)
        {
            RefreshStatus();
        }
    }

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
                await Task.Run(() => LaunchProjectEditor(selected));
                // The user may have picked another project while the editor launched; the status
                // is only re-polled if the same project is still selected.
                if (!IsDisposed && selected == project)
                {
                    nextProjectPoll = DateTime.MinValue;
                    RefreshProject();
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
                // The button is re-enabled only if no plugin update took over in the meantime,
                // since an update keeps it disabled.
                openProject.Enabled = project != null && !updatingPlugin;
            }
        }
    }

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
                // Results are dropped if the selection changed or a plugin update started during
                // the read, so stale status never overwrites newer state.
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
            // The next poll is scheduled only for the project that was read; a changed selection
            // keeps whatever schedule it already has.
            if (selected == project)
            {
                nextProjectPoll = DateTime.UtcNow.AddSeconds(4d);
            }
        }
    }

    private async void ApplyPluginUpdate()
    {
        if (pluginUpdate == null || updatingPlugin || project == null)
        {
            return;
        }

        string selected = project;
        string action = pluginUpdate.FirstInstall ? "安装" : "更新";
        updatingPlugin = true;
        // Picking a project, starting another update and opening the editor are all blocked while
        // files are being replaced.
        pick.Enabled = pluginUpdateLink.Enabled = openProject.Enabled = false;
        try
        {
            try
            {
                PluginUpdater.InstalledUpdate installed;
                // A blocked update is retried as many times as the user asks, until it succeeds or
                // the user cancels; any other exception ends the loop.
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
                // A null result means nothing was installed, so the user is asked to check the
                // rechecked status instead of being shown a version.
                if (installed == null)
                {
                    panels.Notify("插件更新", "已重新检查所选工程，请查看插件连接状态。");
                    return;
                }
                SetPluginUpdate(null);
                SetStatus(pluginValue, "插件已" + action + " · " + installed.Version, installed.Directory, true);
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
            updatingPlugin = false;
            if (!IsDisposed)
            {
                pick.Enabled = pluginUpdateLink.Enabled = true;
                openProject.Enabled = project != null && !openingProject;
                // Resetting the poll time forces an immediate status read, because reads are
                // skipped while updatingPlugin is set.
                nextProjectPoll = DateTime.MinValue;
                RefreshProject();
            }
        }
    }

    private async Task CheckForUpdates()
    {
        RefreshUpdateControl();
        // A required update found by an earlier check is acted on before the network check runs
        // again.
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
        if (!CanOpenUpdate() || !desktopUpdates.Required || DateTime.UtcNow < nextRequiredUpdateCheck)
        {
            return;
        }
        // Limits the required-update prompt to one attempt every five seconds.
        nextRequiredUpdateCheck = DateTime.UtcNow.AddSeconds(5d);
        bool canInstall = await CanInstallUpdate();
        // Required is checked again after the await, because it may have changed while
        // installability was being checked.
        if (canInstall && desktopUpdates.Required)
        {
            await OpenOnlineUpdates(true);
        }
    }
}
