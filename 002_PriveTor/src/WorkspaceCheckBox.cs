using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// A check box drawn like WorkspaceButton: a rounded box that fills with the accent colour when
/// checked and takes an accent border on hover. Back and text colours stay the caller's. The
/// box is sized from the font, so it follows the DPI scaling of the text.
/// </summary>
sealed class WorkspaceCheckBox:CheckBox {
    readonly WorkspaceAnimation animation;
    WorkspaceTween hover,check;
    bool mouseInside;
    internal WorkspaceCheckBox() {
        SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        animation = new WorkspaceAnimation(this,Advance);
    }
    bool CanAnimate { get { return WorkspaceAnimation.Enabled && IsHandleCreated && Visible; } }
    int BoxSize { get { return (int)Math.Round(Font.Height*0.8f); } }
    int Gap { get { return Math.Max(4,Font.Height/3); } }
    void Redraw() {
        Invalidate();
        if (CanAnimate) animation.Start();
    }
    bool Advance(double now) {
        if (!Visible) return false;
        if (!WorkspaceAnimation.Enabled) {
            hover.Snap(mouseInside && Enabled ? 1f : 0f);
            check.Snap(Checked ? 1f : 0f);
        }
        Invalidate();
        return hover.IsMoving(now) || check.IsMoving(now);
    }
    public override Size GetPreferredSize(Size proposedSize) {
        Size text = TextRenderer.MeasureText(Text,Font);
        return new Size(Padding.Horizontal+BoxSize+Gap+text.Width,Padding.Vertical+Math.Max(BoxSize,text.Height)+4);
    }
    protected override void OnCheckedChanged(EventArgs args) {
        check.MoveTo(Checked ? 1f : 0f,140,CanAnimate);
        Redraw();
        base.OnCheckedChanged(args);
    }
    protected override void OnMouseEnter(EventArgs args) {
        mouseInside = true;
        hover.MoveTo(Enabled ? 1f : 0f,135,CanAnimate);
        Redraw();
        base.OnMouseEnter(args);
    }
    protected override void OnMouseLeave(EventArgs args) {
        mouseInside = false;
        hover.MoveTo(0f,135,CanAnimate);
        Redraw();
        base.OnMouseLeave(args);
    }
    protected override void OnVisibleChanged(EventArgs args) {
        // A hidden box returns to its resting look and stops animating.
        if (!Visible) {
            mouseInside = false;
            hover.Snap(0f);
            check.Snap(Checked ? 1f : 0f);
            animation.Stop();
        }
        base.OnVisibleChanged(args);
    }
    protected override void OnPaint(PaintEventArgs args) {
        Graphics graphics = args.Graphics;
        bool highContrast = SystemInformation.HighContrast;
        double now = WorkspaceAnimation.Now;
        float checkedAmount = check.Amount(now);
        float hoverAmount = Enabled ? hover.Amount(now) : 0f;
        Color back = highContrast ? SystemColors.Control : BackColor;
        Color text = !Enabled ? (highContrast ? SystemColors.GrayText : WorkspaceStyle.Muted) : highContrast ? SystemColors.ControlText : ForeColor;
        Color fill = WorkspaceAnimation.Blend(WorkspaceStyle.Surface,WorkspaceStyle.Accent,checkedAmount);
        Color border = WorkspaceAnimation.Blend(WorkspaceStyle.Line,WorkspaceStyle.Accent,Math.Max(checkedAmount,hoverAmount*0.6f));
        Color mark = Color.FromArgb((int)(255*checkedAmount),Color.White);
        if (highContrast) {
            fill = Checked ? SystemColors.Highlight : SystemColors.Window;
            border = SystemColors.ControlText;
            mark = Checked ? SystemColors.HighlightText : Color.Transparent;
        } else if (!Enabled) {
            fill = Checked ? WorkspaceStyle.Line : WorkspaceStyle.Paper;
            border = WorkspaceStyle.Line;
            mark = Checked ? WorkspaceStyle.Muted : Color.Transparent;
        }
        using (var brush = new SolidBrush(back)) graphics.FillRectangle(brush,ClientRectangle);
        Rectangle content = new Rectangle(Padding.Left,Padding.Top,Width-Padding.Horizontal,Height-Padding.Vertical);
        int size = BoxSize;
        // The half-pixel offset keeps the antialiased border on whole pixels.
        var box = new RectangleF(content.Left+0.5f,content.Top+(content.Height-size)/2f+0.5f,size-1,size-1);
        float scale = size/13f;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = WorkspaceAnimation.RoundedRectangle(box,3f*scale))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(border,Math.Max(1f,scale))) {
            graphics.FillPath(brush,path);
            graphics.DrawPath(pen,path);
        }
        if (mark.A > 0) {
            // The tick runs through three points given as shares of the box.
            var points = new[] {
                new PointF(box.Left+box.Width*0.24f,box.Top+box.Height*0.52f),
                new PointF(box.Left+box.Width*0.43f,box.Top+box.Height*0.70f),
                new PointF(box.Left+box.Width*0.77f,box.Top+box.Height*0.32f)
            };
            using (var pen = new Pen(mark,Math.Max(1.5f,1.8f*scale)){StartCap = LineCap.Round,EndCap = LineCap.Round,LineJoin = LineJoin.Round}) {
                graphics.DrawLines(pen,points);
            }
        }
        var textArea = new Rectangle(content.Left+size+Gap,content.Top,Math.Max(0,content.Width-size-Gap),content.Height);
        TextFormatFlags flags = TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|
            (AutoEllipsis ? TextFormatFlags.EndEllipsis : 0)|(ShowKeyboardCues ? 0 : TextFormatFlags.HidePrefix);
        TextRenderer.DrawText(graphics,Text,Font,textArea,text,flags);
        if (Focused && ShowFocusCues) {
            Size measured = TextRenderer.MeasureText(graphics,Text,Font,textArea.Size,flags);
            var focus = new Rectangle(textArea.Left-2,textArea.Top+(textArea.Height-measured.Height)/2-1,
                Math.Min(textArea.Width,measured.Width)+4,measured.Height+2);
            ControlPaint.DrawFocusRectangle(graphics,focus,text,back);
        }
    }
}
