/*
 * Builds and shows a details panel for the selected failure, and launches PriveTor.exe subcommands
 * that retry or repair the failed job. ShowFailureDetails collects paths from the selected job
 * into a FailureDetails holder. It splits the report into a reason tab and an evidence tab, and
 * wires buttons whose handlers call RunRenderCommand or RepairFrames. Both launchers start the
 * process and close the panel through view.Finish once the process exists. They then wait for exit
 * off the UI thread, show stderr only on a non-zero exit with output, and refresh status unless
 * the window was disposed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class MonitorWindow : Form
{
    private async void ShowFailureDetails()
    {
        // Every later step reads selectedFailure, so there is nothing to show without one.
        if (selectedFailure == null)
        {
            return;
        }
        FailureDetails failure = new FailureDetails();
        failure.report = failureText;
        string logName = selectedFailure.LogName;
        failure.jobPath = SelectedJob();
        // The log is looked for next to the job file. logPath stays null when the failure names no
        // log or no job is selected, and File.Exists(null) returns false, which leaves the
        // open-log button disabled.
        failure.logPath = String.IsNullOrEmpty(logName) || failure.jobPath == null
            ? null
            : Path.Combine(Path.GetDirectoryName(failure.jobPath), logName);
        failure.failedDirectory = ExistingDirectoryFor(selectedFailure.ProblemPath);
        failure.folders = outputFolders;
        // Repair is offered only for this one stage name, and only when a job is selected and the
        // failure has a problem path.
        bool canRepair = failure.jobPath != null
            && selectedFailure.Stage == "全景拼接"
            && !String.IsNullOrEmpty(selectedFailure.ProblemPath);
        // When the evidence heading is found, the text before it (trailing whitespace trimmed)
        // becomes the reason, and the heading plus everything after it becomes the evidence.
        // Otherwise the whole report is the reason and the failure's own Evidence, or an empty
        // string, is the evidence.
        int split = failure.report.IndexOf("原始报错与日志证据", StringComparison.Ordinal);
        string reasonText = split < 0 ? failure.report : failure.report.Substring(0, split).TrimEnd();
        string evidenceText = split >= 0
            ? failure.report.Substring(split)
            : (selectedFailure.Evidence ?? "");

        WorkspacePanel view = new WorkspacePanel { Text = "失败详情" };
        TableLayoutPanel layout = new TableLayoutPanel();
        layout.Dock = DockStyle.Fill;
        layout.ColumnCount = 1;
        layout.RowCount = 2;
        layout.Padding = new Padding(12);
        // The first row takes all remaining height for the tabs, and the second row sizes itself
        // to the action bar.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        WorkspaceNavigation tabs = new WorkspaceNavigation("失败详情导航", false, 0, true);
        TextBox text = new TextBox();
        text.Text = reasonText;
        text.Dock = DockStyle.Fill;
        text.ReadOnly = true;
        text.Multiline = true;
        text.ScrollBars = ScrollBars.Vertical;
        text.AccessibleName = "失败原因与处理";
        text.Tag = DesktopUiSnapshot.PromptText;

        TextBox evidence = new TextBox();
        evidence.Text = evidenceText;
        evidence.Dock = DockStyle.Fill;
        evidence.ReadOnly = true;
        evidence.Multiline = true;
        // No wrapping, a fixed-width font and both scrollbars keep long log lines aligned.
        evidence.ScrollBars = ScrollBars.Both;
        evidence.WordWrap = false;
        evidence.Font = new System.Drawing.Font("Consolas", 9F);
        evidence.AccessibleName = "原始日志证据";

        Panel reasonPage = WorkspacePage("原因与处理");
        Panel evidencePage = WorkspacePage("日志证据");
        reasonPage.Controls.Add(text);
        evidencePage.Controls.Add(evidence);
        tabs.SetPages(reasonPage, evidencePage);

        FlowLayoutPanel buttons = new FlowLayoutPanel();
        buttons.Dock = DockStyle.Fill;
        buttons.FlowDirection = FlowDirection.RightToLeft;
        buttons.AutoSize = true;
        WorkspaceButton copy = WorkspaceStyle.Button("复制详情", null);
        WorkspaceButton openLog = WorkspaceStyle.Button("打开原始日志", null);
        openLog.Enabled = File.Exists(failure.logPath);
        WorkspaceButton openFailedDirectory = WorkspaceStyle.Button("打开切片目录", null);
        openFailedDirectory.Visible = failure.failedDirectory != null;
        WorkspaceButton files = WorkspaceStyle.Button("查看已有成品", null);
        files.Enabled = RenderOutputs.CanOpen(failure.folders);
        WorkspaceButton retryMp4 = WorkspaceStyle.Button("重试合成 MP4", null);
        retryMp4.Visible = selectedFailure.CanRetryMp4;
        WorkspaceButton handoff = WorkspaceStyle.Button("继续已交接任务", null);
        handoff.Visible = selectedFailure.CanRetryHandoff;
        WorkspaceButton repair = WorkspaceStyle.Button("渲染缺失的帧", null);
        repair.Visible = canRepair;
        repair.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        // Repair and handoff are left out of this right-to-left flow; one of them is placed in the
        // action bar's left column instead.
        buttons.Controls.AddRange(new Control[] {
            copy,
            openLog,
            openFailedDirectory,
            files,
            retryMp4
        });

        copy.Click += delegate
        {
            WorkspaceActionExecutor.CopyText(failure.report);
        };
        openLog.Click += delegate { OpenFailureFile(view, failure.logPath); };
        openFailedDirectory.Click += delegate
        {
            OpenFolder(failure.failedDirectory);
        };
        files.Click += delegate
        {
            RenderOutputs.Open(files, failure.folders);
        };
        retryMp4.Click += delegate
        {
            // The details panel closes only when the retry was actually started; if it was not,
            // the panel stays open.
            RunRenderCommand(failure.jobPath, view, "retry-video", "MP4 重试未完成");
        };
        handoff.Click += delegate
        {
            RunRenderCommand(failure.jobPath, view, "retry-handoff", "继续交接任务未完成");
        };
        repair.Click += delegate
        {
            RepairFrames(failure.jobPath, view, repair);
        };

        TableLayoutPanel actionsBar = new TableLayoutPanel();
        actionsBar.Dock = DockStyle.Fill;
        actionsBar.ColumnCount = 2;
        actionsBar.RowCount = 1;
        actionsBar.AutoSize = true;
        actionsBar.MinimumSize = new System.Drawing.Size(0, 36);
        actionsBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        actionsBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The left column holds repair when it applies, otherwise handoff. When repair is shown,
        // handoff is never added, so its Visible flag has no effect.
        actionsBar.Controls.Add(canRepair ? repair : handoff, 0, 0);
        actionsBar.Controls.Add(buttons, 1, 0);
        layout.Controls.Add(tabs, 0, 0);
        layout.Controls.Add(actionsBar, 0, 1);
        view.Controls.Add(layout);
        view.Load += delegate
        {
            // Focus starts on repair when it is offered, otherwise on the finished-outputs button.
            WorkspaceActionExecutor.FocusPrimary(repair.Visible ? repair : files, text);
        };
        // The panel is disposed once Show completes, whether it closed normally or threw, so the
        // launch methods must check view.IsDisposed after they await.
        try { await panels.Show(view, null); }
        finally { if (view != null) view.Dispose(); }
    }

    /// <summary>
    /// Holds the values computed once when the panel opens; the button handlers read them rather
    /// than selectedFailure.
    /// </summary>
    private sealed class FailureDetails
    {
        public string report;
        public string jobPath;
        public string logPath;
        public string failedDirectory;
        public OutputFolder[] folders;
    }

    /// <summary>
    /// Inspects the job for missing frames, asks for confirmation, writes a manifest and runs
    /// repair-frames on it. The button is disabled with a progress caption for the whole run.
    /// </summary>
    private async void RepairFrames(
        string source,
        WorkspacePanel view,
        Button button)
    {
        button.Enabled = false;
        button.Text = "正在检查帧…";
        try
        {
            FrameRepairPlan plan =
                await FrameRepair.Inspect(installDirectory, source);
            // The panel is checked both before and after the confirmation because it can be closed
            // during either await. Declining also returns, and the finally block still restores
            // the button.
            if (view.IsDisposed || !(await panels.Confirm("确认补渲染", plan.Describe(),
                    "确认补渲染", "取消")) ||
                view.IsDisposed)
            {
                return;
            }
            string manifest = FrameRepair.Create(plan);
            using (Process process = Process.Start(new ProcessStartInfo(
                Path.Combine(installDirectory, "PriveTor.exe"),
                "repair-frames " + Selvefen.Win.Quote(manifest))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            }))
            {
                // Stderr is read before waiting so the child cannot stall on a full pipe while
                // this method waits for exit.
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                // Status is refreshed before the manifest path is looked up in paths, so the newly
                // started job can be selected when it is listed.
                view.Finish(DialogResult.Cancel);
                RefreshStatus();
                int jobIndex = Array.IndexOf(paths, manifest);
                if (jobIndex >= 0)
                {
                    jobs.SelectedIndex = jobIndex;
                }
                // WaitForExit runs on the thread pool so the UI stays responsive during a long
                // render.
                await Task.Run(() => process.WaitForExit());
                string error = (await errorTask).Trim();
                // A non-zero exit with empty stderr produces no notice; only the refresh below
                // runs.
                if (!IsDisposed && process.ExitCode != 0 && error.Length > 0)
                {
                    panels.Notify("补渲染未完成", error);
                }
                if (!IsDisposed)
                {
                    RefreshStatus();
                }
            }
        }
        catch (Exception ex)
        {
            // Failures from inspection, manifest creation or process start are reported unless the
            // window has already closed.
            if (!IsDisposed)
            {
                panels.Notify("无法补渲染", ex.Message);
            }
        }
        finally
        {
            // The button may have been disposed along with the panel, so it is restored only if it
            // still exists.
            if (!button.IsDisposed)
            {
                button.Enabled = true;
                button.Text = "渲染缺失的帧";
            }
        }
    }

    /// <summary>
    /// Runs the given subcommand with the job path quoted as a single argument, and uses
    /// errorCaption for both stderr and exception notices. When Process.Start throws, view.Finish
    /// is never reached.
    /// </summary>
    private async void RunRenderCommand(
        string path,
        WorkspacePanel view,
        string command,
        string errorCaption)
    {
        try
        {
            using (Process process = Process.Start(new ProcessStartInfo(
                Path.Combine(installDirectory, "PriveTor.exe"),
                command + " " + Selvefen.Win.Quote(path))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            }))
            {
                // Stderr is read before waiting for the same reason as in RepairFrames: a filled
                // pipe would block the child and the wait.
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                view.Finish(DialogResult.Cancel);
                await Task.Run(() => process.WaitForExit());
                string error = (await errorTask).Trim();
                // Notices and the refresh are skipped once the window is disposed, because the
                // process may outlive it.
                if (!IsDisposed && process.ExitCode != 0 && error.Length > 0)
                {
                    panels.Notify(errorCaption, error);
                }
                if (!IsDisposed)
                {
                    RefreshStatus();
                }
            }
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                panels.Notify(errorCaption, ex.Message);
            }
        }
    }
}
