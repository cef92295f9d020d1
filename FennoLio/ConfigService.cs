/*
 * Keeps the launcher's settings in one static AppConfig, loaded from config.json beside the
 * executable when the class is first used. Getters read that in-memory copy, and every setter
 * changes it and at once rewrites the whole file as indented JSON. Client folders and patch-list
 * cache values are keyed by the strings "tbc", "wotlk" and "ww"; other keys read as empty or null
 * and change nothing on write. A missing or unreadable file yields default client folders inside
 * the parent of the working directory.
 */
using System.IO;
using System.Text.Json;

namespace FennoLio
{
    public static class ConfigService
    {
        /// <summary>
        /// Must stay above _cfg: static initializers run in text order, and Load reads this path
        /// while _cfg is being initialized, so moving it below would leave it null at that moment.
        /// </summary>
        private static readonly string ConfigPath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        private const string FileName = "config.json";

        /// <summary>
        /// Serialized as-is by System.Text.Json; property names become the JSON keys, so renaming
        /// one loses values already saved.
        /// </summary>
        public class AppConfig
        {
            public string TbcPath { get; set; }
            public string WotlkPath { get; set; }
            public string WwPath { get; set; }

            // Bandwidth limit in Kbps (null or <=0 = unlimited)
            public int? DownloadLimitKbps { get; set; }

            // ETag/Last-Modified cache pro patchlist (per expansion)
            public string? TbcPatchlistETag { get; set; }
            public string? TbcPatchlistLM { get; set; }

            public string? WotlkPatchlistETag { get; set; }
            public string? WotlkPatchlistLM { get; set; }

            public string? WwPatchlistETag { get; set; }
            public string? WwPatchlistLM { get; set; }
        }
        private static AppConfig _cfg = Load();

        /// <summary>
        /// Any read or parse error is swallowed and handled like a missing file.
        /// </summary>
        private static AppConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    // A file holding the JSON literal null deserializes to null and falls back to
                    // an empty AppConfig with no paths, unlike the defaults below.
                    return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                }
            }
            catch { }

            // default: složky v nadřazené složce pracovního adresáře
            var parent = Directory.GetParent(Environment.CurrentDirectory)?.FullName ?? Environment.CurrentDirectory;
            return new AppConfig
            {
                TbcPath = Path.Combine(parent, "NorreZo"),
                WotlkPath = Path.Combine(parent, "TorvaNix"),
                WwPath = Path.Combine(parent, "FenriLin")
            };
        }

        // If an older build saved config under \Local\Temp\.net\ (default working dir), move
        // those entries to the parent folder of the working directory.
        private static bool IsTempDotNet(string? p) =>
            !string.IsNullOrWhiteSpace(p)
            && p.IndexOf(@"\AppData\Local\Temp\.net\", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Rewrites only the paths matching the temp pattern, leaves the others untouched, and
        /// saves once if anything changed; the match looks for backslash separators only.
        /// </summary>
        public static void MigratePathsIfNeeded()
        {
            var parent = Directory.GetParent(Environment.CurrentDirectory)?.FullName ?? Environment.CurrentDirectory;
            var changed = false;
            if (IsTempDotNet(_cfg.TbcPath))
            {
                _cfg.TbcPath = Path.Combine(parent, "NorreZo");
                changed = true;
            }

            if (IsTempDotNet(_cfg.WotlkPath))
            {
                _cfg.WotlkPath = Path.Combine(parent, "TorvaNix");
                changed = true;
            }

            if (IsTempDotNet(_cfg.WwPath))
            {
                _cfg.WwPath = Path.Combine(parent, "FenriLin");
                changed = true;
            }

            if (changed) Save();
        }

        /// <summary>
        /// Unknown keys and unset paths both return an empty string, never null.
        /// </summary>
        public static string GetPath(string expansion) => expansion switch
        {
            "tbc" => _cfg.TbcPath ?? "",
            "wotlk" => _cfg.WotlkPath ?? "",
            "ww" => _cfg.WwPath ?? "",
            _ => ""
        };

        public static void SetPath(string expansion, string path)
        {
            switch (expansion)
            {
                case "tbc": _cfg.TbcPath = path; break;
                case "wotlk": _cfg.WotlkPath = path; break;
                case "ww": _cfg.WwPath = path; break;
            }
            // Saves even when the key is unknown and nothing changed.
            Save();
        }

        /// <summary>
        /// Unlike Load's defaults under the working directory's parent, a missing path is placed
        /// under the executable's folder and saved. Unknown keys get the DalmeRen folder, but
        /// SetPath does not store it, so that fallback is recomputed on each call.
        /// </summary>
        public static string GetOrCreatePath(string expansion)
        {
            var p = GetPath(expansion);
            if (string.IsNullOrWhiteSpace(p))
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var folder = expansion switch
                {
                    "tbc" => "NorreZo",
                    "wotlk" => "TorvaNix",
                    "ww" => "FenriLin",
                    _ => "DalmeRen"
                };
                p = Path.Combine(baseDir, folder);
                SetPath(expansion, p);
            }
            // Runs for stored paths too, so the folder exists on return; CreateDirectory does
            // nothing if it is already there.
            Directory.CreateDirectory(p);
            return p;
        }

        // Patchlist cache helpers
        public static (string? etag, string? lastModified) GetPatchlistCache(string expansion) =>
            expansion switch
            {
                "tbc" => (_cfg.TbcPatchlistETag, _cfg.TbcPatchlistLM),
                "wotlk" => (_cfg.WotlkPatchlistETag, _cfg.WotlkPatchlistLM),
                "ww" => (_cfg.WwPatchlistETag, _cfg.WwPatchlistLM),
                _ => (null, null)
            };

        /// <summary>
        /// Both values are replaced together, so passing null clears a stale validator.
        /// </summary>
        public static void SetPatchlistCache(string expansion, string? etag, string? lm)
        {
            switch (expansion)
            {
                case "tbc": _cfg.TbcPatchlistETag = etag; _cfg.TbcPatchlistLM = lm; break;
                case "wotlk": _cfg.WotlkPatchlistETag = etag; _cfg.WotlkPatchlistLM = lm; break;
                case "ww": _cfg.WwPatchlistETag = etag; _cfg.WwPatchlistLM = lm; break;
            }
            Save();
        }

        /// <summary>
        /// No error handling: a failed write throws to whichever setter called Save, after the
        /// in-memory value has already changed.
        /// </summary>
        private static void Save()
        {
            var json = JsonSerializer.Serialize(_cfg, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigPath, json);
        }

        public static int? GetDownloadLimitKbps() => _cfg.DownloadLimitKbps;

        public static void SetDownloadLimitKbps(int? kbps)
        {
            // <= 0 -> unlimited (null)
            if (kbps.HasValue && kbps.Value <= 0) kbps = null;
            _cfg.DownloadLimitKbps = kbps;
            Save();
        }
    }


}
