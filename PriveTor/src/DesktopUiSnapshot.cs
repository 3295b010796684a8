/*
 * Builds a JSON description of whichever Selvefen window is in front: its title, mode, size and
 * visible controls, and optionally a privacy-masked PNG screenshot. Capture picks the front window
 * owned by the main monitor window. It then walks either the WinForms control tree or, for a plain
 * native prompt, its child windows, collecting positioned Item records and the rectangles to black
 * out. When an image is requested, CaptureImage renders the window and paints over those
 * rectangles before scaling and encoding. All results, including failures reported through
 * Unavailable, go through the same size-limited JavaScriptSerializer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class DesktopUiSnapshot
{
    /// <summary>
    /// Upper bound for serialized JSON length, 3 × 1024 × 1024; Serialize throws instead of
    /// returning longer output.
    /// </summary>
    internal const int MaxBytes = 3145728;
    /// <summary>
    /// Sentinel objects compared by reference against Control.Tag; PrivateText forces a control to
    /// be masked, and PromptText lets a read-only text box expose its text.
    /// </summary>
    internal static readonly object PrivateText = new object();
    internal static readonly object PromptText = new object();
    private delegate bool WindowCallback(IntPtr window, IntPtr state);
    /// <summary>
    /// Cap on collected elements; once reached, further controls set the truncated flag but their
    /// children are still visited for masking.
    /// </summary>
    private const int MaxControls = 110;
    [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetLastActivePopup(IntPtr window);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr window);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window, out NativeRect bounds);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out NativeRect bounds);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr window, ref Point point);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr window, WindowCallback callback, IntPtr state);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int length);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder text, int length);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr window, IntPtr destination, uint flags);
    /// <summary>
    /// Lower-case property names become the JSON keys of each element; the nullable fields
    /// serialize as null when they don't apply to a role.
    /// </summary>
    private sealed class Item
    {
        public string role { get; set; }
        public string name { get; set; }
        public string text { get; set; }
        public string region { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public bool enabled { get; set; }
        public bool? selected { get; set; }
        public int? item_count { get; set; }
        public bool redacted { get; set; }
    }
    private struct NativeRect { internal int Left, Top, Right, Bottom; }

    /// <summary>
    /// Returns the failure form of the snapshot, with snapshot_available false, so callers always
    /// receive JSON.
    /// </summary>
    internal static string Unavailable(string reason, string message)
    {
        return Serialize(new { snapshot_available = false, reason = reason, error = message, selvefen_version = ReleaseInfo.ApplicationVersion });
    }

    internal static string Capture(MonitorWindow monitor, bool includeImage)
    {
        // A hidden or minimized main window cannot be rendered or measured meaningfully, so the
        // snapshot is refused up front.
        if (monitor.IsDisposed || !monitor.Visible || IsIconic(monitor.Handle))
            return Unavailable("window_hidden", "请显示 Selvefen 主窗口后重新读取。");
        IntPtr window = FrontWindow(monitor.Handle);
        NativeRect bounds;
        Point origin = Point.Empty;
        if (!GetClientRect(window, out bounds) || !ClientToScreen(window, ref origin))
            return Unavailable("window_unavailable", "当前 Selvefen 窗口正在切换，请重试。");
        // GetClientRect reports the client area with its origin at 0,0, so Right and Bottom are
        // the width and height.
        Size size = new Size(bounds.Right, bounds.Bottom);
        Rectangle viewport = new Rectangle(Point.Empty, size);
        List<Item> items = new List<Item>();
        List<Rectangle> masks = new List<Rectangle>();
        bool truncated = false;
        // The native prompt reader runs only when the handle isn't a WinForms Form, so the two
        // element sources never mix.
        Form modal = Control.FromHandle(window) as Form;
        bool nativePrompt = modal == null && ReadNativePrompt(window, origin, viewport, items);
        if (modal != null)
            foreach (Control child in modal.Controls) AddControl(child, origin, viewport, "", items, masks, ref truncated);
        string image = null;
        int imageWidth = 0;
        int imageHeight = 0;
        string imageUnavailable = null;
        if (includeImage)
        {
            // Images are attempted only for windows whose content was actually described, meaning
            // a Form or a recognised native prompt.
            if (modal != null || nativePrompt) image = CaptureImage(window, size, masks, out imageWidth, out imageHeight);
            if (image == null) imageUnavailable = "当前窗口只提供布局与文字。";
        }
        return Serialize(new {
            snapshot_available = true,
            selvefen_version = ReleaseInfo.ApplicationVersion,
            captured_at_utc = DateTime.UtcNow.ToString("o"),
            source_page = monitor.DesktopUiPage,
            source_subpage = monitor.DesktopUiSubpage,
            workspace_title = monitor.Panels.Title,
            window = new {
                title = VisibleText(modal == null ? WindowText(window) : modal.Text),
                mode = window == monitor.Handle ? "workspace" : nativePrompt ? "prompt" : modal != null ? "dialog" : "native_dialog",
                width = size.Width,
                height = size.Height
            },
            elements = items.OrderBy(item => item.y).ThenBy(item => item.x).ToArray(),
            truncated = truncated,
            privacy_masked_regions = masks.Count,
            image_width = image == null ? (int?)null : imageWidth,
            image_height = image == null ? (int?)null : imageHeight,
            image_unavailable_reason = imageUnavailable,
            image_png_base64 = image
        });
    }
    private static string Serialize(object value)
    {
        return new JavaScriptSerializer { MaxJsonLength = MaxBytes }.Serialize(value);
    }
    /// <summary>
    /// Prefers the active window when the monitor owns it. Otherwise it follows GetLastActivePopup
    /// from the monitor for at most 8 hops, stopping at a popup that is itself, hidden or not
    /// owned.
    /// </summary>
    private static IntPtr FrontWindow(IntPtr monitor)
    {
        IntPtr active = GetActiveWindow();
        if (active != monitor && IsWindowVisible(active) && Owns(monitor, active)) return active;
        IntPtr current = monitor;
        for (int depth = 0; depth < 8; depth++)
        {
            IntPtr popup = GetLastActivePopup(current);
            if (popup == current || !IsWindowVisible(popup) || !Owns(monitor, popup)) break;
            current = popup;
        }
        return current;
    }
    /// <summary>
    /// Walks up the owner chain from window (GetWindow command 4) until it reaches owner or a zero
    /// handle.
    /// </summary>
    private static bool Owns(IntPtr owner, IntPtr window)
    {
        for (; window != IntPtr.Zero; window = GetWindow(window, 4)) if (window == owner) return true;
        return false;
    }
    /// <summary>
    /// Recursively converts a control and its children into items in client coordinates, choosing a
    /// role by control type. Controls that may hold private content are recorded as redacted items
    /// with no text, and their area is added to masks unless they are empty.
    /// </summary>
    private static void AddControl(Control control, Point origin, Rectangle viewport, string region, List<Item> items, List<Rectangle> masks, ref bool truncated)
    {
        if (!control.Visible || control.Width < 1 || control.Height < 1) return;
        // The screen rectangle is shifted by the client origin and clipped to the parent's visible
        // area. For example, a control at screen 110,220 with origin 100,200 lands at 10,20.
        Rectangle area = control.RectangleToScreen(control.ClientRectangle);
        area.Offset(-origin.X, -origin.Y);
        area = Rectangle.Intersect(area, viewport);
        if (area.IsEmpty || area.Width <= 0 || area.Height <= 0) return;
        string role = null;
        string accessible = control.AccessibleName;
        string text = null;
        bool? selected = null;
        int? count = null;
        // Masking starts from the PrivateText tag, but type-specific branches below may override
        // it, as text boxes always do.
        bool masked = ReferenceEquals(control.Tag, PrivateText);
        bool empty = false;
        WorkspaceNavigation navigation = control as WorkspaceNavigation;
        if (control is TextBoxBase)
        {
            TextBoxBase box = (TextBoxBase)control;
            // A text box is readable only when it is read-only and tagged PromptText; every other
            // text box is masked.
            bool readableText = box.ReadOnly && ReferenceEquals(control.Tag, PromptText);
            masked = !readableText;
            empty = box.TextLength == 0;
            role = readableText ? "prompt_text" : box.ReadOnly ? "text_view" : "input";
            if (readableText) text = box.Text;
        }
        else if (control is WorkspaceButton)
        {
            WorkspaceButton button = (WorkspaceButton)control;
            role = button.AccessibleRole == AccessibleRole.PageTab ? "tab" : "button";
            if (role == "tab") selected = button.Selected;
            text = button.Text;
        }
        else if (control is CheckBox)
        {
            role = "checkbox"; selected = ((CheckBox)control).Checked; text = control.Text;
        }
        else if (control is RadioButton)
        {
            role = "radio"; selected = ((RadioButton)control).Checked; text = control.Text;
        }
        else if (control is ButtonBase)
        {
            role = "button"; text = control.Text;
        }
        else if (control is ComboBox)
        {
            ComboBox combo = (ComboBox)control;
            role = "choice"; count = combo.Items.Count;
            // Only a drop-down-list combo with that exact accessible name shows its text; editable
            // combos and all others are masked.
            masked = combo.DropDownStyle != ComboBoxStyle.DropDownList ||
                     !string.Equals(accessible, "连接方式", StringComparison.Ordinal);
            if (!masked) text = combo.Text;
        }
        else if (control is ListBox) { role = "list"; count = ((ListBox)control).Items.Count; masked = true; }
        else if (control is ListView) { role = "list"; count = ((ListView)control).Items.Count; masked = true; }
        else if (control is DataGridView) { role = "table"; count = ((DataGridView)control).RowCount; masked = true; }
        else if (control is TabControl)
        {
            TabControl tabs = (TabControl)control; role = "tabs"; if (tabs.SelectedTab != null) text = tabs.SelectedTab.Text;
        }
        else if (navigation != null && navigation.CycleWithCtrlTab)
        {
            role = "tabs"; if (navigation.SelectedPage != null) text = navigation.SelectedPage.Text;
        }
        else if (control is LinkLabel) { role = "link"; text = control.Text; }
        else if (control is Label) { role = "label"; text = control.Text; }
        else if (control is ProgressBar) role = "progress";
        else if (!string.IsNullOrEmpty(accessible)) { role = "region"; region = VisibleText(accessible); }
        // Empty text boxes are not blacked out, though they are still marked redacted.
        if (masked && !empty) masks.Add(area);
        // Labels are kept only when they have visible text or an accessible name; other recognised
        // roles are kept even when blank.
        if (role != null && (role != "label" || !string.IsNullOrWhiteSpace(text) || !string.IsNullOrWhiteSpace(accessible)))
        {
            if (items.Count < MaxControls) items.Add(NewItem(role, accessible, masked ? null : text, region, area, control.Enabled, masked, selected, count));
            else truncated = true;
        }
        // Children are clipped to this control's visible area and inherit its region, even when
        // this control itself was skipped for lacking a role.
        foreach (Control child in control.Controls)
            AddControl(child, origin, area, region, items, masks, ref truncated);
    }
    private static Item NewItem(string role, string name, string text, string region, Rectangle area, bool enabled, bool redacted, bool? selected = null, int? count = null)
    {
        return new Item {
            role = role, name = VisibleText(name), text = VisibleText(text), region = VisibleText(region),
            x = area.X, y = area.Y, width = area.Width, height = area.Height,
            enabled = enabled, selected = selected, item_count = count, redacted = redacted
        };
    }
    /// <summary>
    /// Accepts a dialog of class "#32770" with 1 to 18 visible children, all Static or Button. Each
    /// child with text becomes a prompt_text or button item. It succeeds only when both kinds are
    /// present.
    /// </summary>
    private static bool ReadNativePrompt(IntPtr window, Point origin, Rectangle clip, List<Item> items)
    {
        if (WindowClass(window) != "#32770") return false;
        List<IntPtr> children = new List<IntPtr>();
        EnumChildWindows(window, delegate(IntPtr control, IntPtr state) {
            if (IsWindowVisible(control)) children.Add(control);
            return true;
        }, IntPtr.Zero);
        if (children.Count == 0 || children.Count > 18 ||
            children.Any(child => WindowClass(child) != "Static" && WindowClass(child) != "Button"))
            return false;
        foreach (IntPtr child in children)
        {
            string text = WindowText(child);
            NativeRect bounds;
            if (string.IsNullOrWhiteSpace(text) || !GetWindowRect(child, out bounds)) continue;
            // GetWindowRect gives screen coordinates, so subtracting the client origin puts them
            // in the same space as the WinForms items.
            Rectangle area = Rectangle.FromLTRB(bounds.Left - origin.X, bounds.Top - origin.Y,
                                                bounds.Right - origin.X, bounds.Bottom - origin.Y);
            area = Rectangle.Intersect(clip, area);
            if (area.Width <= 0 || area.Height <= 0) continue;
            items.Add(NewItem(WindowClass(child) == "Button" ? "button" : "prompt_text", null,
                              text, "系统提示", area, IsWindowEnabled(child), false));
        }
        return items.Any(item => item.role == "prompt_text") && items.Any(item => item.role == "button");
    }
    private static string VisibleText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        // Trims and caps text at 600 characters plus an ellipsis. If character 599 is a high
        // surrogate, the cut happens at 599 so a surrogate pair isn't split.
        return text.Length <= 600 ? text : text.Substring(0, char.IsHighSurrogate(text[599]) ? 599 : 600) + "…";
    }
    private static string WindowText(IntPtr window) { StringBuilder text = new StringBuilder(1024); GetWindowText(window, text, text.Capacity); return text.ToString(); }
    private static string WindowClass(IntPtr window) { StringBuilder text = new StringBuilder(128); GetClassName(window, text, text.Capacity); return text.ToString(); }
    /// <summary>
    /// Returns null, leaving width and height at 0, when the size is out of range, PrintWindow
    /// fails, rendering left the sentinel colour, or the PNG exceeds the size cap.
    /// </summary>
    private static string CaptureImage(IntPtr window, Size size, List<Rectangle> masks, out int width, out int height)
    {
        width = height = 0;
        if (size.Width <= 0 || size.Height <= 0 || size.Width > 4096 || size.Height > 4096) return null;
        using (Bitmap raw = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb))
        {
            using (Graphics graphics = Graphics.FromImage(raw))
            {
                // Magenta acts as a sentinel: if the top-left pixel is still magenta after
                // PrintWindow, nothing was drawn and the image is discarded.
                graphics.Clear(Color.Magenta);
                IntPtr device = graphics.GetHdc();
                try
                {
                    if (!PrintWindow(window, device, 3)) return null;
                }
                finally { graphics.ReleaseHdc(device); }
                // Masks are painted over the full-size render before scaling, so redacted areas
                // stay covered in the output.
                using (SolidBrush brush = new SolidBrush(WorkspaceStyle.Header))
                    foreach (Rectangle mask in masks) graphics.FillRectangle(brush, mask);
            }
            if (raw.GetPixel(0, 0).ToArgb() == Color.Magenta.ToArgb()) return null;
            // The image is only ever shrunk, to fit 1600×1200. For example, 3200×1800 gives scale
            // min(1, 0.5, 0.667) = 0.5, which yields 1600×900.
            double scale = Math.Min(1.0, Math.Min(1600.0 / size.Width, 1200.0 / size.Height));
            width = Math.Max(1, (int)Math.Round(scale * size.Width));
            height = Math.Max(1, (int)Math.Round(scale * size.Height));
            using (Bitmap output = new Bitmap(raw, width, height))
            using (MemoryStream stream = new MemoryStream())
            {
                output.Save(stream, ImageFormat.Png);
                // Caps the PNG at 1536000 bytes, half of MaxBytes, so the base64 text still fits
                // within the JSON limit.
                return stream.Length <= 1536000 ? Convert.ToBase64String(stream.ToArray()) : null;
            }
        }
    }
}
