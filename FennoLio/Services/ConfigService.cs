/*
 * Keeps one settings object for the launcher, loaded once when the class is first used and written
 * back as indented JSON to config.json in the application base folder. Every setter changes that
 * shared object and then calls Save at once, so after a setter returns the file matches memory.
 * The path and cache accessors recognise only the "mop" expansion key. Any other key reads as
 * empty or null and stores nothing.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FennoLio.Services
{
    public static class ConfigService
    {
        private const string FileName = "config.json";

        private static readonly string ConfigPath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

        /// <summary>
        /// Filled by Load during static initialisation. All accessors read and change this one
        /// instance, and Save serialises it whole.
        /// </summary>
        private static readonly AppConfig _cfg = Load();

        private static readonly JsonSerializerOptions JsonReadOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        private static readonly JsonSerializerOptions JsonWriteOptions = new()
        {
            WriteIndented = true
        };

        // ===== Data =====
        public class AppConfig
        {
            public string? MopPath { get; set; }
            public int? DownloadLimitKbps { get; set; }
            /// <summary>
            /// Stored together with MopPatchlistLM by SetPatchlistCache and returned as a pair by
            /// GetPatchlistCache.
            /// </summary>
            public string? MopPatchlistETag { get; set; }
            public string? MopPatchlistLM { get; set; }
        }

        // ===== Load / Save =====
        private static AppConfig Load()
        {
            // A missing file, an unreadable file or malformed JSON all fall through to the default
            // below. A file holding the JSON literal null yields an empty AppConfig with no path.
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                }
            }
            catch { /* ignore */ }

            // výchozí: složka vedle .exe (ne .net temp)
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath)
                         ?? Environment.CurrentDirectory;

            // The default is only returned, not saved. It reaches disk with the first setter call.
            return new AppConfig
            {
                MopPath = Path.Combine(exeDir, "NorreZo")
            };
        }

        /// <summary>
        /// False for null or blank input. Otherwise it is a case-insensitive search for the
        /// per-user temp .net segment, written with backslash separators.
        /// </summary>
        private static bool IsTempDotNet(string? p) =>
            !string.IsNullOrWhiteSpace(p) &&
            p.Contains(@"\AppData\Local\Temp\.net\", StringComparison.OrdinalIgnoreCase);

        public static void MigratePathsIfNeeded()
        {
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath)
                         ?? Environment.CurrentDirectory;

            bool changed = false;

            // A stored path inside that temp folder is replaced with NorreZo beside the running
            // executable. The file is rewritten only when this happened.
            if (IsTempDotNet(_cfg.MopPath))
            {
                _cfg.MopPath = Path.Combine(exeDir, "NorreZo");
                changed = true;
            }

            if (changed)
                Save();
        }

        // ===== Public API =====
        public static string GetPath(string expansion)
        {
            return expansion switch
            {
                "mop" => _cfg.MopPath ?? "",
                _ => ""
            };
        }

        /// <summary>
        /// Any expansion other than mop changes nothing, yet the file is still rewritten.
        /// </summary>
        public static void SetPath(string expansion, string path)
        {
            if (expansion == "mop") _cfg.MopPath = path;
            Save();
        }

        /// <summary>Vrátí cestu; pokud není nastavená, uloží default a vrátí ho.</summary>
        public static string GetOrCreatePath(string expansion)
        {
            var p = GetPath(expansion);
            // An empty path is filled from BaseDirectory, the executable's folder, as in Load.
            if (string.IsNullOrWhiteSpace(p))
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // For expansions other than mop, SetPath stores nothing, so this default is
                // rebuilt and returned on every call.
                p = Path.Combine(baseDir, expansion == "mop" ? "NorreZo" : "PsychoClient");
                SetPath(expansion, p);
            }

            // Creates the folder whether the path was stored or just built. A folder that already
            // exists is left as it is.
            Directory.CreateDirectory(p);
            return p;
        }

        // ===== Patchlist cache =====
        public static (string? etag, string? lm) GetPatchlistCache(string expansion)
        {
            return expansion switch
            {
                "mop" => (_cfg.MopPatchlistETag, _cfg.MopPatchlistLM),
                _ => (null, null)
            };
        }

        public static void SetPatchlistCache(string expansion, string? etag, string? lm)
        {
            if (expansion == "mop")
            {
                _cfg.MopPatchlistETag = etag;
                _cfg.MopPatchlistLM = lm;
            }

            Save();
        }

        private static void Save()
        {
            // No exception is caught here, so IO and serialisation errors reach the caller of any
            // setter.
            var json = JsonSerializer.Serialize(_cfg, JsonWriteOptions);
            File.WriteAllText(ConfigPath, json);
        }
        // ===== Download limit (KB/s) =====
        public static int? GetDownloadLimitKbps()
            => _cfg.DownloadLimitKbps;

        public static void SetDownloadLimitKbps(int? kbps)
        {
            // Treat 0 as "no limit"
            if (kbps.HasValue && kbps.Value <= 0)
                kbps = null;

            _cfg.DownloadLimitKbps = kbps;
            Save();
        }
    }
}
