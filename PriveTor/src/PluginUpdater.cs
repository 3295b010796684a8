/*
 * Installs a plugin folder into an Unreal project. The package comes from either the built-in
 * archive or a downloaded one, and is extracted into a staging folder under the project's Saved
 * directory. Its descriptor and module build ID are checked against the expected release and the
 * project's editor, and the old folder is swapped out with two directory moves. The work runs
 * under the project mutex, and a journal written just before the moves lets a later Apply finish
 * or undo an interrupted swap. Callers get an InstalledUpdate and may pass it to Reopen, which
 * repeats the checks before starting a fresh editor process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

/// <summary>
/// Signals that the project or plugin is busy, rather than bad input or a bad package, so callers
/// can catch it apart from other InvalidOperationException cases.
/// </summary>
internal sealed class PluginUpdateBlockedException : InvalidOperationException
{
    public PluginUpdateBlockedException(string message) : base(message) { }
}

/// <summary>
/// UE has no live plugin-reload command. The updater stages a complete folder, backs up the
/// previous one and lets the user start a clean editor instance. UE cannot unload the plugin's
/// DLL while one process is running, so replacing it inside the open editor would be unsafe.
/// </summary>
internal static class PluginUpdater
{
    const string DescriptorFile = "SelvefenCamera360Render.uplugin";
    /// <summary>
    /// Relative path, inside a plugin folder, of the module manifest whose build ID is compared
    /// with the editor's own manifest.
    /// </summary>
    static readonly string ModulePath = Path.Combine("Binaries", "Win64", "UnrealEditor.modules");

    /// <summary>
    /// The root sits beside the .uproject file, so C:\P\Game.uproject gives a folder under
    /// C:\P\Saved; staging folders, backups and the journal all live here.
    /// </summary>
    static string BackupRoot(string project)
    {
        return Path.Combine(Path.GetDirectoryName(project), "Saved", "SelvefenPluginBackups");
    }
    /// <summary>
    /// The journal has one fixed name per project, so at most one interrupted replacement can be
    /// recorded at a time.
    /// </summary>
    static string Journal(string project) { return Path.Combine(BackupRoot(project), "pending.json"); }

    /// <summary>
    /// True while an interrupted replacement still needs recovery. The editor must keep its
    /// project lock until Apply rolls back or completes that replacement.
    /// </summary>
    public static bool HasPendingUpdate(string project)
    {
        return File.Exists(Journal(project));
    }

    /// <summary>
    /// Validates and installs the packaged SelvefenCamera360Render folder. Throws if an update is
    /// available but cannot be installed safely. Returns null when there is nothing to do.
    /// </summary>
    public static InstalledUpdate Apply(string project)
    {
        // With no expected descriptor or build ID, verification falls back to
        // ReleaseInfo.PackagedPlugin and extraction reads ReleaseInfo.OpenPluginArchive.
        return ApplyWithPackage(project, null, null, delegate(string stage) { ExtractPackage(stage); });
    }

    /// <summary>
    /// Installs a downloaded release archive. Its bytes are checked before
    /// extraction, and its module build ID must match the selected Unreal Editor.
    /// </summary>
    public static InstalledUpdate ApplyOnline(string project, OnlineUpdateAsset asset, string archive)
    {
        // A non-positive revision counts as missing, like a null version or a blank build ID, so
        // an incomplete record fails before any file is touched.
        if (asset == null || asset.Version == null || asset.Revision <= 0 ||
            asset.EngineVersion == null || string.IsNullOrWhiteSpace(asset.BuildId) ||
            string.IsNullOrWhiteSpace(archive))
            throw new InvalidDataException("在线插件的发布记录或下载文件位置不完整。");
        // VerifyPackage later requires the extracted descriptor's Version, VersionName and
        // EngineVersion to equal these values exactly; the same object is also handed to Inspect
        // as the candidate plugin.
        ProjectStatus.PluginDescriptor expected = new ProjectStatus.PluginDescriptor();
        expected.VersionName = asset.Version.ToString();
        expected.Version = asset.Revision;
        expected.EngineVersion = asset.EngineVersion.ToString();
        // The delegate captures asset and archive, so ExtractPackage can check size and hash
        // before unpacking into the stage folder it is given.
        return ApplyWithPackage(project, expected, asset.BuildId,
            delegate(string stage) { ExtractPackage(stage, asset, archive); });
    }

    static InstalledUpdate ApplyWithPackage(string project, ProjectStatus.PluginDescriptor onlinePlugin,
        string buildId, Action<string> extract)
    {
        // The full path is needed because later prefix checks and backup paths are built from the
        // project's directory.
        project = Path.GetFullPath(project);
        if (!File.Exists(project) ||
            !string.Equals(Path.GetExtension(project), ".uproject", StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException("请选择有效的 UE 工程。", project);
        // Hold the project's exclusive mutex so no background job starts during the update.
        using (Mutex gate = JobFiles.ProjectMutex(project))
        {
            // The zero argument is passed as the wait; a false result refuses the update
            // immediately instead of queueing behind the other holder.
            if (!JobFiles.TryProjectLock(gate, 0))
                throw new PluginUpdateBlockedException("所选工程有 Selvefen 后台任务正在运行。请等任务结束后再更新插件。");
            // The mutex is released on both success and failure, and only after the lock was
            // actually taken.
            try { return ApplyWhileLocked(project, onlinePlugin, buildId, extract); }
            finally { gate.ReleaseMutex(); }
        }
    }

    static InstalledUpdate ApplyWhileLocked(string project, ProjectStatus.PluginDescriptor onlinePlugin,
        string buildId, Action<string> extract)
    {
        // Recovery runs before inspection so a half-finished swap is restored first; otherwise
        // Inspect could see a missing plugin folder and treat it as a first install.
        PendingUpdate interrupted = RecoverPending(project);
        ProjectStatus.PluginUpdate available =
            ProjectStatus.Inspect(project, false, onlinePlugin).Update;
        // Nothing newer is available; if a journal was just recovered, that earlier replacement is
        // reported so the caller can still offer to reopen, otherwise null means nothing was done.
        if (available == null)
        {
            if (interrupted == null) return null;
            // An embedded update records no descriptor in the journal, so the label comes from the
            // packaged plugin.
            ProjectStatus.PluginDescriptor recovered = interrupted.OnlinePlugin ?? ReleaseInfo.PackagedPlugin;
            return new InstalledUpdate(project, interrupted.Target, Previous(project, interrupted),
                ProjectStatus.VersionLabel(recovered), interrupted.OnlinePlugin, interrupted.BuildId);
        }
        if (available.Legacy)
            throw new InvalidOperationException("工程使用早期的 SelvefenRenderBridge。快速更新适用于已合并的 SelvefenCamera360Render。");
        // A first install has no old folder to back up, so it skips the journal and the two-move
        // swap.
        if (available.FirstInstall) return InstallMissing(project, available.Target, onlinePlugin, buildId, extract);

        // The folder to replace is whichever one holds the found descriptor, and it must lie under
        // the project's Plugins folder.
        string target = Path.GetDirectoryName(available.DescriptorPath);
        RequireProjectPlugin(project, target);
        // A second descriptor beside SelvefenCamera360Render.uplugin makes the folder ambiguous.
        // Fail rather than replacing the wrong folder.
        if (Directory.EnumerateFiles(target, "*.uplugin").Count() != 1)
            throw new IOException("插件目录中有多个 .uplugin 文件，无法确定要替换的文件夹。" +
                Environment.NewLine + target);
        RequireIdle(project, target);
        // The editor is resolved before any file is created, so a missing editor fails with
        // nothing to clean up.
        string editor = ResolveEditor(project);
        // A Guid is already a unique, path-safe directory name.
        PendingUpdate pending = new PendingUpdate { Id = Guid.NewGuid().ToString("N"),
            Target = target, OnlinePlugin = onlinePlugin, BuildId = buildId };
        // Staged and previous folders share one GUID folder, and the journal records only that
        // GUID; Previous rebuilds the backup path from it.
        string pendingFolder = Path.Combine(BackupRoot(project), pending.Id);
        string stage = Path.Combine(pendingFolder, "staged");
        string previous = Previous(project, pending);
        string journal = Journal(project);

        // The stage path does not exist yet, so only its existing ancestors are checked here.
        RejectLinks(stage);
        // A pre-planted junction at the descriptor's exact path would otherwise direct the
        // comparison at a file elsewhere on disk, so verify before and after extraction.
        RejectLinks(Path.Combine(target, DescriptorFile));
        // This raw text snapshot lets a change made during the slow extraction be detected by
        // plain string comparison later.
        string installedDescriptor = JobFiles.ReadText(available.DescriptorPath);
        // An online update is allowed only while the installed descriptor still compares as older
        // than the release; the flag is passed as true.
        if (onlinePlugin != null && !ProjectStatus.IsOlderPlugin(
            JobFiles.Parse<ProjectStatus.PluginDescriptor>(installedDescriptor), onlinePlugin, true))
            throw new IOException("更新准备期间，工程的插件版本已变化。请重新检测后再试。");
        // If a failure leaves the journal in place, the finally below keeps the staged folder;
        // otherwise any leftover staging is deleted.
        try
        {
            extract(stage);
            VerifyPackage(editor, stage, onlinePlugin, buildId);
            // Extraction can take a while, so the idle, link and descriptor checks are repeated
            // just before the swap.
            RequireIdle(project, target);
            RejectLinks(stage);
            RejectLinks(Path.Combine(target, DescriptorFile));
            if (JobFiles.ReadText(available.DescriptorPath) != installedDescriptor)
                throw new IOException("更新准备期间，工程的插件版本已变化。请重新检测后再试。");
            // The journal is written before the first move, so a crash during or between the moves
            // leaves a record RecoverPending can act on.
            JobFiles.Write(journal, pending, false);
            // Creates the previous folder's parent so the first Directory.Move has somewhere to
            // land.
            Directory.CreateDirectory(Path.GetDirectoryName(previous));
            try
            {
                // The old folder moves out first; if the second move then fails, target is missing
                // and UndoMove moves previous back.
                Directory.Move(target, previous);
                // Another process could create the same path after the final pre-move check.
                // Directory.Move fails rather than overwriting it, so restore the original.
                Directory.Move(stage, target);
            }
            catch (IOException error) { UndoMove(target, previous, journal, error); throw; }
            catch (UnauthorizedAccessException error) { UndoMove(target, previous, journal, error); throw; }
            // Both moves succeeded, so the journal is removed while the previous folder stays as
            // the returned Backup.
            File.Delete(journal);
            return new InstalledUpdate(project, target, previous, available.Target, onlinePlugin, buildId);
        }
        finally { if (Directory.Exists(stage) && !HasPendingUpdate(project)) Directory.Delete(stage, true); }
    }

    static InstalledUpdate InstallMissing(string project, string version, ProjectStatus.PluginDescriptor onlinePlugin,
        string buildId, Action<string> extract)
    {
        // A first install always goes to Plugins under the project directory, whatever plugin
        // layout the project already has.
        string target = Path.Combine(Path.GetDirectoryName(project), "Plugins", "SelvefenCamera360Render");
        RequireProjectPlugin(project, target);
        RequireIdle(project, null); // No existing plugin code is loaded.
        string editor = ResolveEditor(project);
        // Staging uses its own GUID folder but writes no journal, since there is no original
        // folder to restore.
        string stage = Path.Combine(BackupRoot(project), Guid.NewGuid().ToString("N"), "staged");
        RejectLinks(stage);
        try
        {
            extract(stage); VerifyPackage(editor, stage, onlinePlugin, buildId);
            RejectLinks(stage);
            // Recheck after the extraction delay. A path created meanwhile fails at Directory.Move.
            RequireProjectPlugin(project, target); RequireIdle(project, null);
            ProjectStatus.PluginUpdate current = ProjectStatus.Inspect(project, false, onlinePlugin).Update;
            // The update is abandoned if the project no longer needs a first install or if
            // anything, file or folder, now occupies the target path.
            if (current == null || !current.FirstInstall || Directory.Exists(target) || File.Exists(target))
                throw new IOException("插件位置已存在或工程插件状态已变化。请重新检测。" + Environment.NewLine + target);
            // A project without plugins may have no Plugins folder yet.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            Directory.Move(stage, target);
            return new InstalledUpdate(project, target, null, version, onlinePlugin, buildId);
        }
        finally
        {
            // On success the staged folder has been moved away; on failure it is removed here.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            // Removes the GUID folder left behind; the non-recursive delete removes only an empty
            // folder.
            string parent = Path.GetDirectoryName(stage);
            if (Directory.Exists(parent)) Directory.Delete(parent);
        }
    }

    /// <summary>
    /// Runs only after one of the two moves threw; the caller rethrows the original error once this
    /// returns.
    /// </summary>
    static void UndoMove(string target, string previous, string journal, Exception error)
    {
        try
        {
            // If the first move failed, target still exists and nothing moves; if the second
            // failed, the backup is moved back into place.
            if (!Directory.Exists(target) && Directory.Exists(previous))
                Directory.Move(previous, target);
            // Do not erase the only recovery note if even the second move failed.
            if (File.Exists(Path.Combine(target, DescriptorFile)))
                File.Delete(journal);
        }
        catch (Exception second)
        {
            // Keeps the first failure as the inner exception and tells the user where the backup
            // is.
            throw new IOException("插件替换中断。原插件备份在：" + Environment.NewLine + previous +
                Environment.NewLine + second.Message, error);
        }
    }

    /// <summary>
    /// Returns null when no journal exists or no backup survived, and otherwise the journal record,
    /// so the caller can report that replacement.
    /// </summary>
    static PendingUpdate RecoverPending(string project)
    {
        string journal = Journal(project);
        if (!File.Exists(journal)) return null;
        // The journal is rejected if it or any of its folders is a link, before its contents steer
        // any moves.
        RejectLinks(journal);
        PendingUpdate pending = JobFiles.Read<PendingUpdate>(journal);
        Guid id;
        // The "N" format accepts exactly 32 hex digits, so the id cannot carry separators that
        // would move Previous outside the backup root.
        if (pending == null || !Guid.TryParseExact(pending.Id, "N", out id) ||
            string.IsNullOrEmpty(pending.Target))
            throw new IOException("无法读取上次插件更新的恢复记录。" + Environment.NewLine + journal);
        pending.Target = Path.GetFullPath(pending.Target);
        RequireProjectPlugin(project, pending.Target);
        string previous = Previous(project, pending);
        RejectLinks(previous);
        // The idle check targets whichever folder currently holds the descriptor: the target if
        // the swap finished or never started, otherwise the backup.
        RequireIdle(project, File.Exists(Path.Combine(pending.Target, DescriptorFile)) ? pending.Target : previous);
        // A failed second move leaves only the previous directory. Restore that backup.
        if (!Directory.Exists(pending.Target) &&
            File.Exists(Path.Combine(previous, DescriptorFile)))
            Directory.Move(previous, pending.Target);
        // With no descriptor in either place there is nothing to restore, and the journal is kept
        // for the user.
        if (!File.Exists(Path.Combine(pending.Target, DescriptorFile)))
            throw new IOException("更新中断，未找到可恢复的插件。" + Environment.NewLine + previous);
        // The journal is deleted only once the target holds a descriptor.
        File.Delete(journal);
        // Keep the previous backup for the user as an undo copy.
        if (!Directory.Exists(previous)) return null;
        return pending;
    }

    static string Previous(string project, PendingUpdate pending)
    {
        // For id 3f2a… this gives <backup root>\3f2a…\previous\ followed by the plugin folder
        // name.
        return Path.Combine(BackupRoot(project), pending.Id, "previous", "SelvefenCamera360Render");
    }

    static void RequireProjectPlugin(string project, string target)
    {
        // The trailing separator makes C:\P\PluginsX\A fail the prefix test against C:\P\Plugins\;
        // matching ignores case.
        string allowed = Path.Combine(Path.GetDirectoryName(project), "Plugins") + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(target).StartsWith(allowed, StringComparison.OrdinalIgnoreCase))
            throw new IOException("快速更新需要工程内的独立插件目录。" + Environment.NewLine + target);
        RejectLinks(target);
    }

    /// <summary>
    /// Walks from the path up to the drive root and throws on the first existing entry that is a
    /// reparse point.
    /// </summary>
    static void RejectLinks(string path)
    {
        // The missing leaf is fine for a staging folder or journal. Check every extant ancestor
        // for reparse points, because an outer Plugins junction covers inner paths as well.
        string current = Path.GetFullPath(path);
        // GetDirectoryName returns null at the root, which ends the loop.
        while (!string.IsNullOrEmpty(current))
        {
            if (Directory.Exists(current) || File.Exists(current))
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("插件更新路径包含目录链接。" + Environment.NewLine + current);
            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// A non-null result from PluginInUse is the message shown to the user; a null directory is
    /// passed through for a first install.
    /// </summary>
    static void RequireIdle(string project, string directory)
    {
        string used = ProjectStatus.PluginInUse(project, directory);
        if (used != null)
            throw new PluginUpdateBlockedException(used + Environment.NewLine + Environment.NewLine +
                "请保存并关闭对应的 UE 工程。如有离屏渲染，请等渲染结束。");
    }

    /// <summary>
    /// With no asset the built-in archive is used; otherwise the downloaded file is opened
    /// read-only, with read sharing.
    /// </summary>
    static void ExtractPackage(string stage, OnlineUpdateAsset asset = null, string archivePath = null)
    {
        using (Stream input = asset == null ? ReleaseInfo.OpenPluginArchive() :
            new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (asset != null)
            {
                // The size check is cheap and runs before the hash; both compare against the
                // release record.
                if (input.Length != asset.Size)
                    throw new InvalidDataException("在线插件包大小与已签名的发布清单不一致。");
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // BitConverter produces uppercase hex with hyphens, so the hyphens are
                    // stripped and the comparison ignores case.
                    string actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                    if (!string.Equals(actual, asset.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("在线插件包的 SHA-256 与已签名的发布清单不一致。");
                }
                // Hashing reads to the end of the stream, so it is rewound before the zip reader
                // uses it.
                input.Position = 0;
            }
            string label = asset == null ? "配套插件包" : "在线插件包";
            // The zip is told to leave the stream open, since the outer using disposes it.
            using (var zip = new ZipArchive(input, ZipArchiveMode.Read, true))
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // Zip names use '/', so each segment is checked. Empty segments reject leading,
                // doubled and trailing slashes (so directory entries fail too), '..' rejects
                // traversal, and invalid characters reject '\\' and ':'.
                string[] names = entry.FullName.Split('/');
                if (names.Any(n => string.IsNullOrEmpty(n) || n == "." || n == ".." || n.EndsWith(".") ||
                    n.EndsWith(" ") || n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                    throw new InvalidDataException(label + "包含无效的文件名。");
                string output = Path.Combine(stage, Path.Combine(names));
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // CreateNew throws if the file exists, so two entries with the same name abort
                // extraction.
                using (Stream source = entry.Open(), destination = new FileStream(
                    output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    source.CopyTo(destination);
                    // The written length must equal the entry's declared uncompressed length.
                    if (destination.Length != entry.Length)
                        throw new InvalidDataException(label + "中的文件不完整。");
                }
            }
        }
    }

    /// <summary>
    /// If no engine is found, editor stays null, File.Exists returns false, and the not-found
    /// exception is thrown.
    /// </summary>
    internal static string ResolveEditor(string project)
    {
        ProjectStatus.Descriptor descriptor = JobFiles.Read<ProjectStatus.Descriptor>(project);
        string engine = ProjectStatus.FindProjectEngine(project, descriptor);
        string editor = engine == null ? null :
            Path.Combine(engine, "Engine", "Binaries", "Win64", "UnrealEditor.exe");
        if (!File.Exists(editor))
            throw new FileNotFoundException("找不到此工程关联的 UE 编辑器。" + Environment.NewLine + project);
        return editor;
    }

    static void VerifyPackage(string editor, string stage, ProjectStatus.PluginDescriptor onlinePlugin,
        string buildId)
    {
        string label = onlinePlugin == null ? "配套插件" : "在线插件";
        ProjectStatus.PluginDescriptor package = JobFiles.Find<ProjectStatus.PluginDescriptor>(
            Path.Combine(stage, DescriptorFile));
        // The same three-field descriptor comparison applies to both the built-in and the online
        // package.
        ProjectStatus.PluginDescriptor expected = onlinePlugin ?? ReleaseInfo.PackagedPlugin;
        if (package == null || expected == null || package.Version != expected.Version ||
            package.VersionName != expected.VersionName || package.EngineVersion != expected.EngineVersion)
            throw new InvalidDataException(label + "描述文件与发布的版本记录不一致。");
        ModuleManifest packageModules = JobFiles.Find<ModuleManifest>(Path.Combine(stage, ModulePath));
        // Online packages must also carry the exact build ID from the release record, compared
        // ignoring case.
        if (onlinePlugin != null &&
            (packageModules == null || string.IsNullOrWhiteSpace(buildId) ||
             !string.Equals(packageModules.BuildId, buildId, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("在线插件的 Build ID 与已签名的发布清单不一致。" +
                Environment.NewLine + "插件 Build ID " + (packageModules == null ?
                    "未知" : packageModules.BuildId) +
                Environment.NewLine + "发布 Build ID " + buildId);
        // The editor's manifest sits beside UnrealEditor.exe, in the same layout the plugin uses.
        ModuleManifest editorModules = JobFiles.Find<ModuleManifest>(
            Path.Combine(Path.GetDirectoryName(editor), "UnrealEditor.modules"));
        // Every package's build ID must equal the editor's, so modules built for another engine
        // build are refused.
        if (packageModules == null || string.IsNullOrWhiteSpace(packageModules.BuildId) ||
            editorModules == null || !string.Equals(packageModules.BuildId, editorModules.BuildId,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(label + "与工程关联的 UE 二进制构建不匹配。" +
                Environment.NewLine + "插件 Build ID " + (packageModules == null ?
                    "未知" : packageModules.BuildId) +
                Environment.NewLine + "UE Build ID " + (editorModules == null ?
                    "未知" : editorModules.BuildId) + Environment.NewLine + editor);
        if (onlinePlugin != null)
        {
            // The editor lives at <engine>\Engine\Binaries\Win64, so three levels up is the engine
            // root used by ResolveEditor.
            string engineRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(editor), "..", "..", ".."));
            string installed = ProjectStatus.ReadEngineVersion(engineRoot, null);
            Version engine, recorded;
            // Only major and minor are compared: installed 5.3.2 against recorded 5.3 passes,
            // while 5.4 fails.
            if (!Version.TryParse(installed, out engine) || !Version.TryParse(expected.EngineVersion, out recorded) ||
                engine.Major != recorded.Major || engine.Minor != recorded.Minor)
                throw new InvalidDataException("在线插件与工程关联的 UE 版本不匹配。" +
                    Environment.NewLine + "插件要求 UE " + expected.EngineVersion +
                    Environment.NewLine + "工程关联 UE " + (installed ?? "未知"));
        }
        // At least one module is required, and each value must be a bare file name that exists in
        // the staged Binaries\Win64.
        if (packageModules.Modules == null || packageModules.Modules.Count == 0 ||
            packageModules.Modules.Values.Any(file => string.IsNullOrEmpty(file) ||
            Path.GetFileName(file) != file ||
            !File.Exists(Path.Combine(stage, "Binaries", "Win64", file))))
            throw new InvalidDataException(label + "缺少 Win64 模块。");
    }

    /// <summary>
    /// Deserialized modules manifest; the dictionary values are read as binary file names.
    /// </summary>
    sealed class ModuleManifest
    {
        public string BuildId { get; set; }
        public Dictionary<string, string> Modules { get; set; }
    }

    /// <summary>
    /// Returns null without launching if an editor already has the project open; otherwise it
    /// returns the started process.
    /// </summary>
    internal static Process Reopen(InstalledUpdate update)
    {
        // Hold the project mutex while deciding whether to reopen a freshly replaced plugin.
        // Otherwise a headless render could start in the gap between the idle verification
        // and Process.Start.
        using (Mutex gate = JobFiles.ProjectMutex(update.Project))
        {
            if (!JobFiles.TryProjectLock(gate, 0))
                throw new PluginUpdateBlockedException("此工程正在后台渲染，请等待任务结束。");
            try
            {
                // Another editor may have opened the project meanwhile. Never launch a second
                // editor for this project.
                if (ProjectStatus.IsEditorOpen(update.Project)) return null;
                // Recheck the idle preconditions immediately before process creation.
                RequireProjectPlugin(update.Project, update.Directory);
                // Checks the descriptor itself for a link, in addition to the folder checks above.
                RejectLinks(Path.Combine(update.Directory, DescriptorFile));
                RequireIdle(update.Project, update.Directory);
                string editor = ResolveEditor(update.Project);
                // Re-verify the final folder with the same checks used before it was installed.
                VerifyPackage(editor, update.Directory, update.OnlinePlugin, update.BuildId);
                // The quoted project path is the only command-line argument.
                ProcessStartInfo start = new ProcessStartInfo(editor, Selvefen.Win.Quote(update.Project));
                start.WorkingDirectory = Path.GetDirectoryName(update.Project);
                // Shell execution must be off for EnvironmentVariables to apply to the child
                // process.
                start.UseShellExecute = false;
                // These two variables are removed from the inherited environment so the new editor
                // does not receive them.
                start.EnvironmentVariables.Remove("SELVEFEN_WORKER_JOB");
                start.EnvironmentVariables.Remove("SELVEFEN_RESTORE_JOB");
                return Process.Start(start);
            }
            finally { gate.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Result handed back to callers and later to Reopen; Backup is null for a first install, and
    /// Version is a display label.
    /// </summary>
    internal sealed class InstalledUpdate
    {
        public readonly string Project;
        public readonly string Directory; // Folder the user should reopen.
        public readonly string Backup;    // Old folder, retained as an undo copy.
        public readonly string Version;
        /// <summary>
        /// Carried so Reopen can rerun VerifyPackage with the same expected descriptor and build
        /// ID.
        /// </summary>
        internal readonly ProjectStatus.PluginDescriptor OnlinePlugin;
        internal readonly string BuildId;

        public InstalledUpdate(string project, string directory, string backup, string version,
            ProjectStatus.PluginDescriptor onlinePlugin = null, string buildId = null)
        {
            Project = project; Directory = directory; Backup = backup; Version = version;
            OnlinePlugin = onlinePlugin; BuildId = buildId;
        }
    }

    /// <summary>
    /// Serialized as the journal; Target is normalized and checked again when the journal is read
    /// back.
    /// </summary>
    sealed class PendingUpdate
    {
        public string Id { get; set; }
        public string Target { get; set; }
        public ProjectStatus.PluginDescriptor OnlinePlugin { get; set; }
        public string BuildId { get; set; }
    }
}

internal sealed class OnlineRelease
{
    public OnlineUpdateAsset Desktop { get; private set; }
    public OnlineUpdateAsset Plugin { get; private set; }
    public Version MinimumDesktopVersion { get; private set; }

    internal OnlineRelease(OnlineUpdateAsset desktop, OnlineUpdateAsset plugin,
        Version minimumDesktopVersion)
    { Desktop = desktop; Plugin = plugin; MinimumDesktopVersion = minimumDesktopVersion; }

    /// <summary>
    /// True when the installed desktop version is below the release's minimum desktop version.
    /// </summary>
    internal bool RequiresDesktopUpdate(Version installed)
    { return MinimumDesktopVersion != null && installed < MinimumDesktopVersion; }
}

/// <summary>
/// Immutable after construction. ExtractPackage checks Size and Sha256, ApplyOnline turns Version,
/// Revision and EngineVersion into the expected descriptor, and VerifyPackage matches BuildId
/// against the module manifest.
/// </summary>
internal sealed class OnlineUpdateAsset
{
    public Version Version { get; private set; }
    public string Path { get; private set; }
    public long Size { get; private set; }
    public string Sha256 { get; private set; }
    public int Revision { get; private set; }
    public Version EngineVersion { get; private set; }
    public string BuildId { get; private set; }

    internal OnlineUpdateAsset(Version version, string path, long size, string sha256,
        int revision, Version engineVersion, string buildId)
    { Version = version; Path = path; Size = size; Sha256 = sha256; Revision = revision;
      EngineVersion = engineVersion; BuildId = buildId; }
}
