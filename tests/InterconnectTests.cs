/*
 * Runs 互联 sessions between "machines" on one computer: each machine is a folder under a temp root
 * used as LOCALAPPDATA, plus a COMPUTERNAME, both set process-wide by Machine, which is why the
 * collection turns off parallel runs. Compose starts a composer on A and waits for its code and
 * connected state; Pair joins a render machine B with that code; tests then read A's status.json,
 * drop commands into A's commands folder and wait for their replies, and build WinForms views on a
 * UI thread. Status and Field turn the JSON records into dictionaries and strings, and Until polls
 * while pumping the UI thread. Dispose stops sessions, kills what remains and restores both
 * variables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PriveTor;
using Xunit;
using static TestInstall;

// These tests move LOCALAPPDATA (the interconnect state folder) and COMPUTERNAME of this process.
[CollectionDefinition("Interconnect", DisableParallelization = true)]
public sealed class InterconnectCollection { }

// 互联: "machines" A and B on this computer, each with its own LOCALAPPDATA and COMPUTERNAME; sessions
// run through PriveTor.exe interconnect-resume and the backend stand-in Post/selvefen_interconnect.py.
[Collection("Interconnect")]
public sealed class InterconnectTests : IDisposable
{
    /// <summary>
    /// Unique per test, so machine folders and records of different tests never meet.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "interconnect-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Both read before any test changes them, so Dispose can restore them.
    /// </summary>
    readonly string localData = Environment.GetEnvironmentVariable("LOCALAPPDATA"), computer = Environment.GetEnvironmentVariable("COMPUTERNAME");
    /// <summary>
    /// Deserializes JSON objects into Dictionary&lt;string, object&gt; and arrays into ArrayList,
    /// which First relies on.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public InterconnectTests() { Directory.CreateDirectory(root); }

    public void Dispose()
    {
        // Each machine's session is stopped as 断开 stops it; whatever is left is killed by pid.
        StopSessions(root);
        // Runs after StopSessions so only processes that did not stop on request are killed.
        Kill(root);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", localData);
        Environment.SetEnvironmentVariable("COMPUTERNAME", computer);
        // An IOException from files still held open is ignored so cleanup cannot fail a passed
        // test.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    // ---- jobs ----

    [Fact]
    public void ConnectOverRelayShowsCodeAndDisconnectStops()
    {
        // The script serves the relay here; --relay-key sets the key entered in the view below.
        int port = FreePort();
        using (Process relay = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(TestInstall.RepoRoot(), "stubs", "account", "server.py")
            + "\" --port " + port + " --relay-key key-1 --codes \"" + Path.Combine(root, "codes.txt") + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            // Blocks until the script prints its first line, so the view never connects to a port
            // not yet bound.
            relay.StandardOutput.ReadLine();
            Machine("A", "主控A");
            Window(null, window =>
            {
                Click(window, "互联");
                Click(window, "连接设备");
                // The first InterconnectView found is the one the 连接设备 page added.
                var view = Find<InterconnectView>(window, v => true);
                // Found by the text it shows before connecting, and then watched as it changes.
                Label status = Find<Label>(view, l => l.Text.StartsWith("在一台电脑发起连接"));
                TextBox pairing = Find<TextBox>(view, t => t.AccessibleName == "互联连接码");
                Click(view, "高级设置");
                // Picks the second connection mode, after which the relay address and key fields
                // are filled.
                Find<ComboBox>(view, c => true).SelectedIndex = 1;
                Find<TextBox>(view, t => t.AccessibleName == "中转地址").Text = "ws://127.0.0.1:" + port + "/selvefen/relay";
                Find<TextBox>(view, t => t.AccessibleName == "中转服务密钥").Text = "key-1";
                Click(view, "发起连接");
                // Creating the session alone shows the waiting text; the code box fills once the
                // supervisor has written the code.
                Assert.True(Until(() => status.Text == "连接已创建 · 等待另一台电脑加入" && pairing.TextLength > 0), status.Text);
                Assert.True(InterconnectResume.LooksLikeCode(pairing.Text) && InterconnectResume.Running);
                Click(view, "复制连接码");
                // 复制连接码 puts the shown code on the clipboard unchanged.
                Assert.Equal(pairing.Text, Clipboard.GetText());
                Click(view, "断开");
                // 断开 both changes the status text and stops the running session.
                Assert.True(Until(() => status.Text == "已断开互联。" && !InterconnectResume.Running), status.Text);
            });
            // The script does not exit on its own; the using block then disposes the handle.
            relay.Kill();
        }
    }

    [Fact]
    public void JoinByCodeConnectsBothMachines()
    {
        // Composes with no job and reads A's connection code.
        string code = Code(Compose(null));
        string joined = Join(code);
        // The reply is a single JSON object with a 32-hex-digit resume_id.
        Assert.Matches("^\\{\"resume_id\":\"[0-9a-f]{32}\"\\}$", joined);
        // A must list 渲染B as an online station and B's own record must be connected.
        Assert.True(Until(() => Online(Status("A"), "渲染B") && Field(Status("B"), "state") == "connected"));
        // Joining again with the same code returns the session that runs.
        Assert.Equal(joined, Join(code));
        // Switches the process to B so Load reads B's saved profile.
        Machine("B", "渲染B");
        // A join that names no folder is expected to use the default folder.
        Assert.Equal(InterconnectResume.DefaultFolder, InterconnectResume.Load()["folder"]);
    }

    [Fact]
    public void PlanAndDispatchRepliesInTheView()
    {
        // A submitted demo job of six frames, 0 to 5.
        string job = Job();
        Pair(job);
        Machine("A", "主控A");
        Ui(() =>
        {
            // The view is built with the job, so it can preview and dispatch that job's frames.
            Form window = Host(new InterconnectView(job, null));
            Click(window, "高级设置");
            Click(window, "查看分配");
            TextBox report = null;
            // The preview text box appears only once the plan arrives; the lookup is optional so
            // Until can keep polling.
            Assert.True(Until(() => (report = Find<TextBox>(window, t => t.AccessibleName == "互联分配预览", false)) != null));
            Assert.StartsWith("渲染B · ", report.Text);
            // Six frames numbered 0 to 5 all go to the one render machine.
            Assert.EndsWith(" · 帧 0–5 · 型号估算", report.Text);
            Click(window, "关闭", true);
            // The page's button opens the confirmation panel; the second click confirms on that
            // panel.
            Click(window, "确认分配渲染");
            Click(window, "确认分配渲染", true);
            string confirmation = Path.Combine(Path.GetDirectoryName(job), "confirm.json");
            // The confirmation file appears in the job's folder and A's first assignment enters
            // the confirming phase.
            Assert.True(Until(() => File.Exists(confirmation) && Field(Assignment(Status("A")), "phase") == "confirming"));
            var confirmed = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(confirmation));
            // Both frame bounds come back from the file as boxed ints, so the arrays compare
            // equal.
            Assert.Equal(new object[] { 0, 5 }, new[] { confirmed["frame_start"], confirmed["frame_end"] });
        });
    }

    [Fact]
    public void DispatchPageShowsTheLiveRecord()
    {
        string job = Job();
        Pair(job);
        // Sends dispatch through A's command folder and waits for an ok reply.
        Command("A", "dispatch");
        // B's view uses Interconnect/Files; its run writes the assigned frames to the job's output.
        Assert.True(Until(() => File.Exists(Path.Combine(Path.GetDirectoryName(job), "confirm.json"))));
        // The run starts while LOCALAPPDATA and COMPUTERNAME still name B, as Pair left them.
        TestInstall.Result run = TestInstall.Run("mono", new[] { TestInstall.Exe, "run", job });
        Assert.True(run.ExitCode == 0, run.Error);
        // All six frames are accepted and the assignment is completed; rendering needs a longer
        // wait of 40 s.
        Assert.True(Until(() => Field(Status("A"), "accepted_frames") == "6" && Field(Assignment(Status("A")), "phase") == "completed", 40000));
        Ui(() =>
        {
            // The three callbacks do nothing, since the test only reads what Display shows.
            var page = new DispatchPage(() => { }, () => { }, () => { });
            Form window = Host(page);
            // Shows A's live record beside a snapshot of the job, with the timestamp taken now.
            page.Display(new RenderTaskSnapshot(job), "待确认", Record("A"), DateTime.UtcNow);
            Assert.NotNull(Find<Label>(window, l => l.Text == "6 / 6 帧"));
            Assert.NotNull(Find<Label>(window, l => l.Text == "主调度及合成 · 主控A"));
            ListViewItem row = Find<ListView>(window, l => true).Items.Cast<ListViewItem>().Single();
            // One row for B: its name, the frame range 0–5, the count 6, the frames done and the
            // completed state.
            Assert.Equal(new[] { "渲染B", "0–5", "6", "6 帧", "渲染完成" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
            // The picture box fills later, so the test polls for an image instead of checking
            // once.
            Assert.True(Until(() => Find<PictureBox>(window, p => p.Image != null, false) != null));
        });
    }

    [Fact]
    public void FleetShowsTheMachinesOfTheLiveRecord()
    {
        // Returns B's resume id; the fleet view below is expected to list B under that id.
        string render = Pair(null);
        // Waits until A's record carries B's vitals, which the fleet view and snapshot read.
        Assert.True(Until(() => Station(Status("A"), "渲染B")?["vitals"] != null));
        Ui(() =>
        {
            var fleet = new FleetPerformanceView();
            Form window = Host(fleet);
            fleet.Poll(Record("A"));
            // The local machine is listed as "@local", followed by each peer's id.
            Assert.Equal(new[] { "@local", render }, fleet.SelectedIds);
            // Only checkboxes tagged with a string id are machine checkboxes; their text is the
            // computer name.
            Assert.Equal(new[] { "主控A", "渲染B" }, All(window).OfType<CheckBox>().Where(c => c.Tag is string).Select(c => c.Text));
        });
        // Index 1 is B, since index 0 is the local machine.
        FleetMachine peer = FleetPerformanceSnapshot.Read(Record("A"), DateTimeOffset.Now).Machines[1];
        Assert.Equal("在线", peer.State);
        // B's CPU load is a percentage.
        Assert.InRange(peer.Vitals.cpu.Value, 0, 100);
    }

    // ---- the rules they rest on ----

    [Fact]
    public void OneSupervisorPerMachineAndBackendErrorsAreStored()
    {
        string id = Compose(null);
        // Start refuses a second session while one runs on this machine.
        Assert.Equal("已有互联连接，请先断开当前会话。", Assert.Throws<InvalidOperationException>(() => InterconnectResume.Start(new { role = "compose" }, false)).Message);
        // A second supervisor finds the first one's lock held and leaves without a backend.
        var machine = new Dictionary<string, string> { { "LOCALAPPDATA", Path.Combine(root, "A") } };
        // Runs the resume command in a child with A's folder; it exits 0 without starting
        // anything.
        Assert.Equal(0, TestInstall.Run("mono", new[] { TestInstall.Exe, "interconnect-resume", id }, null, machine, 20000).ExitCode);
        // No events file, so no backend was started for this id.
        Assert.False(File.Exists(Path.Combine(InterconnectResume.StateDirectory, "background-" + id + ".json")));
        // The first session still runs.
        Assert.True(InterconnectResume.Running);
        // The backend's error event ends a session it cannot run, with no restart.
        Machine("C", "渲染C");
        // "qx1:AAAA" carries the code prefix but not a readable code, so the backend reports an
        // error.
        string failed = InterconnectResume.Start(new { role = "render", code = "qx1:AAAA", folder = root }, false);
        string events = Path.Combine(InterconnectResume.StateDirectory, "background-" + failed + ".json");
        // Running here refers to machine C, the current one, whose session has ended.
        Assert.True(Until(() => File.Exists(events) && !InterconnectResume.Running));
        Assert.Equal("互联连接码无法识别，请重新复制。", Field(Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(events)), "message"));
    }

    [Fact]
    public void FailedBackendStartHidesTheSecrets()
    {
        // An install whose backend dies before any event, echoing what it was given on stderr.
        string post = Path.Combine(root, "install", "Post"), python = Path.Combine(post, "python", "python.exe");
        // Builds a minimal install in the test root: the install's python, and a script that
        // echoes its secrets and exits with 3.
        Directory.CreateDirectory(Path.GetDirectoryName(python));
        File.Copy(Path.Combine(TestInstall.Folder, "Post", "python", "python.exe"), python);
        // Marks the copied file executable so the supervisor can start it on this system.
        Process.Start("chmod", "+x \"" + python + "\"").WaitForExit();
        File.WriteAllText(Path.Combine(post, "selvefen_interconnect.py"), "import json, sys\np = json.loads(sys.stdin.readline())\n"
            + "sys.stderr.write('refused %s %s %s\\n' % (p['code'], p['token'], p['listen_token']))\nsys.exit(3)\n");
        Machine("D", "主控D");
        string id = Guid.NewGuid().ToString("N");
        // A stored profile with three secrets, written protected as the program writes resume.bin.
        InterconnectResume.WriteProtected(Path.Combine(InterconnectResume.StateDirectory, "resume.bin"), new Dictionary<string, object> {
            { "role", "compose" }, { "resume_id", id }, { "code", "qx1:code-9" }, { "token", "token-9" }, { "listen_token", "listen-9" } });
        // The run returns 0 even though the backend failed; the failure is recorded in the events
        // file.
        Assert.Equal(0, InterconnectResume.Run(Path.Combine(root, "install"), id));
        string events = Path.Combine(InterconnectResume.StateDirectory, "background-" + id + ".json");
        // Each of the three secrets in the stderr text is replaced by [已隐藏].
        Assert.Equal("互联后台未能启动。refused [已隐藏] [已隐藏] [已隐藏]", Field(Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(events)), "message"));
    }

    [Fact]
    public void AutoReconnectRestartsFromTheRunValue()
    {
        // Composes with automatic reconnect turned on, which adds the Run value checked next.
        string id = Compose(null, true);
        // Under Mono this reads the registry Mono emulates for the current user.
        using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal(Selvefen.Win.Quote(typeof(InterconnectResume).Assembly.Location) + " interconnect-resume", run.GetValue("PriveTor.Interconnect"));
        // The session ends as a sign-out ends it: its processes are gone, the Run value stays.
        Kill(Path.Combine(root, "A"));
        Assert.True(Until(() => !InterconnectResume.Running));
        // In seconds with a millisecond fraction, the same unit as the record's "updated" field.
        double ended = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        InterconnectResume.EnsureStarted();
        // A later "updated" proves a new supervisor wrote the record, and the same resume_id
        // proves it resumed the old session.
        Assert.True(Until(() => InterconnectResume.Running && Convert.ToDouble(Status("A")["updated"]) > ended && Field(Status("A"), "resume_id") == id));
        InterconnectResume.Stop(id);
        Assert.True(Until(() => !InterconnectResume.Running));
        // Stop also turns the automatic start off.
        Assert.False(InterconnectResume.Enabled);
    }

    [Fact]
    public void DispatchRecordCountsOnlyWhenFreshAndForThisJob()
    {
        var review = new RenderReview(Job());
        string file = Path.Combine(root, "status.json");
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        Func<string, double, string, string> read = (sha, updated, state) =>
        {
            // Writes a record whose ready_job names this job with the given hash, freshness and
            // state, for frames 0 to 5.
            File.WriteAllText(file, Json.Serialize(new { state, role = "compose", updated, ready_job = new { id = review.Job.job_id, job_sha256 = sha, first = 0, last = 5 } }));
            string reason;
            // Returns the refusal reason, or "ok" when the record is accepted.
            return DispatchSnapshot.Read(file, review, DateTime.UtcNow, out reason) == null ? reason : "ok";
        };
        // The lowercase form of the job's hash is accepted.
        Assert.Equal("ok", read(review.Sha256.ToLowerInvariant(), now, "connected"));
        // A hash of 64 zeros names some other job or manifest.
        Assert.Equal("此互联会话对应其他任务或另一份任务清单。", read(new string('0', 64), now, "connected"));
        // A record updated 13 s ago is treated as stale.
        Assert.Equal("等待互联恢复并上报最新状态。", read(review.Sha256, now - 13, "connected"));
        // A fresh record whose state is reconnecting is refused.
        Assert.Equal("中转正在重连，等待新的设备回执。", read(review.Sha256, now, "reconnecting"));
        // A fractional frame number is a malformed record, shown as such.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"first\":0", "\"first\":0.5"));
        Ui(() =>
        {
            var page = new DispatchPage(() => { }, () => { }, () => { });
            Form window = Host(page);
            // Passing the file path directly makes the page read this malformed record.
            page.Display(new RenderTaskSnapshot(review.Path), "待确认", file, DateTime.UtcNow);
            Assert.NotNull(Find<Label>(window, l => l.Text.StartsWith("互联记录格式有误。")));
        });
    }

    [Fact]
    public void FleetKeepsOneLocalMachineAndPreselectsNewcomers()
    {
        string file = Path.Combine(root, "status.json");
        Func<string[], FleetPerformanceView, string[]> poll = (peers, view) =>
        {
            // Each poll writes a fresh connected record with the given peers, all online with a
            // heartbeat 1 s old.
            File.WriteAllText(file, Json.Serialize(new { updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, group = "g", state = "connected",
                local_computer = "主控A", stations = peers.Select(id => new { id, computer = "PC-" + id, online = true, heartbeat_age = 1 }) }));
            view.Poll(file);
            return view.SelectedIds;
        };
        Ui(() =>
        {
            var view = new FleetPerformanceView();
            Host(view);
            // New peers are preselected after the local machine, in the order they are listed.
            Assert.Equal(new[] { "@local", "p1", "p2" }, poll(new[] { "p1", "p2" }, view));
            // Machines that left free their places for the ones that came.
            Assert.Equal(new[] { "@local", "p3", "p4" }, poll(new[] { "p3", "p4" }, view));
        });
    }

    [Fact]
    public void MalformedStatusInThePollIsReported()
    {
        // Machine E is only used here and has no session.
        Machine("E", "主控E");
        string state = InterconnectResume.StateDirectory;
        Directory.CreateDirectory(state);
        // This process holds the supervisor's lock, so the view adopts the stored session.
        using (var held = new FileStream(Path.Combine(state, "resume.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            held.Lock(0, 1);
            // A stored profile for the view to adopt, alongside the lock.
            InterconnectResume.WriteProtected(Path.Combine(state, "resume.bin"), new Dictionary<string, object> { { "role", "compose" }, { "resume_id", Guid.NewGuid().ToString("N") } });
            // Not valid JSON, so the view's poll cannot read the status.
            File.WriteAllText(Path.Combine(state, "status.json"), "{bad");
            Ui(() =>
            {
                Form window = Host(new InterconnectView(null, null));
                Assert.True(Until(() => Find<Label>(window, l => l.Text.StartsWith("无法读取后台互联。"), false) != null));
            });
        }
    }

    // ---- machines, sessions and records ----

    void Machine(string folder, string name)
    {
        // Process-wide, so every InterconnectResume path, such as StateDirectory and
        // DefaultFolder, follows the current machine.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(root, folder));
        Environment.SetEnvironmentVariable("COMPUTERNAME", name);
    }

    // 发起连接 over 局域网 on A, as the view sends it; the LAN address is loopback here.
    string Compose(string job, bool autoReconnect = false)
    {
        Machine("A", "主控A");
        string folder = Directory.CreateDirectory(InterconnectResume.DefaultFolder).FullName;
        // Listens on loopback at a fresh port, with an empty render pool.
        string id = InterconnectResume.Start(new { role = "compose", listen = true, endpoint = "ws://127.0.0.1:" + FreePort() + "/selvefen/relay",
            folder, job, render_pool = new string[0] }, autoReconnect);
        // Returns only once the code can be read and A's record shows connected.
        Assert.True(Until(() => Code(id) != null && Field(Status("A"), "state") == "connected"));
        return id;
    }

    // The supervisor writes the code's file in place, so a read can meet it half written.
    static string Code(string id)
    {
        // A CryptographicException means a half-written code file and gives null, so Until polls
        // again.
        try { return InterconnectResume.ConnectionCode(id); }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    // A composer on A and, joined with its code as 加入 sends it, a render machine B allowed to take work.
    string Pair(string job)
    {
        string code = Code(Compose(job));
        Machine("B", "渲染B");
        string folder = Directory.CreateDirectory(InterconnectResume.DefaultFolder).FullName;
        // B joins with A's code and may take work.
        string id = InterconnectResume.Start(new { role = "render", code, folder, job, allow_work = true, render_pool = new string[0] }, false);
        // B must be online at A, with the ready issue naming the missing MRQ job when none was
        // given, or empty when a job was.
        Assert.True(Until(() => Online(Status("A"), "渲染B") && Field(Station(Status("A"), "渲染B"), "ready_issue") == (job == null ? "未选择当前 MRQ 任务" : "")));
        return id;
    }

    // PriveTor.exe interconnect-join on B with the code on stdin; an agent reads the reply to its end.
    string Join(string code)
    {
        // Runs as B through its own environment, leaving this process's variables untouched.
        var start = new ProcessStartInfo("mono", "\"" + TestInstall.Exe + "\" interconnect-join") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["LOCALAPPDATA"] = Path.Combine(root, "B");
        start.EnvironmentVariables["COMPUTERNAME"] = "渲染B";
        using (Process join = Process.Start(start))
        {
            // Both outputs are read asynchronously before the code is written, so neither pipe can
            // fill and block the child.
            var reply = join.StandardOutput.ReadToEndAsync();
            var error = join.StandardError.ReadToEndAsync();
            join.StandardInput.Write(code);
            // Closing stdin marks the end of the code.
            join.StandardInput.Close();
            // The reply must end within 30 s, which needs the child to close its stdout.
            Assert.True(reply.Wait(30000) && error.Wait(5000), "the reply stays open");
            join.WaitForExit();
            Assert.True(join.ExitCode == 0, error.Result);
            return reply.Result;
        }
    }

    // A request as the view writes it: commands/<guid>.json, moved into place; then its ok reply.
    void Command(string machine, string action)
    {
        // The shared name of the command, its reply and its temp file in the machine's commands
        // folder.
        string token = Path.Combine(root, machine, "SelvefenRender", "Interconnect", "commands", Guid.NewGuid().ToString("N"));
        // The command carries the session's group from the machine's record, for frames 0 to 5 and
        // with confirmation.
        File.WriteAllText(token + ".tmp", Json.Serialize(new { action, first = 0, last = 5, min_free_vram_mib = 0, segments = false, confirm = true, group = Field(Status(machine), "group") }));
        // Renaming within one folder makes the finished .json appear whole, never half written.
        File.Move(token + ".tmp", token + ".json");
        Assert.True(Until(() => File.Exists(token + ".reply")));
        var reply = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(token + ".reply"));
        // Convert.ToString(true) is "True"; on failure the reply's error text becomes the message.
        Assert.True(Field(reply, "ok") == "True", Field(reply, "error"));
    }

    /// <summary>
    /// Submits a six-frame demo project for unattended offscreen rendering.
    /// </summary>
    string Job() { return TestInstall.Submit(TestInstall.DemoProject(Path.Combine(root, "project"), "--frames", "6"), "-RenderOffScreen", "-Unattended", "-SelvefenNoReopen"); }

    string Record(string machine) { return Path.Combine(root, machine, "SelvefenRender", "Interconnect", "status.json"); }

    Dictionary<string, object> Status(string machine)
    {
        // A missing file is an IOException and half-written JSON makes JavaScriptSerializer throw
        // ArgumentException; either gives null so callers poll again.
        try { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Record(machine))); }
        catch (Exception missing) when (missing is IOException || missing is ArgumentException) { return null; }
    }

    /// <summary>
    /// Null for a null item, a missing key or a null value; booleans come back as "True" or
    /// "False".
    /// </summary>
    static string Field(Dictionary<string, object> item, string key) { object value; return item != null && item.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : null; }
    static Dictionary<string, object> First(Dictionary<string, object> status, string list, Func<Dictionary<string, object>, bool> match)
    {
        // Null when there is no record; the named list is expected in any record that is present.
        return status == null ? null : ((System.Collections.ArrayList)status[list]).Cast<Dictionary<string, object>>().FirstOrDefault(match);
    }
    static Dictionary<string, object> Station(Dictionary<string, object> status, string name) { return First(status, "stations", s => Field(s, "computer") == name); }
    static Dictionary<string, object> Assignment(Dictionary<string, object> status) { return First(status, "assignments", a => true); }
    /// <summary>
    /// False when the record or the station is missing.
    /// </summary>
    static bool Online(Dictionary<string, object> status, string name) { return Field(Station(status, name), "online") == "True"; }

    // ---- the window: controls on a UI thread whose posted continuations Until runs ----

    static bool Until(Func<bool> done, int milliseconds = 20000) { return Pump(milliseconds, done); }

    /// <summary>
    /// With required false, a miss returns null so Until can keep polling.
    /// </summary>
    static T Find<T>(Control parent, Func<T, bool> match, bool required = true) where T : Control
    {
        T found = All(parent).OfType<T>().FirstOrDefault(match);
        if (required) Assert.True(found != null, typeof(T).Name + " not found");
        return found;
    }

    // Clicks the visible, enabled button with this text: on the page, or with inPanel on the open panel.
    static void Click(Control scope, string text, bool inPanel = false)
    {
        Button button = null;
        // Whether the button lies inside any WorkspacePanel on the form; it tells the page's
        // button from the panel's button with the same text.
        Func<Button, bool> onPanel = b => All(scope.FindForm() ?? scope).OfType<WorkspacePanel>().Any(p => All(p).Contains(b));
        Assert.True(Until(() => (button = Find<Button>(scope, b => b.Text == text && b.Visible && b.Enabled && onPanel(b) == inPanel, false)) != null), text);
        button.PerformClick();
        // Pumps the UI thread for 200 ms so what the click posted has run before the next step.
        Until(() => false, 200);
    }
}
