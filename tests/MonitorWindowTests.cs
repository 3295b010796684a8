/*
 * Drives the real MonitorWindow through its own buttons on a UI thread, against render jobs
 * submitted and run with the install's executable. It then checks the labels, panels, files and
 * child processes that result. Each test gets a fresh temporary root. The constructor points PATH,
 * XDG_DATA_HOME and the assembly's static data-file paths at that root and records the old values,
 * and Dispose kills what was started there before putting those values back. Click and Badge pump
 * the UI until a condition holds and fail with the status text otherwise, while Get reads private
 * window fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static TestInstall;

// The window changes PATH, XDG_DATA_HOME and the stand-ins' settings of this process, so these
// tests run on their own.
[CollectionDefinition("MonitorWindow", DisableParallelization = true)]
public sealed class MonitorWindowCollection { }

// The main window's render work, clicked through its own buttons on jobs the UE stand-in submits.
[Collection("MonitorWindow")]
public sealed class MonitorWindowTests : IDisposable
{
    /// <summary>
    /// Passed to every Submit, both here and in Confirmed, so every job of these tests is created
    /// with the same engine arguments.
    /// </summary>
    static readonly string[] Offscreen = { "-RenderOffScreen", "-Unattended", "-SelvefenNoReopen" };
    /// <summary>
    /// The Guid in "N" form gives each test instance its own folder. Project folders, data files,
    /// the PATH wrapper and opened.txt all live under it, so Kill(root) and the final delete reach
    /// everything a test made.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "monitorwindow-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Keeps the value each variable had before its first change in this test, null if it was
    /// unset. Dispose writes these back, and setting null removes the variable again.
    /// </summary>
    readonly Dictionary<string, string> variables = new Dictionary<string, string>();
    /// <summary>
    /// Private static path fields of the assembly, mapped to the values they held before the
    /// constructor redirected them.
    /// </summary>
    readonly Dictionary<FieldInfo, object> dataFiles = new Dictionary<FieldInfo, object>();

    public MonitorWindowTests()
    {
        string bin = Path.Combine(root, "bin");
        Directory.CreateDirectory(bin);
        // The explorer.exe stand-in, with the folders it was asked to open kept for the checks.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\n\"" + Path.Combine(TestInstall.RepoRoot(), "stubs", "bin", "explorer.exe") + "\" \"$@\" >> \"" + Opened + "\"\n");
        // WriteAllText sets no execute bit. Waiting for chmod ensures the wrapper can run before
        // any test clicks a button that opens a folder.
        Process.Start("chmod", "+x \"" + Path.Combine(bin, "explorer.exe") + "\"").WaitForExit();
        // The data files keep the folder of their first use (read here, before XDG_DATA_HOME
        // changes); this window's go to this test's.
        foreach (string[] file in new[] { new[] { "JobFiles", "History", "latest.json" }, new[] { "JobFiles", "Selection", "selected-project.json" },
            new[] { "JobFiles", "Preferences", "preferences.json" }, new[] { "OnlineUpdateView", "UpdateDirectory", "Updates" },
            new[] { "OnlineUpdateView", "SettingsPath", "Updates/settings.json" }, new[] { "LocalAiOptions", "SettingsPath", "local-ai.json" } })
        {
            // The type is looked up by name in the assembly that holds JobFiles, and the field
            // must be a private static. If either is missing, GetType or GetField yields null and
            // the constructor throws, so no test runs with the shared paths.
            FieldInfo field = typeof(JobFiles).Assembly.GetType(file[0]).GetField(file[1], BindingFlags.NonPublic | BindingFlags.Static);
            // Saved before overwriting so Dispose can restore the value the rest of the test run
            // expects.
            dataFiles[field] = field.GetValue(null);
            field.SetValue(null, Data(file[2]));
        }
        // The bin folder comes first so its explorer.exe wrapper wins over the one in stubs/bin.
        // The stubs folder still follows for every other tool the window starts.
        Variable("PATH", bin + ":" + Path.Combine(TestInstall.RepoRoot(), "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Variable("XDG_DATA_HOME", Path.Combine(root, "data"));
        // A short frame time keeps the tests' renders fast. CancelAsksFirstThenRequestsIt raises
        // it again, and Variable keeps the original value for restoring.
        Variable("SELVEFEN_STANDIN_FRAME_SECONDS", "0.05");
    }

    public void Dispose()
    {
        // Editors left waiting for a confirmation, and anything else started on this test's jobs.
        Kill(root);
        // Variables are restored only after Kill, so processes are stopped before the environment
        // they were started with goes away.
        foreach (var pair in variables) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        foreach (var pair in dataFiles) pair.Key.SetValue(null, pair.Value);
        // An IOException, for instance from a file still held open, leaves the folder behind
        // rather than failing a test that already passed.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    void Variable(string name, string value)
    {
        // Only the first change is recorded. A second call for the same name, such as the frame
        // time in the cancel test, must not replace the original with the constructor's value.
        if (!variables.ContainsKey(name)) variables[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>
    /// The data folder follows the XDG_DATA_HOME set above, under a SelvefenRender subfolder. The
    /// static fields are pointed here explicitly because they hold whatever folder they got on
    /// first use.
    /// </summary>
    string Data(string file) { return Path.Combine(root, "data", "SelvefenRender", file); }
    string Opened { get { return Path.Combine(root, "opened.txt"); } }
    /// <summary>
    /// Waits for a whole line, so a check does not pass on a partly appended path. Callers Trim the
    /// text before comparing it.
    /// </summary>
    bool Explored() { return File.Exists(Opened) && File.ReadAllText(Opened).EndsWith("\n"); }

    void NoVideo()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Data("preferences.json")));
        // The directory is created first because nothing has made the data folder yet at this
        // point in a test.
        File.WriteAllText(Data("preferences.json"), "{\"auto_make_mp4\":false}");
    }

    string Project(string name, params string[] options) { return TestInstall.DemoProject(Path.Combine(root, name), options); }

    /// <summary>
    /// Submits a job and confirms its review at index 0, returning the job.json path; Folder gives
    /// the job's own directory.
    /// </summary>
    static string Confirmed(string project)
    {
        string job = TestInstall.Submit(project, Offscreen);
        new RenderReview(job).Confirm(0);
        return job;
    }

    static int Run(string job, string path = null)
    {
        var environment = new Dictionary<string, string>();
        // The extra folder goes only into the child's PATH, ahead of the current one.
        // FailureDetailsRetryTheMp4FromTheVerifiedImages uses this to make the run find a failing
        // ffmpeg first.
        if (path != null) environment["PATH"] = path + ":" + Environment.GetEnvironmentVariable("PATH");
        return TestInstall.Run("mono", new[] { TestInstall.Exe, "run", job }, null, environment).ExitCode;
    }

    static string Folder(string job) { return Path.GetDirectoryName(job); }
    static Receipt Status(string job) { return JobFiles.Read<Receipt>(Path.Combine(Folder(job), "status.json")); }

    // ---- the window on a UI thread (TestInstall.Window), its async handlers run by Pump ---------

    static T Get<T>(MonitorWindow window, string field)
    {
        // Reads a private instance field. A missing field throws a NullReferenceException, and a
        // wrong T throws on the cast.
        return (T)typeof(MonitorWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    static string Text(MonitorWindow window, string label) { return Get<Control>(window, label).Text; }
    static string Panel(MonitorWindow window) { return Get<WorkspacePanels>(window, "panels").Title; }
    /// <summary>
    /// Only visible boxes count, because an earlier panel's box with the same accessible name may
    /// still exist hidden.
    /// </summary>
    static TextBox Box(MonitorWindow window, string name) { return All(window).OfType<TextBox>().First(box => box.AccessibleName == name && box.Visible); }

    /// <summary>Clicks the visible button with this text, then waits until done holds.</summary>
    static void Click(MonitorWindow window, string text, Func<bool> done = null, int milliseconds = 15000)
    {
        // The button must be visible and enabled, so a hidden copy on another page or a greyed-out
        // command counts as missing.
        Button button = All(window).OfType<Button>().FirstOrDefault(b => b.Text == text && b.Visible && b.Enabled);
        Assert.True(button != null, "no button " + text);
        button.PerformClick();
        // With no condition Click only pumps for 300 ms. With one it waits up to milliseconds (15
        // s by default), and a timeout reports the status label and the open panel's title.
        Assert.True(Pump(done == null ? 300 : milliseconds, done), "after " + text + ": " + Text(window, "status") + " / " + Panel(window));
    }

    /// <summary>Whether a process runs the install's PriveTor.exe with the verb on the file, as the window starts it.</summary>
    static bool Started(string verb, string file)
    {
        // /proc/<pid>/cmdline separates arguments with NUL and ends with one. Matching the end
        // ignores whatever launcher precedes Exe, e.g.
        // "…/PriveTor.exe\0retry-video\0…/job.json\0".
        return Processes(entry => File.ReadAllText(Path.Combine(entry, "cmdline")).EndsWith(TestInstall.Exe + "\0" + verb + "\0" + file + "\0")).Any();
    }

    static void Badge(MonitorWindow window, string text, int milliseconds = 30000)
    {
        // Waits up to 30 s by default for the phase badge to show exactly this text, and reports
        // the badge and the status on timeout.
        Assert.True(Pump(milliseconds, () => Text(window, "phaseBadge") == text), Text(window, "phaseBadge") + " / " + Text(window, "status"));
    }

    // ---- the jobs ------------------------------------------------------------------------------

    [Fact]
    public void WindowOpensEveryPageAndTab()
    {
        Window(null, window =>
        {
            // Each navigation click is done once a visible Panel whose Text is that page's title
            // exists.
            foreach (string page in new[] { "渲染", "任务与日志", "本机性能", "互联", "设备分工", "多机同屏", "连接设备", "输出", "AI 对话", "首页" })
                Click(window, page, () => All(window).OfType<Panel>().Any(shown => shown.Text == page && shown.Visible));
            foreach (string command in new[] { "设置", "更新" })
            {
                // Settings and updates open an overlay panel with a title. Going back must leave
                // no panel title at all.
                Click(window, command, () => Panel(window) != null);
                Click(window, "‹ 返回", () => Panel(window) == null);
            }
        });
    }

    [Fact]
    public void PickedProjectShowsItsEngineAndPluginAndOpensInTheEditor()
    {
        string project = Project("pick");
        Window(null, window =>
        {
            Click(window, "渲染");
            // The file dialog runs its own loop; the file is chosen in it as a user would.
            var chooser = new System.Windows.Forms.Timer { Interval = 200 };
            chooser.Tick += delegate
            {
                // Any visible form other than the window is taken as the file dialog. The timer
                // keeps ticking until one appears.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window && form.Visible);
                if (dialog == null) return;
                chooser.Stop();
                Button accept = All(dialog).OfType<Button>().First(button => button.Text == "Open");
                // The exact ComboBox type excludes derived combo boxes, and matching Top with the
                // Open button picks the file-name box on the same row.
                All(dialog).OfType<ComboBox>().First(box => box.GetType() == typeof(ComboBox) && box.Top == accept.Top).Text = project;
                accept.PerformClick();
            };
            chooser.Start();
            Click(window, "选择工程…");
            // Click returns only after the dialog has closed and the pump ended, so the timer is
            // no longer needed.
            chooser.Dispose();
            Assert.Equal(project, JobFiles.SelectedProject());
            Assert.True(Pump(15000, () => Text(window, "projectValue") == "Unreal Engine 5.3.2   ·   工程目录 " + project &&
                Text(window, "pluginValue").StartsWith("插件已安装 · 等待打开此 UE 工程")), Text(window, "projectValue") + " / " + Text(window, "pluginValue"));

            Click(window, "打开工程");
            string log = Path.Combine(Path.GetDirectoryName(project), "Saved", "Logs", "Demo.log");
            // The editor writes this log line once it opens the project; up to 20 s is allowed.
            Assert.True(Pump(20000, () => File.Exists(log) && JobFiles.ReadText(log).Contains("LogSlate: Editor open: Demo")), "the editor did not open");
            Click(window, "重新检测", () => Text(window, "pluginValue").StartsWith("已连接 Demo"));
        });
    }

    [Fact]
    public void JobListFollowsTheJobsWithStatusAndEveryLog()
    {
        NoVideo();
        string project = Project("list", "--frames", "2"), done = Confirmed(project), folder = Folder(done);
        Assert.Equal(0, Run(done));
        // Memory before and after, which the status line must show as 100 → 900 MiB.
        File.WriteAllText(Path.Combine(folder, "gpu.json"), "{\"before\":{\"used_mib\":100},\"after\":{\"used_mib\":900}}");
        // Kept by the controller before each automatic restart, the first one also unnumbered.
        File.Copy(Path.Combine(folder, "render.log"), Path.Combine(folder, "render-before-resume.log"));
        // A numbered copy: 002 is listed as restart 2, next to the unnumbered first one.
        File.WriteAllText(Path.Combine(folder, "render-before-resume-002.log"), "second crash\n");
        Window(project, window =>
        {
            Click(window, "渲染");
            Badge(window, "已完成");
            Assert.Contains("GPU 显存 100 → 900 MiB", Text(window, "status"));
            Assert.StartsWith("实际完成 ", Text(window, "estimatedValue"));
            Assert.True(Directory.Exists(Text(window, "folderValue")));
            var logs = Get<ComboBox>(window, "logs");
            var shown = new Dictionary<string, string>();
            // Selecting each entry makes the window load that log into its log box, so every log
            // text is collected under its list label.
            for (int index = 0; index < logs.Items.Count; index++)
            {
                logs.SelectedIndex = index;
                shown[logs.Items[index].ToString()] = Text(window, "log");
            }
            // The window shows the tail of a log as JobFiles.Tail computes it, not the whole file.
            Assert.Equal(JobFiles.Tail(Path.Combine(folder, "controller.log")), shown["控制器日志（controller.log）"]);
            Assert.Equal(JobFiles.Tail(Path.Combine(folder, "render.log")), shown["续渲染前的 UE 日志（render-before-resume.log）"]);
            Assert.Equal("second crash\n", shown["UE 渲染 · 重启 2 前（render-before-resume-002.log）"]);
            Click(window, "MRQ 参数…", () => Panel(window) == "Movie Render Queue 参数详情");
            Click(window, "‹ 返回", () => Panel(window) == null);
            // A finished job offers its project in the editor.
            Click(window, "打开 UE 工程", () => Get<List<Process>>(window, "unrealLaunches").Count == 1);

            // A job submitted now is listed by the 2-second poll, newest first.
            TestInstall.Submit(project, Offscreen);
            var jobs = Get<ComboBox>(window, "jobs");
            // The 2-second poll must add the second job within 10 s.
            Assert.True(Pump(10000, () => jobs.Items.Count == 2), jobs.Items.Count + " jobs");
            // The new job is inserted at index 0, so the job selected before the poll stays
            // selected and its index moves from 0 to 1.
            Assert.Equal(1, jobs.SelectedIndex);
            jobs.SelectedIndex = 0;
            Badge(window, "待确认");
            Assert.True(All(window).OfType<Button>().Any(button => button.Text == "核对并确认…" && button.Visible));
        });
    }

    [Fact]
    public void ReviewRefusesAWrongRangeAndConfirmsForTheRun()
    {
        string job = TestInstall.Submit(Project("review", "--frames", "4"), Offscreen);
        string confirmation = Path.Combine(Folder(job), "confirm.json");
        Window(job, window =>
        {
            Badge(window, "待确认");
            Click(window, "核对并确认…", () => Panel(window) == "确认后台渲染 · Movie Render Queue 参数详情");
            // Declining closes the review and writes no confirm.json.
            Click(window, "暂不渲染", () => Panel(window) == null);
            Assert.False(File.Exists(confirmation));
            Click(window, "核对并确认…", () => Panel(window) != null);
            Box(window, "起始帧").Text = "2";
            // With 4 frames the valid range is 0000 to 0003, so an end frame of 9 is refused with
            // a panel naming that range.
            Box(window, "结束帧").Text = "9";
            Click(window, "没问题，开始渲染", () => Panel(window) == "任务尚未开始");
            Assert.Contains("0000 至 0003", Box(window, "任务尚未开始").Text);
            Click(window, "知道了", () => Panel(window) != "任务尚未开始");
            // Once the refusal is dismissed, the review stays open with its boxes, and a valid end
            // frame lets it close.
            Box(window, "结束帧").Text = "3";
            Click(window, "没问题，开始渲染", () => Panel(window) == null);
        });
        RenderReview.Receipt confirmed = JobFiles.Read<RenderReview.Receipt>(confirmation);
        // The receipt keeps the range picked in the review, 2 to 3, which the run then completes.
        Assert.Equal(new int?[] { 2, 3 }, new[] { confirmed.frame_start, confirmed.frame_end });
        Assert.Equal(0, Run(job));
        Assert.Equal("completed", Status(job).phase);
    }

    [Fact]
    public void CancelAsksFirstThenRequestsIt()
    {
        // 40 frames at 0.5 s each keep the render running for about 20 s, long enough to reach the
        // rendering badge and go through both panels.
        Variable("SELVEFEN_STANDIN_FRAME_SECONDS", "0.5");
        string job = Confirmed(Project("cancel", "--frames", "40")), request = Path.Combine(Folder(job), "cancel.request");
        // Runs in the background while the window watches. Dispose kills the run if it has not
        // ended by then.
        Task.Run(() => Run(job));
        Window(job, window =>
        {
            Badge(window, "渲染中", 60000);
            Click(window, "取消选中任务", () => Panel(window) == "取消任务");
            Click(window, "保留任务", () => Panel(window) == null);
            // Keeping the job must not write the cancel request file.
            Assert.False(File.Exists(request));
            Click(window, "取消选中任务", () => Panel(window) == "取消任务");
            Click(window, "确认取消", () => File.Exists(request));
        });
    }

    [Fact]
    public void FailureDetailsRetryTheMp4FromTheVerifiedImages()
    {
        string broken = Path.Combine(root, "broken");
        Directory.CreateDirectory(broken);
        // Every ffmpeg call through this script fails, so the images finish but the MP4 step does
        // not.
        File.WriteAllText(Path.Combine(broken, "ffmpeg"), "#!/bin/sh\nexit 1\n");
        Process.Start("chmod", "+x \"" + Path.Combine(broken, "ffmpeg") + "\"").WaitForExit();
        string job = Confirmed(Project("video", "--frames", "2"));
        Assert.Equal(6, Run(job, broken));
        Window(job, window =>
        {
            Badge(window, "图像完成 · MP4 待合成");
            Click(window, "查看失败详情", () => Panel(window) == "失败详情");
            foreach (string part in new[] { "发生阶段  MP4 合成", "只有 MP4 合成出错。", "点击「重试合成 MP4」" })
                Assert.Contains(part, Box(window, "失败原因与处理").Text);
            Click(window, "日志证据");
            Assert.Contains("video-export.log", Box(window, "原始日志证据").Text);
            Click(window, "复制详情");
            // The copy command must put exactly the window's failure text on the clipboard.
            Assert.Equal(Get<string>(window, "failureText"), Clipboard.GetText());
            Click(window, "查看已有成品", Explored);
            // The explorer wrapper is asked to open the first job's output_root.
            Assert.Equal(JobFiles.Read<RenderJob>(job).jobs[0].output_root, File.ReadAllText(Opened).Trim());
            Click(window, "重试合成 MP4", () => Panel(window) == null && Started("retry-video", job));
        });
    }

    [Fact]
    public void FailureDetailsContinueAHandedOverJob()
    {
        // The editor crashes while closing after the handoff; the run then fails in the GPU step.
        NoVideo();
        // Changes how the editor launched for this run exits once it closes, as the comment above
        // describes.
        Variable("SELVEFEN_STANDIN_EDITOR_EXIT", "3");
        string job = Confirmed(Project("handoff", "--frames", "2")), blocked = Path.Combine(Folder(job), "gpu.json");
        // A directory where gpu.json should be makes writing that file fail, so the run stops in
        // the GPU step.
        Directory.CreateDirectory(blocked);
        Assert.Equal(1, Run(job));
        // Removed again so the window reads the job without that directory in the way.
        Directory.Delete(blocked);
        Window(job, window =>
        {
            Badge(window, "失败");
            Click(window, "查看失败详情", () => Panel(window) == "失败详情");
            Assert.Contains("点击「继续已交接任务」", Box(window, "失败原因与处理").Text);
            Click(window, "继续已交接任务", () => Panel(window) == null && Started("retry-handoff", job));
        });
    }

    [Fact]
    public void FailureDetailsRenderTheMissingFrames()
    {
        NoVideo();
        string job = Confirmed(Project("repair", "--frames", "4")), folder = Folder(job);
        Assert.Equal(0, Run(job));
        // As the controller leaves a stitch that stopped after two panoramas.
        Receipt result = JobFiles.Read<Receipt>(Path.Combine(folder, "result.json")), state = Status(job);
        result.success = false;
        // Two completed panoramas with the phase set to partial, as if the stitch stopped halfway.
        result.native_stitch.completed = 2;
        state.phase = "partial";
        state.failure_stage = "stitching";
        JobFiles.Write(Path.Combine(folder, "result.json"), result);
        JobFiles.Write(Path.Combine(folder, "status.json"), state);
        string output = result.native_stitch.path;
        // Sorting by name keeps the first two PNGs and deletes the rest, so the folder holds 2 of
        // the 4 panoramas, matching completed = 2.
        foreach (string frame in Directory.GetFiles(output, "*.png").OrderBy(name => name).Skip(2)) File.Delete(frame);
        Window(job, window =>
        {
            Badge(window, "部分成品已保存");
            Click(window, "查看失败详情", () => Panel(window) == "失败详情");
            Assert.Contains("已拼好的全景 2 / 4 张保留在输出目录。", Box(window, "失败原因与处理").Text);
            Click(window, "打开切片目录", Explored);
            Assert.Equal(output, File.ReadAllText(Opened).Trim());
            Click(window, "渲染缺失的帧", () => Panel(window) == "确认补渲染", 30000);
            Assert.Contains("补齐后的全景总数  4 张", Box(window, "确认补渲染").Text);
            var jobs = Get<ComboBox>(window, "jobs");
            // The repair creates a new job that the window selects. Its job.json path is read from
            // the window's paths array at the selected index.
            Click(window, "确认补渲染", () => jobs.Text.EndsWith("补帧 · Demo_01") && Started("repair-frames", Get<string[]>(window, "paths")[jobs.SelectedIndex]));
        });
    }

    [Fact]
    public void HomeAndOutputPagesOpenTheFinishedJobsFolder()
    {
        NoVideo();
        // The output folder of the job's first entry is what both the output list and the explorer
        // wrapper must show.
        string job = Confirmed(Project("output", "--frames", "2")), output = JobFiles.Read<RenderJob>(job).jobs[0].output_root;
        Assert.Equal(0, Run(job));
        Window(job, window =>
        {
            var pages = Get<WorkspaceNavigation>(window, "pages");
            Click(window, "首页", () => All(pages.SelectedPage).OfType<Label>().Any(label => label.Text == "已完成" && label.Visible));
            Click(window, "查看渲染", () => pages.SelectedPage.Text == "渲染");
            Click(window, "首页");
            Click(window, "查看输出", () => pages.SelectedPage.Text == "输出");
            ListView list = All(pages.SelectedPage).OfType<ListView>().First();
            // The first row's cells must be the kind, the state and the folder path.
            Assert.Equal(new[] { "渲染文件", "已建立", output }, list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text));
            Click(window, "打开文件夹", Explored);
            Assert.Equal(output, File.ReadAllText(Opened).Trim());
            Click(window, "切换任务", () => pages.SelectedPage.Text == "渲染");
        });
    }

    [Fact]
    public void SettingsSaveThePreferencesTheControllerReads()
    {
        Window(null, window =>
        {
            Click(window, "设置", () => Panel(window) == "设置");
            // There are three visible boxes, starting unchecked, unchecked, checked.
            CheckBox[] boxes = All(window).OfType<CheckBox>().Where(box => box.Visible).ToArray();
            Assert.Equal(new[] { false, false, true }, boxes.Select(box => box.Checked));
            foreach (CheckBox box in boxes) box.Checked = !box.Checked;
            // Cancelling discards the toggles and writes no preferences file.
            Click(window, "取消", () => Panel(window) == null);
            Assert.False(File.Exists(Data("preferences.json")));
            Click(window, "设置", () => Panel(window) == "设置");
            // The boxes open again from their defaults, so this toggle gives true, true, false,
            // which Save writes.
            foreach (CheckBox box in All(window).OfType<CheckBox>().Where(box => box.Visible)) box.Checked = !box.Checked;
            Click(window, "保存", () => Panel(window) == null);
        });
        RenderPreferences saved = JobFiles.Read<RenderPreferences>(Data("preferences.json"));
        // The saved file holds those values for editor opening, resume on crash and MP4 creation.
        Assert.Equal(new[] { true, true, false }, new[] { saved.auto_open_editor, saved.resume_on_crash, saved.auto_make_mp4 });
    }

    // ---- what the poll shows -------------------------------------------------------------------

    [Fact]
    public void UnreadableJobKeepsItsErrorUntilItIsMended()
    {
        string project = Project("broken"), job = TestInstall.Submit(project, Offscreen);
        // A second job folder beside the new one holds a job.json whose jobs value is a number,
        // which it cannot be read as.
        string older = Path.Combine(Path.GetDirectoryName(Folder(job)), "0123456789abcdef0123456789abcdef", "job.json");
        Directory.CreateDirectory(Path.GetDirectoryName(older));
        File.WriteAllText(older, "{\"jobs\":5}");
        // Dated an hour back so it sorts after the new job in the newest-first list.
        File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
        Window(project, window =>
        {
            Click(window, "渲染", () => Text(window, "status").Length > 0);
            string error = Text(window, "status");
            // The next polls read the whole list again rather than keep the half-built one.
            Pump(4500);
            Assert.Equal(error, Text(window, "status"));
            // A valid copy of the new job replaces the broken one, keeping the old date, so the
            // next poll lists both.
            File.Copy(job, older, true);
            File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
            Assert.True(Pump(10000, () => Get<ComboBox>(window, "jobs").Items.Count == 2 && Text(window, "phaseBadge") == "待确认"), Text(window, "status"));
        });
    }

    [Fact]
    public void StatusShowsWhatTheReceiptsHold()
    {
        string project = Project("receipts");
        string stopped = TestInstall.Submit(project, Offscreen), repairing = TestInstall.Submit(project, Offscreen);
        // A render whose controller and worker are gone, last heard of a minute ago.
        Receipt state = Status(stopped);
        state.phase = "rendering";
        // int.MaxValue names no running process, so the window finds the controller gone.
        state.controller_pid = int.MaxValue;
        // The round-trip "o" format gives an update time one minute old.
        state.updated_utc = DateTime.UtcNow.AddMinutes(-1).ToString("o");
        JobFiles.Write(Path.Combine(Folder(stopped), "status.json"), state);
        // A repair stitch whose worker does not count the panoramas it expects.
        state = Status(repairing);
        state.phase = "repair_stitching";
        JobFiles.Write(Path.Combine(Folder(repairing), "status.json"), state);
        // The worker reports 3 finished panoramas for job index 0 and no expected total.
        File.WriteAllText(Path.Combine(Folder(repairing), "worker_progress.json"), "{\"job_id\":\"" + state.job_id +
            "\",\"phase\":\"repair_stitching\",\"native_stitch\":{\"completed\":3,\"job_index\":0}}");
        Window(repairing, window =>
        {
            Badge(window, "正在拼接缺失全景");
            Assert.Equal("已验收全景 3 张", Text(window, "frameValue"));
            // Index 1 is the job submitted first, the one whose controller was marked gone.
            Get<ComboBox>(window, "jobs").SelectedIndex = 1;
            Badge(window, "渲染已中断");
            Click(window, "查看失败详情", () => Panel(window) == "失败详情");
            Assert.Contains("控制器和 UE 后台进程都已退出，任务没有写出最终状态。", Box(window, "失败原因与处理").Text);
        });
    }
}
