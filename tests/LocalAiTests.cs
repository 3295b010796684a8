/*
 * Drives the AI chat page and the model settings view end to end. Each test starts the Python
 * server at stubs/ai/server.py on a free port, saves options into a per-test settings file, and
 * works WinForms controls by name or text. The constructor points the private static SettingsPath
 * of LocalAiOptions at a temp folder, and Dispose restores the earlier value, kills every started
 * server and deletes the folder. Asynchronous replies are awaited by polling with
 * TestInstall.Pump. Scripts() reads procfs-style stat and cmdline files, so tests can check how
 * many client script processes are running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static TestInstall;

// AI 对话 and 模型设置 against stubs/ai/server.py, through Post/selvefen_local_ai.py of the install.
public sealed class LocalAiTests : IDisposable
{
    /// <summary>
    /// The server is started with --key and this key. The 401 test expects any other key to be
    /// refused with HTTP 401.
    /// </summary>
    const string Key = "sk-selvefen-test-key";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "localai-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every server started by Server() is kept here so that Dispose can kill it, including one a
    /// test has already killed itself.
    /// </summary>
    readonly List<Process> servers = new List<Process>();
    /// <summary>
    /// If the field were renamed, GetField would return null and the initializer below would throw
    /// before any test body ran.
    /// </summary>
    static readonly FieldInfo SettingsPath = typeof(LocalAiOptions).GetField("SettingsPath", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the user's path before
    /// it is replaced.
    /// </summary>
    readonly object userSettings = SettingsPath.GetValue(null);

    public LocalAiTests()
    {
        Directory.CreateDirectory(root);
        // local-ai.json is read and written in this test's folder, not the user's LocalApplicationData.
        SettingsPath.SetValue(null, SettingsFile);
    }

    /// <summary>
    /// Tests read this file back directly, for example to check that the raw key text is absent.
    /// </summary>
    string SettingsFile { get { return Path.Combine(root, "SelvefenRender", "local-ai.json"); } }

    public void Dispose()
    {
        // This is restored first, so a failing kill or delete below cannot leave the static path
        // pointing at a deleted folder.
        SettingsPath.SetValue(null, userSettings);
        foreach (Process server in servers)
        {
            try { server.Kill(); server.WaitForExit(); } catch (InvalidOperationException) { }
            server.Dispose();
        }
        // Only IOException is swallowed, so a file still held open does not fail cleanup; other
        // exceptions propagate.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>Starts the model server stand-in on a free port and returns its address.</summary>
    string Server(string options = "")
    {
        // Port 0 lets the script pick a free port, and -B stops Python writing .pyc files into the
        // repo. The options string is appended as is, for example "--delay 60".
        Process server = Process.Start(new ProcessStartInfo("python3",
            "-B " + Selvefen.Win.Quote(Path.Combine(TestInstall.RepoRoot(), "stubs", "ai", "server.py")) + " 0 --key " + Key + " " + options)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        servers.Add(server);
        // Standard error is drained asynchronously and discarded, so a full stderr pipe cannot
        // block the server.
        server.ErrorDataReceived += delegate { };
        server.BeginErrorReadLine();
        // "ai stub on http://127.0.0.1:PORT (models: …)"
        return server.StandardOutput.ReadLine().Split(' ')[3];
    }

    /// <summary>
    /// Only enabled and address are set; every other field keeps the LocalAiOptions defaults.
    /// </summary>
    static LocalAiOptions Local(string address) { return new LocalAiOptions { enabled = true, address = address }; }

    /// <summary>
    /// The key is stored only through ProtectKey. Cloud(address, null) is used to start with no
    /// saved key.
    /// </summary>
    static LocalAiOptions Cloud(string address, string key)
    {
        return new LocalAiOptions { enabled = true, provider = "cloud", cloud_address = address, cloud_model = "qwen3.5:4b", protected_key = LocalAiOptions.ProtectKey(key) };
    }

    /// <summary>The chat on the AI 对话 page of a window with a panel host, as MonitorWindow.GetAiChat builds it.</summary>
    static void Chat(string project, Action<Form, LocalAiChat> body)
    {
        TestInstall.Ui(() =>
        {
            // The project may be null, as in the settings test, so the chat can open without a
            // project.
            var chat = new LocalAiChat(TestInstall.Folder, project);
            body(TestInstall.Host(chat, "AI 对话"), chat);
        });
    }

    static void Send(LocalAiChat chat, string text)
    {
        // Sending goes through the button click, the same path a user takes.
        Named(chat, "对话输入").Text = text;
        Button(chat, "发送").PerformClick();
    }

    /// <summary>
    /// The transcript comes back as one text, so tests match substrings in it.
    /// </summary>
    static string Transcript(LocalAiChat chat) { return Named(chat, "对话消息").Text; }

    /// <summary>模型设置 on its own in a window, over the options given.</summary>
    static void View(LocalAiOptions current, Action<LocalAiSettingsView> body)
    {
        TestInstall.Ui(() =>
        {
            using (var form = new Form())
            {
                var view = new LocalAiSettingsView(new LocalAiClient(TestInstall.Folder), current);
                form.Controls.Add(view);
                form.Show();
                // The body runs while the form is shown. Leaving the using disposes the form and
                // the view, so anything the caller needs afterwards must be read inside the body.
                body(view);
            }
        });
    }

    static LocalAiSettingsView Settings(Form form, LocalAiChat chat)
    {
        // The view appears asynchronously. CanSelect on 保存 waits until that button is visible and
        // enabled, for up to 3 s.
        Button(chat, "模型设置").PerformClick();
        LocalAiSettingsView view = null;
        Assert.True(TestInstall.Pump(3000, () => (view = All(form).OfType<LocalAiSettingsView>().FirstOrDefault()) != null && Button(view, "保存").CanSelect));
        return view;
    }

    static void Field(Control view, string name, string text) { Named(view, name).Text = text; }

    /// <summary>
    /// First throws if no checkbox has exactly this text.
    /// </summary>
    static void Option(Control view, string text, bool value) { All(view).OfType<CheckBox>().First(c => c.Text == text).Checked = value; }

    /// <summary>The client's python.exe processes: children of this process running the script.</summary>
    static int[] Scripts()
    {
        // This is compared as text with the parent-pid field of each stat file.
        string self = Process.GetCurrentProcess().Id.ToString();
        return TestInstall.Processes(entry =>
        {
            string stat = File.ReadAllText(Path.Combine(entry, "stat"));
            // The command name in stat ends at the last ')' and may itself hold spaces. Skipping
            // ") " leaves "state ppid …", so index 1 is the parent pid: "12 (python3) S 34 …"
            // gives "34".
            return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == self
                && File.ReadAllText(Path.Combine(entry, "cmdline")).Contains("selvefen_local_ai.py");
        }).ToArray();
    }

    // ---- the jobs ----

    [Fact]
    public void ChatRoundTripShowsTheAnswerAndSendsTheContextNextTurn()
    {
        // The trailing slash is deliberate: the reply must still arrive with it.
        Local(Server() + "/").Save();
        Chat("/tmp/Demo/Demo.uproject", (form, chat) =>
        {
            // The server reports the last user message's length. "列出任务\n第二行" is 4 + 1 + 3 = 8
            // characters on 2 lines.
            Send(chat, "列出任务\n第二行");
            Assert.True(TestInstall.Pump(20000, () => Transcript(chat).Contains("收到 2 条消息")), Transcript(chat));
            // The stand-in's answer is markdown: heading, list, bold and inline code arrive as text.
            Assert.Contains("最后一条用户消息 8 个字符、2 行", Transcript(chat));
            Assert.Contains("「列出任务」", Transcript(chat));
            Assert.DoesNotContain("**", Transcript(chat));
            // The conversation title is the first line of the first message.
            Assert.Equal("列出任务", Named(chat, "当前对话标题").Text);
            Assert.Equal("", Named(chat, "对话状态").Text);
            Assert.Equal("列出任务", ((ListBox)Named(chat, "最近对话")).Items[0].ToString());
            // A bare Enter sends too; the question and answer of the first turn go with it.
            Control input = Named(chat, "对话输入");
            input.Text = "下一步";
            // OnKeyDown is protected, so it is invoked through reflection; this sends keys without
            // needing focus.
            MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            keyDown.Invoke(input, new object[] { new KeyEventArgs(Keys.Return | Keys.Shift) });
            // Shift+Return must not send. The button still reads 发送, not 停止 as it does while a
            // turn runs.
            Assert.Equal("发送", Button(chat, "发送").Text);
            keyDown.Invoke(input, new object[] { new KeyEventArgs(Keys.Return) });
            // The count grows from 2 to 4 because the first turn's question and answer are sent
            // along with the new question.
            Assert.True(TestInstall.Pump(20000, () => Transcript(chat).Contains("收到 4 条消息")), Transcript(chat));
            Assert.Contains("assistant 1", Transcript(chat));
        });
    }

    [Fact]
    public void StopEndsTheRunningReplyAndGivesTheTextBack()
    {
        // The 60 s delay keeps the reply pending, so the test can press stop.
        Local(Server("--delay 60")).Save();
        Chat("/tmp/Demo/Demo.uproject", (form, chat) =>
        {
            Send(chat, "慢一点");
            // Exactly one client script process shows that the turn is in flight.
            Assert.True(TestInstall.Pump(10000, () => Scripts().Length == 1));
            Assert.Equal("助手正在处理请求…", Named(chat, "对话状态").Text);
            Assert.False(Button(chat, "＋ 新对话").Enabled);
            // During a turn the send button reads 停止, so it is found by that text here and by its
            // name below.
            Button(chat, "停止").PerformClick();
            Assert.True(TestInstall.Pump(5000, () => Transcript(chat).Contains("本轮已停止。")), Transcript(chat));
            // Stop must end the script process, not just stop waiting for it.
            Assert.Empty(Scripts());
            Assert.Equal("慢一点", Named(chat, "对话输入").Text);
            Assert.Equal("发送", Named(chat, "发送消息").Text);
        });
    }

    [Fact]
    public void SettingsSaveTheCloudKeyProtectedAndSwitchTheChat()
    {
        string address = Server();
        // A null project shows that settings can be edited without one.
        Chat(null, (form, chat) =>
        {
            LocalAiSettingsView view = Settings(form, chat);
            Option(view, "启用 AI 对话", true);
            ((ComboBox)Named(view, "连接方式")).SelectedIndex = 1;
            Field(view, "HTTPS 地址", address + "/v1");
            Field(view, "云端模型", "qwen3.5:4b");
            Field(view, "API 密钥", Key);
            Button(view, "保存").PerformClick();
            // A successful save closes the dialog by disposing the view. On failure the labels are
            // reported.
            Assert.True(TestInstall.Pump(3000, () => view.IsDisposed), Labels(view));
            Assert.Equal("已保存模型设置。", Named(chat, "对话状态").Text);
            Assert.Contains("云端 API · qwen3.5:4b", Labels(chat));
        });
        string saved = File.ReadAllText(SettingsFile);
        // The file must hold only the protected form of the key; Load plus ReadKey recovers the
        // plain text.
        Assert.DoesNotContain(Key, saved);
        LocalAiOptions options = LocalAiOptions.Load();
        Assert.Equal(Key, options.ReadKey());
        Assert.Equal(address + "/v1", options.cloud_address);
    }

    [Fact]
    public void TestConnectionNamesTheModelOrTheFailure()
    {
        string address = Server();
        View(Local(address), view =>
        {
            Button(view, "测试连接").PerformClick();
            Assert.True(TestInstall.Pump(20000, () => Labels(view).Contains("已连接 qwen3.5:4b。")), Labels(view));
            // The server lacks this model, so the failure message must list the models that are
            // available.
            Field(view, "本地模型", "llama9");
            Button(view, "测试连接").PerformClick();
            Assert.True(TestInstall.Pump(20000, () => Labels(view).Contains("本机 Ollama 中没有模型 llama9。可用模型：qwen3.5:4b")), Labels(view));
            Option(view, "启用 AI 对话", false);
            // With AI off, testing is disabled. The final check shows that testing a connection
            // never writes settings.
            Assert.False(Button(view, "测试连接").Enabled);
        });
        Assert.False(File.Exists(SettingsFile));
    }

    [Fact]
    public void A401OnANewKeyBlocksSavingUntilTheKeyChanges()
    {
        string address = Server();
        // A null key means there is no saved key, so the typed key is the only candidate.
        View(Cloud(address, null), view =>
        {
            Field(view, "API 密钥", "sk-wrong");
            Button(view, "测试连接").PerformClick();
            Assert.True(TestInstall.Pump(20000, () => Labels(view).Contains("API 密钥未通过认证（HTTP 401）")), Labels(view));
            // After a 401, saving that same key is refused and nothing is written. Changing the
            // key lifts the block.
            Button(view, "保存").PerformClick();
            Assert.Contains("此密钥未通过认证（HTTP 401）。请输入可用的 API 密钥。", Labels(view));
            Assert.False(File.Exists(SettingsFile));
            Field(view, "API 密钥", Key);
            Button(view, "保存").PerformClick();
            // Result is set only when a save succeeds; the endpoint test reads a null Result as a
            // refusal.
            Assert.Equal(Key, view.Result.ReadKey());
        });
        Assert.Equal(Key, LocalAiOptions.Load().ReadKey());
    }

    // ---- the rules the jobs rest on ----

    [Fact]
    public void SavedKeyStaysOnlyWithTheSameEndpoint()
    {
        LocalAiOptions saved = Cloud("https://models.example/v1", Key);
        // Each case opens a fresh view over the same saved options, applies its change and saves.
        // The labels and the visibility of the removal box are stashed in Tag before the form is
        // disposed.
        Func<Action<LocalAiSettingsView>, LocalAiSettingsView> edit = change =>
        {
            LocalAiSettingsView result = null;
            View(saved, view =>
            {
                change(result = view);
                Button(view, "保存").PerformClick();
                view.Tag = Labels(view) + "|" + All(view).OfType<CheckBox>().First(c => c.Text == "移除已保存的密钥").Visible;
            });
            return result;
        };
        // A trailing slash is the same endpoint: a blank key box keeps the saved key.
        Assert.Equal(Key, edit(view => Field(view, "HTTPS 地址", "https://models.example/v1/")).Result.ReadKey());
        // Another endpoint never gets it: removal is not offered and saving asks for a key.
        LocalAiSettingsView other = edit(view => Field(view, "HTTPS 地址", "https://other.example/v1"));
        // A null Result means the save was refused.
        Assert.Null(other.Result);
        Assert.Contains("请输入此 HTTPS 地址的 API 密钥，或关闭 AI 对话后保存。", (string)other.Tag);
        Assert.EndsWith("|False", (string)other.Tag);
        // 移除已保存的密钥 drops it; with AI off that saves.
        Assert.Null(edit(view => { Option(view, "启用 AI 对话", false); Option(view, "移除已保存的密钥", true); }).Result.protected_key);
        // Local mode keeps the cloud fields and key untouched.
        LocalAiOptions local = edit(view => ((ComboBox)Named(view, "连接方式")).SelectedIndex = 0).Result;
        Assert.Equal("local", local.provider);
        Assert.Equal(saved.protected_key, local.protected_key);
        Assert.Equal(saved.cloud_address, local.cloud_address);

        // These pairs fix the rule as the code has it. In the first pair, spaces and a trailing
        // slash do not matter. In the second, the /v1 address and the bare one do not match. In
        // the third, host case is significant.
        Assert.True(LocalAiOptions.SameCredentialEndpoint(" https://api.deepseek.com/ ", "https://api.deepseek.com/v1"));
        Assert.False(LocalAiOptions.SameCredentialEndpoint("https://proxy.example/v1", "https://proxy.example"));
        Assert.False(LocalAiOptions.SameCredentialEndpoint("https://models.example/v1", "https://MODELS.example/v1"));
    }

    [Fact]
    public void KeyNeverComesBackInTheAnswerAndABadKeyStartsNothing()
    {
        string address = Server();
        var client = new LocalAiClient(TestInstall.Folder);
        // Two 13000-character messages that start with the key exceed the history budget and carry
        // the key into the history.
        string big = Key + " " + new string('长', 13000);
        var history = new List<LocalAiMessage>
        {
            new LocalAiMessage { role = "user", content = big }, new LocalAiMessage { role = "assistant", content = big },
            new LocalAiMessage { role = "user", content = "短" }, new LocalAiMessage { role = "assistant", content = "好" }
        };
        // The question holds the key, and the server echoes the last user message. The answer must
        // show it masked as eight bullets.
        LocalAiReply reply = client.ChatAsync(Cloud(address, Key), "/tmp/Demo/Demo.uproject", "密钥 " + Key, history, "", null, CancellationToken.None).Result;
        // Over the history budget the oldest exchange is folded into the summary.
        Assert.Equal(2, reply.dropped);
        Assert.Contains("用户：", reply.summary);
        Assert.DoesNotContain(Key, reply.answer);
        Assert.Contains("「密钥 ••••••••」", reply.answer);

        LocalAiOptions broken = Cloud(address, Key);
        // "AAAA" cannot be unprotected. TestAsync must fail with the re-enter message without
        // starting any script process.
        broken.protected_key = "AAAA";
        // Wait wraps the failure in an AggregateException, so the real message is on
        // InnerException.
        var error = Assert.Throws<AggregateException>(() => client.TestAsync(broken, CancellationToken.None).Wait());
        Assert.Equal("请在模型设置中重新输入云端 API 密钥。", error.InnerException.Message);
        Assert.Empty(Scripts());
    }

    [Fact]
    public void AFailedTurnShowsTheErrorAndKeepsTheText()
    {
        string address = Server();
        // The server is killed so that its address refuses connections. The error must name the
        // address with /api/chat appended.
        servers[0].Kill();
        servers[0].WaitForExit();
        Local(address).Save();
        Chat("/tmp/Demo/Demo.uproject", (form, chat) =>
        {
            Send(chat, "在吗");
            Assert.True(TestInstall.Pump(20000, () => Transcript(chat).Contains("发送失败 · 无法连接模型服务（" + address + "/api/chat）")), Transcript(chat));
            Assert.Equal("在吗", Named(chat, "对话输入").Text);
        });
    }

    [Fact]
    public void NewConversationStartersAndSwitchingKeepEachSession()
    {
        Local(Server()).Save();
        Chat("/tmp/Demo/Demo.uproject", (form, chat) =>
        {
            var recent = (ListBox)Named(chat, "最近对话");
            // A starter fills the input with its question.
            Button(chat, "排查渲染失败").PerformClick();
            Assert.Equal("查看当前工程最近失败的渲染任务，按日志说明失败阶段和可能原因。", Named(chat, "对话输入").Text);
            Button(chat, "发送").PerformClick();
            Assert.True(TestInstall.Pump(20000, () => Transcript(chat).Contains("收到 2 条消息")), Transcript(chat));
            // A blank session is reused, so a second ＋ 新对话 adds nothing.
            Button(chat, "＋ 新对话").PerformClick();
            Button(chat, "＋ 新对话").PerformClick();
            Assert.Equal(new[] { "新对话", "查看当前工程最近失败的渲染任务，按日志说明失败阶段和可能原因。" }, recent.Items.Cast<object>().Select(o => o.ToString()));
            // A blank session hides the transcript; selecting the earlier one shows it again.
            Assert.False(Named(chat, "对话消息").Visible);
            recent.SelectedIndex = 1;
            Assert.True(Named(chat, "对话消息").Visible);
            Assert.Contains("收到 2 条消息", Transcript(chat));
            // Another project has its own sessions; the same path in other case is the same project.
            chat.SetProject("/tmp/Other/Other.uproject");
            Assert.Equal(new[] { "新对话" }, recent.Items.Cast<object>().Select(o => o.ToString()));
            // Sessions are keyed by project path without regard to case, so this brings back both
            // Demo sessions.
            chat.SetProject("/TMP/DEMO/DEMO.UPROJECT");
            Assert.Equal(2, recent.Items.Count);
            Assert.Contains("收到 2 条消息", Transcript(chat));
        });
    }

    [Fact]
    public void TranscriptShowsTheMarkdownSubsetAndTheToolLine()
    {
        TestInstall.Ui(() =>
        {
            using (var form = new Form())
            {
                var transcript = new AiChatTranscript();
                form.Controls.Add(transcript);
                form.Show();
                var turn = new AiChatTurn("问题", "qwen3.5:4b")
                {
                    Reply = new LocalAiReply
                    {
                        answer = "## 标题\n- 一项\n12. 第十二项\n用 `code` 和 **粗体**、__也粗__\n```\n  **原样** `不变`\n```",
                        tools = new[] { "list_jobs", "list_jobs", "job_logs", "unknown_tool" }
                    }
                };
                var waiting = new AiChatTurn("第二问", "qwen3.5:4b") { Notice = "发送失败 · 出错了" };
                // The third turn has neither reply nor notice, so it shows the waiting line. The
                // second turn shows its notice instead.
                transcript.Display(new[] { turn, waiting, new AiChatTurn("第三问", "m") }, true);
                string[] lines = transcript.Text.Split('\n');
                Assert.Contains("标题", lines);
                // List items become a marker and a tab, and ordered numbers keep their written
                // value, so 12 stays 12.
                Assert.Contains("•\t一项", lines);
                Assert.Contains("12.\t第十二项", lines);
                Assert.Contains("用 code 和 粗体、也粗", lines);
                // Text inside a fence is left untouched, leading spaces and markup included.
                Assert.Contains("  **原样** `不变`", lines);
                Assert.DoesNotContain(lines, line => line.StartsWith("```") || line.StartsWith("#"));
                // Duplicate tool names collapse to one entry, known names get labels and unknown
                // ones appear raw. The count is all four calls.
                Assert.Contains("Selvefen 工具 · 查询渲染任务、读取日志、unknown_tool（4 次）", lines);
                Assert.Contains("发送失败 · 出错了", lines);
                Assert.Equal("正在等待回复…", lines.Last(line => line.Length > 0));
            }
        });
    }
}
