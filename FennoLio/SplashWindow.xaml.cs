/*
 * A splash window with a status line that can be set from any thread, and a close method that
 * fades the window out first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace FennoLio
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }

        // Fade-out + close
        public async System.Threading.Tasks.Task FadeOutAndCloseAsync(int ms = 180)
        {
            var a = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(ms)));
            BeginAnimation(OpacityProperty, a);
            // The delay equals the animation length, so Close runs once the opacity reaches 0, and
            // the caller can await the whole fade.
            await System.Threading.Tasks.Task.Delay(ms);
            Close();
        }

        public void SetText(string? text)
        {
            // Dispatcher.Invoke runs the update on the window's thread and blocks the caller until
            // it finishes, so background threads can call SetText. The first candidate name that
            // resolves to a TextBlock gets the text, and null becomes an empty string.
            Dispatcher.Invoke(() =>
            {
                if (FindName("TxtSub") is TextBlock tb) { tb.Text = text ?? ""; return; } // hlavní elementname
                if (FindName("LoadingText") is TextBlock loadingText) { loadingText.Text = text ?? ""; return; } // fallback
                if (FindName("LblLoading") is TextBlock lblLoading) { lblLoading.Text = text ?? ""; return; } // další fallback
                if (FindName("TitleText") is TextBlock titleText) { titleText.Text = text ?? ""; return; } // další fallback
                if (FindName("Lbl") is TextBlock lbl) { lbl.Text = text ?? ""; return; } // další fallback
                // nothing found, silently ignore
            });
        }
    }
}
