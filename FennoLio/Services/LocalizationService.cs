/*
 * Replaces the current language dictionary in the application's merged resources with the English
 * or Czech strings file, removing the first earlier strings dictionary it finds before adding the
 * new one.
 */
using System.Linq;
using System.Windows;

namespace FennoLio.Services
{
    public static class LocalizationService
    {
        public static void ApplyLanguage(string lang)
        {
            var merged = Application.Current.Resources.MergedDictionaries;
            var old = merged.FirstOrDefault(d =>
                d.Source != null && d.Source.ToString().Contains("Localization/Strings.", System.StringComparison.OrdinalIgnoreCase));
            if (old != null) merged.Remove(old);

            // The comparison ignores case, so "EN" also selects English and every other value
            // selects Czech.
            var uri = lang.Equals("en", System.StringComparison.OrdinalIgnoreCase)
                ? new System.Uri("/FennoLio;component/Localization/Strings.en.xaml", System.UriKind.Relative)
                : new System.Uri("/FennoLio;component/Localization/Strings.cs.xaml", System.UriKind.Relative);

            merged.Add(new ResourceDictionary { Source = uri });
        }
    }
}
