using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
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
    internal static string DemoProject(string folder, params string[] options) { return Ue("make-demo-project", folder, options); }

    /// <summary>Submits a job from the editor stand-in and returns its job.json.</summary>
    internal static string Submit(string project, params string[] editorArguments) { return Ue("submit-job", project, editorArguments); }

    /// <summary>Runs a stubs/ue script on first and the rest; returns what it printed.</summary>
    internal static string Ue(string script, string first, string[] rest, IDictionary<string, string> environment = null)
    {
        Result done = Run(Path.Combine(RepoRoot(), "stubs", "ue", script), new[] { first }.Concat(rest), null, environment);
        Assert.True(done.ExitCode == 0, done.Error);
        return done.Output.Trim();
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
    }

    /// <summary>
    /// The ids of the running processes whose /proc folder matches; a process that ends or cannot
    /// be read while match reads it does not match.
    /// </summary>
    internal static IEnumerable<int> Processes(Func<string, bool> match)
    {
        foreach (string entry in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(entry), out pid)) continue;
            bool found;
            try { found = match(entry); }
            catch (Exception gone) when (gone is IOException || gone is UnauthorizedAccessException) { found = false; }
            if (found) yield return pid;
        }
    }

    /// <summary>Kills the processes other than this one whose command line or environment names the folder.</summary>
    internal static void Kill(string folder)
    {
        int self = Process.GetCurrentProcess().Id;
        foreach (int pid in Processes(entry => (File.ReadAllText(Path.Combine(entry, "cmdline")) + "\0" + File.ReadAllText(Path.Combine(entry, "environ")))
            .Split('\0').Any(part => part.Contains(folder + "/") || part.EndsWith(folder))).Where(pid => pid != self))
        {
            try { using (Process left = Process.GetProcessById(pid)) left.Kill(); }
            catch (Exception gone) when (gone is ArgumentException || gone is InvalidOperationException || gone is System.ComponentModel.Win32Exception) { }
        }
    }

    /// <summary>Stops the interconnect session of each machine (a LOCALAPPDATA folder) below root as 断开 stops it.</summary>
    internal static void StopSessions(string root)
    {
        foreach (string folder in Directory.GetDirectories(root))
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", folder);
            try
            {
                var profile = InterconnectResume.Load();
                if (profile != null) InterconnectResume.Stop((string)profile["resume_id"]);
                for (int wait = 0; InterconnectResume.Running && wait < 150; wait++) Thread.Sleep(100);
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is CryptographicException) { }
        }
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

    [ThreadStatic] static List<Form> shown;

    /// <summary>
    /// Runs body on an STA thread of its own with the Loop context; rethrows its failure, or the
    /// first exception the message loop caught in an event handler. Forms Host made are disposed.
    /// </summary>
    internal static void Ui(Action body)
    {
        Exception failure = null;
        var thread = new Thread(() =>
        {
            bool install = WindowsFormsSynchronizationContext.AutoInstall;
            ThreadExceptionEventHandler escaped = (sender, args) => failure = failure ?? args.Exception;
            Application.ThreadException += escaped;
            shown = new List<Form>();
            try
            {
                // New controls would put Mono's context back in place of this one.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(new Loop());
                body();
            }
            catch (Exception ex) { failure = failure ?? ex; }
            finally
            {
                foreach (Form form in shown) form.Dispose();
                Application.ThreadException -= escaped;
                WindowsFormsSynchronizationContext.AutoInstall = install;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Pumps window messages and, on a Ui thread, posted continuations until done, or the time is
    /// up; without done, for the whole time.
    /// </summary>
    internal static bool Pump(int milliseconds, Func<bool> done = null)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            (SynchronizationContext.Current as Loop)?.Run();
            if (done != null && done()) return true;
            Thread.Sleep(20);
        }
        return done == null || done();
    }

    /// <summary>The monitor window on a Ui thread, shown as Program starts it; closed after body.</summary>
    internal static void Window(string selection, Action<MonitorWindow> body)
    {
        Ui(() =>
        {
            using (var window = new MonitorWindow(selection, Folder))
            {
                window.Show();
                Pump(1000);
                try { body(window); }
                finally { window.Close(); }
            }
        });
    }

    /// <summary>
    /// The view on a page of a shown window with the panel host that panels and confirmations use,
    /// as MonitorWindow adds its pages. The window is disposed when Ui ends.
    /// </summary>
    internal static Form Host(Control view, string page = "连接设备")
    {
        var form = new Form { Size = new Size(1200, 800) };
        var pages = new WorkspaceNavigation("主导航", true, 24);
        var host = new Panel { Text = page };
        pages.SetPages(host);
        form.Controls.Add(pages);
        var panels = new WorkspacePanels(form, pages);
        host.Controls.Add(view);
        shown.Add(form);
        form.Show();
        panels.AttachTo(form);
        Pump(200);
        return form;
    }

    internal static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }

    internal static Control Named(Control parent, string name) { return All(parent).First(c => c.AccessibleName == name); }
    internal static Button Button(Control parent, string text) { return All(parent).OfType<Button>().First(b => b.Text == text); }
    internal static string Labels(Control parent) { return string.Join("\n", All(parent).OfType<Label>().Select(l => l.Text)); }
}
