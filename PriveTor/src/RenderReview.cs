/*
 * Loads one render job manifest and records its full path, its folder and the SHA-256 of its exact
 * bytes, then checks the desktop options chosen for that job. ValidateOptions is the shared gate:
 * it runs when a sidecar suggestion is read, when Confirm writes confirm.json, and again when a
 * stored receipt is read back through RequireReceipt or ReadAppliedJob. A receipt counts only when
 * its job id and hash match the loaded manifest, so any change to the manifest bytes voids earlier
 * confirmations.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Selvefen;

sealed class RenderReview {
    /// <summary>
    /// The status receipt must hold this phase for Confirm to proceed.
    /// </summary>
    public const string Waiting = "awaiting_confirmation";
    public const string Approval = "confirm.json";
    public const string Handoff = "handoff.json";
    /// <summary>
    /// 0 means follow the UE setting. The other entries are powers of two, and their position in
    /// this array sets the grid split in TileChoiceLabel.
    /// </summary>
    public static readonly int[] TileChoices = {
        0, 1, 2, 4, 8, 16, 32, 64, 128
    };
    public const string McpSuggestionFile = "mcp-review.json";
    public readonly RenderJob Job;
    public readonly string Path;
    public readonly string Folder;
    public readonly string Sha256;

    internal sealed class Receipt {
        public string job_id { get; set; }
        public string job_sha256 { get; set; }
        public int frame_tiles { get; set; }
        public bool cuda_stereo { get; set; }
        public bool cuda_mono { get; set; }
        public bool render_reverse { get; set; }
        public int? frame_start { get; set; }
        public int? frame_end { get; set; }
    }

    internal sealed class McpSuggestion {
        public string job_id { get; set; }
        public string job_sha256 { get; set; }
        public int? frame_tiles { get; set; }
        public string cuda_mode { get; set; }
        public string render_order { get; set; }
        public int? frame_start { get; set; }
        public int? frame_end { get; set; }
    }

    /// <summary>
    /// The bytes are read once, so the parsed job and its hash describe the same contents.
    /// </summary>
    public RenderReview(string path) : this(path, File.ReadAllBytes(System.IO.Path.GetFullPath(path))) {}

    internal RenderReview(string path, byte[] contents) {
        Path = System.IO.Path.GetFullPath(path);
        Job = JobFiles.Parse<RenderJob>(Encoding.UTF8.GetString(contents).TrimStart('\uFEFF'));
        Folder = JobFiles.ValidateLocation(Path, Job);
        // The hash covers the raw bytes, including any BOM, so it matches the recheck in Confirm,
        // which hashes File.ReadAllBytes.
        Sha256 = JobFiles.Sha256(contents);
    }

    /// <summary>
    /// Returns false unless the job asks for review and records a positive editor PID, a positive
    /// creation time and an executable path. Otherwise the result is whether an EditorHandle built
    /// from those three values has not exited, and any of the listed exceptions also gives false.
    /// </summary>
    public static bool EditorIsAvailable(RenderJob job) {
        if (!job.review_required || job.editor_creation_time < 1 || job.editor_pid < 1
                || string.IsNullOrWhiteSpace(job.editor_exe))
            return false;
        try {
            using (var editor = new EditorHandle(job.editor_pid,
                    job.editor_exe, job.editor_creation_time))
                return !editor.Exited;
        } catch (Exception ex) when (ex is Win32Exception
                || ex is InvalidOperationException || ex is ArgumentException) {
            return false;
        }
    }

    /// <summary>
    /// For a member of TileChoices at index i, n = i - 1 and the grid is 2^((n+1)/2) by 2^(n/2).
    /// For example, 8 sits at index 4, so n = 3 and the label is 8 块（4 × 2）; 128 gives 16 × 8.
    /// </summary>
    public static string TileChoiceLabel(int tileCount) {
        if (tileCount == 0)
            return "跟随 UE 设置";
        int n = Array.IndexOf(TileChoices, tileCount) - 1;
        return tileCount + " 块（" + (1 << ((n + 1) / 2)) + " × " + (1 << (n / 2)) + "）";
    }

    /// <summary>
    /// Intersects the frame ranges of all jobs in the plan. It fails when any job lacks a range,
    /// has its start after its end or ends at int.MaxValue, or when the ranges do not overlap. [0,
    /// 3000] and [100, 2500] give 100 to 2500, while [0, 10] and [20, 30] give 20 &gt; 10 and fail.
    /// </summary>
    internal static bool TryFrameBounds(RenderPlan plan, out int first, out int last) {
        first = int.MinValue;
        last = int.MaxValue - 1;
        if (plan == null || plan.jobs == null || plan.jobs.Length == 0)
            return false;
        foreach (var item in plan.jobs) {
            if (item == null || !item.frame_start.HasValue || !item.frame_end.HasValue
                    || item.frame_start.Value > item.frame_end.Value
                    || item.frame_end.Value == int.MaxValue)
                return false;
            first = Math.Max(first, item.frame_start.Value);
            last = Math.Min(last, item.frame_end.Value);
        }
        return first <= last;
    }

    internal static int? ParseFrame(string text) {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        int value;
        if (!int.TryParse(text, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out value))
            throw new InvalidDataException("请输入整数帧号，例如 0000 或 3000。");
        return value;
    }

    internal static string FrameRangeLabel(int? start, int? end) {
        if (!start.HasValue || !end.HasValue)
            return "跟随 UE 设置";
        return string.Format(CultureInfo.InvariantCulture,
            "{0:D4} 至 {1:D4}（含首尾）", start.Value, end.Value);
    }

    /// <summary>
    /// Two empty values mean follow UE. Otherwise both values are required, the range must be
    /// ordered and end below int.MaxValue, and it must lie within the bounds shared by all jobs.
    /// </summary>
    internal static void ValidateFrameRange(RenderPlan plan,
            int? frameStart, int? frameEnd) {
        if (!frameStart.HasValue && !frameEnd.HasValue)
            return;
        if (!frameStart.HasValue || !frameEnd.HasValue)
            throw new InvalidDataException("请同时填写起始帧与结束帧，或都留空以跟随 UE 设置。");
        if (frameStart.Value > frameEnd.Value || frameEnd.Value == int.MaxValue)
            throw new InvalidDataException("结束帧必须大于或等于起始帧，且不得超过 2147483646。");
        // The inclusive frame count is computed as a long: -10 to 2147483640 spans 2147483651
        // frames, which exceeds int.MaxValue, so it is rejected.
        if ((long)frameEnd.Value - frameStart.Value + 1 > int.MaxValue)
            throw new InvalidDataException("指定的帧数超出 UE 可处理的范围。");
        int first, last;
        if (!TryFrameBounds(plan, out first, out last))
            throw new InvalidOperationException("当前队列没有可共同应用的自定义帧范围。请使用配套 UE 插件重新提交，或在 UE 中分别设置各任务的范围。");
        if (frameStart.Value < first || frameEnd.Value > last)
            throw new InvalidDataException("输入的帧范围超出本队列可选范围 "
                + FrameRangeLabel(first, last) + "。");
    }

    void ValidateOptions(int frameTiles, bool cudaStereo, bool cudaMono,
            int? frameStart, int? frameEnd, bool reverse) {
        if (cudaMono && cudaStereo)
            throw new InvalidOperationException("请只选择一种 CUDA 全景方式。");
        // A job that carries a standard_issue cannot render in standard mode, so only the CUDA
        // mono choice passes this check.
        if (!cudaMono && !string.IsNullOrEmpty(Job.standard_issue))
            throw new InvalidOperationException(Job.standard_issue
                + " 此任务可以选用「CUDA 单目全景」。");
        // The remaining checks read the job that would actually render, which is the mono variant
        // when mono is chosen.
        RenderJob effective = cudaMono ? Job.WithCudaMono() : Job;
        if (Array.IndexOf(TileChoices, frameTiles) < 0)
            throw new InvalidDataException("单帧分块数量无效。请重新提交任务。");
        if (frameTiles != 0 && (effective.frame_tiling == null || !effective.frame_tiling.enabled))
            throw new InvalidOperationException("此任务无法应用桌面单帧分块。请核对 UE 设置后重新提交。");
        if (cudaStereo && (effective.stereo_cuda == null || !effective.stereo_cuda.enabled))
            throw new InvalidOperationException(effective.stereo_cuda == null
                ? "请更新 UE 插件后重新提交 CUDA 双目任务。"
                : (effective.stereo_cuda.issue ?? "此任务无法应用 CUDA 双目。"));
        ValidateFrameRange(effective, frameStart, frameEnd);
        // Reverse order needs the job's reverse_render support and an explicit start and end
        // frame.
        if (reverse && (effective.reverse_render == null
                || !effective.reverse_render.enabled
                || !frameStart.HasValue
                || !frameEnd.HasValue))
            throw new InvalidOperationException(
                "倒序渲染需要受支持的 MRQ 图像序列及明确的起始帧和结束帧。");
    }

    // A JSON sidecar is attacker-controlled input that crosses process/file
    // boundaries.  It may fill the desktop controls, but it never becomes a
    // trusted receipt.  confirm() validates every value again at submission.
    internal McpSuggestion ReadMcpSuggestion() {
        // Any unreadable or rejected sidecar gives null, so callers get no suggestion rather than
        // an error.
        try {
            using (var stream = new FileStream(System.IO.Path.Combine(Folder, McpSuggestionFile),
                    FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) {
                long length = stream.Length;
                // Files shorter than 2 bytes or longer than 4096 bytes are ignored.
                if (length < 2 || length > 4096)
                    return null;
                var contents = new byte[(int)length];
                for (int offset = 0; offset < contents.Length;) {
                    int read = stream.Read(contents, offset, contents.Length - offset);
                    // A zero read before the buffer is full means the file shrank, and a further
                    // byte after it is full means it grew; either case gives null.
                    if (read == 0)
                        return null;
                    offset += read;
                }
                if (stream.ReadByte() >= 0)
                    return null;
                var sidecar = JobFiles.Parse<McpSuggestion>(
                    Encoding.UTF8.GetString(contents).TrimStart('\uFEFF'));
                // The suggestion must name this job and the hash of the manifest as loaded.
                // cuda_mode and render_order accept only their listed words or null.
                if (sidecar == null || sidecar.job_id != Job.job_id
                        || !string.Equals(sidecar.job_sha256, Sha256,
                        StringComparison.OrdinalIgnoreCase)) return null;
                if (sidecar.cuda_mode != null && sidecar.cuda_mode != "off"
                        && sidecar.cuda_mode != "stereo" && sidecar.cuda_mode != "mono")
                    return null;
                if (sidecar.render_order != null && sidecar.render_order != "forward"
                        && sidecar.render_order != "reverse") return null;
                // When cuda_mode is absent, mono is assumed if the job has a standard_issue and a
                // mono plan, because standard mode would fail ValidateOptions for such a job.
                bool cudaMono = sidecar.cuda_mode == "mono"
                    || (sidecar.cuda_mode == null && !string.IsNullOrEmpty(Job.standard_issue)
                        && Job.cuda_mono != null && Job.cuda_mono.plan != null);
                // The suggestion goes through the same checks as a submission, and a missing
                // frame_tiles counts as 0.
                ValidateOptions(sidecar.frame_tiles ?? 0,
                    sidecar.cuda_mode == "stereo", cudaMono,
                    sidecar.frame_start, sidecar.frame_end,
                    sidecar.render_order == "reverse");
                return sidecar;
            }
        } catch (IOException) {
            return null;
        } catch (InvalidDataException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        } catch (ArgumentException) {
            return null;
        } catch (InvalidOperationException) {
            return null;
        } catch (FormatException) {
            return null;
        } catch (OverflowException) {
            return null;
        }
    }

    public void Confirm(int frameTiles, bool cudaStereo = false, bool cudaMono = false,
            int? frameStart = null, int? frameEnd = null, bool reverse = false) {
        // Options are checked first, then the job state, the editor and the manifest bytes. The
        // approval file is written only after all of these pass.
        ValidateOptions(frameTiles, cudaStereo, cudaMono, frameStart, frameEnd, reverse);
        var receipt = JobFiles.FindJobReceipt(Folder, "status.json", Job.job_id);
        string approvalPath = System.IO.Path.Combine(Folder, Approval);
        // The status receipt must still show the waiting phase. An existing approval,
        // cancel.request or update-stop.request file means the job has already moved on.
        if (!Job.review_required || receipt == null || receipt.phase != Waiting
                || File.Exists(approvalPath)
                || File.Exists(System.IO.Path.Combine(Folder, "cancel.request"))
                || File.Exists(System.IO.Path.Combine(Folder, "update-stop.request")))
            throw new InvalidOperationException("这项任务已确认、取消或状态已变化。请刷新后查看。");
        if (!EditorIsAvailable(Job))
            throw new InvalidOperationException("提交任务的 UE 编辑器已退出或已更换。请从 UE 重新提交。");
        // Receipt plus process creation-time closes PID reuse.  The SHA-256
        // then fences the exact manifest the UI displayed, including any
        // update exception, against a replacement at the same path.
        if (!string.Equals(JobFiles.Sha256(File.ReadAllBytes(Path)),
                Sha256, StringComparison.Ordinal))
            throw new InvalidDataException("任务清单已变化。请重新选择任务并核对参数。");
        // The receipt stores the chosen options with the job id and hash that ValidateReceipt
        // checks later.
        JobFiles.Write(approvalPath, new Receipt {
            job_id = Job.job_id, job_sha256 = Sha256, frame_tiles = frameTiles,
            cuda_stereo = cudaStereo, cuda_mono = cudaMono,
            frame_start = frameStart, frame_end = frameEnd,
            render_reverse = reverse
        }, true);
    }

    /// <summary>
    /// Reads the named receipt from the job folder and validates it; a missing or mismatched
    /// receipt throws.
    /// </summary>
    public Receipt RequireReceipt(string filename) {
        return ValidateReceipt(JobFiles.Find<Receipt>(System.IO.Path.Combine(Folder, filename)), filename);
    }

    Receipt ValidateReceipt(Receipt receipt, string filename) {
        // Jobs that are not marked for review or lack an editor creation time are refused before
        // any receipt is examined.
        if (!Job.review_required || Job.editor_creation_time < 1)
            throw new InvalidOperationException("当前安装要求在桌面程序确认后渲染。请更新 UE 插件并重新提交。");
        if (receipt == null || receipt.job_id != Job.job_id
                || !string.Equals(receipt.job_sha256, Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(filename == Approval
                ? "等待在 Selvefen 360 Render 中点击「没问题，开始渲染」。"
                : "未收到原 UE 编辑器的有效交接回执。请重新提交任务。");
        // The options are checked again against the current job, so a receipt whose choices no
        // longer apply is refused.
        ValidateOptions(receipt.frame_tiles, receipt.cuda_stereo, receipt.cuda_mono,
            receipt.frame_start, receipt.frame_end, receipt.render_reverse);
        return receipt;
    }

    /// <summary>
    /// Returns the mono variant only when the job has a mono plan and confirm.json asks for mono
    /// and passes ValidateReceipt, which throws on a mismatch. In every other case the job is
    /// returned as loaded.
    /// </summary>
    public RenderJob ReadAppliedJob() {
        if (Job.cuda_mono == null || Job.cuda_mono.plan == null)
            return Job;
        var receipt = JobFiles.Find<Receipt>(System.IO.Path.Combine(Folder, Approval));
        if (receipt == null || !receipt.cuda_mono)
            return Job;
        ValidateReceipt(receipt, Approval);
        return Job.WithCudaMono();
    }
}
