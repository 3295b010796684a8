/*
 * Splits command lines with the Windows shell parser and uses a WMI process query to tell whether
 * another process of the same executable is running a render-related subcommand.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

static class WindowsCommandLine {
	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	static extern IntPtr CommandLineToArgvW(string command, out int count);
	[DllImport("kernel32.dll")]
	static extern IntPtr LocalFree(IntPtr memory);

	/// <summary>
	/// Empty input or a parse failure yields an empty array; each string is copied out before the
	/// shell-allocated block is freed in finally.
	/// </summary>
	public static string[] Split(string command) {
		if (string.IsNullOrWhiteSpace(command)) return new string[0];
		int count;
		IntPtr args = CommandLineToArgvW(command, out count);
		if (args == IntPtr.Zero) return new string[0];
		try {
			string[] result = new string[count];
			for (int index = 0; index < count; index++)
				result[index] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(args, index * IntPtr.Size));
			return result;
		} finally {
			LocalFree(args);
		}
	}

	/// <summary>
	/// Processes match on full executable path, ignoring case. args[0] is the program itself, so
	/// the subcommand checked case-insensitively is args[1].
	/// </summary>
	internal static bool HasActiveRenderWork(string executable) {
		string expected = Path.GetFullPath(executable);
		using (var search = new ManagementObjectSearcher(
			"SELECT ExecutablePath, CommandLine FROM Win32_Process WHERE Name = 'PriveTor.exe'"))
		using (var processes = search.Get())
			foreach (ManagementObject process in processes) using (process) {
				if (!string.Equals(process["ExecutablePath"] as string, expected,
					StringComparison.OrdinalIgnoreCase)) continue;
				var args = Split(process["CommandLine"] as string);
				if (args.Length >= 2 && (args[1].ToLowerInvariant() == "run"
					|| args[1].ToLowerInvariant() == "post"
					|| args[1].ToLowerInvariant() == "resume-interrupted"
					|| args[1].ToLowerInvariant() == "retry-video"
					|| args[1].ToLowerInvariant() == "repair-frames"
					|| args[1].ToLowerInvariant() == "retry-handoff"))
					return true;
			}
		return false;
	}
}
