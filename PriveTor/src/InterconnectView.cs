/*
 * Provides a Windows Forms panel that starts, joins, watches and stops a render-sharing session
 * run by a separate background process. It talks to that process only through calls to
 * InterconnectResume and through files in a shared state directory. The constructor builds a
 * 16-row table inside a scrolling panel and wires the events, and Load calls StartMonitoring,
 * which adopts a matching running session and starts a one-second timer. Connect or StartAccount
 * passes a request to InterconnectResume.Start and keeps the returned id. Each tick,
 * PollBackground reads the status for that id into the labels and text boxes and collects replies
 * to commands queued by WriteBackgroundRequest. ApplyControlState rebuilds visibility and
 * enablement from the shared flags, and LayoutRows scales the advanced rows by the tween amount
 * from 0 to 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>
/// Runs in two modes. With no account it is a manual connect/join screen. With an account session,
/// the role comes from the account, the session starts by itself and the disconnect button signs
/// out.
/// </summary>
internal sealed class InterconnectView : UserControl {
  /// <summary>
  /// stateDirectory is the folder shared with the background process. jobPath may be null or empty,
  /// and logFolder is the job file's directory or null when there is no job.
  /// </summary>
  private readonly string stateDirectory, jobPath, logFolder;
  private readonly RenderAccountSession account;
  private readonly Action signedOut;
  private readonly ComboBox mode;
  private readonly TextBox address, pairing, relayKey, folder, members, sharedLogs;
  private readonly Label addressLabel, relayKeyLabel, folderLabel, status, pairingLabel;
  private readonly Button browse;
  private readonly WorkspaceButton connect;
  private readonly Button join, submitCode, disconnect, copy, open;
  private readonly WorkspaceButton settings;
  private readonly CheckBox autoReconnect, holdWork;
  private readonly TextBox renderPool;
  private readonly Timer backgroundPoll;
  /// <summary>
  /// Maps each expected reply file path (command base path + ".reply") to the action that produced
  /// it. Entries are removed once the reply is read and all are dropped when the session ends.
  /// </summary>
  private readonly Dictionary<string, string> pendingReplies = new Dictionary<string, string>();
  private readonly CheckBox autoVideo, allowWork, segments;
  private readonly NumericUpDown firstFrame, lastFrame, minVram;
  private readonly Button plan, dispatch;
  private readonly TextBox fps;
  private readonly FlowLayoutPanel video, work, poolLine;
  private readonly TableLayoutPanel layout;
  private readonly Panel viewport;
  private readonly WorkspaceAnimation advancedAnimation;
  /// <summary>
  /// Expansion progress of the advanced settings. Amount returns 0 when collapsed and 1 when
  /// expanded, and LayoutRows and FitLayout scale rows and height by it.
  /// </summary>
  private WorkspaceTween advancedHeight;
  /// <summary>
  /// background is the "a session exists" flag read through HasStation. loadingProfile is raised
  /// while code, not the user, sets checkboxes, so the holdWork handler does not send a pause
  /// command. isComposer starts true for the manual screen.
  /// </summary>
  private bool background, loadingProfile, isComposer = true, advanced;
  /// <summary>
  /// startingAccount covers the asynchronous account start. accountAttempted limits that start to
  /// one successful launch per view. changingRole is set by StopForRoleChange and is not cleared in
  /// this class.
  /// </summary>
  private bool startingAccount, accountAttempted, changingRole;
  /// <summary>
  /// connectionGroup is non-null only while the last status said "connected". Command writing and
  /// the plan/dispatch buttons depend on it.
  /// </summary>
  private string receivedDirectory, backgroundId, connectionGroup;
  private bool stopping;
  /// <summary>
  /// Start time of the current session, used by PollBackground to give a freshly launched process
  /// four seconds before its absence counts as a disconnect.
  /// </summary>
  private DateTime startRequested;

  /// <summary>
  /// selectedJob may be null or empty, which hides job-dependent options. output becomes the image
  /// folder only if that directory exists.
  /// </summary>
  internal InterconnectView(string selectedJob, string output, RenderAccountSession account = null,
      Action signedOut = null) {
    this.account = account;
    this.signedOut = signedOut;
    // Without an account the view opens as the initiating side. With one, only the role "compose"
    // makes it the composer.
    if (account != null) isComposer = account.Role == "compose";
    stateDirectory = InterconnectResume.StateDirectory;
    jobPath = selectedJob;
    logFolder = String.IsNullOrEmpty(selectedJob) ? null : Path.GetDirectoryName(selectedJob);
    AccessibleName = "互联连接";
    Dock = DockStyle.Fill;
    AutoScaleMode = AutoScaleMode.Dpi;
    BackColor = DispatchRouteView.Paper;
    ForeColor = DispatchRouteView.Ink;
    mode = Choice("局域网", "中转服务器");
    address = Field("中转地址");
    pairing = Field("互联连接码");
    relayKey = Field("中转服务密钥");
    folder = Field("图像目录");
    members = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
      ScrollBars = ScrollBars.Both };
    sharedLogs = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
      ScrollBars = ScrollBars.Both };
    addressLabel = Caption("中转地址"); relayKeyLabel = Caption("中转服务密钥");
    folderLabel = Caption("接收目录");
    status = Caption("在一台电脑发起连接，在另一台粘贴连接码即可加入。");
    pairingLabel = Caption("连接码");
    browse = Action("选择…"); connect = Action("发起连接"); join = Action("粘贴连接码加入"); submitCode = Action("加入");
    disconnect = Action("断开"); copy = Action("复制连接码"); open = Action("打开接收目录");
    settings = Action("高级设置");
    autoReconnect = new WorkspaceCheckBox { Text = "登录 Windows 后自动重连", AutoSize = true };
    holdWork = new WorkspaceCheckBox { Text = "本机暂不接新渲染", AutoSize = true };
    renderPool = Field("参与渲染的电脑，用逗号分隔，留空表示自动选择");
    backgroundPoll = new Timer { Interval = 1000 };
    autoVideo = new WorkspaceCheckBox { Text = "收齐后合成 MP4", AutoSize = true };
    allowWork = new WorkspaceCheckBox { Text = "允许主控启动当前 MRQ 任务", AutoSize = true };
    segments = new WorkspaceCheckBox { Text = "允许按连续帧段分配", AutoSize = true };
    minVram = Number(0, 0, 200000);
    plan = Action("查看分配"); dispatch = Action("确认分配渲染");
    firstFrame = Number(0, int.MinValue, int.MaxValue - 1); lastFrame = Number(0, int.MinValue, int.MaxValue - 1);
    fps = new TextBox { Text = "24", Width = 70, MaxLength = 24, AccessibleName = "FPS" };
    viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
    connect.Primary = true;
    // An output folder that does not exist falls back to the default folder, which Connect creates
    // on demand.
    folder.Text = Directory.Exists(output) ? output : InterconnectResume.DefaultFolder;
    relayKey.UseSystemPasswordChar = true;
    pairing.UseSystemPasswordChar = true;
    // Runs before the layout exists, so a read failure only shows up as status text.
    PopulateRenderRange();
    layout = new TableLayoutPanel { Dock = DockStyle.Top, Padding = new Padding(24, 18, 24, 18),
      ColumnCount = 3, RowCount = 16 };
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124));
    // Rows 0 to 12 get these logical heights. Row 13 (members) is percent-sized, row 14 is the log
    // caption and row 15 (logs) starts at 0%. LayoutRows later rewrites most of these heights with
    // DPI-scaled values.
    foreach (int height in new[] { 39, 44, 36, 37, 33, 33, 33, 33, 34, 38, 34, 36, 29 })
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 0));
    Label title = Caption(account == null ? "互联连接"
        : "自动同步 · " + (account.Role == "compose" ? "主调度" : "子计算"));
    title.Font = new Font("Microsoft YaHei UI", 17F, FontStyle.Bold);
    AddWide(title, 0);
    AddWide(Flow(connect, join, disconnect, settings), 1);
    layout.Controls.Add(pairingLabel, 0, 2);
    layout.Controls.Add(pairing, 1, 2);
    layout.Controls.Add(Flow(copy, submitCode), 2, 2);
    status.AutoSize = false; status.AutoEllipsis = true; status.Dock = DockStyle.Fill;
    status.ForeColor = Color.FromArgb(119, 93, 67); AddWide(status, 3);
    layout.Controls.Add(Caption("发起方式"), 0, 4);
    layout.Controls.Add(Flow(mode), 1, 4);
    layout.Controls.Add(addressLabel, 0, 5);
    layout.Controls.Add(address, 1, 5); layout.SetColumnSpan(address, 2);
    layout.Controls.Add(relayKeyLabel, 0, 6);
    layout.Controls.Add(relayKey, 1, 6); layout.SetColumnSpan(relayKey, 2);
    layout.Controls.Add(folderLabel, 0, 7);
    layout.Controls.Add(folder, 1, 7);
    layout.Controls.Add(browse, 2, 7);
    video = Flow(autoVideo, Caption("起始帧"), firstFrame, Caption("结束帧"), lastFrame,
      Caption("FPS"), fps);
    AddWide(video, 8);
    work = Flow(allowWork, segments, Caption("最低可用显存 MiB"), minVram, plan, dispatch);
    AddWide(work, 9);
    poolLine = Flow(Caption("参与渲染的电脑"), renderPool); renderPool.Width = 365;
    AddWide(poolLine, 10);
    AddWide(Flow(autoReconnect, holdWork, open), 11);
    AddWide(Caption("设备"), 12); AddWide(members, 13);
    AddWide(Caption("同步日志"), 14); AddWide(sharedLogs, 15);
    members.BackColor = sharedLogs.BackColor = Color.White;
    members.Text = "连接成功后，这里会显示对方电脑。";
    viewport.Controls.Add(layout);
    // The animation repeatedly calls AdvanceSettings, which relays out the rows and reports
    // whether the tween is still moving.
    advancedAnimation = new WorkspaceAnimation(this, AdvanceSettings);
    // Attached before the first layout: under Mono, DeviceDpi's CreateGraphics creates the handle
    // and raises Load at once.
    Load += delegate { StartMonitoring(); };
    // Keeps the table at least as tall as the visible area whenever the viewport is resized.
    viewport.ClientSizeChanged += delegate { FitLayout(advancedHeight.Amount(WorkspaceAnimation.Now)); };
    Controls.Add(viewport);
    // Switching from the joining side back to initiating clears any pasted code, so a joiner's
    // code is never shown as this machine's own.
    connect.Click += delegate { if (!isComposer) pairing.Clear(); isComposer = true; Connect(); };
    join.Click += delegate { PasteAndJoin(); };
    submitCode.Click += delegate { Connect(); };
    // Enter submits only on the joining side while idle. The key press is suppressed so the
    // single-line box does not beep.
    pairing.KeyDown += delegate(object sender, KeyEventArgs args) {
      if (args.KeyCode != Keys.Enter || IsComposer || HasStation || stopping) return;
      args.SuppressKeyPress = true; Connect();
    };
    settings.Click += delegate {
      advanced = !advanced;
      // The animate flag is false when the control is hidden or animations are off, so the tween
      // jumps straight to its target.
      advancedHeight.MoveTo(advanced ? 1 : 0, 235,
        WorkspaceAnimation.Enabled && IsHandleCreated && Visible);
      ApplyControlState(); advancedAnimation.Start();
    };
    disconnect.Click += delegate {
      // In managed mode the button reads "sign out" and ends the account session instead of only
      // the connection.
      if (account == null) Disconnect(); else SignOut();
    };
    copy.Click += delegate {
      // Setting the clipboard throws ExternalException while another process holds it. The user is
      // asked to click again.
      try { if (pairing.TextLength > 0) {
        Clipboard.SetText(pairing.Text);
        status.Text = "已复制连接码，请在另一台电脑粘贴加入。";
      } } catch (System.Runtime.InteropServices.ExternalException) {
        status.Text = "剪贴板正被占用，请再点一次。";
      }
    };
    open.Click += delegate { if (Directory.Exists(receivedDirectory))
        System.Diagnostics.Process.Start("explorer.exe", Selvefen.Win.Quote(receivedDirectory)).Dispose(); };
    browse.Click += delegate {
      using (FolderBrowserDialog picker = new FolderBrowserDialog { SelectedPath = folder.Text,
          Description = folderLabel.Text })
        if (picker.ShowDialog(FindForm()) == DialogResult.OK) folder.Text = picker.SelectedPath;
    };
    mode.SelectedIndexChanged += delegate { ApplyControlState(); };
    autoVideo.CheckedChanged += delegate { ApplyControlState(); };
    // Programmatic updates from AttachBackground and ReadStatus set loadingProfile, so only a
    // user's click sends a pause request, and only while a session exists.
    holdWork.CheckedChanged += delegate { if (!loadingProfile && HasStation) SendHold(); };
    backgroundPoll.Tick += delegate { PollBackground(); };
    plan.Click += delegate { SendWork("plan"); };
    // The confirm panel is awaited, and the view may be disposed meanwhile, so IsDisposed is
    // rechecked. With no panel host found, approved stays false and nothing is sent.
    dispatch.Click += async delegate {
      string message = "核对各渲染电脑的工程资源版本。确认后，已允许自动接单的电脑会开始渲染。";
      if (segments.Checked) message += Environment.NewLine + "先确认分段边界的水面、粒子和时域效果已经通过短样测试。";
      var panels = WorkspacePanels.Find(this);
      bool approved = panels != null && await panels.Confirm("确认互联渲染", message, "确认分配渲染", "取消");
      if (approved && !IsDisposed) SendWork("dispatch");
    };
    Disposed += delegate { backgroundPoll.Dispose(); };
    ApplyControlState();
  }

  /// <summary>
  /// Returns true for any job while a session is active or in transition. Otherwise it compares job
  /// paths case-insensitively.
  /// </summary>
  internal bool MatchesTask(string selectedJob) {
    return HasStation || startingAccount || stopping || changingRole ||
      String.Equals(jobPath, selectedJob, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// The timer's Enabled state makes repeat calls no-ops. Attaching comes first, so StartAccount is
  /// skipped when a matching session was adopted.
  /// </summary>
  internal void StartMonitoring() {
    if (backgroundPoll.Enabled) return;
    AttachBackground();
    ApplyControlState();
    backgroundPoll.Start();
    if (account != null && !HasStation) StartAccount();
  }

  private void AddWide(Control control, int row) { layout.Controls.Add(control, 0, row); layout.SetColumnSpan(control, 3); }
  private static ComboBox Choice(params string[] values) {
    ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    combo.Items.AddRange(values); combo.SelectedIndex = 0; return combo;
  }
  /// <summary>
  /// UseMnemonic is off so an ampersand in a caption is shown literally.
  /// </summary>
  private static Label Caption(string text) { return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 6, 4, 0), UseMnemonic = false };
  }
  private static NumericUpDown Number(int value, int minimum, int maximum) {
    return new NumericUpDown { Width = 92, Minimum = minimum, Maximum = maximum, Value = value }; }
  private static WorkspaceButton Action(string text) { WorkspaceButton result = WorkspaceStyle.Button(text, null);
    result.Padding = new Padding(8, 2, 8, 2); return result; }
  private static TextBox Field(string name) {
    return new TextBox { Dock = DockStyle.Fill, AccessibleName = name, MaxLength = 4096 }; }
  private static FlowLayoutPanel Flow(params Control[] controls) {
    FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
    panel.Controls.AddRange(controls); return panel; }

  /// <summary>
  /// Fills the frame range, FPS and minimum VRAM from the job. FPS comes from the first job entry
  /// only. When the frame bounds cannot be read, all three keep their defaults.
  /// </summary>
  private void PopulateRenderRange() {
    if (String.IsNullOrEmpty(jobPath)) return;
    try {
      RenderReview review = new RenderReview(jobPath);
      int first, last;
      if (!RenderReview.TryFrameBounds(review.Job, out first, out last)) return;
      firstFrame.Value = first; lastFrame.Value = last;
      RenderItem item = review.Job.jobs[0];
      if (!String.IsNullOrWhiteSpace(item.fps)) fps.Text = item.fps;
      // NumericUpDown.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, so a job
      // value outside 0..200000 is ignored.
      if (review.Job.min_free_vram_mib >= minVram.Minimum && review.Job.min_free_vram_mib <= minVram.Maximum)
        minVram.Value = review.Job.min_free_vram_mib;
    } catch (IOException error) { status.Text = error.Message;
    } catch (ArgumentException error) { status.Text = error.Message;
    } catch (InvalidOperationException error) { status.Text = error.Message; }
  }

  internal static string LocalRelayAddress() {
    // Only private IPv4 addresses are considered; adapters with a gateway come first.
    var candidates = NetworkInterface.GetAllNetworkInterfaces()
      .Where(network => network.OperationalStatus == OperationalStatus.Up)
      .Select(network => new { network, properties = network.GetIPProperties() })
      .SelectMany(item => item.properties.UnicastAddresses,
        (item, address) => new { item.network, item.properties, address })
      .Where(item => item.address.Address.AddressFamily == AddressFamily.InterNetwork)
      .Select(item => new { item, bytes = item.address.Address.GetAddressBytes() })
      .Where(item => item.bytes[0] == 10
        || item.bytes[0] == 172 && item.bytes[1] >= 16 && item.bytes[1] <= 31
        || item.bytes[0] == 192 && item.bytes[1] == 168)
      .OrderByDescending(item => item.item.properties.GatewayAddresses.Count > 0)
      .Select(item => item.item.address.Address.ToString());
    string host = candidates.FirstOrDefault();
    // Returns an empty string rather than null when no address qualifies, and Connect reports that
    // case to the user.
    return host == null ? "" : "ws://" + host + ":8779/selvefen/relay"; }

  private bool IsComposer { get { return isComposer; } }
  private bool HasStation { get { return background; } }
  /// <summary>
  /// Creates a Graphics, and with it the window handle, on every read. LogicalToDeviceUnits uses it
  /// to scale by DPI/96, so at 144 DPI a 36-pixel row becomes 54.
  /// </summary>
  private new int DeviceDpi { get { using (Graphics graphics = CreateGraphics()) return (int)Math.Round(graphics.DpiX); } }
  private new int LogicalToDeviceUnits(int value) { return (int)Math.Round(value * DeviceDpi / 96.0); }

  /// <summary>
  /// Recomputes every control's state from the flags. ready means idle: no session and not
  /// stopping. Example: a manual composer after Connect has HasStation true, so connect/join hide,
  /// disconnect shows enabled, the pairing box shows read-only and copy appears.
  /// </summary>
  private void ApplyControlState() {
    bool ready = !HasStation && !stopping;
    bool managed = account != null;
    // The relay key is editable only in manual mode, with advanced settings open, on the composer
    // side, with the second mode selected.
    bool relay = !managed && advanced && IsComposer && mode.SelectedIndex == 1;
    connect.Visible = join.Visible = managed ? false : ready;
    disconnect.Text = managed ? "退出账号" : "断开";
    disconnect.Visible = managed || !ready;
    disconnect.Enabled = !stopping && !changingRole && (managed ? !startingAccount : HasStation);
    settings.Text = advanced ? "收起设置" : "高级设置";
    settings.Selected = advanced;
    folder.Enabled = browse.Enabled = ready;
    mode.Enabled = ready && IsComposer; address.Enabled = ready && IsComposer;
    relayKey.Enabled = ready && relay; pairing.ReadOnly = !ready;
    copy.Visible = !managed && IsComposer && HasStation;
    submitCode.Visible = !managed && ready && !IsComposer;
    copy.Enabled = !stopping && pairing.TextLength > 0;
    // The composer sees the code box only once a session exists, to copy its generated code. A
    // joiner sees it only while idle, to enter one.
    pairing.Visible = pairingLabel.Visible =
      !managed && (IsComposer ? HasStation : ready);
    autoReconnect.Enabled = ready;
    holdWork.Visible = !IsComposer; holdWork.Enabled = !stopping;
    renderPool.Enabled = ready;
    open.Visible = IsComposer;
    open.Enabled = IsComposer && Directory.Exists(receivedDirectory);
    folderLabel.Text = IsComposer ? "接收目录" : "成品图像目录";
    autoVideo.Enabled = ready;
    // && binds before ||. The frame fields are editable while idle with video on, and also
    // whenever video is off and a job exists, because plan and dispatch read these fields.
    firstFrame.Enabled = lastFrame.Enabled = ready && autoVideo.Checked
      || !autoVideo.Checked && !String.IsNullOrEmpty(jobPath);
    fps.Enabled = ready && autoVideo.Checked;
    allowWork.Visible = !IsComposer; allowWork.Enabled = ready && !String.IsNullOrEmpty(jobPath);
    // Index 0 is allowWork. The remaining items (segments, VRAM caption, VRAM field, plan,
    // dispatch) are shown only on the composer side.
    for (int index = 1; index < work.Controls.Count; index++) work.Controls[index].Visible = IsComposer;
    // Commands need a connection group, because WriteBackgroundRequest throws without one.
    plan.Enabled = dispatch.Enabled = HasStation && IsComposer && !String.IsNullOrEmpty(connectionGroup);
    LayoutRows(advancedHeight.Amount(WorkspaceAnimation.Now));
  }

  /// <summary>
  /// When hidden or with animations disabled, the tween snaps to its end value so the layout jumps.
  /// The return value tells the animation whether to keep calling.
  /// </summary>
  private bool AdvanceSettings(double now) {
    if (!Visible || !WorkspaceAnimation.Enabled) advancedHeight.Snap(advanced ? 1 : 0);
    LayoutRows(advancedHeight.Amount(now));
    return advancedHeight.IsMoving(now);
  }

  /// <summary>
  /// Row 2 (pairing) is sized by state alone. Rows 4 to 11 and row 14 scale with amount, and rows
  /// 0, 1, 3 and 12 keep their original heights.
  /// </summary>
  private void LayoutRows(float amount) {
    bool relay = IsComposer && mode.SelectedIndex == 1;
    layout.SuspendLayout();
    layout.RowStyles[2].Height = account != null ? 0 : IsComposer
      ? (HasStation ? LogicalToDeviceUnits(36) : 0)
      : (!HasStation && !stopping) ? LogicalToDeviceUnits(36) : 0;
    SetAdvancedRow(4, account == null && IsComposer, 33, amount);
    SetAdvancedRow(5, account == null && relay, 33, amount);
    SetAdvancedRow(6, account == null && relay, 33, amount);
    SetAdvancedRow(7, true, 33, amount);
    SetAdvancedRow(8, IsComposer, 34, amount);
    SetAdvancedRow(9, IsComposer || !String.IsNullOrEmpty(jobPath), 38, amount);
    SetAdvancedRow(10, IsComposer, 34, amount);
    SetAdvancedRow(11, true, 36, amount);
    SetAdvancedRow(14, true, 27, amount);
    // The log box appears only when the section is at least 80% open, matching the row controls.
    sharedLogs.Visible = amount >= .8F;
    // At amount 0 the members list takes 100% of the spare height and the logs 0%. At amount 1 the
    // split is 48% to 52%.
    layout.RowStyles[13].Height = 100 - 52 * amount; layout.RowStyles[15].Height = 52 * amount;
    layout.ResumeLayout();
    FitLayout(amount);
  }

  /// <summary>
  /// Sums the absolute rows (already in device units), adds the padding and a DPI-scaled allowance
  /// of 110 to 148 logical pixels for the percent rows. It never goes below the viewport height, so
  /// a taller table scrolls. At 96 DPI fully open, the allowance is 148.
  /// </summary>
  private void FitLayout(float amount) {
    int absolute = layout.RowStyles.Cast<RowStyle>()
      .Where(row => row.SizeType == SizeType.Absolute).Sum(row => (int)Math.Ceiling(row.Height));
    int extra = LogicalToDeviceUnits(110 + (int)Math.Round(38 * amount));
    int height = Math.Max(viewport.ClientSize.Height, absolute + layout.Padding.Vertical + extra);
    if (layout.Height != height) layout.Height = height;
  }

  /// <summary>
  /// An unavailable row gets height 0 at any amount. Example at 120 DPI: 33 becomes
  /// round(41.25)=41, and at amount 0.5 that gives Math.Round(20.5)=20 by round-half-to-even. The
  /// row's controls stay hidden until amount reaches 0.8, so they are never drawn squashed.
  /// </summary>
  private void SetAdvancedRow(int row, bool available, int height, float amount) {
    layout.RowStyles[row].Height = available
      ? (int)Math.Round(LogicalToDeviceUnits(height) * amount) : 0;
    foreach (Control control in layout.Controls)
      if (layout.GetRow(control) == row) control.Visible = available && amount >= .8F;
  }

  /// <summary>
  /// Switches to the joining side and tries the clipboard. A recognizable code connects at once
  /// only when advanced settings are closed. Otherwise it stays in the box for review. A busy
  /// clipboard is ignored and the user is asked to paste by hand.
  /// </summary>
  private void PasteAndJoin() {
    isComposer = false; pairing.Clear();
    try {
      if (Clipboard.ContainsText()) {
        string code = Clipboard.GetText().Trim();
        if (InterconnectResume.LooksLikeCode(code)) {
          pairing.Text = code;
          if (!advanced) { Connect(); return; }
        }
      }
    } catch (System.Runtime.InteropServices.ExternalException) { }
    status.Text = pairing.TextLength == 0 ? "在下方粘贴主控电脑的连接码，再点「加入」。"
        : "连接码已填入。设置完成后点「加入」。";
    ApplyControlState(); pairing.Focus();
  }

  /// <summary>
  /// Validates, builds the request and starts the background process. listen (composer with the
  /// first mode) uses this machine's LAN address as the endpoint. Otherwise the address field is
  /// sent.
  /// </summary>
  private void Connect() {
    if (HasStation || stopping) return;
    string value = pairing.Text.Trim();
    bool listen = IsComposer && mode.SelectedIndex == 0;
    string endpoint = listen ? LocalRelayAddress() : address.Text.Trim();
    if (!IsComposer && !InterconnectResume.LooksLikeCode(value)) {
      status.Text = "请粘贴主控电脑生成的连接码。"; ApplyControlState(); return;
    }
    if (IsComposer && String.IsNullOrEmpty(endpoint)) {
      status.Text = listen ? "本机还没有可用的局域网地址。" : "请在高级设置中填写中转地址。";
      ApplyControlState(); return;
    }
    if (IsComposer && autoVideo.Checked && lastFrame.Value < firstFrame.Value) {
      // No state has changed yet at this point, so control state is not reapplied.
      status.Text = "结束帧需要大于或等于起始帧。"; return;
    }
    string directory = folder.Text.Trim();
    // Cleared so plan and dispatch stay disabled until the new session reports "connected".
    connectionGroup = null;
    var request = new { role = IsComposer ? "compose" : "render",
      listen, endpoint, code = IsComposer ? null : value,
      relay_key = IsComposer && !listen ? relayKey.Text.Trim() : null, folder = directory, log_folder = logFolder,
      job = jobPath, allow_work = !IsComposer && allowWork.Checked, pause_work = holdWork.Checked,
      render_pool = renderPool.Text.Split(new[] { ',', '，', ';', '；', '\n' },
        StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim())
        .Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
      video = IsComposer && autoVideo.Checked
        ? new { first = (int)firstFrame.Value, last = (int)lastFrame.Value, fps = fps.Text.Trim() } : null };
    try {
      // Only the default folder is created automatically. A folder the user chose must already
      // exist.
      if (String.Equals(directory, InterconnectResume.DefaultFolder, StringComparison.OrdinalIgnoreCase))
        Directory.CreateDirectory(directory);
      if (!Directory.Exists(directory)) { status.Text = "请选择已有的本地目录。"; ApplyControlState(); return; }
      backgroundId = InterconnectResume.Start(request, autoReconnect.Checked);
      // background is set only after Start returns, so a throwing start leaves the view idle with
      // the error in the status line.
      startRequested = DateTime.UtcNow; background = true;
      status.Text = IsComposer ? "正在创建连接…" : "正在验证主控连接…";
      receivedDirectory = null; members.Text = "正在等待设备回执…"; sharedLogs.Clear();
    } catch (Exception error) { status.Text = "无法启动互联。" + error.Message; }
    ApplyControlState();
  }

  /// <summary>
  /// Sends the frame range, VRAM floor and segment option whether or not video is enabled. Without
  /// a connection group, the InvalidOperationException lands in the status line.
  /// </summary>
  private void SendWork(string action) {
    if (!HasStation) return;
    try {
      var request = new { action, first = (int)firstFrame.Value,
        last = (int)lastFrame.Value, min_free_vram_mib = (int)minVram.Value, segments = segments.Checked, confirm = true };
      WriteBackgroundRequest(action, request);
      status.Text = action == "plan" ? "正在估算分配…" : "正在确认渲染电脑…";
    } catch (IOException error) { status.Text = "无法提交分配。" + error.Message;
    } catch (InvalidOperationException error) { status.Text = "无法提交分配。" + error.Message;
    } catch (ArgumentException error) { status.Text = "无法提交分配。" + error.Message; }
  }

  /// <summary>
  /// Runs once per view in managed mode. While an older session is still running it returns before
  /// setting accountAttempted, so the next timer tick retries. Start runs on a pool thread. The
  /// continuation resumes on the UI thread, where IsDisposed is checked before touching controls.
  /// </summary>
  private async void StartAccount() {
    if (accountAttempted || startingAccount || HasStation || stopping || changingRole) return;
    if (InterconnectResume.Running) {
      status.Text = "已登录 " + account.Username + "。正在等待本机原有的互联会话结束。";
      return;
    }
    startingAccount = accountAttempted = true;
    status.Text = "已登录 " + account.Username + " · 正在同步…";
    ApplyControlState(); string directory = folder.Text.Trim();
    var request = new { role = account.Role,
      endpoint = RenderAccountClient.RelayEndpoint, token = account.Token, account_group = account.Group,
      account_revision = account.Revision, folder = directory, log_folder = logFolder, job = jobPath };
    try {
      string identifier = await System.Threading.Tasks.Task.Run(delegate {
        if (String.Equals(directory, InterconnectResume.DefaultFolder, StringComparison.OrdinalIgnoreCase))
          Directory.CreateDirectory(directory);
        return InterconnectResume.Start(request, false);
      });
      if (IsDisposed) return;
      backgroundId = identifier; startRequested = DateTime.UtcNow; background = true;
      members.Text = "正在等待同一账号的设备上线…";
    } catch (Exception error) { if (!IsDisposed) status.Text = "无法启动账号同步。" + error.Message;
    } finally { if (!IsDisposed) { startingAccount = false; ApplyControlState(); } }
  }

  /// <summary>
  /// Credentials are forgotten right away. With no session, signedOut is called at once. Otherwise
  /// stopping is set and PollBackground calls signedOut after the process exits.
  /// </summary>
  private void SignOut() {
    if (startingAccount || stopping || changingRole) return;
    try {
      if (HasStation) InterconnectResume.Stop(backgroundId);
      RenderAccountClient.Forget();
      if (!HasStation) { signedOut(); return; }
      stopping = true; status.Text = "正在退出账号…"; ApplyControlState();
    } catch (Exception error) { status.Text = "无法退出账号。" + error.Message; }
  }

  /// <summary>
  /// Stops polling so nothing restarts, then waits up to 50×100 ms = 5 s for a pending start. It
  /// stops only a running session whose saved account group matches, waits another 5 s for exit,
  /// and throws if either wait runs out.
  /// </summary>
  internal async System.Threading.Tasks.Task StopForRoleChange() {
    changingRole = true;
    backgroundPoll.Stop(); connectionGroup = null;
    status.Text = "正在切换设备角色…"; ApplyControlState();
    for (int attempt = 0; startingAccount && attempt < 50 && !IsDisposed; attempt++)
      await System.Threading.Tasks.Task.Delay(100);
    if (IsDisposed) return;
    if (startingAccount) throw new InvalidOperationException("正在等待本机同步进程结束。");
    if (InterconnectResume.Running) {
      Dictionary<string, object> loaded = InterconnectResume.Load();
      if (loaded != null && FieldText(loaded, "account_group") == account.Group)
        InterconnectResume.Stop(FieldText(loaded, "resume_id"));
    }
    for (int attempt = 0; InterconnectResume.Running && attempt < 50 && !IsDisposed; attempt++)
      await System.Threading.Tasks.Task.Delay(100);
    if (!IsDisposed && InterconnectResume.Running)
      throw new InvalidOperationException("正在等待本机同步进程结束。");
  }

  /// <summary>
  /// Requests the stop only. stopping stays true until PollBackground sees the process gone and
  /// resets the view.
  /// </summary>
  private void Disconnect() {
    if (!HasStation || stopping) return;
    try { InterconnectResume.Stop(backgroundId); stopping = true; status.Text = "正在断开…"; ApplyControlState(); }
    catch (Exception error) { status.Text = "无法断开互联。" + error.Message; }
  }

  /// <summary>
  /// Adopts a saved session if auto-reconnect is on or a process is running. A view without an
  /// account takes only state with no account group. A managed view requires the same group, role
  /// and revision. A revision that does not parse counts as 0.
  /// </summary>
  private void AttachBackground() {
    if (HasStation || startingAccount) return;
    try {
      bool autoStart = InterconnectResume.Enabled;
      if (!autoStart && !InterconnectResume.Running) return;
      Dictionary<string, object> state = InterconnectResume.Load();
      if (state == null) return;
      string stateAccount = FieldText(state, "account_group");
      long stateRevision; long.TryParse(FieldText(state, "account_revision"), out stateRevision);
      if (account == null ? stateAccount.Length != 0
          : stateAccount != account.Group || FieldText(state, "role") != account.Role
              || stateRevision != account.Revision) return;
      string id = FieldText(state, "resume_id");
      // A stop marker file for this id means the session is being stopped, so it is not adopted.
      if (File.Exists(Path.Combine(stateDirectory, "stop-" + id))) return;
      if (autoStart) InterconnectResume.EnsureStarted();
      loadingProfile = true;
      try { isComposer = FieldText(state, "role") == "compose";
        // Saved booleans come back as "True"/"False" strings through FieldText. The first mode
        // means listen, and anything else means relay.
        mode.SelectedIndex = FieldText(state, "listen") == "True" ? 0 : 1;
        address.Text = FieldText(state, "endpoint");
        if (!IsComposer) pairing.Text = FieldText(state, "code");
        folder.Text = FieldText(state, "folder");
        holdWork.Checked = FieldText(state, "pause_work") == "True";
        allowWork.Checked = FieldText(state, "allow_work") == "True";
        autoReconnect.Checked = autoStart;
      } finally { loadingProfile = false; }
      // Resetting startRequested gives the adopted process the same four-second grace period as a
      // new one.
      backgroundId = id; background = true; startRequested = DateTime.UtcNow;
      ApplyControlState();
    } catch (Exception error) { status.Text = "无法读取后台互联。" + error.Message; }
  }

  private void SendHold() {
    try {
      var request = new { action = "pause", paused = holdWork.Checked };
      WriteBackgroundRequest("pause", request);
      status.Text = holdWork.Checked ? "已请求暂停接收新渲染任务。" : "已请求恢复接单。";
    } catch (IOException error) { status.Text = error.Message;
    } catch (InvalidOperationException error) { status.Text = error.Message; }
  }

  /// <summary>
  /// Round-trips the anonymous object through the serializer to get a dictionary, so the group can
  /// be added. Writing to .tmp and then renaming means a .json command only appears with its full
  /// content. The reply is expected at the same base path with ".reply".
  /// </summary>
  private void WriteBackgroundRequest(string action, object request) {
    if (String.IsNullOrEmpty(connectionGroup))
      throw new InvalidOperationException("请等待互联连接成功。");
    var script = new JavaScriptSerializer();
    var payload = script.Deserialize<Dictionary<string, object>>(script.Serialize(request));
    payload["group"] = connectionGroup;
    string token = Guid.NewGuid().ToString("N"), directory = Path.Combine(stateDirectory, "commands");
    string temporary = Path.Combine(directory, token), requested = temporary + ".json";
    File.WriteAllText(temporary + ".tmp", script.Serialize(payload), new System.Text.UTF8Encoding(false));
    // The reply is registered only after the move succeeds, so a failed write leaves nothing
    // pending.
    File.Move(temporary + ".tmp", requested); pendingReplies.Add(temporary + ".reply", action);
  }

  /// <summary>
  /// Not attached: retry adoption and the account start each tick. Process gone: within 4 s of
  /// start with no result file, wait. For example, a tick 1 s after Start returns quietly, and from
  /// 4 s on the session is reported ended.
  /// </summary>
  private void PollBackground() {
    if (!background) { AttachBackground(); if (account != null && !HasStation) StartAccount(); return; }
    try {
      if (!InterconnectResume.Running) {
        string result = Path.Combine(stateDirectory, "background-" + backgroundId + ".json");
        if (!stopping && (DateTime.UtcNow - startRequested).TotalSeconds < 4 && !File.Exists(result)) return;
        // A managed sign-out finishes here once the process has exited.
        if (account != null && stopping) { signedOut(); return; }
        status.Text = stopping ? "已断开互联。" : "互联已断开。";
        // An unexpected exit with a result file shows that file's message instead of the generic
        // text.
        if (!stopping && File.Exists(result)) {
          var finished = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(result));
          status.Text = FieldText(finished, "message");
        }
        // Clears all session state, including the pasted code and the allow-work choice, so the
        // next connection starts from scratch.
        background = stopping = false; connectionGroup = null; pendingReplies.Clear(); pairing.Clear();
        allowWork.Checked = false;
        members.Text = "连接成功后，这里会显示对方电脑。"; sharedLogs.Clear(); ApplyControlState();
        return;
      }
      string statusFile = Path.Combine(stateDirectory, "status.json");
      if (!stopping && File.Exists(statusFile)) {
        var script = new JavaScriptSerializer();
        var item = script.Deserialize<Dictionary<string, object>>(File.ReadAllText(statusFile));
        // status.json can belong to another session, so it is used only when its resume_id matches
        // ours.
        if (FieldText(item, "resume_id") == backgroundId) {
          bool ready = !String.IsNullOrEmpty(connectionGroup); ReadStatus(item);
          // Controls are reapplied only when the group appears or disappears, not on every
          // one-second status read.
          if (ready != !String.IsNullOrEmpty(connectionGroup)) ApplyControlState();
          // The generated code is fetched only while the box is empty, on the manual composer
          // side.
          if (account == null && IsComposer && pairing.TextLength == 0) {
            string code = InterconnectResume.ConnectionCode(backgroundId);
            if (!String.IsNullOrEmpty(code)) { pairing.Text = code; ApplyControlState(); }
          }
        }
        // Keys are copied because entries are removed inside the loop.
        foreach (string replyPath in pendingReplies.Keys.ToArray()) {
          if (!File.Exists(replyPath)) continue;
          var reply = script.Deserialize<Dictionary<string, object>>(File.ReadAllText(replyPath));
          string action = pendingReplies[replyPath]; pendingReplies.Remove(replyPath);
          File.Delete(replyPath);
          if (FieldText(reply, "ok") != "True") status.Text = FieldText(reply, "error");
          else if (action == "plan") WorkspacePanels.Report(this, "互联分配预览",
            String.Join(Environment.NewLine, ArrayField(reply, "assignments").Select(AssignmentLine)));
        }
      }
    } catch (IOException) {
    } catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) {
      status.Text = "无法读取后台互联。" + error.Message;
    } catch (System.Security.Cryptography.CryptographicException error) {
      status.Text = "无法读取互联连接码。" + error.Message;
    }
  }

  /// <summary>
  /// Returns "" for a missing or null key. Booleans become "True"/"False", and other values use
  /// Convert.ToString with the current culture.
  /// </summary>
  private static string FieldText(Dictionary<string, object> source, string key) {
    object value; return source.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
  }
  private static IEnumerable<Dictionary<string, object>> ArrayField(Dictionary<string, object> source, string key) {
    // A missing key or a non-list value gives an empty sequence. Elements that are not objects are
    // skipped.
    object value; var values = source.TryGetValue(key, out value) ? value as System.Collections.IEnumerable : null;
    return values == null ? Enumerable.Empty<Dictionary<string, object>>() : values.OfType<Dictionary<string, object>>();
  }
  private static string GpuLine(Dictionary<string, object> device) {
    return FieldText(device, "name") + " · 显存可用 " + FieldText(device, "free_mib") + " / " + FieldText(device, "total_mib")
      + " MiB · 负载 " + FieldText(device, "percent") + "%";
  }
  /// <summary>
  /// Example: computer A, gpu G, first 1, last 50, target 1–100, phase rendering, frame_progress 20
  /// gives "A · G · 帧 1–50（原范围 1–100） · 渲染中 · 写出 20 帧". Estimated/measured appears only when there
  /// is no phase.
  /// </summary>
  private static string AssignmentLine(Dictionary<string, object> assignment) {
    string phase = FieldText(assignment, "phase"), error = FieldText(assignment, "error");
    string logicalRange = FieldText(assignment, "first") + "–" + FieldText(assignment, "last");
    string targetFirst = FieldText(assignment, "target_first"), targetLast = FieldText(assignment, "target_last");
    string targetRange = targetFirst + "–" + targetLast, received = FieldText(assignment, "received");
    string progress = FieldText(assignment, "frame_progress"), timeline = FieldText(assignment, "timeline");
    string waiting = FieldText(assignment, "waiting_for");
    return FieldText(assignment, "computer") + " · " + FieldText(assignment, "gpu") + " · 帧 " + logicalRange
      + (targetFirst.Length > 0 && targetRange != logicalRange ? "（原范围 " + targetRange + "）" : "")
      + (phase.Length == 0 ? (FieldText(assignment, "estimated") == "True" ? " · 型号估算" : " · 历史实测") : "")
      + (phase.Length > 0 ? " · " + FormatPhase(phase) : "")
      + (progress.Length > 0 ? " · 写出 " + progress + " 帧" : "")
      + (timeline.Length > 0 ? " · 时间线 " + timeline : "")
      + (received.Length > 0 ? " · 已验收 " + received + " 帧" : "")
      + (waiting.Length > 0 ? " · " + waiting : "")
      + (error.Length > 0 ? " · " + error : "");
  }

  /// <summary>
  /// Unknown phases are shown as received. Both completion phases map to the same text.
  /// </summary>
  internal static string FormatPhase(string phase) {
    switch (phase) {
      case "assigned": return "等待接手";
      case "confirming": return "已确认，等待 UE 交接";
      case "recovering_interruption": return "检查渲染断点";
      case "interrupted_paused": return "断点恢复已暂停";
      case "checking_gpu": return "检查显存";
      case "waiting_editor": return "等待 UE 退出";
      case "rendering": return "渲染中";
      case "resuming": return "正在续渲";
      case "encoding_mp4": return "正在合成 MP4";
      case "missing_frames": return "等待验收或补齐成品帧";
      case "completed": case "completed_reopen_failed": return "渲染完成";
      case "images_ready": return "成品帧已就绪";
      case "failed": return "失败";
      case "partial": return "部分完成";
      case "cancelled": return "已取消";
      default: return phase;
    }
  }

  /// <summary>
  /// Divides by 2^30 for GiB, so 5368709120 bytes gives " · 任务盘可用 5.0 GiB". A missing, unparseable
  /// or negative value gives an empty string.
  /// </summary>
  private static string DiskAvailability(Dictionary<string, object> item) {
    long free; return !long.TryParse(FieldText(item, "disk_free_bytes"), out free) || free < 0 ? ""
        : " · 任务盘可用 " + (free / 1073741824.0).ToString("F1") + " GiB";
  }

  private void ReadStatus(Dictionary<string, object> item) {
    try {
      string state = FieldText(item, "state"), error = FieldText(item, "error");
      string videoStatus = FieldText(item, "video_status");
      // Any state other than "connected" clears the group, which disables commands until the
      // connection returns.
      connectionGroup = state == "connected" ? FieldText(item, "group") : null;
      loadingProfile = true;
      // Mirrors the background pause state without triggering the holdWork handler.
      try { holdWork.Checked = FieldText(item, "paused") == "True"; } finally { loadingProfile = false; }
      var stations = ArrayField(item, "stations").ToArray();
      var online = stations.Where(peer => FieldText(peer, "online") == "True").ToArray();
      // The composer is recognized among online stations by the station id "compose".
      var composer = online.FirstOrDefault(peer => FieldText(peer, "id") == "compose");
      string text = state == "connected"
          ? (IsComposer ? (online.Length == 0 ? "连接已创建 · 等待另一台电脑加入"
            : "已连接 " + online.Length + " 台电脑")
            : (composer == null ? "正在等待主控电脑回应…" : "已连接主控 · " + FieldText(composer, "computer")))
          : state == "reconnecting" ? "连接中断 · 正在重连…"
          : state == "disconnected" ? "互联已断开。" : "正在验证连接…";
      // Managed mode replaces the connected text with wording that names the signed-in user or the
      // count of online render machines.
      if (account != null && state == "connected")
        text = IsComposer ? (online.Length == 0 ? "已登录 " + account.Username + " · 等待渲染电脑上线"
            : "自动同步中 · 已连接 " + online.Length + " 台渲染电脑")
            : (composer == null ? "已登录 " + account.Username + " · 等待主调度上线"
            : "自动同步中 · 主调度 " + FieldText(composer, "computer"));
      string moved = FieldText(item, "transferred");
      // A transfer count of "0" is hidden. The verb depends on the side: the composer receives, a
      // render machine sends.
      status.Text = text + (moved.Length > 0 && moved != "0"
          ? " · 已" + (IsComposer ? "接收 " : "发送 ") + moved + " 帧" : "")
        + (videoStatus.Length > 0 ? " · " + videoStatus : "")
        + (error.Length > 0 ? " · " + error : "");
      receivedDirectory = IsComposer ? FieldText(item, "directory") : null;
      open.Enabled = Directory.Exists(receivedDirectory);
      // The first line describes this machine, followed by its GPUs, then every station with its
      // GPUs, then the assignments.
      var lines = new List<string> { "本机 · " + (IsComposer ? "主控及合成" : holdWork.Checked ? "暂不接新渲染" : "渲染")
          + DiskAvailability(item) };
      lines.AddRange(ArrayField(item, "local_gpu").Select(gpu => "  " + GpuLine(gpu)));
      foreach (var peer in stations) {
        bool peerOnline = FieldText(peer, "online") == "True";
        string age = FieldText(peer, "heartbeat_age"), readyIssue = FieldText(peer, "ready_issue");
        lines.Add(FieldText(peer, "computer") + " · " + FieldText(peer, "role") + " · "
          + (peerOnline ? "在线" : age.Length == 0 ? "离线" : "离线 · " + age + " 秒未收到心跳")
          + (FieldText(peer, "paused") == "True" ? " · 暂不接新渲染" : "")
          + (peerOnline ? DiskAvailability(peer) : "")
          + (peerOnline && readyIssue.Length > 0 ? " · " + readyIssue : ""));
        lines.AddRange(ArrayField(peer, "gpus").Select(gpu => "  " + GpuLine(gpu)));
      }
      lines.AddRange(ArrayField(item, "assignments").Select(AssignmentLine));
      SetText(members, String.Join(Environment.NewLine, lines));
      // Each station's log is normalized to the platform newline and placed under its computer
      // name, with a blank line between stations.
      SetText(sharedLogs, String.Join(Environment.NewLine + Environment.NewLine,
        stations.Select(peer => FieldText(peer, "computer") + Environment.NewLine
          + FieldText(peer, "log").Replace("\r\n", "\n").Replace("\n", Environment.NewLine))));
    } catch (ArgumentException) { status.Text = "互联进程返回了无效状态。";
    } catch (InvalidOperationException) { status.Text = "互联状态暂时无法读取。"; }
  }

  /// <summary>
  /// Skips identical text, because reassigning a TextBox's text every second would reset its caret
  /// and scroll position.
  /// </summary>
  private static void SetText(TextBox control, string value) { if (control.Text != value) control.Text = value; }
}
