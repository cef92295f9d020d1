/*
 * Drives a WPF ProgressBar and an optional TextBlock from background work. Each method queues its
 * UI changes on the bar's Dispatcher at Background priority, so callers may invoke them from any
 * thread. Determinate updates keep the bar's range at 0–100 and copy the rounded percentage into a
 * TextBlock named PercentText when the bar's template has one.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FennoLio
{
    public static class HttpProgressHelper
    {
        /// <summary>Progress tuple -> plní ProgressBar (0–100) + volitelný textový popisek.</summary>
        public static IProgress<(long done, long total, string now)> Bind(ProgressBar bar, TextBlock? info = null)
        {
            var disp = bar.Dispatcher;
            // Progress<T> posts the callback to the context captured at creation, and the extra
            // BeginInvoke still reaches the bar's thread if Bind ran elsewhere. Example: done 512
            // and total 2048 give 25; a total of 0 or less shows 0.
            var prog = new Progress<(long done, long total, string now)>(tuple =>
            {
                double pct = tuple.total <= 0 ? 0 : (tuple.done * 100.0) / tuple.total;
                disp.BeginInvoke(new Action(() =>
                {
                    if (bar.Maximum != 100d) bar.Maximum = 100d;
                    bar.IsIndeterminate = false;
                    // Clamp keeps the value in range when done exceeds total or is negative.
                    bar.Value = Math.Clamp(pct, 0, 100);
                    if (info != null) info.Text = tuple.now;
                    // Volitelný popisek procent v šabloně
                    if (bar.Template?.FindName("PercentText", bar) is TextBlock tb) tb.Text = $"{bar.Value:0}%";
                }), DispatcherPriority.Background);
            });
            return prog;
        }

        // Přepne progress bar do stavu 'busy' (indeterminate) nebo zpět do percenta
        public static void SetStatus(ProgressBar bar, TextBlock? info, string text, bool busy)
        {
            // Busy switches to indeterminate and blanks the percent text; leaving busy restores
            // the 0–100 range and resets a NaN or infinite value to 0 before it is shown.
            bar.Dispatcher.BeginInvoke(new Action(() =>
            {
                bar.IsIndeterminate = busy;
                if (!busy)
                {
                    if (bar.Maximum != 100d) bar.Maximum = 100d;
                    if (double.IsNaN(bar.Value) || double.IsInfinity(bar.Value)) bar.Value = 0;
                }
                if (info != null) info.Text = text;
                if (bar.Template?.FindName("PercentText", bar) is TextBlock tb) tb.Text = busy ? "" : $"{bar.Value:0}%";
            }), DispatcherPriority.Background);
        }

        // Progress pro textové zprávy (např. Running/Done)
        public static IProgress<string> BindMessage(ProgressBar bar, TextBlock? info = null)
        {
            var disp = bar.Dispatcher;
            // Only the text changes; the bar's value and mode are left as they are.
            return new Progress<string>(msg =>
            {
                disp.BeginInvoke(new Action(() =>
                {
                    if (info != null) info.Text = msg;
                }), DispatcherPriority.Background);
            });
        }

        // Reset progress bar na 0%
        public static void Reset(ProgressBar bar, TextBlock? info = null, string? message = null)
        {
            // The message is applied only when both it and the TextBlock are given, so a null
            // message keeps the current text.
            bar.Dispatcher.BeginInvoke(new Action(() =>
            {
                bar.IsIndeterminate = false;
                if (bar.Maximum != 100d) bar.Maximum = 100d;
                bar.Value = 0;
                if (info != null && message != null) info.Text = message;
                if (bar.Template?.FindName("PercentText", bar) is TextBlock tb) tb.Text = "0%";
            }), DispatcherPriority.Background);
        }
    }
}
