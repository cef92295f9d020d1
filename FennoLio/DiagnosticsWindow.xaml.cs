/*
 * Runs a client diagnostic for one expansion when the window opens, shows the report text and lets
 * the user send it. _lastReport holds the latest successful report, and Send stays disabled until
 * a run succeeds.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FennoLio.Services;

namespace FennoLio
{
    public partial class DiagnosticsWindow : Window
    {
        private readonly string _expansion;
        private readonly UserSession _session;
        private DiagnosticReport _lastReport;

        public DiagnosticsWindow(string expansion, UserSession session)
        {
            InitializeComponent();
            // A blank value or "home" maps to "mop".
            _expansion = string.IsNullOrWhiteSpace(expansion) || expansion == "home" ? "mop" : expansion;
            _session = session;
            // Diagnostics start once the window has loaded, not in the constructor.
            Loaded += async (_, __) => await RunDiagnosticsAsync();
        }

        private async Task RunDiagnosticsAsync()
        {
            // Both buttons are off during a run. Send comes back only on success, and Run comes
            // back in every case.
            RunButton.IsEnabled = false;
            SendButton.IsEnabled = false;
            ReportBox.Text = Application.Current.TryFindResource("Diagnostics.Running") as string ?? "Spouštím diagnostiku...";

            try
            {
                _lastReport = await DiagnosticService.BuildClientReportAsync(_expansion, _session);
                ReportBox.Text = DiagnosticService.ToText(_lastReport);
                SendButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // A failure shows the full exception text and passes it to
                // FireAndForgetCrashReport, which is not awaited here.
                ReportBox.Text = ex.ToString();
                DiagnosticService.FireAndForgetCrashReport("DiagnosticWindowFailed", ex, _session);
            }
            finally
            {
                RunButton.IsEnabled = true;
            }
        }

        private async void RunButton_Click(object sender, RoutedEventArgs e)
        {
            await RunDiagnosticsAsync();
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to send before the first successful run.
            if (_lastReport == null) return;

            // Disabled while sending so the same report is not sent twice at once.
            SendButton.IsEnabled = false;
            bool ok = await DiagnosticService.SendReportAsync(_lastReport);
            // Resource strings are tried first, with Czech text used when a key is absent.
            string msg = ok
                ? Application.Current.TryFindResource("Diagnostics.ReportSent") as string ?? "Report byl odeslán adminům."
                : Application.Current.TryFindResource("Diagnostics.ReportFailedSaved") as string ?? "Report se nepodařilo odeslat. Byl uložen lokálně.";

            MessageBox.Show(msg, "Psycho Diagnostics", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // A run started meanwhile decides Send itself when it ends.
            SendButton.IsEnabled = RunButton.IsEnabled;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only allowed while the left button is held down, which this check
            // ensures.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
