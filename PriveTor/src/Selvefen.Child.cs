using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Selvefen
{
    /// <summary>
    /// A UE worker or Post script started without a window. Its stdout and stderr both go into one
    /// log file, which stays readable while the child runs.
    /// </summary>
    sealed class Child : IDisposable
    {
        readonly Process process;
        readonly FileStream log;
        readonly Thread[] pumps;

        public Child(string executable, string arguments, string workingDirectory, string workerJob, string logPath)
        {
            // The path is started directly, not through the shell, so the executable named in the
            // job is the one that runs.
            var info = new ProcessStartInfo { FileName = executable, Arguments = arguments, WorkingDirectory = workingDirectory,
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Only the UE worker is told its job file. Any other child must not pass for a worker,
            // even if this process inherited the variable.
            if (string.IsNullOrEmpty(workerJob)) info.EnvironmentVariables.Remove("SELVEFEN_WORKER_JOB");
            else info.EnvironmentVariables["SELVEFEN_WORKER_JOB"] = workerJob;
            // Read sharing lets the controller read the log during the run; delete sharing lets it
            // archive the log once the child is gone.
            log = new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            try { process = Process.Start(info); }
            catch { log.Dispose(); throw; }
            pumps = new[] { Pump(process.StandardOutput.BaseStream), Pump(process.StandardError.BaseStream) };
        }

        public int Id { get { return process.Id; } }
        /// <summary>Exit codes are unsigned, so Windows status codes such as 0xC000013A keep their value.</summary>
        public uint ExitCode { get { return unchecked((uint)process.ExitCode); } }

        /// <summary>True once the child has exited and its output has reached the log.</summary>
        public bool Wait(int milliseconds)
        {
            if (!process.WaitForExit(milliseconds)) return false;
            // The output is complete when both pipes close. A grandchild that inherited them can
            // keep them open after the child exits, so the copy gets at most two more seconds.
            var drain = Stopwatch.StartNew();
            foreach (Thread pump in pumps) pump.Join(Math.Max(0, 2000 - (int)drain.ElapsedMilliseconds));
            return true;
        }

        public void Stop()
        {
            // A child that exits on its own in the meantime needs no stop; Windows refuses to
            // terminate a process that is already exiting.
            try { if (!process.HasExited) process.Kill(); }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
        }

        public void Dispose()
        {
            // A child still running when its owner gives up, for example after the heartbeat
            // timeout, is stopped, so a retry never runs beside the old UE.
            if (!process.HasExited) { Stop(); Wait(10000); }
            lock (log) log.Dispose();
            process.Dispose();
        }

        Thread Pump(Stream source)
        {
            var thread = new Thread(() =>
            {
                var buffer = new byte[8192];
                int read;
                try
                {
                    // Bytes are copied unchanged and flushed at once, so a reader of the log sees
                    // each line as soon as the child writes it.
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        lock (log) { log.Write(buffer, 0, read); log.Flush(); }
                }
                // Dispose closes the log and the pipes; the copy then simply ends.
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }
    }
}
