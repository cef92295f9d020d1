/*
 * Persists the language and the download speed limiter as a JSON file under the user's local
 * application data folder. Every getter and setter rereads the whole file through Load, and every
 * setter writes the whole record back through Save, so a change keeps the other settings. Read and
 * write errors are swallowed: a missing or unreadable file yields defaults, and a failed write is
 * lost silently.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FennoLio.Services
{
    public static class SettingsService
    {
        /// <summary>
        /// Nullable fields let a getter tell an absent setting from a stored zero or false.
        /// </summary>
        private class SettingsDto
        {
            public string? Lang { get; set; }
            public int? LimiterKbps { get; set; }
            public bool? Unlimited { get; set; }
        }

        private static readonly string Dir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FennoLio");

        private static readonly string FilePath = Path.Combine(Dir, "settings.json");

        private static readonly JsonSerializerOptions JsonReadOptions = new() { PropertyNameCaseInsensitive = true };
        private static readonly JsonSerializerOptions JsonWriteOptions = new() { WriteIndented = true };

        private static SettingsDto Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var txt = File.ReadAllText(FilePath);
                    var dto = JsonSerializer.Deserialize<SettingsDto>(txt);
                    if (dto != null) return dto;
                }
            }
            catch { }

            return new SettingsDto();
        }

        private static void Save(SettingsDto dto)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var txt = JsonSerializer.Serialize(dto, JsonWriteOptions);
                File.WriteAllText(FilePath, txt);
            }
            catch { }
        }

        /// <summary>
        /// Any value starting with en in any case, such as EN-us, becomes en; everything else,
        /// including null or empty, becomes cs.
        /// </summary>
        private static string NormalizeLang(string lang)
        {
            var s = (lang ?? "").Trim();
            if (s.StartsWith("en", StringComparison.InvariantCultureIgnoreCase)) return "en";
            return "cs";
        }

        public static string CurrentLang()
        {
            var d = Load();
            return NormalizeLang(d.Lang ?? "cs");
        }

        public static void SetLang(string lang)
        {
            var d = Load();
            d.Lang = NormalizeLang(lang);
            Save(d);
        }

        public static (bool unlimited, int limiterKbps) GetLimiter()
        {
            var d = Load();
            // With no stored flag the limiter defaults to unlimited, and a negative stored rate is
            // clamped to 0.
            bool unlimited = d.Unlimited ?? true;
            int limiter = Math.Max(0, d.LimiterKbps ?? 0);
            return (unlimited, limiter);
        }

        public static void SetLimiter(bool unlimited, int limiterKbps)
        {
            var d = Load();
            d.Unlimited = unlimited;
            d.LimiterKbps = Math.Max(0, limiterKbps);
            Save(d);
        }
    }
}
