using System;
using System.Diagnostics;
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

        public bool Exited { get { return process.HasExited; } }

        public uint ExitCode
        {
            get
            {
                try { return unchecked((uint)process.ExitCode); }
                // Unix lets only the parent read a process's exit code, and the editor is not this
                // process's child. Its exit then counts as a normal one.
                catch (InvalidOperationException) when (Environment.OSVersion.Platform == PlatformID.Unix) { return 0; }
            }
        }

        public void Dispose() { process.Dispose(); }

        static string ImagePath(int pid)
        {
            // The image path comes from WMI, as UeInspector reads the editors, so an editor run by
            // an interpreter is named by its own file rather than by the interpreter.
            using (var search = new ManagementObjectSearcher("SELECT ExecutablePath FROM Win32_Process WHERE ProcessId = '" + pid + "'"))
            using (var found = search.Get())
                foreach (ManagementObject row in found) using (row) return row["ExecutablePath"] as string;
            return null;
        }
    }
}
