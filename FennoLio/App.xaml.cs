using System.Windows;
using FennoLio.Services;

namespace FennoLio
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            LangManager.Apply(SettingsService.CurrentLang());
            FennoLio.Services.ConfigService.MigratePathsIfNeeded();

            var splash = new SplashWindow();
            splash.SetText("Checking for updates…");
            splash.Show();

            // Opens UpdateWindow when an update is offered; fails silently otherwise.
            await UpdateService.CheckAndPromptAsync(splash);

            // Created before the splash closes, so the application never runs out of windows.
            var login = new LoginWindow();
            await splash.FadeOutAndCloseAsync();
            login.Show();
        }
    }
}
