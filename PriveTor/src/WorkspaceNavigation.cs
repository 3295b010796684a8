/*
 * Provides a custom-drawn tab-style button and a navigation control that swaps full-size pages
 * inside one shared display area. Each WorkspaceButton keeps hover, press and selection as
 * time-based tween values plus click and ripple timestamps, and its animation callback keeps
 * repainting while any of them is still moving. WorkspaceNavigation builds three rows: a header
 * with an optional brand area, page tabs and commands; a thin SelectionLine row; and the page
 * display. Selecting a page hides the old one, flips the button states, moves the underline,
 * slides the new page in unless a separate panel is open, and then raises SelectedPageChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Button whose whole face is painted in OnPaint from animated amounts, with a ripple and a press
/// that shrinks the face and nudges the text.
/// </summary>
sealed class WorkspaceButton:Button {
    /// <summary>
    /// Durations are in the same units as WorkspaceAnimation.Now, because Advance and the paint
    /// code subtract timestamps taken from it.
    /// </summary>
    const int RippleDuration = 370,ReleaseDuration = 165;
    readonly WorkspaceAnimation animation;
    WorkspaceTween hover,press,selection;
    bool selected,primary,mouseInside,mouseDown,spaceDown;
    Point rippleOrigin;
    /// <summary>
    /// NegativeInfinity means never started: now minus it is infinite, so the ripple and release
    /// checks come out false without needing a separate flag.
    /// </summary>
    double rippleStarted = double.NegativeInfinity,released = double.NegativeInfinity;
    internal WorkspaceButton() {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimumSize = new Size(58,30);
        Padding = new Padding(12,3,12,3);
        Margin = new Padding(0,2,7,2);
        // Double buffering matters because every animation frame repaints the entire control.
        SetStyle(ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        animation = new WorkspaceAnimation(this,Advance);
    }
    internal bool Selected {
        get { return selected; }
        set {
            if (selected == value) return;
            selected = value;
            // CanAnimate is passed through, so the tween is told whether motion is allowed at this
            // moment.
            selection.MoveTo(value ? 1f : 0f,180,CanAnimate);
            Redraw();
            // Notifies accessibility clients so they re-read State, which reports Selected through
            // ButtonAccessibility.
            AccessibilityNotifyClients(AccessibleEvents.StateChange,-1);
        }
    }
    internal bool Primary {
        get { return primary; }
        set { if (primary != value) { primary = value; Invalidate(); } }
    }
    protected override AccessibleObject CreateAccessibilityInstance() { return new ButtonAccessibility(this); }
    /// <summary>
    /// Adds the Selected state to the standard button state and maps the default action to
    /// PerformClick.
    /// </summary>
    sealed class ButtonAccessibility:ControlAccessibleObject {
        readonly WorkspaceButton button;
        internal ButtonAccessibility(WorkspaceButton button):base(button) { this.button = button; }
        public override string DefaultAction { get { return "按下"; } }
        public override void DoDefaultAction() { button.PerformClick(); }
        public override AccessibleStates State {
            get { return base.State | (button.Selected ? AccessibleStates.Selected : AccessibleStates.None); }
        }
    }
    bool CanAnimate { get { return WorkspaceAnimation.Enabled && IsHandleCreated && Visible; } }
    /// <summary>
    /// The mouse counts as a press only while the pointer is inside, so dragging out with the
    /// button held lifts the face and dragging back in presses it again; a disabled button is never
    /// pressed.
    /// </summary>
    bool Pressed { get { return Enabled && (spaceDown || (mouseInside && mouseDown)); } }
    Point Center { get { return new Point(Width/2,Height/2); } }
    /// <summary>
    /// Invalidates once, and starts the frame loop only when motion is possible.
    /// </summary>
    void Redraw() {
        Invalidate();
        if (animation != null && CanAnimate) animation.Start();
    }
    void UpdateInteraction() {
        hover.MoveTo(mouseInside && Enabled ? 1f : 0f,135,CanAnimate);
        // Pressing goes in over 75 while releasing takes 155, so the face drops quickly and comes
        // back up more slowly.
        press.MoveTo(Pressed ? 1f : 0f,Pressed ? 75 : 155,CanAnimate);
        Redraw();
    }
    void StartRipple(Point origin) {
        // With motion unavailable no ripple is recorded, so rippleStarted keeps its earlier value.
        if (!CanAnimate) return;
        rippleOrigin = origin;
        rippleStarted = WorkspaceAnimation.Now;
        Redraw();
    }
    /// <summary>
    /// Animation callback that returns whether another frame is needed; if animation was switched
    /// off mid-flight it snaps every tween to its target and clears both timestamps so they stop
    /// holding the loop open.
    /// </summary>
    bool Advance(double now) {
        if (!Visible) return false;
        if (!WorkspaceAnimation.Enabled) {
            hover.Snap(mouseInside && Enabled ? 1f : 0f);
            press.Snap(Pressed ? 1f : 0f);
            selection.Snap(selected ? 1f : 0f);
            rippleStarted = released = double.NegativeInfinity;
        }
        Invalidate();
        // Example: a ripple started at 1000 keeps frames coming at 1300 (300 < 370) and no longer
        // does at 1400.
        return hover.IsMoving(now) || press.IsMoving(now) || selection.IsMoving(now) ||
            now-rippleStarted < RippleDuration || now-released < ReleaseDuration;
    }
    protected override void OnMouseEnter(EventArgs args) {
        mouseInside = true;
        UpdateInteraction();
        base.OnMouseEnter(args);
    }
    protected override void OnMouseLeave(EventArgs args) {
        mouseInside = false;
        UpdateInteraction();
        base.OnMouseLeave(args);
    }
    protected override void OnMouseMove(MouseEventArgs args) {
        // While the left button is held the control keeps receiving moves from outside its bounds,
        // so this tracks leaving and re-entering during a drag.
        bool inside = ClientRectangle.Contains(args.Location);
        if (mouseInside != inside) {
            mouseInside = inside;
            UpdateInteraction();
        }
        base.OnMouseMove(args);
    }
    protected override void OnMouseDown(MouseEventArgs args) {
        if (args.Button == MouseButtons.Left) {
            mouseDown = true;
            mouseInside = ClientRectangle.Contains(args.Location);
            UpdateInteraction();
            StartRipple(args.Location);
        }
        base.OnMouseDown(args);
    }
    protected override void OnMouseUp(MouseEventArgs args) {
        if (args.Button == MouseButtons.Left) {
            mouseDown = false;
            mouseInside = ClientRectangle.Contains(args.Location);
            UpdateInteraction();
        }
        base.OnMouseUp(args);
    }
    protected override void OnMouseCaptureChanged(EventArgs args) {
        // Losing capture while held, for example to another window, never delivers a MouseUp here,
        // so the press is cleared to keep the face from staying down.
        if (!Capture && mouseDown) {
            mouseDown = false;
            UpdateInteraction();
        }
        base.OnMouseCaptureChanged(args);
    }
    protected override void OnKeyDown(KeyEventArgs args) {
        // KeyData must be exactly Space, so Space with a modifier does not press, and the
        // spaceDown check ignores auto-repeat; KeyUp matches on KeyCode so the release still
        // counts if a modifier was pressed meanwhile.
        if (args.KeyData == Keys.Space && !spaceDown) {
            spaceDown = true;
            UpdateInteraction();
            StartRipple(Center);
        }
        base.OnKeyDown(args);
    }
    protected override void OnKeyUp(KeyEventArgs args) {
        if (args.KeyCode == Keys.Space && spaceDown) {
            spaceDown = false;
            UpdateInteraction();
        }
        base.OnKeyUp(args);
    }
    /// <summary>
    /// Records the release time for the fading press echo. A click whose args are not
    /// MouseEventArgs (keyboard or PerformClick) ripples from the center; a mouse click reuses the
    /// MouseDown ripple unless it is older than 135, e.g. down at 1000 and click at 1100 keeps it,
    /// while a click at 1500 starts a new one.
    /// </summary>
    protected override void OnClick(EventArgs args) {
        if (CanAnimate) {
            released = WorkspaceAnimation.Now;
            var mouse = args as MouseEventArgs;
            if (mouse == null || released-rippleStarted > 135) {
                StartRipple(mouse == null ? Center : mouse.Location);
            }
            Redraw();
        }
        base.OnClick(args);
    }
    protected override void OnEnabledChanged(EventArgs args) {
        // Disabling drops any held press so re-enabling does not show a stale pressed face.
        if (!Enabled) mouseDown = spaceDown = false;
        UpdateInteraction();
        base.OnEnabledChanged(args);
    }
    protected override void OnVisibleChanged(EventArgs args) {
        // Hiding resets all interaction state and stops the loop so no frames are spent on an
        // invisible button; selection snaps to its target so it shows correctly when the button
        // reappears.
        if (!Visible) {
            mouseInside = mouseDown = spaceDown = false;
            hover.Snap(0f);
            press.Snap(0f);
            selection.Snap(selected ? 1f : 0f);
            rippleStarted = released = double.NegativeInfinity;
            if (animation != null) animation.Stop();
        }
        base.OnVisibleChanged(args);
    }
    protected override void OnGotFocus(EventArgs args) {
        base.OnGotFocus(args);
        Invalidate();
    }
    protected override void OnLostFocus(EventArgs args) {
        // KeyUp will not arrive once focus is gone, so a held Space is released here.
        spaceDown = false;
        UpdateInteraction();
        base.OnLostFocus(args);
    }
    protected override void OnPaint(PaintEventArgs args) {
        if (Width < 5 || Height < 5) return;
        bool highContrast = SystemInformation.HighContrast;
        // Motion effects (shrink, ripple, release echo, text offset) are off in high contrast or
        // when animation is disabled.
        bool motion = !highContrast && WorkspaceAnimation.Enabled;
        double now = WorkspaceAnimation.Now;
        float selectedAmount = Enabled ? selection.Amount(now) : 0f;
        float hoverAmount = Enabled ? hover.Amount(now) : 0f;
        float pressAmount = Enabled ? press.Amount(now) : 0f;
        float releaseAmount = motion ? 1f-WorkspaceAnimation.Fraction(now-released,ReleaseDuration) : 0f;
        // The release echo is squared and scaled by 0.8, and the visible press is whichever is
        // larger, the live press or that echo.
        float visualPress = Math.Max(pressAmount,releaseAmount*releaseAmount*0.8f);
        // The outside color fills the corners left by the rounded shape so they match the parent.
        Color outside = Parent == null ? WorkspaceStyle.Paper : Parent.BackColor;
        Color fill = WorkspaceAnimation.Blend(WorkspaceStyle.Surface,WorkspaceStyle.Selected,selectedAmount);
        Color text = !Enabled ? WorkspaceStyle.Muted : primary ? Color.White : WorkspaceStyle.Ink;
        Color border = WorkspaceAnimation.Blend(WorkspaceStyle.Line,WorkspaceStyle.Accent,
            Math.Max(selectedAmount,hoverAmount*0.6f));
        // High contrast replaces the themed colors entirely with system colors.
        if (highContrast) {
            bool highlighted = Enabled && (selected || primary || mouseInside);
            outside = Parent == null ? SystemColors.Control : Parent.BackColor;
            fill = highlighted ? SystemColors.Highlight : SystemColors.Control;
            text = !Enabled ? SystemColors.GrayText : highlighted ? SystemColors.HighlightText : SystemColors.ControlText;
            border = SystemColors.ControlText;
        } else if (!Enabled) {
            fill = WorkspaceStyle.Paper;
        } else if (primary) {
            fill = WorkspaceAnimation.Blend(WorkspaceStyle.Accent,PrimaryHover,hoverAmount);
            fill = WorkspaceAnimation.Blend(fill,PrimaryPress,pressAmount);
            border = WorkspaceStyle.Accent;
        } else {
            // Hover tint is weakened on a selected button: at full selection and full hover the
            // blend factor is 1 × (1 − 0.65) = 0.35.
            fill = WorkspaceAnimation.Blend(fill,HoverFill,hoverAmount*(1f-0.65f*selectedAmount));
            fill = WorkspaceAnimation.Blend(fill,PressFill,pressAmount);
        }
        using (var background = new SolidBrush(outside)) args.Graphics.FillRectangle(background,ClientRectangle);
        args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Scale relative to 96 DPI, e.g. 144 DPI gives 1.5.
        float dpi = args.Graphics.DpiX/96f;
        // A 1-pixel inset with width minus 3 leaves room for the border stroke inside the client
        // area.
        var area = new RectangleF(1,1,Width-3,Height-3);
        if (motion) {
            // At full press each side moves in by 2.25 × dpi horizontally and 1.75 × dpi
            // vertically, capped at a quarter of the size; an 80 × 28 area at 96 DPI loses 2.25
            // and 1.75 per side.
            area.Inflate(-Math.Min(area.Width/4f,2.25f*dpi*visualPress),
                -Math.Min(area.Height/4f,1.75f*dpi*visualPress));
        }
        using (var path = WorkspaceAnimation.RoundedRectangle(area,9f*dpi))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(border,Math.Max(1f,dpi))) {
            args.Graphics.FillPath(brush,path);
            // The ripple goes between fill and border so the outline stays drawn on top of it.
            if (motion) DrawRipple(args.Graphics,path,area,now,dpi);
            args.Graphics.DrawPath(pen,path);
        }
        var textArea = Rectangle.Round(area);
        if (motion) textArea.Offset(0,(int)Math.Round(dpi*visualPress));
        // HidePrefix is added when keyboard cues are hidden, so a mnemonic underline appears only
        // when Windows is showing cues.
        TextRenderer.DrawText(args.Graphics,Text,Font,textArea,text,
            TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|
            (ShowKeyboardCues ? 0 : TextFormatFlags.HidePrefix));
        if (Focused && ShowFocusCues) {
            var focus = textArea;
            focus.Inflate(-4,-3);
            // The focus rectangle is skipped when shrinking leaves no room.
            if (focus.Width > 0 && focus.Height > 0) ControlPaint.DrawFocusRectangle(args.Graphics,focus,text,fill);
        }
    }
    /// <summary>
    /// Clamps the origin into the face and sizes the full radius to its farthest corner: bounds
    /// 0–100 by 0–30 with origin (20,10) gives sqrt(80² + 20²) ≈ 82.5, scaled by the eased
    /// progress, plus 3 × scale.
    /// </summary>
    void DrawRipple(Graphics graphics,GraphicsPath border,RectangleF bounds,double now,float scale) {
        float elapsed = WorkspaceAnimation.Fraction(now-rippleStarted,RippleDuration);
        if (elapsed >= 1f) return;
        float x = Math.Max(bounds.Left,Math.Min(bounds.Right,rippleOrigin.X));
        float y = Math.Max(bounds.Top,Math.Min(bounds.Bottom,rippleOrigin.Y));
        float width = Math.Max(x-bounds.Left,bounds.Right-x);
        float height = Math.Max(y-bounds.Top,bounds.Bottom-y);
        float radius = (float)Math.Sqrt(width*width+height*height)*WorkspaceAnimation.EaseOut(elapsed*0.96f)+3f*scale;
        // Alpha fades faster than linear: at elapsed 0.5 it is 0.5 × 0.825 ≈ 0.41, so the fill
        // alpha is about 25 of 62.
        float alpha = (1f-elapsed)*(1f-0.35f*elapsed);
        Color color = primary && Enabled ? Color.White : WorkspaceStyle.Accent;
        var circle = new RectangleF(x-radius,y-radius,radius*2,radius*2);
        // Saving and restoring the state keeps the clip to the rounded path from affecting the
        // border and text drawn afterwards.
        GraphicsState state = graphics.Save();
        graphics.SetClip(border,CombineMode.Intersect);
        using (var brush = new SolidBrush(Color.FromArgb((int)(alpha*62),color)))
        using (var pen = new Pen(Color.FromArgb((int)(alpha*118),color),1.5f*scale)) {
            graphics.FillEllipse(brush,circle);
            graphics.DrawEllipse(pen,circle);
        }
        graphics.Restore(state);
    }
    static readonly Color HoverFill = Color.FromArgb(243,233,220);
    static readonly Color PressFill = Color.FromArgb(224,203,178);
    static readonly Color PrimaryHover = Color.FromArgb(137,101,68);
    static readonly Color PrimaryPress = Color.FromArgb(90,63,41);
}
/// <summary>
/// Tab strip plus page host; pages and utility pages share one selection, and a separate panel can
/// temporarily take over the display.
/// </summary>
sealed class WorkspaceNavigation:UserControl {
    internal event EventHandler SelectedPageChanged;
    /// <summary>
    /// pages and entries are parallel lists, and AddPage keeps them in step, so SelectedPage and
    /// Ctrl+Tab index one with positions found in the other.
    /// </summary>
    readonly List<Panel> pages = new List<Panel>();
    readonly List<WorkspaceButton> entries = new List<WorkspaceButton>();
    readonly FlowLayoutPanel navigation,commands,brandArea;
    readonly Panel display = new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
    readonly WorkspaceSlide slide;
    readonly SelectionLine indicator;
    Panel selectedPage;
    /// <summary>
    /// While true, a separate panel owns the display: the header is disabled, pages are not shown
    /// on selection and Ctrl+Tab does nothing.
    /// </summary>
    bool panelOpen;
    internal IList<Panel> Pages { get { return pages.AsReadOnly(); } }
    internal bool CycleWithCtrlTab { get; private set; }
    /// <summary>
    /// DPI is measured from a fresh Graphics on every call.
    /// </summary>
    private new int DeviceDpi { get { using (Graphics graphics = CreateGraphics()) return (int)Math.Round(graphics.DpiX); } }
    /// <summary>
    /// Example: 36 logical units at 144 DPI become 54 pixels.
    /// </summary>
    private new int LogicalToDeviceUnits(int value) { return (int)Math.Round(value * DeviceDpi / 96.0); }
    internal WorkspaceNavigation(string name,bool main=false,int inset=24,bool cycleWithCtrlTab=false) {
        CycleWithCtrlTab = cycleWithCtrlTab;
        Dock = DockStyle.Fill;Margin = Padding.Empty;BackColor = WorkspaceStyle.Paper;
        ForeColor = WorkspaceStyle.Ink;AccessibleName = name;
        var root = new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,RowCount=3,ColumnCount=1};
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        // Rows: header (taller for the main navigation), a 4-pixel row for the selection line,
        // then the page display filling the rest.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,main ? 52 : 44));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,4));
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var shell = new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=new Padding(inset,0,inset,0),
            BackColor=main ? WorkspaceStyle.Header : WorkspaceStyle.Paper,ColumnCount=3,RowCount=1};
        // Columns: brand area, tabs taking the remaining width, and commands at the right.
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        if (main) {
            brandArea = Flow(AnchorStyles.Left);
            brandArea.Margin = new Padding(0,0,17,0);
            var brand = WorkspaceStyle.Label("SELVEFEN  360 Render",10f,true);
            brand.AutoSize = true;
            brand.Dock = DockStyle.None;
            brand.Anchor = AnchorStyles.Left;
            brand.Margin = new Padding(0,0,10,0);
            brandArea.Controls.Add(brand);
            shell.Controls.Add(brandArea,0,0);
        }
        navigation = Flow(AnchorStyles.Left);navigation.AccessibleRole = AccessibleRole.PageTabList;
        navigation.AccessibleName = name;
        commands = Flow(AnchorStyles.Right);
        shell.Controls.Add(navigation,1,0);shell.Controls.Add(commands,2,0);
        root.Controls.Add(shell,0,0);
        // The line takes the header color and repaints on any header relayout, because its bar
        // position comes from tab screen positions.
        indicator = new SelectionLine{BackColor = shell.BackColor};
        shell.Layout += (o,e) => indicator.Invalidate();
        navigation.Layout += (o,e) => indicator.Invalidate();
        commands.Layout += (o,e) => indicator.Invalidate();
        root.Controls.Add(indicator,0,1);root.Controls.Add(display,0,2);
        Controls.Add(root);
        slide = new WorkspaceSlide(display);
    }
    static FlowLayoutPanel Flow(AnchorStyles anchor) {
        return new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Margin=Padding.Empty,Anchor=anchor};
    }
    /// <summary>
    /// Only pages added here get Left/Right arrow handling; if nothing is selected yet, the first
    /// page becomes selected.
    /// </summary>
    internal void SetPages(params Panel[] views) {
        foreach (var view in views) {
            var button = AddPage(view,navigation);
            // Marking the arrows as input keys lets them reach KeyDown instead of moving focus
            // between controls.
            button.PreviewKeyDown += (sender,args) => {
                if (args.KeyCode == Keys.Left || args.KeyCode == Keys.Right) args.IsInputKey = true;
            };
            button.KeyDown += ChangePageWithArrow;
        }
        if (pages.Count>0 && selectedPage == null) SelectedPage = pages[0];
    }
    WorkspaceButton AddPage(Panel page,Control section) {
        // Pages start hidden; only the selected one is shown.
        page.Dock = DockStyle.Fill;page.Visible = false;
        var button = WorkspaceStyle.Button(page.Text,delegate { SelectedPage = page; });
        button.AccessibleRole = AccessibleRole.PageTab;
        button.AccessibleName = page.Text;
        section.Controls.Add(button);entries.Add(button);pages.Add(page);
        display.Controls.Add(page);
        return button;
    }
    /// <summary>
    /// Utility pages sit among the commands but join pages and entries, so Ctrl+Tab cycles through
    /// them while the arrow keys do not.
    /// </summary>
    internal void AddUtilityPage(Panel page) { AddPage(page,commands); }
    internal void AddCommand(WorkspaceButton command) { commands.Controls.Add(command); }
    internal void AddBrandCommand(WorkspaceButton command) { brandArea.Controls.Add(command); }
    internal Panel PanelArea { get { return display; } }
    /// <summary>
    /// Slides the panel in from 36 logical units to the side and 12 below, over 240; returning
    /// mirrors the horizontal direction.
    /// </summary>
    internal void ShowPanel(Control panel,bool returning) {
        int horizontal = LogicalToDeviceUnits(36) * (returning ? -1 : 1);
        slide.Show(panel,new Point(horizontal,LogicalToDeviceUnits(12)),240);
    }
    internal void SetPanelOpen(bool open) {
        panelOpen = open;
        navigation.Enabled = commands.Enabled = !open;
        if (brandArea != null) brandArea.Enabled = !open;
        if (selectedPage == null) return;
        // Opening finishes any running slide before hiding the page so it does not reappear;
        // closing slides the current page back in as a return.
        if (open) { slide.Finish(); selectedPage.Hide(); } else ShowPanel(selectedPage,true);
    }
    internal Panel SelectedPage {
        get { return selectedPage; }
        set {
            // Setting the current page again does nothing and raises no event.
            if (ReferenceEquals(selectedPage,value)) return;
            int next = pages.IndexOf(value);
            if (next < 0) throw new ArgumentException("未知页面。","value");
            int old = pages.IndexOf(selectedPage);
            if (old >= 0) {
                entries[old].Selected = false;
                selectedPage.Hide();
            }
            selectedPage = value;
            entries[next].Selected = true;
            indicator.SelectTab(entries[next]);
            if (!panelOpen) {
                // The slide direction follows tab order: going from index 1 to 3 starts 42 logical
                // units to the right, going back starts to the left; the first selection simply
                // shows.
                int shift = old < 0 ? 0 : LogicalToDeviceUnits(42)*Math.Sign(next-old);
                if (old < 0) selectedPage.Show();
                else slide.Show(selectedPage,new Point(shift,0),215);
            }
            // The event is raised even while a panel is open, after the tab and underline already
            // reflect the new page.
            EventHandler changed = SelectedPageChanged;
            if (changed != null) changed(this,EventArgs.Empty);
        }
    }
    void ChangePageWithArrow(object sender,KeyEventArgs args) {
        if (args.KeyCode != Keys.Left && args.KeyCode != Keys.Right) return;
        int old = navigation.Controls.IndexOf((WorkspaceButton)sender);
        int count = navigation.Controls.Count;
        // Wraps around: Left on the first of four tabs gives (0 − 1 + 4) % 4 = 3.
        int next = (old+(args.KeyCode == Keys.Left ? -1 : 1)+count)%count;
        var button = (WorkspaceButton)navigation.Controls[next];
        // PerformClick goes through the button's click handler, so selection and the click ripple
        // happen as for a mouse click.
        button.PerformClick();
        button.Focus();
        args.Handled = args.SuppressKeyPress = true;
    }
    protected override bool ProcessCmdKey(ref Message message,Keys keyData) {
        if (CycleWithCtrlTab && !panelOpen && entries.Count>1 &&
            (keyData == (Keys.Tab|Keys.Control) || keyData == (Keys.Tab|Keys.Shift|Keys.Control))) {
            int delta = (keyData & Keys.Shift) != 0 ? -1 : 1;
            // Uses the page index to pick a button in entries; with three entries and the first
            // selected, Ctrl+Shift+Tab gives (0 − 1 + 3) % 3 = 2.
            var button = entries[(pages.IndexOf(selectedPage)+delta+entries.Count)%entries.Count];
            button.PerformClick();button.Focus();return true;
        }
        return base.ProcessCmdKey(ref message,keyData);
    }
    /// <summary>
    /// Draws the header's bottom rule and a pill-shaped accent bar under the selected tab that
    /// glides between tabs.
    /// </summary>
    sealed class SelectionLine:Control {
        readonly WorkspaceAnimation animation;
        WorkspaceTween progress;
        WorkspaceButton tab;
        RectangleF previous;
        private new int DeviceDpi { get { using (Graphics graphics = CreateGraphics()) return (int)Math.Round(graphics.DpiX); } }
        private new int LogicalToDeviceUnits(int value) { return (int)Math.Round(value * DeviceDpi / 96.0); }
        internal SelectionLine() {
            Dock = DockStyle.Fill;Margin = Padding.Empty;TabStop = false;
            SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            SetStyle(ControlStyles.Selectable,false);
            animation = new WorkspaceAnimation(this,Advance);
        }
        internal void SelectTab(WorkspaceButton next) {
            bool move = tab != null && WorkspaceAnimation.Enabled && Visible && IsHandleCreated;
            // The current, possibly mid-move, bar is captured as the start so a new selection
            // continues from wherever the bar is now.
            if (move) previous = LineAt(WorkspaceAnimation.Now);
            tab = next;
            // Snapping to 0 before moving to 1 restarts the blend from previous on every
            // selection.
            progress.Snap(0f);
            progress.MoveTo(1f,245,move);
            if (move) animation.Start();
            Invalidate();
        }
        bool Advance(double now) {
            if (!Visible) return false;
            if (!WorkspaceAnimation.Enabled) progress.Snap(1f);
            Invalidate();
            return progress.IsMoving(now);
        }
        RectangleF LineAt(double now) {
            // Returns empty when there is no usable tab or no handles yet; painting then draws
            // only the bottom rule.
            if (tab == null || !tab.Visible || !tab.IsHandleCreated || !IsHandleCreated) {
                return RectangleF.Empty;
            }
            // Inset is 6 logical units, capped at a quarter of the tab width, e.g. 5 for a
            // 20-pixel tab.
            float inset = Math.Min(LogicalToDeviceUnits(6),tab.Width/4f);
            // The tab lives in another container, so its origin is mapped through screen
            // coordinates into this control.
            float start = PointToClient(tab.PointToScreen(Point.Empty)).X+inset;
            float width = tab.Width-2*inset;
            float amount = progress.Amount(now);
            // With no previous bar, as on the first selection, the line appears at the tab without
            // blending.
            if (amount < 1f && !previous.IsEmpty) {
                start = WorkspaceAnimation.Blend(previous.X,start,amount);
                width = WorkspaceAnimation.Blend(previous.Width,width,amount);
            }
            return new RectangleF(start,0,width,Math.Max(1,Height-1));
        }
        protected override void OnPaint(PaintEventArgs args) {
            RectangleF line = LineAt(WorkspaceAnimation.Now);
            bool contrast = SystemInformation.HighContrast;
            using (var brush = new SolidBrush(contrast ? SystemColors.WindowText : WorkspaceStyle.Line)) {
                args.Graphics.FillRectangle(brush,0,Height-1,Width,1);
            }
            if (line.IsEmpty) return;
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // A corner radius equal to the line height gives the bar rounded, pill-like ends.
            using (var path = WorkspaceAnimation.RoundedRectangle(line,line.Height))
            using (var brush = new SolidBrush(contrast ? SystemColors.Highlight : WorkspaceStyle.Accent)) {
                args.Graphics.FillPath(brush,path);
            }
        }
    }
}
