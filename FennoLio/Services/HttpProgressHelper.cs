/*
 * Shows progress from background work on a WPF ProgressBar and an optional TextBlock, queuing each
 * update through the bar's Dispatcher at Background priority. Bind and BindMessage return
 * IProgress objects for async callers, while SetStatus and Reset set a single state directly.
 * Every message passes through TranslatePatchMessage, and a "PercentText" TextBlock found in the
 * bar's template is updated when it exists.
 */
using System;
using System.Windows.Controls;

namespace FennoLio.Services
{
    public static class HttpProgressHelper
    {
        public static IProgress<(long received, long total, string message)> Bind(ProgressBar bar, TextBlock? info = null)
        {
            var disp = bar.Dispatcher;
            return new Progress<(long received, long total, string message)>(tuple =>
            {
                // A total of zero or less means the size is unknown, so the percentage falls back
                // to 0. For example, 512 of 2048 gives 25.
                double pct = tuple.total <= 0 ? 0 : (tuple.received * 100.0 / tuple.total);
                // BeginInvoke queues the UI changes on the bar's thread without waiting for them,
                // so the progress callback returns at once.
                disp.BeginInvoke(new Action(() =>
                {
                    // Maximum is held at 100 so that Value can be set directly as a percentage.
                    if (bar.Maximum != 100.0) bar.Maximum = 100.0;
                    bar.IsIndeterminate = tuple.total <= 0;
                    if (tuple.total > 0)
                        bar.Value = Math.Clamp(pct, 0.0, 100.0);

                    if (info != null)
                        info.Text = TranslatePatchMessage(tuple.message);

                    // When the template is null or has no part with this name, pct_tb is null and
                    // the percent text is skipped.
                    var pct_tb = (bar.Template?.FindName("PercentText", bar)) as TextBlock;
                    if (pct_tb != null)
                        pct_tb.Text = tuple.total <= 0 ? "" : $"{bar.Value:0}%";
                }), System.Windows.Threading.DispatcherPriority.Background);
            });
        }

        public static void SetStatus(ProgressBar bar, TextBlock? info, string text, bool busy)
        {
            bar.Dispatcher.BeginInvoke(new Action(() =>
            {
                bar.IsIndeterminate = busy;
                if (!busy)
                {
                    if (bar.Maximum != 100.0) bar.Maximum = 100.0;
                    // Value is reset to 0 if it is NaN or infinite, so the formatted percent text
                    // is always a number.
                    if (double.IsNaN(bar.Value) || double.IsInfinity(bar.Value)) bar.Value = 0;
                }
                if (info != null)
                    info.Text = TranslatePatchMessage(text);

                var pct_tb = (bar.Template?.FindName("PercentText", bar)) as TextBlock;
                if (pct_tb != null)
                    pct_tb.Text = busy ? "" : $"{bar.Value:0}%";
            }), System.Windows.Threading.DispatcherPriority.Background);
        }


        public static IProgress<string> BindMessage(ProgressBar bar, TextBlock? info = null)
        {
            var disp = bar.Dispatcher;
            return new Progress<string>(msg =>
            {
                disp.BeginInvoke(new Action(() =>
                {
                    if (info != null)
                        info.Text = TranslatePatchMessage(msg);
                }), System.Windows.Threading.DispatcherPriority.Background);
            });
        }

        public static void Reset(ProgressBar bar, TextBlock? info = null, string? message = null)
        {
            bar.Dispatcher.BeginInvoke(new Action(() =>
            {
                bar.IsIndeterminate = false;
                if (bar.Maximum != 100.0) bar.Maximum = 100.0;
                bar.Value = 0;
                // A null message leaves the current info text unchanged.
                if (info != null && message != null)
                    info.Text = TranslatePatchMessage(message);

                var pct_tb = (bar.Template?.FindName("PercentText", bar)) as TextBlock;
                if (pct_tb != null)
                    pct_tb.Text = "0%";
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private static string TranslatePatchMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return string.Empty;

            // Text is returned unchanged unless the current language code starts with "cs".
            if (!SettingsService.CurrentLang().StartsWith("cs", StringComparison.OrdinalIgnoreCase))
                return message;

            // These are case-sensitive substring swaps applied in order. The longer phrase "Client
            // downloaded and installed" is replaced before the shorter "Installed" is checked.
            return message
                .Replace("Initializing files", "Inicializuji soubory")
                .Replace("Preparing file", "Připravuji soubor")
                .Replace("Connecting", "Připojuji")
                .Replace("Downloading", "Stahuji")
                .Replace("Installing file", "Instaluji soubor")
                .Replace("Verifying MD5", "Ověřuji MD5")
                .Replace("Client downloaded and installed", "Klient je stažený a nainstalovaný")
                .Replace("Nothing to download", "Není co stahovat")
                .Replace("Download complete", "Stahování dokončeno")
                .Replace("Installed", "Nainstalováno")
                .Replace("Done:", "Hotovo:")
                .Replace("resume", "navázáno")
                .Replace("file(s)", "souborů")
                .Replace("ETA", "zbývá");
        }
    }
}
