/*
 * Runs the account panel: email-code sign-in, registration and password reset, then, once a
 * session exists, swaps in a connection view and keeps device roles current. On Load, Restore
 * reopens a stored session. Otherwise Submit signs in through RenderAccountClient and OpenSession
 * hides the sign-in panel, starts the connection and starts the role timer. UpdateRoles is
 * serialized by a one-slot semaphore and re-checks that the session has not changed after each
 * await. ExpireSession and EndSession tear everything down and return to the login form. The busy
 * flag, session, devices and the open roles dialog are shared across all these paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class AccountSyncView : UserControl
{
    readonly string job;
    readonly string output;
    /// <summary>
    /// Holds the sign-in card; hidden while a session is open and shown again by EndSession.
    /// </summary>
    readonly Panel signIn = new() { Dock = DockStyle.Fill, AutoScroll = true };
    readonly TableLayoutPanel card;
    readonly Label title = WorkspaceStyle.Label("", 18, true);
    readonly Label description = WorkspaceStyle.Label("", 10);
    readonly TextBox email = new() { AccessibleName = "邮箱", Dock = DockStyle.Fill, MaxLength = 254 };
    readonly TextBox code = new()
    {
        AccessibleName = "验证码",
        Width = 155,
        MaxLength = 8,
        UseSystemPasswordChar = true,
        Margin = new(0, 7, 12, 0)
    };
    readonly TextBox newPassword = new()
    {
        AccessibleName = "新密码",
        MaxLength = RenderAccountClient.MaximumPasswordLength,
        UseSystemPasswordChar = true
    };
    readonly TextBox confirmation = new()
    {
        AccessibleName = "确认密码",
        MaxLength = RenderAccountClient.MaximumPasswordLength,
        UseSystemPasswordChar = true
    };
    readonly Label passwordLabel;
    readonly Label confirmationLabel;
    readonly WorkspaceButton sendCode = WorkspaceStyle.Button("获取验证码", null);
    readonly WorkspaceButton enter = WorkspaceStyle.Button("登录", null);
    readonly WorkspaceButton register = WorkspaceStyle.Button("注册账号", null);
    readonly WorkspaceButton forgot = WorkspaceStyle.Button("忘记密码", null);
    readonly WorkspaceButton back = WorkspaceStyle.Button("返回登录", null);
    readonly Label message = WorkspaceStyle.Label("", 10);
    /// <summary>
    /// Each tick calls UpdateRoles with no primary; started in OpenSession and stopped on expiry or
    /// EndSession.
    /// </summary>
    readonly System.Windows.Forms.Timer rolePoll = new() { Interval = 2300 };
    /// <summary>
    /// One slot, so only one device request runs at a time; timer ticks skip when it is taken,
    /// explicit primary changes wait for it.
    /// </summary>
    readonly SemaphoreSlim roleRequests = new(1, 1);
    InterconnectView? connection;
    RenderAccountSession? session;
    RenderAccountDevice[] devices = Array.Empty<RenderAccountDevice>();
    AccountRolesView? roles;
    /// <summary>
    /// Opener saved by RequestRoles while signed out; OpenSession uses it once to open the roles
    /// dialog right after sign-in.
    /// </summary>
    Control? rolesAfterSignIn;
    /// <summary>
    /// Set only through SetBusy; blocks re-entry into SendCode and Submit and makes MatchesTask
    /// return true.
    /// </summary>
    bool busy;
    AuthForm form;

    enum AuthForm
    {
        Login,
        Register,
        ResetPassword
    }

    internal bool SignedIn => session != null;

    internal AccountSyncView(string job, string output)
    {
        this.job = job;
        this.output = output;
        AccessibleName = "账号同步";
        Dock = DockStyle.Fill;
        BackColor = WorkspaceStyle.Paper;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Eight rows: title, description, email, code, new password, confirmation, actions,
        // message; rows 4 and 5 start at height 0 and get 38 only in reset mode.
        card = new()
        {
            ColumnCount = 2,
            RowCount = 8,
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new(26, 18, 26, 13)
        };
        card.ColumnStyles.Add(new(SizeType.Absolute, 78));
        card.ColumnStyles.Add(new(SizeType.Percent, 100));
        foreach (var height in new[] { 44, 36, 38, 38, 0, 0, 40, 44 })
        {
            card.RowStyles.Add(new(SizeType.Absolute, height));
        }
        AddWide(card, title, 0);
        AddWide(card, description, 1);
        AddField(card, "邮箱", email, 2);
        card.Controls.Add(WorkspaceStyle.Label("验证码", 10), 0, 3);
        var codeRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            Margin = Padding.Empty
        };
        codeRow.Controls.AddRange([code, sendCode]);
        card.Controls.Add(codeRow, 1, 3);
        passwordLabel = AddField(card, "新密码", newPassword, 4);
        confirmationLabel = AddField(card, "确认密码", confirmation, 5);
        enter.Primary = true;
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            Margin = Padding.Empty
        };
        actions.Controls.AddRange([enter, register, forgot, back]);
        card.Controls.Add(actions, 1, 6);
        message.AccessibleName = "登录状态";
        message.ForeColor = WorkspaceStyle.Muted;
        AddWide(card, message, 7);
        signIn.Controls.Add(card);
        Controls.Add(signIn);
        // Handlers are wired after this call, so the initial form setup raises no clicks.
        SetForm(AuthForm.Login);
        sendCode.Click += async (_, _) => await SendCode();
        enter.Click += async (_, _) => await Submit();
        register.Click += (_, _) =>
        {
            SetForm(AuthForm.Register);
            email.Select();
        };
        forgot.Click += (_, _) =>
        {
            SetForm(AuthForm.ResetPassword);
            email.Select();
        };
        back.Click += (_, _) =>
        {
            SetForm(AuthForm.Login);
            email.Select();
        };
        // A stored session is restored as soon as the control loads, with inputs disabled
        // meanwhile.
        Load += async (_, _) => await Restore();
        rolePoll.Tick += async (_, _) => await UpdateRoles();
        // The timer is a component, not a child control, so it is disposed here explicitly.
        Disposed += (_, _) => rolePoll.Dispose();
    }

    /// <summary>
    /// True while any request is running, whatever is selected; otherwise defers to the connection
    /// or compares the job name ignoring case, e.g. job "Render" matches "render".
    /// </summary>
    internal bool MatchesTask(string selected) =>
        busy || connection?.MatchesTask(selected) == true ||
        string.Equals(job, selected, StringComparison.OrdinalIgnoreCase);

    static void AddWide(TableLayoutPanel card, Control field, int row)
    {
        card.Controls.Add(field, 0, row);
        card.SetColumnSpan(field, 2);
    }

    /// <summary>
    /// Returns the caption label so SetForm can hide it with its field; fields get a fixed
    /// 290-pixel width anchored left instead of filling the cell.
    /// </summary>
    static Label AddField(TableLayoutPanel card, string caption, TextBox field, int row)
    {
        var label = WorkspaceStyle.Label(caption, 10);
        card.Controls.Add(label, 0, row);
        field.Dock = DockStyle.None;
        field.Anchor = AnchorStyles.Left;
        field.Width = 290;
        card.Controls.Add(field, 1, row);
        return label;
    }

    /// <summary>
    /// Each switch clears the code and both password boxes but keeps the email, so a code typed for
    /// one mode never carries into another; layout is suspended so row height and visibility
    /// changes apply together.
    /// </summary>
    void SetForm(AuthForm next)
    {
        form = next;
        var reset = next == AuthForm.ResetPassword;
        var login = next == AuthForm.Login;
        card.SuspendLayout();
        title.Text = reset ? "重置官网密码" : login ? "邮箱验证码登录" : "注册账号";
        description.Text = reset
            ? "用邮箱验证码重置 selvefen.art 账号密码。新密码需要 12 至 128 个字符。"
            : login
                ? "设备用同一邮箱登录后自动同步。"
                : "验证邮箱后即可登录，设备会自动加入同步。";
        enter.Text = reset ? "重置密码" : login ? "登录" : "注册并登录";
        enter.AccessibleName = enter.Text;
        newPassword.Visible = confirmation.Visible = passwordLabel.Visible = confirmationLabel.Visible = reset;
        // Zero-height absolute rows collapse the space of the hidden password fields.
        card.RowStyles[4].Height = card.RowStyles[5].Height = reset ? 38 : 0;
        register.Visible = forgot.Visible = login;
        back.Visible = !login;
        code.Clear();
        newPassword.Clear();
        confirmation.Clear();
        ShowMessage("");
        card.ResumeLayout(true);
    }

    /// <summary>
    /// Escape goes back to Login only from the other forms and only when idle; Return submits only
    /// from the code or confirmation box, and only while the enter button is enabled.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (keyData == Keys.Escape && signIn.Visible && !busy && form != AuthForm.Login)
        {
            SetForm(AuthForm.Login);
            email.Select();
            return true;
        }
        if (keyData == Keys.Return && signIn.Visible && enter.Enabled &&
            (code.Focused || confirmation.Focused))
        {
            enter.PerformClick();
            return true;
        }
        return base.ProcessDialogKey(keyData);
    }

    /// <summary>
    /// Reset mode uses a separate endpoint; its success text is worded conditionally, so it does
    /// not confirm whether the address is registered.
    /// </summary>
    async Task SendCode()
    {
        if (busy || !signIn.Visible)
        {
            return;
        }
        SetBusy(true);
        var sent = false;
        try
        {
            ShowMessage("正在发送验证码…");
            var address = email.Text.Trim();
            var reset = form == AuthForm.ResetPassword;
            if (reset)
            {
                await RenderAccountClient.SendPasswordResetCode(address);
            }
            else
            {
                await RenderAccountClient.SendCode(address);
            }
            sent = true;
            ShowMessage(reset ? "若该邮箱已注册，重置验证码将发送到该邮箱。" : "验证码已发送，请查看邮箱。");
        }
        catch (OperationCanceledException)
        {
            ShowMessage("验证码请求超时，请重试。");
        }
        catch (HttpRequestException)
        {
            ShowMessage("无法连接验证码服务，请检查网络后重试。");
        }
        catch (Exception e)
        {
            ShowMessage(e.Message);
        }
        finally
        {
            // The control may be disposed during the await, so UI state is only touched if it
            // still exists.
            if (!IsDisposed)
            {
                SetBusy(false);
                if (sent)
                {
                    code.Select();
                }
            }
        }
    }

    /// <summary>
    /// Reads the stored session on the thread pool; a null result leaves the login form as it is,
    /// and each failure kind maps to a message.
    /// </summary>
    async Task Restore()
    {
        SetBusy(true);
        try
        {
            var current = await Task.Run(RenderAccountClient.Restore);
            if (!IsDisposed && current != null)
            {
                OpenSession(current);
            }
        }
        catch (CryptographicException)
        {
            ShowMessage("本机的登录状态无法读取。请重新登录。");
        }
        catch (UnauthorizedAccessException)
        {
            ShowMessage("无法读取当前 Windows 用户的登录状态。");
        }
        catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is InvalidCastException)
        {
            ShowMessage("本机的登录状态已失效。请重新登录。");
        }
        catch (Exception e) when (e is IOException || e is InvalidDataException)
        {
            ShowMessage(e.Message);
        }
        finally
        {
            if (!IsDisposed)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// The password check runs before SetBusy, so a rejected password leaves the inputs enabled and
    /// focus on the bad field.
    /// </summary>
    async Task Submit()
    {
        if (busy || !signIn.Visible)
        {
            return;
        }
        var reset = form == AuthForm.ResetPassword;
        if (reset && !ValidPassword())
        {
            return;
        }
        var address = email.Text.Trim();
        var verification = code.Text.Trim();
        SetBusy(true);
        try
        {
            ShowMessage(reset ? "正在重置密码…" : form == AuthForm.Register ? "正在验证邮箱…" : "正在登录…");
            // A reset does not sign in: it switches back to Login, and the return still runs the
            // finally block, which then focuses the email box.
            if (reset)
            {
                await RenderAccountClient.ResetPassword(address, verification, newPassword.Text);
                if (!IsDisposed)
                {
                    SetForm(AuthForm.Login);
                    ShowMessage("官网密码已更新。请获取邮箱验证码登录软件。");
                }
                return;
            }
            // Used for both login and register; the form mode only changes the wording shown.
            RenderAccountState state = await RenderAccountClient.SignIn(address, verification);
            if (IsDisposed)
            {
                return;
            }
            // The session is persisted before it is opened, so a save failure leaves the user on
            // the sign-in form with an error.
            await Task.Run(() => RenderAccountClient.Remember(state.Session));
            if (!IsDisposed)
            {
                devices = state.Devices;
                OpenSession(state.Session);
            }
        }
        catch (WebSocketException)
        {
            ShowMessage("暂时无法连接账号服务。请检查网络后重试。");
        }
        catch (OperationCanceledException)
        {
            ShowMessage("账号服务响应超时。请重试。");
        }
        catch (HttpRequestException)
        {
            ShowMessage("暂时无法连接邮箱服务。请检查网络后重试。");
        }
        catch (CryptographicException)
        {
            ShowMessage("本机的设备授权资料无法读取。");
        }
        catch (UnauthorizedAccessException)
        {
            ShowMessage("无法保存登录状态。请检查当前 Windows 用户的目录权限。");
        }
        catch (Exception e)
        {
            ShowMessage(e.Message);
        }
        finally
        {
            if (!IsDisposed)
            {
                // The code is cleared after every attempt, successful or not.
                code.Clear();
                SetBusy(false);
                // After a successful reset focus goes to the email box; after any other failure it
                // returns to the code box.
                if (signIn.Visible)
                {
                    (reset && form == AuthForm.Login ? email : code).Select();
                }
            }
        }
    }

    /// <summary>
    /// Lengths are bounded by the client constants; confirmation uses ordinal comparison, so a case
    /// difference counts as a mismatch.
    /// </summary>
    bool ValidPassword()
    {
        if (newPassword.TextLength < RenderAccountClient.MinimumPasswordLength ||
            newPassword.TextLength > RenderAccountClient.MaximumPasswordLength)
        {
            ShowMessage("请输入 12 至 128 个字符的新密码。");
            newPassword.Select();
            return false;
        }
        if (!string.Equals(newPassword.Text, confirmation.Text, StringComparison.Ordinal))
        {
            ShowMessage("两次输入的密码不一致。");
            confirmation.Select();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Disposes any earlier connection first, which lets UpdateRoles reuse this method to reconnect
    /// after a role change; the email box is filled only when the username contains "@".
    /// </summary>
    void OpenSession(RenderAccountSession current)
    {
        connection?.Dispose();
        session = current;
        if (current.Username.Contains("@"))
        {
            email.Text = current.Username;
        }
        connection = new(job, output, current, EndSession);
        signIn.Hide();
        Controls.Add(connection);
        connection.BringToFront();
        connection.StartMonitoring();
        rolePoll.Start();
        var opener = rolesAfterSignIn;
        // Cleared before use so the deferred request opens the dialog only once.
        rolesAfterSignIn = null;
        if (opener != null)
        {
            OpenRoles(opener);
        }
    }

    /// <summary>
    /// When signed out, the opener is kept and the dialog opens after the next successful
    /// OpenSession.
    /// </summary>
    internal void RequestRoles(Control opener)
    {
        if (SignedIn)
        {
            OpenRoles(opener);
            return;
        }
        rolesAfterSignIn = opener;
        ShowMessage("登录后即可分配主调度和子计算。");
        if (!busy)
        {
            email.Select();
        }
    }

    /// <summary>
    /// The roles field blocks a second dialog; the view is disposed after its window task
    /// completes, and the reference check keeps a newer dialog from being cleared.
    /// </summary>
    async void OpenRoles(Control opener)
    {
        var owner = WorkspacePanels.Find(this);
        if (owner == null || session == null || roles != null || IsDisposed)
        {
            return;
        }
        using var view = new AccountRolesView(ChangePrimary);
        roles = view;
        view.Bind(session, devices);
        var window = owner.Show(view, opener);
        // Refreshes roles once the dialog is showing instead of waiting for the next timer tick.
        await UpdateRoles();
        await window;
        if (ReferenceEquals(roles, view))
        {
            roles = null;
        }
    }

    Task ChangePrimary(string device) => UpdateRoles(device);

    /// <summary>
    /// Example: if the request went out at revision 3 and the reply has revision 4, the connection
    /// stops and OpenSession restarts it with the new session; if only the token changed, it is
    /// stored and the session swapped in place.
    /// </summary>
    async Task UpdateRoles(string? primary = null)
    {
        if (session == null || IsDisposed || (primary == null && roleRequests.CurrentCount == 0))
        {
            return;
        }
        await roleRequests.WaitAsync();
        string? expired = null;
        try
        {
            var requested = session;
            if (requested == null || IsDisposed)
            {
                return;
            }
            var state = await RenderAccountClient.Devices(requested, primary);
            // A sign-out or reconnect during the request makes this reply stale, so it is dropped.
            if (IsDisposed || !ReferenceEquals(session, requested))
            {
                return;
            }
            var current = state.Session;
            var needsReconnect = requested.Role != current.Role || requested.Revision != current.Revision;
            if (needsReconnect)
            {
                await connection!.StopForRoleChange();
            }
            if (IsDisposed || !ReferenceEquals(session, requested))
            {
                return;
            }
            if (requested.Token != current.Token)
            {
                // Persists the refreshed token so a later Restore gets the current one.
                RenderAccountClient.Remember(current);
            }
            devices = state.Devices;
            if (needsReconnect)
            {
                OpenSession(current);
            }
            else
            {
                session = current;
            }
            if (roles is { IsDisposed: false } view)
            {
                // The third argument is true only when this refresh came from a primary change.
                view.Bind(current, devices, primary != null);
            }
        }
        catch (RenderEmailSessionExpiredException e)
        {
            rolePoll.Stop();
            // Teardown waits until after the semaphore is released in finally.
            expired = e.Message;
        }
        catch (WebSocketException)
        {
            ShowRoleMessage("暂时无法读取设备角色。正在重试。");
        }
        catch (OperationCanceledException)
        {
            ShowRoleMessage("设备角色请求超时。请重试。");
        }
        catch (Exception e)
        {
            ShowRoleMessage(e.Message);
        }
        finally
        {
            roleRequests.Release();
        }
        if (expired != null)
        {
            await ExpireSession(expired);
        }
    }

    /// <summary>
    /// Errors from forgetting the stored session or stopping the connection are appended to the
    /// message rather than stopping the teardown; the message is shown after EndSession so it
    /// replaces the sign-out text.
    /// </summary>
    async Task ExpireSession(string message)
    {
        try
        {
            RenderAccountClient.Forget();
            if (connection != null)
            {
                await connection.StopForRoleChange();
            }
        }
        catch (Exception e)
        {
            message += " " + e.Message;
        }
        if (!IsDisposed)
        {
            if (roles is { IsDisposed: false })
            {
                roles.Finish(DialogResult.Cancel);
            }
            EndSession();
            ShowMessage(message);
        }
    }

    /// <summary>
    /// Role errors only appear in an open dialog; without one, timer failures are not shown.
    /// </summary>
    void ShowRoleMessage(string text)
    {
        if (roles is { IsDisposed: false })
        {
            roles.ShowStatus(text);
        }
    }

    /// <summary>
    /// Also passed to the connection as its end callback; the field is nulled before Dispose so
    /// nothing triggered during disposal sees a live connection.
    /// </summary>
    void EndSession()
    {
        var live = connection;
        connection = null;
        session = null;
        devices = Array.Empty<RenderAccountDevice>();
        rolePoll.Stop();
        live?.Dispose();
        SetForm(AuthForm.Login);
        ShowMessage("已退出账号。");
        signIn.Show();
        signIn.BringToFront();
        email.Select();
    }

    /// <summary>
    /// Ignored after disposal, since async paths can finish after the control is gone.
    /// </summary>
    void ShowMessage(string text)
    {
        if (!IsDisposed)
        {
            message.Text = text;
        }
    }

    /// <summary>
    /// Enables or disables every input together; hidden buttons keep their visibility.
    /// </summary>
    void SetBusy(bool value)
    {
        busy = value;
        enter.Enabled = sendCode.Enabled = email.Enabled = code.Enabled = !value;
        register.Enabled = forgot.Enabled = back.Enabled = newPassword.Enabled =
            confirmation.Enabled = !value;
    }
}
