using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The build output as the README starts it: out/PriveTor is the install, stubs/bin is on PATH.
static class TestInstall
{
    internal static string RepoRoot()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "Directory.Build.props"))) folder = Path.GetDirectoryName(folder);
        return folder;
    }

    internal static string Folder { get { return Path.Combine(RepoRoot(), "out", "PriveTor"); } }
    internal static string Exe { get { return Path.Combine(Folder, "PriveTor.exe"); } }

    internal sealed class Result
    {
        public int ExitCode;
        public string Output, Error;
    }

    /// <summary>Runs a program with the stand-ins on PATH, optionally feeding stdin.</summary>
    internal static Result Run(string program, IEnumerable<string> arguments, string input = null,
        IDictionary<string, string> environment = null, int timeoutMs = 180000)
    {
        StringBuilder line = new StringBuilder();
        foreach (string argument in arguments) line.Append(Selvefen.Win.Quote(argument)).Append(' ');
        ProcessStartInfo start = new ProcessStartInfo(program, line.ToString().TrimEnd())
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        start.EnvironmentVariables["PATH"] = Path.Combine(RepoRoot(), "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        if (environment != null) foreach (var pair in environment) start.EnvironmentVariables[pair.Key] = pair.Value;
        using (Process process = Process.Start(start))
        {
            Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
            if (input != null) process.StandardInput.Write(input);
            process.StandardInput.Close();
            if (!process.WaitForExit(timeoutMs)) { process.Kill(); throw new TimeoutException(program + " " + line); }
            process.WaitForExit();
            return new Result { ExitCode = process.ExitCode, Output = output.Result, Error = error.Result };
        }
    }

    internal static Result PriveTor(params string[] arguments)
    {
        List<string> all = new List<string> { Exe };
        all.AddRange(arguments);
        return Run("mono", all);
    }

    /// <summary>Makes the demo project with stubs/ue and returns its .uproject.</summary>
    internal static string DemoProject(string folder, params string[] options)
    {
        List<string> all = new List<string> { folder };
        all.AddRange(options);
        Result made = Run(Path.Combine(RepoRoot(), "stubs", "ue", "make-demo-project"), all);
        Assert.True(made.ExitCode == 0, made.Error);
        return made.Output.Trim();
    }

    /// <summary>Submits a job from the editor stand-in and returns its job.json.</summary>
    internal static string Submit(string project, params string[] editorArguments)
    {
        List<string> all = new List<string> { project };
        all.AddRange(editorArguments);
        Result submitted = Run(Path.Combine(RepoRoot(), "stubs", "ue", "submit-job"), all);
        Assert.True(submitted.ExitCode == 0, submitted.Error);
        return submitted.Output.Trim();
    }

    /// <summary>
    /// Continuations that the controls' async handlers post, run by Pump on the test's UI thread.
    /// Mono's WindowsFormsSynchronizationContext posts to one control for the whole process, made on
    /// the first thread that made a control, so each UI thread has a context of its own instead.
    /// </summary>
    sealed class Loop : SynchronizationContext
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<Action> posted = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        public override void Post(SendOrPostCallback callback, object state) { posted.Enqueue(() => callback(state)); }
        public override void Send(SendOrPostCallback callback, object state) { callback(state); }
        internal void Run() { Action next; while (posted.TryDequeue(out next)) next(); }
    }

    /// <summary>Runs body on an STA thread of its own with the Loop context; rethrows its failure.</summary>
    internal static void Ui(Action body)
    {
        Exception failure = null;
        var thread = new Thread(() =>
        {
            bool install = WindowsFormsSynchronizationContext.AutoInstall;
            try
            {
                // New controls would put Mono's context back in place of this one.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(new Loop());
                body();
            }
            catch (Exception ex) { failure = ex; }
            finally { WindowsFormsSynchronizationContext.AutoInstall = install; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure != null) throw new Exception(failure.Message, failure);
    }

    /// <summary>Pumps window messages and posted continuations until done, or the time is up.</summary>
    internal static bool Pump(int milliseconds, Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            ((Loop)SynchronizationContext.Current).Run();
            if (done()) return true;
            Thread.Sleep(20);
        }
        return done();
    }
}
