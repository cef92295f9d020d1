/*
 * Switches the application's active strings by swapping one entry in the application-level merged
 * dictionaries for the English or Czech resource file. Any code other than "en" picks Czech,
 * including null.
 */
using System.Linq;
using System.Windows;

namespace FennoLio.Services
{
    public static class LangManager
    {
        public static void Apply(string langCode)
        {
            // langCode typicky "cs" nebo "en"
            var target = langCode?.ToLowerInvariant() == "en"
                ? "/FennoLio;component/Localization/Strings.en.xaml"
                : "/FennoLio;component/Localization/Strings.cs.xaml";

            var newDict = new ResourceDictionary { Source = new System.Uri(target, System.UriKind.RelativeOrAbsolute) };

            var app = Application.Current;
            if (app == null) return;

            // odeber případnou předchozí sadu jazykových dictionaries
            var merged = app.Resources.MergedDictionaries;
            // Only the first merged dictionary whose source path contains the strings pattern is
            // removed, so at most one language set is replaced per call and other dictionaries
            // stay in place.
            var old = merged.FirstOrDefault(d =>
                d.Source != null &&
                d.Source.OriginalString.Contains("/Localization/Strings.", System.StringComparison.OrdinalIgnoreCase));

            if (old != null) merged.Remove(old);

            // přidej novou
            merged.Add(newDict);
        }
    }
}
