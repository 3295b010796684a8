using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;

namespace Selvefen
{
    /// <summary>
    /// The editor that submitted a job, opened by PID and proved to be that editor by its image
    /// path and start time, so a reused PID never passes for it. The process stays open, so its
    /// exit code can still be read after it exits.
    /// </summary>
    sealed class EditorHandle : IDisposable
    {
        readonly Process process;
        uint? unixExit;

        /// <summary>
        /// creationTime is the editor's start as a UTC FILETIME (100 ns units since 1601). Throws
        /// ArgumentException when no such process exists, InvalidOperationException when it has
        /// exited or is another program, and Win32Exception when it cannot be opened.
        /// </summary>
        public EditorHandle(int pid, string executable, long creationTime)
        {
            process = Process.GetProcessById(pid);
            try
            {
                // Taking the handle first keeps the PID from being reused while it is checked, and
                // keeps the exit code readable later.
                IntPtr handle = process.Handle;
                long started = process.StartTime.ToUniversalTime().ToFileTimeUtc();
                // Windows records the start to 100 ns. Mono derives it from the uptime clock and
                // /proc ticks, which differ by milliseconds between readers, and a reader using
                // the whole-second boot time is off by up to a second. A PID reused within two
                // seconds of the editor's own start is impossible, since the editor ran long
                // enough to submit the job.
                if (process.HasExited || Math.Abs(started - creationTime) > 2 * TimeSpan.TicksPerSecond
                    || !string.Equals(ImagePath(pid), executable, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("原 UE 编辑器已退出，或此 PID 已属于其他进程。");
            }
            catch
            {
                process.Dispose();
                throw;
            }
        }

        public bool Exited { get { return process.HasExited || UnixExit() != null; } }

        public uint ExitCode
        {
            get
            {
                try { return unchecked((uint)process.ExitCode); }
                // Unix lets only the parent read a process's exit code, and the editor is not this
                // process's child. The status seen in /proc before the parent reaped the editor is
                // used; without one its exit counts as a normal one.
                catch (InvalidOperationException) when (Environment.OSVersion.Platform == PlatformID.Unix) { return UnixExit() ?? unixExit ?? 0; }
            }
        }

        /// <summary>
        /// On Unix, an exited process stays in /proc as a zombie until its parent reaps it, and
        /// /proc/&lt;pid&gt;/stat then shows state Z and its exit_code (field 52, as waitpid reports
        /// it). Returns the exit code, or 128 + the signal that ended it, as a shell shows it; null
        /// while the editor runs, after it was reaped, and on Windows. The value is kept for
        /// ExitCode, since the parent may reap the editor in between.
        /// </summary>
        uint? UnixExit()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) return null;
            string stat;
            try { stat = File.ReadAllText("/proc/" + process.Id.ToString(CultureInfo.InvariantCulture) + "/stat"); }
            catch (IOException) { return null; }
            // The name in parentheses may hold spaces, so the fields are counted after its last
            // ")": field 3 (state) comes first, so field 52 is the 50th.
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            if (fields[0] != "Z" || fields.Length < 50) return null;
            int status = int.Parse(fields[49], CultureInfo.InvariantCulture);
            // For example 768 is exit code 3, and 9 is SIGKILL, shown as 137.
            unixExit = (status & 0x7F) == 0 ? (uint)((status >> 8) & 0xFF) : 128u + (uint)(status & 0x7F);
            return unixExit;
        }

        public void Dispose() { process.Dispose(); }

        static string ImagePath(int pid)
        {
            // The image path comes from WMI, as ProjectStatus reads the editors, so an editor run by
            // an interpreter is named by its own file rather than by the interpreter.
            using (var search = new ManagementObjectSearcher("SELECT ExecutablePath FROM Win32_Process WHERE ProcessId = '" + pid + "'"))
            using (var found = search.Get())
                foreach (ManagementObject row in found) using (row) return row["ExecutablePath"] as string;
            return null;
        }
    }
}
