using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// PriveTor.exe. Without a verb it opens the monitor window, on a project or job when one path is
/// given. The verbs run one job step in this process and return its exit code; the window and the
/// controller start them with the job as one quoted absolute path:
///   run | resume-interrupted | retry-video | repair-frames | retry-handoff "&lt;job.json&gt;"
///   complete "&lt;job.json&gt;"            the completion window the controller opens
///   interconnect-resume [&lt;id&gt;]          the background interconnect session
///   interconnect-join                  joins with the connection code read from stdin
///   interconnect-reconnect             reconnects the last verified render session
///   fleet-vitals                       answers each "sample" line on stdin with one JSON line
/// A failure prints its message on stderr as UTF-8 and exits with 1.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        string installDirectory = Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location));
        try
        {
            // Verbs are matched without regard to case, as the running-work check reads them.
            string verb = args.Length == 0 ? null : args[0].ToLowerInvariant();
            switch (verb)
            {
                case "run":
                    return new Controller(JobArgument(args), installDirectory).Run();
                case "resume-interrupted":
                    return new Controller(JobArgument(args), installDirectory).RecoverInterrupted();
                case "retry-video":
                    return new Controller(JobArgument(args), installDirectory).RetryVideo();
                case "repair-frames":
                    return new Controller(JobArgument(args), installDirectory).RunFrameRepair();
                case "retry-handoff":
                    return new Controller(JobArgument(args), installDirectory).RetryHandoff();
                case "complete":
                    return ShowCompletion(JobArgument(args), installDirectory);
                case "interconnect-resume":
                    return InterconnectResume.Run(installDirectory, args.Length > 1 ? args[1] : null);
                case "interconnect-join":
                    return InterconnectResume.JoinFromAgent();
                case "interconnect-reconnect":
                    return InterconnectResume.ReconnectFromAgent();
                case "fleet-vitals":
                    return FleetVitals.Serve();
            }
            if (args.Length > 1)
                throw new ArgumentException("未知的命令：" + args[0]);
            StartInterface();
            Application.Run(new MonitorWindow(args.Length == 0 ? null : args[0], installDirectory));
            return 0;
        }
        catch (Exception error)
        {
            // The window that started a verb shows this text when the exit code is not zero.
            McpBridge.WriteUtf8(Console.OpenStandardError(), error.Message + Environment.NewLine);
            return 1;
        }
    }

    /// <summary>
    /// The job of a job verb: exactly one absolute job.json path after the verb.
    /// </summary>
    private static string JobArgument(string[] args)
    {
        if (args.Length != 2 || string.IsNullOrWhiteSpace(args[1]) || !Path.IsPathRooted(args[1]))
            throw new ArgumentException("用法：PriveTor.exe " + args[0] + " \"<job.json 的绝对路径>\"");
        return args[1];
    }

    private static void StartInterface()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }

    /// <summary>
    /// A small window that shows the completion panel in a panel host, so the panel's own buttons
    /// and reports work as they do in the monitor window. Finishing the panel closes the window.
    /// </summary>
    private static int ShowCompletion(string jobPath, string installDirectory)
    {
        StartInterface();
        using (CompletionView view = new CompletionView(jobPath, installDirectory))
        using (Form window = new Form())
        {
            window.Text = ReleaseInfo.WindowTitle;
            window.Icon = ReleaseInfo.WindowIcon;
            window.StartPosition = FormStartPosition.CenterScreen;
            window.Font = new Font("Microsoft YaHei UI", 10F);
            window.AutoScaleMode = AutoScaleMode.Dpi;
            window.ClientSize = new Size(620, 260);
            window.BackColor = WorkspaceStyle.Paper;
            window.ForeColor = WorkspaceStyle.Ink;
            WorkspaceNavigation navigation = new WorkspaceNavigation("渲染完成", true);
            window.Controls.Add(navigation);
            WorkspacePanels panels = new WorkspacePanels(window, navigation);
            window.Shown += async delegate
            {
                panels.AttachTo(window);
                await panels.Show(view, null);
                window.Close();
            };
            window.FormClosing += delegate(object sender, FormClosingEventArgs args)
            {
                if (args.CloseReason == CloseReason.UserClosing && !panels.CanCloseWindow()) args.Cancel = true;
            };
            Application.Run(window);
        }
        return 0;
    }
}
