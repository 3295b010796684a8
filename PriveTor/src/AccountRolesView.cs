/*
 * Shows the devices registered to an account and lets the user pick which one holds the "compose"
 * role (primary scheduler), with every other device shown as a compute worker. Bind is called from
 * outside with the account and its devices, and it refreshes the labels and the list. The
 * setPrimary button passes the selected device id to the injected choose callback. Demoting a
 * device is a two-step handoff: setWorker records pendingWorker, then setPrimary confirms another
 * device as the new primary. The busy, pendingWorker and roster fields decide button state, so
 * UpdateButtons runs after each change to them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class AccountRolesView : WorkspacePanel
{
    private readonly ListView list = new ListView
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        AccessibleName = "已登记设备"
    };
    private readonly Label primary = WorkspaceStyle.Label("", 10.0f, false);
    private readonly Label notice = WorkspaceStyle.Label("", 10.0f, false);
    private readonly WorkspaceButton setPrimary = WorkspaceStyle.Button("设为主调度", null);
    private readonly WorkspaceButton setWorker = WorkspaceStyle.Button("设为子计算", null);
    private readonly WorkspaceButton cancelHandoff = WorkspaceStyle.Button("取消", null);
    /// <summary>
    /// Starts empty so that DisplayName and UpdateButtons work before the first Bind.
    /// </summary>
    private RenderAccountDevice[] roster = new RenderAccountDevice[0];
    /// <summary>
    /// While this is non-null the view is in handoff mode: setPrimary reads "确认分配" and setWorker is
    /// replaced by cancelHandoff.
    /// </summary>
    private RenderAccountDevice pendingWorker;
    private bool busy;
    /// <summary>
    /// Holds the local device id plus each device's id, name and role, one per line. Bind rebuilds
    /// the list only when this text changes.
    /// </summary>
    private string fingerprint;

    internal AccountRolesView(Func<string, Task> choose)
    {
        Text = "设备角色";
        TableLayoutPanel root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 10, 24, 14),
            RowCount = 4,
            ColumnCount = 1,
            Margin = Padding.Empty
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38.0f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46.0f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30.0f));

        primary.Text = "正在读取设备…";
        root.Controls.Add(primary, 0, 0);

        list.Columns.Add("电脑", 315);
        list.Columns.Add("角色", 125);
        list.SizeChanged += delegate
        {
            // For example, a client width of 500 with a 17-pixel scrollbar gives 480, which splits
            // into columns of 336 and 144. Narrow views are floored at 240, which gives 168 and
            // 72.
            int width = Math.Max(240, list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 3);
            list.Columns[0].Width = width * 7 / 10;
            list.Columns[1].Width = width - list.Columns[0].Width;
        };
        root.Controls.Add(list, 0, 1);

        setPrimary.Primary = true;
        FlowLayoutPanel actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            Padding = new Padding(0, 5, 0, 0)
        };
        actions.Controls.Add(setPrimary);
        actions.Controls.Add(setWorker);
        actions.Controls.Add(cancelHandoff);
        root.Controls.Add(actions, 0, 2);

        notice.AccessibleName = "角色分配状态";
        root.Controls.Add(notice, 0, 3);
        Controls.Add(root);
        InitialFocus = list;

        list.SelectedIndexChanged += delegate { UpdateButtons(); };
        setWorker.Click += delegate
        {
            RenderAccountDevice device = Selected;
            if (device == null || busy) return;
            // A device already in the render role needs no handoff, so the click only reports
            // that.
            if (device.role == "render")
            {
                ShowStatus(DisplayName(device) + " 已是子计算。");
                return;
            }
            // A handoff needs another device to take over as primary.
            if (roster.Length < 2) return;
            pendingWorker = device;
            ShowStatus("请选择接任主调度的电脑，再点「确认分配」。");
            UpdateButtons();
            list.Select();
        };
        cancelHandoff.Click += delegate
        {
            pendingWorker = null;
            ShowStatus("");
            UpdateButtons();
        };
        setPrimary.Click += async delegate
        {
            RenderAccountDevice device = Selected;
            if (device == null || device.role == "compose" || busy) return;
            // The device waiting to become a worker cannot also be confirmed as the new primary.
            if (pendingWorker != null && device.id == pendingWorker.id) return;
            busy = true;
            UpdateButtons();
            ShowStatus("正在分配设备角色…");
            // The finally block clears busy even if choose throws, and the exception still escapes
            // the handler. The IsDisposed check stops it touching controls of a panel closed
            // during the await.
            try { await choose(device.id); }
            finally
            {
                if (!IsDisposed)
                {
                    busy = false;
                    UpdateButtons();
                }
            }
        };
        UpdateButtons();
    }

    internal void Bind(RenderAccountSession account, RenderAccountDevice[] devices, bool changed = false)
    {
        roster = devices;
        // Null means no device is primary yet.
        RenderAccountDevice compose = devices.FirstOrDefault(delegate(RenderAccountDevice device) { return device.role == "compose"; });
        primary.Text = devices.Length == 0 ? "正在读取设备…"
            : compose == null ? "请选择一台电脑作为主调度。"
            : "当前主调度 · " + DisplayName(compose);
        // The hint is added only when this is the sole device, with a full stop inserted first
        // when the text lacks one, e.g. after "当前主调度 · X".
        if (devices.Length == 1) primary.Text += (primary.Text.EndsWith("。") ? "" : "。") + "其他电脑登录同一账号后会显示在这里。";
        // A reported change names the new primary, and also the demoted device if a handoff was
        // pending. The handoff then ends.
        if (changed && compose != null)
        {
            ShowStatus(pendingWorker == null
                ? "已将 " + DisplayName(compose) + " 设为主调度。"
                : "已将 " + DisplayName(pendingWorker) + " 设为子计算，" + DisplayName(compose) + " 接任主调度。");
            pendingWorker = null;
        }
        else if (!busy && pendingWorker != null && compose != null && compose.id != pendingWorker.id)
        {
            ShowStatus(DisplayName(pendingWorker) + " 已是子计算。");
            pendingWorker = null;
        }
        string next = account.DeviceId + "\n" + string.Join("\n", devices.Select(
            delegate(RenderAccountDevice device) { return device.id + " " + device.name + " " + device.role; }));
        // An unchanged roster keeps the existing items and selection, but busy or pendingWorker
        // may have changed, so the buttons still refresh.
        if (next == fingerprint)
        {
            UpdateButtons();
            return;
        }
        fingerprint = next;
        // The selection is remembered by id, because Clear drops the items and the new ones are
        // built from the new device objects.
        RenderAccountDevice selected = Selected;
        list.BeginUpdate();
        try
        {
            list.Items.Clear();
            foreach (RenderAccountDevice device in devices)
            {
                string subject = DisplayName(device);
                if (device.id == account.DeviceId) subject += "（本机）";
                ListViewItem item = new ListViewItem(new string[]
                {
                    subject,
                    device.role == "compose" ? "主调度" : "子计算"
                });
                item.Tag = device;
                list.Items.Add(item);
                if (selected != null && device.id == selected.id) item.Selected = true;
            }
        }
        finally { list.EndUpdate(); }
        UpdateButtons();
    }

    internal void ShowStatus(string text) { notice.Text = text; }

    private RenderAccountDevice Selected
    {
        get { return list.SelectedItems.Count == 0 ? null
            : list.SelectedItems[0].Tag as RenderAccountDevice; }
    }

    private string DisplayName(RenderAccountDevice device)
    {
        bool duplicate = roster.Any(delegate(RenderAccountDevice other)
        { return other.id != device.id && string.Equals(other.name, device.name, StringComparison.OrdinalIgnoreCase); });
        // Names that match another device's name case-insensitively get the first six characters
        // of the id appended, e.g. two devices named "Studio" become "Studio · " plus each id
        // prefix.
        return duplicate ? device.name + " · " + device.id.Substring(0, 6) : device.name;
    }

    private void UpdateButtons()
    {
        RenderAccountDevice device = Selected;
        // The label and the accessible name switch together when handoff mode starts or ends.
        setPrimary.Text = setPrimary.AccessibleName = pendingWorker == null ? "设为主调度" : "确认分配";
        setPrimary.Enabled = !busy && device != null && device.role != "compose"
            && (pendingWorker == null || device.id != pendingWorker.id);
        setWorker.Visible = pendingWorker == null;
        // This stays enabled for a render device so that clicking it can report the device's
        // status. Any other device needs at least two in the roster.
        setWorker.Enabled = !busy && device != null
            && (device.role == "render" || roster.Length > 1);
        cancelHandoff.Visible = pendingWorker != null;
        cancelHandoff.Enabled = !busy;
    }
}
