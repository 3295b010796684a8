// Stand-in for Windows WMI under Mono: the Win32_Process class, read from /proc.
// ProcessId (uint), Name, ExecutablePath and CommandLine. A process run by an interpreter (mono,
// sh/bash/dash, python) stands for the assembly or script it runs, the way the program is its own
// process on Windows: Name is the script's file name, ExecutablePath its absolute path, and
// CommandLine its argv from the script on, joined by the Windows quoting rules with argv[0] as
// the quoted executable path, so CommandLineToArgvW splits it back into the same arguments.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    static class ProcessTable
    {
        internal static readonly HashSet<string> Properties = new HashSet<string>(
            new[] { "ProcessId", "Name", "ExecutablePath", "CommandLine" }, StringComparer.OrdinalIgnoreCase);

        static readonly Regex Interpreter = new Regex(
            @"^(?:(?<mono>mono(?:-sgen)?)|(?<shell>sh|bash|dash)|(?<python>python[0-9.]*))$");

        internal static IEnumerable<Dictionary<string, object>> Read()
        {
            var pids = new List<uint>();
            foreach (string entry in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (uint.TryParse(Path.GetFileName(entry), NumberStyles.None, CultureInfo.InvariantCulture, out pid))
                    pids.Add(pid);
            }
            pids.Sort();
            foreach (uint pid in pids)
            {
                Dictionary<string, object> process = Describe(pid);
                if (process != null) yield return process;
            }
        }

        static Dictionary<string, object> Describe(uint pid)
        {
            string dir = "/proc/" + pid.ToString(CultureInfo.InvariantCulture) + "/";
            byte[] comm = ReadBytes(dir + "comm");
            if (comm == null) return null; // exited while the table was read
            string[] argv = ReadArgv(dir + "cmdline");
            string exe = ReadLink(dir + "exe");
            if (exe != null && exe.EndsWith(" (deleted)", StringComparison.Ordinal))
                exe = exe.Substring(0, exe.Length - " (deleted)".Length);

            string image = exe ?? (argv.Length > 0 ? argv[0] : null);
            int script = ScriptIndex(image == null ? null : Path.GetFileName(image), argv);
            string name, path;
            if (script > 0)
            {
                path = Absolute(argv[script], dir);
                name = Path.GetFileName(argv[script]);
                argv = Tail(argv, script);
            }
            else
            {
                path = exe;
                name = exe != null ? Path.GetFileName(exe) : Encoding.UTF8.GetString(comm).TrimEnd('\n');
            }

            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["ProcessId"] = pid,
                ["Name"] = name,
                ["ExecutablePath"] = path,
                ["CommandLine"] = argv.Length == 0 ? null : Join(path ?? argv[0], argv),
            };
        }

        // Where the script stands in an interpreter's argv, after the interpreter's own options;
        // -1 when the process is no interpreter or runs no script file (sh -c, python -c/-m, stdin).
        static int ScriptIndex(string image, string[] argv)
        {
            Match kind = Interpreter.Match(image ?? "");
            if (!kind.Success) return -1;
            for (int i = 1; i < argv.Length; i++)
            {
                string arg = argv[i];
                if (arg.Length == 0) return -1;
                if (kind.Groups["mono"].Success)
                {
                    if (arg[0] != '-') return i;
                    if (arg == "--config") i++; // the only mono option with a separate value
                }
                else if (kind.Groups["python"].Success)
                {
                    if (arg == "--") return i + 1 < argv.Length ? i + 1 : -1;
                    if (arg == "-") return -1;
                    if (arg[0] != '-') return i;
                    if (arg == "--check-hash-based-pycs") i++;
                    else if (!arg.StartsWith("--", StringComparison.Ordinal))
                        for (int k = 1; k < arg.Length; k++)
                        {
                            if (arg[k] == 'c' || arg[k] == 'm') return -1;
                            if (arg[k] == 'W' || arg[k] == 'X' || arg[k] == 'Q')
                            {
                                if (k == arg.Length - 1) i++; // value in the next argument
                                break;
                            }
                        }
                }
                else
                {
                    if (arg == "--" || arg == "-") return i + 1 < argv.Length ? i + 1 : -1;
                    if (arg[0] != '-' && arg[0] != '+') return i;
                    if (arg == "--rcfile" || arg == "--init-file") i++;
                    else if (!arg.StartsWith("--", StringComparison.Ordinal))
                        foreach (char flag in arg.Substring(1))
                        {
                            if (flag == 'c' || flag == 's') return -1;
                            if (flag == 'o' || flag == 'O') i++;
                        }
                }
            }
            return -1;
        }

        // A script named relative to the interpreter's working directory; null if that is unreadable.
        static string Absolute(string script, string dir)
        {
            try
            {
                if (Path.IsPathRooted(script)) return Path.GetFullPath(script);
                string cwd = ReadLink(dir + "cwd");
                return cwd == null ? null : Path.GetFullPath(Path.Combine(cwd, script));
            }
            catch (ArgumentException) { return null; }
        }

        // The inverse of CommandLineToArgvW: argv[0] is the quoted executable path; any other
        // argument that is empty or holds whitespace or a quote is quoted, with the backslashes
        // before a quote (or before the closing quote) doubled and the quote escaped.
        static string Join(string executable, string[] argv)
        {
            var line = new StringBuilder("\"").Append(executable).Append('"');
            for (int i = 1; i < argv.Length; i++)
            {
                string arg = argv[i];
                line.Append(' ');
                if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                {
                    line.Append(arg);
                    continue;
                }
                line.Append('"');
                int slashes = 0;
                foreach (char c in arg)
                {
                    if (c == '\\') { slashes++; continue; }
                    line.Append('\\', c == '"' ? 2 * slashes + 1 : slashes).Append(c);
                    slashes = 0;
                }
                line.Append('\\', 2 * slashes).Append('"');
            }
            return line.ToString();
        }

        static string[] Tail(string[] argv, int start)
        {
            var tail = new string[argv.Length - start];
            Array.Copy(argv, start, tail, 0, tail.Length);
            return tail;
        }

        static string[] ReadArgv(string file)
        {
            byte[] bytes = ReadBytes(file);
            if (bytes == null || bytes.Length == 0) return new string[0];
            string text = Encoding.UTF8.GetString(bytes);
            if (text.EndsWith("\0", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 1);
            return text.Split('\0');
        }

        // /proc files report a length of 0, so they are read to the end rather than by length.
        static byte[] ReadBytes(string file)
        {
            try
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
        static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        static string ReadLink(string link)
        {
            var buffer = new byte[4096];
            long length = readlink(link, buffer, (IntPtr)buffer.Length).ToInt64();
            return length <= 0 ? null : Encoding.UTF8.GetString(buffer, 0, (int)length);
        }
    }
}
