/*
 * Downloads an add-on zip package over HTTP into a per-call temporary folder, extracts it, and
 * installs each top-level folder holding a .toc file into the client's add-on folder.
 * InstallOrUpdateAsync drives the whole path: GetAddOnsFolder resolves the target,
 * GetTopLevelAddonRoots picks the roots, and for each root any existing install is deleted before
 * MoveDirectorySmart moves the new one in. Moves on one drive rename the folder, while moves
 * across drives copy through CopyDirectory and then delete the source. Deletes and attribute
 * changes go through best-effort helpers that swallow errors, and read-only flags are cleared so
 * later updates can delete the files.
 */
using System.IO;
using System.Net.Http;
using System.IO.Compression;

namespace FennoLio
{
    /// <summary>
    /// Holds no state; all helpers are static and the one instance method works only with its
    /// arguments.
    /// </summary>
    public sealed class AddonManager
    {
        private static string GetAddOnsFolder(string clientPath, string folderHint)
        {
            // An empty or whitespace hint falls back to Interface/AddOns under the client path,
            // and forward slashes become the platform separator, so on Windows the result is
            // Interface\AddOns.
            string sub = string.IsNullOrWhiteSpace(folderHint) ? "Interface/AddOns" : folderHint;
            string dir = Path.Combine(clientPath, sub.Replace('/', Path.DirectorySeparatorChar));
            // Creating the folder here lets installs work on a client that has no add-on folder
            // yet; CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Best-effort recursive delete: every failure is swallowed, so callers cannot tell whether
        /// the folder is really gone.
        /// </summary>
        private static void DeleteDirectorySafe(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // Odstranit read-only atributy
                try
                {
                    // Read-only files make Directory.Delete fail on Windows, so the flag is
                    // cleared on each file first; a file that cannot be changed is skipped and the
                    // delete below is still tried.
                    foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            var atts = File.GetAttributes(f);
                            if ((atts & (FileAttributes.ReadOnly)) != 0)
                                File.SetAttributes(f, atts & ~FileAttributes.ReadOnly);
                        }
                        catch { }
                    }
                }
                catch { }

                try { Directory.Delete(dir, recursive: true); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Directories are created first, then files are streamed through one reused buffer;
        /// cancellation is checked before each directory and file, so a cancelled copy leaves a
        /// partial destination.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir, CancellationToken ct = default)
        {
            Directory.CreateDirectory(destDir);

            foreach (var dir in Directory.EnumerateDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                var rel = Path.GetRelativePath(sourceDir, dir);
                Directory.CreateDirectory(Path.Combine(destDir, rel));
            }

            // 1 << 18 is 262,144 bytes (256 KiB), used both as the shared copy buffer and as each
            // FileStream's internal buffer.
            const int BufferSize = 1 << 18;
            var buffer = new byte[BufferSize];
            foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                var rel = Path.GetRelativePath(sourceDir, file);
                var dest = Path.Combine(destDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

                using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, false);
                // FileMode.Create overwrites an existing file of the same name instead of failing.
                using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, false);
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    output.Write(buffer, 0, read);
                try
                {
                    var atts = File.GetAttributes(dest);
                    File.SetAttributes(dest, atts & ~FileAttributes.ReadOnly);
                }
                catch { }
            }
        }

        /// <summary>
        /// Paths are compared after GetFullPath, so moving a folder onto itself does nothing.
        /// Directory.Move cannot cross volumes or overwrite an existing folder, which is why
        /// different path roots fall back to copy-then-delete and the same root deletes the
        /// destination first.
        /// </summary>
        private static void MoveDirectorySmart(string sourceDir, string destDir, CancellationToken ct = default)
        {
            var src = Path.GetFullPath(sourceDir);
            var dst = Path.GetFullPath(destDir);
            if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                return;

            // The parent must exist for both the copy and the rename; the destination folder
            // itself is left for Directory.Move to create.
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            var srcRoot = Path.GetPathRoot(src);
            var dstRoot = Path.GetPathRoot(dst);
            if (!string.Equals(srcRoot, dstRoot, StringComparison.OrdinalIgnoreCase))
            {
                CopyDirectory(src, dst, ct);
                // The source is removed only after the whole copy has succeeded; if the copy
                // throws, the source stays in place.
                try { DeleteDirectorySafe(src); } catch { }
                return;
            }

            if (Directory.Exists(dst))
                DeleteDirectorySafe(dst);
            Directory.Move(src, dst);
        }

        /// <summary>
        /// Složky addonů = složky, které obsahují soubor .toc.
        /// Deduplikace: jen horní adresář; vnořené složky s .toc se přesouvají spolu s ním.
        /// </summary>
        private static List<string> GetTopLevelAddonRoots(string extractDir)
        {
            // Collects the distinct folders that hold any .toc file at any depth; with none, the
            // whole extract folder is treated as a single add-on.
            var tocDirs = Directory.EnumerateFiles(extractDir, "*.toc", SearchOption.AllDirectories)
                .Select(f => Path.GetDirectoryName(f))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (tocDirs.Count == 0) return new List<string> { extractDir };

            // Sorting by length puts parents before their subfolders, so each nested folder is
            // checked against roots already chosen. Example: extract\A, extract\B and
            // extract\A\Sub yield roots A and B, because extract\A\Sub starts with extract\A plus
            // a separator; the separator keeps extract\AB from counting as inside extract\A.
            var byLength = tocDirs.OrderBy(p => p.Length).ToList();
            var roots = new List<string>();
            foreach (var p in byLength)
            {
                if (!roots.Any(r =>
                        p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    roots.Add(p);
            }

            return roots;
        }

        /// <summary>
        /// Validates inputs, downloads and extracts the package, installs each root folder and
        /// reports progress text through status; the temporary work folder is removed after the
        /// last root is handled.
        /// </summary>
        public async Task InstallOrUpdateAsync(string clientPath, string folderHint, string addonName,
                                               string downloadUrl, IProgress<string>? status = null,
                                               CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath))
                throw new Exception("WoW klient není nastaven.");
            if (string.IsNullOrWhiteSpace(downloadUrl))
                throw new Exception("Chybí URL balíčku addonu.");

            var addOnsDir = GetAddOnsFolder(clientPath, folderHint);

            // A new GUID in "N" format (32 hex digits, no dashes) gives each call its own work
            // folder, so parallel installs do not collide.
            string workRoot = Path.Combine(Path.GetTempPath(), "FennoLio_Addons", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workRoot);
            var zipPath = Path.Combine(workRoot, SanitizeFileName(addonName) + ".zip");
            var extractDir = Path.Combine(workRoot, "extract");
            Directory.CreateDirectory(extractDir);

            status?.Report("Stahuji addon…");
            // ResponseHeadersRead returns once headers arrive, so the body streams straight to
            // disk instead of being buffered in memory; a non-success status throws before
            // anything is written.
            using (var http = new HttpClient())
            using (var resp = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                await using var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
                await resp.Content.CopyToAsync(fs, ct);
            }

            status?.Report("Rozbaluji…");
            // ExtractToDirectory throws if an entry would overwrite an existing file, and
            // extractDir was just created empty.
            ZipFile.ExtractToDirectory(zipPath, extractDir);

            var roots = GetTopLevelAddonRoots(extractDir);

            foreach (var src in roots)
            {
                ct.ThrowIfCancellationRequested();
                if (!Directory.Exists(src)) continue;
                // Without any .toc the extract folder itself is the add-on, named after it.
                var name = src == extractDir ? SanitizeFileName(addonName) : new DirectoryInfo(src).Name;
                var dest = Path.Combine(addOnsDir, name);
                status?.Report($"Instaluji {name}…");

                try
                {
                    // The old install is removed first so files dropped from the new version do
                    // not linger.
                    if (Directory.Exists(dest))
                        DeleteDirectorySafe(dest);
                    MoveDirectorySmart(src, dest, ct);

                    // Odstranit read-only atributy z instalované složky
                    foreach (var f in Directory.EnumerateFiles(dest, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            var atts = File.GetAttributes(f);
                            File.SetAttributes(f, atts & ~FileAttributes.ReadOnly);
                        }
                        catch { }
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    // Only a folder that vanishes mid-install is skipped; any other exception ends
                    // the whole run.
                    continue;
                }
            }

            try { DeleteDirectorySafe(workRoot); } catch { }
            status?.Report("Addon nainstalován.");
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_'; on Windows, for
        /// example, "My:Addon" becomes "My_Addon".
        /// </summary>
        internal static string SanitizeFileName(string s)
        {
            foreach (var ch in Path.GetInvalidFileNameChars())
                s = s.Replace(ch, '_');
            return s;
        }
    }
}
