/*
 * Signs a user into an account service with an emailed one-time code, and keeps the resulting
 * session and a per-machine device key in protected files. Website calls post JSON over HTTPS, and
 * for sign-in they take the session cookie from the reply. That cookie, the device key and the
 * machine name then go over a WebSocket to the account service, whose reply becomes a checked
 * RenderAccountSession plus a device list. Restore, Remember and Forget manage the saved session,
 * and Valid checks both restored and newly received sessions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class RenderAccountClient
{
    internal const int MinimumPasswordLength = 12;
    internal const int MaximumPasswordLength = 128;
    /// <summary>
    /// Matches the 43-character form of a 32-byte key in URL-safe Base64 with the padding removed,
    /// which is the shape BoundKey produces.
    /// </summary>
    private static readonly Regex Secret = new Regex(@"\A[A-Za-z0-9_-]{43}\z");
    /// <summary>
    /// Exactly 32 lowercase hex characters; Valid requires it only for the 88-character token form.
    /// </summary>
    private static readonly Regex DeviceId = new Regex(@"\A[a-f0-9]{32}\z");
    private const string CodeSendFailure = "验证码未能发送，请核对邮箱地址后重试。";
    private const string InvalidCode = "验证码无效或已过期，请重新获取。";
    // SELVEFEN_ACCOUNT_SERVER (host:port, loopback) points both at a local stand-in without TLS.
    private static readonly string accountServer = Environment.GetEnvironmentVariable("SELVEFEN_ACCOUNT_SERVER");
    private static Uri signInEndpoint = new Uri(accountServer == null ? "wss://selvefen.example/selvefen/account/login" : "ws://" + accountServer + "/selvefen/account/login");
    private static Uri websiteOrigin = new Uri(accountServer == null ? "https://selvefen.example/" : "http://" + accountServer + "/");
    private const string RelayPath = "/selvefen/account/relay";
    private static string machineName = Environment.MachineName;
    /// <summary>
    /// The trailing equals sign is part of the constant, so a prefix match fixes the exact cookie
    /// name and the rest of the string is its value.
    /// </summary>
    private const string WebsiteSessionCookie = "__Secure-selvefen-web-auth.session_token=";

    public sealed class DeviceKeyRecord { public String Key { get; set; } }
    /// <summary>
    /// Property names mirror the keys of the account service's JSON reply, which Request
    /// deserializes into this type.
    /// </summary>
    public sealed class GrantResponse
    {
        public String status { get; set; }
        public String email { get; set; }
        public String device { get; set; }
        public String device_id { get; set; }
        public String role { get; set; }
        public Int64 revision { get; set; }
        public String group { get; set; }
        public String token { get; set; }
        public Int64 expires { get; set; }
        public RenderAccountDevice[] devices { get; set; }
    }

    private static string SavedPath { get { return Path.Combine(InterconnectResume.StateDirectory, "account-session.bin"); } }
    private static string DevicePath { get { return Path.Combine(InterconnectResume.StateDirectory, "account-device.bin"); } }
    internal static string RelayEndpoint
    {
        // Resolving the absolute RelayPath against the sign-in endpoint keeps its scheme and
        // authority but replaces the whole path. A local override therefore yields a ws relay
        // address, and the default yields a wss one.
        get { return new Uri(signInEndpoint, RelayPath).AbsoluteUri; }
    }

    /// <summary>
    /// Returns null when nothing is saved or the saved session fails Valid, which includes a
    /// session whose expiry has passed.
    /// </summary>
    internal static RenderAccountSession Restore()
    {
        RenderAccountSession value = InterconnectResume.ReadProtected<RenderAccountSession>(SavedPath);
        return Valid(value) ? value : null;
    }

    internal static bool IsConfigured()
    {
        return true;
    }

    internal static void Remember(RenderAccountSession session)
    {
        InterconnectResume.WriteProtected(SavedPath, session);
    }

    internal static void Forget()
    {
        File.Delete(SavedPath);
    }

    /// <summary>
    /// Expires is in Unix seconds. The group name plus a dot is stripped from the token if present,
    /// and then the length is checked. A 71-character secret passes on its own, while an
    /// 88-character one also needs a 32-hex DeviceId and a non-negative Revision. Role must be
    /// compose or render, and the group must be account_ followed by 24 hex digits.
    /// </summary>
    private static bool Valid(RenderAccountSession value)
    {
        if (value == null || String.IsNullOrWhiteSpace(value.Token)) return false;
        var prefix = value.Group + ".";
        var secret = value.Token.StartsWith(prefix, StringComparison.Ordinal) ? value.Token.Substring(prefix.Length) : value.Token;
        return !String.IsNullOrWhiteSpace(value.Username) && (value.Role == "compose" || value.Role == "render") && !String.IsNullOrWhiteSpace(value.Device)
            && Regex.IsMatch(value.Group ?? "", @"\Aaccount_[0-9a-f]{24}\z") && Regex.IsMatch(secret, @"\A(?:[A-Za-z0-9_-]{71}|[A-Za-z0-9_-]{88})\z")
            && (secret.Length == 71
                || (DeviceId.IsMatch(value.DeviceId ?? "") && value.Revision >= 0))
            && value.Expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    private static string BoundKey()
    {
        // A saved key is read without the profile lock, which InterconnectResume.Start holds while
        // the session process starts; a role request made meanwhile would fail on it.
        var saved = InterconnectResume.ReadProtected<DeviceKeyRecord>(DevicePath);
        if (saved != null && Secret.IsMatch(saved.Key ?? "")) return saved.Key;
        // Reading again under the lock means two callers racing to create a key both end up with
        // the one stored key instead of each writing its own.
        using (InterconnectResume.LockProfile())
        {
            var record = InterconnectResume.ReadProtected<DeviceKeyRecord>(DevicePath);
            // A stored key of the wrong shape gets here after the unlocked read, and it is
            // rejected with an error rather than replaced by a new key.
            if (record != null)
            {
                if (!Secret.IsMatch(record.Key ?? "")) throw new InvalidDataException("本机的设备授权资料无法读取。");
                return record.Key;
            }
            // 32 random bytes encode to 44 Base64 characters ending in one pad. Trimming the pad
            // and swapping plus and slash for dash and underscore gives the 43-character form that
            // Secret expects.
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            record = new DeviceKeyRecord
            {
                Key = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_')
            };
            InterconnectResume.WriteProtected(DevicePath, record);
            return record.Key;
        }
    }

    /// <summary>
    /// The address must come back unchanged from MailAddress, so a display-name form with angle
    /// brackets is rejected because it parses to a different Address. Anything over 254 characters
    /// is rejected too, and parse errors fall through to the same ArgumentException.
    /// </summary>
    private static string EmailAddress(string email)
    {
        try
        {
            if (!String.IsNullOrWhiteSpace(email) && email.Length <= 254
                && String.Equals(new MailAddress(email).Address, email, StringComparison.Ordinal))
            {
                return email;
            }
        }
        catch (FormatException)
        {
        }
        throw new ArgumentException("请输入有效的邮箱地址。");
    }

    internal static Task SendCode(String email)
    {
        email = EmailAddress(email);
        return WebsiteRequest("/api/auth/email-otp/send-verification-otp", new { email, type = "sign-in" }, CodeSendFailure);
    }

    internal static Task SendPasswordResetCode(String email)
    {
        email = EmailAddress(email);
        return WebsiteRequest("/api/auth/email-otp/request-password-reset", new { email }, CodeSendFailure);
    }

    internal static Task ResetPassword(String email, String code, String password)
    {
        // Both bounds are inclusive: 12 and 128 characters pass, 11 and 129 do not. All checks run
        // before any request is sent.
        if (String.IsNullOrEmpty(password) || password.Length < MinimumPasswordLength || password.Length > MaximumPasswordLength)
        {
            throw new ArgumentException("请输入 12 至 128 个字符的新密码。");
        }
        email = EmailAddress(email);
        code = VerificationCode(code);
        return WebsiteRequest("/api/auth/email-otp/reset-password", new { email, otp = code, password }, InvalidCode);
    }

    private static String VerificationCode(String code)
    {
        // Exactly eight ASCII digits; the pattern uses \z rather than $ so a trailing newline does
        // not pass.
        if (!Regex.IsMatch(code ?? "", @"\A[0-9]{8}\z")) throw new ArgumentException("请输入 8 位邮箱验证码。");
        return code;
    }

    internal static async Task<RenderAccountState> SignIn(String email, String code)
    {
        email = EmailAddress(email);
        // The website step only proves control of the mailbox. The name=value session cookie it
        // returns is then sent to the account service in mode 3, together with this machine's
        // device key.
        String cookie = await WebsiteRequest("/api/auth/sign-in/email-otp", new { email, otp = VerificationCode(code) }, InvalidCode, true).ConfigureAwait(false);
        return await Request(email, new { mode = 3, cookie, deviceKey = BoundKey(), machine = machineName }, "登录失败。请重新获取并输入邮箱验证码。").ConfigureAwait(false);
    }

    private static async Task<String> WebsiteRequest(String path, Object payload, String failure, Boolean requireSession = false)
    {
        Uri endpoint = websiteOrigin;
        // Plain http is allowed only when the origin is a loopback address, which covers the local
        // override.
        if (endpoint.Scheme != "https" && (!endpoint.IsLoopback || endpoint.Scheme != "http")) throw new InvalidOperationException("邮箱登录需要安全连接。");
        Uri target = new Uri(endpoint, path);
        String json = new JavaScriptSerializer().Serialize(payload);
        // Automatic redirects and the cookie container are both off, so the Set-Cookie header
        // stays readable here and is neither followed nor stored.
        using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) })
        using (var request = new HttpRequestMessage(HttpMethod.Post, target))
        {
            request.Headers.Add("Origin", endpoint.GetLeftPart(UriPartial.Authority));
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                int status = (int)response.StatusCode;
                // Rate limiting and server errors get their own messages, and every other
                // non-success code reports the caller's failure text.
                if (status == 429) throw new InvalidOperationException("请求过于频繁，请稍后再试。");
                if (status >= 500) throw new InvalidOperationException("邮箱验证码服务暂不可用，请稍后再试。");
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException(failure);
                if (requireSession)
                {
                    IEnumerable<String> cookies;
                    if (response.Headers.TryGetValues("Set-Cookie", out cookies))
                    {
                        // Each header is cut at its first semicolon to drop the attributes, and
                        // the first one naming the session cookie is used. It must have a
                        // non-empty value and be no longer than 1024 characters.
                        String cookie = cookies.Select(value => value.Split(';')[0]).FirstOrDefault(value =>
                            value.StartsWith(WebsiteSessionCookie, StringComparison.Ordinal));
                        if (cookie != null && cookie.Length > WebsiteSessionCookie.Length && cookie.Length <= 1024) return cookie;
                    }
                    throw new InvalidDataException("官网未返回有效的邮箱会话。");
                }
            }
        }
        // Calls that do not ask for a session get null.
        return null;
    }

    /// <summary>
    /// Without primary, the service is asked for the current state; with it, the service is asked
    /// to make that device primary. Both requests send the saved token and this machine's key.
    /// </summary>
    internal static Task<RenderAccountState> Devices(RenderAccountSession session, String primary = null)
    {
        return Request(session.Username, new
        {
            mode = primary == null ? "state" : "make_primary",
            secret = session.Token,
            deviceKey = BoundKey(),
            device = primary
        }, "设备授权无法验证。请重新登录账号。");
    }

    /// <summary>
    /// Opens one WebSocket, sends the payload as a single text message and reads one reply, all
    /// under a shared 12-second cancellation.
    /// </summary>
    private static async Task<RenderAccountState> Request(String username, Object payload, String denied)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(payload));
        Uri endpoint = signInEndpoint;
        if (endpoint.Scheme != "wss" && (!endpoint.IsLoopback || endpoint.Scheme != "ws")) throw new InvalidOperationException("账号服务需要安全连接。");
        using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
        using (var socket = new ClientWebSocket())
        {
            await socket.ConnectAsync(endpoint, cancel.Token).ConfigureAwait(false);
            await socket.SendAsync(new ArraySegment<byte>(body), WebSocketMessageType.Text, true, cancel.Token).ConfigureAwait(false);
            // The serialized body holds the token or cookie, so its bytes are zeroed as soon as
            // they are sent.
            Array.Clear(body, 0, body.Length);
            byte[] buffer = new byte[65536];
            int count = 0;
            // Fragments are appended into one 64 KiB buffer. A reply that fills the buffer before
            // its final fragment is rejected, as is any binary or close frame.
            while (true)
            {
                WebSocketReceiveResult received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), cancel.Token).ConfigureAwait(false);
                if (received.MessageType != WebSocketMessageType.Text) throw new InvalidDataException("账号服务返回了无效响应。");
                count += received.Count;
                if (received.EndOfMessage) break;
                if (count >= buffer.Length) throw new InvalidDataException("账号服务响应过长。");
            }
            // This decoder throws on invalid UTF-8 instead of substituting replacement characters.
            GrantResponse response = serializer.Deserialize<GrantResponse>(new UTF8Encoding(false, true).GetString(buffer, 0, count));
            // The known failure statuses are checked before the generic denial, so an expired
            // email session and a service outage each produce a distinct error.
            if (response != null && response.status == "session_expired") throw new RenderEmailSessionExpiredException();
            if (response != null && response.status == "auth_unavailable") throw new InvalidOperationException("暂时无法校验邮箱会话，请稍后再试。");
            if (response == null || response.status != "accepted") throw new InvalidOperationException(denied);
            RenderAccountSession session = new RenderAccountSession
            {
                Username = response.email ?? username,
                Device = response.device,
                DeviceId = response.device_id,
                Role = response.role,
                Revision = response.revision,
                Group = response.group,
                Token = response.token,
                Expires = response.expires
            };
            // The new session must pass the same Valid check as a restored one, and the reply must
            // include a device list.
            if (!Valid(session) || response.devices == null) throw new InvalidDataException("账号服务返回的设备状态无效。");
            return new RenderAccountState { Session = session, Devices = response.devices };
        }
    }
}
