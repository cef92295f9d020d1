/*
 * Keeps scan result records, keyed by string, in a JSON file under the user's local application
 * data. The file is loaded once in the static constructor and rewritten in full after each change.
 * Every read and write of the dictionary goes through _gate. Save errors are ignored, so the
 * in-memory cache can run ahead of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace FennoLio
{
    internal static class ScanCacheStore
    {
        internal sealed class Record
        {
            public DateTime LastCheckUtc { get; set; }
            public int Missing { get; set; }
            public string Expansion { get; set; } = "";
            public string ClientPath { get; set; } = "";
            public string Fingerprint { get; set; } = "";
            public string ManifestTag { get; set; } = "";
        }

        private static readonly object _gate = new();
        private static readonly string _filePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "FennoLio", "scan_cache.json");

        private static Dictionary<string, Record> _cache = new(StringComparer.OrdinalIgnoreCase);

        static ScanCacheStore()
        {
            // Any failure creating the folder, or reading or parsing the file, leaves an empty
            // cache instead of breaking the type initializer.
            try
            {
                var dir = Path.GetDirectoryName(_filePath)!;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                if (File.Exists(_filePath))
                {
                    // Keys stay case-insensitive after a reload, as in the empty cache above.
                    _cache = new(JsonConvert.DeserializeObject<Dictionary<string, Record>>(File.ReadAllText(_filePath))
                                 ?? new(), StringComparer.OrdinalIgnoreCase);
                }
            }
            catch { _cache = new(StringComparer.OrdinalIgnoreCase); }
        }

        private static void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_cache, Formatting.Indented);
                File.WriteAllText(_filePath, json);
            }
            catch { /* ignore */ }
        }

        internal static bool TryGetValue(string key, out Record? rec)
        {
            lock (_gate) return _cache.TryGetValue(key, out rec);
        }

        internal static void SetValue(string key, Record rec)
        {
            lock (_gate)
            {
                // Save runs inside the lock, so file writes happen one at a time and each reflects
                // the dictionary at that moment.
                _cache[key] = rec;
                Save();
            }
        }

        internal static void InvalidateByTag(string expansion, string newTag)
        {
            lock (_gate)
            {
                var toRemove = new List<string>();
                foreach (var kv in _cache)
                {
                    var v = kv.Value;
                    // Removes records of the given expansion, compared ignoring case, whose
                    // ManifestTag differs exactly. With tags "t1" and "t2" stored,
                    // InvalidateByTag(exp, "t2") drops only the "t1" record. Nothing is written
                    // when no record matches.
                    if (v.Expansion.Equals(expansion, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(v.ManifestTag, newTag, StringComparison.Ordinal))
                    {
                        toRemove.Add(kv.Key);
                    }
                }
                foreach (var key in toRemove) _cache.Remove(key);
                if (toRemove.Count > 0) Save();
            }
        }
    }
}
