/*
 * Works out, for a chosen project file, how far its plugin has got: found, enabled, matching the
 * engine, built for Win64, and confirmed loaded by a running editor. Inspect reads the project
 * descriptor, looks for a matching editor process through a WMI query, resolves the engine folder,
 * then hands off to InspectPlugin, whose chain of early returns ends in InspectLog scanning the
 * editor log. Along the way CheckUpdate compares the installed plugin descriptor with the one
 * packaged in ReleaseInfo and attaches a PluginUpdate to the result. Separate entry points reuse
 * the same process query to tell whether the editor is open, bring its window forward, or report
 * what still uses the plugin before its files are replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

// Inspection status separates descriptors, launchers, processes, module files, and logs.
internal sealed class ProjectStatus
{
    // Legacy metadata matches plugins or releases published before the PriveTor rename.
    const string CombinedPlugin = ReleaseInfo.PluginName;
    /// <summary>
    /// The older plugin name; FindPlugin tries it after CombinedPlugin, and CheckUpdate always
    /// offers an update when it is the one found, whatever its version.
    /// </summary>
    const string LegacyPlugin = "SelvefenRenderBridge";
    /// <summary>
    /// Text is the short status line; Detail carries a path or extra lines, and the constructor
    /// appends the current and target plugin versions to it whenever an update is attached.
    /// </summary>
    public readonly string Text, Detail;
    /// <summary>
    /// True only when InspectLog finds the plugin's load confirmation in a running editor's log.
    /// </summary>
    public readonly bool Connected;
    public readonly PluginUpdate Update;
    /// <summary>
    /// Set only for the result that finds the plugin fully installed while no editor has the
    /// project open.
    /// </summary>
    public readonly PluginDescriptor OfflinePlugin;
    /// <summary>
    /// Set by Inspect after InspectPlugin returns; stays null when no plugin descriptor was found
    /// or an update is pending.
    /// </summary>
    public PluginDescriptor CurrentPlugin { get; private set; }
    public string EngineVersion { get; private set; }

    // Compares plugin locations, module DLLs, and the active editor.
    public static ProjectStatus Inspect(string project, bool checkConnection = true,
                                        PluginDescriptor updateTarget = null)
    {
        // An empty or missing project returns a plain status with no update, engine version or
        // plugin, before any file or process is touched.
        if (String.IsNullOrEmpty(project)) return new ProjectStatus("请先选择工程", "");
        if (!File.Exists(project))
            return new ProjectStatus("工程文件不存在", project);

        Descriptor descriptor = JobFiles.Read<Descriptor>(project);
        // With checkConnection false no process query runs, so the result can go no further than
        // the status for a project not yet open in an editor.
        Editor editor = checkConnection ? FindEditor(project) : null;
        // A running editor's own install folder wins over the descriptor's engine association, so
        // the plugin checks follow the engine actually in use.
        string engine = editor == null ? FindProjectEngine(project, descriptor) : editor.Engine;
        PluginDescriptor currentPlugin;
        ProjectStatus status = InspectPlugin(project, descriptor, editor, engine, updateTarget, out currentPlugin);
        status.CurrentPlugin = currentPlugin;
        // Filled even when the plugin check stopped early, since it depends only on the engine
        // folder and the association.
        status.EngineVersion = ReadEngineVersion(engine, descriptor.EngineAssociation);
        return status;
    }

    /// <summary>
    /// Prefers the engine's Build.version: Major 5, Minor 3, Patch 2 gives "5.3.2". Without an
    /// engine folder or a positive major version it parses the association instead, so "5.3" gives
    /// "5.3" and a non-numeric association gives null.
    /// </summary>
    internal static string ReadEngineVersion(string engine, string association)
    {
        if (engine != null)
        {
            EngineBuild build = JobFiles.Find<EngineBuild>(Path.Combine(
                engine, "Engine", "Build", "Build.version"));
            if (build != null && build.MajorVersion > 0)
                return String.Format("{0}.{1}.{2}",
                    build.MajorVersion, build.MinorVersion, build.PatchVersion);
        }
        Version version;
        return Version.TryParse(association, out version) ? version.ToString() : null;
    }

    static ProjectStatus InspectPlugin(string project, Descriptor descriptor, Editor editor,
                                       string engine, PluginDescriptor updateTarget,
                                       out PluginDescriptor currentPlugin)
    {
        currentPlugin = null;
        // An explicit updateTarget replaces the packaged descriptor as the version to compare
        // against, and its presence also switches CheckUpdate into online mode.
        PluginDescriptor packaged = updateTarget ?? ReleaseInfo.PackagedPlugin;
        // A pending update short-circuits everything else: the result carries a PluginUpdate with
        // no descriptor path and Pending set, so it counts neither as a first install nor as a
        // normal upgrade.
        if (PluginUpdater.HasPendingUpdate(project))
            return new ProjectStatus("插件更新待继续", project, false,
                new PluginUpdate("待恢复", VersionLabel(packaged), null, false, true));
        string directory = Path.GetDirectoryName(project);
        // Search order is the project's Plugins folder, then each AdditionalPluginDirectories
        // entry resolved against the project folder, then the engine's Plugins folder; the first
        // hit wins.
        string pluginPath = FindPlugin(Path.Combine(directory, "Plugins"));
        if (pluginPath == null && descriptor.AdditionalPluginDirectories != null)
            foreach (string relativeDirectory in descriptor.AdditionalPluginDirectories)
            {
                // Stops scanning once an earlier entry has produced a path; blank entries are
                // skipped rather than resolving to the project folder itself.
                if (pluginPath != null) break;
                if (!String.IsNullOrWhiteSpace(relativeDirectory))
                    pluginPath = FindPlugin(Path.GetFullPath(
                        Path.Combine(directory, relativeDirectory)));
            }
        if (pluginPath == null && engine != null)
            pluginPath = FindPlugin(Path.Combine(engine, "Engine", "Plugins"));
        if (pluginPath == null)
        {
            // When there is no packaged descriptor the label is empty and no PluginUpdate is
            // attached, so this status offers nothing to install.
            string available = VersionLabel(packaged);
            return new ProjectStatus("插件未安装",
                "在工程和可识别的 UE 插件目录中查找 " + CombinedPlugin + ".uplugin", false,
                String.IsNullOrEmpty(available) ? null : new PluginUpdate("未安装", available, null, false));
        }

        // The file name tells which plugin was found, CombinedPlugin or LegacyPlugin, and is what
        // the project's plugin list and the log are matched against.
        string pluginName = Path.GetFileNameWithoutExtension(pluginPath);
        PluginDescriptor plugin = JobFiles.Read<PluginDescriptor>(pluginPath);
        if (plugin == null)
            throw new InvalidDataException("无法读取已安装的插件版本。" + Environment.NewLine + pluginPath);
        currentPlugin = plugin;
        string version = VersionLabel(plugin);
        string versionSuffix = version.Length == 0 ? "" : " · " + version;
        // Computed before the remaining checks so every later status, failures included, still
        // carries the update offer.
        PluginUpdate update = CheckUpdate(pluginPath, pluginName, plugin, packaged,
            updateTarget != null);
        // Only an explicit Enabled of false counts; a reference with Enabled unset or true, or no
        // reference at all, lets the checks continue. Names compare without regard to case.
        if ((descriptor.Plugins ?? new PluginReference[0]).Any(item =>
            item != null && item.Enabled == false &&
            String.Equals(item.Name, pluginName, StringComparison.OrdinalIgnoreCase)))
            return new ProjectStatus("插件已安装，工程中已禁用" + versionSuffix, pluginPath, false, update);

        Version projectEngine;
        Version pluginEngine;
        // Only major and minor are compared: project 5.3 with plugin 5.3.2 passes, project 5.3
        // with plugin 5.2.0 stops here. If either string does not parse as a version the check is
        // skipped.
        if (Version.TryParse(descriptor.EngineAssociation, out projectEngine) &&
            Version.TryParse(plugin.EngineVersion, out pluginEngine) &&
            (projectEngine.Major != pluginEngine.Major || projectEngine.Minor != pluginEngine.Minor))
            return new ProjectStatus("UE 版本不匹配 · 工程 " + projectEngine +
                " / 插件 " + pluginEngine + versionSuffix,
                pluginPath, false, update);
        // Every named module needs UnrealEditor-<Name>.dll in Binaries/Win64 beside the
        // descriptor; a single missing file stops here.
        if ((plugin.Modules ?? new PluginReference[0]).Any(module =>
            module != null && !String.IsNullOrEmpty(module.Name) &&
            !File.Exists(Path.Combine(Path.GetDirectoryName(pluginPath),
                "Binaries", "Win64", "UnrealEditor-" + module.Name + ".dll"))))
            return new ProjectStatus("插件已找到，缺少 Win64 模块" + versionSuffix,
                pluginPath, false, update);
        // With no editor found this is as far as inspection can go, so the parsed descriptor is
        // handed out as OfflinePlugin.
        if (editor == null) return new ProjectStatus("插件已安装 · 等待打开此 UE 工程" + versionSuffix,
            pluginPath, false, update, plugin);
        // A log last written more than three seconds before the editor started belongs to an
        // earlier session. Example: editor started 10:00:00 UTC, log written 09:59:50, which is
        // before 09:59:57, so the status keeps waiting instead of reading old lines.
        if (!File.Exists(editor.Log) || File.GetLastWriteTimeUtc(editor.Log) < editor.Started.AddSeconds(-3d))
            return new ProjectStatus("UE 已打开 · 等待插件加载确认" + versionSuffix,
                editor.Log, false, update);

        return InspectLog(project, editor, pluginPath, pluginName, versionSuffix, update);
    }

    /// <summary>
    /// Returns null when there is no target version or the installed plugin is not older; a
    /// LegacyPlugin install is offered the update regardless of versions.
    /// </summary>
    static PluginUpdate CheckUpdate(string path, string name, PluginDescriptor installed,
                                    PluginDescriptor latest, bool online)
    {
        if (latest == null || String.IsNullOrEmpty(VersionLabel(latest))) return null;
        bool legacy = String.Equals(name, LegacyPlugin, StringComparison.OrdinalIgnoreCase);
        if (!legacy && !IsOlderPlugin(installed, latest, online)) return null;
        string current = VersionLabel(installed), target = VersionLabel(latest);
        // When both labels read the same, build numbers are appended so the two sides differ
        // visibly: v1.0 with builds 3 and 5 shows each label followed by its own build number.
        if (current == target && installed.Version > 0 && latest.Version > 0)
        {
            current += "（构建 " + installed.Version + "）";
            target += "（构建 " + latest.Version + "）";
        }
        // The legacy name is prefixed, so a legacy v0.9 install shows as LegacyPlugin followed by
        // v0.9.
        if (legacy) current = LegacyPlugin + (current.Length == 0 ? "" : " " + current);
        return new PluginUpdate(current, target, path, legacy);
    }

    /// <summary>
    /// Decides whether latest should replace installed; a null on either side means no.
    /// </summary>
    internal static bool IsOlderPlugin(PluginDescriptor installed, PluginDescriptor latest, bool online)
    {
        if (installed == null || latest == null) return false;
        // Online releases use SemVer. Never let an older build number outrank a newer plugin.
        Version installedVersion = NumericVersion(installed.VersionName);
        Version latestVersion = NumericVersion(latest.VersionName);
        // Example: installed v1.3.0 build 40, latest v1.2.0 build 50. Online, this check returns
        // false first; offline, the build comparison below returns true.
        if (online && installedVersion != null && latestVersion != null && latestVersion < installedVersion)
            return false;
        // When both builds are positive they alone decide; version names are compared only when a
        // build number is missing.
        if (installed.Version > 0 && latest.Version > 0) return installed.Version < latest.Version;
        return installedVersion != null && latestVersion != null && installedVersion < latestVersion;
    }

    /// <summary>
    /// Produces a display label: " V1.4 " becomes "v1.4", a descriptor with only build 12 gives the
    /// build text with 12, and nothing usable gives an empty string, which callers treat as no
    /// version.
    /// </summary>
    internal static string VersionLabel(PluginDescriptor plugin)
    {
        if (plugin == null) return "";
        if (!String.IsNullOrWhiteSpace(plugin.VersionName))
            return "v" + plugin.VersionName.Trim().TrimStart('v', 'V');
        return plugin.Version > 0 ? "构建 " + plugin.Version : "";
    }

    static Version NumericVersion(string label)
    {
        Version version;
        label = String.IsNullOrWhiteSpace(label) ? "" : label.Trim().TrimStart('v', 'V');
        if (!Version.TryParse(label, out version)) return null;
        return new Version(version.Major, version.Minor,
            Math.Max(0, version.Build), Math.Max(0, version.Revision));
    }

    /// <summary>
    /// Looks in directory for CombinedPlugin then LegacyPlugin, each either as a top-level
    /// descriptor or inside a folder of the same name, before recursing depth-first into
    /// subfolders. The first match is returned; sibling folders are visited in enumeration order.
    /// </summary>
    static string FindPlugin(string directory)
    {
        if (!Directory.Exists(directory)) return null;
        foreach (string name in new[] { CombinedPlugin, LegacyPlugin })
        {
            string file = Path.Combine(directory, name + ".uplugin");
            if (File.Exists(file)) return file;
            file = Path.Combine(directory, name, name + ".uplugin");
            if (File.Exists(file)) return file;
        }
        // Any other descriptor identifies a different plugin. Do not descend into it.
        if (Directory.EnumerateFiles(directory, "*.uplugin").Any()) return null;
        foreach (string child in Directory.EnumerateDirectories(directory))
        {
            FileAttributes attributes = File.GetAttributes(child);
            if ((attributes & FileAttributes.ReparsePoint) != 0) continue; // never follow symlinks
            string file = FindPlugin(child);
            if (file != null) return file;
        }
        return null;
    }

    /// <summary>
    /// Tries four sources in order, each accepted only if it contains an Engine folder: the
    /// per-user Builds key by the raw association, the machine key for the major.minor series, the
    /// default folder under Program Files, and the launcher's installed list. Example: association
    /// "5.3" gives series "5.3" and folder UE_5.3.
    /// </summary>
    static string FindEngine(string association)
    {
        if (String.IsNullOrWhiteSpace(association)) return null;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
            @"Software\Epic Games\Unreal Engine\Builds"))
        {
            string path = key == null ? null : key.GetValue(association) as string;
            if (!String.IsNullOrEmpty(path) && Directory.Exists(Path.Combine(path, "Engine"))) return path;
        }
        Version version;
        // Associations that are not numeric versions can only be resolved through the per-user key
        // above.
        if (!Version.TryParse(association, out version))
            return null;
        string series = version.Major + "." + version.Minor;
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
            @"Software\EpicGames\Unreal Engine\" + series))
        {
            string path = key == null ? null : key.GetValue("InstalledDirectory") as string;
            if (!String.IsNullOrEmpty(path) && Directory.Exists(Path.Combine(path, "Engine"))) return path;
        }
        string common = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Epic Games", "UE_" + series);
        if (Directory.Exists(Path.Combine(common, "Engine"))) return common;
        string inventory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "UnrealEngineLauncher", "LauncherInstalled.dat");
        LauncherInventory launcher = JobFiles.Find<LauncherInventory>(inventory);
        // Picks the first launcher entry whose AppName equals UE_ plus the series and which has an
        // install location.
        LauncherInstallation installation = launcher == null ? null : (launcher.InstallationList ?? new LauncherInstallation[0])
            .FirstOrDefault(item => item != null && item.AppName == "UE_" + series &&
                !String.IsNullOrEmpty(item.InstallLocation));
        return installation == null || !Directory.Exists(
            Path.Combine(installation.InstallLocation, "Engine")) ? null : installation.InstallLocation;
    }

    /// <summary>
    /// With an association, resolution goes entirely through FindEngine. Without one, it walks up
    /// from the project folder to the first ancestor holding
    /// Engine/Binaries/Win64/UnrealEditor.exe, which covers projects kept inside an engine tree.
    /// </summary>
    internal static string FindProjectEngine(string project, Descriptor descriptor)
    {
        if (!String.IsNullOrWhiteSpace(descriptor.EngineAssociation))
            return FindEngine(descriptor.EngineAssociation);
        DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(project));
        for (; directory != null; directory = directory.Parent)
            if (File.Exists(Path.Combine(
                directory.FullName, "Engine", "Binaries", "Win64", "UnrealEditor.exe")))
                return directory.FullName;
        return null;
    }

    /// <summary>
    /// A matched running editor: its engine root, the log it writes, its process id, and its start
    /// time in UTC, used to reject old logs and reused ids.
    /// </summary>
    sealed class Editor
    {
        public string Engine, Log;
        public int Pid;
        public DateTime Started;
    }

    /// <summary>
    /// One row from the process query; Arguments holds the split command line, whose first element
    /// UsesProject skips.
    /// </summary>
    sealed class EditorProcess
    {
        public int Pid;
        public string Name, Executable;
        public string[] Arguments;
    }

    sealed class LauncherInventory
    {
        public LauncherInstallation[] InstallationList { get; set; }
    }

    sealed class LauncherInstallation
    {
        public string AppName { get; set; }
        public string InstallLocation { get; set; }
    }

    sealed class EngineBuild
    {
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public int PatchVersion { get; set; }
    }

    /// <summary>
    /// Fields read from the project file; a plugin reference's Enabled stays null when the file
    /// does not give it.
    /// </summary>
    internal sealed class Descriptor
    {
        public string EngineAssociation { get; set; }
        public string[] AdditionalPluginDirectories { get; set; }
        public PluginReference[] Plugins { get; set; }
    }
    internal sealed class PluginReference
    {
        public string Name { get; set; }
        public bool? Enabled { get; set; }
    }
    /// <summary>
    /// Version is an integer build number and VersionName a label; both feed VersionLabel and
    /// IsOlderPlugin. Modules reuses PluginReference, and only Name is used for the DLL check.
    /// </summary>
    internal sealed class PluginDescriptor
    {
        public int Version { get; set; }
        public string EngineVersion { get; set; }
        public string VersionName { get; set; }
        public PluginReference[] Modules { get; set; }
    }
    /// <summary>
    /// FirstInstall holds in the not-installed case, which has no descriptor path and nothing
    /// pending; the pending case also has no path but is excluded by Pending.
    /// </summary>
    internal sealed class PluginUpdate
    {
        public readonly string Current, Target, DescriptorPath;
        public readonly bool Legacy;
        public readonly bool Pending;
        public bool FirstInstall { get { return DescriptorPath == null && !Pending; } }
        public PluginUpdate(string current, string target, string descriptorPath, bool legacy, bool pending = false)
        {
            Current = current; Target = target; DescriptorPath = descriptorPath;
            Legacy = legacy; Pending = pending;
        }
    }

    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr window, int command);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
    ProjectStatus(string text, string detail, bool connected = false,
                  PluginUpdate update = null, PluginDescriptor offlinePlugin = null)
    {
        Text = text;
        // Example: a descriptor path as detail and an update from v1.0 to v1.2 give the path, a
        // new line, then a sentence naming both versions.
        Detail = update == null
            ? detail
            : detail + Environment.NewLine + "当前插件 " + update.Current +
              "，配套插件 " + update.Target;
        Connected = connected;
        Update = update;
        OfflinePlugin = offlinePlugin;
    }

    /// <summary>
    /// Queries WMI for every process whose name starts with UnrealEditor and ends in .exe, so
    /// suffixed variants are included and callers filter further. The two-second timeout bounds the
    /// wait, and each result object is disposed once copied.
    /// </summary>
    static List<EditorProcess> ReadEditors()
    {
        List<EditorProcess> editors = new List<EditorProcess>();
        using (ManagementObjectSearcher search = new ManagementObjectSearcher(
            "SELECT ProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process WHERE Name LIKE 'UnrealEditor%.exe'"))
        {
            search.Options.Timeout = TimeSpan.FromSeconds(2d);
            using (ManagementObjectCollection results = search.Get())
            {
                foreach (ManagementObject item in results)
                    using (item)
                        editors.Add(new EditorProcess
                        {
                            Pid = Convert.ToInt32(item["ProcessId"]),
                            Name = item["Name"] as string,
                            Executable = item["ExecutablePath"] as string,
                            Arguments = WindowsCommandLine.Split(item["CommandLine"] as string)
                        });
            }
        }
        return editors;
    }

    /// <summary>
    /// Returns the first live UnrealEditor.exe that has the project among its arguments.
    /// Per-process failures, such as an exited or inaccessible process, move on to the next
    /// candidate, and a failed WMI query yields null, which inspection treats as no editor open.
    /// </summary>
    static Editor FindEditor(string project)
    {
        try
        {
            foreach (EditorProcess editor in ReadEditors())
            {
                if (!String.Equals(editor.Name, "UnrealEditor.exe", StringComparison.OrdinalIgnoreCase) ||
                    String.IsNullOrEmpty(editor.Executable) || !UsesProject(editor, project)) continue;
                try
                {
                    using (Process process = Process.GetProcessById(editor.Pid))
                    {
                        if (process.HasExited) continue;
                        string abslog = editor.Arguments
                            .FirstOrDefault(arg => arg.StartsWith("-abslog=", StringComparison.OrdinalIgnoreCase));
                        string log = abslog == null ? null : abslog.Substring("-abslog=".Length);
                        // A relative or missing -abslog falls back to Saved/Logs/<project
                        // name>.log beside the project, so Proj/Demo.uproject gives
                        // Proj/Saved/Logs/Demo.log.
                        if (String.IsNullOrEmpty(log) || !Path.IsPathRooted(log)) log = Path.Combine(
                            Path.GetDirectoryName(project), "Saved", "Logs",
                            Path.GetFileNameWithoutExtension(project) + ".log");
                        // The executable sits in Engine/Binaries/Win64, so going up three levels
                        // gives the engine root that contains the Engine folder.
                        return new Editor {
                            Engine = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(editor.Executable), "..", "..", "..")),
                            Log = log, Pid = editor.Pid,
                            Started = process.StartTime.ToUniversalTime() };
                    }
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
            }
        }
        catch (ManagementException) { }
        return null;
    }

    /// <summary>
    /// Returns a message naming the first process that blocks replacing the plugin, or null when
    /// none does. Any editor variant counts: one with this project open, one that has loaded a
    /// module from the plugin's Binaries/Win64 folder, or one whose project cannot be read. Unlike
    /// FindEditor, an access failure returns a message and a failed query throws IOException,
    /// rather than being ignored.
    /// </summary>
    internal static string PluginInUse(string project, string pluginDirectory)
    {
        string bin = pluginDirectory == null ? null : Path.Combine(pluginDirectory, "Binaries", "Win64");
        try
        {
            foreach (EditorProcess editor in ReadEditors())
            {
                try
                {
                    using (Process process = Process.GetProcessById(editor.Pid))
                    {
                        if (process.HasExited) continue;
                        string name = editor.Name + "（PID " + editor.Pid + "）";
                        if (UsesProject(editor, project))
                            return "所选工程正在 UE 中运行。" + Environment.NewLine + name;
                        // Each loaded module's folder is compared with the plugin's binary folder
                        // as a whole path, without regard to case.
                        if (bin != null && process.Modules.Cast<ProcessModule>().Any(module =>
                            String.Equals(Path.GetDirectoryName(module.FileName), bin, StringComparison.OrdinalIgnoreCase)))
                            return "有运行中的 UE 工程正在使用此插件。" + Environment.NewLine + name;
                        // An empty argument list leaves the process's project unknown, so it
                        // cannot be ruled out.
                        if (editor.Arguments.Length == 0)
                            return "无法读取此 UE 进程打开的工程。" + Environment.NewLine + name;
                    }
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (Win32Exception)
                {
                    return "无法确认 UE 进程 " + editor.Pid + " 是否仍在使用此插件。";
                }
            }
        }
        catch (ManagementException error)
        {
            throw new IOException("无法检查运行中的 UE 工程。请在 Windows 恢复进程查询后再更新。", error);
        }
        return null;
    }

    internal static bool IsEditorOpen(string project)
    {
        return FindEditor(project) != null;
    }

    /// <summary>
    /// Returns true when the project's editor is running, restoring and focusing its main window
    /// when it has one.
    /// </summary>
    internal static bool TryActivateEditor(string project)
    {
        Editor editor = FindEditor(project);
        if (editor == null) return false;
        try
        {
            using (Process process = Process.GetProcessById(editor.Pid))
            {
                // The start time must equal what FindEditor recorded, so a process id reused by
                // another program after the editor exited is not activated.
                if (process.HasExited || process.StartTime.ToUniversalTime() != editor.Started) return false;
                IntPtr window = process.MainWindowHandle;
                if (window != IntPtr.Zero)
                {
                    if (IsIconic(window)) ShowWindowAsync(window, 9); // SW_RESTORE
                    SetForegroundWindow(window);
                }
                return true;
            }
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (Win32Exception) { return true; } // Running without sufficient rights to activate.
    }

    /// <summary>
    /// The first argument is the program itself and is skipped; relative project arguments are
    /// resolved against the executable's folder.
    /// </summary>
    static bool UsesProject(EditorProcess editor, string project)
    {
        string bin = String.IsNullOrEmpty(editor.Executable) ? null : Path.GetDirectoryName(editor.Executable);
        return editor.Arguments.Skip(1).Any(arg => IsSameProject(arg, bin, project));
    }

    /// <summary>
    /// Accepts a bare path or -project=&lt;path&gt;, and only when it ends in .uproject. Rooted
    /// paths compare in full, without case, against project, which therefore needs to be a full
    /// path. A relative path is resolved against the executable folder when that file exists;
    /// otherwise only file names are compared, so Demo.uproject matches any project file of that
    /// name.
    /// </summary>
    static bool IsSameProject(string argument, string bin, string project)
    {
        if (argument.StartsWith("-project=", StringComparison.OrdinalIgnoreCase))
            argument = argument.Substring("-project=".Length);
        if (!argument.EndsWith(".uproject", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            if (Path.IsPathRooted(argument)) return String.Equals(Path.GetFullPath(argument),
                project, StringComparison.OrdinalIgnoreCase);
            if (bin != null)
            {
                string candidate = Path.GetFullPath(Path.Combine(bin, argument));
                if (File.Exists(candidate))
                    return String.Equals(candidate, project, StringComparison.OrdinalIgnoreCase);
            }
            return String.Equals(Path.GetFileName(argument),
                Path.GetFileName(project), StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
        catch (NotSupportedException) { return false; }
    }

    /// <summary>
    /// Opens the log with sharing that lets the running editor keep writing or deleting it, reads
    /// from its start, and decides between failed, loaded and still waiting.
    /// </summary>
    static ProjectStatus InspectLog(string project, Editor editor, string plugin,
                                    string pluginName, string version, PluginUpdate update)
    {
        using (FileStream stream = new FileStream(editor.Log, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete))
        using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true))
        {
            // Only the first 1,048,576 characters are read; markers written after that point are
            // not seen.
            char[] buffer = new char[1024 * 1024];
            int read = reader.ReadBlock(buffer, 0, buffer.Length);
            string text = new string(buffer, 0, read);
            string script = Path.GetFileName(Path.GetDirectoryName(plugin)) + "/Content/Python/init_unreal.py";
            string[] lines = text.Split('\n');
            // CombinedPlugin is confirmed by its own ready marker; LegacyPlugin by a LogPython
            // line that names init_unreal.py under the plugin's folder and contains " took ", with
            // backslashes normalised first.
            bool combined = String.Equals(pluginName, CombinedPlugin, StringComparison.OrdinalIgnoreCase);
            bool loaded = combined ? text.Contains("[Selvefen] " + CombinedPlugin + " ready")
                : lines.Any(line => line.Contains("LogPython:") &&
                    line.Replace('\\', '/').IndexOf(script, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    line.IndexOf(" took ", StringComparison.Ordinal) >= 0);
            // Failure markers are checked before loaded, so a log holding both a ready line and an
            // error naming the plugin reports failure.
            if ((text.IndexOf("[Selvefen] 插件初始化失败", StringComparison.Ordinal) >= 0 ||
                lines.Any(line => line.Contains("LogPluginManager: Error:") && line.Contains(pluginName))))
                return new ProjectStatus("UE 插件加载失败" + version, editor.Log, false, update);
            if (loaded)
            {
                string summary = "已连接 " + Path.GetFileNameWithoutExtension(project) +
                    " · 已加载 " + (combined ? CombinedPlugin : "Selvefen 插件") + " · 已安装" + version;
                // The only result that sets Connected; its detail lists the process id, the
                // descriptor path and the log path on separate lines.
                return new ProjectStatus(summary, "UE PID " + editor.Pid +
                    Environment.NewLine + plugin + Environment.NewLine + editor.Log,
                    true, update);
            }
            return new ProjectStatus("UE 已打开 · 等待插件加载确认" + version, editor.Log, false, update);
        }
    }
}

/// <summary>
/// Reads release facts from the running assembly: its version and icon, plus the plugin descriptor
/// and archive embedded as resources. The icon and descriptor load on first use and are cached
/// afterwards.
/// </summary>
static class ReleaseInfo
{
    static readonly Assembly Binary = typeof(ReleaseInfo).Assembly;
    static readonly Lazy<Icon> EmbeddedIcon = new Lazy<Icon>(() => Icon.ExtractAssociatedIcon(Binary.Location));
    static readonly Lazy<ProjectStatus.PluginDescriptor> EmbeddedPlugin =
        new Lazy<ProjectStatus.PluginDescriptor>(ReadPackagedPlugin);
    /// <summary>
    /// Static initializers run in textual order, so Binary is assigned before
    /// ReadApplicationVersion uses it, and WindowTitle is built after ApplicationVersion.
    /// </summary>
    public static readonly string ApplicationVersion = ReadApplicationVersion();
    public const string PluginName = "SelvefenCamera360Render";
    public static readonly string WindowTitle = "Selvefen 360 Render v" + ApplicationVersion;
    public const string PluginResource = "Selvefen.PackagedPlugin.uplugin";
    public const string PluginArchiveResource = "Selvefen.PackagedPlugin.zip";
    public const string MonitorScope = "PriveTor.Monitor.v1.";

    const string WindowSuffix = "";

    public static Icon WindowIcon { get { return EmbeddedIcon.Value; } }
    public static ProjectStatus.PluginDescriptor PackagedPlugin { get { return EmbeddedPlugin.Value; } }
    /// <summary>
    /// The caller owns and disposes the returned stream; a build without the archive resource
    /// throws FileNotFoundException instead of returning null.
    /// </summary>
    public static Stream OpenPluginArchive()
    {
        Stream stream = Binary.GetManifestResourceStream(PluginArchiveResource);
        if (stream == null) throw new FileNotFoundException("当前安装缺少配套 UE 插件。请重新运行本版安装包。");
        return stream;
    }

    static string ReadApplicationVersion()
    {
        AssemblyInformationalVersionAttribute info = (AssemblyInformationalVersionAttribute)Attribute
            .GetCustomAttribute(Binary, typeof(AssemblyInformationalVersionAttribute));
        if (info != null) return info.InformationalVersion;
        return Binary.GetName().Version.ToString(3);
    }

    /// <summary>
    /// Returns null when the descriptor resource is absent, which leaves PackagedPlugin null so
    /// CheckUpdate offers nothing and a missing plugin gets no install offer.
    /// </summary>
    static ProjectStatus.PluginDescriptor ReadPackagedPlugin()
    {
        using (Stream stream = Binary.GetManifestResourceStream(PluginResource))
        {
            if (stream == null) return null;
            using (StreamReader reader = new StreamReader(stream))
                return JobFiles.Parse<ProjectStatus.PluginDescriptor>(reader.ReadToEnd());
        }
    }
}

/// <summary>
/// Holds hardware readouts as display text; the power and health texts start out saying that no
/// reading is available.
/// </summary>
internal sealed class HardwareStatus
{
    public string Gpu, Performance, System, Detail, SystemDetail;
    public PerformanceGpuReading GpuReading;
    public bool HardwareAlert;
    public string CpuPowerLine = "CPU 核心电压、电流未提供",
        CpuPowerDetail = "当前 Windows 接口未提供 CPU 核心电压或电流。CPU 封装功耗见上方。",
        GpuPowerLine = "GPU 供电读数暂不可用",
        GpuPowerDetail = "显卡驱动当前未返回可用的供电通道数据。";
    public string Health = "状态未确认 · 暂无 GPU 保护信号读数";
}

internal sealed class DiskStatus
{
    public string Text, Detail, Root;
}

/// <summary>
/// Holds the result of a CUDA check: a success flag, runtime and nvrtc texts, a device count and an
/// error text.
/// </summary>
internal sealed class CudaStatus
{
    public bool ok { get; set; }
    public string runtime { get; set; }
    public string nvrtc { get; set; }
    public int devices { get; set; }
    public string error { get; set; }
}
