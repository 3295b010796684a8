using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// What the monitor window tells about a job that failed, stopped early or was cancelled: the
/// stage it stopped in, what was kept, where to look and what to do next. Inspect reads the job
/// folder once; the window keeps the result until the status changes.
/// </summary>
sealed class RenderFailure
{
    public string Summary, Explanation, Preserved, ProblemPath, NextStep, OutputNote, Stage, Evidence, LogName;
    public bool CanRetryMp4, CanRetryHandoff, HasPartialPanorama;

    /// <summary>
    /// Log lines that carry an error, in the wording of UE, Python, the post tools and the
    /// controller.
    /// </summary>
    static readonly Regex ErrorLine = new Regex(
        @"error|exception|fatal|traceback|failed|crash|错误|失败|异常|崩溃", RegexOptions.IgnoreCase);
    /// <summary>
    /// The same full-disk wording the controller looks for before it gives up on a resume.
    /// </summary>
    static readonly Regex FullDisk = new Regex(
        @"no space left on device|not enough space on (the )?disk|WinError 112\b|ERROR_DISK_FULL|磁盘空间不足", RegexOptions.IgnoreCase);

    public static RenderFailure Inspect(string folder, Receipt state, RenderItem entry, Receipt progress)
    {
        var failure = new RenderFailure();
        var phase = state == null ? null : state.phase;
        // A job stopped for an update keeps its update-stop marker; an ordinary cancel does not.
        var updateStop = File.Exists(Path.Combine(folder, JobFiles.UpgradeStop));
        // The stage the controller recorded decides the texts. images_ready always stopped in the
        // MP4 step, and a cancel records no stage.
        var stage = phase == "images_ready" ? "encoding_mp4" : phase == "cancelled" ? "cancelled"
            : state == null ? null : state.failure_stage;
        string issue;
        var result = state == null ? null
            : JobFiles.FindWorkerReceipt(folder, "result.json", state.job_id, "result", out issue);
        var native = result != null && result.native_stitch != null ? result.native_stitch
            : progress == null ? null : progress.native_stitch;
        failure.Stage = StageLabel(stage);
        failure.LogName = StageLog(stage);
        failure.CanRetryMp4 = JobFiles.CanRetryVideo(state);
        failure.CanRetryHandoff = JobFiles.PreviousHandoffExit(state) != null;
        failure.HasPartialPanorama = phase == "partial" || (native != null && native.completed > 0);
        if (stage == "stitching" || stage == "repair_stitching")
            failure.ProblemPath = native == null ? null : native.path;
        failure.Summary = Summarize(phase, stage, updateStop);
        failure.Explanation = Explain(phase, stage, updateStop);
        failure.Preserved = DescribePreserved(phase, native, result ?? progress);
        failure.NextStep = Advise(failure, stage);

        var log = ReadTail(Path.Combine(folder, failure.LogName));
        var evidence = new List<string>();
        if (result != null && !result.success && !string.IsNullOrWhiteSpace(result.message))
            evidence.Add(result.message.Trim());
        var lines = log.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Trim().Length > 0).ToArray();
        var errors = lines.Where(line => ErrorLine.IsMatch(line)).ToArray();
        // The last error lines are the evidence. A log with none gives its last lines instead, so
        // the panel still shows where it stopped.
        evidence.AddRange(errors.Length > 0 ? errors.Skip(Math.Max(0, errors.Length - 16)) : lines.Skip(Math.Max(0, lines.Length - 8)));
        failure.Evidence = string.Join(Environment.NewLine, evidence);

        var notes = new List<string>();
        if (entry != null && string.IsNullOrWhiteSpace(entry.output_root))
            notes.Add("任务没有记录输出目录。");
        else if (entry != null && Path.IsPathRooted(entry.output_root) && !Directory.Exists(entry.output_root))
            notes.Add("输出目录尚未创建：" + entry.output_root);
        if (FullDisk.IsMatch(log + "\n" + (state == null ? "" : state.message)))
            notes.Add("日志显示磁盘空间不足。请释放输出磁盘的空间。");
        failure.OutputNote = string.Join(Environment.NewLine, notes);
        return failure;
    }

    /// <summary>
    /// One line about the automatic resumes of this job and the checkpoint they used, or an empty
    /// string when there were none.
    /// </summary>
    public static string DescribeResume(Receipt state, Receipt progress)
    {
        if (state == null) return "";
        var parts = new List<string>();
        if (state.resume_attempt > 0)
            parts.Add(StageLabel(state.resume_stage ?? "rendering") + "已自动恢复 " + state.resume_attempt + " 次"
                + (state.resume_limit > 0 ? "（上限 " + state.resume_limit + " 次）" : ""));
        if (!string.IsNullOrWhiteSpace(state.resume_note)) parts.Add(state.resume_note.Trim());
        var checkpoint = DescribeCheckpoint(progress, false);
        if (checkpoint.Length > 0) parts.Add(checkpoint);
        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// The checkpoint the worker resumed from, as it reported it. While a resume runs the text
    /// says where it continues; afterwards, where the last resume started.
    /// </summary>
    public static string DescribeCheckpoint(Receipt progress, bool active)
    {
        if (progress == null) return "";
        var parts = new List<string>();
        if (progress.resume_from_frame.HasValue)
            parts.Add((active ? "从第 " : "上次从第 ") + progress.resume_from_frame.Value + " 帧继续");
        if (progress.reused_slices > 0) parts.Add("复用已验收切片 " + progress.reused_slices + " 张");
        if (progress.reused_frames > 0) parts.Add("复用已有成品 " + progress.reused_frames + " 帧");
        return string.Join(" · ", parts);
    }

    static string StageLabel(string stage)
    {
        switch (stage)
        {
            case "preflight": return "启动检查";
            case "post_preflight": return "后处理预检";
            case "handoff": return "UE 交接";
            case "gpu": return "显存检查";
            case "rendering": return "UE 离屏渲染";
            case "repairing": return "补渲染";
            case "stitching":
            case "repair_stitching": return "全景拼接";
            case "verifying": return "成品验收";
            case "postprocessing": return "图像后处理";
            case "encoding_mp4": return "MP4 合成";
            default: return "任务";
        }
    }

    static string StageLog(string stage)
    {
        switch (stage)
        {
            case "rendering":
            case "repairing":
            case "stitching":
            case "repair_stitching": return "render.log";
            case "post_preflight": return "post-preflight.log";
            case "postprocessing": return "post.log";
            case "encoding_mp4": return "video-export.log";
            default: return "controller.log";
        }
    }

    static string Summarize(string phase, string stage, bool updateStop)
    {
        if (phase == "cancelled") return updateStop ? "因安装更新已停止" : "已取消";
        if (phase == "images_ready") return "成品图像已完成，MP4 未合成";
        if (phase == "partial") return "部分全景已保存，渲染未完成";
        if (phase == "interrupted") return "渲染已中断";
        switch (stage)
        {
            case "preflight": return "启动前检查未通过";
            case "post_preflight": return "后处理预检未通过";
            case "handoff": return "原 UE 编辑器交接未完成";
            case "gpu": return "显存检查未通过";
            case "rendering": return "UE 离屏渲染未完成";
            case "repairing": return "补渲染未完成";
            case "stitching":
            case "repair_stitching": return "全景拼接未完成";
            case "verifying": return "成品未通过验收";
            case "postprocessing": return "图像后处理失败";
            case "encoding_mp4": return "MP4 合成失败";
            default: return "任务失败";
        }
    }

    static string Explain(string phase, string stage, bool updateStop)
    {
        if (phase == "cancelled")
            return updateStop ? "安装更新前停止了这项任务。已写出的文件保留在输出目录。"
                : "任务按取消请求停止。已写出的文件保留在输出目录。";
        if (phase == "interrupted") return "控制器和 UE 后台进程都已退出，任务没有写出最终状态。";
        switch (stage)
        {
            case "preflight": return "控制器在交接前核对任务、UE 程序和输出位置时停止，原 UE 编辑器未受影响。";
            case "post_preflight": return "后处理在检查输出配置、CUDA 和编码工具时未通过。";
            case "handoff": return "控制器在等待原 UE 编辑器退出并核对交接回执时出错。";
            case "gpu": return "控制器在启动离屏渲染前没有得到所需的空闲显存。";
            case "rendering": return "UE 离屏进程在写出成功回执前退出或报告失败。";
            case "repairing": return "UE 在推进到缺失位置并采集视图时停止。";
            case "stitching":
            case "repair_stitching": return "UE 在把切片拼接成全景时停止。已拼好的全景保留在输出目录。";
            case "verifying": return "UE 已退出，但队列完成数或输出文件数与任务不符。";
            case "postprocessing": return "成品图像的后处理进程出错。";
            case "encoding_mp4": return "成品图像已经验收，只有 MP4 合成出错。";
            default: return "";
        }
    }

    static string DescribePreserved(string phase, NativeStitchReceipt native, Receipt written)
    {
        if (phase == "images_ready") return "全部成品图像已验收并保留在输出目录。";
        if (native != null && native.completed > 0)
            return "已拼好的全景 " + native.completed + (native.expected.HasValue ? " / " + native.expected.Value : "")
                + " 张保留在输出目录。";
        if (written != null && written.files_written > 0)
            return "已写出的 " + written.files_written + " 个文件保留在输出目录。";
        return "";
    }

    static string Advise(RenderFailure failure, string stage)
    {
        if (stage == "cancelled") return "需要时在 UE 中重新提交任务。";
        if (failure.CanRetryMp4) return "点击「重试合成 MP4」，从已验收的图像重新合成。";
        if (failure.CanRetryHandoff) return "保存并关闭 UE 工程后，点击「继续已交接任务」。";
        switch (stage)
        {
            case "stitching":
            case "repair_stitching":
                return string.IsNullOrEmpty(failure.ProblemPath) ? "查看 UE 渲染日志，处理后在 UE 中重新提交任务。"
                    : "点击「渲染缺失的帧」补齐缺失的全景。";
            case "gpu": return "关闭占用显存的程序后，在 UE 中重新提交任务。";
            case "post_preflight":
            case "postprocessing": return "按后处理日志修正输出配置或补齐组件后，在 UE 中重新提交任务。";
            case "encoding_mp4": return "查看 MP4 合成日志，处理后在 UE 中重新提交任务。";
            case "verifying": return "打开输出文件夹核对已写出的文件，再在 UE 中重新提交任务。";
            case "rendering":
            case "repairing": return "查看 UE 渲染日志找出原因，处理后在 UE 中重新提交任务。";
            default: return "按失败原因处理后，在 UE 中重新提交任务。";
        }
    }

    static string ReadTail(string path)
    {
        // A log that is missing or held by another process leaves the evidence empty; the details
        // still name the log file.
        try { return JobFiles.Tail(path, 65536); }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }
}
