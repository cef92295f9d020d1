/*
 * An attached property that gives a TextBox placeholder text by writing the text into Text in
 * gray. It removes the text when the box gets focus and puts it back when the box is left blank.
 * The change callback hooks GotFocus and LostFocus on the box and fills the box at once if it is
 * empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FennoLio
{
    public static class WatermarkService
    {
        /// <summary>
        /// Defaults to an empty string, and OnWatermarkChanged runs each time the value changes.
        /// </summary>
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.RegisterAttached(
            "Watermark",
            typeof(string),
            typeof(WatermarkService),
            new FrameworkPropertyMetadata(string.Empty, OnWatermarkChanged));

        public static string GetWatermark(DependencyObject d)
        {
            return (string)d.GetValue(WatermarkProperty);
        }

        public static void SetWatermark(DependencyObject d, string value)
        {
            d.SetValue(WatermarkProperty, value);
        }

        private static void OnWatermarkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBox textBox)
            {
                textBox.GotFocus += (s, ev) =>
                {
                    // Only the text is compared, so a typed value equal to the watermark is also
                    // cleared on focus.
                    if (textBox.Text == (string)e.NewValue)
                    {
                        textBox.Text = "";
                        textBox.Foreground = Brushes.White; // fixed color during focus
                    }
                };

                textBox.LostFocus += (s, ev) =>
                {
                    if (string.IsNullOrWhiteSpace(textBox.Text))
                    {
                        textBox.Text = (string)e.NewValue;
                        textBox.Foreground = Brushes.Gray; // Color watermark
                    }
                };

                // The watermark is filled in only when the box is empty, so existing text stays.
                if (string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Text = (string)e.NewValue;
                    textBox.Foreground = Brushes.Gray;
                }
            }
        }
    }
}
