/*
 * Applies a staged update to an install folder, then starts the installed program again. Main
 * reads its paths from key/value command-line pairs and can first wait for a given process to
 * exit. It then copies every file listed in the staging folder's manifest.json into the install
 * folder, skipping the running updater's own file. Names in the old installed manifest but not in
 * the new one are deleted, along with directories left empty, and the new manifest replaces the
 * old one. The staging folder is removed and the entry executable is launched; any failure writes
 * a message to a temp file and returns exit code 2.
 */
using System.Diagnostics;
using System.Text.Json;

class Program
{
    /// <summary>
    /// JSON keys such as "name" or "NAME" bind to the entry properties regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonReadOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions JsonWriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// One manifest item, whose Name is a path relative to the folder that holds the manifest. Only
    /// Name is used here.
    /// </summary>
    sealed class ManifestEntry
    {
        public string Name { get; set; } = "";
        public string? Sha256 { get; set; }
        public long? Size { get; set; }
    }

    static int Main(string[] args)
    {
        var root = GetArg(args, "--root");
        var mainDir = GetArg(args, "--main") ?? "";
        var updDir = GetArg(args, "--update") ?? "";
        var exe = GetArg(args, "--exe") ?? "FennoLio.exe";

        // A missing or non-numeric --wait value gives -1, which skips the wait.
        var waitPid = int.TryParse(GetArg(args, "--wait"), out var p) ? p : -1;

        if (string.IsNullOrWhiteSpace(mainDir) || string.IsNullOrWhiteSpace(updDir))
        {
            return Fail("Missing --main/--update.");
        }

        try
        {
            if (waitPid > 0)
            {
                // Waits at most 15 seconds. If the process is already gone or the wait times out,
                // the update goes ahead anyway.
                try { Process.GetProcessById(waitPid).WaitForExit(15000); } catch { }
            }

            var updManifest = Path.Combine(updDir, "manifest.json");
            var mainManifest = Path.Combine(mainDir, "manifest.json");

            if (!File.Exists(updManifest))
            {
                return Fail("Update manifest not found: " + updManifest);
            }

            var updEntries = LoadManifest(updManifest);

            // Both sets compare normalized names without case, so "Bin\A.dll" in one manifest and
            // "bin/a.dll" in the other count as the same file.
            var updSet = new HashSet<string>(
                updEntries.Select(x => Norm(x.Name)),
                StringComparer.OrdinalIgnoreCase);

            var installedSet = File.Exists(mainManifest)
                ? new HashSet<string>(LoadManifest(mainManifest).Select(x => Norm(x.Name)), StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var selfPath = Environment.ProcessPath;
            var selfName = Path.GetFileName(selfPath);

            foreach (var e in updEntries)
            {
                var rel = Norm(e.Name);
                var src = Path.Combine(updDir, rel);
                var dst = Path.Combine(mainDir, rel);

                // An entry such as "../x" that resolves outside either folder fails the whole run
                // rather than being skipped.
                if (!IsWithin(updDir, src) || !IsWithin(mainDir, dst))
                {
                    return Fail("Invalid manifest entry: " + e.Name);
                }

                // The running updater cannot overwrite its own executable, so an entry that
                // resolves to it is skipped.
                if (string.Equals(Path.GetFullPath(dst), Path.GetFullPath(selfPath), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);

                if (!File.Exists(src))
                {
                    return Fail("Missing update file: " + src);
                }

                // Files copied for earlier entries stay in place if a later entry fails.
                CopyWithRetry(src, dst);
            }

            // Remove stale files (anything previously tracked but not present in the update).
            foreach (var stale in installedSet.Except(updSet))
            {
                var target = Path.Combine(mainDir, stale);
                if (!IsWithin(mainDir, target))
                {
                    continue;
                }
                TryDeleteFile(target);
                TryDeleteEmptyParents(Path.GetDirectoryName(target), mainDir);
            }

            // Persist the new manifest in the install root.
            CopyWithRetry(updManifest, mainManifest);

            // Clean up the staging folder.
            TryDeleteDir(updDir);

            var entryExe = Path.Combine(mainDir, exe);
            if (!File.Exists(entryExe))
            {
                return Fail("Entry exe not found: " + entryExe);
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = entryExe,
                UseShellExecute = true,
                WorkingDirectory = mainDir
            });

            return 0;
        }
        catch (Exception ex)
        {
            return Fail(ex.ToString());
        }
    }

    static List<ManifestEntry> LoadManifest(string path)
    {
        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<List<ManifestEntry>>(json, JsonReadOptions) ?? new List<ManifestEntry>();
    }

    /// <summary>
    /// Retries to cope with locked files. With the defaults it makes 25 attempts and sleeps 150 ms
    /// after each failure, about 3.75 seconds in all, then rethrows the last error.
    /// </summary>
    static void CopyWithRetry(string src, string dst, int attempts = 25, int delayMs = 150)
    {
        Exception? last = null;
        for (var i = 0; i < attempts; i++)
        {
            try
            {
                File.Copy(src, dst, true);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                Thread.Sleep(delayMs);
            }
        }
        throw last ?? new IOException("Copy failed: " + src + " -> " + dst);
    }

    static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Climbs upward, deleting each empty directory. It stops at the first directory that is not
    /// empty, at a path outside stopAtInclusive, or on any error.
    /// </summary>
    static void TryDeleteEmptyParents(string? dir, string stopAtInclusive)
    {
        try
        {
            while (!string.IsNullOrEmpty(dir)
                   && dir.StartsWith(stopAtInclusive, StringComparison.OrdinalIgnoreCase)
                   && Directory.Exists(dir)
                   && Directory.GetFileSystemEntries(dir).Length == 0)
            {
                Directory.Delete(dir);
                dir = Path.GetDirectoryName(dir);
            }
        }
        catch { }
    }

    static void TryDeleteDir(string dir)
    {
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { }
    }

    /// <summary>
    /// Turns "\sub\a.dll" into "sub/a.dll". Without the trim, Path.Combine would treat the name as
    /// rooted and discard the base folder.
    /// </summary>
    static string Norm(string rel) => rel.Replace('\\', '/').TrimStart('/');

    private static bool IsWithin(string baseDir, string path)
    {
        // The trailing separator stops "C:\app2\x" from matching the base "C:\app".
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    static string? GetArg(string[] a, string key)
    {
        // The loop stops before the last element because a key there has no value. The first match
        // wins.
        for (var i = 0; i < a.Length - 1; i++)
        {
            if (string.Equals(a[i], key, StringComparison.OrdinalIgnoreCase))
            {
                return a[i + 1];
            }
        }
        return null;
    }

    /// <summary>
    /// Overwrites the same temp file on every failure, prefixing the message with the local time.
    /// </summary>
    static int Fail(string msg)
    {
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "PsychoUpdater.err.txt"), DateTime.Now + Environment.NewLine + msg);
        }
        catch { }
        return 2;
    }
}
