using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Each verb runs as PriveTor.exe <verb> <job.json> on a job the editor stand-in submitted.
public sealed class RenderVerbTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "renderverbs-" + Guid.NewGuid().ToString("N"));
    readonly Dictionary<string, string> environment = new Dictionary<string, string>();

    public RenderVerbTests()
    {
        Directory.CreateDirectory(root);
        // The controller's preferences.json is read from this folder.
        environment["XDG_DATA_HOME"] = Path.Combine(root, "data");
    }

    public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

    string SubmitConfirmed(params string[] projectOptions)
    {
        string job = TestInstall.Submit(TestInstall.DemoProject(root, projectOptions), "-RenderOffScreen", "-Unattended", "-SelvefenNoReopen");
        new RenderReview(job).Confirm(0);
        return job;
    }

    TestInstall.Result Verb(string verb, string job)
    {
        return TestInstall.Run("mono", new[] { TestInstall.Exe, verb, job }, null, environment);
    }

    static Receipt Status(string job) { return JobFiles.Read<Receipt>(Path.Combine(Path.GetDirectoryName(job), "status.json")); }

    void Preferences(string json)
    {
        string folder = Path.Combine(root, "data", "SelvefenRender");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "preferences.json"), json);
    }

    static void WaitForPhase(string job, string phase)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (Status(job).phase != phase)
        {
            Assert.True(waited.Elapsed.TotalSeconds < 120, "phase " + Status(job).phase);
            Thread.Sleep(200);
        }
    }

    [Fact]
    public void RunRendersTheConfirmedJobAndEncodesTheVideo()
    {
        string job = SubmitConfirmed("--frames", "6");
        TestInstall.Result run = Verb("run", job);

        Assert.True(run.ExitCode == 0, run.Error);
        Receipt state = Status(job);
        Assert.Equal("completed", state.phase);
        Assert.False(state.editor_reopened);
        string folder = Path.GetDirectoryName(job);
        Assert.True(JobFiles.Find<Receipt>(Path.Combine(folder, "result.json")).success);
        Assert.True(File.Exists(Path.Combine(folder, "video-result.json")));
    }

    [Fact]
    public void RunWithoutConfirmationIsRefusedOnStderr()
    {
        string job = TestInstall.Submit(TestInstall.DemoProject(root), "-RenderOffScreen", "-Unattended", "-SelvefenNoReopen");
        TestInstall.Result run = Verb("run", job);
        Assert.NotEqual(0, run.ExitCode);
        Assert.Contains("没问题，开始渲染", run.Error);
        TestInstall.Result relative = Verb("run", "job.json");
        Assert.NotEqual(0, relative.ExitCode);
        Assert.Contains("job.json", relative.Error);
    }

    [Fact]
    public void CancelRequestDuringRenderingEndsCancelled()
    {
        environment["SELVEFEN_STANDIN_FRAME_SECONDS"] = "1";
        string job = SubmitConfirmed("--frames", "60");
        var run = System.Threading.Tasks.Task.Run(() => Verb("run", job));
        WaitForPhase(job, "rendering");
        JobFiles.Cancel(Path.GetDirectoryName(job));

        Assert.Equal(3, run.Result.ExitCode);
        Assert.Equal("cancelled", Status(job).phase);
    }

    [Fact]
    public void RetryVideoEncodesImagesReadyAgain()
    {
        // An ffmpeg that always fails leaves the verified images ready for the retry.
        string broken = Path.Combine(root, "broken");
        Directory.CreateDirectory(broken);
        File.WriteAllText(Path.Combine(broken, "ffmpeg"), "#!/bin/sh\nexit 1\n");
        Process.Start("chmod", "+x " + Path.Combine(broken, "ffmpeg")).WaitForExit();
        string job = SubmitConfirmed("--frames", "4");
        environment["PATH"] = broken + ":" + Path.Combine(TestInstall.RepoRoot(), "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        Assert.Equal(6, Verb("run", job).ExitCode);
        Assert.Equal("images_ready", Status(job).phase);
        Assert.True(JobFiles.CanRetryVideo(Status(job)));

        environment.Remove("PATH");
        TestInstall.Result retry = Verb("retry-video", job);
        Assert.True(retry.ExitCode == 0, retry.Error);
        Assert.Equal("completed", Status(job).phase);
    }

    [Fact]
    public void ResumeInterruptedContinuesAWorkerThatDied()
    {
        Preferences("{\"resume_on_crash\":true,\"auto_make_mp4\":false}");
        environment["SELVEFEN_STANDIN_FRAME_SECONDS"] = "0.5";
        string job = SubmitConfirmed("--frames", "12");
        Process controller = Process.Start(new ProcessStartInfo("mono", "\"" + TestInstall.Exe + "\" run \"" + job + "\"")
            { UseShellExecute = false, EnvironmentVariables = { ["XDG_DATA_HOME"] = environment["XDG_DATA_HOME"],
                ["SELVEFEN_STANDIN_FRAME_SECONDS"] = "0.5", ["PATH"] = Path.Combine(TestInstall.RepoRoot(), "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH") } });
        WaitForPhase(job, "rendering");
        string folder = Path.GetDirectoryName(job);
        Stopwatch waited = Stopwatch.StartNew();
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
        Thread.Sleep(9000);
        Receipt seen = Status(job);
        JobFiles.ObserveRenderState(seen);
        Assert.Equal("interrupted", seen.phase);

        TestInstall.Result resumed = Verb("resume-interrupted", job);
        Assert.True(resumed.ExitCode == 0, resumed.Error);
        Receipt state = Status(job);
        Assert.Equal("completed", state.phase);
        Assert.True(state.resume_attempt >= 1);
        Assert.NotEmpty(JobFiles.ResumeLogs(folder));
    }

    [Fact]
    public void RepairFramesRendersTheMissingFramesAgain()
    {
        Preferences("{\"auto_make_mp4\":false}");
        string job = SubmitConfirmed("--frames", "6");
        Assert.Equal(0, Verb("run", job).ExitCode);
        string output = JobFiles.Read<RenderJob>(job).jobs[0].output_root;
        string[] frames = Directory.GetFiles(output).Where(f => !f.EndsWith(".json")).OrderBy(f => f).ToArray();
        File.Delete(frames[2]);

        FrameRepairPlan plan = FrameRepair.Inspect(TestInstall.Folder, job).Result;
        string repair = FrameRepair.Create(plan);
        TestInstall.Result repaired = Verb("repair-frames", repair);
        Assert.True(repaired.ExitCode == 0, repaired.Error);
        // The repaired frame is written beside the original output, under SelvefenRepair.
        Assert.Single(Directory.GetFiles(Path.Combine(output, "SelvefenRepair"), Path.GetFileName(frames[2]), SearchOption.AllDirectories));
        Assert.Equal("completed", Status(repair).phase);
    }
}
