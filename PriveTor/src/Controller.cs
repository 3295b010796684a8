/*
 * Runs one background render job from its job folder. It validates the confirmed job and its
 * manifests, waits for the interactive editor to hand over and exit, and checks GPU memory. It
 * then runs the offscreen editor worker, followed by optional post-processing and MP4 encoding,
 * and can reopen the editor afterwards. Coordination with other processes goes through files in
 * the job folder: polled request files (cancel, upgrade stop), receipts read with a job-ID check,
 * and status.json plus controller.log rewritten as phases change. The public entry points hold a
 * per-project mutex, and crash recovery relaunches child processes with backoff computed from
 * checkpoint or log positions, archiving each attempt's logs.
 */
using Selvefen;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

sealed class Controller
{
    /// <summary>
    /// launcher is the PriveTor executable in the install root, started only to show the completion
    /// window; postPython and postScript point into the install root's Post folder and are checked
    /// with RequireFile only when a post config is set.
    /// </summary>
    readonly string jobPath, folder, launcher, postPython, postScript;
    /// <summary>
    /// Not readonly: Run and RecoverInterrupted swap in the CUDA mono variant of the reviewed job,
    /// and RetryVideo replaces it with the applied job.
    /// </summary>
    RenderJob job;
    readonly RenderReview review;
    /// <summary>
    /// This controller's process ID, written into status.json and ready.json so a later recovery or
    /// handoff retry can tell whether the original controller is still alive.
    /// </summary>
    readonly int pid;
    /// <summary>
    /// Set only while RunChild has a child open, so status.json names a worker PID only during a
    /// live child run.
    /// </summary>
    int? workerPid;
    /// <summary>
    /// resumeEnabled comes from the crash-recovery preference once per run; resuming is true only
    /// inside ContinueChild, so status reports made during a relaunch carry the flag.
    /// </summary>
    bool reopened, resumeEnabled, resuming;
    int resumeAttempt, resumeLimit;
    string resumeStage, resumeNote;
    string workerExitNote;
    uint? handoffExitCode;
    /// <summary>
    /// Label of the step currently in progress. Report publishes it only for issue phases, and the
    /// catch blocks check for "encoding_mp4" so that a failed or cancelled MP4 step still reports
    /// the images as ready.
    /// </summary>
    string failureStage = "preflight";

    public Controller(string jobPath, string installRoot)
    {
        // jobPath is taken from the review rather than the argument, so every later path check and
        // hash uses the review's resolved path.
        review = new RenderReview(jobPath); this.jobPath = review.Path; job = review.Job;
        folder = review.Folder; launcher = Path.Combine(installRoot, "PriveTor.exe");
        string post = Path.Combine(installRoot, "Post");
        postPython = Path.Combine(post, "python", "python.exe"); postScript = Path.Combine(post, "selvefen_post.py");
        // The Process handle is disposed right away; only its ID is kept.
        using (var cur = Process.GetCurrentProcess()) pid = cur.Id;
    }

    string Here(string name) { return Path.Combine(folder, name); }
    bool StoppingForUpgrade => File.Exists(Here("update-stop.request"));
    /// <summary>
    /// Cancelled includes the upgrade stop, so every loop that polls it stops for either request.
    /// </summary>
    bool Cancelled => StoppingForUpgrade || File.Exists(Here("cancel.request"));
    /// <summary>
    /// The upgrade stop is tested first, so its message wins when both request files exist. With a
    /// plain cancel, an existing handoff-error.json receipt turns the stop into an
    /// InvalidOperationException carrying that receipt's message. The callers' catch blocks then
    /// report a failure instead of a cancellation.
    /// </summary>
    void CheckCancelled()
    {
        if (StoppingForUpgrade) throw new OperationCanceledException("任务因安装更新已停止。已写出的文件可在输出目录查看。");
        if (Cancelled)
        {
            var receipt = ReadReceipt("handoff-error.json");
            if (receipt != null) throw new InvalidOperationException(receipt.message);
            throw new OperationCanceledException("已取消后台渲染任务。");
        }
    }
    void Log(string message)
    {
        string line = "[" + JobFiles.Utc() + "] " + message;
        // Appends UTF-8 without a byte-order mark, one timestamped line per message, and echoes
        // the same line to the console.
        File.AppendAllText(Here("controller.log"), line + Environment.NewLine, new UTF8Encoding(false));
        Console.WriteLine(line);
    }
    void Report(string phase, string message)
    {
        // Rewrites status.json in full on every call. failure_stage is filled only when
        // JobFiles.HasIssue accepts the phase, so normal phases publish null there.
        JobFiles.Write(Here("status.json"), new
            {
                job_id = job.job_id, phase, message, updated_utc = JobFiles.Utc(), controller_pid = pid,
                worker_pid = workerPid, editor_reopened = reopened,
                failure_stage = JobFiles.HasIssue(phase) ? failureStage : null,
                resume_note = resumeNote, resuming,
                resume_stage = resumeStage, resume_attempt = resumeAttempt, resume_limit = resumeLimit,
                handoff_exit_code = handoffExitCode
            }, false);
        Log(phase + " | " + message);
    }
    Receipt ReadReceipt(string file)
    {
        // A missing receipt comes back as null. A receipt from another job throws instead, so a
        // stale file left by a different job cannot be read as this job's answer.
        var receipt = JobFiles.Find<Receipt>(Here(file));
        if (receipt != null && receipt.job_id != job.job_id) throw new InvalidDataException("Wrong job ID in " + file);
        return receipt;
    }
    static string RequireFile(string path)
    {
        // Accepts only a rooted path to an existing file and returns its full form. Callers store
        // that form, so later string comparisons work on normalized paths.
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || !File.Exists(path)) throw new FileNotFoundException("Expected an existing file at an absolute path: " + path);
        return Path.GetFullPath(path);
    }
    void CheckManifest(string filename, string path, string digest)
    {
        // The manifest must be the named file inside this job folder, compared case-insensitively,
        // and its SHA-256 must equal the digest recorded in the job. A copy elsewhere with the
        // right hash is still rejected.
        if (!string.Equals(RequireFile(path), Here(filename), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(JobFiles.Sha256(File.ReadAllBytes(path)), digest, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("MRQ manifest path or SHA-256 mismatch: " + filename);
    }
    static void CheckMap(string map)
    {
        // A map must start with "/" followed by a letter, digit or underscore, and may then use
        // letters, digits, "_", ".", "-" and "/". For example "/Game/Maps/Main" passes, while
        // "Game/Maps" and "/Game/../Other" are rejected. A null map becomes "" and fails the
        // pattern before Contains is reached.
        if (!Regex.IsMatch(map ?? "", @"^/[\p{L}\p{N}_][\p{L}\p{N}_.\-/]*$") || map.Contains(".."))
            throw new ArgumentException("Invalid Unreal map path: " + map);
    }
    void ValidateEditor()
    {
        // Both paths are replaced with their full forms, which the worker-executable comparison in
        // Validate relies on.
        job.project = RequireFile(job.project); job.editor_exe = RequireFile(job.editor_exe);
        if (!string.Equals(Path.GetExtension(job.project), ".uproject", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(job.editor_exe), "UnrealEditor.exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("无效的 UE 工程或编辑器路径。");
        if (!string.IsNullOrEmpty(job.reopen_map)) CheckMap(job.reopen_map);
        // The restore manifest is checked only when the editor is to be reopened, because only
        // then is it used.
        if (job.reopen_editor) CheckManifest("restore.utxt", job.restore_manifest, job.restore_manifest_sha256);
    }
    void Validate(bool cudaMono, bool handedOff = false, bool interrupted = false)
    {
        ValidateEditor();
        // The worker must be UnrealEditor-Cmd.exe in the same folder as the validated editor
        // executable; the check below compares the full paths.
        job.worker_exe = RequireFile(job.worker_exe);
        // GPU index must lie in 0..255, the free-VRAM threshold cannot be negative, the queue must
        // hold at least one job, and the editor PID must be positive.
        if (job.editor_pid < 1 || job.gpu_index < 0 || job.gpu_index > 255 || job.min_free_vram_mib < 0 || job.jobs == null || job.jobs.Length == 0 ||
            !string.Equals(job.worker_exe, Path.Combine(Path.GetDirectoryName(job.editor_exe), "UnrealEditor-Cmd.exe"), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid queue, project, editor executables or GPU settings.");
        // CUDA mono runs are checked against their own queue manifest; every other run uses
        // queue.utxt.
        CheckMap(job.map); CheckManifest(cudaMono ? "queue_cuda_mono.utxt" : "queue.utxt", job.manifest, job.manifest_sha256);
        if (!string.IsNullOrEmpty(job.post_config)) { RequireFile(job.post_config); RequireFile(postPython); RequireFile(postScript); }
        // A fresh run rejects any earlier handoff or output receipt. A handoff retry expects
        // ready.json and handoff.json from the first handoff, but rejects any trace of rendering.
        // An interrupted recovery expects logs, progress and the checkpoint from the crashed
        // worker, so it rejects only a result receipt.
        var names = interrupted ? new[] { "result.json" }
            : handedOff ? new[] { "result.json", "worker_progress.json", "render.log", "worker-console.log", "resume-worker.json" }
            : new[] { "ready.json", "handoff.json", "result.json", "worker_progress.json" };
        foreach (var name in names)
            if (File.Exists(Here(name))) throw new InvalidOperationException("Stale " + name + "; submit a new job.");
    }
    void RequireMatchingHandoff(RenderReview.Receipt approval)
    {
        // An error receipt from the editor is checked first, so its message is reported instead of
        // a less specific mismatch.
        var error = ReadReceipt("handoff-error.json");
        if (error != null) throw new InvalidOperationException(error.message);
        var handoff = review.RequireReceipt("handoff.json");
        // Each rendering option recorded at handoff must equal the confirmed one. For example, a
        // changed frame_end or tile choice after confirmation stops the job here.
        if (handoff.frame_tiles != approval.frame_tiles || handoff.cuda_stereo != approval.cuda_stereo || handoff.cuda_mono != approval.cuda_mono
            || handoff.render_reverse != approval.render_reverse || handoff.frame_start != approval.frame_start || handoff.frame_end != approval.frame_end)
            throw new InvalidDataException("确认与交接的渲染选项不一致。请重新提交任务。");
    }
    uint PrepareHandoffRetry(RenderReview.Receipt approval)
    {
        // Retrying a handoff is allowed only for a job whose previous status records a handoff
        // exit code, that has claimed its run, and that has not been retried before.
        Receipt status = ReadReceipt("status.json");
        uint? previousExit = JobFiles.PreviousHandoffExit(status);
        if (previousExit == null || !File.Exists(Here("run.claim")) || File.Exists(Here("handoff-retry.claim")))
            throw new InvalidOperationException("仅可重试已确认交接、且尚未启动后台渲染的失败任务。");
        Receipt ready = ReadReceipt("ready.json");
        // ready.json must come from the same controller that wrote the status, proving the failed
        // handoff belongs to this job's original run.
        if (ready == null || ready.controller_pid != status.controller_pid || ready.controller_pid < 1)
            throw new InvalidDataException("原控制器的接管回执无效。请从 UE 重新提交。");
        CheckCancelled();
        Validate(approval.cuda_mono, true, false); RequireMatchingHandoff(approval);
        // The job file must still hash to the reviewed value, and no outputs-*.json may exist,
        // since either change would mean rendering already started or the job was edited.
        if (!string.Equals(JobFiles.Sha256(File.ReadAllBytes(jobPath)), review.Sha256, StringComparison.OrdinalIgnoreCase)
            || Directory.GetFiles(folder, "outputs-*.json").Length > 0)
            throw new InvalidDataException("任务状态或输出记录已改变。请从 UE 重新提交。");
        // The retry renders the project offscreen, so the project must not be open in an editor
        // running the plugin.
        if (ProjectStatus.PluginInUse(job.project, null) != null) throw new InvalidOperationException("请保存并关闭当前 UE 工程，再继续已交接的任务。");
        foreach (RenderItem item in job.jobs)
        {
            string root = item.output_root;
            // A non-empty output directory, or a file at that path, means rendering may already
            // have written something, which this retry cannot account for.
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root) || File.Exists(root) || DirectoryHasEntries(root))
                throw new InvalidOperationException("无法确认原输出目录为空。请使用新的输出目录提交任务：" + root);
        }
        CheckCancelled();
        // CreateNew fails if the claim already exists, so a second retry running concurrently, or
        // a later one, cannot get past this point.
        using (File.Open(Here("handoff-retry.claim"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        // The pre-retry status is kept for evidence; overwrite is off, so an existing copy throws
        // instead of being replaced.
        File.Copy(Here("status.json"), Here("status-before-handoff-retry.json"), false);
        return previousExit.Value;
    }
    static bool DirectoryHasEntries(string path)
    {
        // A missing directory counts as empty; otherwise only the first entry is read, which
        // avoids listing large folders.
        if (!Directory.Exists(path)) return false;
        using (var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator()) return entries.MoveNext();
    }
    GpuSample SampleGpu()
    {
        // Without a system folder (Mono) the bare name is started, which looks it up on PATH.
        string nvidiaSmi = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");
        // With a system folder present but no nvidia-smi.exe in it, no sample is taken and the
        // caller sees null.
        if (Environment.SystemDirectory.Length > 0 && !File.Exists(nvidiaSmi)) return null;
        try
        {
            // Queries one GPU by index and asks for two bare numbers in MiB, used then free.
            using (var p = Process.Start(new ProcessStartInfo { FileName = nvidiaSmi, Arguments = "-i " + job.gpu_index + " --query-gpu=memory.used,memory.free --format=csv,noheader,nounits",
                CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Four seconds is the limit; a hung query is killed and treated as no sample.
                if (!p.WaitForExit(4000)) { if (!p.HasExited) p.Kill(); return null; }
                // The output must be exactly one pair; for example "1234, 22000" gives used 1234
                // and free 22000. Any other text, or a nonzero exit, yields null.
                var m = Regex.Match(p.StandardOutput.ReadToEnd().Trim(), @"^(\d+)\s*,\s*(\d+)$");
                if (p.ExitCode != 0 || !m.Success) return null;
                return new GpuSample { used_mib = int.Parse(m.Groups[1].Value), free_mib = int.Parse(m.Groups[2].Value), index = job.gpu_index, utc = JobFiles.Utc() };
            }
        }
        catch (Win32Exception) { return null; }
    }
    void WaitForGpu(GpuSample before)
    {
        // Polls every 2 s and gives up once 120 s have passed. With a threshold of 0 the loop ends
        // after one sample, so gpu.json still records both readings.
        var sw = Stopwatch.StartNew(); GpuSample after;
        while (true)
        {
            CheckCancelled(); after = SampleGpu();
            // A null sample never satisfies a positive threshold, so a GPU that cannot be queried
            // runs into the timeout.
            if (job.min_free_vram_mib == 0 || (after != null && after.free_mib >= job.min_free_vram_mib)) break;
            if (sw.Elapsed.TotalSeconds >= 120) throw new TimeoutException("GPU free memory did not reach " + job.min_free_vram_mib + " MiB.");
            Thread.Sleep(2000);
        }
        JobFiles.Write(Here("gpu.json"), new { before, after, required_free_mib = job.min_free_vram_mib }, false);
        if (after != null) Log("GPU " + job.gpu_index + ": " + after.used_mib + " MiB used, " + after.free_mib + " MiB free.");
    }
    string PostArguments(string action)
    {
        return "-B " + Win.Quote(postScript) + " " + action + " " + Win.Quote(job.post_config);
    }
    void PreflightPost()
    {
        // The preflight runs the post script with the same config before the editor hands over, so
        // a bad post setup fails early.
        failureStage = "post_preflight"; string log = Here("post-preflight.log");
        using (var p = new Child(postPython, PostArguments("preflight"), Path.GetDirectoryName(job.project), "", log))
        {
            var sw = Stopwatch.StartNew();
            // Polls every 250 ms, honouring cancellation, and throws once more than 45 s have
            // elapsed; a nonzero exit fails with the log text as message.
            while (!p.Wait(250))
            {
                CheckCancelled();
                if (sw.Elapsed.TotalSeconds > 45) throw new TimeoutException("Post preflight timed out. See " + log);
            }
            if (p.ExitCode != 0) throw new InvalidOperationException("Post preflight failed: " + JobFiles.ReadText(log).Trim());
        }
    }
    uint RunChild(string executable, string arguments, string log, bool isWorker, string phaseOverride = null)
    {
        // Sets the phase used for status and failureStage. Repair, encode and resume callers pass
        // their own phase, while plain calls fall back to "rendering" or "postprocessing".
        string phase = phaseOverride ?? (isWorker ? "rendering" : "postprocessing");
        failureStage = phase;
        CheckCancelled();
        try
        {
            // The child runs with the project folder as working directory. Only worker children
            // receive the job path.
            using (var p = new Child(executable, arguments, Path.GetDirectoryName(job.project), isWorker ? jobPath : "", Here(log)))
            {
                // workerPid is cleared again when the child finishes, so status reports after it
                // do not point at a finished process.
                workerPid = p.Id;
                Report(phase, phase == "encoding_mp4" ? "成品图像已验收，正在合成 MP4。"
                    : phase == "repairing" ? "UE 将推进到缺失位置并采集所需视图。"
                    : isWorker ? "UE 正在后台采集，可在渲染详情查看当前镜头和进度。" : "采集已验收，正在处理成品图像或视频。");
                Stopwatch watch = Stopwatch.StartNew(), stop = null;
                double? lastProgressTime = null; long lastSize = 0L; string lastProgressKey = "", lastDiagnostic = null; bool hadWorkerProgress = false;
                while (!p.Wait(1000))
                {
                    // The first cancel seen starts a 60 s grace timer. Post and encode children
                    // are stopped at once, while the worker is left running so it can react to the
                    // request itself.
                    if (Cancelled && stop == null)
                    {
                        stop = Stopwatch.StartNew(); Report("cancelling", "Cancellation requested.");
                        if (!isWorker) p.Stop();
                    }
                    // After 60 s of grace the child is stopped, given up to 10 s to exit, and the
                    // wait loop ends.
                    if (stop != null && stop.Elapsed.TotalSeconds > 60)
                    {
                        p.Stop(); p.Wait(10000); break;
                    }
                    if (isWorker)
                    {
                        string workerDiagnostic;
                        // Missing or unreadable worker progress is logged only when the diagnostic
                        // text changes, to avoid repeating the same line every second.
                        Receipt record = JobFiles.FindWorkerProgress(folder, job.job_id, out workerDiagnostic);
                        if (workerDiagnostic != null && workerDiagnostic != lastDiagnostic) Log("Worker progress temporarily unavailable. Rendering continues. " + workerDiagnostic);
                        lastDiagnostic = workerDiagnostic;
                        if (record != null)
                        {
                            hadWorkerProgress = true;
                            // A new progress timestamp counts as a heartbeat and resets the
                            // 30-minute inactivity timer.
                            if (record.time_utc != lastProgressTime) { watch.Restart(); lastProgressTime = record.time_utc; }
                            // During a repair, the worker's switch to stitching is published once
                            // as its own phase and failure stage.
                            if (phase == "repairing" && record.phase == "repair_stitching" && stop == null)
                            {
                                phase = failureStage = "repair_stitching";
                                Report(phase, "正在复用旧成品并拼接所需全景。");
                            }
                            // Progress lines are logged only when phase or counts change. For
                            // example "rendering: jobs 1/3, files 120" is logged once until a
                            // count moves.
                            string progressKey = record.phase + ": jobs " + record.jobs_completed + "/" + record.jobs_total + ", files " + record.files_written;
                            if (progressKey != lastProgressKey && stop == null) Log(progressKey); lastProgressKey = progressKey;
                        }
                        // render.log growth serves as a heartbeat until the first progress record
                        // appears. With crash recovery on, it keeps serving while rendering, so a
                        // stall in progress records alone does not end the run.
                        if (!hadWorkerProgress || (resumeEnabled && phase == "rendering"))
                        {
                            FileInfo info = new FileInfo(Here("render.log"));
                            long size = info.Exists ? info.Length : 0L;
                            if (size != lastSize)
                            {
                                watch.Restart();
                                // Before any progress record, a plugin initialization failure in
                                // the log tail ends the run at once instead of waiting for the
                                // timeout.
                                if (!hadWorkerProgress && FailureLogTail("render.log").Contains("[Selvefen] 插件初始化失败"))
                                    throw new InvalidOperationException("UE 离屏进程初始化 Selvefen 插件失败。请查看 render.log。");
                            }
                            lastSize = size;
                        }
                        // Thirty minutes without new progress or log growth throws
                        // TimeoutException. RunRenderAttempt catches it, so with recovery on it
                        // can lead to a restart.
                        if (watch.Elapsed.TotalMinutes > 30) throw new TimeoutException("UE 后台 30 分钟没有日志和进度心跳。请查看 render.log。");
                    }
                }
                // A cancel that arrived while the child ran throws here, so a cancelled child's
                // exit code is never returned.
                CheckCancelled(); return p.ExitCode;
            }
        }
        finally { workerPid = null; }
    }
    static void CheckExit(uint code, string log)
    {
        // A nonzero exit is reported with its label and the log to read.
        if (code != 0) throw new InvalidOperationException("后台进程退出（代码 " + ExitLabel(code) + "）。请查看 " + log + "。");
    }
    static string ExitLabel(uint code)
    {
        // Values from 0xC0000000 up are shown as eight hex digits, for example 3221225477 becomes
        // "0xC0000005". Smaller codes such as 1 stay decimal.
        if (code >= 0xC0000000) return "0x" + code.ToString("X8", CultureInfo.InvariantCulture);
        return code.ToString(CultureInfo.InvariantCulture);
    }
    static bool InterruptedExit(uint code)
    {
        // True for every exit code except the two listed, 0 included. RunConfirmed turns an editor
        // exit with one of those two codes into a cancellation, and recovery paths refuse to
        // restart after them.
        return code != 1223 && code != 0xC000013Au;
    }
    string FailureLogTail(string name)
    {
        // A log that cannot be read yields an empty tail after a logged note, so the pattern
        // checks that use it simply find no match.
        try { return JobFiles.Tail(Here(name), 98304); }
        catch (IOException unreadable) { Log("暂时无法读取 " + name + "：" + unreadable.Message); }
        catch (UnauthorizedAccessException unreadable) { Log("暂时无法读取 " + name + "：" + unreadable.Message); }
        return "";
    }
    bool TryReadWorkerCheckpoint(out RenderCheckpoint record)
    {
        record = null;
        try
        {
            string file = Here("resume-worker.json");
            // No checkpoint file is a valid state: the method reports success with a null record,
            // and callers then restart instead of resuming.
            if (!File.Exists(file)) return true;
            // A checkpoint that is a reparse point is rejected without being read.
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) return false;
            record = JobFiles.Read<RenderCheckpoint>(file);
            // The checkpoint must belong to this job and to the same queue manifest hash;
            // otherwise recovery is refused.
            return record != null && record.job_id == job.job_id
                && string.Equals(record.manifest_sha256, job.manifest_sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException unreadable) { Log("无法读取渲染断点：" + unreadable.Message); }
        catch (UnauthorizedAccessException unreadable) { Log("无法读取渲染断点：" + unreadable.Message); }
        catch (ArgumentException unreadable) { Log("无法读取渲染断点：" + unreadable.Message); }
        catch (InvalidOperationException unreadable) { Log("无法读取渲染断点：" + unreadable.Message); }
        return false;
    }
    long WorkerCheckpointPosition(RenderCheckpoint record)
    {
        int verifiedPrefix = 0;
        // Completed receipts and actual files define the contiguous prefix.
        for (; verifiedPrefix < job.jobs.Length; verifiedPrefix++)
        {
            // Under recovery protocol 2 or later a job counts as complete only if the checkpoint
            // holds a receipt keyed by its zero-based index. In every protocol it also needs its
            // outputs file with the one-based index, so job 0 pairs with outputs-001.json.
            if (job.recovery_protocol >= 2 && (record == null || record.completed_receipts == null
                || !record.completed_receipts.ContainsKey(verifiedPrefix.ToString(CultureInfo.InvariantCulture)))) break;
            if (!File.Exists(Here("outputs-" + (verifiedPrefix + 1).ToString("000", CultureInfo.InvariantCulture) + ".json"))) break;
        }
        // A checkpoint describes only its current job. Its count is trusted only that far.
        int currentPrefix = record != null && record.verified_job_index == verifiedPrefix
            ? Math.Max(0, record.verified_prefix ?? 0) : 0;
        // Completed jobs fill the high 32 bits and the current job's count the low bits, so one
        // more finished job always outranks any frame count. For example, two jobs done plus 7
        // verified in the third gives (2 << 32) + 7.
        return ((long)verifiedPrefix << 32) + currentPrefix;
    }
    bool WorkerReportedFullDisk()
    {
        // Both worker logs are joined and searched case-insensitively for the listed disk-full
        // messages.
        return Regex.IsMatch(FailureLogTail("render.log") + "\n" + FailureLogTail("worker-console.log"),
            @"no space left on device|not enough space on (the )?disk|WinError 112\b|ERROR_DISK_FULL|磁盘空间不足", RegexOptions.IgnoreCase);
    }
    void ArchiveAttemptLog(string name, int attempt)
    {
        // Keep the previous active log out of the next attempt without losing evidence.
        const string marker = "-before-resume";
        string path = Here(name);
        if (!File.Exists(path)) return;
        // An archived name inserts the marker and a three-digit attempt number, for example
        // render.log on attempt 2 becomes render-before-resume-002.log. RecoverInterrupted later
        // reads these numbers back to restore the attempt count.
        string archived = Here(Path.GetFileNameWithoutExtension(name) + marker + "-" + attempt.ToString("000", CultureInfo.InvariantCulture) + Path.GetExtension(name));
        RetryArchiveOperation(() => File.Move(path, archived));
        // Attempt 1, and every worker_progress.json archive, also get a copy under the unnumbered
        // marker name. Only the progress copy may overwrite an existing one.
        if (attempt == 1 || name == "worker_progress.json")
        {
            string legacy = Here(Path.GetFileNameWithoutExtension(name) + marker + Path.GetExtension(name));
            RetryArchiveOperation(() => File.Copy(archived, legacy, name == "worker_progress.json"));
        }
    }
    void RetryArchiveOperation(Action operation)
    {
        // Up to 50 tries 100 ms apart, about 4.9 s of waiting in total, and only for the two error
        // codes tested. Other IO errors and the last failure propagate, and each try first honours
        // cancellation.
        const int attempts = 50;
        for (int attempt = 0; ; attempt++)
        {
            CheckCancelled();
            try { operation(); return; }
            catch (IOException ex)
            {
                // Current-user UE processes can briefly retain an open file handle.
                int win32 = ex.HResult & 0xFFFF;
                if (attempt >= attempts - 1 || (win32 != 32 && win32 != 33)) throw;
                Thread.Sleep(100);
            }
        }
    }
    void RecordRecovery(string stage, int attempt, int limit, string explanation)
    {
        // These values are published in every later status report, so the user sees the current
        // attempt, its limit (0 meaning unlimited) and the reason.
        resumeStage = stage; resumeAttempt = attempt; resumeLimit = limit; resumeNote = explanation;
        Log(explanation);
    }
    uint ContinueChild(string executable, string arguments, string log, bool isWorker, string stage, int attempt,
        int limit, int delaySeconds, string explanation, params string[] archives)
    {
        CheckCancelled();
        // Logs are archived before the relaunch so the new child starts with fresh files, and the
        // stale worker progress from the old attempt is not read as new heartbeats.
        foreach (string file in archives) ArchiveAttemptLog(file, attempt);
        RecordRecovery(stage, attempt, limit, delaySeconds + " 秒后重试。" + explanation);
        // Only the waiting and relaunch run with this flag set; it is cleared whether the child
        // succeeds or throws.
        resuming = true;
        try
        {
            Report("resuming", resumeNote);
            var sw = Stopwatch.StartNew();
            // The backoff is waited in 200 ms slices, so a cancel is noticed within a fraction of
            // a second instead of after the full delay.
            while (sw.Elapsed.TotalSeconds < delaySeconds)
            {
                CheckCancelled(); Thread.Sleep(200);
            }
            CheckCancelled();
            return RunChild(executable, arguments, log, isWorker, stage);
        }
        finally { resuming = false; }
    }
    static int RecoveryDelay(long position, ref long previous, ref int unchanged)
    {
        // Progress past the previous position resets the backoff; otherwise the step grows, capped
        // at 5. Starting from previous -1 at position 0: delay 3 s. The same position again gives
        // 6, 12, 24, 48 and then 60 s, since 96 is clamped.
        unchanged = position > previous ? 0 : Math.Min(unchanged + 1, 5);
        previous = position; return Math.Min(60, 3 << unchanged);
    }
    uint RunRenderAttempt(string arguments, int attempt, int limit, int delaySeconds, bool resume, string lastInterruption, out string interruption)
    {
        interruption = null;
        try
        {
            // The checkpoint switch is added on every attempt only when recovery is enabled, so
            // the worker writes checkpoints only then.
            string checkpoint = resumeEnabled ? " -SelvefenCheckpoint" : "";
            // The first attempt runs without any resume arguments and without backoff or log
            // archiving.
            if (attempt == 0) return RunChild(job.worker_exe, arguments + checkpoint, "worker-console.log", true, "rendering");
            // Resume when a checkpoint was read, restart from scratch when none exists; the
            // attempt number is passed to the worker as well.
            string mode = resume ? " -SelvefenResume" : " -SelvefenRestart";
            string explanation = (resume ? "正在重启 UE 后台进程并核验断点。" : "UE 在保存首个断点前退出，正在重新启动采集。");
            return ContinueChild(job.worker_exe, arguments + checkpoint + mode + " -SelvefenResumeAttempt=" + attempt.ToString(CultureInfo.InvariantCulture),
                "worker-console.log", true, "rendering", attempt, limit, delaySeconds, lastInterruption + " " + explanation,
                "render.log", "worker-console.log", "worker_progress.json");
        }
        catch (TimeoutException timeout)
        {
            // A heartbeat timeout becomes an interruption message with exit code 0. Code 0 passes
            // InterruptedExit, so RenderQueue treats the stall like a crash and may restart.
            interruption = timeout.Message;
            return 0;
        }
    }
    void RenderQueue(string arguments, Receipt interrupted = null)
    {
        // New UE binaries can resume by MRQ job; existing ones keep the old sequential limit.
        int limit = job.recovery_protocol >= 2 ? 0 : 1;
        // A recovered job continues numbering from the interrupted run, so recovering after
        // attempt 2 makes this run attempt 3 and its archives use 003.
        int attempt = interrupted == null ? 0 : (interrupted.resume_attempt ?? 0) + 1;
        // previous starts at -1 so the first position, even 0, counts as progress and gets the
        // shortest delay.
        int delay = 0, unchanged = 0; long previous = -1;
        bool resume = interrupted != null;
        string interruption = resume ? "已核验原渲染任务的交接和断点。" : null;
        while (true)
        {
            // RunRenderAttempt replaces interruption with null on a normal exit or with the
            // timeout text, so the resume explanation set above is shown only on the first
            // relaunch.
            uint exitCode = RunRenderAttempt(arguments, attempt, limit, delay, resume, interruption, out interruption);
            CheckCancelled();
            Receipt result = ReadReceipt("result.json");
            if (result != null)
            {
                // Post-receipt output verification stays authoritative after certain late UE crashes.
                if (exitCode != 0 && HasVerifiedWorkerOutput())
                {
                    // The note is appended to the final status message in RunConfirmed's finally
                    // block.
                    workerExitNote = "UE 在写完结果回执后异常退出（代码 " + ExitLabel(exitCode) + "）。已重新检查保留的输出文件。";
                    Log(workerExitNote);
                }
                else if (result.success) CheckExit(exitCode, "worker-console.log");
                if (attempt > 0) RecordRecovery("rendering", attempt, limit, result.success ? "后台重启后已完成采集并收到成品回执。" : "恢复过程中收到 UE 明确的失败回执。已保留各次日志和已有文件。");
                return;
            }
            // A timeout message from RunRenderAttempt is kept; only a plain exit without receipt
            // gets this generic text.
            if (interruption == null) interruption = "UE 后台进程退出，未生成结果回执（代码 " + ExitLabel(exitCode) + "）。请查看 UE 渲染日志。";
            // Without recovery enabled, or after one of the two stop codes, the interruption ends
            // the job.
            if (!resumeEnabled || !InterruptedExit(exitCode)) throw new InvalidOperationException(interruption);
            Log(interruption);
            // Exhausted disk space is reported differently by Python, UE and Windows.
            if (WorkerReportedFullDisk())
            {
                RecordRecovery("rendering", attempt, limit, "崩溃日志显示磁盘空间不足。请释放空间后再提交。");
                throw new InvalidOperationException(interruption);
            }
            RenderCheckpoint checkpoint;
            if (!TryReadWorkerCheckpoint(out checkpoint))
            {
                RecordRecovery("rendering", attempt, limit, "断点文件损坏或与当前任务不一致。已保留日志和已有文件。");
                throw new InvalidOperationException(interruption);
            }
            // Older plugins can resume only when a frame or native checkpoint is ready, or the
            // first job's outputs exist; anything less is reported as not resumable.
            if (job.recovery_protocol < 2 && (checkpoint == null || (!checkpoint.frame_ready && !checkpoint.native_ready && !File.Exists(Here("outputs-001.json")))))
            {
                RecordRecovery("rendering", attempt, limit, "当前 UE 插件没有可恢复的断点。使用新版插件提交后支持安全重启未完成的渲染。");
                throw new InvalidOperationException(interruption);
            }
            // With protocol below 2 the limit is 1, so a second relaunch is refused; protocol 2
            // and later have limit 0, which never triggers this check.
            if (limit > 0 && attempt >= limit)
            {
                RecordRecovery("rendering", attempt, limit, "旧插件任务已用完一次续渲，使用新版插件重新提交可持续恢复。");
                throw new InvalidOperationException(interruption);
            }
            // A new committed checkpoint resets the no-progress backoff; a repeat or legacy restart does not.
            delay = RecoveryDelay(WorkerCheckpointPosition(checkpoint), ref previous, ref unchanged);
            // No checkpoint means the next relaunch restarts instead of resuming.
            resume = checkpoint != null;
            attempt++;
        }
    }
    bool HasVerifiedWorkerOutput()
    {
        // A verified success receipt can survive even when UE later crashes in log finalization.
        try
        {
            var result = ReadReceipt("result.json");
            // A success receipt must cover every job, while a failure receipt must report at least
            // one completed native stitch. At least one written file is required either way.
            if (result == null || result.files_written < 1 ||
                (result.success ? (result.jobs_completed != job.jobs.Length)
                    : (result.native_stitch == null || result.native_stitch.completed < 1))) return false;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < job.jobs.Length; i++)
            {
                var paths = JobFiles.Find<string[]>(Here("outputs-" + (i + 1).ToString("000") + ".json"));
                // A failed operation still verifies completed jobs and stitches.
                if (paths == null || paths.Length == 0) { if (!result.success) continue; return false; }
                foreach (var path in paths)
                {
                    // Each listed file must be an absolute path to an existing, non-empty file; a
                    // single bad entry fails the whole check.
                    if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || !File.Exists(path) || new FileInfo(path).Length == 0) return false;
                    seen.Add(path);
                }
            }
            // Paths are counted once each, case-insensitively, so duplicates cannot make up for
            // missing files. For example, 120 distinct files against files_written 121 fails.
            return seen.Count == result.files_written;
        }
        catch (Exception unreadable)
        {
            Log("退出后无法重新核验成品：" + unreadable.Message);
            return false;
        }
    }
    void PostProcess()
    {
        string checkpoint = Here("resume-post.json");
        // With recovery on, the post script is given a checkpoint file in the job folder; a
        // relaunch adds --resume only if that file exists.
        string arguments = PostArguments("run") + (resumeEnabled ? " --checkpoint " + Win.Quote(checkpoint) : "");
        uint code = RunChild(postPython, arguments, "post.log", false);
        int attempt = 0, unchanged = 0; long previous = -1;
        string failureTail;
        // Retries without any attempt limit as long as each exit looks like a crash, spacing
        // attempts by progress parsed from the post log.
        while (resumeEnabled && ProcessingInterrupted(code, "post.log", out failureTail))
        {
            int delay = RecoveryDelay(ProcessingPosition(failureTail), ref previous, ref unchanged);
            bool resume = File.Exists(checkpoint); attempt++;
            Log("后处理进程异常退出（代码 " + ExitLabel(code) + "）。");
            code = ContinueChild(postPython, arguments + (resume ? " --resume" : ""), "post.log", false, "postprocessing", attempt, 0,
                delay, resume ? "后处理将核验已写出的全景和视频。" : "后处理在保存首个断点前退出，将重新启动。", "post.log");
        }
        // A successful retry is recorded as recovered; any nonzero code still fails through
        // CheckExit.
        if (attempt > 0 && code == 0) RecordRecovery("postprocessing", attempt, 0, "后台重启后已完成后处理。");
        CheckExit(code, "post.log");
    }
    bool ProcessingInterrupted(uint code, string log, out string tail)
    {
        // Exit 0 and the two stop codes never count as interrupted, and the tail is read only when
        // a retry is possible.
        tail = ""; if (code == 0 || !InterruptedExit(code)) return false;
        tail = FailureLogTail(log);
        // A line starting with a known failure text, a Python traceback or a usage message marks a
        // deterministic failure, so no retry is made.
        return !Regex.IsMatch(tail, @"^(?:Selvefen post failed:|MP4 合成失败：|Traceback \(most recent call last\):|usage:)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
    }
    static long ProcessingPosition(string tail)
    {
        // Only the highest frame number per kind is kept. For example "Stitched 40/100:" and
        // "Encoded 10/100:" give (10 << 32) + 40, so encoded frames outrank stitched ones.
        int stitchedFrames = 0, encodedFrames = 0;
        foreach (Match progress in Regex.Matches(tail, @"\b(Stitched|Encoded) (\d{1,9})/\d{1,9}:"))
        {
            int frame = int.Parse(progress.Groups[2].Value, CultureInfo.InvariantCulture);
            if (progress.Groups[1].Value == "Stitched") stitchedFrames = Math.Max(stitchedFrames, frame);
            else encodedFrames = Math.Max(encodedFrames, frame);
        }
        return ((long)encodedFrames << 32) + stitchedFrames;
    }
    string ExportMp4(bool retry = false)
    {
        CheckCancelled();
        failureStage = "encoding_mp4";
        // The MP4 script must sit in the same folder as the post script; RequireFile throws if it
        // or Python is missing.
        string script = Path.Combine(Path.GetDirectoryName(postScript), "selvefen_mp4.py");
        string python = RequireFile(postPython);
        string arguments = "-B -X utf8 " + Win.Quote(RequireFile(script)) + " " + Win.Quote(jobPath);
        uint code = RunChild(python, arguments + (retry ? " --retry" : ""), "video-export.log", false, "encoding_mp4");
        int attempt = 0, unchanged = 0; long previous = -1; string tail;
        // A retry run is a single attempt with no automatic relaunch, and the loop also requires
        // recovery to be enabled.
        while (!retry && resumeEnabled && ProcessingInterrupted(code, "video-export.log", out tail))
        {
            // If the encoder wrote its success receipt before crashing, that receipt is checked
            // and accepted instead of encoding again.
            if (File.Exists(Here("video-result.json")))
            {
                string message = VerifyVideoResult(false);
                RecordRecovery("encoding_mp4", attempt, 0, "MP4 进程退出前已写出成功回执，已重新核对成品。");
                return message;
            }
            // Re-encoding needs verified images; if they fail the check, the loop stops and
            // CheckExit then fails on the crash code.
            if (!HasVerifiedWorkerOutput())
            {
                RecordRecovery("encoding_mp4", attempt, 0, "成品图像未通过重新验收，已停止自动重试 MP4。");
                break;
            }
            int delay = RecoveryDelay(ProcessingPosition(tail), ref previous, ref unchanged);
            Log("MP4 进程异常退出（代码 " + ExitLabel(code) + "）。");
            // Every relaunch passes --retry, and the old log is archived first.
            code = ContinueChild(python, arguments + " --retry", "video-export.log", false, "encoding_mp4", ++attempt, 0,
                delay, "MP4 将从已验收图像重新编码，保留此前文件。", "video-export.log");
        }
        CheckExit(code, "video-export.log");
        string output = VerifyVideoResult(retry);
        if (attempt > 0) RecordRecovery("encoding_mp4", attempt, 0, "后台重启后已完成 MP4 合成。");
        return output;
    }
    string VerifyVideoResult(bool retry)
    {
        var receipt = JobFiles.Find<VideoExportReceipt>(Here("video-result.json"));
        // The receipt must belong to this job, list its files and carry a message; that message
        // becomes the user-facing result.
        if (receipt == null || receipt.job_id != job.job_id || receipt.files == null || string.IsNullOrWhiteSpace(receipt.message))
            throw new InvalidDataException("MP4 合成未返回有效的输出回执。");
        // For a retry, an empty file list means nothing was produced, and the receipt's message is
        // raised as the error.
        if (retry && receipt.files.Length == 0) throw new InvalidDataException(receipt.message);
        foreach (var path in receipt.files)
            if (new FileInfo(RequireFile(path)).Length == 0) throw new InvalidDataException("MP4 输出为空：" + path);
        return receipt.message;
    }
    public int RetryVideo()
    {
        // The retry works on the job as it was applied, not as first reviewed.
        job = review.ReadAppliedJob();
        using (var guard = JobFiles.ProjectMutex(job.project))
        {
            // A zero timeout fails at once if another task holds the project.
            if (!JobFiles.TryProjectLock(guard, 0)) throw new InvalidOperationException("此工程正在执行另一项 Selvefen 任务。");
            try
            {
                Receipt status = ReadReceipt("status.json"), earlier = ReadReceipt("result.json");
                // A retry needs an allowed status and a success receipt covering every queue job
                // with at least one file.
                if (!JobFiles.CanRetryVideo(status) || earlier == null || !earlier.success || earlier.files_written < 1 || job.jobs == null || earlier.jobs_completed != job.jobs.Length)
                    throw new InvalidOperationException("需要先完成并验收全部成品图像，才能单独重试 MP4。");
                // Every late stop request is newer than images_ready; only a preceding generation can discard.
                if (StoppingForUpgrade)
                {
                    string stop = Here("update-stop.request");
                    DateTimeOffset previous;
                    // A stop request written after the last status update belongs to a current
                    // upgrade and blocks the retry; an older one is deleted. An unparsable
                    // timestamp also blocks.
                    if (!DateTimeOffset.TryParse(status.updated_utc, out previous) || File.GetLastWriteTimeUtc(stop) > previous.UtcDateTime)
                        throw new InvalidOperationException("任务正被安装更新停止。");
                    File.Delete(stop);
                }
                // Earlier cancel requests are cleared so they do not stop the new encode.
                File.Delete(Here("cancel.request"));
                string previousLog = Here("video-export.log");
                // The previous encode log is moved to a unique name so the new run starts with an
                // empty log.
                if (File.Exists(previousLog)) File.Move(previousLog, Here("video-export-before-retry-" + Guid.NewGuid().ToString("N") + ".log"));
                // Success returns 0 and reports completed; any failure reports images_ready and
                // returns 6, since the images remain usable.
                try { string message = ExportMp4(true); Report("completed", "已从现有成品重新合成。 " + message); return 0; }
                catch (Exception exportFailure) { failureStage = "encoding_mp4"; Report("images_ready", exportFailure.Message); return 6; }
            }
            finally { guard.ReleaseMutex(); }
        }
    }
    void Reopen()
    {
        // The project path must appear as a whole argument, bounded by whitespace, a quote or the
        // ends of the command line; a longer path that merely starts with it does not match.
        string matcher = @"(?:^|[\s""])" + Regex.Escape(job.project) + @"(?=$|[\s""])";
        Process[] editors = Process.GetProcessesByName("UnrealEditor");
        // The WMI query is made only when a process with that name exists; the process objects are
        // disposed once counted.
        bool anyEditor = editors.Length > 0;
        foreach (var process in editors) process.Dispose();
        if (anyEditor) using (var search = new ManagementObjectSearcher("SELECT ExecutablePath, CommandLine FROM Win32_Process WHERE Name = 'UnrealEditor.exe'"))
        using (var found = search.Get()) foreach (ManagementObject row in found) using (row)
        {
            // Both the executable and the project must match, so another editor build, or the same
            // editor with another project, does not count as already open.
            if (string.Equals(row["ExecutablePath"] as string, job.editor_exe, StringComparison.OrdinalIgnoreCase) && Regex.IsMatch((row["CommandLine"] as string) ?? "", matcher, RegexOptions.IgnoreCase))
            {
                reopened = true; Log("The project is already open. The queue snapshot is in the task folder."); return;
            }
        }
        var info = new ProcessStartInfo { FileName = job.editor_exe, Arguments = Win.Quote(job.project), WorkingDirectory = Path.GetDirectoryName(job.project), UseShellExecute = false };
        // The optional map and offscreen switches are appended after the quoted project.
        if (!string.IsNullOrEmpty(job.reopen_map)) info.Arguments += " " + job.reopen_map;
        if (job.editor_offscreen) info.Arguments += " -RenderOffScreen -Unattended -NoSplash";
        // The worker job variable is removed from the inherited environment so the reopened editor
        // does not start as a worker.
        info.EnvironmentVariables.Remove("SELVEFEN_WORKER_JOB");
        // Bind restoration to this job even if a new user editor starts before applying it.
        if (job.reopen_editor) info.EnvironmentVariables["SELVEFEN_RESTORE_JOB"] = jobPath;
        using (var process = Process.Start(info)) { reopened = true; Log("Reopened editor PID " + process.Id + "."); }
    }
    public void OpenCompletedProject()
    {
        Receipt status = ReadReceipt("status.json");
        // Opening is refused until status shows success.
        if (status == null || !JobFiles.HasSucceeded(status.phase)) throw new InvalidOperationException("请等任务输出完成后再打开 UE 工程。");
        ValidateEditor();
        using (var guard = JobFiles.ProjectMutex(job.project))
        {
            // Waits up to one second for the project lock before refusing.
            if (!JobFiles.TryProjectLock(guard, 1000)) throw new InvalidOperationException("此工程正在进行后台渲染，请等当前任务结束后再打开。");
            try { Reopen(); }
            finally { guard.ReleaseMutex(); }
        }
    }
    bool AutoOpenEditor()
    {
        // Each preference reader treats an unreadable preference as false, so failure disables
        // auto-open, crash recovery and automatic MP4.
        try { return JobFiles.ReadPreferences().auto_open_editor; }
        catch (Exception unreadable) { Log("Could not read completion preference. Showing the completion prompt. " + unreadable.Message); return false; }
    }
    bool ResumeOnCrash()
    {
        try { return JobFiles.ReadPreferences().resume_on_crash; }
        catch (Exception unreadable) { Log("Could not read the crash recovery preference. Recovery disabled. " + unreadable.Message); return false; }
    }
    bool AutoMakeMp4()
    {
        try { return JobFiles.ReadPreferences().auto_make_mp4; }
        catch (Exception unreadable) { Log("Could not read the automatic MP4 preference. " + unreadable.Message); return false; }
    }
    void ShowCompletion()
    {
        try
        {
            // Starts the launcher with "complete" and the job path; failure to start is only
            // logged and never changes the job result.
            var info = new ProcessStartInfo { FileName = launcher, Arguments = "complete " + Win.Quote(jobPath), WorkingDirectory = folder, UseShellExecute = false };
            using (Process.Start(info)) { }
        }
        catch (Exception ex) { Log("Could not show the completion window: " + ex.Message); }
    }
    string WorkerArguments()
    {
        // render.log in the job folder is set as the worker's absolute log, which is the file
        // RunChild watches for heartbeats and plugin errors.
        return Win.Quote(job.project) + " " + job.map +
            " -RenderOffScreen -Unattended -d3d12 -NoSplash -NoLiveCoding -stdout -FullStdOutLogOutput -SelvefenJob=" + Win.Quote(jobPath) +
            " -abslog=" + Win.Quote(Here("render.log"));
    }
    public int RunFrameRepair()
    {
        // Repairs must carry a source and a confirmation receipt before any lock is taken.
        if (string.IsNullOrEmpty(job.repair_source)) throw new InvalidOperationException("需要在失败详情中核对并创建补帧任务。");
        review.RequireReceipt("confirm.json");
        using (var guard = JobFiles.ProjectMutex(job.project))
        {
            if (!JobFiles.TryProjectLock(guard, 1000)) throw new InvalidOperationException("此工程正在执行其他 Selvefen 任务。");
            try
            {
                var status = ReadReceipt("status.json");
                // Only a job still queued for repair may start, which keeps a started, cancelled
                // or changed repair from running again.
                if (status == null || status.phase != "repair_queued") throw new InvalidOperationException("补帧任务已启动、已取消或状态已变化。");
                // CreateNew makes the claim fail if this repair was already started.
                using (File.Open(Here("run.claim"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                try
                {
                    Report("repair_queued", "正在核对补帧范围。"); CheckCancelled();
                    // Repairs validate against queue.utxt like a fresh run, so earlier handoff or
                    // output receipts in the folder stop them as stale.
                    Validate(false, false, false); FrameRepair.RequireReadyProject(job.project);
                    var repair = JobFiles.Read<FrameRepairPlan>(Here("frame-repair.json"));
                    // The repair plan must still hash to the confirmed value and name the
                    // confirmed source.
                    if (!string.Equals(JobFiles.Sha256(File.ReadAllBytes(Here("frame-repair.json"))), job.repair_plan_sha256, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(repair.source, job.repair_source, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("确认后的补帧清单发生变化。");
                    JobFiles.Remember(jobPath);
                    // GPU memory is checked only when a threshold is set; the wait starts from a
                    // fresh sample.
                    if (job.min_free_vram_mib > 0) { failureStage = "gpu"; WaitForGpu(SampleGpu()); }
                    uint code = RunChild(job.worker_exe, WorkerArguments(), "worker-console.log", true, "repairing");
                    var result = ReadReceipt("result.json");
                    // The repair must report success, write exactly the planned number of files
                    // and pass output verification; otherwise the receipt's own message or a count
                    // comparison becomes the error.
                    if (result == null || !result.success || result.files_written != repair.total || !HasVerifiedWorkerOutput())
                        throw new InvalidDataException(result == null ? "补帧进程退出时缺少结果回执（退出代码 " + code + "）。请查看 UE 日志。" : !result.success ? result.message
                            : "补帧结果未通过核验（计划 " + repair.total + " 张，回执写出 " + result.files_written + " 张）。请查看 UE 日志。");
                    if (code != 0) Log("UE 在写完补帧结果后异常退出（" + code + "），已重新核验成品文件。");
                    string completion = "补帧完成，已核验 " + repair.total + " 张连续全景。";
                    // An automatic MP4 runs after verification; its receipt message is appended to
                    // the completion text.
                    if (AutoMakeMp4()) completion += " " + ExportMp4();
                    Report("completed", completion);
                    if (!job.editor_offscreen && !StoppingForUpgrade)
                    {
                        // Status is reported again after a successful reopen so that
                        // editor_reopened becomes true in status.json.
                        if (AutoOpenEditor()) try { Reopen(); Report("completed", completion); } catch (Exception reopenFailure) { Report("completed_reopen_failed", completion + " 无法重开 UE。" + reopenFailure.Message); }
                        ShowCompletion();
                    }
                    return 0;
                }
                catch (OperationCanceledException cancelled)
                {
                    // Cancel returns 3 and other failures 1. During MP4 encoding both report
                    // images_ready, since the repaired images remain valid.
                    Report(failureStage == "encoding_mp4" ? "images_ready" : "cancelled", cancelled.Message); return 3;
                }
                catch (Exception failure)
                {
                    Report(failureStage == "encoding_mp4" ? "images_ready" : "failed", failure.Message); return 1;
                }
            }
            finally { guard.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Run starts a confirmed job from the beginning; RetryHandoff reuses the first handoff and
    /// skips waiting for the editor.
    /// </summary>
    public int Run() { return Run(false); }
    public int RetryHandoff() { return Run(true); }

    public int RecoverInterrupted()
    {
        // Recovery needs the crash-recovery preference on, and it does not apply to repair jobs.
        if (!ResumeOnCrash()) throw new InvalidOperationException("「渲染崩溃后从断点继续」设置已关闭。");
        if (!string.IsNullOrEmpty(job.repair_source)) throw new InvalidOperationException("请从原补帧任务的失败详情继续。");
        var approval = review.RequireReceipt("confirm.json");
        if (approval.cuda_mono) job = review.Job.WithCudaMono();
        using (var guard = JobFiles.ProjectMutex(job.project))
        {
            // A zero timeout fails at once if the original controller or another task still holds
            // the project lock.
            if (!JobFiles.TryProjectLock(guard, 0)) throw new InvalidOperationException("原任务或同一工程的另一任务仍在运行。");
            try
            {
                CheckCancelled();
                var status = ReadReceipt("status.json"); DateTimeOffset updated;
                // Only a claimed job whose last status shows rendering, GPU checking or a
                // rendering resume, with a parsable timestamp, counts as interrupted.
                if (status == null || !File.Exists(Here("run.claim")) ||
                    (status.phase != "rendering" && status.phase != "checking_gpu" && (status.phase != "resuming" || status.resume_stage != "rendering")) ||
                    !DateTimeOffset.TryParse(status.updated_utc, out updated))
                    throw new InvalidOperationException("没有已交接且可确认中断的渲染任务。");
                int attempt = status.resume_attempt ?? 0;
                // Archived attempt logs preserve the count if the status was replaced.
                foreach (var previous in Directory.EnumerateFiles(folder, "*-before-resume-*"))
                {
                    // Archived logs with three to ten digit attempt numbers raise the count, for
                    // example worker-console-before-resume-004.log gives 4 when status says less.
                    Match m = Regex.Match(Path.GetFileName(previous), @"^(?:render|worker-console|worker_progress)-before-resume-([0-9]{3,10})\.(?:log|json)$", RegexOptions.IgnoreCase);
                    int parsed;
                    if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed)) attempt = Math.Max(attempt, parsed);
                }
                // int.MaxValue is refused because RenderQueue adds one to this count. Protocol
                // below 2 allows no recovery once one attempt has been used.
                if (attempt < 0 || attempt == int.MaxValue || (job.recovery_protocol < 2 && attempt >= 1)) throw new InvalidOperationException("原任务的续渲次数已用完。");
                // Both recorded PIDs are checked against the status time, so a still-running
                // original controller or worker blocks recovery.
                if (JobFiles.ProcessFromReceiptIsRunning(status.controller_pid, updated.UtcDateTime) ||
                    JobFiles.ProcessFromReceiptIsRunning(status.worker_pid, updated.UtcDateTime)) throw new InvalidOperationException("旧渲染进程仍在运行，等待原任务。");
                if (WorkerReportedFullDisk()) throw new InvalidOperationException("渲染日志记录了磁盘空间不足。断点和已有成品保存于原目录。");
                Validate(approval.cuda_mono, true, true); RequireMatchingHandoff(approval);
                if (!string.Equals(JobFiles.Sha256(File.ReadAllBytes(jobPath)), review.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("原渲染清单已改变，不能沿用断点。");
                RenderCheckpoint checkpoint;
                // A valid checkpoint must exist for this job; older plugins also need a ready
                // frame or native checkpoint, or the first outputs file.
                if (!TryReadWorkerCheckpoint(out checkpoint) || checkpoint == null ||
                    (job.recovery_protocol < 2 && !checkpoint.frame_ready && !checkpoint.native_ready && !File.Exists(Here("outputs-001.json"))))
                    throw new InvalidDataException("没有符合原任务清单的断点。已写出的文件仍可查看。");
                string inUse = ProjectStatus.PluginInUse(job.project, null);
                if (inUse != null) throw new InvalidOperationException(inUse);
                // The recovered attempt count is written into the in-memory status that
                // RunConfirmed passes to RenderQueue.
                CheckCancelled(); status.resume_attempt = attempt;
                return RunConfirmed(approval, null, status);
            }
            finally { guard.ReleaseMutex(); }
        }
    }

    int Run(bool retryHandoff)
    {
        if (!string.IsNullOrEmpty(job.repair_source)) throw new InvalidOperationException("补帧任务需要从失败详情启动。");
        RenderReview.Receipt approval = review.RequireReceipt("confirm.json");
        if (approval.cuda_mono) job = review.Job.WithCudaMono();
        // A fresh run claims the job before taking the lock, so a second start fails even if the
        // first one holds the lock. A handoff retry instead requires the existing claim.
        if (!retryHandoff)
            using (File.Open(Here("run.claim"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        using (var guard = JobFiles.ProjectMutex(job.project))
        {
            if (!JobFiles.TryProjectLock(guard, 0)) throw new InvalidOperationException("此工程已有 Selvefen 后台渲染任务。");
            try
            {
                uint? priorExit = retryHandoff ? PrepareHandoffRetry(approval) : (uint?)null;
                return RunConfirmed(approval, priorExit);
            }
            finally { guard.ReleaseMutex(); }
        }
    }

    int RunConfirmed(RenderReview.Receipt approval, uint? priorExit, Receipt interrupted = null)
    {
        // These defaults stand for an unexpected failure: phase failed, exit code 1. handedOver
        // records whether the editor has given up the project, which decides reopening later.
        bool handedOver = false;
        string phase = "failed", message = "Render did not complete.";
        int exitCode = 1;
        try
        {
            // Handoff retries and recoveries have already validated with their own rules, so only
            // a fresh run validates here.
            if (priorExit == null && interrupted == null) Validate(approval.cuda_mono);
            CheckCancelled();
            JobFiles.Remember(jobPath);
            if (approval.frame_tiles > 0) Log("单帧分块 " + RenderReview.TileChoiceLabel(approval.frame_tiles));
            if (approval.frame_start != null) Log("已确认时间线帧范围 " + RenderReview.FrameRangeLabel(approval.frame_start, approval.frame_end));
            if (approval.render_reverse) Log("已确认倒序渲染 " + approval.frame_end + " → " + approval.frame_start);
            if (approval.cuda_stereo) Log("已确认 CUDA 双目拼接 · GPU " + job.gpu_index);
            if (approval.cuda_mono) Log("已确认 CUDA 单目全景 · GPU " + job.gpu_index);
            resumeEnabled = ResumeOnCrash();
            // Resuming from a checkpoint needs the preference, which may have changed since
            // recovery was requested.
            if (interrupted != null && !resumeEnabled) throw new InvalidOperationException("「渲染崩溃后从断点继续」设置已关闭。");
            bool postEnabled = !string.IsNullOrEmpty(job.post_config);
            GpuSample before = null;
            if (interrupted != null)
            {
                // Recovery and handoff retry skip the editor wait, because the original editor has
                // already exited.
                handedOver = true;
                resumeStage = "rendering"; resumeAttempt = interrupted.resume_attempt ?? 0;
                if (postEnabled) PreflightPost();
                Log("从原任务断点恢复，保留已完成帧。");
            }
            else if (priorExit != null)
            {
                failureStage = "handoff"; handoffExitCode = priorExit.Value; handedOver = true;
                Log("已核验原确认回执与交接快照，继续尚未开始的后台渲染。原 UE 退出代码 " + ExitLabel(priorExit.Value) + "。");
                if (postEnabled) PreflightPost();
            }
            else using (var editor = new EditorHandle(job.editor_pid, job.editor_exe, job.editor_creation_time))
            {
                if (postEnabled) PreflightPost();
                // The GPU sample taken before the editor exits is kept for gpu.json; a positive
                // threshold with no sample fails now instead of after handoff.
                failureStage = "handoff"; before = SampleGpu();
                if (before == null && job.min_free_vram_mib > 0) throw new InvalidOperationException("GPU free memory cannot be checked with NVIDIA-SMI.");
                if (before != null) Log("Before handoff GPU " + job.gpu_index + " uses " + before.used_mib + " MiB.");
                CheckCancelled();
                Report("waiting_editor", "Ready. Waiting for the original editor to exit.");
                // ready.json tells the editor side that this controller is waiting, and records
                // its PID for later handoff checks.
                JobFiles.Write(Here("ready.json"), new { job_id = job.job_id, controller_pid = pid, utc = JobFiles.Utc() }, false);
                var sw = Stopwatch.StartNew();
                while (!editor.Exited)
                {
                    // Once handoff.json exists, a plain cancel is not acted on until the editor
                    // exits; only an upgrade stop interrupts the wait at once.
                    if (StoppingForUpgrade || ReadReceipt("handoff.json") == null) CheckCancelled();
                    if (sw.Elapsed.TotalMinutes >= 10) throw new TimeoutException("The editor did not exit in 10 minutes. Check for open dialogs.");
                    Thread.Sleep(200);
                }
                CheckCancelled(); RequireMatchingHandoff(approval);
                uint editorExit = editor.ExitCode;
                // An editor exit with one of the two stop codes is taken as a cancel; other
                // nonzero codes are logged and the render continues.
                if (!InterruptedExit(editorExit)) throw new OperationCanceledException("原 UE 编辑器退出时收到取消信号。");
                handedOver = true;
                if (editorExit != 0)
                {
                    handoffExitCode = editorExit;
                    Log("原 UE 在完成交接后异常退出（代码 " + ExitLabel(editorExit) + "）。已核验确认与交接回执，继续后台渲染。");
                }
            }
            CheckCancelled(); failureStage = "gpu";
            // The message differs when the original editor exited abnormally, as recorded in
            // handoffExitCode.
            Report("checking_gpu", handoffExitCode == null ? "UE 已退出，正在检查显存。" : "原 UE 退出时异常，已核验交接。正在检查显存并启动后台渲染。");
            WaitForGpu(before);
            CheckCancelled();
            RenderQueue(WorkerArguments(), interrupted);
            Receipt result = ReadReceipt("result.json");
            if (result == null) throw new InvalidOperationException("UE 离屏进程退出时没有生成结果回执。请查看 UE 渲染日志。");
            if (!result.success)
            {
                // A failure with native stitch data is labelled a stitching failure, otherwise a
                // rendering failure.
                failureStage = result.native_stitch == null ? "rendering" : "stitching";
                // Deterministic completed prefix; post-processing is skipped.
                if (result.native_stitch != null && result.native_stitch.completed > 0 && result.files_written > 0)
                {
                    // Partial results return code 5 without post-processing or MP4, since
                    // completed stitches were written.
                    phase = "partial"; message = result.message; exitCode = 5;
                }
                else throw new InvalidOperationException(result.message ?? "UE 任务未完成。请查看 UE 渲染日志。");
            }
            else
            {
                failureStage = "verifying";
                // A success receipt must cover every queue job and report at least one file before
                // anything else runs.
                if (result.jobs_completed != job.jobs.Length || result.files_written < 1) throw new InvalidOperationException("UE 已退出，队列完成数或输出文件数未通过验收。");
                if (postEnabled)
                {
                    CheckCancelled(); PostProcess();
                }
                // An empty MP4 message leaves the completion message without a trailing part.
                string videoMessage = AutoMakeMp4() ? ExportMp4() : "";
                phase = "completed";
                message = "MRQ jobs " + result.jobs_completed + ", source files " + result.files_written + (postEnabled ? ". Post-processing finished." : ".") +
                    (videoMessage.Length == 0 ? "" : " " + videoMessage);
                exitCode = 0;
            }
        }
        catch (OperationCanceledException ex) { phase = failureStage == "encoding_mp4" ? "images_ready" : "cancelled"; message = ex.Message; exitCode = 3; }
        catch (Exception ex) { if (failureStage == "encoding_mp4") { phase = "images_ready"; exitCode = 6; } message = ex.Message; }
        finally
        {
            bool stoppingForUpgrade = StoppingForUpgrade;
            // The launcher's completion window is shown only after a successful handover while the
            // editor is not offscreen and no upgrade stop is pending.
            bool showLauncherCompletion = handedOver && exitCode == 0 && !job.editor_offscreen && !stoppingForUpgrade;
            // Reopening happens only after the editor handed over and only if the job asks for it.
            // When the completion window will be shown, it also needs the auto-open preference,
            // since the window offers the choice otherwise.
            if (handedOver && job.reopen_editor && !stoppingForUpgrade && (!showLauncherCompletion || AutoOpenEditor()))
                try { Reopen(); } catch (Exception ex) { message += " Editor relaunch failed: " + ex.Message; if (exitCode == 0) { phase = "completed_reopen_failed"; exitCode = 4; } }
            if (!string.IsNullOrEmpty(workerExitNote)) message += " " + workerExitNote;
            Report(phase, message);
            // The upgrade stop is read again because a request may have arrived during reopening
            // or the final report.
            if (showLauncherCompletion && !StoppingForUpgrade) ShowCompletion();
        }
        return exitCode;
    }
}
