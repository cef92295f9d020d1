/*
 * Opens portal pages in the default browser through single sign-on links. Each link passes the
 * session token, and the donate and manager links also pass the expansion, as query values.
 */
using System.Diagnostics;

namespace FennoLio
{
    public static class WebLinks
    {
        // Base URL for SSO prefix links
        private const string BaseUrl = "https://portal.example/launcher/sso";

        // Support: /dashboard/support
        public static void OpenSupport(string token)
        {
            var url = $"https://portal.example/launcher/sso?ticket={token}&redirect=/dashboard/support";
            OpenUrl(url);
        }

        // Donate: /donate
        public static void OpenDonate(string token, string expansion)
        {
            var url = $"{BaseUrl}?ticket={token}&expansion={expansion}&redirect=/donate";
            OpenUrl(url);
        }

        // Manager: /dashboard
        public static void OpenManager(string token, string expansion)
        {
            var url = $"{BaseUrl}?ticket={token}&expansion={expansion}&redirect=/dashboard";
            OpenUrl(url);
        }

        private static void OpenUrl(string url)
        {
            // With UseShellExecute set to true, the shell opens the URL in the default browser.
            // Without it, Process.Start would treat the string as an executable path.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
    }
}
