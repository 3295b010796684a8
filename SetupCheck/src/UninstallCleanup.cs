/*
 * Deletes what an installation and its users leave behind: compiled Python caches under the
 * install's Post folder, plus the per-user SelvefenRender settings files, their atomic-write
 * temporaries and downloaded update packages. Each deletion is limited to exact name patterns and
 * to ordinary files and folders. The folder chain up to the root is rechecked before every delete,
 * so a directory link cannot redirect removal elsewhere; meeting one throws an IOException
 * instead. A folder is removed only once it is empty, so any unrecognised file keeps its folder in
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

internal static class UninstallCleanup
{
    /// <summary>
    /// Group 1 is the module name. Example: util.cpython-311.opt-1.pyc gives util, and the cache
    /// file is deleted only when util.py sits in the folder that holds __pycache__.
    /// </summary>
    private static readonly Regex PythonCacheName = new Regex(@"\A(.+)\.cpython-[0-9]+(?:\.opt-[a-z0-9]+)?\.pyc\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches only setup executables and UE-versioned zips with a three-part version, plus an
    /// optional .partial suffix.
    /// </summary>
    private static readonly Regex UpdateFileName = new Regex(
        @"\A(?:PriveTor-[0-9]+\.[0-9]+\.[0-9]+-x64-setup\.exe|" +
        @"SelvefenCamera360Render-[0-9]+\.[0-9]+\.[0-9]+-UE[0-9]+\.[0-9]+\.zip)" +
        @"(?:\.partial)?\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Walks depth-first with an explicit stack. Linked or vanished folders are skipped rather than
    /// entered, and __pycache__ folders are cleaned instead of descended into.
    /// </summary>
    public static void RemovePythonCaches(string installDirectory)
    {
        string post = Path.Combine(AbsolutePath(installDirectory), "Post");
        // A missing Post folder means there is nothing to clean, while a link anywhere in its
        // chain throws.
        if (!CheckDirectoryChain(post)) return;
        Stack<string> folders = new Stack<string>();
        folders.Push(post);
        while (folders.Count > 0)
        {
            string folder = folders.Pop();
            if (!IsOrdinaryDirectory(folder)) continue;
            foreach (string child in Directory.GetDirectories(folder))
            {
                if (!IsOrdinaryDirectory(child)) continue;
                if (string.Equals(Path.GetFileName(child), "__pycache__",
                    StringComparison.OrdinalIgnoreCase))
                    RemovePythonCacheFolder(folder, child);
                else folders.Push(child);
            }
        }
    }

    /// <summary>
    /// Removes the four known settings files and their temporaries, then matching update files in
    /// GUID-named subfolders of Updates. Each folder left empty is then removed, innermost first.
    /// </summary>
    public static void RemoveUserData(string localApplicationData)
    {
        string root = Path.Combine(AbsolutePath(localApplicationData), "SelvefenRender");
        if (!CheckDirectoryChain(root)) return;
        RemoveSettingsFiles(root, "preferences.json", "selected-project.json",
            "latest.json", "local-ai.json");
        string updates = Path.Combine(root, "Updates");
        if (IsOrdinaryDirectory(updates))
        {
            RemoveSettingsFiles(updates, "settings.json");
            foreach (string child in Directory.GetDirectories(updates))
            {
                Guid ignored;
                // Only subfolders whose names parse as N-format GUIDs are touched. Other folders
                // under Updates are left alone.
                if (!Guid.TryParseExact(Path.GetFileName(child), "N", out ignored) ||
                    !IsOrdinaryDirectory(child))
                    continue;
                foreach (string file in Directory.GetFiles(child))
                    if (UpdateFileName.IsMatch(Path.GetFileName(file))) DeleteOrdinaryFile(file);
                RemoveEmptyDirectory(child);
            }
            RemoveEmptyDirectory(updates);
        }
        RemoveEmptyDirectory(root);
    }

    private static void RemovePythonCacheFolder(string sourceFolder, string cacheFolder)
    {
        // A .pyc without a matching ordinary .py source is kept, and then the cache folder stays
        // too.
        foreach (string file in Directory.GetFiles(cacheFolder))
        {
            Match match = PythonCacheName.Match(Path.GetFileName(file));
            if (match.Success && IsOrdinaryFile(Path.Combine(sourceFolder,
                match.Groups[1].Value + ".py"))) DeleteOrdinaryFile(file);
        }
        RemoveEmptyDirectory(cacheFolder);
    }

    private static void RemoveSettingsFiles(string folder, params string[] names)
    {
        foreach (string file in Directory.GetFiles(folder))
        {
            string fileName = Path.GetFileName(file);
            // Matches either the exact name or a Write temporary for it, ignoring case. The break
            // ensures each file is deleted at most once.
            foreach (string name in names)
                if (string.Equals(fileName, name, StringComparison.OrdinalIgnoreCase) ||
                    IsAtomicWriteTemp(fileName, name))
                {
                    DeleteOrdinaryFile(file);
                    break;
                }
        }
    }

    private static bool IsAtomicWriteTemp(string fileName, string original)
    {
        Guid ignoredNonce;
        // Example: preferences.json.<32 hex>.tmp has length 16 + 37, and the 32 characters after
        // the first dot must parse as an N-format GUID.
        return fileName.Length == original.Length + 37 &&
            fileName.StartsWith(original + ".", StringComparison.OrdinalIgnoreCase) &&
            fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParseExact(fileName.Substring(original.Length + 1, 32), "N",
                out ignoredNonce);
    }

    /// <summary>
    /// Rejects relative or drive-relative input, and on Windows a root shorter than three
    /// characters such as "C:", so a bad argument cannot resolve against the current directory.
    /// </summary>
    private static string AbsolutePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
            (Path.DirectorySeparatorChar == '\\' && Path.GetPathRoot(path).Length < 3))
            throw new ArgumentException("无法确定要清理的 Selvefen 目录。");
        return Path.GetFullPath(path);
    }

    private static bool CheckDirectoryChain(string path)
    {
        // Returns false only when the path does not exist. Otherwise every ancestor up to the root
        // must be a plain directory, or an IOException stops the cleanup.
        if (GetAttributes(path) == null) return false;
        for (DirectoryInfo current = new DirectoryInfo(path); current != null; current = current.Parent)
            if (!IsOrdinaryDirectory(current.FullName))
                throw new IOException("清理路径包含目录链接或已无法访问：" + current.FullName);
        return true;
    }

    private static FileAttributes? GetAttributes(string path)
    {
        // Other failures, such as denied access, propagate.
        try { return File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    private static bool IsOrdinaryDirectory(string path)
    {
        FileAttributes? attributes = GetAttributes(path);
        // A junction or symbolic link to a folder carries ReparsePoint, so it is rejected even
        // though it is a directory.
        return attributes != null && (attributes.Value &
            (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory;
    }

    private static bool IsOrdinaryFile(string path)
    {
        FileAttributes? attributes = GetAttributes(path);
        return attributes != null && (attributes.Value &
            (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0;
    }

    private static void DeleteOrdinaryFile(string path)
    {
        // Rechecks the parent chain immediately before deleting.
        if (IsOrdinaryFile(path) && CheckDirectoryChain(Path.GetDirectoryName(path)))
            File.Delete(path);
    }

    private static void RemoveEmptyDirectory(string path)
    {
        if (!IsOrdinaryDirectory(path) || !CheckDirectoryChain(path)) return;
        // Stops at the first entry, so a large folder is never listed in full.
        using (IEnumerator<string> children = Directory.EnumerateFileSystemEntries(path).GetEnumerator())
            if (children.MoveNext()) return;
        Directory.Delete(path);
    }
}
