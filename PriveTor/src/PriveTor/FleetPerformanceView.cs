/*
 * Shows a side-by-side performance view of several machines. A sidebar lists machines and metrics
 * as checkboxes, and a scrollable board hosts a FleetSheet that draws the chosen machines and
 * metrics. Poll reads a snapshot and hands it to Apply. Apply updates the selection and keeps up
 * to 60 seconds of frames per machine. It rebuilds the machine list only when the machine set
 * changes; otherwise it just redraws the board. The arranging and building flags stop layout and
 * drawing from re-entering while controls are being moved or recreated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PriveTor;

internal sealed class FleetPerformanceView : UserControl
{
    private static readonly Color Paper = PerformanceChart.Paper;
    private static readonly Color Ink = PerformanceChart.Ink;
    private static readonly Color Muted = PerformanceChart.Muted;
    private static readonly Color Sidebar = WorkspaceStyle.Header;
    private static readonly Color Sand = PerformanceChart.Sand;
    /// <summary>
    /// The position of each entry is the index stored in metricChecks and passed to the sheet as a
    /// visible metric.
    /// </summary>
    internal static readonly string[] Metrics = {
        "GPU 利用率", "专用显存", "CPU 利用率", "系统内存", "磁盘读写", "网络收发",
    };
    private readonly FlowLayoutPanel machines = new();
    private readonly FlowLayoutPanel metrics = new();
    private readonly Panel side = new(), content = new(), board = new() { AutoScroll = true };
    private readonly Label summary = Words("", 10), interval = Words("", 10), stamp = Words("", 10);
    private readonly Label title = Words("多机性能", 22, true), machineHeading = Words("计算设备", 14, true), metricHeading = Words("监看指标", 10, true);
    private readonly WorkspaceButton byHost = WorkspaceStyle.Button("按设备"), byMetric = WorkspaceStyle.Button("按指标");
    private readonly CheckBox offline = new WorkspaceCheckBox { Text = "显示离线记录", AutoSize = false, FlatStyle = FlatStyle.Flat };
    /// <summary>
    /// Ids of the machines currently checked in the roster.
    /// </summary>
    private readonly HashSet<string> selected = new();
    /// <summary>
    /// Ids already seen in the current scope, so a machine is auto-selected only on its first
    /// appearance.
    /// </summary>
    private readonly HashSet<string> known = new();
    /// <summary>
    /// Frames per live machine, pruned to the 60 seconds before the snapshot time.
    /// </summary>
    private readonly Dictionary<string, List<PerformanceFrame>> history = new();
    private readonly CheckBox[] metricChecks = new CheckBox[Metrics.Length];
    private readonly FleetSheet sheet = new();
    private FleetPerformanceSnapshot snapshot = new();
    /// <summary>
    /// Machine list signature from the last Apply; a change triggers RebuildRoster.
    /// </summary>
    private string? fingerprint;
    /// <summary>
    /// Scope of the current data; when it changes, all selection and history is reset.
    /// </summary>
    private string? scope;
    private bool arranging, building, compareByMetric;

    internal FleetPerformanceView()
    {
        Dock = DockStyle.Fill;
        BackColor = Paper;
        ForeColor = Ink;
        Font = new Font("Microsoft YaHei UI", 10);
        side.BackColor = Sidebar;
        content.BackColor = Paper;
        board.BackColor = Paper;
        Controls.AddRange(new Control[] { side, content });
        stamp.TextAlign = ContentAlignment.MiddleRight; stamp.ForeColor = Muted;
        summary.ForeColor = Muted; metricHeading.ForeColor = Muted; offline.ForeColor = Muted;
        interval.ForeColor = Muted;
        foreach (var c in new[] { machines, metrics })
        {
            c.FlowDirection = FlowDirection.TopDown; c.WrapContents = false;
            c.Margin = Padding.Empty; c.Padding = Padding.Empty; c.AutoScroll = true;
        }
        side.Controls.AddRange(new Control[] { machineHeading, summary, machines, offline, metricHeading, metrics });
        for (var i = 0; i < Metrics.Length; i++)
        {
            var c = SideCheck(Metrics[i]); c.Height = 29; c.Checked = true;
            // Adding the handler after setting Checked means construction does not trigger a
            // redraw.
            StyleCheck(c, true); c.CheckedChanged += (_, _) => { StyleCheck(c, true); DrawBoard(); };
            metricChecks[i] = c; metrics.Controls.Add(c);
        }
        // Which machines are listed depends on this box, so the roster must be rebuilt.
        offline.CheckedChanged += (_, _) => RebuildRoster();
        byHost.AutoSize = byMetric.AutoSize = false;
        byHost.Click += (_, _) => SetMode(false);
        byMetric.Click += (_, _) => SetMode(true);
        content.Controls.AddRange(new Control[] { title, interval, stamp, byHost, byMetric, board });
        board.Controls.Add(sheet); byHost.Selected = true;
        Resize += (_, _) => ArrangeShell();
        ArrangeShell();
    }

    private static Label Words(string label, float size, bool bold = false) => new()
    {
        Text = label, Font = new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
    };
    private static CheckBox SideCheck(string name) => new WorkspaceCheckBox
    {
        Text = name, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
        AutoEllipsis = true, Padding = new Padding(7, 0, 2, 0), Margin = new Padding(0, 0, 0, 3),
        UseVisualStyleBackColor = false, AutoSize = false,
    };
    private static void StyleCheck(CheckBox b, bool metric)
    {
        // Metric boxes never get the Sand highlight; only checked machine boxes do.
        b.BackColor = b.Checked && !metric ? Sand : Sidebar;
        b.ForeColor = b.Checked ? Ink : Muted;
    }

    private void ArrangeShell()
    {
        // Guards against recursive layout and skips layout while the control is too small to
        // arrange.
        if (arranging || Width < 80 || Height < 60) return;
        arranging = true;
        try
        {
            var sideWidth = Width >= 1050 ? 192 : 155;
            side.SetBounds(0, 0, sideWidth, Height);
            content.SetBounds(sideWidth, 0, Math.Max(1, Width - sideWidth), side.Height);
            machineHeading.SetBounds(18, 18, sideWidth - 28, 34);
            summary.SetBounds(19, 55, sideWidth - 28, 26);
            // Each machine row is 48 px (a 45 px box plus a 3 px margin). With an 800 px sidebar
            // and 5 machines this gives min(max(80, 449), 240) = 240. With 12 machines it is
            // capped at 449, and the list scrolls.
            var rosterHeight = Math.Min(Math.Max(80, side.Height - 351), Math.Max(48, machines.Controls.Count * 48));
            machines.SetBounds(12, 89, sideWidth - 24, rosterHeight);
            var controlY = machines.Bottom + 4;
            offline.SetBounds(19, controlY, sideWidth - 31, 28);
            // When the offline box is hidden, the metric heading moves up into its space.
            metricHeading.SetBounds(19, controlY + (offline.Visible ? 47 : 17), sideWidth - 31, 27);
            metrics.SetBounds(12, metricHeading.Bottom + 4, sideWidth - 24,
                Math.Max(30, Math.Min(205, side.Height - metricHeading.Bottom - 9)));
            // When the rows overflow the roster height, 20 px is left for the vertical scrollbar.
            foreach (Control c in machines.Controls) c.Width = Math.Max(90, machines.Width - (machines.Controls.Count * 48 > rosterHeight ? 20 : 1));
            foreach (Control c in metrics.Controls) c.Width = Math.Max(90, metrics.Width - 3);
            var pageWidth = content.Width;
            var gutter = pageWidth > 850 ? 30 : 18;
            // 170 px is reserved on the right for the two mode buttons.
            title.SetBounds(gutter, 14, Math.Max(80, pageWidth - gutter * 2 - 170), 49);
            var rightEdge = pageWidth - gutter;
            byHost.SetBounds(rightEdge - 152, 24, 73, 32);
            byMetric.SetBounds(rightEdge - 73, 24, 73, 32);
            var innerWidth = Math.Max(2, pageWidth - gutter * 2);
            // The interval text takes 59% of the width, and the right-aligned stamp takes the
            // rest.
            var intervalWidth = (int)(innerWidth * .59);
            interval.SetBounds(gutter, 62, intervalWidth, 25);
            stamp.SetBounds(gutter + intervalWidth, 62, innerWidth - intervalWidth, 25);
            board.SetBounds(gutter, 93, innerWidth, Math.Max(1, content.Height - 108));
            DrawBoard();
        }
        finally { arranging = false; }
    }

    internal void Poll(string path)
    {
        try
        {
            // Read takes the current time and builds a snapshot from the file at path.
            Apply(FleetPerformanceSnapshot.Read(path, DateTimeOffset.Now));
        }
        catch (Exception ex)
        {
            // On failure, an empty historical snapshot is applied. Its empty scope resets
            // selection and history if it differs from the current scope. The exception message is
            // set after Apply, because Apply overwrites the interval text.
            Apply(new FleetPerformanceSnapshot { Scope = "", Stamp = "互联状态读取失败", Historical = true });
            interval.Text = ex.Message;
        }
    }

    /// <summary>
    /// Returns ids in snapshot order, so a selected id whose machine is gone is left out.
    /// </summary>
    internal string[] SelectedIds => snapshot.Machines.Where(x => selected.Contains(x.Id)).Select(x => x.Id).ToArray();

    internal void SetMode(bool compareMetric)
    {
        compareByMetric = compareMetric;
        byHost.Selected = !compareMetric; byMetric.Selected = compareMetric;
        DrawBoard();
    }

    internal void SelectComputer(string id, bool value)
    {
        // Setting Checked raises the box's handler, which updates selected and redraws. A machine
        // not currently listed, such as a hidden offline one, is ignored.
        foreach (CheckBox box in machines.Controls)
            if ((string?)box.Tag == id) { box.Checked = value; return; }
    }

    internal void Apply(FleetPerformanceSnapshot data)
    {
        if (scope != data.Scope)
        {
            scope = data.Scope; selected.Clear(); known.Clear(); history.Clear(); fingerprint = null;
        }
        snapshot = data;
        // Ids gone from this snapshot lose their history and selection.
        var ids = data.Machines.Select(m => m.Id).ToHashSet();
        foreach (var id in history.Keys.Where(id => !ids.Contains(id)).ToArray()) history.Remove(id);
        selected.IntersectWith(ids);
        foreach (var machine in data.Machines)
        {
            // A newly seen machine that is selectable by default is auto-selected while fewer than
            // three are selected.
            if (known.Add(machine.Id) && machine.SelectableByDefault && selected.Count < 3) selected.Add(machine.Id);
            // Historical snapshots and machines not selectable by default keep no frames.
            if (data.Historical || !machine.SelectableByDefault) { history.Remove(machine.Id); continue; }
            if (machine.SampleTime == 0) continue;
            if (!history.TryGetValue(machine.Id, out var frames)) history[machine.Id] = frames = new List<PerformanceFrame>();
            // A sample time going backwards means the series restarted, so the old frames are
            // dropped.
            if (frames.Count > 0 && machine.SampleTime < frames[frames.Count - 1].Time) frames.Clear();
            // Removes frames older than 60 000 ms before the snapshot time. With Time = 120 000,
            // frames before 60 000 are removed.
            frames.RemoveAll(f => f.Time < data.Time - 60000);
            // A repeated sample time does not add a duplicate frame.
            if (frames.Count == 0 || frames[frames.Count - 1].Time != machine.SampleTime)
            {
                var values = new Dictionary<string, double>();
                foreach (var reading in FleetSheet.Readings(machine))
                    if (reading.Value.HasValue) values[reading.Key] = reading.Value.Value;
                frames.Add(new PerformanceFrame { Time = machine.SampleTime, Values = values });
            }
        }
        // Forgetting departed ids lets a returning machine be auto-selected again.
        known.IntersectWith(ids); selected.IntersectWith(ids);
        stamp.Text = data.Stamp;
        // The text shows a waiting message when there is no data, the report date for historical
        // data, and otherwise the 60-second window's start and end times.
        interval.Text = data.Time == 0 ? "等待设备上报"
            : data.Historical ? "最近一次上报　 /　 " + DateTimeOffset.FromUnixTimeMilliseconds(data.Time).LocalDateTime.ToString("MM月dd日  HH:mm:ss")
            : "最近 60 秒　 /　 " + DateTimeOffset.FromUnixTimeMilliseconds(data.Time - 60000).LocalDateTime.ToString("HH:mm:ss") + " — " + DateTimeOffset.FromUnixTimeMilliseconds(data.Time).LocalDateTime.ToString("HH:mm:ss");
        // Only id, title, selectability and role form the signature, so other changes redraw
        // without rebuilding the roster.
        var shape = string.Join("|", data.Machines.Select(m => m.Id + "~" + m.Title + "~" + m.SelectableByDefault + "~" + m.Role));
        if (fingerprint != shape) { fingerprint = shape; RebuildRoster(); }
        else DrawBoard();
    }

    private void RebuildRoster()
    {
        // building stops box handlers and DrawBoard from acting while boxes are recreated.
        building = true; machines.SuspendLayout();
        try
        {
            while (machines.Controls.Count > 0) machines.Controls[0].Dispose();
            var absent = snapshot.Machines.Count(m => !m.SelectableByDefault);
            offline.Visible = absent > 0; offline.Text = "显示离线记录 (" + absent + ")";
            // A machine is listed if it is selectable by default, already selected, or offline
            // records are being shown.
            foreach (var machine in snapshot.Machines.Where(m => m.SelectableByDefault || selected.Contains(m.Id) || offline.Checked))
            {
                var box = SideCheck(machine.Title);
                box.Tag = machine.Id; box.Checked = selected.Contains(machine.Id); box.Height = 45;
                box.AccessibleDescription = machine.Role + "，" + machine.State;
                StyleCheck(box, false);
                box.CheckedChanged += (_, _) =>
                {
                    if (building) return;
                    if (box.Checked) selected.Add(machine.Id); else selected.Remove(machine.Id);
                    StyleCheck(box, false); DrawBoard();
                };
                machines.Controls.Add(box);
            }
        }
        finally { machines.ResumeLayout(); building = false; }
        // Roster height depends on the new box count, so the layout is redone. DrawBoard follows
        // because ArrangeShell can return early.
        ArrangeShell();
        DrawBoard();
    }

    private void DrawBoard()
    {
        // Drawing is skipped for a board too narrow to draw and during a roster rebuild.
        if (board.ClientSize.Width < 20 || building) return;
        var selectedMachines = snapshot.Machines.Where(m => selected.Contains(m.Id)).ToList();
        summary.Text = "已选 " + selectedMachines.Count + " 台";
        var visible = Enumerable.Range(0, Metrics.Length).Where(i => metricChecks[i]?.Checked == true).ToArray();
        sheet.SetData(selectedMachines, visible, history, snapshot.Time, snapshot.Historical, compareByMetric);
        var width = board.Width;
        var height = board.Height;
        var sheetHeight = sheet.MeasureHeight(width);
        // If the content overflows, it is re-measured at a width that leaves room for the vertical
        // scrollbar, because a narrower width may change its height.
        if (sheetHeight > height)
        {
            width = Math.Max(20, width - SystemInformation.VerticalScrollBarWidth - 2);
            sheetHeight = sheet.MeasureHeight(width);
        }
        // The sheet is at least as tall as the board, so the background fills it.
        var outer = new Size(width, Math.Max(height, sheetHeight));
        if (sheet.Size != outer) sheet.Size = outer;
        // A minimum height of zero when the content fits turns vertical scrolling off.
        board.AutoScrollMinSize = new Size(0, sheetHeight > height ? sheetHeight : 0);
        sheet.Invalidate();
    }
}
