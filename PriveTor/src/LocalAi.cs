/*
 * Holds the chat model settings and runs each model request by launching the bundled Python
 * interpreter on a script in the install's Post folder. LocalAiOptions is stored as JSON under
 * local application data. A cloud API key is stored only in encrypted form, protected by Windows
 * DPAPI for the current user, and is decrypted just before a request. LocalAiClient writes one
 * JSON request to the child's stdin and parses its stdout as a LocalAiReply. Failed replies become
 * exceptions, with HTTP 401 mapped to LocalAiAuthenticationException, and the key is masked out of
 * error and answer text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

sealed class LocalAiOptions
{
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "SelvefenRender", "local-ai.json");

    /// <summary>
    /// The lowercase property names double as the JSON field names.
    /// </summary>
    public bool enabled { get; set; }
    public bool cpu_only { get; set; }
    public string address { get; set; }
    public string model { get; set; }
    public string provider { get; set; }
    public string cloud_address { get; set; }
    public string cloud_model { get; set; }
    public string protected_key { get; set; }

    public LocalAiOptions()
    {
        provider = "local";
        address = "http://127.0.0.1:11434";
        model = "qwen3.5:4b";
    }
    internal bool Cloud { get { return provider == "cloud"; } }
    /// <summary>
    /// Model and Address pick the active provider's field. Address strips trailing slashes and
    /// turns null into "".
    /// </summary>
    internal string Model { get { return (Cloud ? cloud_model : model) ?? ""; } }
    internal string Address
    {
        get { string value = Cloud ? cloud_address : address; return (value ?? "").TrimEnd('/'); }
    }
    internal string ProviderName { get { return Cloud ? "云端 API" : "本地 Ollama"; } }
    internal static LocalAiOptions Load()
    {
        // Falls back to the defaults, which use the local provider on the loopback address, when
        // Find returns null.
        return JobFiles.Find<LocalAiOptions>(SettingsPath) ?? new LocalAiOptions();
    }
    internal void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        JobFiles.Write(SettingsPath, this, false);
    }
    internal static bool SameCredentialEndpoint(string original, string edited)
    {
        string a = (original ?? "").Trim().TrimEnd('/');
        string b = (edited ?? "").Trim().TrimEnd('/');
        // Only the exact official DeepSeek HTTPS endpoints (/ and /v1) count as the same service.
        // Arbitrary /v1 proxies and same-host credential-URL rewrites remain credential boundaries.
        return string.Equals(a, b, StringComparison.Ordinal)
               || (IsOfficialDeepSeekEndpoint(a) && IsOfficialDeepSeekEndpoint(b));
    }
    /// <summary>
    /// Requires HTTPS on the default port, with the host compared case-insensitively in its IDN
    /// form. It also requires no user info, query or fragment, and a path of exactly / or /v1.
    /// </summary>
    private static bool IsOfficialDeepSeekEndpoint(string address)
    {
        Uri uri;
        return Uri.TryCreate(address, UriKind.Absolute, out uri)
               && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
               && string.Equals(uri.IdnHost, "api.deepseek.com", StringComparison.OrdinalIgnoreCase)
               && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0
               && (uri.AbsolutePath == "/" || uri.AbsolutePath == "/v1");
    }
    /// <summary>
    /// A blank key yields null, which clears the stored key. Otherwise the trimmed UTF-8 bytes are
    /// encrypted for the current Windows user with no extra entropy, and the result is
    /// Base64-encoded for the JSON file.
    /// </summary>
    internal static string ProtectKey(string key)
    {
        return string.IsNullOrWhiteSpace(key)
            ? null
            : Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(key.Trim()), null, DataProtectionScope.CurrentUser));
    }
    /// <summary>
    /// Returns "" when no key is stored. Invalid Base64, or data that this user cannot decrypt,
    /// becomes an InvalidOperationException that asks the user to enter the key again.
    /// </summary>
    internal string ReadKey()
    {
        if (string.IsNullOrEmpty(protected_key)) return "";
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(protected_key), null, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            throw new InvalidOperationException("请在模型设置中重新输入云端 API 密钥。");
        }
        catch (FormatException)
        {
            throw new InvalidOperationException("请在模型设置中重新输入云端 API 密钥。");
        }
    }
}

sealed class LocalAiMessage
{
    public string role { get; set; }
    public string content { get; set; }
}

/// <summary>
/// Mirrors the script's JSON output; only ok, error, http_status and answer are interpreted in this
/// class.
/// </summary>
sealed class LocalAiReply
{
    public bool ok { get; set; }
    public string model { get; set; }
    public string answer { get; set; }
    public string error { get; set; }
    public int http_status { get; set; }
    public string[] tools { get; set; }
    public string summary { get; set; }
    public int dropped { get; set; }
    public LocalAiRenderDraft render_draft { get; set; }
    public bool render_submitted { get; set; }
}

sealed class LocalAiRenderDraft
{
    public string job_id { get; set; }
    public string job_sha256 { get; set; }
}

/// <summary>
/// Derives from IOException, so general IOException handlers still catch it, while callers can also
/// catch a rejected key on its own.
/// </summary>
sealed class LocalAiAuthenticationException : IOException
{
    internal LocalAiAuthenticationException(string message) : base(message) { }
}

sealed class LocalAiClient
{
    private readonly string postDirectory;
    internal LocalAiClient(string installDirectory)
    {
        // The Post folder holds the script and the interpreter and is also the child's working
        // directory.
        postDirectory = Path.Combine(installDirectory, "Post");
    }
    internal Task<LocalAiReply> TestAsync(LocalAiOptions options, CancellationToken cancellation)
    {
        // The check mode sends no project, question or draft, plus an empty summary and history.
        return RequestAsync(options, "check", null, null, null, "", null, cancellation);
    }
    internal Task<LocalAiReply> ChatAsync(
        LocalAiOptions options,
        string project,
        string question,
        List<LocalAiMessage> history,
        string summary,
        LocalAiRenderDraft renderDraft,
        CancellationToken cancellation)
    {
        return RequestAsync(options, "chat", project, question, history, summary, renderDraft, cancellation);
    }

    private async Task<LocalAiReply> RequestAsync(
        LocalAiOptions options,
        string mode,
        string project,
        string question,
        List<LocalAiMessage> history,
        string summary,
        LocalAiRenderDraft renderDraft,
        CancellationToken cancellation)
    {
        // Read before anything starts, so an unreadable key fails without launching a process.
        string apiKey = options.Cloud ? options.ReadKey() : null;
        string script = Path.Combine(postDirectory, "selvefen_local_ai.py");
        // -B stops Python writing bytecode caches, and -X utf8 turns on UTF-8 mode so the child's
        // pipes match the UTF-8 used here.
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(postDirectory, "python", "python.exe"),
            "-B -X utf8 " + Selvefen.Win.Quote(script))
        {
            WorkingDirectory = postDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        // The key travels only inside this stdin payload and never on the command line. For the
        // local provider, cloud_address is null, and cpu_only is always false for cloud.
        byte[] input = Encoding.UTF8.GetBytes(serializer.Serialize(new
        {
            mode = mode,
            provider = options.Cloud ? "cloud" : "local",
            address = options.address,
            cloud_address = options.Cloud ? options.cloud_address : null,
            api_key = apiKey,
            model = options.Model,
            cpu_only = !options.Cloud && options.cpu_only,
            project = project,
            question = question,
            history = history ?? new List<LocalAiMessage>(),
            summary = summary,
            render_draft = renderDraft
        }));
        // Checked before launch so that an already cancelled request never starts a process.
        cancellation.ThrowIfCancellationRequested();
        using (Process process = Process.Start(info))
        using (CancellationTokenRegistration registration =
            cancellation.Register(delegate { StopProcess(process); }))
        {
            // Drain both pipes while writing the request so neither stdin nor large replies can deadlock.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            try
            {
                try
                {
                    // Takes the token too, and stdin is closed in finally so that the script sees
                    // end of input even when the write fails.
                    await process.StandardInput.BaseStream.WriteAsync(input, 0, input.Length, cancellation).ConfigureAwait(false);
                }
                finally
                {
                    process.StandardInput.Close();
                }
            }
            catch (IOException)
            {
                // A pipe error caused by the kill is reported as cancellation; any other write
                // failure is rethrown.
                cancellation.ThrowIfCancellationRequested();
                throw;
            }
            string response = await output.ConfigureAwait(false);
            // The stderr text is discarded, but awaiting it keeps that pipe drained until the
            // child closes it.
            await error.ConfigureAwait(false);
            // A kill closes the pipes, so the reads can finish with partial output; this check
            // keeps that output from being parsed.
            cancellation.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(response)) throw new IOException("AI 服务未返回结果。");
            LocalAiReply reply = JobFiles.Parse<LocalAiReply>(response);
            if (reply == null) throw new IOException("AI 服务返回的数据无效。");
            if (!reply.ok)
            {
                string message = RemoveKey(reply.error ?? "AI 服务请求失败。", apiKey);
                // The message is already masked before it reaches either exception.
                if (reply.http_status == 401) throw new LocalAiAuthenticationException(message);
                throw new IOException(message);
            }
            reply.answer = RemoveKey(reply.answer, apiKey);
            return reply;
        }
    }
    private static string RemoveKey(string value, string key)
    {
        // The request travels over stdin, while Python has no ordinary reason to echo it. Remove
        // any accidental echo before it reaches the visible transcript or stored conversation.
        return value == null || string.IsNullOrEmpty(key) ? value : value.Replace(key, "••••••••");
    }
    /// <summary>
    /// Runs from the cancellation callback. InvalidOperationException, for a process that is
    /// already gone, is ignored. A Win32Exception is rethrown only if the process is still running,
    /// which covers the race where it exits during Kill.
    /// </summary>
    private static void StopProcess(Process process)
    {
        try { if (!process.HasExited) process.Kill(); }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { if (!process.HasExited) throw; }
    }
}
