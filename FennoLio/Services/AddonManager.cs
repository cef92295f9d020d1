using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace FennoLio.Services;

public sealed class AddonManager
{
    private static string GetAddOnsFolder(string clientPath, string folderHint)
    {
        // folderHint uložený z JSON obsahuje "/" – normalizuj
        var hint = string.IsNullOrWhiteSpace(folderHint) ? "Interface/AddOns" : folderHint;
        // Slashes in the hint are swapped for the platform separator, so "Interface/AddOns"
        // becomes a nested path under clientPath; the folder is created if absent.
        var path = Path.Combine(clientPath, hint.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Best effort: every failure is swallowed, so the directory may still exist afterwards and
    /// callers cannot tell.
    /// </summary>
    private static void DeleteDirectorySafe(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;

            // zbavit atribut read-only u souborů, jinak někdy padá Delete
            try
            {
                // Read-only flags are cleared first because a recursive delete can fail on
                // read-only files.
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var attr = File.GetAttributes(f);
                        if ((attr & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(f, attr & ~FileAttributes.ReadOnly);
                    }
                    catch { /* ignore */ }
                }
            }
            catch { /* ignore */ }

            try { Directory.Delete(dir, recursive: true); } catch { /* ignore */ }
        }
        catch { /* ignore */ }
    }


    /// <summary>
    /// Folders are created first, including empty ones, and then files are streamed through one
    /// shared 256 KB buffer. Existing destination files are overwritten.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir, CancellationToken ct = default)
    {
        Directory.CreateDirectory(destDir);

        foreach (var dir in Directory.EnumerateDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            // Cancellation is checked per directory and per file, so a cancelled copy leaves a
            // partial tree at destDir.
            ct.ThrowIfCancellationRequested();
            var rel = Path.GetRelativePath(sourceDir, dir);
            Directory.CreateDirectory(Path.Combine(destDir, rel));
        }

        const int bufSize = 256 * 1024;
        var buffer = new byte[bufSize];

        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var rel = Path.GetRelativePath(sourceDir, file);
            var dest = Path.Combine(destDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

            using var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: bufSize, useAsync: false);
            using var d = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: bufSize, useAsync: false);

            int read;
            while ((read = s.Read(buffer, 0, bufSize)) > 0)
                d.Write(buffer, 0, read);

            // zajisti, že copies nejsou read-only (když by nastal vzácný restore původních atributů)
            try { File.SetAttributes(dest, File.GetAttributes(dest) & ~FileAttributes.ReadOnly); } catch { /* ignore */ }
        }
    }


    /// <summary>
    /// Moves a tree, replacing any existing destination. Same-root paths use Directory.Move, and
    /// different roots use copy then delete.
    /// </summary>
    private static void MoveDirectorySmart(string sourceDir, string destDir, CancellationToken ct = default)
    {
        var src = Path.GetFullPath(sourceDir);
        var dst = Path.GetFullPath(destDir);

        // The comparison ignores case, so paths differing only in case count as the same place and
        // nothing moves.
        if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
            return; // already in correct place

        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);

        var srcRoot = Path.GetPathRoot(src);
        var dstRoot = Path.GetPathRoot(dst);

        // Volumes are compared by path root, for example "C:\" against "D:\".
        bool sameVolume = string.Equals(srcRoot, dstRoot, StringComparison.OrdinalIgnoreCase);

        if (!sameVolume)
        {
            // Different volume => copy+delete is safer than Move on some systems
            CopyDirectory(src, dst, ct);
            // The source is deleted only after a full copy. If deletion fails, the source remains
            // and the install still counts as done.
            try { DeleteDirectorySafe(src); } catch { /* ignore */ }
            return;
        }

        // Directory.Move throws if the target exists, so any leftover target is removed first.
        if (Directory.Exists(dst))
            DeleteDirectorySafe(dst);

        Directory.Move(src, dst);
    }


    /// <summary>
    /// Determine addon root folders inside an extracted archive.
    /// Many addon zips contain the folder directly (Folder/Folder.toc).
    /// Some zips contain a wrapper folder (Wrapper/Folder/Folder.toc).
    /// We detect the top-most folder that actually contains a .toc.
    /// </summary>
    private static List<string> GetTopLevelAddonRoots(string extractDir)
    {
        var tocDirs = Directory
            .EnumerateFiles(extractDir, "*.toc", SearchOption.AllDirectories)
            .Select(f => Path.GetDirectoryName(f)!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An archive with no .toc anywhere installs extractDir itself, under the add-on's name.
        if (tocDirs.Count == 0)
            return new List<string> { extractDir }; // fallback: install the whole extracted content as-is

        // Sort by path length to favor shallower matches first
        var sorted = tocDirs.OrderBy(p => p.Length).ToList();

        var roots = new List<string>();
        foreach (var dir in sorted)
        {
            // Skip dirs that are inside any other chosen root (we already have a higher-level match)
            if (roots.Any(r => dir.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                continue;

            roots.Add(dir);
        }

        return roots;
    }

    /// <summary>
    /// Downloads the zip to a fresh temp folder, extracts it, and replaces each detected add-on
    /// folder under the AddOns folder by name. Throws when the client path is missing or the URL is
    /// blank.
    /// </summary>
    public static async Task InstallOrUpdateAsync(
        string clientPath,
        string folderHint,          // "Interface/AddOns"
        string addonName,           // used for temp file naming, and as the folder name without a .toc
        string downloadUrl,
        IProgress<string>? status = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath))
            throw new Exception("WoW klient není nastaven.");

        if (string.IsNullOrWhiteSpace(downloadUrl))
            throw new Exception("Chybí URL balíčku addonu.");

        var addOnsDir = GetAddOnsFolder(clientPath, folderHint);

        // temp
        var workRoot = Path.Combine(Path.GetTempPath(), "FennoLio_Addons", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workRoot);

        // addonName names the temp zip. Invalid file name characters become '_'.
        var zipPath = Path.Combine(workRoot, SanitizeFileName(addonName) + ".zip");
        var extractDir = Path.Combine(workRoot, "extract");
        Directory.CreateDirectory(extractDir);

        status?.Report("Stahuji addon…");
        using (var http = new HttpClient())
        using (var resp = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();

            await using var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
            await resp.Content.CopyToAsync(fs, ct);
        }

        status?.Report("Rozbaluji…");
        // This runs synchronously and ignores ct. It can throw if the zip is invalid.
        ZipFile.ExtractToDirectory(zipPath, extractDir);

        // Install each detected addon root (usually just one)
        var roots = GetTopLevelAddonRoots(extractDir);

        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();

            // A root can vanish if an earlier root's move took it along.
            if (!Directory.Exists(root))
                continue;

            // The add-on folder name is the root's own directory name, so a wrapper folder above
            // it never reaches AddOns. Without a .toc the extract folder is named after the add-on.
            var folderName = root == extractDir ? SanitizeFileName(addonName) : new DirectoryInfo(root).Name;
            var targetDir = Path.Combine(addOnsDir, folderName);

            status?.Report($"Instaluji {folderName}…");

            // A DirectoryNotFoundException skips only this root, and any other exception aborts
            // the whole install.
            try
            {
                // remove old dir
                if (Directory.Exists(targetDir))
                    DeleteDirectorySafe(targetDir);

                // IMPORTANT:
                // root is inside extractDir (temp). We must MOVE (or copy+delete) into AddOns.
                // MoveDirectorySmart handles cross-volume.
                MoveDirectorySmart(root, targetDir, ct);

                // Strip read-only attributes from copied files to avoid access issues later
                foreach (var f in Directory.EnumerateFiles(targetDir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.SetAttributes(f, File.GetAttributes(f) & ~FileAttributes.ReadOnly);
                    }
                    catch { /* ignore */ }
                }
            }
            catch (DirectoryNotFoundException) { }
        }
        // Temp cleanup runs only on success. After an exception the work folder stays in the temp
        // directory.
        try { DeleteDirectorySafe(workRoot); } catch { /* ignore */ }
        status?.Report("Addon nainstalován.");
    }

    internal static string SanitizeFileName(string s) =>
        string.Concat(s.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
}
