/*
 * Runs a settings dialog for UI language and download speed limit, applying each change live and
 * persisting it only on Save. Window_Loaded reads the saved language and limiter from
 * SettingsService into _lang and _limiterKbps and sets the controls to match. The language buttons
 * go through SetLang, which swaps resources through LangManager and sets the thread culture, while
 * the checkbox and slider push the limit straight to ConfigService. Save writes both values to
 * SettingsService, pushes the limit again, raises Saved and shows a toast. Cancel reloads the
 * saved values into ConfigService and the language before closing, which undoes the live changes.
 */
using System;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FennoLio.Services;

namespace FennoLio
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Raised by Save with the chosen language and the limit in kB/s; the limit is 0 when
        /// unlimited is checked.
        /// </summary>
        public event Action<string, int>? Saved;   // (lang, limiterKbps)
        public event Action? OpenDiagnosticsRequested;

        private string _lang = "cs";
        /// <summary>
        /// Last limit picked on the slider, in kB/s; it is kept while unlimited is checked, so
        /// unchecking brings the same value back.
        /// </summary>
        private int _limiterKbps = 4096;

        public SettingsWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _lang = SettingsService.CurrentLang();
            var (isUnlimited, kbps) = SettingsService.GetLimiter();
            // Floors the stored limit at 128 kB/s, so a stored 0 from an unlimited save shows as
            // 128 here.
            _limiterKbps = Math.Max(128, kbps);

            // Any language other than "en" shows as Czech, which matches how SetLang normalizes
            // the value.
            BtnLangCs.IsChecked = _lang != "en";
            BtnLangEn.IsChecked = _lang == "en";
            ChkUnlimited.IsChecked = isUnlimited;
            LimiterSlider.IsEnabled = !isUnlimited;
            LimiterPanel.Opacity = isUnlimited ? 0.4 : 1.0;
            LimiterSlider.Value = _limiterKbps;
            // The label is refreshed here directly instead of relying on the slider's
            // ValueChanged.
            UpdateLimiterLabel();
        }

        private void BtnLangCs_Click(object sender, RoutedEventArgs e)
        {
            // Both toggle states are set by hand so the two buttons act as a radio pair.
            BtnLangCs.IsChecked = true;
            BtnLangEn.IsChecked = false;
            SetLang("cs");
        }

        private void BtnLangEn_Click(object sender, RoutedEventArgs e)
        {
            BtnLangEn.IsChecked = true;
            BtnLangCs.IsChecked = false;
            SetLang("en");
        }

        private void SetLang(string lang)
        {
            // Anything but "en" in any casing, null included, falls back to "cs".
            _lang = (lang?.ToLowerInvariant() == "en") ? "en" : "cs";
            LangManager.Apply(_lang);
            
            // The thread culture follows the language, so the N0 and 0.## formats in
            // FormatLimitKbps use its separators. For that reason the label is reformatted at the
            // end, and 1536 kB/s reads 1,5 MB/s under cs-CZ but 1.5 MB/s under en-US.
            var newCulture = new CultureInfo(_lang == "en" ? "en-US" : "cs-CZ");
            Thread.CurrentThread.CurrentCulture = newCulture;
            Thread.CurrentThread.CurrentUICulture = newCulture;

            UpdateLimiterLabel();
        }

        private static string FormatLimitKbps(int kbps)
        {
            // Values under 1024 show as whole kB/s. From 1024 up they are divided by 1024 and
            // shown with up to two decimals, so 1536 gives 1.5 MB/s and 4096 gives 4 MB/s.
            if (kbps < 1024)
                return $"{kbps:N0} kB/s";
            return $"{kbps / 1024.0:0.##} MB/s";
        }

        /// <summary>
        /// Handles both checking and unchecking. The limit goes to ConfigService at once, with null
        /// meaning no limit, but SettingsService is written only on Save.
        /// </summary>
        private void ChkUnlimited_CheckedChanged(object sender, RoutedEventArgs e)
        {
            bool isUnlimited = ChkUnlimited.IsChecked == true;
            LimiterPanel.IsEnabled = !isUnlimited;
            LimiterSlider.IsEnabled = !isUnlimited;
            LimiterPanel.Opacity = isUnlimited ? 0.4 : 1.0;

            if (isUnlimited)
            {
                FennoLio.Services.ConfigService.SetDownloadLimitKbps(null);
            }
            else
            {
                // If no positive limit is held, the current slider value is used instead, with the
                // same 128 kB/s floor.
                if (_limiterKbps <= 0)
                    _limiterKbps = Math.Max(128, (int)Math.Round(LimiterSlider.Value));
                FennoLio.Services.ConfigService.SetDownloadLimitKbps(_limiterKbps);
            }
            
            UpdateLimiterLabel();
        }

        private void ResetPath_Click(object sender, RoutedEventArgs e)
        {
            // Clear user config path
            FennoLio.Services.ConfigService.SetPath("wotlk", "");
            _ = MessageBox.Show("Path reset. Open  and click Search.", "Path", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void LimiterSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While unlimited is checked, slider moves change neither the stored limit nor the
            // label. The XAML raises this inside InitializeComponent, before LimiterValueTb
            // exists, so it waits for Window_Loaded, which sets the slider and its label itself.
            if (!IsLoaded || ChkUnlimited.IsChecked == true) return;
            // Rounds the slider's double to whole kB/s and applies it at once, without waiting for
            // Save.
            _limiterKbps = (int)Math.Round(e.NewValue);
            FennoLio.Services.ConfigService.SetDownloadLimitKbps(_limiterKbps);
            UpdateLimiterLabel();
        }

        private void UpdateLimiterLabel()
        {
            if (ChkUnlimited.IsChecked == true)
            {
                // Uses the localized string from the current resources when there is one, and
                // otherwise the English literal.
                LimiterValueTb.Text = TryFindResource("Settings.Unlimited") as string ?? "Unlimited";
                return;
            }
            // Reads the slider instead of _limiterKbps, so the label always matches the thumb
            // position.
            LimiterValueTb.Text = FormatLimitKbps((int)Math.Round(LimiterSlider.Value));
        }

        private void Diagnostics_Click(object sender, RoutedEventArgs e)
        {
            OpenDiagnosticsRequested?.Invoke();
        }
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SettingsService.SetLang(_lang);
            bool isUnlimited = ChkUnlimited.IsChecked == true;

            // When unlimited, 0 is stored and passed to Saved, while _limiterKbps keeps the slider
            // value for the rest of this session.
            int kbps = isUnlimited ? 0 : _limiterKbps;
            SettingsService.SetLimiter(isUnlimited, kbps);

            // Pushes the limit again so that ConfigService matches what was just saved.
            FennoLio.Services.ConfigService.SetDownloadLimitKbps(isUnlimited ? (int?)null : kbps);

            Saved?.Invoke(_lang, kbps);
            // The window stays open after saving, and only the toast confirms the save.
            ShowToast();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The language and limit apply as they change, so Cancel puts the saved ones back.
            var (isUnlimited, kbps) = SettingsService.GetLimiter();
            FennoLio.Services.ConfigService.SetDownloadLimitKbps(isUnlimited ? (int?)null : kbps);
            // Also puts back the resources and thread culture for the saved language before the
            // window closes.
            SetLang(SettingsService.CurrentLang());
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless window be dragged by any left-button press that reaches it.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }
        /// <summary>
        /// Fades the toast in over 160 ms, holds it about 1.2 s, then fades it out over 220 ms and
        /// hides it. The DispatcherTimer stops itself on its first tick, so it fires only once.
        /// </summary>
        private void ShowToast()
        {
            Toast.Visibility = Visibility.Visible;
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160));
            Toast.BeginAnimation(OpacityProperty, fadeIn);

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            timer.Tick += (_, __) =>
            {
                timer.Stop();
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
                fadeOut.Completed += (_, _) => Toast.Visibility = Visibility.Hidden;
                Toast.BeginAnimation(OpacityProperty, fadeOut);
            };
            timer.Start();
        }
    }
}
