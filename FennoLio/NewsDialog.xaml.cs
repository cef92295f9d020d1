/*
 * Shows one news item in a window. The constructor fills the title, date line and header image
 * from the item, falling back to a localized title, a fixed label and a bundled default picture.
 * It then turns the article or excerpt into a complete HTML page, which the embedded browser
 * renders. Plain text is HTML-encoded and wrapped in a paragraph first, while markup passes
 * through. Besides that, the window can be dragged by its title bar and closed with its button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net;

namespace FennoLio
{
    public partial class NewsDialog : Window
    {
        public NewsDialog(HomeWindow.NewsItem item)
        {
            InitializeComponent();

            // L returns the key itself when no string resource is found, so a missing entry shows
            // as "News.Title" rather than as empty text.
            string neutralNewsTitle = L("News.Title");
            TitleText.Text = string.IsNullOrWhiteSpace(item?.Title) ? neutralNewsTitle : item.Title;
            HeroTitle.Text = TitleText.Text;
            PublishedText.Text = string.IsNullOrWhiteSpace(item?.PublishedAt) ? "Emberfall Realm" : item.PublishedAt;

            try
            {
                // The cast gives the item's image and the default bitmap one shared type for the
                // ?? operator. A null item, a null image or any exception from the assignment ends
                // with the default picture.
                HeaderImage.Source = (ImageSource?)item?.Image ?? LoadDefaultNewsImage();
            }
            catch
            {
                HeaderImage.Source = LoadDefaultNewsImage();
            }

            string body = !string.IsNullOrWhiteSpace(item?.Article)
                ? item.Article!
                : (item?.Excerpt ?? string.Empty);

            // Text containing neither angle bracket is treated as plain text, so "Tom & Jerry"
            // becomes "<p>Tom &amp; Jerry</p>". A single bracket anywhere makes the whole body
            // count as markup, and it passes unchanged.
            if (!body.Contains('<') && !body.Contains('>'))
            {
                body = "<p>" + WebUtility.HtmlEncode(body) + "</p>";
            }

            string html = BuildHtmlDocument(body);
            ArticleBrowser.NavigateToString(html);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, so this check keeps it from
            // throwing.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private static string L(string key)
            => Application.Current?.TryFindResource(key) as string ?? key;

        private static BitmapImage LoadDefaultNewsImage()
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri("pack://application:,,,/FennoLio;component/Resources/default_news.png", UriKind.Absolute);
                // OnLoad decodes the file during EndInit, and Freeze makes the bitmap immutable.
                // Any failure yields an empty BitmapImage instead of an exception.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.EndInit();
                if (bmp.CanFreeze)
                    bmp.Freeze();
                return bmp;
            }
            catch
            {
                return new BitmapImage();
            }
        }

        // Minimal, nenápadný HTML – bez průhlednosti a bez velkých mezer kolem obrázků
        private static string BuildHtmlDocument(string bodyHtml)
        {
            // A blank body becomes an empty paragraph, so the content div always holds an element.
            if (string.IsNullOrWhiteSpace(bodyHtml))
                bodyHtml = "<p></p>";

            // The page uses a dark background, scales images to the width and hides horizontal
            // scrolling. The body is inserted verbatim between the content div tags.
            string html = @"<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8' />
    <style>
        html, body {
            margin: 0;
            padding: 0;
            width: 100%;
            height: 100%;
            background-color: #191C24;
            color: #FFFFFF;
            font-family: 'Segoe UI', Tahoma, sans-serif;
            font-size: 14px;
            overflow-y: auto;
            overflow-x: hidden;   /* <<< žádný horizontální scroll */
            box-sizing: border-box;
        }

        * {
            box-sizing: border-box;
        }

        #content {
            padding: 12px;
        }

        a {
            color: #FFA647;
            text-decoration: none;
        }
        a:hover {
            text-decoration: underline;
        }

        img {
            max-width: 100%;
            height: auto;
            border-radius: 4px;
            margin: 6px 0;
            display: block;
        }

        p {
            margin: 0 0 8px 0;
        }

        ul, ol {
            margin: 0 0 8px 20px;
            padding: 0;
        }

        h1, h2, h3, h4 {
            margin: 4px 0 8px 0;
            color: #FFD9A0;
        }

        hr {
            border: 0;
            border-top: 1px solid #333;
            margin: 10px 0;
        }
    </style>
</head>
<body>
    <div id='content'>
        " + bodyHtml + @"
    </div>
</body>
</html>";

            return html;
        }
    }
}
