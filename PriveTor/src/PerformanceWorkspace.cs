using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PriveTor;

/// <summary>
/// The local performance tab. The page the window builds (its hardware status rows) sits docked at
/// the top at its own height; below it one PerformanceChart per resource of this computer shares a
/// 60-second history that is sampled once a second while the tab is visible.
/// </summary>
internal sealed class PerformanceWorkspace : Control
{
    private readonly Panel board = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = PerformanceChart.Paper };
    private readonly List<PerformanceFrame> frames = new List<PerformanceFrame>();
    private readonly List<PerformanceChart> charts = new List<PerformanceChart>();
    private readonly Timer timer = new Timer { Interval = 1000 };
    private PerformanceSource source;
    private PerformanceGpuReading gpuReading;
    private bool sampling;

    private new int DeviceDpi { get { using (Graphics graphics = CreateGraphics()) return (int)Math.Round(graphics.DpiX); } }
    private new int LogicalToDeviceUnits(int value) { return (int)Math.Round(value * DeviceDpi / 96.0); }

    internal PerformanceWorkspace(Control page)
    {
        Dock = DockStyle.Fill;
        BackColor = PerformanceChart.Paper;
        page.Dock = DockStyle.Top;
        // Docking runs from the last control added, so the page takes the top before the board fills the rest.
        Controls.Add(board);
        Controls.Add(page);
        board.Resize += delegate { Arrange(); };
        // Sampling runs only while the tab can be seen; the history is kept, and the gap while it
        // was hidden breaks the traces. Mono raises VisibleChanged when the page is shown but not
        // when it is hidden, so a tick that finds the page hidden stops the timer.
        timer.Tick += delegate { if (Visible) Sample(); else timer.Stop(); };
        VisibleChanged += delegate { timer.Enabled = Visible; if (Visible) Sample(); };
    }

    /// <summary>
    /// Temperature and board power from the window's hardware probe. They are added to the frames
    /// of the one GPU with the same name as "&lt;id&gt;.temperature" and "&lt;id&gt;.watts" while the reading
    /// is at most 10 seconds old.
    /// </summary>
    internal void Apply(PerformanceGpuReading reading) { gpuReading = reading; }

    private async void Sample()
    {
        // One read at a time; a tick that arrives while a read is still running is skipped.
        if (sampling || IsDisposed) return;
        sampling = true;
        try
        {
            // Opening the counters and listing the adapters takes a moment, so it is done off the
            // window thread the first time the tab is shown.
            if (source == null) source = await Task.Run(() => new PerformanceSource());
            if (IsDisposed) return;
            if (charts.Count == 0)
            {
                foreach (var resource in source.Resources)
                {
                    var chart = new PerformanceChart(resource, frames, () => source.Cores);
                    charts.Add(chart); board.Controls.Add(chart);
                }
                Arrange();
            }
            // A window of 5 seconds: a tick delayed longer than that (the tab was hidden, the
            // computer slept) starts the rates afresh.
            var frame = await Task.Run(() => source.Read(5.0));
            if (IsDisposed) return;
            var reading = gpuReading;
            var gpus = source.Adapters.Where(a => reading != null && String.Equals(a.Name, reading.Adapter, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (gpus.Length == 1 && Math.Abs(frame.Time - reading.Time) <= 10000)
            {
                if (reading.Temperature != null) frame.Values[gpus[0].Id + ".temperature"] = reading.Temperature.Value;
                if (reading.Watts != null) frame.Values[gpus[0].Id + ".watts"] = reading.Watts.Value;
            }
            frames.Add(frame);
            // The charts draw the last 60 seconds; anything older is dropped.
            frames.RemoveAll(f => f.Time < frame.Time - 60000);
            foreach (var chart in charts) chart.RefreshFrame();
        }
        finally
        {
            sampling = false;
            // A dispose that came while a read was running leaves the source to be closed here.
            if (IsDisposed && source != null) { source.Dispose(); source = null; }
        }
    }

    /// <summary>
    /// Charts are 360 logical pixels tall in one to three columns by width (three from 1000, two
    /// from 640 logical pixels), scrolling when they do not fit; the scroll bar's width is then left
    /// free.
    /// </summary>
    private void Arrange()
    {
        if (charts.Count == 0 || board.Width < 20) return;
        int gap = LogicalToDeviceUnits(12), height = LogicalToDeviceUnits(360), width = board.Width;
        int columns = width >= LogicalToDeviceUnits(1000) ? 3 : width >= LogicalToDeviceUnits(640) ? 2 : 1;
        if ((charts.Count + columns - 1) / columns * (height + gap) - gap > board.Height) width -= SystemInformation.VerticalScrollBarWidth;
        int cell = (width - gap * (columns - 1)) / columns;
        for (int i = 0; i < charts.Count; i++)
            charts[i].SetBounds(i % columns * (cell + gap), i / columns * (height + gap) + board.AutoScrollPosition.Y, cell, height);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            timer.Dispose();
            if (!sampling && source != null) { source.Dispose(); source = null; }
        }
        base.Dispose(disposing);
    }
}
