/*
 * Switches the application's string resources at runtime by swapping one merged
 * ResourceDictionary.
 */
using System.Windows;

namespace FennoLio
{
    public static class LangManager
    {
        public static void Apply(string langCode)
        {
            // Only "en", in any case, selects the English dictionary; every other code, null
            // included, loads Strings.cs.xaml.
            var path = langCode?.ToLowerInvariant() == "en"
                ? "/FennoLio;component/Localization/Strings.en.xaml"
                : "/FennoLio;component/Localization/Strings.cs.xaml";

            var dict = new ResourceDictionary { Source = new Uri(path, UriKind.RelativeOrAbsolute) };

            var app = Application.Current;
            if (app is null) return;

            var merged = app.Resources.MergedDictionaries;
            // The previously applied strings dictionary is found by its source path and only the
            // first match is removed; the new one is added afterwards, so its keys take effect for
            // DynamicResource lookups.
            var existing = merged.FirstOrDefault(d =>
                d.Source != null && d.Source.OriginalString.Contains("/Localization/Strings.", StringComparison.OrdinalIgnoreCase));

            if (existing is not null)
                merged.Remove(existing);

            merged.Add(dict);
        }
    }
}
