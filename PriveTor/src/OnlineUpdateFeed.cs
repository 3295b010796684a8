/*
 * Fetches a signed JSON release manifest over HTTPS, or HTTP to an IPv4 loopback address, and
 * checks its RSA SHA-256 signature with a public key embedded in the assembly. It then parses the
 * signed payload into desktop and plugin asset records, and can download one asset while checking
 * its size and SHA-256. Every address goes through NormalizeAddress, whether it arrives as text or
 * as a Uri, and asset URLs are resolved against the resulting manifest URL. ReceiveAsync carries
 * both the manifest and artifact transfers, enforcing a byte cap, an overall deadline and an idle
 * timeout for each wait. Parsing runs a byte-level structure scan before the JSON reader, then
 * requires exact field types and one canonical spelling for numbers, versions and base64.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Retrieves and verifies the signed online update catalog.
/// </summary>
internal static class OnlineUpdateFeed {
    private const string ManifestName = "release.json";
    private const string PublicKeyResource = "Selvefen.UpdatePublicKey.xml";
    /// <summary>
    /// Byte cap of 131072 for the signed envelope. It applies to the downloaded manifest and a
    /// cached copy, and also sets the JSON reader's string quota.
    /// </summary>
    private const int ManifestLimit = 128 * 1024;
    /// <summary>
    /// 65536 bytes, used both for the network read buffer and for the FileStream buffer of the
    /// partial download file.
    /// </summary>
    private const int BufferSize = 64 * 1024;
    /// <summary>
    /// Passed to the JSON reader as MaxDepth. It also sizes RequireCompleteObject's stack, so that
    /// scan rejects a thirteenth nested open bracket.
    /// </summary>
    private const int JsonDepthLimit = 12;
    /// <summary>
    /// ManifestDeadline and ArtifactDeadline bound a whole transfer. NetworkIdleLimit bounds each
    /// single wait, either for the response headers or for one read.
    /// </summary>
    private static readonly TimeSpan ManifestDeadline = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ArtifactDeadline = TimeSpan.FromHours(2);
    private static readonly TimeSpan NetworkIdleLimit = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The second argument makes decoding throw on invalid bytes instead of substituting
    /// characters. ReadJson and PublicKey rely on that throw to reject input that is not UTF-8.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    private static readonly char[] DisallowedAddressChars = new[] { '?', '#', '\\' };
    /// <summary>
    /// \A and \z anchor the whole string, so a digest with a trailing newline fails, which a $
    /// anchor would allow.
    /// </summary>
    private static readonly Regex Sha256Pattern = new Regex(@"\A[0-9a-fA-F]{64}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The first character must be a letter or digit, followed by up to 127 letters, digits, dots,
    /// underscores or hyphens, so at most 128 characters.
    /// </summary>
    private static readonly Regex BuildIdPattern = new Regex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Converts an HTTPS directory URL to its manifest URL. Loopback HTTP is accepted
    /// for local verification only; all other hosts must use HTTPS.
    /// </summary>
    public static Uri NormalizeAddress(string address) {
        if (string.IsNullOrWhiteSpace(address)) throw new ArgumentException("请输入在线更新地址。", "address");
        address = address.Trim();
        Uri parsed;
        // The raw text is checked for '?', '#' and '\' before parsing. A query or fragment is
        // therefore rejected rather than silently dropped later by GetLeftPart, and backslashes
        // are not folded into slashes by Uri.
        if (address.IndexOfAny(DisallowedAddressChars) >= 0 ||
            !Uri.TryCreate(address, UriKind.Absolute, out parsed) ||
            !parsed.IsWellFormedOriginalString() ||
            (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp)) {
            throw new ArgumentException("请输入有效的 HTTPS 更新地址，地址中不得包含查询参数或片段。", "address");
        }
        int hostStart = address.IndexOf("://", StringComparison.Ordinal) + 3;
        int hostEnd = address.IndexOf('/', hostStart);
        string authority = hostEnd < 0 ? address.Substring(hostStart) : address.Substring(hostStart, hostEnd - hostStart);
        if (authority.IndexOf('@') >= 0 || parsed.UserInfo.Length != 0 ||
            parsed.Host.Length == 0) throw new ArgumentException("更新地址中不得包含用户信息。", "address");
        if (parsed.Scheme == Uri.UriSchemeHttp) {
            IPAddress loopback;
            string literalHost = authority.Split(':')[0];
            if (parsed.HostNameType != UriHostNameType.IPv4 ||
                !IPAddress.TryParse(parsed.Host, out loopback) ||
                !IPAddress.IsLoopback(loopback) ||
                !string.Equals(literalHost, loopback.ToString(), StringComparison.Ordinal)) {
                throw new ArgumentException("在线更新需要 HTTPS，本机测试可使用 IPv4 环回地址。", "address");
            }
        }
        if (parsed.AbsolutePath.EndsWith("/" + ManifestName, StringComparison.Ordinal))
            return parsed;
        string separator = parsed.AbsolutePath.EndsWith("/", StringComparison.Ordinal) ? "" : "/";
        return new Uri(parsed.GetLeftPart(UriPartial.Path) + separator + ManifestName);
    }

    public static Task<OnlineRelease> CheckAsync(Uri address, CancellationToken cancellation) {
        return CheckAsync(address, cancellation, null);
    }

    /// <summary>
    /// The verified callback gets the raw envelope bytes only after the signature and payload
    /// checks succeed and the token is still not cancelled. ReadCachedRelease can re-verify such
    /// stored bytes later.
    /// </summary>
    internal static async Task<OnlineRelease> CheckAsync(Uri address, CancellationToken cancellation, Action<byte[]> verified) {
        cancellation.ThrowIfCancellationRequested();
        byte[] envelope = await ReadEnvelope(address, cancellation).ConfigureAwait(false);
        var release = VerifyEnvelope(envelope, PublicKey());
        cancellation.ThrowIfCancellationRequested();
        if (verified != null) verified(envelope);
        return release;
    }

    /// <summary>
    /// The key is read from the manifest resource on every call. Strict decoding makes a resource
    /// that is not valid UTF-8 throw here, before any key is loaded.
    /// </summary>
    private static string PublicKey() {
        using (Stream resource = typeof(OnlineUpdateFeed).Assembly.GetManifestResourceStream(PublicKeyResource)) {
            if (resource == null) throw new InvalidOperationException("当前安装缺少在线更新验签公钥。");
            using (var reader = new StreamReader(resource, StrictUtf8)) return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// This overload takes a caller-supplied key and has no callback. Unlike the other overload, it
    /// does no cancellation check after verification.
    /// </summary>
    internal static async Task<OnlineRelease> CheckAsync(Uri address, string publicKeyXml, CancellationToken cancellation) {
        byte[] envelope = await ReadEnvelope(address, cancellation).ConfigureAwait(false);
        return VerifyEnvelope(envelope, publicKeyXml);
    }

    /// <summary>
    /// A missing file returns null, but an empty or oversized file throws. The bytes go through the
    /// full signature and payload checks with the embedded key on every read.
    /// </summary>
    internal static OnlineRelease ReadCachedRelease(string path) {
        var file = new FileInfo(path);
        if (!file.Exists) return null;
        if (file.Length == 0 || file.Length > ManifestLimit) {
            throw new InvalidDataException("缓存的更新清单大小无效。");
        }
        return VerifyEnvelope(File.ReadAllBytes(path), PublicKey());
    }

    private static async Task<byte[]> ReadEnvelope(Uri address, CancellationToken cancellation) {
        // A Uri argument is also normalized here, so a directory URL is turned into the manifest
        // URL before the request.
        Uri manifestAddress = ManifestAddress(address);
        using (var destination = new MemoryStream()) {
            // Exact-size mode is off, so any body from 1 to 131072 bytes is accepted. No hash or
            // progress reporting is used.
            await ReceiveAsync(manifestAddress, destination, ManifestLimit, false, null, null,
                ManifestDeadline, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            return destination.ToArray();
        }
    }
    /// <summary>
    /// The envelope is a JSON object with base64 "payload" and "signature" strings. The signature
    /// covers the decoded payload bytes, which are then parsed as a second JSON document. Other
    /// root fields are read into the dictionary but ignored.
    /// </summary>
    internal static OnlineRelease VerifyEnvelope(byte[] envelope, string publicKeyXml) {
        if (envelope == null || envelope.Length == 0 || envelope.Length > ManifestLimit) {
            throw new InvalidDataException("在线更新清单大小无效。");
        }
        Dictionary<string, XElement> root = ReadObject(ReadJson(envelope));
        byte[] payloadBytes = ReadBase64(root, "payload");
        byte[] signature = ReadBase64(root, "signature");
        // RSA.Create gives the platform's RSA, which also runs under Mono (RSACng does not there).
        using (var key = RSA.Create()) {
            key.FromXmlString(publicKeyXml);
            // Keys under 2048 bits are refused. The signature must be exactly as long as the
            // modulus, for example 256 bytes for a 2048-bit key, before VerifyData runs.
            if (key.KeySize < 2048 || signature.Length != key.KeySize / 8 ||
                !key.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1)) {
                throw new InvalidDataException("在线更新清单签名验证失败。");
            }
        }
        Dictionary<string, XElement> payload = ReadObject(ReadJson(payloadBytes));
        // "schema" must be a JSON number whose text is exactly "1", so 1.0 is rejected.
        if (ReadField(payload, "schema", "number").Value != "1") {
            throw new InvalidDataException("在线更新清单版本不受支持。");
        }
        OnlineUpdateAsset desktop = ReadAsset(ReadObject(ReadField(payload, "desktop", "object")), false);
        OnlineUpdateAsset plugin = ReadAsset(ReadObject(ReadField(payload, "plugin", "object")), true);
        // The field is optional. When present it must have the same three-part form as other
        // versions and must not exceed the desktop version: 1.3.0 against desktop 1.2.9 is
        // rejected.
        Version minimumDesktopVersion = payload.ContainsKey("minimumDesktopVersion")
            ? ReadVersion(payload, "minimumDesktopVersion") : null;
        if (minimumDesktopVersion != null && minimumDesktopVersion > desktop.Version) {
            throw new InvalidDataException("最低支持版本不能高于发布版本。");
        }
        return new OnlineRelease(desktop, plugin, minimumDesktopVersion);
    }

    /// <summary>
    /// Downloads an artifact into a private temporary file and returns its full path
    /// after checking size and SHA-256 against the signed manifest.
    /// </summary>
    public static async Task<string> DownloadAsync(Uri address, OnlineUpdateAsset asset,
        string directory, IProgress<int> progress, CancellationToken cancellation) {
        cancellation.ThrowIfCancellationRequested();
        if (asset == null) throw new ArgumentNullException("asset");
        // Path, size and digest are checked again here. DownloadAsync therefore only proceeds when
        // the path matches the fixed layout from AssetPath and the digest is 64 hex characters.
        if (!string.Equals(asset.Path, AssetPath(asset.Version, asset.EngineVersion), StringComparison.Ordinal) ||
            asset.Size <= 0 || asset.Sha256 == null || !Sha256Pattern.IsMatch(asset.Sha256)) {
            throw new InvalidDataException("更新包元数据无效。");
        }
        Uri location = new Uri(ManifestAddress(address), asset.Path);
        // The local file name is the last path segment. For example,
        // ".../1.2.3/PriveTor-1.2.3-x64-setup.exe" gives "PriveTor-1.2.3-x64-setup.exe".
        string fileName = asset.Path.Substring(asset.Path.LastIndexOf('/') + 1);
        string destination = Path.Combine(Directory.CreateDirectory(directory).FullName, fileName);
        // Data is written to a ".partial" sibling file and only renamed after verification.
        // FileMode.CreateNew throws if a file with that name already exists.
        string partial = destination + ".partial";
        // This flag is set only after the FileStream opens. A CreateNew failure therefore never
        // deletes a partial file that this call did not create.
        bool cleanupPartial = false;
        try {
            using (SHA256 hash = SHA256.Create())
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, BufferSize, FileOptions.Asynchronous)) {
                cleanupPartial = true;
                if (progress != null) progress.Report(0);
                // Exact-size mode with maximumBytes set to asset.Size means the body must be
                // exactly the manifest's size. The hash is fed each chunk as it is written.
                await ReceiveAsync(location, output, asset.Size, true, hash, progress,
                    ArtifactDeadline, cancellation).ConfigureAwait(false);
                // An empty final block completes the digest. BitConverter yields uppercase hex
                // with dashes, and after removing the dashes it is compared case-insensitively
                // with the manifest's value.
                hash.TransformFinalBlock(new byte[0], 0, 0);
                string digest = BitConverter.ToString(hash.Hash).Replace("-", "");
                if (!string.Equals(digest, asset.Sha256, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("更新包 SHA-256 校验失败。");
                }
                await output.FlushAsync(cancellation).ConfigureAwait(false);
            }
            // 100 is reported only here, after the hash matches and the stream is closed, because
            // ReceiveAsync stops at 99.
            if (progress != null) progress.Report(100);
            cancellation.ThrowIfCancellationRequested();
            // File.Move throws if the destination already exists. The flag is still true at that
            // point, so the finally block removes the partial file.
            File.Move(partial, destination);
            cleanupPartial = false;
            return destination;
        }
        finally {
            // Any failure before the rename deletes the partial file, whether it is a size or hash
            // mismatch, a timeout, cancellation or a network error.
            if (cleanupPartial) File.Delete(partial);
        }
    }

    private static Uri ManifestAddress(Uri address) {
        if (address == null) throw new ArgumentNullException("address");
        if (!address.IsAbsoluteUri) throw new ArgumentException("需要完整的更新地址。", "address");
        return NormalizeAddress(address.OriginalString);
    }

    /// <summary>
    /// Sends a single GET and copies its body into destination, up to maximumBytes, with exactly
    /// that many bytes required in exact-size mode. The caller's token, the overall deadline and
    /// the idle timer are linked, and the linked token aborts the request.
    /// </summary>
    private static async Task ReceiveAsync(Uri location, Stream destination, long maximumBytes,
        bool requireExactSize, HashAlgorithm hash, IProgress<int> progress, TimeSpan timeLimit,
        CancellationToken cancellation) {
        HttpWebRequest request = null;
        CancellationTokenSource deadline = null;
        CancellationTokenSource idle = null;
        CancellationTokenSource linked = null;
        CancellationTokenRegistration cancellationRegistration = default(CancellationTokenRegistration);
        HttpWebResponse response = null;
        try {
            cancellation.ThrowIfCancellationRequested();
            request = (HttpWebRequest)WebRequest.Create(location);
            // Redirects are not followed, so a 3xx response fails the later check for status 200.
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.KeepAlive = false;
            // This value is in kilobytes, so response headers are limited to 32 KB.
            request.MaximumResponseHeadersLength = 32;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            // Loopback targets bypass any configured proxy.
            if (location.IsLoopback) request.Proxy = null;
            deadline = new CancellationTokenSource(timeLimit);
            idle = new CancellationTokenSource();
            linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, deadline.Token, idle.Token);
            // GetResponseAsync takes no token, so aborting the request is how cancellation stops
            // the wait for headers.
            cancellationRegistration = linked.Token.Register(request.Abort);
            try {
                // The idle timer is armed before each blocking wait and disarmed right after it.
                // It therefore measures only time spent waiting, never the whole transfer.
                idle.CancelAfter(NetworkIdleLimit);
                response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
                idle.CancelAfter(Timeout.InfiniteTimeSpan);
                // Checked again after the wait, in case a token fired while the call was
                // completing.
                linked.Token.ThrowIfCancellationRequested();
                if (response.StatusCode != HttpStatusCode.OK) {
                    throw new InvalidDataException("更新服务器返回意外的 HTTP 状态。" + (int)response.StatusCode);
                }
                if (!string.IsNullOrEmpty(response.ContentEncoding) &&
                    !string.Equals(response.ContentEncoding, "identity", StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("更新服务器使用了不受支持的内容编码。");
                }
                // ContentLength is -1 when the server sends no length, and then only the running
                // count in the loop limits the body. For an asset of 1000 bytes, a declared length
                // of 999 fails here.
                if (response.ContentLength > maximumBytes ||
                    (requireExactSize && response.ContentLength >= 0 && response.ContentLength != maximumBytes)) {
                    throw new InvalidDataException("更新文件声明的大小不符合要求。");
                }
                using (Stream source = response.GetResponseStream()) {
                    long copied = 0;
                    int reportedPercent = 0;
                    var buffer = new byte[BufferSize];
                    while (true) {
                        idle.CancelAfter(NetworkIdleLimit);
                        int read = await source.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false);
                        idle.CancelAfter(Timeout.InfiniteTimeSpan);
                        linked.Token.ThrowIfCancellationRequested();
                        if (read == 0) break;
                        // The cap is tested before writing, so destination never receives more
                        // than maximumBytes.
                        if (read > maximumBytes - copied) throw new InvalidDataException("更新文件超出指定的大小。");
                        await destination.WriteAsync(buffer, 0, read, linked.Token).ConfigureAwait(false);
                        if (hash != null) hash.TransformBlock(buffer, 0, read, null, 0);
                        copied += read;
                        if (progress != null) {
                            // decimal keeps copied * 100 from overflowing for large files. For
                            // example, 524288 of 2097152 bytes gives 25. The value is capped at 99
                            // and reported only when it rises.
                            int percent = Math.Min(99, (int)((decimal)copied * 100 / maximumBytes));
                            if (percent > reportedPercent) {
                                reportedPercent = percent;
                                progress.Report(percent);
                            }
                        }
                    }
                    // A body that ends early without an error, for example 900 of 1000 bytes,
                    // fails here.
                    if (requireExactSize && copied != maximumBytes) {
                        throw new InvalidDataException("下载未达到更新清单中的文件大小。");
                    }
                }
            }
            catch (Exception error) {
                WebException webError = error as WebException;
                // A WebException raised for an error status carries the response, which is
                // disposed here.
                if (webError != null && webError.Response != null) webError.Response.Dispose();
                // Caller cancellation surfaces first as OperationCanceledException. The error
                // becomes a TimeoutException only when the deadline or idle source fired.
                cancellation.ThrowIfCancellationRequested();
                if (deadline.IsCancellationRequested || idle.IsCancellationRequested) {
                    throw new TimeoutException("更新服务器响应超时，请稍后重试。", error);
                }
                throw;
            }
        }
        finally {
            cancellationRegistration.Dispose();
            if (linked != null) linked.Dispose();
            if (idle != null) idle.Dispose();
            if (deadline != null) deadline.Dispose();
            if (response != null) response.Dispose();
        }
    }

    private static XElement ReadJson(byte[] bytes) {
        try {
            // The returned count is discarded; the call exists only for the
            // DecoderFallbackException that invalid UTF-8 raises.
            StrictUtf8.GetCharCount(bytes);
            RequireCompleteObject(bytes);
            var quotas = new XmlDictionaryReaderQuotas {
                MaxDepth = JsonDepthLimit,
                MaxStringContentLength = ManifestLimit
            };
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(bytes, quotas)) {
                // The JSON reader maps each value to an element with a "type" attribute, and each
                // object member to a child element named by its key. ReadObject and ReadField
                // depend on this mapping.
                return XElement.Load(reader, LoadOptions.PreserveWhitespace);
            }
        }
        catch (XmlException error) {
            throw new InvalidDataException("在线更新清单不是有效的 JSON。", error);
        }
        catch (DecoderFallbackException error) {
            throw new InvalidDataException("在线更新清单必须使用 UTF-8。", error);
        }
    }

    /// <summary>
    /// Scans raw bytes to require one root object after optional whitespace, with matched brackets,
    /// no closer right after a comma, closed strings without control characters, and only
    /// whitespace after the final '}'. Other token checks are left to the JSON reader. For example,
    /// "{\"a\":[1,]}" fails at ']', and "{} x" fails at the trailing 'x'.
    /// </summary>
    private static void RequireCompleteObject(byte[] bytes) {
        var stack = new byte[JsonDepthLimit];
        int depth = 0, index = 0;
        while (index < bytes.Length && IsJsonSpace(bytes[index])) index++;
        byte previous = 0;
        if (index < bytes.Length && bytes[index] == (byte)'{') {
            for (; index < bytes.Length; index++) {
                byte value = bytes[index];
                if (IsJsonSpace(value)) continue;
                // Any control byte other than the four JSON whitespace bytes ends the scan with a
                // failure.
                if (value < 0x20) break;
                if (value == (byte)'"') {
                    // Skips the string body. A backslash skips the byte after it, so an escaped
                    // quote does not end the string.
                    index++;
                    for (; index < bytes.Length && bytes[index] != (byte)'"'; index++) {
                        if (bytes[index] == (byte)'\\') index++;
                        if (index == bytes.Length || bytes[index] < 0x20)
                            throw new InvalidDataException("在线更新清单包含无效的 JSON 字符串。");
                    }
                }
                else if (value == (byte)'{' || value == (byte)'[') {
                    if (depth == stack.Length) break;
                    stack[depth++] = value == (byte)'{' ? (byte)'}' : (byte)']';
                }
                else if (value == (byte)'}' || value == (byte)']') {
                    // The closer must match the most recently opened bracket. At depth 0 the root
                    // object has closed and only trailing whitespace may follow.
                    if (stack[--depth] != value || previous == (byte)',') break;
                    if (depth == 0) {
                        do {
                            index++;
                        } while (index < bytes.Length && IsJsonSpace(bytes[index]));
                        if (index != bytes.Length) break;
                        return;
                    }
                }
                // Records the last non-space byte outside string bodies; after a string, this is
                // the quote byte.
                previous = value;
            }
        }
        throw new InvalidDataException("在线更新清单必须包含一个完整的 JSON 对象。");
    }

    private static bool IsJsonSpace(byte value) {
        return value == 0x20 || value == 0x09 || value == 0x0A || value == 0x0D;
    }

    /// <summary>
    /// Field names are compared ordinally, and a repeated name or a child element in any namespace
    /// is rejected, so each key maps to exactly one element.
    /// </summary>
    private static Dictionary<string, XElement> ReadObject(XElement value) {
        if ((string)value.Attribute("type") != "object") {
            throw new InvalidDataException("在线更新清单缺少 JSON 对象。");
        }
        var fields = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (XElement field in value.Elements()) {
            string name = field.Name.LocalName;
            if (field.Name.Namespace != XNamespace.None || fields.ContainsKey(name)) {
                throw new InvalidDataException("在线更新清单包含无效或重复的字段。");
            }
            fields.Add(name, field);
        }
        return fields;
    }

    /// <summary>
    /// The type must equal the JSON reader's attribute value, such as "string", "number" or
    /// "object", so the number 5 never passes where a string is required.
    /// </summary>
    private static XElement ReadField(Dictionary<string, XElement> fields, string name, string type) {
        XElement field;
        if (!fields.TryGetValue(name, out field) || (string)field.Attribute("type") != type) {
            throw new InvalidDataException("在线更新清单字段无效（" + name + "）。");
        }
        return field;
    }

    private static byte[] ReadBase64(Dictionary<string, XElement> fields, string name) {
        string value = ReadField(fields, name, "string").Value;
        try {
            byte[] bytes = Convert.FromBase64String(value);
            // The round-trip test accepts only canonical base64. "QQ==" passes, but "QQ = ="
            // decodes and then fails the comparison, and empty decoded data is refused.
            if (bytes.Length != 0 && Convert.ToBase64String(bytes) == value) return bytes;
        }
        catch (FormatException error) {
            throw new InvalidDataException("在线更新清单字段不是有效的 Base64（" + name + "）。", error);
        }
        throw new InvalidDataException("在线更新清单字段不是有效的 Base64（" + name + "）。");
    }

    /// <summary>
    /// Plugin assets also require revision, engineVersion and buildId. For desktop assets those
    /// fields are never read. In both cases the path must equal AssetPath exactly.
    /// </summary>
    private static OnlineUpdateAsset ReadAsset(Dictionary<string, XElement> fields, bool plugin) {
        Version version = ReadVersion(fields, "version");
        string path = ReadField(fields, "path", "string").Value;
        long size = ReadPositiveNumber(fields, "size");
        string sha256 = ReadField(fields, "sha256", "string").Value;
        if (!Sha256Pattern.IsMatch(sha256)) throw new InvalidDataException("在线更新清单中的 SHA-256 无效。");
        int revision = 0;
        Version engineVersion = null;
        string buildId = null;
        if (plugin) {
            long revisionValue = ReadPositiveNumber(fields, "revision");
            // The revision is read as a long and then bounded so it fits in int.
            if (revisionValue > int.MaxValue) throw new InvalidDataException("在线更新清单中的插件修订号超出范围。");
            revision = (int)revisionValue;
            engineVersion = ReadVersion(fields, "engineVersion");
            buildId = ReadField(fields, "buildId", "string").Value;
            if (!BuildIdPattern.IsMatch(buildId))
                throw new InvalidDataException("在线更新清单中的 UE Build ID 无效。");
        }
        if (!string.Equals(path, AssetPath(version, engineVersion), StringComparison.Ordinal))
            throw new InvalidDataException("在线更新清单中的下载路径与版本不匹配。");
        return new OnlineUpdateAsset(version, path, size, sha256, revision, engineVersion, buildId);
    }

    private static Version ReadVersion(Dictionary<string, XElement> fields, string name) {
        string value = ReadField(fields, name, "string").Value;
        Version version;
        if (value.Length > 32 || !Version.TryParse(value, out version) || version.Build < 0 || version.Revision != -1 ||
            !string.Equals(value, version.ToString(3), StringComparison.Ordinal)) {
            throw new InvalidDataException("在线更新清单中的版本号无效（" + name + "）。");
        }
        return version;
    }

    private static long ReadPositiveNumber(Dictionary<string, XElement> fields, string name) {
        string value = ReadField(fields, name, "number").Value;
        long number;
        // NumberStyles.None allows digits only, with no sign, whitespace or exponent. The
        // round-trip comparison rejects leading zeros such as "007", and "0" fails the positive
        // test.
        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number <= 0 ||
            value != number.ToString(CultureInfo.InvariantCulture)) {
            throw new InvalidDataException("在线更新清单中的正整数无效（" + name + "）。");
        }
        return number;
    }

    /// <summary>
    /// A null engineVersion selects the desktop layout. Since versions here have three parts, an
    /// engine version of 5.3.2 contributes only "5.3" to the plugin path.
    /// </summary>
    private static string AssetPath(Version version, Version engineVersion) {
        string versionText = version.ToString(3);
        if (engineVersion == null) {
            return "releases/desktop/" + versionText + "/PriveTor-" + versionText + "-x64-setup.exe";
        }
        // The engine version uses only major.minor. For example, engine 5.3 with version 1.2.3
        // gives "releases/plugin/5.3/1.2.3/SelvefenCamera360Render-1.2.3-UE5.3.zip".
        string engineText = engineVersion.ToString(2);
        return "releases/plugin/" + engineText + "/" + versionText + "/SelvefenCamera360Render-" + versionText + "-UE" + engineText + ".zip";
    }
}
