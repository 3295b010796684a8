/*
 * Runs PriveTor.exe's verbs (run, retry-video, resume-interrupted, repair-frames, retry-handoff)
 * as separate mono processes on jobs made by the stubs/ue scripts, then checks what each verb
 * leaves in status.json and the other files in the job folder. Each test instance owns a unique
 * temp root. The environment dictionary starts with XDG_DATA_HOME under that root and is passed to
 * every Verb and Confirmed call, so the preferences, the PATH override and the SELVEFEN_STANDIN_*
 * variables a test sets reach only the processes it starts after setting them. A job must be
 * confirmed through RenderReview before run accepts it. Dispose kills any process still naming the
 * root and then deletes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Each verb runs as PriveTor.exe <verb> <job.json> on a job the editor stand-in submitted.
public sealed class RenderVerbTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each fact, so each test gets its own folder and never shares
    /// jobs, preferences or the PATH override with another.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "renderverbs-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// TestInstall.Run layers these variables over the child's inherited environment, so a later
    /// write such as a PATH from Ffmpeg affects only processes started after it.
    /// </summary>
    readonly Dictionary<string, string> environment = new Dictionary<string, string>();

    public RenderVerbTests()
    {
        Directory.CreateDirectory(root);
        // The controller's preferences.json is read from this folder.
        environment["XDG_DATA_HOME"] = Path.Combine(root, "data");
    }

    public void Dispose()
    {
        // Stand-ins a test left running (an editor still waiting for its handoff or reopened, a
        // stalled encoder) carry this test's folder in their command line.
        TestInstall.Kill(root);
        // Deletion is best effort: an IOException, for example from a file still held by a process
        // that is exiting, is ignored rather than failing a test that otherwise passed.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Submits through TestInstall.Submit without this test's environment dictionary, then confirms
    /// entry 0; projectOptions such as --frames 6 go to make-demo-project.
    /// </summary>
    string SubmitConfirmed(params string[] projectOptions)
    {
        string job = TestInstall.Submit(TestInstall.DemoProject(root, projectOptions), "-RenderOffScreen", "-Unattended", "-SelvefenNoReopen");
        new RenderReview(job).Confirm(0);
        return job;
    }

    /// <summary>Submits from a new demo project in its own folder, with this test's environment
    /// (the stand-ins' settings), and confirms as the window does.</summary>
    string Confirmed(string name, string[] projectOptions, params string[] editorArguments)
    {
        // Each name gets its own subfolder under root, so one test can submit two independent
        // projects, as the worker crash test does with plain and recovered.
        string project = TestInstall.DemoProject(Path.Combine(root, name), projectOptions);
        string job = TestInstall.Ue("submit-job", project, editorArguments, environment);
        new RenderReview(job).Confirm(0);
        return job;
    }

    /// <summary>
    /// -SelvefenNoReopen keeps run from starting the editor again after an offscreen render;
    /// StatusKeysAreTheOnesReceiptReads leaves it out on purpose.
    /// </summary>
    static readonly string[] Offscreen = { "-RenderOffScreen", "-Unattended", "-SelvefenNoReopen" };

    TestInstall.Result Verb(string verb, string job)
    {
        // No stdin is fed. Run puts stubs/bin on PATH unless this environment replaces PATH, as
        // Ffmpeg does while keeping stubs/bin after its own folder.
        return TestInstall.Run("mono", new[] { TestInstall.Exe, verb, job }, null, environment);
    }

    /// <summary>
    /// status.json sits beside job.json. This uses Read, unlike the Find calls elsewhere, whose
    /// results are null-checked for files that may not exist yet.
    /// </summary>
    static Receipt Status(string job) { return JobFiles.Read<Receipt>(Path.Combine(Path.GetDirectoryName(job), "status.json")); }

    void Preferences(string json)
    {
        // The SelvefenRender folder under the XDG_DATA_HOME set in the constructor, so the
        // preferences file lives inside this test's root.
        string folder = Path.Combine(root, "data", "SelvefenRender");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "preferences.json"), json);
    }

    /// <summary>Puts an ffmpeg that runs this shell script first on the verbs' PATH.</summary>
    void Ffmpeg(string name, string script)
    {
        string bin = Path.Combine(root, name);
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "ffmpeg"), "#!/bin/sh\n" + script + "\n");
        // chmod has to finish before any verb runs, or starting the script as ffmpeg could fail on
        // its permissions.
        Process.Start("chmod", "+x " + Path.Combine(bin, "ffmpeg")).WaitForExit();
        // PATH is rebuilt from the inherited value on each call, so a second Ffmpeg call replaces
        // the first; removing the key returns to Run's default PATH without this script.
        environment["PATH"] = bin + ":" + Path.Combine(TestInstall.RepoRoot(), "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
    }

    static void WaitForPhase(string job, string phase)
    {
        Stopwatch waited = Stopwatch.StartNew();
        // Polls every 200 ms for up to two minutes; the assertion message reports the phase last
        // seen, so a stuck run shows where it stopped.
        while (Status(job).phase != phase)
        {
            Assert.True(waited.Elapsed.TotalSeconds < 120, "phase " + Status(job).phase);
            Thread.Sleep(200);
        }
    }

    [Fact]
    public void RunRendersTheConfirmedJobAndEncodesTheVideo()
    {
        // No preferences are written here, and the run is expected to go on to encoding, since
        // video-result.json must exist at the end.
        string job = SubmitConfirmed("--frames", "6");
        TestInstall.Result run = Verb("run", job);

        // The verb's stderr becomes the assertion message, so a failed run shows why it failed.
        Assert.True(run.ExitCode == 0, run.Error);
        Receipt state = Status(job);
        Assert.Equal("completed", state.phase);
        // The job was submitted with -SelvefenNoReopen, so the run must not reopen the editor.
        Assert.False(state.editor_reopened);
        string folder = Path.GetDirectoryName(job);
        Assert.True(JobFiles.Find<Receipt>(Path.Combine(folder, "result.json")).success);
        Assert.True(File.Exists(Path.Combine(folder, "video-result.json")));
    }

    [Fact]
    public void RunWithoutConfirmationIsRefusedOnStderr()
    {
        // Submitted but never confirmed through RenderReview, so run must refuse it and name the
        // confirmation message on stderr.
        string job = TestInstall.Submit(TestInstall.DemoProject(root), "-RenderOffScreen", "-Unattended", "-SelvefenNoReopen");
        TestInstall.Result run = Verb("run", job);
        Assert.NotEqual(0, run.ExitCode);
        Assert.Contains("没问题，开始渲染", run.Error);
        // A relative job path is refused too, and stderr echoes the path that was given.
        TestInstall.Result relative = Verb("run", "job.json");
        Assert.NotEqual(0, relative.ExitCode);
        Assert.Contains("job.json", relative.Error);
    }

    [Fact]
    public void CancelRequestDuringRenderingEndsCancelled()
    {
        // Slows each frame of the render script so that 60 frames outlast the time needed to see
        // the rendering phase and send the cancel.
        environment["SELVEFEN_STANDIN_FRAME_SECONDS"] = "1";
        string job = SubmitConfirmed("--frames", "60");
        // run blocks until the job ends, so it goes on a pool thread while this thread watches
        // status.json.
        var run = System.Threading.Tasks.Task.Run(() => Verb("run", job));
        WaitForPhase(job, "rendering");
        // Cancellation goes through a request in the job folder, not by killing the process;
        // run.Result then blocks until the verb has exited.
        JobFiles.Cancel(Path.GetDirectoryName(job));

        Assert.Equal(3, run.Result.ExitCode);
        Assert.Equal("cancelled", Status(job).phase);
    }

    [Fact]
    public void RetryVideoEncodesImagesReadyAgain()
    {
        // An ffmpeg that always fails leaves the verified images ready for the retry.
        string job = SubmitConfirmed("--frames", "4");
        // Set after submission and confirmation, so only the run's encoding step sees the script
        // that exits 1.
        Ffmpeg("broken", "exit 1");
        // In these tests 6 is the exit code for a failed encode, 3 for a cancel and 1 for other
        // failures.
        Assert.Equal(6, Verb("run", job).ExitCode);
        Assert.Equal("images_ready", Status(job).phase);
        Assert.True(JobFiles.CanRetryVideo(Status(job)));

        // Drops the failing script from PATH so retry-video finds a working ffmpeg.
        environment.Remove("PATH");
        TestInstall.Result retry = Verb("retry-video", job);
        Assert.True(retry.ExitCode == 0, retry.Error);
        Assert.Equal("completed", Status(job).phase);
    }

    [Fact]
    public void ResumeInterruptedContinuesAWorkerThatDied()
    {
        // resume_on_crash lets the controller continue after a dead worker; with auto_make_mp4
        // false the job ends at completed without encoding.
        Preferences("{\"resume_on_crash\":true,\"auto_make_mp4\":false}");
        environment["SELVEFEN_STANDIN_FRAME_SECONDS"] = "0.5";
        string job = SubmitConfirmed("--frames", "12");
        // Started directly rather than through Verb, so the test holds the Process and can kill
        // it; XDG_DATA_HOME, the frame delay and PATH are therefore set by hand.
        Process controller = Process.Start(new ProcessStartInfo("mono", "\"" + TestInstall.Exe + "\" run \"" + job + "\"")
            { UseShellExecute = false, EnvironmentVariables = { ["XDG_DATA_HOME"] = environment["XDG_DATA_HOME"],
                ["SELVEFEN_STANDIN_FRAME_SECONDS"] = "0.5", ["PATH"] = Path.Combine(TestInstall.RepoRoot(), "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH") } });
        WaitForPhase(job, "rendering");
        string folder = Path.GetDirectoryName(job);
        Stopwatch waited = Stopwatch.StartNew();
        // Waits until the worker reports at least two files written, so the resume has partial
        // output to continue from; a null progress file counts as zero.
        while ((JobFiles.Find<Receipt>(Path.Combine(folder, "worker_progress.json"))?.files_written ?? 0) < 2)
        {
            Assert.True(waited.Elapsed.TotalSeconds < 60);
            Thread.Sleep(100);
        }
        // Both the controller and its worker die, as in a crash of the machine's session.
        int worker = Status(job).worker_pid.Value;
        controller.Kill();
        Process.GetProcessById(worker).Kill();
        controller.WaitForExit();
        // Nine seconds pass before the status is observed; the test expects this to be long enough
        // for ObserveRenderState to judge the stale status interrupted.
        Thread.Sleep(9000);
        Receipt seen = Status(job);
        // The assertion reads seen, so the phase it checks is the one ObserveRenderState leaves on
        // that object, not a fresh read of the file.
        JobFiles.ObserveRenderState(seen);
        Assert.Equal("interrupted", seen.phase);

        TestInstall.Result resumed = Verb("resume-interrupted", job);
        Assert.True(resumed.ExitCode == 0, resumed.Error);
        Receipt state = Status(job);
        Assert.Equal("completed", state.phase);
        Assert.True(state.resume_attempt >= 1);
        // resume-interrupted is expected to leave at least one resume log in the job folder.
        Assert.NotEmpty(JobFiles.ResumeLogs(folder));
    }

    [Fact]
    public void RepairFramesRendersTheMissingFramesAgain()
    {
        Preferences("{\"auto_make_mp4\":false}");
        string job = SubmitConfirmed("--frames", "6");
        Assert.Equal(0, Verb("run", job).ExitCode);
        string output = JobFiles.Read<RenderJob>(job).jobs[0].output_root;
        // Frame files are every non-JSON file, sorted by name; deleting the third leaves exactly
        // one missing frame.
        string[] frames = Directory.GetFiles(output).Where(f => !f.EndsWith(".json")).OrderBy(f => f).ToArray();
        File.Delete(frames[2]);

        // Inspect checks the job against the install folder and Create writes a separate repair
        // job. repair-frames runs that repair job, and its own status.json is the one checked.
        FrameRepairPlan plan = FrameRepair.Inspect(TestInstall.Folder, job).Result;
        string repair = FrameRepair.Create(plan);
        TestInstall.Result repaired = Verb("repair-frames", repair);
        Assert.True(repaired.ExitCode == 0, repaired.Error);
        // The repaired frame is written beside the original output, under SelvefenRepair.
        Assert.Single(Directory.GetFiles(Path.Combine(output, "SelvefenRepair"), Path.GetFileName(frames[2]), SearchOption.AllDirectories));
        Assert.Equal("completed", Status(repair).phase);
    }

    [Fact]
    public void RetryHandoffContinuesAfterTheEditorExitedWithAnError()
    {
        // The editor crashes while closing after the handoff (exit code 3); the run goes on and
        // then fails in the GPU step, before any worker, as its receipt cannot be written.
        Preferences("{\"auto_make_mp4\":false}");
        environment["SELVEFEN_STANDIN_EDITOR_EXIT"] = "3";
        string job = Confirmed("demo", new[] { "--frames", "3" }, Offscreen);
        // A directory at gpu.json's path makes writing that file fail, which forces the failure
        // into the GPU step; deleting the directory later lets the retry write it.
        string folder = Path.GetDirectoryName(job), blocked = Path.Combine(folder, "gpu.json");
        Directory.CreateDirectory(blocked);
        Assert.Equal(1, Verb("run", job).ExitCode);
        Assert.Equal("gpu", Status(job).failure_stage);
        // The editor's exit code from the first handoff is read back as an unsigned value and
        // survives the failed run.
        Assert.Equal(3u, JobFiles.PreviousHandoffExit(Status(job)));

        Directory.Delete(blocked);
        TestInstall.Result retry = Verb("retry-handoff", job);
        Assert.True(retry.ExitCode == 0, retry.Error);
        Receipt state = Status(job);
        Assert.Equal("completed", state.phase);
        Assert.Equal(3u, state.handoff_exit_code);
        // retry-handoff keeps the failed status as status-before-handoff-retry.json before it
        // continues.
        Assert.Equal("failed", JobFiles.Read<Receipt>(Path.Combine(folder, "status-before-handoff-retry.json")).phase);
    }

    [Fact]
    public void OpenCompletedProjectReopensTheEditor()
    {
        Preferences("{\"auto_make_mp4\":false}");
        string job = Confirmed("demo", new[] { "--frames", "2" }, Offscreen);
        // Before any run the job is not completed, so opening the project throws.
        Assert.Throws<InvalidOperationException>(() => new Controller(job, TestInstall.Folder).OpenCompletedProject());
        Assert.Equal(0, Verb("run", job).ExitCode);

        // CompletionView's 打开 UE 工程 starts the editor on the project again.
        using (Control owner = new Control()) Assert.True(CompletionView.TryOpenProject(owner, job, TestInstall.Folder));
        string log = JobFiles.ReadText(Path.Combine(Path.GetDirectoryName(job), "controller.log"));
        // The reopened editor's PID is taken from controller.log; if the line is missing, the
        // group is empty and int.Parse fails the test.
        int editor = int.Parse(System.Text.RegularExpressions.Regex.Match(log, @"Reopened editor PID (\d+)\.").Groups[1].Value);
        using (Process reopened = Process.GetProcessById(editor))
        {
            string editorLog = Path.Combine(Path.GetDirectoryName(JobFiles.Read<RenderJob>(job).project), "Saved", "Logs", "Demo.log");
            Stopwatch waited = Stopwatch.StartNew();
            // Waits up to 20 s for the editor's log to record the Demo project as open, and fails
            // early if the process exits first.
            while (!File.Exists(editorLog) || !JobFiles.ReadText(editorLog).Contains("LogSlate: Editor open: Demo"))
            {
                Assert.True(waited.Elapsed.TotalSeconds < 20 && !reopened.HasExited, "the editor did not open");
                Thread.Sleep(100);
            }
            // Killed here so that the reopened editor does not keep running after the test.
            reopened.Kill();
            reopened.WaitForExit();
        }
    }

    [Fact]
    public void RunClaimIsSingleUseAndRetryHandoffNeedsAFailedHandoff()
    {
        Preferences("{\"auto_make_mp4\":false}");
        string job = Confirmed("demo", new[] { "--frames", "2" }, Offscreen);
        Assert.Equal(0, Verb("run", job).ExitCode);
        // Taken after completion; if it is unchanged at the end, the refused verbs wrote no new
        // status.
        string updated = Status(job).updated_utc;

        // A second run meets the existing run.claim, exits 1 and names the claim file.
        TestInstall.Result again = Verb("run", job);
        Assert.Equal(1, again.ExitCode);
        Assert.Contains("run.claim", again.Error);
        // A completed job has no failed handoff to continue, so no retry claim is taken.
        Assert.Equal(1, Verb("retry-handoff", job).ExitCode);
        Assert.Equal(updated, Status(job).updated_utc);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(job), "handoff-retry.claim")));
    }

    [Fact]
    public void ChangedJobOrQueueIsRefused()
    {
        string job = Confirmed("demo", new[] { "--frames", "2" }, Offscreen);
        string folder = Path.GetDirectoryName(job);
        // Kept so job.json can be restored byte for byte for the queue half of the test.
        byte[] confirmed = File.ReadAllBytes(job);
        // A job.json changed after the confirmation no longer matches confirm.json: refused
        // before the run claims the job.
        File.AppendAllText(job, " ");
        TestInstall.Result changed = Verb("run", job);
        Assert.Equal(1, changed.ExitCode);
        Assert.Contains("没问题，开始渲染", changed.Error);
        Assert.False(File.Exists(Path.Combine(folder, "run.claim")));

        // A queue changed after submission fails its SHA-256 before the editor is asked to hand over.
        File.WriteAllBytes(job, confirmed);
        // Only the queue differs now, so the run gets as far as checking it, then fails and
        // records queue.utxt in the status message.
        File.AppendAllText(Path.Combine(folder, "queue.utxt"), " ");
        Assert.Equal(1, Verb("run", job).ExitCode);
        Receipt state = Status(job);
        Assert.Equal("failed", state.phase);
        Assert.Contains("queue.utxt", state.message);
        Assert.False(File.Exists(Path.Combine(folder, "ready.json")));
    }

    [Fact]
    public void CancelDuringEncodingKeepsTheImagesAndStopMarkersGateTheRetry()
    {
        // An encoder that never finishes holds the run in encoding_mp4.
        string job = Confirmed("demo", new[] { "--frames", "2" }, Offscreen);
        string folder = Path.GetDirectoryName(job);
        Ffmpeg("slow", "while :; do sleep 0.2; done");
        Task<TestInstall.Result> run = Task.Run(() => Verb("run", job));
        WaitForPhase(job, "encoding_mp4");
        JobFiles.Cancel(folder);
        // A cancel during encoding still exits 3, but the phase falls back to images_ready rather
        // than cancelled, so retry-video can use the frames.
        Assert.Equal(3, run.Result.ExitCode);
        Assert.Equal("images_ready", Status(job).phase);

        // An update's stop request newer than that status means the update is stopping the job
        // now; one left from before it is discarded with the cancel request by the retry.
        environment.Remove("PATH");
        string stop = Path.Combine(folder, "update-stop.request");
        // The stop file is written now, so its time is newer than status.json's updated_utc and
        // the retry refuses with exit 1.
        File.WriteAllText(stop, "");
        TestInstall.Result stopped = Verb("retry-video", job);
        Assert.Equal(1, stopped.ExitCode);
        Assert.Contains("任务正被安装更新停止。", stopped.Error);
        // Backdated to a minute before updated_utc, the stop file is stale; the retry then deletes
        // it and cancel.request and completes.
        File.SetLastWriteTimeUtc(stop, DateTime.Parse(Status(job).updated_utc).ToUniversalTime().AddMinutes(-1));
        TestInstall.Result retried = Verb("retry-video", job);
        Assert.True(retried.ExitCode == 0, retried.Error);
        Assert.Equal("completed", Status(job).phase);
        Assert.False(File.Exists(stop) || File.Exists(Path.Combine(folder, "cancel.request")));
    }

    [Fact]
    public void WorkerCrashFailsTheRunUnlessCrashRecoveryRestartsIt()
    {
        environment["SELVEFEN_STANDIN_FRAME_SECONDS"] = "0.3";
        Preferences("{\"auto_make_mp4\":false}");
        string plain = Confirmed("plain", new[] { "--frames", "6" }, Offscreen);
        // Without resume_on_crash, killing the worker fails the run at the rendering stage with
        // 137 in the message.
        Assert.Equal(1, RunKillingTheWorker(plain));
        Assert.Equal("rendering", Status(plain).failure_stage);
        Assert.Contains("137", Status(plain).message);

        // Overwrites the same preferences file, so only the second project's run has crash
        // recovery turned on.
        Preferences("{\"resume_on_crash\":true,\"auto_make_mp4\":false}");
        string recovered = Confirmed("recovered", new[] { "--frames", "6" }, Offscreen);
        Assert.Equal(0, RunKillingTheWorker(recovered));
        Receipt state = Status(recovered);
        Assert.Equal("completed", state.phase);
        // One killed worker leads to exactly one restart.
        Assert.Equal(1, state.resume_attempt);
        Assert.Contains("后台重启后已完成采集", state.resume_note);
    }

    /// <summary>
    /// Starts run, waits until the worker has written a file, kills the worker by the PID in
    /// status.json, and returns run's exit code.
    /// </summary>
    int RunKillingTheWorker(string job)
    {
        Task<TestInstall.Result> run = Task.Run(() => Verb("run", job));
        string progress = Path.Combine(Path.GetDirectoryName(job), "worker_progress.json");
        Stopwatch waited = Stopwatch.StartNew();
        while ((JobFiles.Find<Receipt>(progress)?.files_written ?? 0) < 1)
        {
            Assert.True(waited.Elapsed.TotalSeconds < 60);
            Thread.Sleep(100);
        }
        using (Process worker = Process.GetProcessById(Status(job).worker_pid.Value)) worker.Kill();
        return run.Result.ExitCode;
    }

    [Fact]
    public void StatusKeysAreTheOnesReceiptReads()
    {
        Preferences("{\"auto_make_mp4\":false}");
        // Without -SelvefenNoReopen the controller reopens the editor after an offscreen render.
        string job = Confirmed("demo", new[] { "--frames", "2" }, "-RenderOffScreen", "-Unattended");
        // The reopened editor inherits the controller's output, so that goes to a file here, not
        // to a pipe the test would read until the editor exits.
        string log = Path.Combine(root, "run.log");
        // sh execs mono with $0, $1 and $2 bound to the three arguments after the script, so
        // mono's output and everything it starts write to the log file.
        Assert.Equal(0, TestInstall.Run("sh", new[] { "-c", "exec mono $0 run $1 >$2 2>&1", TestInstall.Exe, job, log }, null, environment).ExitCode);
        Assert.True(Status(job).editor_reopened);
        var written = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(job), "status.json")));
        // Every key written to status.json must name a Receipt property; Except works one way, so
        // Receipt properties that are absent from the file are allowed.
        Assert.Empty(written.Keys.Except(typeof(Receipt).GetProperties().Select(property => property.Name)));
    }
}
