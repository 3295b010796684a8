/*
 * Defines the JSON shapes shared by the render controller, worker and user interface: the
 * submitted job with its render plan, progress and status receipts, checkpoints, GPU samples and
 * preferences. It also holds the static helpers that read and write these shapes. Reads open files
 * with full sharing and retry briefly on lock errors, so a file can be read while another process
 * is writing or replacing it. Writes go to a uniquely named temporary file that is then moved or
 * replaced into place, so readers never see half-written JSON. A receipt is used only when its
 * job_id matches the current job, and phase strings drive the ended, succeeded and issue checks
 * that cancellation relies on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
/// Fields that together define what gets rendered. A job carries one plan, and its cuda_mono option
/// may carry a second plan that WithCudaMono swaps in. Property names are the JSON keys, so
/// renaming one stops that value from being read or written.
/// </summary>
internal class RenderPlan
{
    public string map { get; set; }
    public string manifest { get; set; }
    public string manifest_sha256 { get; set; }
    public string post_config { get; set; }
    public RenderItem[] jobs { get; set; }
    public RenderOptionCapability frame_tiling { get; set; }
    public RenderOptionCapability stereo_cuda { get; set; }
    public ReverseRenderOption reverse_render { get; set; }
}
/// <summary>
/// The job.json document. ValidateLocation checks schema_version, job_id and project before the
/// job's folder is used.
/// </summary>
internal sealed class RenderJob : RenderPlan
{
    public int schema_version { get; set; }
    public string job_id { get; set; }
    public string project { get; set; }
    public int editor_pid { get; set; }
    public long editor_creation_time { get; set; }
    public bool review_required { get; set; }
    public string agent_request_id { get; set; }
    public AgentRenderPlan agent_render { get; set; }
    public int recovery_protocol { get; set; }
    public string editor_exe { get; set; }
    public string worker_exe { get; set; }
    public string reopen_map { get; set; }
    public bool reopen_editor { get; set; }
    public bool editor_offscreen { get; set; }
    public string restore_manifest { get; set; }
    public string restore_manifest_sha256 { get; set; }
    public int gpu_index { get; set; }
    public int min_free_vram_mib { get; set; }
    public MrqSettingEntry[] mrq_available { get; set; }
    public CudaMonoOption cuda_mono { get; set; }
    public string standard_issue { get; set; }
    public string repair_source { get; set; }
    public string repair_plan_sha256 { get; set; }

    // Exact transition from the accepted manifest to the separately verified CUDA-mono manifest.
    public RenderJob WithCudaMono()
    {
        // A job with no cuda_mono at all gets the message asking for a UE plugin update and a
        // resubmission. An option whose plan is null throws with its own issue text, or with a
        // generic message when issue is also null.
        RenderPlan alternative = cuda_mono == null ? null : cuda_mono.plan;
        if (alternative == null)
            throw new InvalidOperationException(cuda_mono == null
                ? "请更新 UE 插件后重新提交 CUDA 单目任务。"
                : cuda_mono.issue ?? "此任务无法应用 CUDA 单目全景。");
        // MemberwiseClone is shallow, so the copy shares every other field, including cuda_mono
        // and mrq_available, with this job. Only the eight plan fields below are reassigned, and
        // the original job is left unchanged.
        RenderJob copy = (RenderJob)MemberwiseClone();
        copy.map = alternative.map;
        copy.manifest = alternative.manifest;
        copy.manifest_sha256 = alternative.manifest_sha256;
        copy.post_config = alternative.post_config;
        copy.jobs = alternative.jobs;
        copy.frame_tiling = alternative.frame_tiling;
        copy.stereo_cuda = alternative.stereo_cuda;
        copy.reverse_render = alternative.reverse_render;
        return copy;
    }
}
// System.Web.Script.Serialization intentionally deserializes JSON absent from
// an older job as null. Keep this shape nullable.
internal sealed class AgentRenderPlan
{
    public string projection { get; set; }
    public string render_order { get; set; }
    public int? frame_start { get; set; }
    public int? frame_end { get; set; }
}
/// <summary>
/// When plan is null, WithCudaMono throws with issue as its message.
/// </summary>
internal sealed class CudaMonoOption
{
    public RenderPlan plan { get; set; }
    public string issue { get; set; }
}
internal sealed class RenderOptionCapability
{
    public bool enabled { get; set; }
    public string issue { get; set; }
}
internal sealed class ReverseRenderOption
{
    public bool enabled { get; set; }
    public string issue { get; set; }
    public int? first { get; set; }
    public int? last { get; set; }
}
internal sealed class RenderItem
{
    public string name { get; set; }
    public string map { get; set; }
    public string mode { get; set; }
    public string sequence { get; set; }
    public string sequence_name { get; set; }
    public string output_root { get; set; }
    public string fps { get; set; }
    public int width { get; set; }
    public int height { get; set; }
    public int capture_width { get; set; }
    public int capture_height { get; set; }
    public int? cube_face { get; set; }
    public string[] settings { get; set; }
    public string graph { get; set; }
    public string renderer { get; set; }
    public string projection { get; set; }
    public bool? stereo { get; set; }
    public string stereo_layout { get; set; }
    public int? frame_start { get; set; }
    public int? frame_end { get; set; }
    public MrqSettings mrq_settings { get; set; }
    public string mrq_settings_error { get; set; }
    public MrqShotReference[] shots { get; set; }
}
/// <summary>
/// Progress and final state read from status.json and worker_progress.json. job_id ties a receipt
/// to one job so that files left from an earlier run can be ignored, and phase feeds HasEnded,
/// HasSucceeded and HasIssue.
/// </summary>
internal sealed class Receipt
{
    public string job_id { get; set; }
    public bool success { get; set; }
    public string phase { get; set; }
    public string message { get; set; }
    public int jobs_completed { get; set; }
    public int jobs_total { get; set; }
    public int files_written { get; set; }
    public int controller_pid { get; set; }
    public int? worker_pid { get; set; }
    public int? job_index { get; set; }
    public string subsequence { get; set; }
    public string camera { get; set; }
    public int? shot_number { get; set; }
    public int? shots_total { get; set; }
    // Relative to the render range while rendering, and to the source clip
    // while MP4 frames are copied. The total distinguishes those phases.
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
    // The frame used by the worker after recorded PNG tiling slices were reused.
    public int? resume_from_frame { get; set; }
    public int? stereo_cuda_gpu { get; set; }
    public double? render_fps { get; set; }
    public double? time_utc { get; set; }
    /// <summary>
    /// Parsed by ObserveRenderState to judge whether the writer has gone quiet. Utc() produces this
    /// round-trip format.
    /// </summary>
    public string updated_utc { get; set; }
    public string failure_stage { get; set; }
    /// <summary>
    /// PreviousHandoffExit prefers this value over parsing the message text.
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
internal sealed class NativeStitchReceipt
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
/// <summary>
/// The constructor turns auto_make_mp4 on before the serializer fills in the keys that are present,
/// so a preferences.json without that key keeps it on. The other two options default to false.
/// </summary>
internal sealed class RenderPreferences
{
    public RenderPreferences() { auto_make_mp4 = true; }
    public bool auto_open_editor { get; set; }
    public bool resume_on_crash { get; set; }
    public bool auto_make_mp4 { get; set; }
}
internal sealed class VideoExportReceipt
{
    public string job_id { get; set; }
    public string[] files { get; set; }
    public string message { get; set; }
}

internal sealed class RenderCheckpoint
{
    public string job_id { get; set; }
    public string manifest_sha256 { get; set; }
    public bool frame_ready { get; set; }
    public bool native_ready { get; set; }
    public int? verified_job_index { get; set; }
    public int? verified_prefix { get; set; }
    public Dictionary<string, string> completed_receipts { get; set; }
}
internal sealed class GpuSample
{
    public int used_mib { get; set; }
    public int free_mib { get; set; }
    public int index { get; set; }
    public string utc { get; set; }
}
internal sealed class GpuLog
{
    public GpuSample before { get; set; }
    public GpuSample after { get; set; }
}
/// <summary>
/// Shape of latest.json, which Remember writes and Latest reads.
/// </summary>
internal sealed class LatestJob { public string job_file { get; set; } }

internal static class JobFiles
{
    /// <summary>
    /// Marker file name that CancelForUpgrade writes next to the ordinary cancel.request.
    /// </summary>
    public const string UpgradeStop = "update-stop.request";
    /// <summary>
    /// Matches names such as render-before-resume-012.log. Group 2 is the 3-to-10-digit resume
    /// counter used for sorting, and the prefix must be one of the four log kinds.
    /// </summary>
    private static readonly Regex ResumeLogName = new Regex(
        "^(render|worker-console|post|video-export)-before-resume-([0-9]{3,10})\\.log$",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// UTF-8 without a byte-order mark for written files. Readers here still detect a BOM if one is
    /// present.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// All per-user state files share one SelvefenRender folder under local application data, and
    /// Selection and Preferences take their folder from this path. UninstallCleanup.RemoveUserData
    /// deletes these same file names.
    /// </summary>
    private static readonly string History = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelvefenRender", "latest.json");
    private static readonly string Selection = Path.Combine(Path.GetDirectoryName(History),
        "selected-project.json");
    private static readonly string Preferences = Path.Combine(Path.GetDirectoryName(History),
        "preferences.json");

    /// <summary>
    /// Round-trip ("o") UTC text with invariant culture, so it parses back to the same instant
    /// under any locale.
    /// </summary>
    public static string Utc()
    {
        return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns bare file names, not paths, ordered by the numeric counter, so ...-999.log comes
    /// before ...-1000.log, which plain string order would reverse. Ties across log kinds fall back
    /// to case-insensitive name order. The wildcard can match names the regex rejects, and those
    /// are dropped before parsing, so long.Parse only ever sees 3 to 10 digits, which always fit.
    /// </summary>
    public static string[] ResumeLogs(string folder)
    {
        return Directory.EnumerateFiles(folder, "*-before-resume-*.log")
            .Select(Path.GetFileName)
            .Where(name => ResumeLogName.IsMatch(name))
            .OrderBy(name => long.Parse(ResumeLogName.Match(name).Groups[2].Value,
                CultureInfo.InvariantCulture))
            .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// BitConverter gives "AB-CD-..." and the dashes are removed, leaving 64 uppercase hex
    /// characters.
    /// </summary>
    public static string Sha256(byte[] bytes)
    {
        using (SHA256 hash = SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
    }

    /// <summary>
    /// Names the mutex from a hash of the full, upper-cased project path. Relative or differently
    /// cased spellings of one path therefore share a lock, and the name holds no backslashes from
    /// the path. The mutex starts unowned; callers acquire it through TryProjectLock.
    /// </summary>
    public static Mutex ProjectMutex(string project)
    {
        return new Mutex(false, "Local\\SelvefenRender-" +
            Sha256(Utf8.GetBytes(Path.GetFullPath(project).ToUpperInvariant())));
    }

    /// <summary>
    /// An abandoned mutex means the previous holder exited without releasing it. WaitOne has still
    /// handed ownership to this thread, so that case counts as acquired. A timeout returns false.
    /// </summary>
    public static bool TryProjectLock(Mutex mutex, int milliseconds)
    {
        try { return mutex.WaitOne(milliseconds); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>
    /// Creates a new serializer for each call, with the JSON length limit raised to 16 MiB so that
    /// large manifests and receipts can be read and written.
    /// </summary>
    static JavaScriptSerializer Serializer()
    {
        return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    }

    /// <summary>
    /// Returns the job's folder after checking both the job and where its file sits. Only
    /// schema_version 1 is accepted. job_id must be exactly 32 lowercase hex digits, so it is
    /// always a single plain folder name, and both paths must be rooted.
    /// </summary>
    public static string ValidateLocation(string path, RenderJob job)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || job == null ||
            job.schema_version != 1 || !Regex.IsMatch(job.job_id ?? "", "^[a-f0-9]{32}$") ||
            string.IsNullOrWhiteSpace(job.project) || !Path.IsPathRooted(job.project))
            throw new ArgumentException("Unsupported job schema, project or identifier.");
        // Example: a project file at C:\P\Game.uproject gives C:\P\Saved\SelvefenRender\<job_id>.
        string expected = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(job.project)),
            "Saved", "SelvefenRender", job.job_id);
        // The job file must sit at <project folder>\Saved\SelvefenRender\<job_id>\job.json, so a
        // job cannot point at another project's folder.
        if (!string.Equals(Path.GetFullPath(path), Path.Combine(expected, "job.json"),
            StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Expected a job.json in this project's Saved\\SelvefenRender directory.");
        return expected;
    }

    public static string ReadText(string path)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("Select a project or supply job.json.");
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // The share flags let this read succeed while another process holds the file open
                // for writing, or is replacing or deleting it.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, Utf8, true))
                    return reader.ReadToEnd();
            }
            catch (IOException exception)
            {
                int code = exception.HResult & 0xFFFF;
                // Error codes 32 and 33, taken from the low 16 bits of the HResult, are retried 20
                // ms apart for up to four attempts in all. Any other IOException, or a fourth
                // failure, is rethrown.
                if (attempt == 3 || (code != 32 && code != 33)) throw;
                Thread.Sleep(20);
            }
        }
    }

    public static T Parse<T>(string contents)
    {
        return Serializer().Deserialize<T>(contents);
    }

    public static T Read<T>(string path)
    {
        return Parse<T>(ReadText(path));
    }

    public static T Find<T>(string path) where T : class
    {
        // Returns null when the file is absent. A file that vanishes between the Exists check and
        // the read still throws from ReadText.
        return File.Exists(path) ? Read<T>(path) : null;
    }

    // Only accept receipts whose job ID matches. A parseable receipt from an
    // earlier run (so success=False) would otherwise be reported as a
    // killed worker.
    public static Receipt FindJobReceipt(string folder, string name, string jobId)
    {
        // Read and parse exceptions propagate here, unlike in FindWorkerReceipt.
        Receipt receipt = Find<Receipt>(Path.Combine(folder, name));
        return receipt != null && receipt.job_id == jobId ? receipt : null;
    }

    // Reads the live progress file.
    public static Receipt FindWorkerProgress(string folder, string jobId, out string issue)
    {
        // Fixes the file name and the label used in the mismatch message.
        return FindWorkerReceipt(folder, "worker_progress.json", jobId, "progress", out issue);
    }

    // Do not let an inaccessible progress file or invalid JSON escape the
    // caller as an exception; report it as an issue instead.
    internal static Receipt FindWorkerReceipt(string folder, string name, string jobId,
        string label, out string issue)
    {
        // issue stays null both when the file is missing and when a matching receipt is returned.
        // Null with a null issue therefore means no progress file yet, while null with an issue
        // means it was unreadable, unparsable or belonged to another job.
        issue = null;
        try
        {
            Receipt receipt = Find<Receipt>(Path.Combine(folder, name));
            if (receipt == null || receipt.job_id == jobId) return receipt;
            issue = "The worker " + label + " job ID does not match.";
        }
        catch (IOException exception) { issue = exception.Message; }
        catch (UnauthorizedAccessException exception) { issue = exception.Message; }
        catch (ArgumentException exception) { issue = exception.Message; }
        catch (InvalidOperationException exception) { issue = exception.Message; }
        return null;
    }

    /// <summary>
    /// Returns the last part of a log, 16 KiB by default, or an empty string when the file is
    /// absent.
    /// </summary>
    public static string Tail(string path, int bytes = 16384)
    {
        if (!File.Exists(path)) return "";
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            long start = Math.Max(0, stream.Length - bytes);
            stream.Seek(start, SeekOrigin.Begin);
            using (StreamReader reader = new StreamReader(stream, Utf8, true))
            {
                // When the read starts mid-file, the first and possibly partial line is dropped,
                // along with any split multi-byte character. Example: a 20000-byte file is read
                // from byte 3616 onward, minus the rest of that line. A tail with no line break at
                // all returns an empty string.
                if (start > 0) reader.ReadLine();
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Serializes to a sibling temporary file and then moves it into place, so readers see either
    /// the old complete file or the new one. With onlyNew, an existing destination is never
    /// overwritten: File.Move fails and, because the path exists, the exception is rethrown at
    /// once. Write does not create missing folders.
    /// </summary>
    public static void Write(string path, object value, bool onlyNew = false)
    {
        // The N-format GUID is 32 hex digits, so the temporary name is the original plus 37
        // characters. UninstallCleanup.IsAtomicWriteTemp relies on that length.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, Serializer().Serialize(value), Utf8);
            // A preserving replace briefly opens the destination without
            // FILE_SHARE_DELETE. Keep this bounded; never let a Monitor refresh
            // abandon or partially publish a successful receipt.
            for (int attempt = 0;; attempt++)
            {
                try
                {
                    // File.Replace needs an existing destination, so the first write of a path
                    // uses File.Move. If a file appears between the Exists check and the Move, the
                    // Move throws and the next attempt takes the Replace branch.
                    if (!onlyNew && File.Exists(path)) File.Replace(temporary, path, null);
                    else File.Move(temporary, path);
                    break;
                }
                catch (IOException)
                {
                    // Allows ten attempts with 50 ms between them, about 450 ms of waiting in all,
                    // before the last IOException is rethrown.
                    if (attempt == 9 || (onlyNew && File.Exists(path))) throw;
                    Thread.Sleep(50);
                }
            }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static void Remember(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(History));
        // Creates the folder first because Write does not.
        Write(History, new LatestJob { job_file = path });
    }

    public static string Latest()
    {
        // Returns null when no history exists or it cannot be read. The stored path is not checked
        // for existence.
        try { return File.Exists(History) ? Read<LatestJob>(History).job_file : null; }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; }
    }

    public static void RememberProject(string project)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Selection));
        // Stored as a bare JSON string, which SelectedProject reads back with Find<string>.
        Write(Selection, project);
    }

    public static string SelectedProject()
    {
        try
        {
            string project = Find<string>(Selection);
            // A remembered project whose file has since been removed yields null. File.Exists also
            // returns false for a null path.
            return File.Exists(project) ? project : null;
        }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static bool HasEnded(string phase)
    {
        // Any other phase, including null or an unknown value, counts as still active.
        return HasSucceeded(phase) || HasIssue(phase) || phase == "cancelled";
    }

    public static bool HasIssue(string phase)
    {
        // images_ready counts as an issue even though images exist. CanRetryVideo treats it as a
        // phase where video export can be retried.
        return phase == "failed" || phase == "partial" || phase == "images_ready" || phase == "interrupted";
    }

    /// <summary>
    /// Returns true only when a process with this ID is still running and started no later than the
    /// receipt time. A later start time means the ID now belongs to a different process. A missing
    /// or non-positive ID, a process that is gone, or one that exits while being inspected counts
    /// as not running.
    /// </summary>
    internal static bool ProcessFromReceiptIsRunning(int? processId, DateTime receiptTime)
    {
        if (!processId.HasValue || processId.Value < 1) return false;
        try
        {
            using (Process process = Process.GetProcessById(processId.Value))
                return !process.HasExited && process.StartTime.ToUniversalTime() <= receiptTime;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        // Conservatively retain the active marker if the OS refuses to
        // report the process identity.
        catch (Win32Exception) { return true; }
    }

    internal static void ObserveRenderState(Receipt state)
    {
        // Applies only to a receipt with a recorded controller in an active render phase:
        // rendering, checking_gpu, or resuming at the rendering stage.
        if (state == null || state.controller_pid < 1 || (state.phase != "rendering" &&
            state.phase != "checking_gpu" && (state.phase != "resuming" ||
            state.resume_stage != "rendering"))) return;
        DateTimeOffset updated;
        // Defer the cross-process observation briefly after each receipt
        // refresh. A live controller observes worker death itself; this
        // polling path recovers a receipt whose writer died.
        if (!DateTimeOffset.TryParse(state.updated_utc, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out updated) ||
            DateTimeOffset.UtcNow - updated < TimeSpan.FromSeconds(8) ||
            ProcessFromReceiptIsRunning(state.controller_pid, updated.UtcDateTime) ||
            ProcessFromReceiptIsRunning(state.worker_pid, updated.UtcDateTime)) return;
        state.phase = "interrupted";
        state.resuming = false;
        state.failure_stage = "rendering";
        state.message = "任务的控制器和已记录的 UE 后台进程均已退出。";
    }

    public static uint? PreviousHandoffExit(Receipt state)
    {
        // Only a handoff failure recorded before any worker started is considered; after an
        // abnormal exit the controller goes on to the GPU check, so a failure there counts too.
        // The exit code is read from handoff_exit_code, or from the exact message text that
        // earlier controllers wrote.
        if (state == null || state.phase != "failed" || (state.failure_stage != "handoff" && state.failure_stage != "gpu") ||
            state.worker_pid.HasValue) return null;
        // The pattern is anchored, so any extra text around the message prevents a match.
        Match match = Regex.Match(state.message ?? "",
            @"^The original editor exited with code ([0-9]+)$");
        uint code;
        // handoff_exit_code takes precedence over the message. When it is absent, a message that
        // does not match, or whose digits overflow uint, yields null.
        if (state.handoff_exit_code.HasValue) code = state.handoff_exit_code.Value;
        else if (!match.Success || !uint.TryParse(match.Groups[1].Value, out code)) return null;
        // Codes 0, 1223 and 0xC000013A return null, the same as no code. Example:
        // handoff_exit_code 3 returns 3, while a message ending in "code 0" returns null.
        return code != 0 && code != 1223 && code != 0xC000013A ? (uint?)code : null;
    }

    public static bool CanRetryVideo(Receipt state)
    {
        // Only images_ready, or a failure in the encoding_mp4 stage, allows video export to be
        // retried.
        return state != null && (state.phase == "images_ready" || (state.phase == "failed" &&
            state.failure_stage == "encoding_mp4"));
    }

    public static bool HasSucceeded(string phase)
    {
        return phase == "completed" || phase == "completed_reopen_failed";
    }

    public static RenderPreferences ReadPreferences()
    {
        // A missing file gives the defaults, with auto_make_mp4 on. Read and parse errors
        // propagate.
        return Find<RenderPreferences>(Preferences) ?? new RenderPreferences();
    }

    public static void SavePreferences(RenderPreferences preferences)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Preferences));
        Write(Preferences, preferences);
    }

    // Only cancel a still-active job. If the render finishes between the
    // GUI's status check and a cancel click, the cancel file remains and
    // would wrongly stop the next render's prerequisite phase.
    public static void Cancel(string folder)
    {
        Receipt receipt = Find<Receipt>(Path.Combine(folder, "status.json"));
        // Without a status.json the job counts as active, so the cancel marker is still written.
        if (receipt != null && HasEnded(receipt.phase)) return;
        Mark(Path.Combine(folder, "cancel.request"));
    }

    // Updates leave a dedicated stop marker in addition to the ordinary
    // cancel request.
    public static void CancelForUpgrade(string folder)
    {
        // The upgrade marker is written before Cancel and regardless of phase, so it is left even
        // when the job has already ended.
        Mark(Path.Combine(folder, UpgradeStop));
        Cancel(folder);
    }

    /// <summary>
    /// Creates an empty marker with CreateNew. An existing marker counts as success, so repeated
    /// requests have no further effect.
    /// </summary>
    static void Mark(string marker)
    {
        try
        {
            using (File.Open(marker, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { }
        }
        catch (IOException)
        {
            // Another view already reported the cancellation request. A
            // concurrent delivery that has since vanished is a real failure.
            if (!File.Exists(marker)) throw;
        }
    }
}
