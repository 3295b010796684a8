/*
 * Paints a one-minute history graph for one resource from a shared, time-ordered list of sampled
 * frames, treating the last element as the newest. RefreshFrame must run after the list changes:
 * for CPU it rebuilds the ordered per-processor key list, then refreshes the accessibility text
 * and invalidates. OnPaint draws the header and picks a layout by resource.Kind. Each layout calls
 * Plot, which captions the latest value and hands the series to the static Trace for a
 * line-and-area graph.
 */
using System;
using System.Collections.Generic;
using PriveTor;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

namespace PriveTor
{
    internal sealed class PerformanceChart : Control
    {
        internal static readonly Color Paper = DispatchRouteView.Paper;
        internal static readonly Color Ink = DispatchRouteView.Ink;
        internal static readonly Color Brown = Color.FromArgb(128, 96, 68);
        internal static readonly Color Muted = Color.FromArgb(117, 95, 71);
        internal static readonly Color Sand = Color.FromArgb(233, 224, 210);
        internal static readonly Color Rule = Color.FromArgb(224, 217, 207);
        internal static readonly Color Grid = Color.FromArgb(235, 230, 222);
        internal static readonly Color Area = Color.FromArgb(238, 231, 220);
        /// <summary>
        /// Held by reference, not copied. The chart only reads it, so the owner's later appends
        /// show up on the next repaint.
        /// </summary>
        private readonly List<PerformanceFrame> frames;
        private readonly PerformanceResource resource;
        private readonly Func<int> coreCount;
        private readonly Font title = new Font("Microsoft YaHei UI", 22f, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font text = new Font("Microsoft YaHei UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font small = new Font("Microsoft YaHei UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font number = new Font("Segoe UI", 29f, FontStyle.Regular, GraphicsUnit.Pixel);
        /// <summary>
        /// Per-logical-processor series keys in drawing order. RefreshFrame replaces this only when
        /// frames exist and the kind is "cpu", so otherwise the previous array stays.
        /// </summary>
        private string[] logical = new string[0];

        internal PerformanceChart(PerformanceResource resource, List<PerformanceFrame> frames, Func<int> coreCount)
        {
            this.resource = resource;
            this.frames = frames;
            this.coreCount = coreCount;
            BackColor = Paper;
            TabStop = false;
            AccessibleRole = AccessibleRole.Graphic;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Null prints an em dash. The invariant culture keeps '.' as the decimal separator
        /// whatever the user's locale.
        /// </summary>
        internal static string Number(double? value, string format) { return value == null ? "—" : value.Value.ToString(format, System.Globalization.CultureInfo.InvariantCulture); }

        internal void RefreshFrame()
        {
            // Keys shaped "cpu.a,b" sort by a*65536+b, so "cpu.0,3" gives 3 and sorts before
            // "cpu.1,0", which gives 65536. Any other shape gets long.MaxValue and sorts last;
            // "cpu.total" is excluded.
            if (frames.Count > 0 && resource.Kind == "cpu") logical = frames[frames.Count - 1].Values.Keys.Where(k => k.StartsWith("cpu.", StringComparison.Ordinal) && k != "cpu.total").OrderBy(k =>
            {
                string[] p = k.Substring(4).Split(','); int a, b;
                return p.Length != 2 || !int.TryParse(p[0], out a) || !int.TryParse(p[1], out b) ? long.MaxValue : a * 65536L + b;
            }).ToArray();
            AccessibleName = resource.Title + "，" + resource.Model;
            // Screen readers get the latest formatted value, or the waiting text before any
            // sample.
            AccessibleDescription = frames.Count == 0 ? "等待采样" : resource.Value(frames[frames.Count - 1]) + "，最近六十秒"; Invalidate();
        }

        internal static void Label(Graphics g, string s, Font font, Color color, float x, float y, float w, float h, bool right = false)
        {
            // Drawing into a rectangle of one unit or less is skipped outright.
            if (w <= 1f || h <= 1f) return;
            using (var b = new SolidBrush(color)) using (var f = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, Alignment = right ? StringAlignment.Far : StringAlignment.Near, LineAlignment = StringAlignment.Center }) g.DrawString(s, font, b, new RectangleF(x, y, w, h), f);
        }

        /// <summary>
        /// Maps frames from the 60-second window ending at end onto rect; when end is 0, the window
        /// ends at the newest frame's time. With width 600, a frame 30 s into the window lands at
        /// Left+300. A value of 50 against maximum 100 with height 102 lands at Bottom-1-50. Values
        /// clamp to [0, maximum].
        /// </summary>
        internal static void Trace(Graphics g, RectangleF rect, IList<PerformanceFrame> frames, string key, double maximum, bool grid, long end = 0, int gap = 5600)
        {
            // Returning here prevents a division by a zero, negative or NaN maximum.
            if (rect.Width < 2f || rect.Height < 2f || maximum <= 0 || double.IsNaN(maximum)) return;
            if (grid) using (Pen p = new Pen(Grid, 1f))
                {
                    // Five vertical lines split the minute into 10-second columns, and two
                    // horizontal lines split the height into thirds.
                    for (int i = 1; i < 6; i++) { float x = rect.Left + rect.Width * i / 6f; g.DrawLine(p, x, rect.Top, x, rect.Bottom); }
                    for (int i = 1; i < 3; i++) { float y = rect.Top + rect.Height * i / 3f; g.DrawLine(p, rect.Left, y, rect.Right, y); }
                }
            if (frames.Count > 0)
            {
                long start = (end == 0 ? frames[frames.Count - 1].Time : end) - 60000L; long last = 0; var points = new List<PointF>();
                using (Pen pen = new Pen(Brown, grid ? 1.65f : 1.3f))
                using (SolidBrush wash = new SolidBrush(Color.FromArgb(145, Area)))
                {
                    // Ends the current run of points: two or more become a filled area down to the
                    // bottom plus a line, and a single point becomes a 2-unit dot. The buffer is
                    // then emptied.
                    Action flush = () =>
                    {
                        if (points.Count >= 2) { var fill = new List<PointF>(points) { new PointF(points[points.Count - 1].X, rect.Bottom), new PointF(points[0].X, rect.Bottom) }; g.FillPolygon(wash, fill.ToArray()); g.DrawLines(pen, points.ToArray()); }
                        else if (points.Count == 1) using (Brush dot = pen.Brush) g.FillEllipse(dot, points[0].X - 1f, points[0].Y - 1f, 2f, 2f); points.Clear();
                    };
                    foreach (var f in frames)
                        if (f.Time >= start && f.Time <= start + 60000L)
                        {
                            double? v = f.Get(key);
                            // A missing value, or a time jump larger than gap milliseconds (5600
                            // by default), breaks the trace. Because last starts at 0, the first
                            // frame also flushes, which does nothing on an empty buffer.
                            if (v == null || f.Time - last > gap) flush();
                            if (v != null) points.Add(new PointF(rect.Left + (float)((f.Time - start) / 60000.0 * rect.Width), rect.Bottom - 1f - (float)(Math.Max(0, Math.Min(maximum, v.Value)) / maximum * Math.Max(1f, rect.Height - 2f))));
                            last = f.Time;
                        }
                    flush();
                }
            }
            if (grid) using (Pen p = new Pen(Rule, 1f)) g.DrawRectangle(p, rect.Left, rect.Top, rect.Width, rect.Height);
        }

        /// <summary>
        /// The value column takes 48% of the width, capped at 108, and is right-aligned; the label
        /// gets the remaining width.
        /// </summary>
        private void Caption(Graphics g, string label, string val, float x, float y, float w) { float vw = Math.Min(w * .48f, 108f); Label(g, label, small, Muted, x, y, w - vw, 19f); Label(g, val, small, Ink, x + w - vw, y, vw, 19f, true); }
        private void Plot(Graphics g, string caption, string key, double max, string tail, float x, float y, float w, float h)
        {
            // Reads the newest frame directly, so Plot relies on OnPaint having already returned
            // when the list is empty.
            double? v = frames[frames.Count - 1].Get(key);
            // GiB, Mb/s and MiB/s get one decimal and other units none. "%" is appended without a
            // space, other units with one.
            string value = Number(v, tail == "GiB" || tail == "Mb/s" || tail == "MiB/s" ? "0.0" : "0") + (tail == "%" ? "" : " ") + tail;
            // For memory the caption becomes "used / capacity", for example "7.3 / 15.9 GiB".
            if (tail == "GiB" && v != null) value = Number(v, tail == "GiB" || tail == "Mb/s" || tail == "MiB/s" ? "0.0" : "0") + " / " + Number(max, "0.0") + " GiB";
            Caption(g, caption, v == null ? "未提供" : value, x, y, w);
            Trace(g, new RectangleF(x + 1, y + 21, w - 2, Math.Max(6f, h - 21)), frames, key, max, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); Graphics g = e.Graphics;
            // Everything below is laid out in 96-DPI units; W and H subtract the side margins and
            // the 8-unit top offset applied next.
            float scale = g.DpiX / 96f; g.ScaleTransform(scale, scale);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit; g.SmoothingMode = SmoothingMode.AntiAlias;
            float W = Width / scale - 26f, H = Height / scale - 20f; if (W < 40 || H < 45) return;
            g.TranslateTransform(13, 8); using (Pen p = new Pen(Rule, 1f)) g.DrawLine(p, 0, 0, W, 0);
            // Under 330 units of height, the headline value switches from the large numeric font
            // to the body font.
            bool compact = H < 330; Label(g, resource.Title, title, Ink, 0, 6, W * .6f, 33); if (frames.Count == 0) { Label(g, "等待采样", text, Muted, 0, 43, W, 27); return; }
            var f = frames[frames.Count - 1]; Label(g, resource.Value(f), compact ? text : number, Brown, W * .49f, 6, W * .51f, 34, true);
            Label(g, resource.Model, small, Muted, 0, 40, W, 20); float y = 66; switch (resource.Kind) { case "cpu": DrawCpu(g, f, y, W, H); break; case "mem": DrawMemory(g, f, y, W, H); break; case "gpu": DrawGpu(g, f, y, W, H); break; default: DrawIo(g, f, y, W, H); break; }
        }

        private void DrawCpu(Graphics g, PerformanceFrame f, float y, float w, float h)
        {
            // Falls back to one total-usage plot when there are no per-processor keys, more than
            // 64 of them, or less than 90 units of height.
            int n = logical.Length; float available = h - y; if (n == 0 || n > 64 || available < 90) { Plot(g, "CPU 总利用率", "cpu.total", 100, "%", 0, y, w, Math.Max(30, available - 4)); return; }
            // Four or fewer processors share one row. From 5 to 16 processors use 4 columns, or 8
            // when the area is at least 415 wide and under 235 tall. Above 16 always use 8.
            // Example: 12 processors at w=500, available 200 gives 8 columns and (12+7)/8 = 2
            // rows.
            int columns = n <= 4 ? n : (n <= 16 ? ((w >= 415 && available < 235) ? 8 : 4) : 8), rows = (n + columns - 1) / columns;
            Label(g, n + " 个逻辑处理器", small, Muted, 0, y, w * .72f, 18); Label(g, "0–100%", small, Muted, w * .72f, y, w * .28f, 18, true);
            // Grid height is clamped to 36–326 and keeps 32 units for the footer. Cells are
            // separated by 5 units.
            float top = y + 22f, gridH = Math.Max(36f, Math.Min(326f, h - top - 32f)), cellW = (w - 5 * (columns - 1)) / columns, cellH = (gridH - 5 * (rows - 1)) / rows;
            for (int i = 0; i < n; i++) Trace(g, new RectangleF(i % columns * (cellW + 5) + 1, top + i / columns * (cellH + 5), cellW - 2, Math.Max(4, cellH)), frames, logical[i], 100, true);
            // The physical core count is shown only when the callback reports a positive number.
            string core = coreCount() > 0 ? coreCount() + " 个物理核心　·　" : ""; Label(g, core + n + " 个逻辑处理器", small, Muted, 0, top + gridH + 5, w, 23f);
        }

        private void DrawMemory(Graphics g, PerformanceFrame f, float y, float w, float h)
        {
            // A missing total becomes 0, which makes Trace skip the line while the caption still
            // shows. Plot height reserves 54 units below for the compact layout or 100 for the
            // full one.
            double total = f.Get("mem.total") ?? 0; bool compact = h < 255; float plotH = Math.Max(36, Math.Min(242, h - y - (compact ? 54f : 100f))); Plot(g, "内存使用量", "mem.used", total, "GiB", 0, y, w, plotH);
            float metaY = y + plotH + 6; double? used = f.Get("mem.used"); string meta = "可用 " + Number(f.Get("mem.free"), "0.0") + " / " + Number(total, "0.0") + " GiB"; Label(g, "内存构成", small, Muted, 0, metaY, w * .36f, 18); Label(g, meta, small, Ink, w * .33f, metaY, w * .67f, 18, true);
            // The brown fill covers used/total of the sand bar, so with 6 of 16 GiB on a 400-wide
            // bar it is 150 wide. It is skipped when the total is unknown.
            var bar = new RectangleF(1, metaY + 21, w - 2, compact ? 7f : 13f); using (SolidBrush b = new SolidBrush(Sand)) g.FillRectangle(b, bar); if (used != null && total > 0) using (SolidBrush b = new SolidBrush(Brown)) g.FillRectangle(b, bar.X, bar.Y, (float)(bar.Width * used.Value / total), bar.Height);
            if (!compact) { Caption(g, "已提交", Number(f.Get("mem.commit"), "0.0") + " GiB", 0, metaY + 40, w); Caption(g, "系统缓存", Number(f.Get("mem.cache"), "0.0") + " GiB", 0, metaY + 62, w); }
        }

        private void DrawGpu(Graphics g, PerformanceFrame f, float y, float w, float h)
        {
            // GPU series keys are the resource id plus "." plus a suffix. The temperature/power
            // line appears, and pushes the layout down 22 units, only when either value is
            // reported.
            string p = resource.Id + "."; double? t = f.Get(p + "temperature"), watts = f.Get(p + "watts"); if (t != null || watts != null) { Label(g, "核心 " + Number(t, "0") + " °C　·　整卡 " + Number(watts, "0") + " W", small, Muted, 0, y - 2, w, 19); y += 22; }
            // If the newest frame has either a videoencode or a videodecode key, the four engines
            // are 3D, Copy, Encode and Decode. Otherwise they are 3D, Copy, "video codec 0" and
            // "compute 0".
            bool encode = f.Values.ContainsKey(p + "videoencode") || f.Values.ContainsKey(p + "videodecode"); string[] names = encode ? new[] { "3D", "Copy", "Video Encode", "Video Decode" } : new[] { "3D", "Copy", "Video Codec", "Compute" }; string[] keys = encode ? new[] { "3d", "copy", "videoencode", "videodecode" } : new[] { "3d", "copy", "video codec 0", "compute 0" };
            // Below 153 units, a 2×2 grid shows only 3D, Copy and the two memory plots.
            float available = h - y - 8; if (available < 153) { float rh = available / 2f - 4f; Plot(g, "3D", p + "3d", 100, "%", 0, y, w * .5f - 5, rh); Plot(g, "Copy", p + "copy", 100, "%", w * .5f + 5, y, w * .5f - 5, rh); Plot(g, "专用显存", p + "ded", resource.Dedicated, "GiB", 0, y + rh + 7, w * .5f - 5, rh); Plot(g, "共享显存", p + "shr", resource.Shared, "GiB", w * .5f + 5, y + rh + 7, w * .5f - 5, rh); return; }
            // The four engine plots fill a 2×2 grid, each at most 110 tall; the two memory plots
            // follow as full-width rows.
            float graph = Math.Min(110f, available * .245f); float cell = w / 2f - 6; for (int i = 0; i < 4; i++) Plot(g, names[i], p + keys[i], 100, "%", i % 2 * (cell + 12), y + i / 2 * (graph + 5), cell, graph);
            float memY = y + 2 * (graph + 5) + 7, row = Math.Max(33f, Math.Min(82f, (h - memY - 7f) / 2f)); Plot(g, "专用显存", p + "ded", resource.Dedicated, "GiB", 0, memY, w, row); Plot(g, "共享显存", p + "shr", resource.Shared, "GiB", 0, memY + row + 6, w, row);
        }

        private void DrawIo(Graphics g, PerformanceFrame f, float y, float w, float h)
        {
            // Both series share one scale: the peak over all frames and both keys, with missing
            // values as 0 and a floor of 0.1, rounded up to a tenth. A peak of 3.42 gives 3.5.
            // DefaultIfEmpty avoids Max throwing when frames is empty.
            bool disk = resource.Kind == "disk"; string[] keys = disk ? new[] { ".read", ".write" } : new[] { ".rx", ".tx" }; string[] names = disk ? new[] { "读取", "写入" } : new[] { "接收", "发送" }; double max = Math.Max(.1, frames.SelectMany(frame => keys.Select(key => frame.Get(resource.Id + key) ?? 0.0)).DefaultIfEmpty().Max()); max = Math.Ceiling(max * 10) / 10; float graph = Math.Min(130f, Math.Max(35f, (h - y - 9f) / 2f));
            for (int i = 0; i < keys.Length; i++) Plot(g, names[i], resource.Id + keys[i], max, disk ? "MiB/s" : "Mb/s", 0, y + i * (graph + 8f), w, graph);
        }
        /// <summary>
        /// Releases the four fonts the control created.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { title.Dispose(); text.Dispose(); small.Dispose(); number.Dispose(); } base.Dispose(disposing); }
    }
}
