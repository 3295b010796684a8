/*
 * A Windows Forms workspace panel that fetches a signed release feed, compares the published
 * desktop and UE plugin versions with what is installed, and downloads either the desktop
 * installer or the plugin package. Every button action goes through Run, which holds one
 * CancellationTokenSource in running; while that is set, new actions are ignored and
 * RefreshVersions disables the inputs. CheckUpdates and ReadProject fill release, server and
 * projectState, which RefreshVersions and the download methods then read. Requests to leave or
 * close during work only cancel and set a flag, and Run acts on that flag after the operation
 * unwinds. With a pushed release the feed is fixed to the official address, and in required-gate
 * mode the plugin row is hidden and the panel cannot be left.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class OnlineUpdateView : WorkspacePanel
{
	/// <summary>
	/// Holds only the last feed address the user checked; the constructor reads it and CheckUpdates
	/// writes it, and only when there is no pushed release.
	/// </summary>
	private sealed class UpdateSettings { public string address { get; set; } }
	/// <summary>
	/// Per-user root for the settings file and for each download's temporary subfolder.
	/// </summary>
	internal static readonly string UpdateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvefenRender", "Updates");
	private static readonly string SettingsPath = Path.Combine(UpdateDirectory, "settings.json");
	private static readonly Version DesktopVersion = DesktopUpdatePush.InstalledVersion;

	private readonly string project;
	private readonly DesktopUpdatePush pushed;
	private readonly TextBox address = new TextBox { Dock = DockStyle.Fill, Name = "UpdateAddress" };
	private readonly Label desktopStatus = ValueLabel("");
	private readonly Label pluginStatus = ValueLabel("");
	private readonly Label status = ValueLabel("");
	private readonly Button check = ActionButton("检查更新");
	private readonly Button updateDesktop = ActionButton("下载并打开安装向导");
	private readonly Button updatePlugin = ActionButton("下载安装插件");
	private readonly Button cancel = ActionButton("取消当前操作");
	private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Fill, Height = 8 };
	/// <summary>
	/// Base address the current release was fetched from, passed to DownloadAsync; it is cleared
	/// together with release whenever the address text changes.
	/// </summary>
	private Uri server;
	/// <summary>
	/// Null means there is no verified release, so RefreshVersions disables both download buttons.
	/// </summary>
	private OnlineRelease release;
	private ProjectStatus projectState;
	private string projectIssue;
	/// <summary>
	/// Non-null exactly while Run is executing an operation; it serves as both the busy flag and
	/// the single-operation guard.
	/// </summary>
	private CancellationTokenSource running;
	private Process activeInstaller;
	/// <summary>
	/// True while PluginUpdater writes into the project; the cancel button, TryLeave and Dispose do
	/// not cancel then, so an install is not interrupted part-way.
	/// </summary>
	private bool writingPlugin;
	/// <summary>
	/// Deferred requests recorded while work is running; Run carries them out once the operation
	/// has finished.
	/// </summary>
	private bool leaveAfterCancel;
	private bool closeAfterCancel;
	private bool requiredGate;

	// 最近一次成功写入插件的内存结果。
	public PluginUpdater.InstalledUpdate CompletedPluginUpdate { get; private set; }

	internal OnlineUpdateView(string project) : this(project, null, false) {}

	/// <summary>
	/// With a pushed release, the release and official address are set here and Load only inspects
	/// the project; otherwise Load checks the saved or official address.
	/// </summary>
	internal OnlineUpdateView(string project, DesktopUpdatePush pushed, bool requiredGate)
	{
		this.project = project;
		this.pushed = pushed;
		this.requiredGate = requiredGate;
		Text = pushed == null ? "在线更新" : (pushed.Required ? "强制更新" : "可选更新");
		var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 3, RowCount = 7 };
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98f));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 13f));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
		layout.Controls.Add(ValueLabel("更新地址"), 0, 0);
		layout.Controls.Add(address, 1, 0);
		layout.Controls.Add(check, 2, 0);
		var projectName = ValueLabel(string.IsNullOrEmpty(project) ? "UE 工程  请在主窗口选择工程" : "UE 工程  " + project);
		projectName.AutoEllipsis = true;
		layout.Controls.Add(projectName, 0, 1); layout.SetColumnSpan(projectName, 3);
		layout.Controls.Add(ValueLabel("桌面软件"), 0, 2); layout.Controls.Add(desktopStatus, 1, 2); layout.Controls.Add(updateDesktop, 2, 2);
		layout.Controls.Add(ValueLabel("UE 插件"), 0, 3); layout.Controls.Add(pluginStatus, 1, 3); layout.Controls.Add(updatePlugin, 2, 3);
		layout.Controls.Add(status, 0, 4); layout.SetColumnSpan(status, 3);
		layout.Controls.Add(progress, 0, 5); layout.SetColumnSpan(progress, 3);
		var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
		actions.Controls.Add(cancel);
		// In gate mode the first-row label is blanked rather than removed, so the re-check button
		// keeps its cell; the label at (0,3) is the plugin row caption.
		if (requiredGate) {
			actions.Controls.Add(WorkspaceStyle.Button("退出软件", delegate { var f = FindForm(); if (f != null) f.Close(); }));
			layout.GetControlFromPosition(0, 0).Text = "";
			layout.GetControlFromPosition(0, 3).Visible = false;
			projectName.Visible = address.Visible = pluginStatus.Visible = updatePlugin.Visible = false;
			check.Text = "重新检查";
		}
		else if (pushed != null && !pushed.Required) actions.Controls.Add(WorkspaceStyle.Button("稍后", delegate { if (TryLeave()) Finish(DialogResult.Cancel); }));
		layout.Controls.Add(actions, 0, 6); layout.SetColumnSpan(actions, 3);
		Controls.Add(layout);
		DefaultButton = pushed == null ? check : updateDesktop;

		try {
			// A null settings object or a blank saved address falls back to the official feed
			// address.
			var settings = pushed == null ? JobFiles.Find<UpdateSettings>(SettingsPath) : null;
			address.Text = settings != null && !string.IsNullOrWhiteSpace(settings.address) ? settings.address : DesktopUpdatePush.OfficialAddress.AbsoluteUri;
			if (pushed == null) status.Text = "正在准备检查更新。也可填写地址后点击「检查更新」。";
			else {
				release = pushed.Release; server = DesktopUpdatePush.OfficialAddress;
				updateDesktop.Text = "立即更新";
				status.Text = PushMessage();
			}
		} catch (Exception exception) {
			// A read failure is only reported, so the user can still type an address and check.
			status.Text = "更新地址读取失败。可以重新填写地址。" + Environment.NewLine + exception.Message;
		}
		// Editing the address drops the verified release and its server, so a download can never
		// use a release from a different feed; the earlier assignment of Text happens before this
		// handler is attached.
		address.TextChanged += delegate { release = null; server = null; RefreshVersions(); };
		check.Click += async delegate { await Run(CheckUpdates); };
		updateDesktop.Click += async delegate { await Run(DownloadDesktop); };
		updatePlugin.Click += async delegate { await Run(DownloadPlugin); };
		cancel.Click += delegate { if (running != null && !writingPlugin) running.Cancel(); };
		// Run(CheckUpdates) also inspects the project; in gate mode the project is not read
		// because the plugin row is hidden.
		Load += async delegate {
			if (pushed != null) {
				if (!requiredGate) await ReadProject(release.Plugin);
				if (!IsDisposed) RefreshVersions();
			}
			else if (!string.IsNullOrWhiteSpace(address.Text)) await Run(CheckUpdates);
			else {
				await ReadProject(null);
				if (!IsDisposed) RefreshVersions();
			}
		};
		RefreshVersions();
	}

	/// <summary>
	/// Returns true only when idle. While busy it requests cancellation and a deferred leave,
	/// unless the plugin is being written, in which case leaving is simply refused.
	/// </summary>
	internal override bool TryLeave()
	{
		if (requiredGate) return false;
		if (running == null) return true;
		if (!writingPlugin) {
			leaveAfterCancel = true;
			running.Cancel();
		}
		return false;
	}

	internal override bool ShowBackButton { get { return !requiredGate; } }

	/// <summary>
	/// Outside gate mode, closing follows the leave rules; in gate mode closing is allowed, but a
	/// running operation is cancelled first and Run closes the form afterwards.
	/// </summary>
	internal override bool TryCloseWindow()
	{
		if (!requiredGate) return TryLeave();
		if (running == null) return true;
		closeAfterCancel = true;
		running.Cancel();
		return false;
	}

	private string PushMessage()
	{
		if (requiredGate) return "当前版本需要更新。安装完成后重新打开软件即可继续使用。";
		if (pushed.Required) return "这是强制更新。请等本机任务完成后再安装。";
		if (!pushed.HasUpdate) return "当前软件版本已可使用。";
		return "可选更新已就绪。可以立即安装，或稍后从标题栏打开。";
	}

	// 只允许在没有后台任务时应用回调更新。
	internal void ApplyOfficialRelease()
	{
		// The reference check skips work when the push has not produced a new release object; a
		// gate whose release is no longer required dismisses itself.
		if (pushed == null || running != null || ReferenceEquals(release, pushed.Release) || IsDisposed) return;
		release = pushed.Release;
		if (requiredGate && !pushed.Required) Finish(DialogResult.Cancel);
		else {
			status.Text = PushMessage();
			RefreshVersions();
		}
	}

	private static Label ValueLabel(string text)
	{
		return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
	}

	private static Button ActionButton(string text)
	{
		var button = WorkspaceStyle.Button(text, null);
		button.Anchor = AnchorStyles.Left;
		return button;
	}

	/// <summary>
	/// The target descriptor built from the plugin asset lets ProjectStatus compare the project
	/// against that release. Inspection runs on the thread pool, and failures go into projectIssue
	/// for RefreshVersions to show.
	/// </summary>
	private async Task ReadProject(OnlineUpdateAsset plugin)
	{
		if (string.IsNullOrEmpty(project)) return;
		try {
			var target = plugin == null ? null : new ProjectStatus.PluginDescriptor {
				VersionName = plugin.Version.ToString(),
				Version = plugin.Revision,
				EngineVersion = plugin.EngineVersion.ToString()
			};
			var state = await Task.Run(delegate { return ProjectStatus.Inspect(project, false, target); });
			if (!IsDisposed) { projectState = state; projectIssue = null; }
		} catch (Exception exception) { projectState = null; projectIssue = exception.Message; }
	}

	/// <summary>
	/// The plugin is offered only for a verified release, an inspected non-legacy project, and an
	/// engine whose major and minor match the plugin's; for example, project 5.3.2 against plugin
	/// engine 5.3 passes, 5.4 fails, and an unparseable version fails.
	/// </summary>
	private bool PluginOffered()
	{
		Version engine;
		return release != null && projectState != null && projectState.Update != null && !projectState.Update.Legacy &&
			Version.TryParse(projectState.EngineVersion, out engine) && engine.Major == release.Plugin.EngineVersion.Major &&
			engine.Minor == release.Plugin.EngineVersion.Minor;
	}

	/// <summary>
	/// Rebuilds every label and enabled state from the current fields, so it is called after each
	/// state change.
	/// </summary>
	private void RefreshVersions()
	{
		desktopStatus.Text = "当前 v" + DesktopVersion + (release == null ? "" : "   发布 v" + release.Desktop.Version);
		// Exactly one of these three suffixes applies when a release is present, depending on how
		// the published desktop version compares with the installed one.
		if (release != null && release.Desktop.Version > DesktopVersion) desktopStatus.Text += release.RequiresDesktopUpdate(DesktopVersion) ? "   强制更新" : "   可选更新";
		if (release != null && release.Desktop.Version == DesktopVersion) desktopStatus.Text += "   已是最新版本";
		if (release != null && release.Desktop.Version < DesktopVersion) desktopStatus.Text += "   本机版本更新";
		var current = projectState == null ? "" : ProjectStatus.VersionLabel(projectState.CurrentPlugin);
		pluginStatus.Text = string.IsNullOrEmpty(project) ? "请先选择 UE 工程" : projectIssue != null ? "工程信息读取失败" : "当前 " + (projectState == null ? "待检测" : string.IsNullOrEmpty(current) ? "未安装" : current);
		if (release != null) {
			pluginStatus.Text += "   发布 v" + release.Plugin.Version;
			if (projectState != null) pluginStatus.Text += Environment.NewLine + (projectState.EngineVersion == null ? "工程 UE 版本未知" : "工程 UE " + projectState.EngineVersion) + " · 发布适用 UE " + release.Plugin.EngineVersion.ToString(2);
			if (projectState != null && projectState.Update != null && projectState.Update.Legacy) pluginStatus.Text += "   请先使用合并版插件";
		}
		var busy = running != null;
		address.Enabled = !busy && pushed == null; check.Enabled = !busy;
		updateDesktop.Enabled = !busy && release != null && release.Desktop.Version > DesktopVersion;
		updatePlugin.Enabled = !busy && !requiredGate && PluginOffered();
		updatePlugin.Text = projectState != null && projectState.Update != null && !projectState.Update.FirstInstall ? "下载并更新插件" : "下载安装插件";
		cancel.Enabled = busy && !writingPlugin;
	}

	/// <summary>
	/// A call made while another is running returns immediately, so double clicks never start
	/// parallel work. Code 1223 is the Win32 ERROR_CANCELLED code, reported when opening the
	/// installer is declined.
	/// </summary>
	private async Task Run(Func<CancellationToken, Task> operation)
	{
		if (running != null) return;
		var work = new CancellationTokenSource();
		running = work;
		progress.Style = ProgressBarStyle.Marquee;
		RefreshVersions();
		try { await operation(work.Token); }
		catch (OperationCanceledException) { if (!IsDisposed) status.Text = "当前操作已取消。"; }
		catch (System.ComponentModel.Win32Exception exception) { if (!IsDisposed) status.Text = exception.NativeErrorCode == 1223 ? "已取消打开安装向导。" : "操作未完成。" + Environment.NewLine + exception.Message; }
		catch (Exception exception) { if (!IsDisposed) status.Text = "操作未完成。" + Environment.NewLine + exception.Message; }
		finally {
			// The flags are cleared before RefreshVersions, so the buttons re-enable with the
			// correct state.
			writingPlugin = false; running = null;
			if (!IsDisposed) {
				progress.Style = ProgressBarStyle.Continuous; progress.Value = 0; RefreshVersions();
			}
			work.Dispose();
		}
		if (IsDisposed) return;
		// Precedence after a run: a close request first, then a gate whose push is no longer
		// required, then a completed plugin install (OK), then a leave request (Cancel).
		if (closeAfterCancel) {
			var form = FindForm(); if (form != null) form.Close();
		}
		else if (requiredGate && pushed != null && !pushed.Required) Finish(DialogResult.Cancel);
		else if (CompletedPluginUpdate != null) Finish(DialogResult.OK);
		else if (leaveAfterCancel) Finish(DialogResult.Cancel);
	}

	private async Task CheckUpdates(CancellationToken cancellation)
	{
		// Clearing the release first means a failed check leaves no stale release enabled.
		if (pushed == null) { release = null; server = null; }
		RefreshVersions();
		var feedAddress = pushed == null ? OnlineUpdateFeed.NormalizeAddress(address.Text) : DesktopUpdatePush.OfficialAddress;
		if (pushed == null) {
			Directory.CreateDirectory(UpdateDirectory);
			// The normalized address is saved before fetching, so it is remembered even when the
			// check fails.
			JobFiles.Write(SettingsPath, new UpdateSettings { address = feedAddress.AbsoluteUri }, false);
		}
		status.Text = "正在获取并验证发布清单…";
		var checkedRelease = pushed == null ? await OnlineUpdateFeed.CheckAsync(feedAddress, cancellation) : await pushed.CheckNow(cancellation);
		if (!requiredGate) await ReadProject(checkedRelease.Plugin);
		// A cancellation that arrives during the project read discards the fetched release instead
		// of publishing it.
		cancellation.ThrowIfCancellationRequested();
		release = checkedRelease;
		server = feedAddress;
		status.Text = pushed != null ? PushMessage() : "发布清单签名已通过校验。软件更新会打开安装向导。插件安装需要保存并关闭对应 UE 工程。";
	}

	/// <summary>
	/// Size, SHA-256, product name and product version must all match the release entry. Active
	/// render work is checked before downloading and again after verification, because a job may
	/// start during the download. The file is kept only if the installer actually launched.
	/// </summary>
	private async Task DownloadDesktop(CancellationToken cancellation)
	{
		if (activeInstaller != null && !activeInstaller.HasExited) { status.Text = "安装向导已打开。请在向导中确认更新。"; return; }
		if (await HasActiveWork()) { status.Text = "本机任务正在进行，请在任务完成后再更新。"; return; }
		var asset = release.Desktop;
		var directory = NewDownloadDirectory();
		string downloaded = null;
		var opened = false;
		try {
			downloaded = await Download(asset, directory, "正在下载软件安装包…", cancellation);
			cancellation.ThrowIfCancellationRequested();
			status.Text = "正在校验安装包并打开向导…"; progress.Style = ProgressBarStyle.Marquee;
			using (var stream = File.OpenRead(downloaded))
			using (var sha = SHA256.Create()) {
				// BitConverter yields dash-separated hex pairs; the dashes are stripped and the
				// comparison ignores case.
				var sha256 = await Task.Run(delegate { return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); });
				var identity = FileVersionInfo.GetVersionInfo(downloaded);
				if (stream.Length != asset.Size || !string.Equals(sha256, asset.Sha256, StringComparison.OrdinalIgnoreCase) ||
					!string.Equals(identity.ProductName, "Selvefen 360 Render", StringComparison.Ordinal) || identity.ProductVersion != asset.Version.ToString())
					throw new InvalidDataException("安装包校验失败。请重新检查并下载更新。");
				cancellation.ThrowIfCancellationRequested();
				if (await HasActiveWork()) { status.Text = "检测到本机有任务正在运行。请在任务完成后再更新。"; return; }
				cancellation.ThrowIfCancellationRequested();
				if (activeInstaller != null) activeInstaller.Dispose();
				// Process.Start may return null here; that case is turned into an exception below.
				activeInstaller = Process.Start(new ProcessStartInfo(downloaded) { WorkingDirectory = directory, UseShellExecute = true, Arguments = "/SELVEFEN_UPDATE" });
				opened = activeInstaller != null;
				if (!opened) throw new InvalidOperationException("Windows 没有启动安装向导。");
			}
			status.Text = "安装向导已打开。点击向导中的「更新」后执行覆盖安装。";
		}
		finally { if (!opened) RemoveDownload(directory, downloaded); }
	}

	internal static Task<bool> HasActiveWork()
	{
		// Runs the check off the UI thread, passing this assembly's location to
		// WindowsCommandLine.
		return Task.Run(delegate { return WindowsCommandLine.HasActiveRenderWork(typeof(OnlineUpdateView).Assembly.Location); });
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) {
			// Disposal cancels running work, except during a plugin write.
			if (running != null && !writingPlugin) running.Cancel();
			if (activeInstaller != null) activeInstaller.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// A PluginUpdateBlockedException leads to a Retry prompt that reuses the same downloaded
	/// package; declining, or having no owning window, leaves the install paused. A null result
	/// means nothing was installed, so the project is inspected again; a non-null result makes Run
	/// finish with OK. The download is always removed.
	/// </summary>
	private async Task DownloadPlugin(CancellationToken cancellation)
	{
		var asset = release.Plugin;
		var directory = NewDownloadDirectory();
		string downloaded = null;
		try {
			downloaded = await Download(asset, directory, "正在下载 UE 插件…", cancellation);
			while (true) {
				cancellation.ThrowIfCancellationRequested();
				// Only this phase blocks cancellation; writingPlugin stays true until Run's
				// finally block on success.
				writingPlugin = true; cancel.Enabled = false;
				status.Text = "正在验证 UE 兼容性并安装插件…"; progress.Style = ProgressBarStyle.Marquee;
				try {
					CompletedPluginUpdate = await Task.Run(delegate { return PluginUpdater.ApplyOnline(project, asset, downloaded); });
					if (CompletedPluginUpdate == null) {
						await ReadProject(asset);
						status.Text = "已重新检测插件版本。";
					}
					return;
				}
				catch (PluginUpdateBlockedException blocked) {
					writingPlugin = false; cancel.Enabled = true;
					var owner = WorkspacePanels.Find(this);
					if (owner == null || !await owner.Confirm("等待 UE 工程关闭", blocked.Message + Environment.NewLine + Environment.NewLine + "关闭工程后，点击「重试」使用已下载的插件包。", "重试", "取消")) break;
				}
			}
			if (!IsDisposed) status.Text = "插件安装已暂停。";
		}
		finally { RemoveDownload(directory, downloaded); }
	}

	private Task<string> Download(OnlineUpdateAsset asset, string directory, string message, CancellationToken cancellation)
	{
		status.Text = message; progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
		// Progress<int> raises its reports on the UI context it was created on. Values are clamped
		// to 0–100, and late reports are ignored after disposal, after the run ends, or once the
		// bar switches to marquee for verification.
		return OnlineUpdateFeed.DownloadAsync(server, asset, directory, new Progress<int>(delegate(int value) {
			if (IsDisposed || running == null || progress.Style != ProgressBarStyle.Continuous) return;
			progress.Value = Math.Min(100, Math.Max(0, value));
			status.Text = message + "  " + progress.Value + "%";
		}), cancellation);
	}

	private static string NewDownloadDirectory()
	{
		// A fresh GUID-named folder per download keeps leftover or parallel files from colliding.
		var directory = Path.Combine(UpdateDirectory, Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(directory);
		return directory;
	}

	private static void RemoveDownload(string directory, string path)
	{
		// Best effort: the non-recursive directory delete fails if other files remain, and that
		// IOException is swallowed.
		try { if (path != null) File.Delete(path); Directory.Delete(directory); }
		catch (IOException) {}
		catch (UnauthorizedAccessException) {}
	}
}
