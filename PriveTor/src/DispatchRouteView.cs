/*
 * A search box sits above a scrolling sheet of dispatch routes, one row per rendering station.
 * Bind stores the routes and the empty message, and every text change calls RefreshSheet, which
 * filters, groups by station key and rebuilds the sheet only when its text fingerprint changes.
 * Each station name is a link into OpenStation, which finds the host WorkspacePanels and shows
 * either a single receipt from CreateReceipt or a list of the station's routes. The routes, the
 * trimmed filter and the last fingerprint are the state these methods share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal sealed class DispatchRouteView : UserControl
{
    internal static readonly Color Paper = WorkspaceStyle.Paper;
    internal static readonly Color Ink = WorkspaceStyle.Ink;
    private static readonly Color Line = WorkspaceStyle.Line;
    private static readonly Color Muted = WorkspaceStyle.Muted;
    private static readonly Color Accent = Color.FromArgb(128, 96, 68);
    private static readonly Color Heading = Color.FromArgb(72, 58, 44);
    private static readonly Color DialogPaper = Color.FromArgb(255, 253, 249);
    private static readonly Color DetailFill = Color.FromArgb(249, 244, 233);
    private readonly TextBox query = new TextBox { Dock = DockStyle.Fill, AccessibleName = "按渲染设备、接收端或帧号定位", MaxLength = 120, BackColor = Color.White };
    private readonly Label count = Caption("");
    private readonly Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Paper };
    /// <summary>
    /// Starts as an empty array, so a refresh before Bind takes the empty-text branch.
    /// </summary>
    private DispatchRoute[] routes = new DispatchRoute[0];
    /// <summary>
    /// Text the sheet was last built from; RefreshSheet skips all rebuilding when the new text
    /// equals it.
    /// </summary>
    private string displayedLayout;
    private string emptyText = "等待设备分工回执。";

    internal DispatchRouteView()
    {
        Dock = DockStyle.Fill; BackColor = Paper; ForeColor = Ink;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8), BackColor = Paper };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 37));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var tools = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
        tools.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        var find = new Label { Text = "查设备或帧号", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 8, 0) };
        query.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        // Without Dock, the left and right anchors stretch the box across its cell while keeping
        // it vertically centred in the 37-pixel row.
        query.Dock = DockStyle.None;
        query.ForeColor = Ink;
        tools.Controls.Add(find, 0, 0); tools.Controls.Add(query, 1, 0); tools.Controls.Add(count, 2, 0);
        count.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        query.TextChanged += delegate { RefreshSheet(); };
        root.Controls.Add(tools, 0, 0); root.Controls.Add(scroll, 0, 1); Controls.Add(root);
    }

    internal void Bind(DispatchRoute[] value, string missing)
    {
        // missing becomes the message shown when the bound array has no routes at all.
        routes = value; emptyText = missing; RefreshSheet();
    }

    private static Label Caption(string text)
    {
        return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = Ink };
    }

    /// <summary>
    /// Trimmed, so typing only a trailing space leaves the fingerprint unchanged and causes no
    /// rebuild.
    /// </summary>
    private string Filter { get { return query.Text.Trim(); } }

    private void RefreshSheet()
    {
        // Keep a cheap fingerprint of what is actually on screen and only rebuild when the view changes.
        var shown = Array.FindAll(routes, r => r.Matches(Filter));
        // An empty routes array shows the bound message; routes that all fail the filter show the
        // no-match message instead.
        var fallback = routes.Length == 0 ? emptyText : "当前任务没有符合条件的设备或帧段。";
        // The fingerprint is the filter, then one tab-joined line per shown route. Example: filter
        // "" with routes A and B gives "\nA…\nB…". The filter is included because the receiver row
        // below depends on it even when the matched routes do not change.
        var next = shown.Length == 0 ? fallback : Filter + "\n" + string.Join("\n", Array.ConvertAll(shown,
            r => string.Join("\t", new[] { r.StationKey, r.Worker, r.Range, r.Receiver })));
        if (next == displayedLayout) return;
        displayedLayout = next;
        count.Text = shown.Length + " 条分工";
        scroll.SuspendLayout();
        try
        {
            while (scroll.Controls.Count > 0) scroll.Controls[0].Dispose();
            // The return still passes through finally, so layout is resumed.
            if (shown.Length == 0) { var empty = Caption(fallback); empty.Padding = new Padding(12); scroll.Controls.Add(empty); return; }
            var sheet = new TableLayoutPanel {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4, RowCount = 1, Padding = new Padding(6), Margin = Padding.Empty, BackColor = Paper
            };
            // 19+26+27+28 adds up to 100 percent.
            foreach (var percent in new[] { 19, 26, 27, 28 }) sheet.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, percent));
            // Row 0 is the header; AddStationRow appends every further row.
            sheet.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            var heads = new[] { "设备", "本轮职责", "负责帧段", "交付去向" };
            for (var i = 0; i < heads.Length; i++) { var h = Caption(heads[i]); h.ForeColor = Muted; sheet.Controls.Add(h, i, 0); }
            sheet.CellPaint += delegate(object sender, TableLayoutCellPaintEventArgs e)
            {
                var b = e.CellBounds;
                using (var rule = new Pen(Line)) e.Graphics.DrawLine(rule, b.Left, b.Bottom - 1, b.Right, b.Bottom - 1);
            };
            // The receiver is taken from the first shown route only.
            var host = shown[0].Receiver;
            // Grouping ignores case, and each group's first route supplies the displayed worker
            // name.
            var renderers = shown.GroupBy(r => r.StationKey, StringComparer.OrdinalIgnoreCase).ToArray();
            // A receiver that renders nothing itself still gets its own row covering the whole film.
            if (!string.IsNullOrWhiteSpace(host) && !renderers.Any(g => Same(g.First().Worker, host)) &&
                (Filter.Length == 0 || host.IndexOf(Filter, StringComparison.OrdinalIgnoreCase) >= 0))
                AddStationRow(sheet, null, host, "互联派单、接收与合成", "全片接收", "齐片后合成");
            foreach (var g in renderers)
            {
                var first = g.First(); var isReceiver = Same(first.Worker, host);
                var ranges = g.Select(r => r.Range).Distinct().ToArray();
                // One distinct range is shown as-is; three distinct ranges show the first range
                // plus a "共 3 段" line.
                var visible = ranges.Length == 1 ? ranges[0] : ranges[0] + Environment.NewLine + "共 " + ranges.Length + " 段";
                // The destination depends only on the receiver: still unknown, this station
                // itself, or another machine.
                var destination = string.IsNullOrWhiteSpace(host) ? "接收端待上报" : (isReceiver ? "本机收片，齐片后合成" : "交给 " + host);
                AddStationRow(sheet, g.Key, first.Worker, isReceiver ? "渲染、接收与合成" : "分段渲染", visible, destination);
            }
            scroll.Controls.Add(sheet);
        } finally { scroll.ResumeLayout(true); }
    }

    private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

    private void AddStationRow(TableLayoutPanel sheet, string key, string name, string duty, string range, string destination)
    {
        // The post-increment returns the old count, so the first station row gets index 1,
        // directly under the header.
        int row = sheet.RowCount++; sheet.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        var nameLink = new LinkLabel { Text = name, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            LinkColor = Ink, ActiveLinkColor = Accent, VisitedLinkColor = Ink, LinkBehavior = LinkBehavior.AlwaysUnderline,
            AutoEllipsis = true, AccessibleName = "查看 " + name + " 的职责" };
        // Each row's handler captures its own key and name.
        nameLink.LinkClicked += delegate { OpenStation(key, name); };
        sheet.Controls.Add(nameLink, 0, row);
        sheet.Controls.Add(Caption(duty), 1, row); sheet.Controls.Add(Caption(range), 2, row); sheet.Controls.Add(Caption(destination), 3, row);
    }

    private void OpenStation(string key, string name)
    {
        // The conditional binds looser than &&. A receiver row (null key) selects every route
        // whose receiver is that name and ignores the filter. A station row needs a matching key
        // and the current filter.
        var own = Array.FindAll(routes, r => key == null ? Same(r.Receiver, name) : Same(r.StationKey, key) && r.Matches(Filter));
        var panels = WorkspacePanels.Find(this);
        // Nothing opens when there are no matching routes or no WorkspacePanels host is found.
        if (own.Length == 0 || panels == null) return;
        // A station with exactly one route gets the detailed receipt. Receiver rows always get the
        // list.
        if (key != null && own.Length == 1) { panels.Show(CreateReceipt(own[0]), null); return; }
        var view = ReceiptView(name);
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, BackColor = DetailFill, ForeColor = Ink,
            BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable, FullRowSelect = true,
            AccessibleName = "职责涉及的帧段" };
        var intro = Caption(key == null ? name + " 负责接收以下渲染设备的片段。" : name + " 负责以下帧段。"); intro.Dock = DockStyle.Top; intro.Height = 37;
        var heads = new[] {"渲染设备","负责帧段","已写出","已验收","状态"};
        var widths = new[] {130,145,85,100,150};
        for (var i = 0; i < heads.Length; i++) list.Columns.Add(heads[i], widths[i]);
        // Each route supplies its own cells for the five columns.
        list.Items.AddRange(Array.ConvertAll(own, r => new ListViewItem(r.ReceiptCells())));
        // Intro is added after the list so that it docks to the top first and the Fill list takes
        // the remaining space.
        view.Padding = new Padding(16); view.Controls.Add(list); view.Controls.Add(intro);
        panels.Show(view, null);
    }

    private WorkspacePanel ReceiptView(string name)
    {
        // Reuses this control's font so the panel's text matches the sheet.
        return new WorkspacePanel { Text = name + " · 设备职责", Font = Font, ForeColor = Ink, BackColor = DialogPaper };
    }

    internal WorkspacePanel CreateReceipt(DispatchRoute route)
    {
        // A blank receiver is shown as a waiting message instead of empty text.
        var receiver = string.IsNullOrWhiteSpace(route.Receiver) ? "等待主控上报" : route.Receiver;
        var view = ReceiptView(route.Worker);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), RowCount = 3, ColumnCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Title row 33, duty row 36; the detail grid fills the rest.
        foreach (var height in new[] { 33, 36 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var title = Caption(route.Worker + " · 渲染帧段"); title.ForeColor = Heading;
        title.Font = new Font(Font.FontFamily, 15, System.Drawing.FontStyle.Bold);
        layout.Controls.Add(title, 0, 0);
        // Three wordings: worker and receiver are the same machine, receiver unknown, or hand-off
        // to the named receiver.
        var duty = Caption(Same(route.Receiver, route.Worker) ? "本机渲染该段，并负责接收与合成。" :
            (string.IsNullOrWhiteSpace(route.Receiver) ? route.Worker + " 渲染该段，接收端待上报。" : route.Worker + " 渲染该段，交给 " + receiver + " 接收与合成。"));
        layout.Controls.Add(duty, 0, 1);
        var detail = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3,
            BackColor = DetailFill, Padding = new Padding(0, 6, 0, 6) };
        for (var i = 0; i < 2; i++) detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (var i = 0; i < 3; i++) detail.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));
        var names = new[] { "执行设备", "接收与合成", "负责帧段", "连接与进度", "已写出", "已验收（原帧段）" };
        var values = new[] { route.Worker, receiver, route.Range, route.Status, route.Written, route.Accepted };
        // Six label/value pairs fill the 2×3 grid row by row; i=3 lands in column 1, row 1.
        for (var i = 0; i < names.Length; i++) { detail.Controls.Add(Caption(names[i] + Environment.NewLine + values[i]), i % 2, i / 2); }
        layout.Controls.Add(detail, 0, 2);
        view.Controls.Add(layout);
        return view;
    }
}
