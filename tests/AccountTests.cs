/*
 * Drives the account page and the account client end to end against stubs/account/server.py,
 * started per test on a loopback port, and checks the rules the client applies to saved sessions
 * and to website replies. The constructor gives each test its own temp root, points LOCALAPPDATA
 * at machine "a" and rewrites the client's two private static endpoints through reflection;
 * Dispose stops sessions, puts both endpoints and the variable back, kills the server and deletes
 * the root. Window tests run on a UI thread through TestInstall.Ui and Pump, read mailed codes
 * from the codes file the server writes, and read the server's stdout log. Calls made "on the
 * other machine" run under a second folder "b", so they use a different device key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static TestInstall;

// The account page (AccountSyncView, AccountRolesView, RenderAccountClient) against
// stubs/account/server.py on 127.0.0.1. The client turns SELVEFEN_ACCOUNT_SERVER into its two
// addresses once per process, maybe before this class runs, so the tests set those addresses to
// the stand-in's port as the variable would, and put LOCALAPPDATA (the interconnect state folder)
// in their own folder; both are put back after each test.
public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// Static, so it is chosen once and shared by every test of this class; the server script and
    /// Answer both bind this port, which is why the status test stops the server before Answer
    /// listens.
    /// </summary>
    static readonly int Port = TestInstall.FreePort();
    /// <summary>
    /// If either private field is renamed, GetField returns null and the field initializers below
    /// fail with a NullReferenceException before any test runs.
    /// </summary>
    static readonly FieldInfo Website = typeof(RenderAccountClient).GetField("websiteOrigin", BindingFlags.NonPublic | BindingFlags.Static);
    static readonly FieldInfo Login = typeof(RenderAccountClient).GetField("signInEndpoint", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// Field initializers run before the constructor body, so these hold the endpoint values in
    /// effect before this test overwrote them; Dispose writes them back.
    /// </summary>
    readonly object fixedWebsite = Website.GetValue(null), fixedLogin = Login.GetValue(null);
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so each test instance has its own codes
    /// file and machine folders.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "account-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read before State("a") changes the variable, so Dispose can restore the process's original
    /// value.
    /// </summary>
    readonly string previousState = Environment.GetEnvironmentVariable("LOCALAPPDATA");
    /// <summary>
    /// Appended from the process's output-event thread and read on the test thread, so both sides
    /// lock it.
    /// </summary>
    readonly StringBuilder serverLog = new StringBuilder();
    Process server;

    public AccountTests()
    {
        Directory.CreateDirectory(root);
        State("a");
        // Both endpoints point at the one port the server listens on, over plain http and ws,
        // which the client accepts for loopback only.
        Website.SetValue(null, new Uri("http://127.0.0.1:" + Port + "/"));
        Login.SetValue(null, new Uri("ws://127.0.0.1:" + Port + "/selvefen/account/login"));
    }

    public void Dispose()
    {
        // A session still running is stopped the way 退出账号 stops it, then the server goes.
        TestInstall.StopSessions(root);
        // The variable is process-wide, so it must be put back before the next test class reads
        // its state folder.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", previousState);
        Website.SetValue(null, fixedWebsite);
        Login.SetValue(null, fixedLogin);
        // StopServer tolerates a server already stopped, so a test that stopped it itself still
        // cleans up here.
        StopServer();
        // Files still held open leave an IOException, which is ignored so cleanup cannot fail a
        // passed test; other exceptions still surface.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>The interconnect state folder (session, device key) of one of this test's machines.</summary>
    string State(string machine)
    {
        // Setting the variable is process-wide: every later client call reads its session and
        // device key from this machine's folder until State or OnOtherMachine changes it again.
        // The returned Interconnect path is built but not created.
        string folder = Directory.CreateDirectory(Path.Combine(root, machine)).FullName;
        Environment.SetEnvironmentVariable("LOCALAPPDATA", folder);
        return Path.Combine(folder, "SelvefenRender", "Interconnect");
    }

    /// <summary>
    /// Written by the server through its --codes option; Code reads the newest matching line from
    /// it.
    /// </summary>
    string Codes { get { return Path.Combine(root, "codes.txt"); } }

    // Codes may be resent at once except where the 429 rule is under test.
    void StartServer(string options = "--resend-after 0")
    {
        // python3 -B skips writing bytecode files into the repository; both paths are quoted
        // because the temp root or repo path may contain spaces.
        server = Process.Start(new ProcessStartInfo("python3", "-B " + Selvefen.Win.Quote(Path.Combine(TestInstall.RepoRoot(), "stubs", "account", "server.py"))
            + " --port " + Port + " --codes " + Selvefen.Win.Quote(Codes) + " " + options)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 });
        // Set by the first stdout line the server prints, which is checked below to be its
        // listening line.
        var listening = new ManualResetEventSlim();
        // Stderr is read and discarded so its pipe keeps draining and the server never blocks
        // writing to it.
        server.ErrorDataReceived += delegate { };
        server.OutputDataReceived += (sender, line) => { lock (serverLog) serverLog.AppendLine(line.Data); listening.Set(); };
        server.BeginErrorReadLine();
        server.BeginOutputReadLine();
        // "account stand-in on http://127.0.0.1:PORT …" is printed once the port is bound.
        Assert.True(listening.Wait(10000) && ServerLog.StartsWith("account stand-in on"), ServerLog);
    }

    void StopServer()
    {
        if (server == null) return;
        // Kill throws InvalidOperationException when the process has already exited; that case
        // just falls through to Dispose.
        try { server.Kill(); server.WaitForExit(); } catch (InvalidOperationException) { }
        server.Dispose();
        // Clearing the field lets StopServer be called again from Dispose with no effect.
        server = null;
    }

    string ServerLog { get { lock (serverLog) return serverLog.ToString(); } }

    /// <summary>The last code the stand-in "emailed" to the address for that purpose.</summary>
    string Code(string email, string purpose)
    {
        string line = File.Exists(Codes) ? File.ReadAllLines(Codes).LastOrDefault(l => l.Contains("\t" + email + "\t" + purpose + "\t")) : null;
        Assert.NotNull(line);
        return line.Split('\t')[3];
    }

    /// <summary>
    /// GetResult rethrows the task's own exception rather than an AggregateException, so assertions
    /// see the client's message.
    /// </summary>
    static T Wait<T>(System.Threading.Tasks.Task<T> task) { return task.GetAwaiter().GetResult(); }

    /// <summary>Runs a call as the account's other machine, with that machine's own device key.</summary>
    T OnOtherMachine<T>(Func<System.Threading.Tasks.Task<T>> call)
    {
        // The current folder is kept so it can be restored after the call, which is awaited
        // completely under machine "b" before the finally runs.
        string own = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        State("b");
        try { return Wait(call()); }
        finally { Environment.SetEnvironmentVariable("LOCALAPPDATA", own); }
    }

    /// <summary>Registers the address by signing the other machine in through the client itself.</summary>
    RenderAccountState OtherMachine(string email)
    {
        // The code is requested under the current machine; only the sign-in runs as "b", so "b"
        // becomes the account's first registered device.
        RenderAccountClient.SendCode(email).GetAwaiter().GetResult();
        return OnOtherMachine(() => RenderAccountClient.SignIn(email, Code(email, "sign-in")));
    }

    // ---- the window: the account page in a window with a panel host, on a UI thread ----

    static string Message(AccountSyncView view) { return Named(view, "登录状态").Text; }
    /// <summary>
    /// Null while no InterconnectView is present; the tests use that as the signed-out state.
    /// </summary>
    static InterconnectView Connection(AccountSyncView view) { return All(view).OfType<InterconnectView>().FirstOrDefault(); }

    /// <summary>The account view on the connection page of a window, as MonitorWindow.PopulateConnectionPage adds it.</summary>
    static void Page(Action<Form, AccountSyncView> body)
    {
        TestInstall.Ui(() =>
        {
            // Built with null arguments, as the tests need no job or other owner here.
            var view = new AccountSyncView(null, null);
            Form form = TestInstall.Host(view);
            // Tests start only once 登录 is enabled; up to 5 s are pumped for that.
            Assert.True(TestInstall.Pump(5000, () => Button(view, "登录").Enabled));
            body(form, view);
        });
    }

    /// <summary>
    /// The default is the sign-in confirmation; the reset flow passes its own text instead.
    /// </summary>
    void SendCode(AccountSyncView view, string email, string sent = "验证码已发送，请查看邮箱。")
    {
        Named(view, "邮箱").Text = email;
        Button(view, "获取验证码").PerformClick();
        Assert.True(TestInstall.Pump(15000, () => Message(view) == sent), Message(view));
    }

    void SignIn(AccountSyncView view, string email)
    {
        SendCode(view, email);
        Named(view, "验证码").Text = Code(email, "sign-in");
        Button(view, "登录").PerformClick();
        // Success is judged by the InterconnectView appearing; on timeout the status label's text
        // is the failure message.
        Assert.True(TestInstall.Pump(15000, () => Connection(view) != null), Message(view));
    }

    /// <summary>The profile the account connection started the interconnect with (resume.bin).</summary>
    static Dictionary<string, object> StartedProfile(AccountSyncView view)
    {
        Dictionary<string, object> profile = null;
        // Waits for both the saved profile in resume.bin and a running interconnect, since a
        // written profile alone does not mean the session started.
        Assert.True(TestInstall.Pump(15000, () => (profile = InterconnectResume.Load()) != null && InterconnectResume.Running), Labels(view));
        return profile;
    }

    static void SignOut(AccountSyncView view)
    {
        // PerformClick does nothing on a disabled button, so the test waits for 退出账号 to become
        // enabled first.
        Assert.True(TestInstall.Pump(15000, () => Button(view, "退出账号").Enabled));
        Button(view, "退出账号").PerformClick();
        Assert.True(TestInstall.Pump(15000, () => Connection(view) == null && Message(view) == "已退出账号。"), Labels(view));
    }

    // ---- the jobs ----

    [Fact]
    public void SendCodeEmailsASignInCodeAndAPasswordResetCode()
    {
        StartServer();
        OtherMachine("known@example.com");
        Page((form, view) =>
        {
            SendCode(view, "send@example.com");
            // A sign-in code is exactly eight digits.
            Assert.Matches(@"\A[0-9]{8}\z", Code("send@example.com", "sign-in"));
            Button(view, "忘记密码").PerformClick();
            // The reset message is the same whether or not the address has an account.
            SendCode(view, "nobody@example.com", "若该邮箱已注册，重置验证码将发送到该邮箱。");
            SendCode(view, "known@example.com", "若该邮箱已注册，重置验证码将发送到该邮箱。");
            Assert.Matches(@"\A[0-9]{8}\z", Code("known@example.com", "forget-password"));
            // No line at all is written for an address without an account, though the page shows
            // the same message for it.
            Assert.DoesNotContain("nobody@example.com", File.ReadAllText(Codes));
        });
    }

    [Fact]
    public void SignInStartsTheAccountConnectionAndSignOutForgetsIt()
    {
        StartServer();
        // The saved session file of machine "a", checked below to be deleted by sign-out.
        string state = Path.Combine(State("a"), "account-session.bin");
        Page((form, view) =>
        {
            SignIn(view, "sign@example.com");
            Assert.True(view.SignedIn);
            Assert.Contains("自动同步 · 主调度", Labels(view));
            // The first machine of an account schedules; the interconnect gets the account's relay and token.
            var profile = StartedProfile(view);
            RenderAccountSession saved = RenderAccountClient.Restore();
            Assert.Equal("sign@example.com", saved.Username);
            Assert.Equal("compose", profile["role"]);
            Assert.Equal(RenderAccountClient.RelayEndpoint, profile["endpoint"]);
            Assert.Equal(saved.Token, profile["token"]);
            Assert.Equal(saved.Group, profile["account_group"]);
            // A newly created account's profile starts at revision 0.
            Assert.Equal(0, Convert.ToInt32(profile["account_revision"]));
            SignOut(view);
            // Sign-out deletes the saved session, so a later start does not restore it.
            Assert.False(File.Exists(state));
            Assert.True(TestInstall.Pump(15000, () => !InterconnectResume.Running));
        });
    }

    [Fact]
    public void RestoreOpensTheRememberedSessionAtStart()
    {
        StartServer();
        RenderAccountClient.SendCode("back@example.com").GetAwaiter().GetResult();
        // Signs in and saves the session through the client alone, with no window, so the window
        // below finds it at start.
        RenderAccountClient.Remember(Wait(RenderAccountClient.SignIn("back@example.com", Code("back@example.com", "sign-in"))).Session);
        // A new start of the window: 互联 › 连接设备 takes the account view, which restores the sign-in.
        Window(null, window =>
        {
            // Clicks the first visible button with each text in turn: the 互联 page first, then its
            // 连接设备 tab.
            foreach (string page in new[] { "互联", "连接设备" }) All(window).OfType<Button>().First(b => b.Text == page && b.Visible).PerformClick();
            AccountSyncView view = null;
            Assert.True(TestInstall.Pump(10000, () => (view = All(window).OfType<AccountSyncView>().FirstOrDefault()) != null && Connection(view) != null && view.SignedIn), Labels(window));
            Assert.Equal("back@example.com", Named(view, "邮箱").Text);
            Assert.Equal("compose", StartedProfile(view)["role"]);
            SignOut(view);
        });
    }

    [Fact]
    public void RolesListTheDevicesAndEachChangeIsSentAsMakePrimary()
    {
        StartServer();
        // The other machine signs in first, so it holds the account's compose role and this
        // machine joins second.
        RenderAccountState other = OtherMachine("roles@example.com");
        Page((form, view) =>
        {
            SignIn(view, "roles@example.com");
            // The second device of an account starts as a render machine.
            Assert.Equal("render", StartedProfile(view)["role"]);
            view.RequestRoles(null);
            AccountRolesView roles = null;
            Assert.True(TestInstall.Pump(10000, () => (roles = All(form).OfType<AccountRolesView>().FirstOrDefault()) != null
                && ((ListView)Named(roles, "已登记设备")).Items.Count == 2));
            var list = (ListView)Named(roles, "已登记设备");
            // Looks rows up by the role column (second subitem) on each call, since the roles move
            // between rows as changes are applied.
            Func<string, ListViewItem> row = role => list.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == role);
            Assert.EndsWith("（本机）", row("子计算").Text);
            Assert.DoesNotContain("（本机）", row("主调度").Text);
            // 设为主调度: this machine takes over at once.
            row("子计算").Selected = true;
            Button(roles, "设为主调度").PerformClick();
            // Making this machine primary is one change; its row now carries the 主调度 role and the
            // （本机） mark.
            Assert.True(TestInstall.Pump(20000, () => row("主调度").Text.EndsWith("（本机）")), Named(roles, "角色分配状态").Text);
            // 设为子计算 takes two steps: the machine to demote, then its successor and 确认分配.
            row("主调度").Selected = true;
            Button(roles, "设为子计算").PerformClick();
            row("子计算").Selected = true;
            Button(roles, "确认分配").PerformClick();
            Assert.True(TestInstall.Pump(20000, () => row("子计算").Text.EndsWith("（本机）")), Named(roles, "角色分配状态").Text);
            Assert.StartsWith("已将 ", Named(roles, "角色分配状态").Text);
            // Both the promotion and the two-step demotion reach the server as one make-primary
            // request each, giving exactly two log lines.
            Assert.Equal(2, ServerLog.Split('\n').Count(l => l.Contains("primary of roles@example.com is now")));
            // After the demotion the interconnect is restarted on this machine with the render
            // role.
            Assert.True(TestInstall.Pump(20000, () => InterconnectResume.Running && InterconnectResume.Load()["role"] as string == "render"));
            roles.Finish(DialogResult.Cancel);
            // A change made on the other machine reaches this one through the 2.3 s role poll.
            string self = RenderAccountClient.Restore().DeviceId;
            OnOtherMachine(() => RenderAccountClient.Devices(other.Session, self));
            Assert.True(TestInstall.Pump(20000, () => Labels(view).Contains("自动同步 · 主调度")), Labels(view));
            var profile = StartedProfile(view);
            Assert.Equal("compose", profile["role"]);
            // Counting the two changes made in the dialog and this third one, the account_revision
            // is expected to be 3.
            Assert.Equal(3, Convert.ToInt32(profile["account_revision"]));
            SignOut(view);
        });
    }

    [Fact]
    public void ResetPasswordChecksTheNewPasswordThenResetsItWithTheCode()
    {
        StartServer();
        OtherMachine("pw@example.com");
        Page((form, view) =>
        {
            Button(view, "忘记密码").PerformClick();
            SendCode(view, "pw@example.com", "若该邮箱已注册，重置验证码将发送到该邮箱。");
            Named(view, "验证码").Text = Code("pw@example.com", "forget-password");
            // Eleven characters is one under the 12-character minimum named in the message below.
            Named(view, "新密码").Text = new string('x', 11);
            Named(view, "确认密码").Text = new string('x', 11);
            Button(view, "重置密码").PerformClick();
            Assert.Equal("请输入 12 至 128 个字符的新密码。", Message(view));
            Named(view, "新密码").Text = "correct horse battery";
            // Differs from the new password only in the case of its last letter, which counts as a
            // mismatch.
            Named(view, "确认密码").Text = "correct horse batterY";
            Button(view, "重置密码").PerformClick();
            Assert.Equal("两次输入的密码不一致。", Message(view));
            Named(view, "确认密码").Text = "correct horse battery";
            Button(view, "重置密码").PerformClick();
            // The reset changes only the website password; the page then asks for a new emailed
            // code instead of signing in.
            Assert.True(TestInstall.Pump(15000, () => Message(view) == "官网密码已更新。请获取邮箱验证码登录软件。"), Message(view));
            Assert.Contains("password reset: pw@example.com", ServerLog);
            Assert.Equal("登录", Button(view, "登录").Text);
            // The reset leaves the page signed out, with 登录 as the button text.
            Assert.False(view.SignedIn);
        });
    }

    [Fact]
    public void AnExpiredSessionReturnsToSignInAndIsForgotten()
    {
        // Sessions on the server expire after 5 s here, so the page's own checks find the expiry
        // within the 20 s wait below.
        StartServer("--session-ttl 5");
        Page((form, view) =>
        {
            SignIn(view, "late@example.com");
            StartedProfile(view);
            Assert.True(TestInstall.Pump(20000, () => Connection(view) == null), Labels(view));
            Assert.Equal("邮箱登录已过期，请重新获取验证码。", Message(view));
            // The expired session is also removed from storage, so Restore has nothing to return.
            Assert.Null(RenderAccountClient.Restore());
            Assert.True(TestInstall.Pump(15000, () => !InterconnectResume.Running));
        });
    }

    // ---- the rules they rest on ----

    [Fact]
    public void SavedSessionsMustPassTheTokenGroupRoleAndExpiryRules()
    {
        // A well-formed group name, "account_" plus 24 lowercase letters, and a 32-character
        // device id.
        string group = "account_" + new string('a', 24), device = new string('b', 32);
        long later = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
        // Saves the session with Remember and reports whether Restore accepts it; only the
        // arguments differ between cases.
        Func<string, string, string, long, long, string, bool> restored = (token, groupName, role, revision, expires, id) =>
        {
            RenderAccountClient.Remember(new RenderAccountSession { Username = "u@example.com", Device = "pc", DeviceId = id,
                Role = role, Revision = revision, Group = groupName, Token = token, Expires = expires });
            return RenderAccountClient.Restore() != null;
        };
        string short71 = new string('A', 71), long88 = new string('-', 88);
        // A 71-character token with no group prefix, revision 0 and no device id is accepted for a
        // render machine.
        Assert.True(restored(short71, group, "render", 0, later, null));
        // A token of the group name, a dot and 88 characters is accepted for compose when a device
        // id and a revision are present.
        Assert.True(restored(group + "." + long88, group, "compose", 4, later, device));
        // An 88-character token needs the device id and a revision.
        Assert.False(restored(long88, group, "compose", 0, later, null));
        Assert.False(restored(long88, group, "compose", -1, later, device));
        // 72 characters is one over the accepted 71.
        Assert.False(restored(new string('A', 72), group, "render", 0, later, null));
        // Seventy 'A' and a trailing '=' make 71 characters, the accepted length, so the '=' alone
        // is refused.
        Assert.False(restored(short71.Substring(1) + "=", group, "render", 0, later, null));
        // The token carries another group's prefix than the session's group.
        Assert.False(restored("account_" + new string('c', 24) + "." + short71, group, "render", 0, later, null));
        // The group name differs from the accepted one only by its uppercase letters.
        Assert.False(restored(short71, "account_" + new string('A', 24), "render", 0, later, null));
        Assert.False(restored(short71, group, "admin", 0, later, null));
        // An expiry of the current second is refused; it must lie in the future.
        Assert.False(restored(short71, group, "render", 0, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), null));
    }

    [Fact]
    public void AnUnreadableSavedSessionIsReportedOnTheSignInForm()
    {
        string saved = Path.Combine(State("a"), "account-session.bin");
        // The state folder does not exist yet for this machine, and both cases below write
        // straight into it.
        Directory.CreateDirectory(Path.GetDirectoryName(saved));
        // Too large to read, then JSON of another type, protected as the program saves it.
        var cases = new Dictionary<Action, string>
        {
            { () => File.WriteAllBytes(saved, new byte[30001]), "保存的互联设置过大。" },
            { () => InterconnectResume.WriteProtected(saved, new[] { 1 }), "本机的登录状态已失效。请重新登录。" },
        };
        // Each case writes its bad file and then opens a fresh page, whose start-up reads the
        // saved session and shows the error.
        foreach (var pair in cases)
        {
            pair.Key();
            Page((form, view) =>
            {
                Assert.Equal(pair.Value, Message(view));
                Assert.False(view.SignedIn);
            });
        }
    }

    [Fact]
    public void WebsiteStatusesAndPlainNonLoopbackAddressesGiveTheirMessages()
    {
        // Without --resend-after 0 the server keeps its default resend interval, so the second
        // send below is refused.
        StartServer("");
        RenderAccountClient.SendCode("busy@example.com").GetAwaiter().GetResult();
        Assert.Equal("请求过于频繁，请稍后再试。", Refused(() => RenderAccountClient.SendCode("busy@example.com")));
        // No code 00000000 was ever issued, so the server rejects it as invalid or expired.
        Assert.Equal("验证码无效或已过期，请重新获取。", Refused(() => RenderAccountClient.SignIn("busy@example.com", "00000000")));
        // The port must be free before Answer binds it.
        StopServer();
        // The endpoints still point at Port, so the reset request gets 503 and the sign-in after
        // it gets 200.
        TcpListener website = Answer("503 Service Unavailable", "200 OK");
        try
        {
            Assert.Equal("邮箱验证码服务暂不可用，请稍后再试。", Refused(() => RenderAccountClient.SendPasswordResetCode("busy@example.com")));
            // A sign-in answered without the session cookie.
            Assert.Equal("官网未返回有效的邮箱会话。", Refused(() => RenderAccountClient.SignIn("busy@example.com", "12345678")));
        }
        finally { website.Stop(); }
        // Plain http and ws are allowed for loopback only.
        Website.SetValue(null, new Uri("http://selvefen.example/"));
        // With a non-loopback host, plain http and ws are both refused by the client.
        Login.SetValue(null, new Uri("ws://selvefen.example/selvefen/account/login"));
        Assert.Equal("邮箱登录需要安全连接。", Refused(() => RenderAccountClient.SendCode("busy@example.com")));
        // The account-service call gives its own message, separate from the email-login one.
        Assert.Equal("账号服务需要安全连接。", Refused(() => RenderAccountClient.Devices(new RenderAccountSession { Username = "busy@example.com" })));
    }

    static string Refused(Func<System.Threading.Tasks.Task> call)
    {
        // Record.Exception returns null when nothing is thrown, which the next assertion catches;
        // GetResult keeps the message the client's own exception.
        Exception error = Record.Exception(() => call().GetAwaiter().GetResult());
        Assert.NotNull(error);
        return error.Message;
    }

    /// <summary>A website on the server's port answering each request with the next status and no body.</summary>
    static TcpListener Answer(params string[] statuses)
    {
        var listener = new TcpListener(IPAddress.Loopback, Port);
        // Allows binding the port the just-killed server left in TIME_WAIT.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        // A background thread, so a listener still waiting never keeps the test process alive.
        new Thread(() =>
        {
            try
            {
                // One connection per status, in order; after the last one the thread ends, though
                // the listener keeps the port until Stop.
                foreach (string status in statuses)
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        int length = 0;
                        // Reads header lines until the empty line that ends them.
                        for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15));
                        // The body is read and discarded so the client's request is consumed
                        // before the answer.
                        reader.Read(new char[length], 0, length);
                        // The answer has no body and no cookie, which is what the sign-in case
                        // checks.
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(answer, 0, answer.Length);
                    }
            }
            catch (Exception e) when (e is SocketException || e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
        }) { IsBackground = true }.Start();
        // The caller stops the listener, which makes a pending AcceptTcpClient throw and ends the
        // thread through the catch.
        return listener;
    }
}
