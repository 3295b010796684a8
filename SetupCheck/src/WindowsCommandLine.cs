/*
 * Splits Windows command lines with the shell's own parser, and uses that to tell whether a
 * process with a fixed image name, running from a given executable path, was started with one of
 * several render-related verbs. Split copies each parsed argument into a managed string;
 * HasActiveRenderWork enumerates processes through WMI and passes each command line to Split.
 */
using System;
using System.Runtime.InteropServices;
using System.Management;
using System.IO;

internal static class WindowsCommandLine
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CommandLineToArgvW(string command, out int count);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    public static string[] Split(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return new string[0];
        }
        int count;
        // The API returns one block holding an array of pointers to the argument strings; each
        // pointer is read at its offset and copied, then the whole block is freed in the finally,
        // even if copying throws.
        var memory = CommandLineToArgvW(command, out count);
        if (memory == IntPtr.Zero)
        {
            return new string[0];
        }
        try
        {
            var items = new string[count];
            for (int i = 0; i < count; i++)
            {
                items[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(memory, i * IntPtr.Size));
            }
            return items;
        }
        finally
        {
            LocalFree(memory);
        }
    }

    internal static bool HasActiveRenderWork(string executable)
    {
        var path = Path.GetFullPath(executable);
        using (var searcher = new ManagementObjectSearcher(
            "SELECT ExecutablePath, CommandLine FROM Win32_Process WHERE Name = 'PriveTor.exe'"))
        using (var processes = searcher.Get())
        {
            foreach (ManagementObject process in processes)
            using (process)
            {
                // A process whose path cannot be read yields null and is skipped; the full-path
                // comparison ignores case.
                if (!string.Equals(process["ExecutablePath"] as string, path, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var arguments = Split(process["CommandLine"] as string);
                if (arguments.Length >= 2)
                {
                    // Index 0 is the program itself, so the verb is the second argument; the first
                    // listed verb found returns at once.
                    switch (arguments[1].ToLowerInvariant())
                    {
                        case "run":
                        case "post":
                        case "resume-interrupted":
                        case "retry-video":
                        case "repair-frames":
                        case "retry-handoff":
                            return true;
                    }
                }
            }
        }
        return false;
    }
}
