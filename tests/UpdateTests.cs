/*
 * Builds a local update feed once per test class and drives the update code against it. The
 * fixture runs make-feed to produce a signed release, derives three variant feeds from it
 * (re-signed with a minimum desktop version, the same change under the old signature, and altered
 * asset bytes), and serves them over loopback HTTP with python's http.server. Before each test,
 * UpdateTests uses reflection to point the view's static download folder and settings path at its
 * own temp folder, and puts them back in Dispose. The view runs on its own UI thread, and tests
 * pump until its status text or buttons change. Code that reads the official address runs in a
 * child AppDomain, and values pass in and out through SetData and GetData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;
using static TestInstall;

// The feed as the README serves it (make-feed's folder, python3 -m http.server on 127.0.0.1) under
// /good, beside /required (re-signed with a minimumDesktopVersion), /tampered (that change under the
// old signature) and /badhash (the assets' bytes changed under the signed manifest).
public sealed class UpdateFeed : IDisposable
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits with no hyphens, so each fixture instance gets a
    /// folder of its own, which Dispose deletes recursively.
    /// </summary>
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "updates-" + Guid.NewGuid().ToString("N"));
    internal readonly string Address;
    readonly Process server;
    /// <summary>
    /// Folder("") is Root/feed itself, the directory the server serves, so a feed name becomes the
    /// first URL segment, as in Address + "good/release.json".
    /// </summary>
    internal string Folder(string feed) { return Path.Combine(Root, "feed", feed); }
    /// <summary>
    /// Single throws unless exactly one zip lies anywhere under the feed, so a feed with none or
    /// several fails at this call.
    /// </summary>
    internal string Zip(string feed) { return Directory.GetFiles(Folder(feed), "*.zip", SearchOption.AllDirectories).Single(); }

    public UpdateFeed()
    {
        string good = Folder("good"), stubs = Path.Combine(TestInstall.RepoRoot(), "stubs");
        // A nonzero exit fails the fixture, with stdout and stderr joined as the message.
        TestInstall.Result made = TestInstall.Run("python3", new[] { Path.Combine(stubs, "updates", "make-feed"), good, "--engine", Path.Combine(stubs, "ue") });
        Assert.True(made.ExitCode == 0, made.Output + made.Error);
        byte[] envelope = File.ReadAllBytes(Path.Combine(good, "release.json"));
        // release.json is an envelope whose payload member is base64 of the signed JSON text;
        // decoding it gives back the exact text that was signed.
        string payload = Encoding.UTF8.GetString(Convert.FromBase64String(Field(envelope, "payload")));
        // Substring(1) drops the payload's opening brace so the new member is spliced in first;
        // {"a":1} becomes {"minimumDesktopVersion":"1.0.1","a":1}. This relies on the payload
        // starting with '{'.
        string required = "{\"minimumDesktopVersion\":\"1.0.1\"," + payload.Substring(1);
        Feed("required", required, Sign(required));
        // The changed text kept under the good signature must fail verification; badhash instead
        // keeps the signed payload and changes the assets.
        Feed("tampered", required, Field(envelope, "signature"));
        Feed("badhash", payload, Field(envelope, "signature"));
        // Only the copied files under badhash/releases are altered, so the good feed stays intact.
        // XOR with 0xFF flips every bit of the middle byte and keeps the length; for a 10-byte
        // file, index 5 changes.
        foreach (string asset in Directory.GetFiles(Path.Combine(Folder("badhash"), "releases"), "*", SearchOption.AllDirectories))
        {
            byte[] bytes = File.ReadAllBytes(asset);
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(asset, bytes);
        }
        int port = TestInstall.FreePort();
        server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + Folder(""))
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
        // Stderr, where the server logs, is drained in the background so a full pipe cannot stall
        // the server.
        server.BeginErrorReadLine();
        Address = "http://127.0.0.1:" + port + "/";
        // Polls the port every 100 ms until the server accepts a connection. Attempts 0 to 100
        // sleep, and a failure after that rethrows, so the wait is about 10 seconds. The break
        // leaves the loop after the client is disposed.
        for (int attempt = 0; ; attempt++)
            try { using (var client = new TcpClient("127.0.0.1", port)) break; }
            catch (SocketException) { if (attempt > 100) throw; Thread.Sleep(100); }
    }

    /// <summary>
    /// A name missing from the envelope throws KeyNotFoundException from the indexer.
    /// </summary>
    static string Field(byte[] envelope, string name) { return JobFiles.Parse<Dictionary<string, string>>(Encoding.UTF8.GetString(envelope))[name]; }

    /// <summary>
    /// Copies every file of the good feed, keeping its relative path, then overwrites release.json
    /// with the given payload and signature. File.Copy does not overwrite, so each name can be used
    /// only once per fixture.
    /// </summary>
    void Feed(string name, string payload, string signature)
    {
        string from = Folder("good"), to = Folder(name);
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // from has no trailing separator, so the substring keeps the leading one:
            // ".../good/releases/x.zip" becomes to + "/releases/x.zip".
            string copy = to + file.Substring(from.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        // Built by concatenation; base64 text holds no quotes or backslashes, so it needs no JSON
        // escaping.
        File.WriteAllText(Path.Combine(to, "release.json"), "{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) +
            "\",\"signature\":\"" + signature + "\"}");
    }

    // As make-feed signs, with the test-only private key.
    static string Sign(string payload)
    {
        // Loads the private key from the XML file and signs the UTF-8 bytes of the exact payload
        // text with SHA-256 and PKCS#1 v1.5 padding. Any edit to the text therefore needs a fresh
        // signature.
        using (RSA key = RSA.Create())
        {
            key.FromXmlString(XDocument.Load(Path.Combine(TestInstall.RepoRoot(), "stubs", "updates", "update-signing-key.xml")).Root.ToString());
            return Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; that is
        // ignored so disposal goes on to delete the files. An IOException from a file still held
        // open is ignored too.
        try { server.Kill(); server.WaitForExit(); } catch (InvalidOperationException) { }
        server.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

// 更新, the background push and 插件更新, through the view, the push and the updater the window uses.
public sealed class UpdateTests : IClassFixture<UpdateFeed>, IDisposable
{
    readonly UpdateFeed feed;
    readonly string root = Path.Combine(Path.GetTempPath(), "updatetests-" + Guid.NewGuid().ToString("N"));
    // The view's Updates folder and settings.json, fixed from LocalApplicationData once per process.
    static readonly FieldInfo Downloads = typeof(OnlineUpdateView).GetField("UpdateDirectory", BindingFlags.NonPublic | BindingFlags.Static);
    static readonly FieldInfo Settings = typeof(OnlineUpdateView).GetField("SettingsPath", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// Field initializers run before the constructor body, so these capture the values in place
    /// before this test redirects them.
    /// </summary>
    readonly object userDownloads = Downloads.GetValue(null), userSettings = Settings.GetValue(null);

    public UpdateTests(UpdateFeed feed)
    {
        this.feed = feed;
        Directory.CreateDirectory(root);
        // Downloads and the saved address go to this test's folder.
        Downloads.SetValue(null, Path.Combine(root, "Updates"));
        // settings.json lies inside the redirected Updates folder, which is where
        // ManualCheckVerifiesTheFeedAndShowsBothVersions reads it.
        Settings.SetValue(null, Path.Combine(root, "Updates", "settings.json"));
    }

    public void Dispose()
    {
        Downloads.SetValue(null, userDownloads);
        Settings.SetValue(null, userSettings);
        // Editors a test started carry this test's folder in their command line.
        TestInstall.Kill(root);
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public void ManualCheckVerifiesTheFeedAndShowsBothVersions()
    {
        string project = TestInstall.DemoProject(Path.Combine(root, "check"));
        // The address names only the feed directory; the view must reach the verified status
        // within 30 seconds.
        View(() => new OnlineUpdateView(project), feed.Address + "good", view =>
        {
            Assert.True(TestInstall.Pump(30000, () => Status(view).StartsWith("发布清单签名已通过校验")), Status(view));
            // Label finds the one label that starts with the prefix, so Equal then checks the full
            // text, including the part after the prefix.
            Assert.Equal("当前 v1.0.0   发布 v1.0.1   可选更新", Label(view, "当前 v1.0.0   发布 v1.0.1   "));
            Assert.StartsWith("当前 v1.0.0   发布 v1.0.1" + Environment.NewLine + "工程 UE 5.3.2 · 发布适用 UE 5.3", Label(view, "当前 v1.0.0   发布 v1.0.1" + Environment.NewLine));
            Assert.True(Button(view, "下载并打开安装向导").Enabled && Button(view, "下载并更新插件").Enabled);
        });
        // The directory address is saved as the manifest's, before the request.
        Assert.Contains("\"address\":\"" + feed.Address + "good/release.json\"", File.ReadAllText(Path.Combine(OnlineUpdateView.UpdateDirectory, "settings.json")));
    }

    [Fact]
    public void DesktopDownloadIsVerifiedAndStartsTheInstaller()
    {
        // With a null project, only the desktop update path is exercised.
        View(() => new OnlineUpdateView(null), feed.Address + "good/release.json", view =>
        {
            Assert.True(TestInstall.Pump(30000, () => Button(view, "下载并打开安装向导").Enabled), Status(view));
            Button(view, "下载并打开安装向导").PerformClick();
            Assert.True(TestInstall.Pump(60000, () => Status(view).StartsWith("安装向导已打开")), Status(view));
        });
        // The installer stand-in records its arguments in the download folder it was started in.
        string record = null;
        // Polls the download subfolders for up to 30 seconds until one holds installer-args.txt
        // ending in a newline, which means the file is fully written. The assignment inside the
        // lambda keeps that path for the reads that follow.
        Assert.True(SpinWait.SpinUntil(() => (record = Directory.GetDirectories(OnlineUpdateView.UpdateDirectory)
            .Select(folder => Path.Combine(folder, "installer-args.txt")).FirstOrDefault(File.Exists)) != null && File.ReadAllText(record).EndsWith("\n"), 30000));
        // The record is tab-separated: index 1 is the version, index 2 the setup file beside the
        // record, and index 3 the switch. Index 0 is not checked.
        string[] fields = File.ReadAllText(record).TrimEnd().Split('\t');
        Assert.Equal("1.0.1", fields[1]);
        Assert.Equal(Path.Combine(Path.GetDirectoryName(record), "PriveTor-1.0.1-x64-setup.exe"), fields[2]);
        Assert.Equal("/SELVEFEN_UPDATE", fields[3]);
    }

    [Fact]
    public void PluginDownloadIsAppliedToTheProject()
    {
        string project = TestInstall.DemoProject(Path.Combine(root, "online"));
        View(() => new OnlineUpdateView(project), feed.Address + "good", view =>
        {
            // SingleOrDefault returns null until the plug-in button exists, so it is checked for
            // null before Enabled.
            Assert.True(TestInstall.Pump(30000, () => Button(view, "下载并更新插件") != null && Button(view, "下载并更新插件").Enabled), Status(view));
            Button(view, "下载并更新插件").PerformClick();
            Assert.True(TestInstall.Pump(60000, () => view.CompletedPluginUpdate != null), Status(view));
            PluginUpdater.InstalledUpdate installed = view.CompletedPluginUpdate;
            Assert.Equal("v1.0.1", installed.Version);
            Assert.Equal("1.0.1", VersionName(installed.Directory));
            // The replaced folder is kept as the undo copy, and the journal is gone.
            Assert.Equal("1.0.0", VersionName(installed.Backup));
            Assert.False(PluginUpdater.HasPendingUpdate(project));
        });
    }

    [Fact]
    public void PackagedPluginUpdatesAnOlderProjectPlugin()
    {
        string project = OlderProject("packaged");
        // Before Apply, the project reports the packaged version as its update target.
        Assert.Equal("v1.0.0", ProjectStatus.Inspect(project, false).Update.Target);
        PluginUpdater.InstalledUpdate installed = PluginUpdater.Apply(project);
        Assert.Equal("v1.0.0", installed.Version);
        Assert.Equal(File.ReadAllText(Path.Combine(TestInstall.RepoRoot(), "PriveTor", "Resources", "Selvefen.PackagedPlugin.uplugin")),
            File.ReadAllText(Path.Combine(installed.Directory, "SelvefenCamera360Render.uplugin")));
        Assert.Equal("0.9.0", VersionName(installed.Backup));
        // The task page's link goes away: nothing more to install.
        Assert.Null(ProjectStatus.Inspect(project, false).Update);
        // A second Apply returns null because nothing is left to install.
        Assert.Null(PluginUpdater.Apply(project));
    }

    [Fact]
    public void PushRestoresTheCacheThenChecksWhenDue()
    {
        string cache = Path.Combine(root, "push");
        Directory.CreateDirectory(cache);
        // The cache starts with the good envelope, so Restore alone reports an optional update,
        // and the check against the required feed then adds "required".
        File.Copy(Path.Combine(feed.Folder("good"), "release.json"), Path.Combine(cache, "official-release.json"));
        object[] seen = WithAddress(feed.Address + "required/release.json", cache, Push, "restored", "checked");
        Assert.Equal(new object[] { "1.0.1 update", "1.0.1 update required" }, seen);
        // The checked envelope replaced the cache, which the next start restores.
        Assert.Equal(File.ReadAllBytes(Path.Combine(feed.Folder("required"), "release.json")), File.ReadAllBytes(Path.Combine(cache, "official-release.json")));
        // No .tmp file may be left behind after the cache is replaced.
        Assert.Empty(Directory.GetFiles(cache, "*.tmp"));
    }

    [Fact]
    public void OnlyAnAddressOnThisMachineReplacesTheBuiltInOne()
    {
        // Anything else, even a value that is no address at all, leaves the built-in address.
        foreach (string address in new[] { "not a url", "https://updates.example/release.json", "/tmp/release.json" })
            Assert.Equal("https://downloads.example/render360/updates/release.json", WithAddress(address, null, ReadAddress, "address")[0]);
    }

    /// <summary>
    /// Runs inside the child domain; the string result crosses back through SetData.
    /// </summary>
    static void ReadAddress() { AppDomain.CurrentDomain.SetData("address", DesktopUpdatePush.OfficialAddress.AbsoluteUri); }

    /// <summary>
    /// The official address is read once per AppDomain, so what reads it runs in one of its own
    /// with SELVEFEN_UPDATE_ADDRESS set; input goes in as "input", the named results come back.
    /// </summary>
    static object[] WithAddress(string address, object input, CrossAppDomainDelegate body, params string[] results)
    {
        // The environment variable is process-wide, so the child domain sees it. The finally block
        // restores the saved value even when the body throws, and a saved null removes the
        // variable again.
        string saved = Environment.GetEnvironmentVariable("SELVEFEN_UPDATE_ADDRESS");
        Environment.SetEnvironmentVariable("SELVEFEN_UPDATE_ADDRESS", address);
        // Sharing the base directory lets the child domain load the same test and product
        // assemblies.
        AppDomain domain = AppDomain.CreateDomain("update", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
        try
        {
            domain.SetData("input", input);
            domain.DoCallBack(body);
            // Returns values in the order of the names given; a name that was never set comes back
            // as null.
            return results.Select(domain.GetData).ToArray();
        }
        finally
        {
            // Unloading discards the child domain's static state, so the next call reads the
            // address fresh.
            AppDomain.Unload(domain);
            Environment.SetEnvironmentVariable("SELVEFEN_UPDATE_ADDRESS", saved);
        }
    }

    static void Push()
    {
        AppDomain domain = AppDomain.CurrentDomain;
        using (var push = new DesktopUpdatePush((string)domain.GetData("input")))
        {
            // Formats the state, for example "1.0.1 update required", or null when no release is
            // loaded.
            Func<string> state = () => push.Release == null ? null : push.Release.Desktop.Version + (push.HasUpdate ? " update" : "") + (push.Required ? " required" : "");
            // Restore runs before CheckIfDue, so "restored" reflects the cache alone.
            push.Restore().Wait();
            domain.SetData("restored", state());
            push.CheckIfDue().Wait();
            domain.SetData("checked", state());
        }
    }

    [Fact]
    public void ChangedManifestFailsItsSignatureOnlineAndFromTheCache()
    {
        // Wait wraps the task's exception in AggregateException. The same manifest is refused both
        // online and when read from a cached file.
        var error = Assert.Throws<AggregateException>(() => OnlineUpdateFeed.CheckAsync(new Uri(feed.Address + "tampered/release.json"), CancellationToken.None).Wait());
        Assert.Equal("在线更新清单签名验证失败。", error.InnerException.Message);
        Assert.Equal("在线更新清单签名验证失败。", Assert.Throws<InvalidDataException>(() =>
            OnlineUpdateFeed.ReadCachedRelease(Path.Combine(feed.Folder("tampered"), "release.json"))).Message);
    }

    [Fact]
    public void WrongHashIsRefusedAndLeavesNothing()
    {
        // The check succeeds because the manifest is untouched; only the asset bytes fail.
        OnlineRelease release = OnlineUpdateFeed.CheckAsync(new Uri(feed.Address + "badhash/"), CancellationToken.None).Result;
        string target = Path.Combine(root, "download");
        var error = Assert.Throws<AggregateException>(() => OnlineUpdateFeed.DownloadAsync(new Uri(feed.Address + "badhash/"), release.Desktop, target, null, CancellationToken.None).Wait());
        Assert.Equal("更新包 SHA-256 校验失败。", error.InnerException.Message);
        // GetFileSystemEntries throws for a missing folder, so the target must still exist, and be
        // empty, after the failed download.
        Assert.Empty(Directory.GetFileSystemEntries(target));
        // A plug-in zip whose bytes differ from the signed record is not installed.
        string project = TestInstall.DemoProject(Path.Combine(root, "badzip"));
        Assert.Equal("在线插件包的 SHA-256 与已签名的发布清单不一致。",
            Assert.Throws<InvalidDataException>(() => PluginUpdater.ApplyOnline(project, release.Plugin, feed.Zip("badhash"))).Message);
        // The rejected zip leaves the plug-in at 1.0.0 and writes no journal.
        Assert.Equal("1.0.0", VersionName(Plugin(project)));
        Assert.False(PluginUpdater.HasPendingUpdate(project));
    }

    [Fact]
    public void PlainHttpIsAcceptedOnlyForTheLoopbackLiteral()
    {
        // Surrounding spaces are trimmed and release.json is appended to a directory address.
        Assert.Equal("http://127.0.0.1:8080/feed/release.json", OnlineUpdateFeed.NormalizeAddress(" http://127.0.0.1:8080/feed ").AbsoluteUri);
        Assert.Equal("https://updates.example/a/release.json", OnlineUpdateFeed.NormalizeAddress("https://updates.example/a/").AbsoluteUri);
        // A host name or a non-loopback address over plain http gets the HTTPS message; the 127.1
        // shorthand, user info, a query, and ftp are rejected as well.
        foreach (string address in new[] { "http://localhost:8080/", "http://10.0.0.1/" })
            Assert.StartsWith("在线更新需要 HTTPS，本机测试可使用 IPv4 环回地址。", Assert.Throws<ArgumentException>(() => OnlineUpdateFeed.NormalizeAddress(address)).Message);
        foreach (string address in new[] { "http://127.1:8080/", "https://user@updates.example/", "https://updates.example/?v=1", "ftp://updates.example/" })
            Assert.Throws<ArgumentException>(() => OnlineUpdateFeed.NormalizeAddress(address));
    }

    [Fact]
    public void PluginInUseByTheEditorIsBlockedUntilItCloses()
    {
        string project = TestInstall.DemoProject(Path.Combine(root, "blocked"));
        OnlineRelease release = OnlineUpdateFeed.CheckAsync(new Uri(feed.Address + "good/"), CancellationToken.None).Result;
        string zip = feed.Zip("good");
        using (Process editor = Process.Start(new ProcessStartInfo(Path.Combine(TestInstall.RepoRoot(), "stubs", "ue", "Engine", "Binaries", "Win64", "UnrealEditor.exe"), project) { UseShellExecute = false }))
        {
            // The refusal is tested only once the project shows as open, which can take up to 10
            // seconds.
            Assert.True(SpinWait.SpinUntil(() => ProjectStatus.IsEditorOpen(project), 10000));
            var blocked = Assert.Throws<PluginUpdateBlockedException>(() => PluginUpdater.ApplyOnline(project, release.Plugin, zip));
            Assert.StartsWith("所选工程正在 UE 中运行。" + Environment.NewLine + "UnrealEditor.exe（PID " + editor.Id + "）", blocked.Message);
            Assert.Equal("1.0.0", VersionName(Plugin(project)));
            // The editor is killed and awaited before the retry, so the retry sees it closed.
            editor.Kill();
            editor.WaitForExit();
        }
        // The retry with the same download goes through once the editor is closed.
        Assert.Equal("v1.0.1", PluginUpdater.ApplyOnline(project, release.Plugin, zip).Version);
        Assert.Equal("1.0.1", VersionName(Plugin(project)));
    }

    [Fact]
    public void InterruptedReplacementIsRolledBackThenCompleted()
    {
        string project = OlderProject("pending");
        string plugin = Plugin(project);
        // The journal of a swap stopped between its two moves: the old folder is in the backup.
        string id = Guid.NewGuid().ToString("N"), previous = Path.Combine(Path.GetDirectoryName(project), "Saved", "SelvefenPluginBackups", id, "previous", "SelvefenCamera360Render");
        Directory.CreateDirectory(Path.GetDirectoryName(previous));
        Directory.Move(plugin, previous);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(project), "Saved", "SelvefenPluginBackups", "pending.json"), "{\"Id\":\"" + id + "\",\"Target\":\"" + plugin + "\"}");
        Assert.True(ProjectStatus.Inspect(project, false).Update.Pending);
        // Apply rolls back the pending swap before installing, which is why the new backup is a
        // different folder that still holds 0.9.0.
        PluginUpdater.InstalledUpdate installed = PluginUpdater.Apply(project);
        Assert.False(PluginUpdater.HasPendingUpdate(project));
        Assert.Equal("v1.0.0", installed.Version);
        Assert.NotEqual(previous, installed.Backup);
        Assert.Equal("0.9.0", VersionName(installed.Backup));
        Assert.Equal("1.0.0", VersionName(plugin));
    }

    // A demo project whose plug-in is 0.9.0 (revision 0), older than the packaged one.
    string OlderProject(string name)
    {
        // Replace matches this exact spacing; if the resource is formatted differently, the text
        // stays unchanged and the project would not be older.
        string descriptor = File.ReadAllText(Path.Combine(TestInstall.RepoRoot(), "PriveTor", "Resources", "Selvefen.PackagedPlugin.uplugin"))
            .Replace("\"Version\": 1,", "\"Version\": 0,").Replace("\"VersionName\": \"1.0.0\"", "\"VersionName\": \"0.9.0\"");
        string old = Path.Combine(root, name + ".uplugin");
        File.WriteAllText(old, descriptor);
        return TestInstall.DemoProject(Path.Combine(root, name), "--plugin", old);
    }

    /// <summary>
    /// project is a path to the project file, so the plug-in folder is found beside it.
    /// </summary>
    static string Plugin(string project) { return Path.Combine(Path.GetDirectoryName(project), "Plugins", "SelvefenCamera360Render"); }

    static string VersionName(string plugin) { return JobFiles.Read<ProjectStatus.PluginDescriptor>(Path.Combine(plugin, "SelvefenCamera360Render.uplugin")).VersionName; }

    static string Status(OnlineUpdateView view)
    {
        // Status is the control at column 0, row 4 of the view's first control; the cast and
        // position fail if that layout changes.
        return ((TableLayoutPanel)view.Controls[0]).GetControlFromPosition(0, 4).Text;
    }

    static string Label(OnlineUpdateView view, string start)
    {
        // Single throws when no label, or more than one, starts with the prefix.
        return All(view).OfType<Label>().Select(label => label.Text).Single(text => text.StartsWith(start));
    }

    static Button Button(OnlineUpdateView view, string text)
    {
        return All(view).OfType<Button>().SingleOrDefault(button => button.Text == text);
    }

    // The view made and shown on a UI thread of its own, the address typed in before it loads and checks it.
    static void View(Func<OnlineUpdateView> create, string address, Action<OnlineUpdateView> body)
    {
        TestInstall.Ui(() =>
        {
            using (var form = new Form { Width = 900, Height = 600 })
            using (OnlineUpdateView view = create())
            {
                view.Dock = DockStyle.Fill;
                // The address is typed before the form is shown, so the view loads and checks that
                // address rather than the saved one.
                All(view).OfType<TextBox>().Single(box => box.Name == "UpdateAddress").Text = address;
                form.Controls.Add(view);
                form.Show();
                // The finally block closes the form even when an assertion throws, so the UI
                // thread can finish.
                try { body(view); }
                finally { form.Close(); }
            }
        });
    }
}
