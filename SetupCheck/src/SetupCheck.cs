/*
 * Parses one command and returns an exit code: 0 for success, 3 for bad arguments or failure, 4
 * when a renderer is still busy or holds its files, and 6 when an existing shortcut or link is not
 * this program's. The default mode finds running copies of the given executable and stops them:
 * windowed processes are asked to close, and processes with an active job are cancelled through
 * their job folder. The processes get a shared grace period, then any survivors are killed and
 * their job status is rewritten. The mode then waits until the executable and the bundled Python
 * interpreter can be opened exclusively. Other modes manage the shortcut, open the program through
 * the desktop shell, check readiness for uninstall, or remove caches and user data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

/* Stops the installed renderer and waits until its owned files release their
 * handles. A zero exit code means the renderer and its interpreter are unlocked. */
internal static class SetupCheck {
    /// <summary>
    /// Pairs a renderer process with the job id and folder from its job file, so the status can be
    /// rewritten after the process is killed.
    /// </summary>
    private sealed class ActiveJob {
        public string Id;
        public string Folder;
    }

    /// <summary>
    /// Every mode except shortcut configuration and user-data removal takes the executable's
    /// absolute path as its last argument, and that path must end in the renderer's file name.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        try {
            if (args.Length == 4 && args[0] == "--configure-shortcut")
                return ConfigureShortcut(args[1], args[2], args[3]);
            if (args.Length == 1 && args[0] == "--clear-local-data") {
                UninstallCleanup.RemoveUserData(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                return 0;
            }
            bool openWithDesktop = args.Length == 2 && args[0] == "--open-with-desktop";
            bool checkClosed = args.Length == 2 && args[0] == "--check-uninstall";
            bool clearCache = args.Length == 2 && args[0] == "--clear-install-caches";
            bool waitWhenIdle = args.Length == 2 && args[0] == "--update-when-idle";
            // Zero arguments also fail here, which keeps the index below in range.
            if (args.Length != 1 && !openWithDesktop && !checkClosed &&
                !clearCache && !waitWhenIdle) {
                return 3;
            }
            string rawTarget = args[args.Length - 1];
            if (!Path.IsPathRooted(rawTarget)) return 3;
            string target = Path.GetFullPath(rawTarget);
            if (!string.Equals(Path.GetFileName(target), "PriveTor.exe",
                               StringComparison.OrdinalIgnoreCase)) {
                return 3;
            }
            if (openWithDesktop) return OpenWithDesktop(target);
            if (checkClosed) return CheckUninstall(target);
            if (clearCache) {
                UninstallCleanup.RemovePythonCaches(Path.GetDirectoryName(target));
                return 0;
            }

            // A pass that finds no matching process goes on to wait for the files. A pass that
            // stopped processes sleeps and checks again, and after three such passes the method
            // falls through to return 3.
            for (int attempt = 0; attempt < 3; attempt++) {
                if (waitWhenIdle && WindowsCommandLine.HasActiveRenderWork(target))
                    return 4;
                if (!StopInstalledProcesses(target)) return WaitForFiles(target) ? 0 : 3;
                Thread.Sleep(150);
            }
        } catch (Exception error) {
            Console.Error.WriteLine(error.Message);
        }
        return 3;
    }

    /// <summary>
    /// State "1" asks for the shortcut to exist and "0" for it to be absent. A shortcut that points
    /// elsewhere is never changed or deleted: it returns 6 when the shortcut is wanted and 0
    /// otherwise.
    /// </summary>
    private static int ConfigureShortcut(string link, string target, string state) {
        if (!Path.IsPathRooted(link) || !Path.IsPathRooted(target) ||
            !string.Equals(Path.GetExtension(link), ".lnk", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(target), "PriveTor.exe", StringComparison.OrdinalIgnoreCase) ||
            (state != "0" && state != "1")) {
            return 3;
        }
        link = Path.GetFullPath(link);
        target = Path.GetFullPath(target);
        bool desired = state == "1";
        bool exists = File.Exists(link);
        if (!desired && !exists) return 0;
        // A link at the shortcut path is left alone rather than followed or deleted.
        if (exists && (File.GetAttributes(link) & FileAttributes.ReparsePoint) != 0) {
            return desired ? 6 : 0;
        }

        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        dynamic shortcut = shell.CreateShortcut(link);
        if (exists) {
            if (!string.Equals((string)shortcut.TargetPath, target, StringComparison.OrdinalIgnoreCase))
                return desired ? 6 : 0;
            // A matching shortcut that is wanted is left as it is, so an existing one is not
            // rewritten.
            if (!desired) File.Delete(link);
            return 0;
        }
        if (!File.Exists(target)) return 3;
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = Path.GetDirectoryName(target);
        // The ",0" suffix selects the first icon in the executable.
        shortcut.IconLocation = target + ",0";
        shortcut.Description = "Selvefen 360 Render";
        shortcut.Save();
        return 0;
    }

    /* A running renderer from this install keeps the uninstall waiting. */
    private static int CheckUninstall(string target) {
        Process[] matches = FindRenderers();
        try {
            foreach (Process process in matches)
                if (Matches(process, target)) return 4;
        } finally {
            // The processes are disposed even when an early match returns 4.
            foreach (Process process in matches) process.Dispose();
        }
        string directory = Path.GetDirectoryName(target);
        /* Links in the install tree are refused before the uninstaller removes it. */
        EnsurePhysicalInstallDirectory(directory);
        // A missing interpreter counts as unlocked, so an install without it can still pass.
        bool unlocked = Unlocked(target) &&
                        Unlocked(Path.Combine(directory, "Post", "python", "python.exe"));
        return unlocked ? 0 : 4;
    }

    /* The install directory, its parents and every directory below Post and
     * licenses must be real directories rather than links. */
    private static void EnsurePhysicalInstallDirectory(string directory) {
        // The walk goes up to the root, so a link anywhere above the install directory is also
        // refused.
        for (DirectoryInfo current = new DirectoryInfo(directory); current != null; current = current.Parent) {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("安装目录包含目录链接：" + current.FullName);
        }
        Stack<string> pending = new Stack<string>();
        foreach (string name in new[] { "Post", "licenses" }) {
            string path = Path.Combine(directory, name);
            if (Directory.Exists(path)) pending.Push(path);
        }
        while (pending.Count > 0) {
            string folder = pending.Pop();
            // Each folder is checked before its children are listed, so the traversal never
            // descends through a link.
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("安装目录包含目录链接：" + folder);
            foreach (string child in Directory.EnumerateDirectories(folder)) pending.Push(child);
        }
    }

    /* Asks the desktop shell window to launch the renderer. */
    private static int OpenWithDesktop(string target) {
        if (!File.Exists(target)) return 3;
        Type shellType = Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"), true);
        dynamic shell = Activator.CreateInstance(shellType);
        object location = 0, root = null;
        int hwnd;
        dynamic desktop = shell.FindWindowSW(ref location, ref root, 8, out hwnd, 1);
        // A null window or a zero handle means no desktop window was found, so nothing is
        // launched.
        if (desktop == null || hwnd == 0)
            return 3;
        string folder = Path.GetDirectoryName(target);
        // The launch is requested from the desktop shell's window, and the program's folder is
        // passed as the working directory.
        desktop.Document.Application.ShellExecute(target, "", folder, "open", 1);
        return 0;
    }

    /// <summary>
    /// Returns false when no running copy of the target exists, which tells Main to start waiting
    /// for file handles. Returns true after matching processes were stopped, and throws
    /// TimeoutException if a killed process does not exit.
    /// </summary>
    private static bool StopInstalledProcesses(string target) {
        Process[] all = FindRenderers();
        List<Process> matching = new List<Process>();
        try {
            foreach (Process process in all) if (Matches(process, target)) matching.Add(process);
            if (matching.Count == 0) return false;
            // Command lines are read once per pass. If the query fails, the map is empty and every
            // process takes the close-window path.
            Dictionary<int, string> commands = ReadCommandLines();

            /* Processes without an active job are asked to close their window;
             * active jobs are cancelled through their job folder. */
            Dictionary<int, ActiveJob> active = new Dictionary<int, ActiveJob>();
            foreach (Process process in matching) {
                if (process.HasExited) continue;
                string command;
                ActiveJob job = commands.TryGetValue(process.Id, out command) ? GetActiveJob(process.Id, command) : null;
                if (job == null) {
                    try { process.CloseMainWindow(); } catch (InvalidOperationException) {
                        // The exception is swallowed only when the process exited in the meantime.
                        if (!process.HasExited) throw;
                    }
                    continue;
                }
                active.Add(process.Id, job);
                // The process is not closed here; the cancellation request in its job folder is
                // expected to end it within the grace period.
                JobFiles.CancelForUpgrade(job.Folder);
            }
            // All processes share one 8000 ms budget. For example, if the first wait uses 5000 ms,
            // the next one gets at most 3000 ms, and once the budget is spent the waits get 0 ms.
            Stopwatch graceful = Stopwatch.StartNew();
            foreach (Process process in matching)
                if (!process.HasExited) WaitForExit(process, (int)Math.Max(0,
                    8000 - graceful.ElapsedMilliseconds));

            List<Process> forced = new List<Process>();
            foreach (Process process in matching) {
                // Matches is false for processes that have exited, so only the ones still running
                // are killed.
                if (!Matches(process, target)) continue;
                try {
                    process.Kill();
                    forced.Add(process);
                } catch (InvalidOperationException) {
                    if (!process.HasExited) throw;
                } catch (Win32Exception) {
                    if (!process.HasExited) throw;
                }
            }
            foreach (Process process in forced) {
                if (!WaitForExit(process, 3000)) throw new TimeoutException("Selvefen process did not stop.");
                ActiveJob job;
                // Only killed processes that had an active job get their status rewritten; those
                // that exited on their own are expected to have written their own status.
                if (active.TryGetValue(process.Id, out job)) RecordCancellation(process.Id, job);
            }
            return true;
        } finally {
            foreach (Process process in all) process.Dispose();
        }
    }

    /* Under Mono a renderer's process image is the runtime, not PriveTor.exe; there the renderer
     * processes and their executable paths come from the Win32_Process rows, which name each
     * process after the assembly it runs. */
    private static Process[] FindRenderers() {
        // On Windows the processes are looked up by image name; otherwise the process ids come
        // from the WMI rows.
        if (Path.DirectorySeparatorChar == '\\') return Process.GetProcessesByName("PriveTor");
        List<Process> found = new List<Process>();
        foreach (int id in ReadCommandLines().Keys) {
            try { found.Add(Process.GetProcessById(id)); } catch (ArgumentException) { }
        }
        return found.ToArray();
    }

    private static string ImagePath(Process process) {
        // MainModule can throw for an inaccessible process, and Matches treats that as no match.
        if (Path.DirectorySeparatorChar == '\\') return process.MainModule.FileName;
        using (ManagementObjectSearcher search = new ManagementObjectSearcher(
               "SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE Name = 'PriveTor.exe'"))
        using (ManagementObjectCollection rows = search.Get())
            foreach (ManagementObject row in rows)
                using (row) if (Convert.ToInt32(row["ProcessId"]) == process.Id) return row["ExecutablePath"] as string;
        return null;
    }

    /* Mono does not wait on a process it did not start; there the wait polls HasExited. */
    private static bool WaitForExit(Process process, int milliseconds) {
        if (Path.DirectorySeparatorChar == '\\') return process.WaitForExit(milliseconds);
        Stopwatch waited = Stopwatch.StartNew();
        while (!process.HasExited && waited.ElapsedMilliseconds < milliseconds) Thread.Sleep(50);
        return process.HasExited;
    }

    /// <summary>
    /// A process that exits or cannot be inspected counts as not matching rather than failing the
    /// caller.
    /// </summary>
    private static bool Matches(Process process, string target) {
        try {
            return !process.HasExited && string.Equals(ImagePath(process), target,
                                                       StringComparison.OrdinalIgnoreCase);
        } catch (InvalidOperationException) { return false; }
          catch (Win32Exception) { return false; }
    }

    private static Dictionary<int, string> ReadCommandLines() {
        Dictionary<int, string> commands = new Dictionary<int, string>();
        try {
            using (ManagementObjectSearcher search = new ManagementObjectSearcher(
                   "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'PriveTor.exe'")) {
                using (ManagementObjectCollection rows = search.Get()) {
                    foreach (ManagementObject row in rows) {
                        using (row) {
                            // The command line can be null when it is unavailable; a later row
                            // with the same id replaces an earlier one.
                            commands[Convert.ToInt32(row["ProcessId"])] = row["CommandLine"] as string;
                        }
                    }
                }
            }
        } catch (ManagementException error) {
            Console.Error.WriteLine(error.Message);
        } catch (UnauthorizedAccessException error) {
            Console.Error.WriteLine(error.Message);
        }
        return commands;
    }

    /// <summary>
    /// Treats a command line as a job only when it has exactly three words: the program, one of
    /// five job verbs, and an absolute path to an existing job file.
    /// </summary>
    private static ActiveJob GetActiveJob(int pid, string command) {
        string[] words = WindowsCommandLine.Split(command);
        if (words.Length != 3 ||
            (!string.Equals(words[1], "run", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(words[1], "resume-interrupted", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(words[1], "retry-video", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(words[1], "repair-frames", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(words[1], "retry-handoff", StringComparison.OrdinalIgnoreCase)) ||
            !Path.IsPathRooted(words[2]) || !File.Exists(words[2])) return null;
        try {
            RenderJob job = JobFiles.Read<RenderJob>(words[2]);
            string folder = JobFiles.ValidateLocation(words[2], job);
            Receipt receipt = JobFiles.Find<Receipt>(Path.Combine(folder, "status.json"));
            // A missing status file still counts as active. A status from another job or another
            // controller process, or one in an ended phase, means there is no job to cancel.
            if (receipt != null && (receipt.job_id != job.job_id ||
                                    receipt.controller_pid != pid ||
                                    JobFiles.HasEnded(receipt.phase))) return null;
            return new ActiveJob { Id = job.job_id, Folder = folder };
        } catch (ArgumentException error) {
            Console.Error.WriteLine(error.Message);
        } catch (InvalidOperationException error) {
            Console.Error.WriteLine(error.Message);
        } catch (IOException error) {
            Console.Error.WriteLine(error.Message);
        } catch (UnauthorizedAccessException error) {
            Console.Error.WriteLine(error.Message);
        }
        // Read or validation errors are reported and make the process count as having no job, so
        // it is asked to close its window.
        return null;
    }

    private static void RecordCancellation(int pid, ActiveJob job) {
        string status = Path.Combine(job.Folder, "status.json");
        Receipt current = JobFiles.Find<Receipt>(status);
        // The status is read again after the kill and is left untouched unless it still belongs to
        // this job and controller and has not ended.
        if (current != null && (current.job_id != job.Id || current.controller_pid != pid ||
                                JobFiles.HasEnded(current.phase))) return;
        /* A job stopped while encoding keeps its verified images for a retry. */
        Receipt encodingResult = current != null && current.phase == "encoding_mp4"
            ? JobFiles.Find<Receipt>(Path.Combine(job.Folder, "result.json")) : null;
        // Images count as ready only when the result file is for the same job, reports success and
        // wrote at least one file.
        bool imagesReady = encodingResult != null && encodingResult.job_id == job.Id &&
                           encodingResult.success && encodingResult.files_written > 0;
        JobFiles.Write(status, new {
            job_id = job.Id,
            phase = imagesReady ? "images_ready" : "cancelled",
            message = imagesReady ? "安装更新停止了 MP4 合成。已验收的成品图像可用于重试。" :
                "任务已随安装更新停止。输出目录中的文件已保留。",
            failure_stage = imagesReady ? "encoding_mp4" : null,
            updated_utc = JobFiles.Utc(),
            controller_pid = pid,
            exit_code = (int?)null,
            success = false
        }, false);
    }

    /// <summary>
    /// Polls every 100 ms for up to 5 seconds until both files are unlocked.
    /// </summary>
    private static bool WaitForFiles(string target) {
        string python = Path.Combine(Path.GetDirectoryName(target), "Post", "python", "python.exe");
        Stopwatch wait = Stopwatch.StartNew();
        while (wait.Elapsed.TotalSeconds < 5) {
            if (Unlocked(target) && Unlocked(python)) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>
    /// An open without sharing fails while any other handle is open. A file that does not exist
    /// counts as unlocked.
    /// </summary>
    private static bool Unlocked(string file) {
        try {
            if (File.Exists(file))
                using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            return true;
        } catch (IOException) { return false; }
          catch (UnauthorizedAccessException) { return false; }
    }
}
