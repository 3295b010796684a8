using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Calls advance with the current time on every frame until it returns false. All running
/// animations share one UI-thread timer, which stops when none is left.
/// </summary>
sealed class WorkspaceAnimation {
    const int FrameInterval = 15;
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static readonly List<WorkspaceAnimation> running = new List<WorkspaceAnimation>();
    static Timer timer;
    readonly Control owner;
    readonly Func<double,bool> advance;
    internal WorkspaceAnimation(Control owner,Func<double,bool> advance) {
        this.owner = owner;this.advance = advance;
    }
    /// <summary>
    /// Follows the system's UI effects setting, so motion is off wherever the user turned it off.
    /// </summary>
    internal static bool Enabled { get { return SystemInformation.UIEffectsEnabled; } }
    /// <summary>
    /// Milliseconds on a monotonic clock. Only differences between two readings mean anything.
    /// </summary>
    internal static double Now { get { return clock.Elapsed.TotalMilliseconds; } }
    internal void Start() {
        if (running.Contains(this)) return;
        running.Add(this);
        if (timer == null) { timer = new Timer{Interval = FrameInterval};timer.Tick += Tick; }
        timer.Start();
    }
    internal void Stop() {
        running.Remove(this);
        if (running.Count == 0 && timer != null) timer.Stop();
    }
    static void Tick(object sender,EventArgs args) {
        double now = Now;
        // A copy is walked because a callback may start or stop animations, its own included.
        foreach (var animation in running.ToArray()) {
            if (!running.Contains(animation)) continue;
            if (animation.owner.IsDisposed || !animation.advance(now)) animation.Stop();
        }
    }
    /// <summary>
    /// The share of durationMs that has elapsed, clamped to 0..1. An infinite elapsed time, from
    /// a timestamp that was never set, gives 1, and so does a duration of zero.
    /// </summary>
    internal static float Fraction(double elapsedMs,int durationMs) {
        if (durationMs <= 0) return 1f;
        return (float)Math.Max(0.0,Math.Min(1.0,elapsedMs/durationMs));
    }
    internal static Color Blend(Color from,Color to,float amount) {
        amount = Math.Max(0f,Math.Min(1f,amount));
        return Color.FromArgb(Mix(from.A,to.A,amount),Mix(from.R,to.R,amount),Mix(from.G,to.G,amount),Mix(from.B,to.B,amount));
    }
    static int Mix(int from,int to,float amount) { return (int)Math.Round(from+(to-from)*amount); }
    internal static float Blend(float from,float to,float amount) { return from+(to-from)*amount; }
    /// <summary>
    /// The radius is capped at half the shorter side, so a radius as large as the height gives
    /// fully rounded ends. A radius of zero gives a plain rectangle.
    /// </summary>
    internal static GraphicsPath RoundedRectangle(RectangleF area,float radius) {
        var path = new GraphicsPath();
        radius = Math.Min(radius,Math.Min(area.Width,area.Height)/2f);
        if (radius <= 0f) { path.AddRectangle(area);return path; }
        float diameter = radius*2f;
        path.AddArc(area.Left,area.Top,diameter,diameter,180,90);
        path.AddArc(area.Right-diameter,area.Top,diameter,diameter,270,90);
        path.AddArc(area.Right-diameter,area.Bottom-diameter,diameter,diameter,0,90);
        path.AddArc(area.Left,area.Bottom-diameter,diameter,diameter,90,90);
        path.CloseFigure();
        return path;
    }
    /// <summary>
    /// Cubic ease-out: fast at first, settling at the end. Halfway in time it has covered 87.5%.
    /// </summary>
    internal static float EaseOut(float amount) {
        amount = Math.Max(0f,Math.Min(1f,amount));
        float rest = 1f-amount;
        return 1f-rest*rest*rest;
    }
}
/// <summary>
/// A value eased from one amount to another over a duration. It is a mutable struct kept in
/// fields: its default value rests at 0, and the methods change the field in place.
/// </summary>
struct WorkspaceTween {
    float from,to;
    double started;
    int duration;
    /// <summary>
    /// A move starts from the current amount, so retargeting while moving stays continuous. A
    /// move to the target it already heads for changes nothing. Without animation it snaps.
    /// </summary>
    internal void MoveTo(float target,int ms,bool animate) {
        if (!animate) { Snap(target);return; }
        if (target == to) return;
        double now = WorkspaceAnimation.Now;
        from = Amount(now);to = target;started = now;duration = ms;
    }
    internal void Snap(float value) { from = to = value;duration = 0; }
    internal bool IsMoving(double now) { return duration > 0 && from != to && now-started < duration; }
    internal float Amount(double now) {
        if (duration <= 0) return to;
        return WorkspaceAnimation.Blend(from,to,WorkspaceAnimation.EaseOut(WorkspaceAnimation.Fraction(now-started,duration)));
    }
}
/// <summary>
/// Slides a docked view into a display panel from an offset back to its place. While it moves the
/// view is undocked; Finish docks it again at once, and a new Show finishes the previous slide.
/// </summary>
sealed class WorkspaceSlide {
    readonly Panel display;
    readonly WorkspaceAnimation animation;
    Control moving;
    Point offset;
    double started;
    int duration;
    internal WorkspaceSlide(Panel display) {
        this.display = display;
        animation = new WorkspaceAnimation(display,Advance);
    }
    internal void Show(Control view,Point offset,int ms) {
        Finish();
        view.BringToFront();
        bool animate = WorkspaceAnimation.Enabled && offset != Point.Empty && display.IsHandleCreated && display.Visible;
        if (animate) {
            moving = view;this.offset = offset;started = WorkspaceAnimation.Now;duration = ms;
            view.Dock = DockStyle.None;
            view.Bounds = new Rectangle(offset,display.ClientSize);
        }
        view.Show();
        if (animate) animation.Start();
    }
    bool Advance(double now) {
        if (moving == null) return false;
        float amount = WorkspaceAnimation.EaseOut(WorkspaceAnimation.Fraction(now-started,duration));
        if (amount >= 1f || !WorkspaceAnimation.Enabled || moving.IsDisposed) { Finish();return false; }
        moving.Location = new Point((int)Math.Round(offset.X*(1f-amount)),(int)Math.Round(offset.Y*(1f-amount)));
        return true;
    }
    internal void Finish() {
        if (moving == null) return;
        Control view = moving;
        moving = null;
        animation.Stop();
        if (!view.IsDisposed) view.Dock = DockStyle.Fill;
    }
}
