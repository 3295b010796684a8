/*
 * Defines the JSON records exchanged through a job folder and the JobFiles helpers that read,
 * validate and write them. The records are status and worker receipts, checkpoints, GPU samples,
 * video export results and local preferences. Reads go through ReadText, which opens files with
 * read, write and delete sharing and retries briefly on two lock codes. Write builds a temporary
 * file and then replaces or moves it into place, so the target is never written in place. Receipts
 * count only when their job_id matches the current job; phase strings are classified by HasEnded,
 * HasIssue and HasSucceeded. ObserveRenderState rewrites a stale rendering state to interrupted in
 * memory, and cancellation is requested by creating marker files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// PowerShell 写出的结构化回执。jobId 必须与当前任务一致后才采纳，防止
/// 旧渲染或另一工程的回执错误地驱动当前界面。
/// </summary>
sealed class Receipt
{
    /// <summary>
    /// Compared with the current job id by exact ordinal equality in FindJobReceipt and
    /// FindWorkerReceipt.
    /// </summary>
    public string job_id { get; set; }
    public bool success { get; set; }
    public string phase { get; set; }
    public string message { get; set; }
    public int jobs_completed { get; set; }
    public int jobs_total { get; set; }
    public int files_written { get; set; }
    /// <summary>
    /// ObserveRenderState ignores receipts whose controller_pid is below 1.
    /// </summary>
    public int controller_pid { get; set; }
    public int? worker_pid { get; set; }
    /// <summary>
    /// RenderTaskSnapshot prefers this over jobs_completed when choosing the current item.
    /// </summary>
    public int? job_index { get; set; }
    public string subsequence { get; set; }
    public string camera { get; set; }
    public int? shot_number { get; set; }
    public int? shots_total { get; set; }
    public int? current_frame { get; set; }
    public int? total_frames { get; set; }
    public int? timeline_frame { get; set; }
    public int? frame_start { get; set; }
    public int? frame_end { get; set; }
    public bool? frame_range_verified { get; set; }
    public bool render_reverse { get; set; }
    public int? reverse_frame { get; set; }
    public int? reverse_completed { get; set; }
    public int? reverse_total { get; set; }
    public string reverse_output_dir { get; set; }
    public int? native_output_index { get; set; }
    public long? native_timeline_ticks { get; set; }
    public long? native_timeline_total_ticks { get; set; }
    public NativeStitchReceipt native_stitch { get; set; }
    public int? reused_slices { get; set; }
    public int? reused_frames { get; set; }
    public int? resume_from_frame { get; set; }
    public int? stereo_cuda_gpu { get; set; }
    public double? render_fps { get; set; }
    public double? time_utc { get; set; }
    /// <summary>
    /// Heartbeat text parsed by ObserveRenderState with the invariant culture; unparseable text
    /// leaves the state unchanged.
    /// </summary>
    public string updated_utc { get; set; }
    public string failure_stage { get; set; }
    /// <summary>
    /// Preferred over the message text by PreviousHandoffExit.
    /// </summary>
    public uint? handoff_exit_code { get; set; }
    public string resume_note { get; set; }
    public int? resume_attempt { get; set; }
    public int? resume_limit { get; set; }
    public string resume_stage { get; set; }
    public bool resuming { get; set; }
    public bool editor_reopened { get; set; }
    public MrqSettings mrq_runtime { get; set; }
    public string mrq_runtime_error { get; set; }
}

/// <summary>worker-progress 中的原生 360 拼接计数及其 journal 身份。</summary>
sealed class NativeStitchReceipt
{
    public string kind { get; set; }
    public int job_index { get; set; }
    public int completed { get; set; }
    public int deferred { get; set; }
    public int? expected { get; set; }
    public int? first_gap { get; set; }
    public int? missing_slice { get; set; }
    public string path { get; set; }
}

/// <summary>本地偏好；只加载 LocalApplicationData\SelvefenRender\preferences.json。</summary>
sealed class RenderPreferences
{
    /// <summary>
    /// The serializer calls this constructor before assigning properties present in the JSON, so a
    /// preferences file without auto_make_mp4 still yields true.
    /// </summary>
    public RenderPreferences()
    {
        // 新用户默认自动生成 MP4。
        auto_make_mp4 = true;
    }

    public bool auto_open_editor { get; set; }
    public bool resume_on_crash { get; set; }
    public bool auto_make_mp4 { get; set; }
}

/// <summary>视频导出写入的结构化回执。</summary>
sealed class VideoExportReceipt
{
    public string job_id { get; set; }
    public string[] files { get; set; }
    public string message { get; set; }
}

/// <summary>与任务及其 Manifest 绑定的渲染检查点。</summary>
sealed class RenderCheckpoint
{
    public string job_id { get; set; }
    public string manifest_sha256 { get; set; }
    public bool frame_ready { get; set; }
    public bool native_ready { get; set; }
    public int? verified_job_index { get; set; }
    public int? verified_prefix { get; set; }
    public Dictionary<string, string> completed_receipts { get; set; }
}

/// <summary>渲染所属 NVML GPU 和 ISO-8601 采样时间。</summary>
sealed class GpuSample
{
    public int used_mib { get; set; }
    public int free_mib { get; set; }
    public int index { get; set; }
    public string utc { get; set; }
}

/// <summary>本任务渲染前后的 NVML 采样。</summary>
sealed class GpuLog
{
    public GpuSample before { get; set; }
    public GpuSample after { get; set; }
}


/// <summary>启动器保存的最近任务指针。</summary>
sealed class LatestJob { public string job_file { get; set; } }

static class JobFiles
{
    /// <summary>
    /// Matches one of four prefixes followed by a 3 to 10 digit number. For example,
    /// "render-before-resume-007.log" gives group 2 = "007", and "render-before-resume-7.log" does
    /// not match.
    /// </summary>
    private static readonly Regex ResumeLogName = new Regex(
        "^(render|worker-console|post|video-export)-before-resume-([0-9]{3,10})\\.log$",
        RegexOptions.IgnoreCase);
    /// <summary>任务契约始终使用 UTF-8 无 BOM。</summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// latest.json, selected-project.json and preferences.json share one per-user folder under
    /// LocalApplicationData.
    /// </summary>
    private static readonly string History = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelvefenRender",
        "latest.json");

    /// <summary>
    /// Marker file name created in the job folder by CancelForUpgrade.
    /// </summary>
    public const string UpgradeStop = "update-stop.request";
    private static readonly string Selection = Path.Combine(
        Path.GetDirectoryName(History), "selected-project.json");
    private static readonly string Preferences = Path.Combine(
        Path.GetDirectoryName(History), "preferences.json");

    /// <summary>带毫秒的 UTC ISO-8601 时间。</summary>
    public static string Utc()
    {
        // Round-trip "o" format; UTC values end with Z.
        return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>续渲染前保留的日志，按数字编号排序，编号相同时按文件名排序。</summary>
    public static string[] ResumeLogs(string folder)
    {
        // The wildcard is broader than the regex, so names like "x-before-resume-1.log" are
        // filtered out. Sorting is numeric: "post-before-resume-2.log" comes before
        // "render-before-resume-10.log".
        return Directory.EnumerateFiles(folder, "*-before-resume-*.log")
            .Select(Path.GetFileName)
            .Where(name => ResumeLogName.IsMatch(name))
            .OrderBy(name => long.Parse(ResumeLogName.Match(name).Groups[2].Value, CultureInfo.InvariantCulture))
            .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>大写十六进制 SHA-256 文本。</summary>
    public static string Sha256(byte[] bytes)
    {
        // BitConverter gives "AB-CD-..." in upper case; removing the dashes leaves 64 hex
        // characters.
        using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
    }

    /// <summary>
    /// 每台机器按规范化项目路径唯一的互斥量。
    /// </summary>
    public static Mutex ProjectMutex(string project)
    {
        // The path is made absolute and upper-cased before hashing. So
        // "c:\\p\\x\\..\\Game.uproject" and "C:\\P\\Game.uproject" share one mutex, scoped to the
        // current session by the Local\\ prefix.
        return new Mutex(false,
            "Local\\SelvefenRender-" + Sha256(Utf8.GetBytes(
                Path.GetFullPath(project).ToUpperInvariant())));
    }

    // 在有界时间内等待项目互斥量；被遗弃的互斥量视为已获取。
    public static bool TryProjectLock(Mutex mutex, int milliseconds)
    {
        // False means timeout; on true, including the abandoned case, the calling thread owns the
        // mutex and must release it.
        try { return mutex.WaitOne(milliseconds); }
        catch (AbandonedMutexException) { return true; }
    }

    private static JavaScriptSerializer Serializer()
    {
        // A new serializer per call; JSON longer than 16 MiB characters is rejected by the
        // serializer.
        return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    }

    /// <summary>
    /// Job ID 与项目必须有效；任务只能位于对应项目的 Saved\SelvefenRender\&lt;job_id&gt; 子目录。
    /// 返回该任务目录。
    /// </summary>
    public static string ValidateLocation(string path, RenderJob job)
    {
        // Requires schema_version 1, a 32-character lowercase hex job_id and an absolute project
        // path; anything else throws.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || job == null
            || job.schema_version != 1
            || !Regex.IsMatch(job.job_id ?? "", "^[a-f0-9]{32}$")
            || string.IsNullOrWhiteSpace(job.project) || !Path.IsPathRooted(job.project))
            throw new ArgumentException("Unsupported job schema, project or identifier.");
        // The folder sits beside the project file, for example C:\P\Game.uproject gives
        // C:\P\Saved\SelvefenRender\<job_id>.
        var expected = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(job.project)),
            "Saved", "SelvefenRender", job.job_id);
        // Both sides are full paths compared case-insensitively, so relative segments in path
        // cannot point outside the expected folder.
        if (!string.Equals(Path.GetFullPath(path), Path.Combine(expected, "job.json"), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Expected a job.json in this project's Saved\\SelvefenRender directory.");
        return expected;
    }

    public static string ReadText(string path)
    {
        // Null or empty input throws before any file access.
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("Select a project or supply job.json.");
        // Writers replace JSON atomically. A concurrent no-write-sharing reader must retry briefly instead
        // of manufacturing a fatal polling/manifest-verification error from a valid half-open handle.
        for (int attempt = 0; ; ++attempt)
        {
            try
            {
                // The sharing flags let writers replace or delete the file while it is open here.
                // The reader honours a BOM if present and otherwise decodes UTF-8.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Utf8, true))
                    return reader.ReadToEnd();
            }
            catch (IOException error)
            {
                // Only the low-word codes 32 and 33 are retried. There are at most four attempts,
                // 20 ms apart. Any other IOException, or the fourth failure, is rethrown.
                int code = error.HResult & 0xFFFF;
                if (attempt == 3 || (code != 32 && code != 33)) throw;
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// Parse&lt;string&gt; also works, as used for the stored project selection.
    /// </summary>
    public static T Parse<T>(string contents) { return Serializer().Deserialize<T>(contents); }
    public static T Read<T>(string path) { return Parse<T>(ReadText(path)); }

    /// <summary>渲染回执是选填文件；不存在表示任务尚未进入渲染。存在但损坏仍会抛错。</summary>
    public static T Find<T>(string path) where T : class
    {
        // A file removed between the existence check and the read surfaces as an IOException, not
        // as null.
        return File.Exists(path) ? Read<T>(path) : null;
    }

    /// <summary>只有精确绑定到当前任务 ID 的回执才属于 UI 状态。</summary>
    public static Receipt FindJobReceipt(string folder, string name, string jobId)
    {
        var receipt = Find<Receipt>(Path.Combine(folder, name));
        // A mismatched job id is reported exactly like a missing file.
        return receipt == null || receipt.job_id != jobId ? null : receipt;
    }

    /// <summary>
    /// Worker 实时进度。进度文件损坏只诊断该辅助文件，不影响 status.json。
    /// </summary>
    public static Receipt FindWorkerProgress(string folder, string jobId, out string issue)
    {
        // The label is only used in the mismatch message.
        return FindWorkerReceipt(folder, "worker_progress.json", jobId, "progress", out issue);
    }

    /// <summary>进度与结果共用的损坏隔离；读取失败或任务 ID 不符时返回 null 并给出原因。</summary>
    internal static Receipt FindWorkerReceipt(string folder, string name, string jobId,
        string label, out string issue)
    {
        // issue stays null both for a matching receipt and for a missing file; the two differ only
        // by the returned value.
        issue = null;
        try
        {
            var receipt = Find<Receipt>(Path.Combine(folder, name));
            if (receipt == null || receipt.job_id == jobId) return receipt;
            issue = "The worker " + label + " job ID does not match.";
        }
        catch (IOException error) { issue = error.Message; }
        catch (UnauthorizedAccessException error) { issue = error.Message; }
        catch (ArgumentException error) { issue = error.Message; }
        catch (InvalidOperationException error) { issue = error.Message; }
        return null;
    }

    /// <summary>
    /// 读取文件尾部的近期 worker 输出，按 UTF-8 解码并嗅探 BOM；
    /// 缺失文件保持空字符串，表示输出尚未开始。
    /// </summary>
    public static string Tail(string path, int bytes = 16 * 1024)
    {
        // Missing file returns an empty string; an existing empty file also returns an empty
        // string.
        if (!File.Exists(path)) return "";
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete))
        {
            // Example: a 50,000-byte file with the default 16,384 starts reading at offset 33,616.
            long start = Math.Max(0L, stream.Length - bytes);
            stream.Seek(start, SeekOrigin.Begin);
            // BOM detection only matters when start is 0, because a seek past the start skips any
            // BOM.
            using (var reader = new StreamReader(stream, Utf8, true))
            {
                if (start > 0) reader.ReadLine(); // 丢弃可能从 UTF-8 多字节中间切开的首行。
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>原子写入：先写同目录临时文件，再覆盖目标。</summary>
    public static void Write(string path, object value, bool onlyNew = false)
    {
        // The temporary file sits beside the target, so Replace and Move stay on one volume. The
        // GUID keeps concurrent writers from colliding.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, Serializer().Serialize(value), Utf8);
            // A reader may briefly hold the destination; retry rather than report a phantom loss.
            for (int attempt = 0; ; ++attempt)
            {
                try
                {
                    // With onlyNew, Move fails if the target exists, and the catch rethrows
                    // immediately. Without it, a file created between Exists and Move causes a
                    // retry that then takes the Replace branch.
                    if (!onlyNew && File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                    return;
                }
                catch (IOException)
                {
                    // Up to ten attempts, 50 ms apart, before the last IOException escapes.
                    if (attempt == 9 || (onlyNew && File.Exists(path))) throw;
                    Thread.Sleep(50);
                }
            }
        }
        finally
        {
            // After a successful Replace or Move the temporary file no longer exists; after a
            // failure it is removed here.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>记录启动器成功打开的最近任务。</summary>
    public static void Remember(string path)
    {
        // Write does not create folders, so the per-user folder is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(History));
        Write(History, new LatestJob { job_file = path });
    }

    /// <summary>进程启动时获取最近任务指针；任何 I/O 问题都表示为无候选。</summary>
    public static string Latest()
    {
        // Both a missing file and a caught exception yield null; job_file may also be null if the
        // stored object lacks it.
        try { return File.Exists(History) ? Read<LatestJob>(History).job_file : null; }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>保存作者当前选择的具体工程。</summary>
    public static void RememberProject(string project)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Selection));
        // Stored as a bare JSON string, read back by SelectedProject through Find<string>.
        Write(Selection, project);
    }

    /// <summary>读取已保存的工程选择；损坏或缺失的 I/O 状态显示为无选择。</summary>
    public static string SelectedProject()
    {
        try
        {
            var project = Find<string>(Selection);
            // A remembered project whose file no longer exists counts as no selection.
            return project == null || !File.Exists(project) ? null : project;
        }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Ended covers success, every issue phase, and cancelled.
    /// </summary>
    public static bool HasEnded(string phase) { return HasSucceeded(phase) || HasIssue(phase) || phase == "cancelled"; }
    /// <summary>
    /// images_ready counts as an issue and therefore as ended, yet CanRetryVideo still allows it to
    /// retry video.
    /// </summary>
    public static bool HasIssue(string phase) { return phase == "failed" || phase == "partial" || phase == "images_ready" || phase == "interrupted"; }

    internal static bool ProcessFromReceiptIsRunning(int? processId, DateTime receiptTime)
    {
        // Missing, zero or negative ids are never treated as running.
        if (!processId.HasValue || processId.Value < 1) return false;
        try
        {
            // The start-time check rejects a reused id. A process started after the receipt's
            // heartbeat cannot be the one the receipt recorded.
            using (var process = Process.GetProcessById(processId.Value))
                return !process.HasExited && process.StartTime.ToUniversalTime() <= receiptTime;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        // 管理员启动的 worker 由带提升权限的控制器拥有。普通进程可能只能因 Access Denied 读取它，
        // 这恰恰证明它仍在运行；不能再把“无权读取”误判为孤儿。
        catch (System.ComponentModel.Win32Exception) { return true; }
    }

    // 心跳超过 8 秒且控制器与 worker 均已退出时，把渲染状态视为中断。状态读取本身不会终止任何进程。
    internal static void ObserveRenderState(Receipt state)
    {
        // Only active render phases qualify: rendering, checking_gpu, or resuming while in its
        // rendering stage.
        if (state == null || state.controller_pid < 1 || (state.phase != "rendering" && state.phase != "checking_gpu"
            && !(state.phase == "resuming" && state.resume_stage == "rendering"))) return;
        DateTimeOffset heartbeat;
        // Any one of these leaves the state unchanged: an unparseable heartbeat, a heartbeat under
        // 8 s old, or either recorded process still running. Example: a heartbeat 20 s old with
        // both processes gone gives interrupted.
        if (!DateTimeOffset.TryParse(state.updated_utc, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out heartbeat)
            || DateTimeOffset.UtcNow - heartbeat < TimeSpan.FromSeconds(8)
            || ProcessFromReceiptIsRunning(state.controller_pid, heartbeat.UtcDateTime)
            || ProcessFromReceiptIsRunning(state.worker_pid, heartbeat.UtcDateTime)) return;
        // Only the in-memory receipt changes; status.json is not rewritten.
        state.phase = "interrupted"; state.resuming = false; state.failure_stage = "rendering";
        state.message = "任务的控制器和已记录的 UE 后台进程均已退出。";
    }

    public static uint? PreviousHandoffExit(Receipt state)
    {
        // A handoff failure that already has a worker PID did not come from the original editor's
        // exit. After an abnormal exit the controller goes on to the GPU check, so a failure there
        // still comes before any worker.
        if (state == null || state.phase != "failed" || (state.failure_stage != "handoff" && state.failure_stage != "gpu") ||
            state.worker_pid.HasValue) return null;
        // The message must match the whole sentence exactly, including case and the absence of a
        // trailing period.
        var match = Regex.Match(state.message ?? "", "^The original editor exited with code ([0-9]+)$");
        uint code;
        // The controller records the exit in handoff_exit_code; the message form comes from
        // earlier controllers.
        if (state.handoff_exit_code.HasValue) code = state.handoff_exit_code.Value;
        else if (!match.Success || !uint.TryParse(match.Groups[1].Value, out code)) return null;
        // Codes 0, 1223 and 0xC000013A give null, as does a missing or unparseable code. Example:
        // handoff_exit_code 5 gives 5.
        return code == 0 || code == 1223 || code == 0xC000013A ? (uint?)null : code;
    }

    public static bool CanRetryVideo(Receipt state)
    {
        // Allowed after images were produced, or after a failure specifically in the encoding_mp4
        // stage.
        return state != null && (state.phase == "images_ready" ||
            (state.phase == "failed" && state.failure_stage == "encoding_mp4"));
    }

    public static bool HasSucceeded(string phase) { return phase == "completed" || phase == "completed_reopen_failed"; }

    public static RenderPreferences ReadPreferences()
    {
        // Missing preferences give defaults; a corrupt file throws.
        return Find<RenderPreferences>(Preferences) ?? new RenderPreferences();
    }

    public static void SavePreferences(RenderPreferences preferences)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Preferences));
        Write(Preferences, preferences);
    }

    public static void Cancel(string folder)
    {
        // 回执已经终态时不得创建取消标记，否则它会被视为迟到的取消请求。
        var receipt = Find<Receipt>(Path.Combine(folder, "status.json"));
        // A read or parse error in status.json propagates and no marker is created.
        if (receipt != null && HasEnded(receipt.phase)) return;
        Mark(Path.Combine(folder, "cancel.request"));
    }

    /// <summary>
    /// 写入升级停止标记，再为当前 worker 请求取消。
    /// </summary>
    public static void CancelForUpgrade(string folder)
    {
        // The upgrade marker is created first and is kept even when Cancel then skips the cancel
        // marker for an ended job.
        Mark(Path.Combine(folder, UpgradeStop));
        Cancel(folder);
    }

    private static void Mark(string marker)
    {
        // 仅新建标记文件；重复点击会保留原有时间戳。
        try
        {
            // CreateNew fails when the file exists; the empty using block only creates the file
            // and closes it.
            using (File.Open(marker, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { }
        }
        catch (IOException)
        {
            // 若文件已由另一个请求创建，幂等成功即为正确结果。
            if (!File.Exists(marker)) throw;
        }
    }
}
