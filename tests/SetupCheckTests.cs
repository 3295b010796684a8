/*
 * Runs SetupCheck.exe from out/SetupCheck under mono against a temporary install folder and a
 * project with one job folder, and checks its exit codes and the files it changes. The renderer
 * file is a Python script started with python3, so that process's command line names the install's
 * PriveTor.exe; WriteStatus records that process as the job's controller_pid. These tests expect 0
 * for success, 3 for refused arguments or install trees, and 4 while a job is active. Dispose
 * kills that process if it is still running and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// SetupCheck.exe runs as the installer runs it: as a process, on folders each test makes.
public sealed class SetupCheckTests : IDisposable
{
    /// <summary>
    /// A 32-character hex id used as the job folder's name and written into job.json and
    /// status.json, so the three agree.
    /// </summary>
    const string JobId = "0123456789abcdef0123456789abcdef";
    readonly string root = Path.Combine(Path.GetTempPath(), "setupcheck-" + Guid.NewGuid().ToString("N"));
    readonly string install, renderer, project, jobFolder, jobFile;
    /// <summary>
    /// The process StartRenderer started most recently; Dispose kills it if the test left it alive.
    /// </summary>
    Process running;

    public SetupCheckTests()
    {
        install = Path.Combine(root, "install");
        renderer = Path.Combine(install, "PriveTor.exe");
        Directory.CreateDirectory(Path.Combine(install, "Post", "python"));
        File.WriteAllText(Path.Combine(install, "Post", "python", "python.exe"), "");
        // A stand-in renderer process: a script that the process table names PriveTor.exe.
        File.WriteAllText(renderer, "import time\ntime.sleep(120)\n");
        project = Path.Combine(root, "Demo", "Demo.uproject");
        jobFolder = Path.Combine(root, "Demo", "Saved", "SelvefenRender", JobId);
        jobFile = Path.Combine(jobFolder, "job.json");
        Directory.CreateDirectory(jobFolder);
        File.WriteAllText(project, "{}");
        // A minimal job.json with the schema version, the id and the project path; the job folder
        // sits under that project's Saved/SelvefenRender.
        File.WriteAllText(jobFile, "{\"schema_version\":1,\"job_id\":\"" + JobId + "\",\"project\":\"" +
            project + "\"}");
    }

    public void Dispose()
    {
        if (running != null && !running.HasExited) running.Kill();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// localData, when given, becomes XDG_DATA_HOME; otherwise the child inherits the runner's.
    /// Each argument is wrapped in double quotes on mono's command line, and a minute without exit
    /// fails the test.
    /// </summary>
    static int SetupCheck(string localData, params string[] arguments)
    {
        string exe = Path.Combine(TestInstall.RepoRoot(), "out", "SetupCheck", "SetupCheck.exe");
        StringBuilder line = new StringBuilder("\"" + exe + "\"");
        foreach (string argument in arguments) line.Append(" \"" + argument + "\"");
        ProcessStartInfo start = new ProcessStartInfo("mono", line.ToString()) { UseShellExecute = false };
        if (localData != null) start.EnvironmentVariables["XDG_DATA_HOME"] = localData;
        using (Process process = Process.Start(start))
        {
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    void StartRenderer(params string[] arguments)
    {
        // Arguments are joined as given, so callers quote paths themselves, as the tests do around
        // jobFile.
        running = Process.Start(new ProcessStartInfo("python3", "\"" + renderer + "\" " + string.Join(" ", arguments))
            { UseShellExecute = false });
        // Half a second for the process to start before SetupCheck looks for it.
        System.Threading.Thread.Sleep(500);
    }

    void WriteStatus(string phase)
    {
        // Needs StartRenderer to have run first, since running.Id links the status to that
        // process.
        File.WriteAllText(Path.Combine(jobFolder, "status.json"), "{\"job_id\":\"" + JobId + "\",\"phase\":\"" +
            phase + "\",\"controller_pid\":" + running.Id + "}");
    }

    Dictionary<string, object> Status()
    {
        // Read back as a plain dictionary, so the tests see exactly the keys SetupCheck wrote.
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
            File.ReadAllText(Path.Combine(jobFolder, "status.json")));
    }

    [Fact]
    public void StopCancelsTheActiveJobThroughItsFolderAndRecordsIt()
    {
        StartRenderer("run", "\"" + jobFile + "\"");
        WriteStatus("rendering");
        // While the job's status is rendering, both the idle-update check and the uninstall check
        // answer 4.
        Assert.Equal(4, SetupCheck(null, "--update-when-idle", renderer));
        Assert.Equal(4, SetupCheck(null, "--check-uninstall", renderer));

        // Without an option, SetupCheck stops the renderer: the process exits, cancel.request and
        // update-stop.request appear, and the status becomes cancelled with a timestamp.
        Assert.Equal(0, SetupCheck(null, renderer));
        Assert.True(running.HasExited);
        Assert.True(File.Exists(Path.Combine(jobFolder, "cancel.request")));
        Assert.True(File.Exists(Path.Combine(jobFolder, "update-stop.request")));
        var state = Status();
        Assert.Equal("cancelled", state["phase"]);
        Assert.NotNull(state["updated_utc"]);
        // With the renderer gone, the idle check now answers 0.
        Assert.Equal(0, SetupCheck(null, "--update-when-idle", renderer));
    }

    [Fact]
    public void StopDuringEncodingKeepsVerifiedImagesForTheVideoRetry()
    {
        StartRenderer("resume-interrupted", "\"" + jobFile + "\"");
        WriteStatus("encoding_mp4");
        // A successful result.json with three files written is in place, so stopping during
        // encoding is expected to keep images_ready and record encoding_mp4 as the failure stage.
        File.WriteAllText(Path.Combine(jobFolder, "result.json"),
            "{\"job_id\":\"" + JobId + "\",\"success\":true,\"files_written\":3}");

        Assert.Equal(0, SetupCheck(null, renderer));
        var state = Status();
        Assert.Equal("images_ready", state["phase"]);
        Assert.Equal("encoding_mp4", state["failure_stage"]);
    }

    [Fact]
    public void IdleRendererIsStoppedAndAnotherInstallIsLeftRunning()
    {
        // A copy in another folder; only processes of the checked install's PriveTor.exe are
        // expected to be stopped.
        string other = Path.Combine(root, "other", "PriveTor.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(other));
        File.Copy(renderer, other);
        using (Process foreign = Process.Start(new ProcessStartInfo("python3", "\"" + other + "\"") { UseShellExecute = false }))
        {
            // Started without arguments, so no job is named.
            StartRenderer();
            Assert.Equal(0, SetupCheck(null, renderer));
            Assert.True(running.HasExited);
            Assert.False(foreign.HasExited);
            foreign.Kill();
        }
    }

    [Fact]
    public void BadFormsAreRefused()
    {
        // Each of these is refused with 3: no arguments, a relative path, an exe with another
        // name, an extra argument, a .txt shortcut, and a .lnk shortcut with 2 as its last
        // argument.
        Assert.Equal(3, SetupCheck(null));
        Assert.Equal(3, SetupCheck(null, "relative/PriveTor.exe"));
        Assert.Equal(3, SetupCheck(null, Path.Combine(install, "Other.exe")));
        Assert.Equal(3, SetupCheck(null, "--check-uninstall", renderer, "extra"));
        Assert.Equal(3, SetupCheck(null, "--configure-shortcut", Path.Combine(root, "a.txt"), renderer, "1"));
        Assert.Equal(3, SetupCheck(null, "--configure-shortcut", Path.Combine(root, "a.lnk"), renderer, "2"));
    }

    [Fact]
    public void UninstallCheckRefusesALinkedFolderInTheInstallTree()
    {
        // A plain install tree passes; a symbolic link inside Post, here to a folder outside the
        // install, makes the same check answer 3.
        Assert.Equal(0, SetupCheck(null, "--check-uninstall", renderer));
        Directory.CreateDirectory(Path.Combine(root, "elsewhere"));
        Process.Start("ln", "-s \"" + Path.Combine(root, "elsewhere") + "\" \"" +
            Path.Combine(install, "Post", "linked") + "\"").WaitForExit();
        Assert.Equal(3, SetupCheck(null, "--check-uninstall", renderer));
    }

    [Fact]
    public void InstallCacheCleanupRemovesOnlyCachesOfExistingModules()
    {
        string post = Path.Combine(install, "Post"), cache = Path.Combine(post, "__pycache__");
        Directory.CreateDirectory(cache);
        File.WriteAllText(Path.Combine(post, "selvefen_post.py"), "");
        // The .pyc files compiled from selvefen_post.py, whose source exists, are removed; a .pyc
        // with no matching source and a non-.pyc file stay.
        string[] removed = { "selvefen_post.cpython-311.pyc", "selvefen_post.cpython-311.opt-1.pyc" };
        string[] kept = { "orphan.cpython-311.pyc", "notes.txt" };
        foreach (string name in removed) File.WriteAllText(Path.Combine(cache, name), "");
        foreach (string name in kept) File.WriteAllText(Path.Combine(cache, name), "");

        Assert.Equal(0, SetupCheck(null, "--clear-install-caches", renderer));
        foreach (string name in removed) Assert.False(File.Exists(Path.Combine(cache, name)));
        foreach (string name in kept) Assert.True(File.Exists(Path.Combine(cache, name)));
    }

    [Fact]
    public void LocalDataCleanupRemovesOnlyKnownFilesThenEmptyFolders()
    {
        string data = Path.Combine(root, "data"), settings = Path.Combine(data, "SelvefenRender");
        // A randomly named download folder under Updates that holds a .partial file.
        string updates = Path.Combine(settings, "Updates"), download = Path.Combine(updates, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(download);
        // The files the cleanup is expected to recognise, including a temp-named variant of
        // local-ai.json.
        string[] known = {
            Path.Combine(settings, "preferences.json"), Path.Combine(settings, "latest.json"),
            Path.Combine(settings, "local-ai.json." + Guid.NewGuid().ToString("N") + ".tmp"),
            Path.Combine(updates, "settings.json"),
            Path.Combine(download, "PriveTor-1.2.3-x64-setup.exe.partial")
        };
        foreach (string file in known) File.WriteAllText(file, "");
        string mine = Path.Combine(settings, "mine.txt");
        File.WriteAllText(mine, "");

        // Only the data root is given, with no install path; the unknown mine.txt keeps
        // SelvefenRender in place, while Updates, once emptied, is removed.
        Assert.Equal(0, SetupCheck(data, "--clear-local-data"));
        foreach (string file in known) Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(updates));
        Assert.True(File.Exists(mine));
    }
}
