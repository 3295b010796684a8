/// <summary>
/// Plans and queues a re-render of missing frames for an earlier render job. Inspect runs a bundled
/// Python script against a source job and parses its JSON output into a FrameRepairPlan. Create
/// takes such a plan and checks that the source job still matches it. It then holds the project's
/// mutex and confirms the UE plugin is current and idle. Finally it writes a new job folder beside
/// the source, holding a copied queue, the plan, a modified job.json, a confirmation receipt and a
/// queued status.
/// </summary>
internal static class FrameRepair
{
    public const string PlanFile = "frame-repair.json";
    public const string Queued = "repair_queued";

    public static async System.Threading.Tasks.Task<FrameRepairPlan> Inspect(string installDirectory, string source)
    {
        // The bundled interpreter gets -B (no bytecode files) and -X utf8, then the quoted script
        // path and source path; its standard output must be the plan JSON.
        System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(
            System.IO.Path.Combine(installDirectory, "Post", "python", "python.exe"),
            "-B -X utf8 " + Selvefen.Win.Quote(System.IO.Path.Combine(installDirectory, "Post", "selvefen_repair_plan.py"))
            + " " + Selvefen.Win.Quote(source));
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.StandardOutputEncoding = System.Text.Encoding.UTF8;
        info.StandardErrorEncoding = System.Text.Encoding.UTF8;
        using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(info))
        {
            // Both pipes are drained concurrently before WaitForExit, so a child that fills one
            // pipe cannot stall while the other is being read.
            System.Threading.Tasks.Task<string>[] readers =
            {
                process.StandardOutput.ReadToEndAsync(),
                process.StandardError.ReadToEndAsync()
            };
            string[] result = await System.Threading.Tasks.Task.WhenAll(readers).ConfigureAwait(false);
            process.WaitForExit();
            // A nonzero exit code becomes an InvalidDataException whose message is the script's
            // trimmed stderr.
            if (process.ExitCode != 0)
                throw new System.IO.InvalidDataException(result[1].Trim());
            return JobFiles.Parse<FrameRepairPlan>(result[0]);
        }
    }

    public static void RequireReadyProject(string project)
    {
        ProjectStatus status = ProjectStatus.Inspect(project, false, null);
        ProjectStatus.PluginDescriptor packaged = ReleaseInfo.PackagedPlugin;
        // Fails when no packaged plugin is known, the project has no offline plugin, or its
        // version is older than the packaged one.
        if (packaged == null || status.OfflinePlugin == null || status.OfflinePlugin.Version < packaged.Version)
            throw new System.InvalidOperationException("请先在 Selvefen 360 Render 中安装或更新并启用配套的 UE 插件。");
        if (ProjectStatus.PluginInUse(project, null) != null)
            throw new System.InvalidOperationException("请保存并关闭当前工程的 UE 编辑器和离屏任务，再点击确认开始补渲染。");
    }

    public static string Create(FrameRepairPlan plan)
    {
        RenderReview review = new RenderReview(plan.source);
        // Project paths are compared case-insensitively; a changed hash or project means the plan
        // is stale.
        if (!string.Equals(review.Sha256, plan.source_sha256, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(review.Job.project, plan.project, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("原任务发生变化，请重新检查缺帧。");
        using (System.Threading.Mutex guard = JobFiles.ProjectMutex(review.Job.project))
        {
            // A timeout of 0 fails at once rather than waiting for another task to release the
            // project.
            if (!JobFiles.TryProjectLock(guard, 0))
                throw new System.InvalidOperationException("此工程正在执行其他 Selvefen 任务。");
            try
            {
                RequireReadyProject(review.Job.project);
                string id = System.Guid.NewGuid().ToString("N");
                // The new folder is a sibling of the source job's folder, named with a
                // 32-character hex GUID.
                string folder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(review.Folder), id);
                string job = System.IO.Path.Combine(folder, "job.json");
                string queue = System.IO.Path.Combine(folder, "queue.utxt");
                var value = JobFiles.Read<System.Collections.Generic.Dictionary<string, object>>(review.Path);
                var first = (System.Collections.Generic.Dictionary<string, object>)((System.Collections.IList)value["jobs"])[0];
                // Only the first entry of "jobs" is redirected; an id starting "3f2a9c10" writes
                // under output_root\SelvefenRepair\3f2a9c10.
                first["output_root"] = System.IO.Path.Combine(plan.output_root, "SelvefenRepair", id.Substring(0, 8));
                value["job_id"] = id;
                value["repair_source"] = review.Path;
                value["manifest"] = queue;
                value["reopen_editor"] = false;
                value["restore_manifest"] = null;
                value["restore_manifest_sha256"] = null;
                value.Remove("cuda_mono");
                System.IO.Directory.CreateDirectory(folder);
                System.IO.File.Copy(System.IO.Path.Combine(review.Folder, "queue.utxt"), queue);
                string planPath = System.IO.Path.Combine(folder, PlanFile);
                JobFiles.Write(planPath, plan, true);
                // The hash is taken from the plan bytes as written, so the plan file must be
                // written before job.json records it.
                value["repair_plan_sha256"] = JobFiles.Sha256(System.IO.File.ReadAllBytes(planPath));
                JobFiles.Write(job, value, true);
                // Reloading the written job.json makes the receipt carry the hash of the file
                // exactly as saved.
                RenderReview repair = new RenderReview(job);
                JobFiles.Write(System.IO.Path.Combine(folder, "confirm.json"), new RenderReview.Receipt
                {
                    job_id = id, job_sha256 = repair.Sha256
                }, true);
                JobFiles.Write(System.IO.Path.Combine(folder, "status.json"), new Receipt
                {
                    job_id = id, phase = Queued,
                    message = "已确认补帧，正在准备 UE 和输出目录。",
                    updated_utc = JobFiles.Utc()
                }, true);
                return job;
            }
            finally
            {
                // Runs on every exit from the try block, so a failure after locking still frees
                // the project mutex.
                guard.ReleaseMutex();
            }
        }
    }
}
