/*
 * A settings panel that edits the AI chat options and ends either by saving them or by cancelling.
 * The constructor builds the layout, loads the inputs from the original options and wires every
 * relevant input to RefreshFields, which works out what is enabled, visible and hinted. ReadFields
 * turns the inputs into a new options object, deciding which protected key to keep, and both Save
 * and TestConnection depend on it. The testing field is shared state: while it is set, Save and a
 * second test are blocked, and Dispose cancels it. rejectedKeyAddress makes Save refuse a typed
 * key that has just failed authentication for the same address.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class LocalAiSettingsView : WorkspacePanel
{
    /// <summary>
    /// Set only by a successful Save, so it stays null after a cancel or a failed save.
    /// </summary>
    internal LocalAiOptions Result { get; private set; }
    readonly LocalAiClient client;
    /// <summary>
    /// Source of the stored protected key, and of the cloud values that are kept when the local
    /// provider is chosen.
    /// </summary>
    readonly LocalAiOptions original;
    /// <summary>
    /// Non-null only while TestConnection is awaiting a reply.
    /// </summary>
    CancellationTokenSource testing;
    /// <summary>
    /// The cloud address text in use when a typed key was rejected with an authentication error.
    /// Editing the key text or a successful cloud test clears it.
    /// </summary>
    string rejectedKeyAddress;
    readonly CheckBox enabled = Option("启用 AI 对话"), cpu = Option("仅使用 CPU");
    readonly ComboBox provider = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "连接方式", BackColor = WorkspaceStyle.Surface, ForeColor = WorkspaceStyle.Ink, FlatStyle = FlatStyle.Flat };
    readonly TextBox localAddress = Input("本机地址", 500), localModel = Input("本地模型", 96),
        cloudAddress = Input("HTTPS 地址", 500),
        cloudModel = Input("云端模型", 150), apiKey = Input("API 密钥", 2048);
    readonly CheckBox removeKey = Option("移除已保存的密钥");
    readonly WorkspaceButton test = WorkspaceStyle.Button("测试连接", null), save = WorkspaceStyle.Button("保存", null);
    readonly Label hint = WorkspaceStyle.Label("", 9, false), feedback = WorkspaceStyle.Label("", 9, false);
    readonly TableLayoutPanel localFields, cloudFields;
    internal LocalAiSettingsView(LocalAiClient client, LocalAiOptions current)
    {
        this.client = client;
        original = current;
        Text = "模型设置";
        // Six fixed rows hold the toggle, the provider choice, the 155-pixel field area, the hint,
        // the feedback and the buttons. The last percentage row takes up any remaining height.
        TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 13, 24, 14), ColumnCount = 1, RowCount = 7, AutoScroll = true };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (int height in new[] { 34, 39, 155, 28, 44, 39 }) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grid.Controls.Add(enabled, 0, 0);
        provider.Items.AddRange(new object[] { "本地 Ollama", "云端 API" });
        TableLayoutPanel selection = FieldGrid(1);
        AddField(selection, 0, "连接方式", provider);
        grid.Controls.Add(selection, 0, 1);
        localFields = FieldGrid(3);
        AddField(localFields, 0, "本机地址", localAddress);
        AddField(localFields, 1, "模型", localModel);
        localFields.Controls.Add(cpu, 1, 2);
        cloudFields = FieldGrid(4);
        apiKey.UseSystemPasswordChar = true;
        AddField(cloudFields, 0, "HTTPS 地址", cloudAddress);
        AddField(cloudFields, 1, "模型", cloudModel);
        AddField(cloudFields, 2, "API 密钥", apiKey);
        cloudFields.Controls.Add(removeKey, 1, 3);
        Panel fields = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = WorkspaceStyle.Surface };
        // Both field grids fill the same panel, and RefreshFields makes exactly one of them
        // visible.
        fields.Controls.AddRange(new Control[] { localFields, cloudFields });
        grid.Controls.Add(fields, 0, 2);
        hint.ForeColor = WorkspaceStyle.Muted;
        grid.Controls.Add(hint, 0, 3);
        feedback.ForeColor = WorkspaceStyle.Muted;
        feedback.AutoEllipsis = false;
        feedback.TextAlign = ContentAlignment.MiddleLeft;
        grid.Controls.Add(feedback, 0, 4);
        WorkspaceButton cancel = WorkspaceStyle.Button("取消", () =>
        {
            Finish(DialogResult.Cancel);
        });
        DefaultButton = save;
        save.Primary = true;
        test.Anchor = AnchorStyles.Left;
        grid.Controls.Add(WorkspaceStyle.Heading(test, cancel, save), 0, 5);
        Controls.Add(grid);
        enabled.Checked = original.enabled;
        cpu.Checked = original.cpu_only;
        localAddress.Text = original.address ?? "";
        localModel.Text = original.model ?? "";
        cloudAddress.Text = original.cloud_address ?? "";
        cloudModel.Text = original.cloud_model ?? "";
        // The index is set before the change handler is attached, so loading does not fire it. The
        // RefreshFields call at the end applies the initial state.
        provider.SelectedIndex = original.Cloud ? 1 : 0;
        provider.SelectedIndexChanged += delegate { feedback.Text = ""; RefreshFields(); };
        enabled.CheckedChanged += delegate { RefreshFields(); };
        removeKey.CheckedChanged += delegate { RefreshFields(); };
        cloudAddress.TextChanged += delegate { RefreshFields(); };
        // Clearing the rejection lets Save accept the newly typed key. Feedback is wiped only when
        // a rejection message may be on screen.
        apiKey.TextChanged += delegate
        {
            if (rejectedKeyAddress != null) feedback.Text = "";
            rejectedKeyAddress = null;
        };
        // TestConnection catches its own exceptions, so this async handler does not surface them.
        test.Click += async delegate
        {
            await TestConnection();
        };
        save.Click += delegate { Save(); };
        RefreshFields();
    }
    static TextBox Input(string name, int length)
    {
        return new TextBox { AccessibleName = name, MaxLength = length, BorderStyle = BorderStyle.None, ForeColor = WorkspaceStyle.Ink, BackColor = WorkspaceStyle.Surface };
    }
    static CheckBox Option(string name)
    {
        return new WorkspaceCheckBox { Text = name, AutoSize = true, Anchor = AnchorStyles.Left, FlatStyle = FlatStyle.Flat };
    }
    static TableLayoutPanel FieldGrid(int count)
    {
        TableLayoutPanel grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = count,
            Margin = Padding.Empty,
            Padding = new Padding(12, 0, 12, 0),
            BackColor = WorkspaceStyle.Surface
        };
        // The caption column is 94 px wide and the input takes the rest. At 38 px per row, the
        // four cloud rows need 152 px, which fits the 155 px field row.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 94));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int row = 0; row < count; row++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        return grid;
    }
    static void AddField(TableLayoutPanel grid, int row, string caption, Control input)
    {
        grid.Controls.Add(WorkspaceStyle.Label(caption, 9, false), 0, row);
        // A text box is wrapped in a panel that paints its own border. The focus events repaint
        // it, so the frame switches between the accent and line colours. The wrapper replaces
        // input, so the anchor and grid cell below apply to it.
        if (input is TextBox)
        {
            Panel outline = new Panel
            {
                Height = 28,
                Padding = new Padding(8, 5, 8, 3),
                BackColor = WorkspaceStyle.Surface
            };
            outline.Paint += (sender, args) =>
            {
                Color frame = outline.ContainsFocus ? WorkspaceStyle.Accent : WorkspaceStyle.Line;
                ControlPaint.DrawBorder(args.Graphics, outline.ClientRectangle, frame, ButtonBorderStyle.Solid);
            };
            input.GotFocus += delegate { outline.Invalidate(); };
            input.LostFocus += delegate { outline.Invalidate(); };
            input.Dock = DockStyle.Fill;
            outline.Controls.Add(input);
            input = outline;
        }
        input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        grid.Controls.Add(input, 1, row);
    }
    bool Cloud { get { return provider.SelectedIndex == 1; } }
    bool HasSavedKey { get { return !string.IsNullOrEmpty(original.protected_key); } }
    /// <summary>
    /// The removal box counts only when it applies: cloud is selected, a key is stored, and the
    /// address still matches the stored key's endpoint.
    /// </summary>
    bool RemovesSavedKey { get { return Cloud && HasSavedKey && SameCloudAddress && removeKey.Checked; } }
    bool SameCloudAddress
    {
        get { return LocalAiOptions.SameCredentialEndpoint(original.cloud_address, cloudAddress.Text); }
    }
    /// <summary>
    /// Called after every relevant input change and after each test. A running test disables the
    /// provider, the toggle, Save and both field grids.
    /// </summary>
    void RefreshFields()
    {
        bool busy = testing != null;
        provider.Enabled = enabled.Enabled = save.Enabled = !busy;
        test.Enabled = enabled.Checked && !busy;
        localFields.Visible = !Cloud;
        cloudFields.Visible = Cloud;
        localFields.Enabled = cloudFields.Enabled = !busy;
        // If the address changes, the box is hidden but stays checked. It then has no effect,
        // because RemovesSavedKey also requires SameCloudAddress.
        removeKey.Visible = HasSavedKey && SameCloudAddress;
        apiKey.Enabled = !busy && !RemovesSavedKey;
        if (Cloud)
        {
            string retained = HasSavedKey && SameCloudAddress && !RemovesSavedKey ? "已保存密钥，留空继续使用。 " : "";
            hint.Text = retained + "云端 API 会收到对话和本轮工具结果。";
        }
        else hint.Text = "通过本机 Ollama 使用已下载的模型。";
    }
    LocalAiOptions ReadFields()
    {
        // With the local provider, the stored key is carried over unchanged.
        string secret = original.protected_key;
        if (Cloud)
        {
            string entered = apiKey.Text.Trim();
            // The stored key stays tied to its address, so changing the address drops it unless a
            // new key is typed. A checked removal takes precedence over a typed key. Otherwise a
            // typed key replaces the stored one.
            secret = SameCloudAddress ? original.protected_key : null;
            if (RemovesSavedKey) secret = null;
            else if (entered.Length > 0) secret = LocalAiOptions.ProtectKey(entered);
        }
        // Enabled cloud use needs a key, but cloud settings can be saved with the chat turned off.
        // Callers show this message in the feedback label.
        if (enabled.Checked && Cloud && string.IsNullOrEmpty(secret))
        {
            throw new InvalidOperationException("请输入此 HTTPS 地址的 API 密钥，或关闭 AI 对话后保存。");
        }
        return new LocalAiOptions
        {
            enabled = enabled.Checked,
            provider = Cloud ? "cloud" : "local",
            address = localAddress.Text.Trim(),
            model = localModel.Text.Trim(),
            cpu_only = cpu.Checked,
            cloud_address = Cloud ? cloudAddress.Text.Trim() : original.cloud_address,
            cloud_model = Cloud ? cloudModel.Text.Trim() : original.cloud_model,
            protected_key = secret
        };
    }
    void Save()
    {
        // A save during a running test is ignored.
        if (testing != null) return;
        if (Cloud && !RemovesSavedKey)
        {
            // A key that was just rejected for this endpoint is refused. Editing the address to a
            // different endpoint lifts the block.
            if (rejectedKeyAddress != null && LocalAiOptions.SameCredentialEndpoint(rejectedKeyAddress, cloudAddress.Text))
            {
                feedback.Text = HasSavedKey
                    ? "新密钥未通过认证（HTTP 401）。已保留原密钥，清空密钥输入框可继续使用。"
                    : "此密钥未通过认证（HTTP 401）。请输入可用的 API 密钥。";
                return;
            }
        }
        try
        {
            // A missing key or a failing value.Save lands in the feedback label and the panel
            // stays open.
            LocalAiOptions value = ReadFields();
            value.Save();
            Result = value;
            Finish(DialogResult.OK);
        }
        catch (Exception exception) { feedback.Text = exception.Message; }
    }
    async Task TestConnection()
    {
        // A test runs only while the chat is enabled, and only one at a time.
        if (!enabled.Checked || testing != null) return;
        CancellationTokenSource cancel = new CancellationTokenSource();
        try
        {
            // ReadFields runs before testing is set, so a missing-key error ends the attempt at
            // once. The finally block still refreshes the fields.
            LocalAiOptions value = ReadFields();
            testing = cancel;
            RefreshFields();
            feedback.Text = "正在测试连接…";
            LocalAiReply reply = await client.TestAsync(value, cancel.Token);
            // The panel may be disposed while the request is awaited, so the controls are checked
            // before use.
            if (!IsDisposed)
            {
                if (value.Cloud) rejectedKeyAddress = null;
                feedback.Text = "已连接 " + reply.model + "。";
            }
        }
        catch (LocalAiAuthenticationException authentication)
        {
            if (!IsDisposed)
            {
                // A rejection is recorded only when the key that failed was typed in, not a stored
                // key or one being removed.
                if (!RemovesSavedKey && !string.IsNullOrWhiteSpace(apiKey.Text))
                {
                    rejectedKeyAddress = cloudAddress.Text;
                }
                feedback.Text = authentication.Message;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (!IsDisposed) feedback.Text = exception.Message; }
        finally
        {
            // Clears the busy state, restores the controls if the panel is still alive, and
            // releases the token source.
            testing = null;
            if (!IsDisposed) RefreshFields();
            cancel.Dispose();
        }
    }
    protected override void Dispose(bool disposing)
    {
        // Cancels a running test so its await ends. The token source is then disposed in
        // TestConnection's finally block.
        if (disposing && testing != null) testing.Cancel();
        base.Dispose(disposing);
    }
}
